using System;

namespace Lanlara.ConfigMaster
{
    /// <summary>
    /// Thrown when the licence does not allow what was asked.
    /// </summary>
    public class ConfigManagerLicenseException : Exception
    {
        public ConfigManagerLicenseException(string message)
            : base(message)
        {
        }
    }
}
