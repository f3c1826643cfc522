using System;

namespace LensControlService
{
	public interface IMacOSCoreFoundationInterop
	{
		string GetInfoDictionaryValue(string key);
		DateTime GetAppInstallDate();
	}
}
