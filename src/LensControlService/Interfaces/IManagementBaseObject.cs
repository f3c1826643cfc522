/*
 * Declares reading a property either as a string or as a nested base object.
 */
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Interfaces
{
	public interface IManagementBaseObject
	{
		string GetPropertyValue(string propertyName);
		IManagementBaseObject GetPropertyBaseObject(string propertyName);
	}
}
