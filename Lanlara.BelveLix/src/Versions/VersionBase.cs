using System;
using System.Text.RegularExpressions;

namespace Lanlara.BelveLix.Versions
{
    /// <summary>
    /// Base of the version kinds of the terminal components: keeps the version text and compares
    /// through the CompareTo of the kind.
    /// </summary>
    public abstract class VersionBase
    {
        protected internal readonly string _version;

        protected VersionBase(string version)
        {
            _version = version;
        }

        public abstract int CompareTo(VersionBase other);

        /// <summary>
        /// A version written with zeros only, such as "0" or "0.0.0".
        /// </summary>
        public static bool IsZeroVersion(string version)
        {
            if (string.IsNullOrEmpty(version))
                return false;
            foreach (char c in version)
            {
                if (c != '0' && c != '.' && c != '_' && c != '-' && c != ' ')
                    return false;
            }
            return version.IndexOf('0') >= 0;
        }

        /// <summary>
        /// The first dotted number x.x[....] of the text, e.g. "1.2.3" of "V1.2.3b"; a plain number
        /// when there is no dotted one; empty when the text holds no digits.
        /// </summary>
        public static string NormalizeVersion(string version)
        {
            if (string.IsNullOrEmpty(version))
                return string.Empty;
            Match match = Regex.Match(version, @"\d+(\.\d+)+");
            if (!match.Success)
                match = Regex.Match(version, @"\d+");
            return match.Success ? match.Value : string.Empty;
        }

        /// <summary>
        /// Compares two dotted numbers part by part; a missing part counts as 0.
        /// </summary>
        public static int CompareNumberVersion(string version1, string version2)
        {
            string[] parts1 = (version1 ?? string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            string[] parts2 = (version2 ?? string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                long part1 = 0, part2 = 0;
                if (i < parts1.Length) long.TryParse(parts1[i], out part1);
                if (i < parts2.Length) long.TryParse(parts2[i], out part2);
                if (part1 != part2)
                    return part1 < part2 ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Equal when both are null or Equals of the kind holds. A version without text (a
        /// terminal that reports none) equals only another such one: the Equals of the kinds
        /// read the text.
        /// </summary>
        public static bool operator ==(VersionBase left, VersionBase right)
        {
            string leftVersion = ReferenceEquals(left, null) ? null : left._version;
            string rightVersion = ReferenceEquals(right, null) ? null : right._version;
            return leftVersion == null || rightVersion == null ? leftVersion == rightVersion : left.Equals(right);
        }

        public static bool operator !=(VersionBase left, VersionBase right)
        {
            return !(left == right);
        }

        public static bool operator <(VersionBase left, VersionBase right)
        {
            return left.CompareTo(right) < 0;
        }

        public static bool operator >(VersionBase left, VersionBase right)
        {
            return left.CompareTo(right) > 0;
        }

        public static bool operator <=(VersionBase left, VersionBase right)
        {
            return left.CompareTo(right) <= 0;
        }

        public static bool operator >=(VersionBase left, VersionBase right)
        {
            return left.CompareTo(right) >= 0;
        }
    }
}
