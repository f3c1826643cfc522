/*
 * Gives one random GUID string per process, created with the type's static state and returned
 * unchanged by ServiceRunId.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Utilities
{
	public class ServiceRunContext
	{
		public static string ServiceRunId => serviceRunId;
		private static readonly string serviceRunId = Guid.NewGuid().ToString();
	}
}
