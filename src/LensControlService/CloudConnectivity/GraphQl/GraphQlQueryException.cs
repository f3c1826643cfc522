/*
 * Exception type for failed GraphQL queries, optionally wrapping the underlying cause.
 */
using System;

namespace LensControlService.CloudConnectivity.GraphQl
{
	public class GraphQlQueryException : Exception
	{
		public GraphQlQueryException(string message, Exception? innerException = null)
			: base(message, innerException)
		{
		}
	}
}
