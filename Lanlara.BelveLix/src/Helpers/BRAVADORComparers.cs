/*
 * Matching helpers that compare a terminal's OS version, model, product, partition number, display
 * type and controller with the values an installation asks for. The version checks build
 * VersionBase objects through VersionFactory for the given product and compare them with its
 * operators. The other checks work on strings, and several take a '_'-separated list and compare
 * ignoring case. In ComparePartitionNumbers and CompareControllerBT an empty installation value
 * matches any terminal.
 */
using System;
using Lanlara.BelveLix.Versions;

namespace Lanlara.BelveLix.Helpers
{
    internal static class BRAVADORComparers
    {
        /// <summary>
        /// Returns true when the terminal version is below the install version, or when it is at or
        /// above it if reverseCompare is set. An empty terminal version gives !reverseCompare. A
        /// debug terminal version with checkSpecialDebug, or a zero install version, gives true
        /// before any parsing.
        /// </summary>
        internal static bool CompareVersions(string terminalOSVersion, string installOSVersion, bool reverseCompare, string productName, bool checkSpecialDebug = false)
        {
            if (string.IsNullOrEmpty(terminalOSVersion))
            {
                return !reverseCompare;
            }
            if (checkSpecialDebug && terminalOSVersion.Equals("debug", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (VersionBase.IsZeroVersion(installOSVersion))
            {
                return true;
            }
            VersionBase terminalVersion = VersionFactory.CreateVersion(productName, terminalOSVersion);
            VersionBase installVersion = VersionFactory.CreateVersion(productName, installOSVersion);
            return reverseCompare ? terminalVersion >= installVersion : terminalVersion < installVersion;
        }

        /// <summary>
        /// Three-way comparison returning -1, 0 or 1 from the terminal's side. An empty value sorts
        /// below a non-empty one, and two empty values are equal. A debug terminal version counts
        /// as lower and a zero install version as higher, both before any parsing.
        /// </summary>
        internal static int CompareVersions(string terminalOSVersion, string installOSVersion, string productName, bool checkSpecialDebug = false)
        {
            if (string.IsNullOrEmpty(terminalOSVersion) || string.IsNullOrEmpty(installOSVersion))
            {
                if (string.IsNullOrEmpty(terminalOSVersion) && string.IsNullOrEmpty(installOSVersion))
                {
                    return 0;
                }
                else if (string.IsNullOrEmpty(terminalOSVersion))
                {
                    return -1;
                }
                return 1;
            }
            if (checkSpecialDebug && terminalOSVersion.Equals("debug", StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }
            if (VersionBase.IsZeroVersion(installOSVersion))
            {
                return 1;
            }
            VersionBase terminalVersion = VersionFactory.CreateVersion(productName, terminalOSVersion);
            VersionBase installVersion = VersionFactory.CreateVersion(productName, installOSVersion);
            if (terminalVersion < installVersion)
            {
                return -1;
            }
            if (terminalVersion > installVersion)
            {
                return 1;
            }
            return 0;
        }

        internal static int CheckModelHelper(string terminalModel, string installationModels)
        {
            // Returns the zero-based position of the terminal model in the '_'-separated list,
            // ignoring case, or -1 when it is absent or the list is null. For a_b_c and B the
            // result is 1. A null model becomes "", which matches only an empty entry such as the
            // one in a__b.
            string[] models = installationModels != null ? installationModels.ToLower().Split('_') : new string[] { };
            terminalModel = terminalModel != null ? terminalModel.ToLower() : "";
            int precedence = -1;
            for (int index = 0; index < models.Length; index++)
            {
                if (models[index] == terminalModel)
                {
                    precedence = index;
                    break;
                }
            }
            return precedence;
        }

        /// <summary>
        /// Matches when both products are null, or when both have the same leading run of letters
        /// and spaces, ignoring case. Everything from the first other character on is ignored, so
        /// Abc 12 and abc 7 match. If only one product is null, the result is false.
        /// </summary>
        internal static bool CheckProductHelper(string terminalProduct, string installationProduct)
        {
            bool precedence = false;
            if (terminalProduct == null && installationProduct == null)
            {
                precedence = true;
            }
            else if (terminalProduct != null && installationProduct != null)
            {
                int i = 0, j = 0;
                while (i < terminalProduct.Length && (Char.IsLetter(terminalProduct[i]) || terminalProduct[i] == ' ')) i++;
                while (j < installationProduct.Length && (Char.IsLetter(installationProduct[j]) || installationProduct[j] == ' ')) j++;
                precedence = String.Compare(terminalProduct.Substring(0, i),
                                            installationProduct.Substring(0, j),
                                            StringComparison.OrdinalIgnoreCase) == 0;
            }
            return precedence;
        }

        /// <summary>
        /// An empty installation pattern matches any terminal, while an empty terminal value
        /// matches no non-empty pattern.
        /// </summary>
        internal static bool ComparePartitionNumbers(string terminalPN, string installPN)
        {
            if (string.IsNullOrEmpty(installPN))
            {
                return true;
            }
            if (string.IsNullOrEmpty(terminalPN))
            {
                return false;
            }
            bool result = false;
            // The installation value is a '_'-separated list of patterns, and the terminal matches
            // if any pattern does. A pattern must have as many '-'-separated parts as the terminal
            // value. Within each part, x (or X, after lowering) matches any character, and every
            // other character must equal the terminal's at the same position. Extra characters in
            // a longer terminal part are not checked, so 12x-ab matches 123-abz but not 123-abz-1.
            string[] installPNPatterns = installPN.ToLower().Split('_');
            terminalPN = terminalPN.ToLower();
            string[] terminalPNParts = terminalPN.Split('-');
            for (int i = 0; i < installPNPatterns.Length; i++)
            {
                string[] installPNParts = installPNPatterns[i].Split('-');
                bool ok = true;
                if (installPNParts.Length == terminalPNParts.Length)
                {
                    for (int j = 0; j < installPNParts.Length; j++)
                    {
                        for (int k = 0; k < installPNParts[j].Length; k++)
                        {
                            if (!installPNParts[j][k].Equals('x'))
                            {
                                if (k >= terminalPNParts[j].Length || terminalPNParts[j][k] != installPNParts[j][k])
                                {
                                    ok = false;
                                    break;
                                }
                            }
                        }
                        if (!ok)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    ok = false;
                }
                if (ok)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        internal static bool CheckDisplayType(string displayType, string installType)
        {
            // True when installType equals one of the '_'-separated display types, ignoring case;
            // here the list is the terminal's value and the single value is the installation's.
            string[] displayTypes = displayType != null ? displayType.ToLower().Split('_') : new string[] { };
            installType = installType != null ? installType.ToLower() : "";
            bool precedence = false;
            for (int index = 0; index < displayTypes.Length; index++)
            {
                if (displayTypes[index] == installType)
                {
                    precedence = true;
                    break;
                }
            }
            return precedence;
        }

        internal static bool CompareControllerBT(string terminalControllerBT, string installationControllerBT)
        {
            // An empty installation value matches any controller; otherwise the two values must be
            // equal, case included.
            if (string.IsNullOrEmpty(installationControllerBT))
            {
                return true;
            }
            if (string.IsNullOrEmpty(terminalControllerBT))
            {
                return false;
            }
            return terminalControllerBT == installationControllerBT;
        }
    }
}
