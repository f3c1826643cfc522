/*
 * Attribute that attaches a setting-name string to a code element.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public class SettingNameAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
