using System.Collections.Specialized;

namespace Lanlara.SAM
{
    public sealed partial class Sam
    {
        /// <summary>
        /// Loads the packet (CAP file) onto the SAM under the authenticated Security Domain.
        /// </summary>
        /// <param name="capFilePath">Path to the CAP file containing the packet.</param>
        /// <param name="packetAid">AID of the loaded packet.</param>
        /// <param name="appletAids">AIDs of the applets the packet holds.</param>
        /// <returns>True when the packet has been loaded; a failure throws.</returns>
        private bool LoadPacket(string capFilePath, out string packetAid, out StringCollection appletAids)
        {
            gpSmartCard.LoadPacket(capFilePath, AppletTypeDict[LicenseAppletType.LicAppType_SecurityDomain],
                                   out packetAid, out appletAids);
            return true;
        }
    }
}
