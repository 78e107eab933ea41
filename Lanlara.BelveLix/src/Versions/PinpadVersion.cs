/*
 * Parses pinpad firmware text into a numeric Version plus a text suffix, VersionNonDigitsPart. The
 * parser is chosen by the text's shape: a '-' selects the Verix parser, an "AQL" prefix (any case)
 * selects Aquila, and anything else goes to Pax. CompareTo orders by Version first, then by the
 * suffix. It returns 0 when other is not a PinpadVersion or when an exception is caught.
 */
using System;
using System.Linq;
using Lanlara.LogRoute;

namespace Lanlara.BelveLix.Versions
{
    public class PinpadVersion : VersionBase
    {
        public PinpadVersion(string version)
            : base(version)
        {
            // These defaults (0.0 and an empty suffix) stay in place whenever the chosen parser
            // cannot extract a value.
            Version = new Version();
            VersionNonDigitsPart = "";

            if (version.Contains("-"))
                ParseVerixVersion(version);
            else if (version.StartsWith("AQL", StringComparison.OrdinalIgnoreCase))
                ParseAquilaVersion(version);
            else
                ParsePaxVersion(version);
        }

        public override int CompareTo(VersionBase other)
        {
            try
            {
                // A null other throws inside IsZeroVersion; the exception is caught, logged, and
                // the method returns 0.
                if (IsZeroVersion(_version))
                    return IsZeroVersion(other._version) ? 0 : -1;
                if (IsZeroVersion(other._version))
                    return 1;
                if (other is PinpadVersion anotherDevice)
                {
                    var result = Version.CompareTo(anotherDevice.Version);
                    if (result == 0)
                    {
                        // When the numeric parts are equal, two suffixes compare ordinally, and a
                        // version with a suffix ranks above one without.
                        if (!string.IsNullOrEmpty(VersionNonDigitsPart) && !string.IsNullOrEmpty(anotherDevice.VersionNonDigitsPart))
                            return string.Compare(VersionNonDigitsPart, anotherDevice.VersionNonDigitsPart, StringComparison.Ordinal);
                        if (!string.IsNullOrEmpty(VersionNonDigitsPart) && string.IsNullOrEmpty(anotherDevice.VersionNonDigitsPart))
                            return 1;
                        if (string.IsNullOrEmpty(VersionNonDigitsPart) && !string.IsNullOrEmpty(anotherDevice.VersionNonDigitsPart))
                            return -1;
                        return 0;     
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return 0;
        }
        
        protected void ParseVerixVersion(string version)
        {
            // The fourth '-'-separated part holds the version. Texts with fewer than four parts
            // keep the defaults.
            var strs = version.Split(new[]{'-'}, StringSplitOptions.RemoveEmptyEntries);
            if (strs.Length >= 4)
            {
                // If there is no dot, LastIndexOf returns -1 and the increment makes the scan
                // start at 0.
                var index = strs[3].LastIndexOf(".", StringComparison.Ordinal);
                index++;
                for (; index < strs[3].Length; index++)
                    if (!char.IsDigit(strs[3][index]))
                        break;
                // Example: for "1.2.3ABC", the last dot is at 3 and the scan stops at 5. That
                // leaves a three-character suffix, whose first character is moved to the end,
                // giving "BCA". Suffixes of any other length are kept as they are.
                if (index > 0 && strs[3].Length - index >= 1)
                    VersionNonDigitsPart = strs[3].Length - index != 3 ? strs[3].Substring(index) : strs[3].Substring(index + 1) + strs[3][index];
                // The digits up to the scan position form the numeric part, so "1.2.3ABC" yields
                // 1.2.3.
                if (index > 0 && Version.TryParse(strs[3].Substring(0, index), out var v))
                    Version = v;
            }
        }
        
        protected void ParseAquilaVersion(string version)
        {
            // Only the second '_'-separated part is used.
            var strs = version.Split(new[]{'_'}, StringSplitOptions.RemoveEmptyEntries);
            if (strs.Length >= 2)
            {
                int count = strs[1].Count(s => s == '.');
                switch (count)
                {
                    case 3:
                    {
                        if (Version.TryParse(strs[1], out var v))
                            Version = v;
                        break;
                    }
                    case 4:
                    {
                        var lastPointIndex = strs[1].LastIndexOf('.');
                        if (Version.TryParse(strs[1].Substring(0, lastPointIndex), out var vDigitsPart))
                            Version = vDigitsPart;
                        VersionNonDigitsPart = strs[1].Substring(lastPointIndex + 1);
                        break;
                    }
                }
            }
        }

        protected void ParsePaxVersion(string version)
        {
            // Texts longer than six characters treat their last six characters as the suffix. For
            // example, "1.2.3abcdef" gives "abcdef" and 1.2.3. Shorter texts are parsed whole and
            // keep an empty suffix.
            if (version.Length > 6)
            {
                VersionNonDigitsPart = version.Substring(version.Length - 6);
                if (Version.TryParse(version.Substring(0, version.Length - 6), out var v))
                    Version = v;
            }
            else if (Version.TryParse(version, out var v))
                Version = v;
        }

        /// <summary>
        /// Numeric part compared first by CompareTo.
        /// </summary>
        public Version Version { get; set; }
        /// <summary>
        /// Suffix used by CompareTo only when the numeric parts are equal.
        /// </summary>
        public string VersionNonDigitsPart { get; set; }
    }
}
