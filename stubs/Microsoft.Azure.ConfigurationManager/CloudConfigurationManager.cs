// Stand-in for Microsoft.Azure.CloudConfigurationManager (package Microsoft.Azure.ConfigurationManager): outside a
// cloud role a setting is the program's appSettings entry of that name.
using System.Configuration;

namespace Microsoft.Azure
{
    public static class CloudConfigurationManager
    {
        public static string GetSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }
}
