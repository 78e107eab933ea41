/*
 * Orders OS versions by their raw text. Zero versions sort lowest. If both texts contain dots,
 * they are normalized and compared as numbers. If both are plain integers, they are compared
 * numerically. All other pairs go through the VerixOSVersion comparison. Equals follows a similar
 * split: dotted pairs are compared as parsed Version values, and all others as case-insensitive
 * text.
 */
using System;
using System.Linq;

namespace Lanlara.BelveLix.Versions
{
    public class OSVersion : VersionBase
    {
        public OSVersion(string version)
            : base(version)
        {
        }

        public override int CompareTo(VersionBase other)
        {
            var versionText = _version;
            int dotCount = System.Linq.Enumerable.Count(versionText, p => p == '.');
            var otherVersionText = other._version;
            int otherDotCount = System.Linq.Enumerable.Count(otherVersionText, p => p == '.');
            // A zero version is below any non-zero version and equal to another zero version.
            if (IsZeroVersion(_version))
            {
                if (!IsZeroVersion(other._version))
                    return -1;
                return 0;
            }
            else
            {
                if (IsZeroVersion(other._version))
                    return 1;
                string v1;
                string v2;
                // Both sides must contain a dot. A pair where only one side is dotted falls
                // through to the integer or Verix checks.
                if (dotCount > 0 && otherDotCount > 0)
                {
                    v1 = NormalizeVersion(_version);
                    v2 = NormalizeVersion(other._version);
                    return CompareNumberVersion(v1, v2);
                }

                int number;
                var isNumber = int.TryParse(_version, out number);
                int otherNumber;
                var isOtherNumber = int.TryParse(other._version, out otherNumber);
                // Comparing numerically keeps "10" above "9", whereas an ordinal string comparison
                // would put it below.
                if (isNumber && isOtherNumber)
                    return number.CompareTo(otherNumber);
                
                return CompareVerixOSVersion(_version, other._version);
            }
        }

        public override bool Equals(object obj)
        {//~==
            // The cast throws InvalidCastException if obj is not a VersionBase.
            VersionBase other = (VersionBase)obj;
            var versionText = _version;
            int dotCount = System.Linq.Enumerable.Count(versionText, p => p == '.');
            var otherVersionText = other != null ? other._version : null;
            int otherDotCount = other != null ? System.Linq.Enumerable.Count(otherVersionText, p => p == '.') : 0;
            if (dotCount > 0 && otherDotCount > 0)
            {
                var v1 = NormalizeVersion(_version);
                var v2 = NormalizeVersion(other != null ? other._version : null);
                // If either normalized text fails to parse, control reaches the final return
                // false, even when the raw texts are identical.
                if (Version.TryParse(v1, out var v1New)
                    && Version.TryParse(v2, out var v2New))
                {
                    return v1New == v2New;
                }
            }
            else
            {
                // Used unless both sides are dotted. For example, "ABC" equals "abc" here.
                return other != null && _version.Equals(other._version, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns 0 when either text is null or empty, and also when VerixOSVersion throws; the
        /// exception is logged first.
        /// </summary>
        private static int CompareVerixOSVersion(string terminalOSVersion, string installOSVersion)
        {
            int r = 0;
            try
            {
                if (!string.IsNullOrEmpty(terminalOSVersion) && !string.IsNullOrEmpty(installOSVersion))
                {
                    VerixOSVersion versTerminalOS = new VerixOSVersion(terminalOSVersion);
                    VerixOSVersion versInstallOS = new VerixOSVersion(installOSVersion);
                    return versTerminalOS.CompareTo(versInstallOS);
                }
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
            }
            return r;
        }

    }


}
