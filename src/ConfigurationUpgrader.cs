/*
 * UpgradeConfigurations has an empty body, so calling it leaves every configuration as it is.
 */
using MFilesAPI;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Common;

namespace PropertyCalculator
{
    public class ConfigurationUpgrader
    {
        public static void UpgradeConfigurations() 
        {
        }
    }
}
