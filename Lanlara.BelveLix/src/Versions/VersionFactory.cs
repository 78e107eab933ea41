/*
 * Maps a product name to the version type used to parse and compare its version strings. OS and
 * EOS share OSVersion, several system libraries share SystemLibraryVersion, and any unknown name
 * falls back to OSVersion.
 */
namespace Lanlara.BelveLix.Versions
{
    /// <summary>
    /// Фабрика хэндлеров версий
    /// </summary>
    public static class VersionFactory
    {
        public static VersionBase CreateVersion(string productName, string versionValue)
        {
            switch (productName)
            {
                case "OS":
                    return new OSVersion(versionValue);
                case "EOS":
                    return new OSVersion(versionValue);
                case "CTLS":
                    return new CTLSVersion(versionValue);
                case "ApiSo":
                    return new SystemLibraryVersion(versionValue);
                case "BaseSo":
                    return new SystemLibraryVersion(versionValue);
                case "WiFi01Mpatch":
                    return new SystemLibraryVersion(versionValue);
                case "WiFi03Mpatch":
                    return new SystemLibraryVersion(versionValue);
                case "LibBT":
                    return new SystemLibraryVersion(versionValue);
                case "EXTPP_FW":
                    return new PinpadVersion(versionValue);
                case "SBI":
                    return new SBIVersion(versionValue);
                // Unlisted names, such as the "Soft" used by SoftChecker, are parsed as OS
                // versions.
                default:
                    return new OSVersion(versionValue);
            }
        }
    }
}
