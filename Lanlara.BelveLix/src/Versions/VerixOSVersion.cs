/*
 * Splits a Verix OS version string into fixed-position fields and orders two such versions. The
 * constructor slices the string once; IsAllInOneVersion reads the sliced fields to spot the
 * "qt000" marker, and CompareTo calls it first to split all-in-one versions from the rest.
 * Versions are then compared by release plus minor characters, with the build date breaking ties.
 * A non-Verix argument, differing prefixes, or any exception gives 0.
 */
using System;
using Lanlara.BelveLix.Models;
using Lanlara.LogRoute;

namespace Lanlara.BelveLix.Versions
{
    /// <summary>
    /// Версия операционной системы Verix
    /// </summary>
    public class VerixOSVersion : VersionBase
    {
        /// <summary>
        /// Layout by position: prefix, model prefix, two hardware characters, two release
        /// characters, two minor characters, and an optional eight-character build date. Strings
        /// shorter than 8 characters leave the parts unset. The date is read only when the length
        /// is exactly 16.
        /// </summary>
        public VerixOSVersion(string ver)
            : base(ver)
        {
            // For example, "AB123456" (length 8) gives prefix 'A', model 'B', hardware "12",
            // release "34" and minor "56", while BuildDate stays null.
            if (ver.Length >= 8)
            {
                VerixOSPrefix = ver[0];
                TerminalModelPrefix = ver[1];
                HardwareDefinition = ver.Substring(2, 2);
                ReleaseVersion = ver.Substring(4, 2);
                MinorVersion = ver.Substring(6, 2);
            }
            // Lengths 9 to 15 or above 16 fill the fields above but leave BuildDate null, and
            // CompareTo ranks a null date below any set date.
            if (ver.Length == 16)
            {
                BuildDate = ver.Substring(8, 8);
            }
        }

        /// <summary>
        /// Unset fields stay '\0' or null, which IsAllInOneVersion and CompareTo test for.
        /// </summary>
        public char VerixOSPrefix { get; set; }

        public char TerminalModelPrefix { get; set; }

        public string HardwareDefinition { get; set; }

        public string ReleaseVersion { get; set; }

        public string MinorVersion { get; set; }

        public string BuildDate { get; set; }

        /// <summary>
        /// True when the prefix, model prefix, hardware definition and first release character
        /// together equal "qt000", ignoring case.
        /// </summary>
        public bool IsAllInOneVersion()
        {
             // Input shorter than 8 characters leaves these fields unset, so the check is false.
             if (VerixOSPrefix != '\0' && TerminalModelPrefix != '\0' &&
                !string.IsNullOrEmpty(HardwareDefinition) &&
                !string.IsNullOrEmpty(ReleaseVersion))
             {
                 // For example, 'Q', 'T', "00" and release "05" give "QT000", which matches;
                 // release "15" gives "QT001", which does not.
                 string starndartFlag = string.Format("{0}{1}{2}{3}", VerixOSPrefix, TerminalModelPrefix, HardwareDefinition, ReleaseVersion[0]);
                 return starndartFlag.Equals("qt000", StringComparison.OrdinalIgnoreCase);
             }
             return false;
        }

        public override int CompareTo(VersionBase other)
        {
            try
            {
                // A null argument or one of another VersionBase type skips every branch and
                // reaches the final return 0.
                var otherVersion = other as VerixOSVersion;
                if (otherVersion != null)
                {
                    // An all-in-one version ranks above any version that is not.
                    if (IsAllInOneVersion() != otherVersion.IsAllInOneVersion())
                    {
                        return IsAllInOneVersion() ? 1 : -1;
                    }
                    // When the other version is all-in-one, the versions are compared only if
                    // their two prefixes match; otherwise they count as equal. Hardware definition
                    // is ignored in this comparison.
                    if (IsAllInOneVersion() && otherVersion.IsAllInOneVersion() || otherVersion.IsAllInOneVersion())
                    {
                        // Prefixes are matched ignoring case here, while the branch for two
                        // ordinary versions needs an exact character match.
                        string currentPart = string.Format("{0}{1}", VerixOSPrefix, TerminalModelPrefix);
                        string otherPart = string.Format("{0}{1}", otherVersion.VerixOSPrefix, otherVersion.TerminalModelPrefix);
                        if (string.Compare(currentPart, otherPart, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Release and minor are both two characters when set, so comparing
                            // their concatenation orders by release first, then minor; for
                            // example, "0512" against "0510" returns 1.
                            string currentTailPart = string.Format("{0}{1}", ReleaseVersion, MinorVersion);
                            string otherTailPart = string.Format("{0}{1}", otherVersion.ReleaseVersion, otherVersion.MinorVersion);
                            // Ordinal comparison uses character codes, so "09" ranks below "10",
                            // and any letter ranks above any digit.
                            int tailResult = String.Compare(currentTailPart, otherTailPart, StringComparison.Ordinal);
                            if (tailResult < 0)
                            {
                                return -1;
                            }
                            if (tailResult > 0)
                            {
                                return 1;
                            }
                            // Only the equal case remains here, so this block always runs.
                            if (tailResult == 0)
                            {
                                if (BuildDate == null &&
                                     otherVersion.BuildDate != null)
                                {
                                    return -1;
                                }
                                if (BuildDate != null &&
                                     otherVersion.BuildDate == null)
                                {
                                    return 1;
                                }
                                if (BuildDate != null &&
                                    otherVersion.BuildDate != null)
                                {
                                    // With equal release and minor parts, a version with a build
                                    // date ranks higher, and two dates compare as strings.
                                    return string.Compare(BuildDate, otherVersion.BuildDate, StringComparison.OrdinalIgnoreCase);
                                }
                                return 0;
                            }
                        }
                        else
                        {
                            // All-in-one versions with differing prefixes count as equal.
                            return 0;
                        }
                    }
                    else if (VerixOSPrefix == otherVersion.VerixOSPrefix &&
                             TerminalModelPrefix == otherVersion.TerminalModelPrefix)
                    {
                        int result = String.Compare(ReleaseVersion, otherVersion.ReleaseVersion, StringComparison.Ordinal);
                        int minorVersion = String.Compare(MinorVersion, otherVersion.MinorVersion, StringComparison.Ordinal);
                        // The minor part decides only when the release parts are equal; release
                        // "05" with minor "12" against release "05" with minor "10" returns 1.
                        if (result < 0 || (result == 0 && minorVersion < 0))
                        {
                            return -1;
                        }
                        if (result > 0 || (result == 0 && minorVersion > 0))
                        {
                            return 1;
                        }
                        if (result == 0 && minorVersion == 0)
                        {
                            if (BuildDate == null &&
                                 otherVersion.BuildDate != null)
                            {
                                return -1;
                            }
                            if (BuildDate != null &&
                                 otherVersion.BuildDate == null)
                            {
                                return 1;
                            }
                            if (BuildDate != null &&
                                otherVersion.BuildDate != null)
                            {
                                // Dates are compared as text, not parsed, so their order holds
                                // only while both strings share one format.
                                return string.Compare(BuildDate, otherVersion.BuildDate, StringComparison.OrdinalIgnoreCase);
                            }
                            return 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed comparison is logged and then reported as equal through the return
                // below.
                Log.Write(ex);
            }
            return 0;
        }
    }
}
