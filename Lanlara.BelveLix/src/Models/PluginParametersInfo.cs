/*
 * Holds the default slash-separated element paths where plugin parameters are looked up, grouped
 * under installation, installationos and logging roots. The fields are public and writable, so
 * each instance starts with these values and callers may change them on that instance.
 */
using System.Data.SqlTypes;
using Lanlara.Xml;

namespace Lanlara.BelveLix.Models
{
    public class PluginParametersInfo
    {
        public string pathToProduct = "installation/installationset/product";
        public string pathToInstalledSoftName = "installation/installationset/filename";
        public string pathToSoftwareVersion = "installation/softwareversion";
        public string pathToOSVersion = "installation/osversion";
        public string pathToEOSVersion = "installation/eosversion";
        public string pathToCTLSVersion = "installation/ctlsversion";
        public string pathToInstalledFlag = "installation/installflag";
        public string pathToLicenseFiles = "installation/installationset/licensefiles";
        public string pathToSignPublicKeyName = "installation/parameterssignkey";

        /// <summary>
        /// These two sit under installationos rather than installation.
        /// </summary>
        public string pathToInstalledOSFlag = "installationos/installosflag";
        public string pathToInstalledOSName = "installationos/installationset/filename";

        public string pathToUploadLogsFlag = "logging/uploadlogsflag";
        public string pathToLoadSoftDateTime = "installation/loadsoftdatetime";
    }
}
