/*
 * Declares a disposable object that reads properties as strings and invokes methods by name with
 * arguments.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Interfaces
{
	public interface IManagementObject : IDisposable
	{
		string GetPropertyValue(string propertyName);
		object InvokeMethod(string methodName, object[] args);
	}
}
