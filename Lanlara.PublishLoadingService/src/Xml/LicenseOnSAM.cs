using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Lanlara.LogRoute;

namespace Lanlara.Xml
{
    /// <summary>
    /// Licence kept on a SAM card. No licence server stands behind it here, so every check
    /// refuses: the server keeps the demo limits of License.
    /// </summary>
    public static class LicenseOnSAM
    {
        /// <summary>
        /// True when a licence on a SAM card covers this computer; here always false.
        /// </summary>
        /// <param name="silent">refuse without a message to the user</param>
        public static bool CheckLicenseOnSAM(bool silent)
        {
            return false;
        }

        /// <summary>
        /// Identifier of this computer that a licence is bound to: MD5 of the machine name and
        /// the physical addresses of its network adapters, in hex.
        /// </summary>
        /// <param name="silent">log a failure and give an empty id instead of throwing it</param>
        public static string GetComputerID(bool silent)
        {
            try
            {
                var sb = new StringBuilder(Environment.MachineName);
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        sb.Append(adapter.GetPhysicalAddress());
                }
                using (var md5 = MD5.Create())
                    return HexCoder.FromByteToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
            }
            catch (Exception ex)
            {
                if (!silent)
                    throw;
                Log.Write(ex);
                return string.Empty;
            }
        }
    }
}
