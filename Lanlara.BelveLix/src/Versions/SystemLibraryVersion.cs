using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lanlara.BelveLix.Versions
{
    /// <summary>
    /// Класс, представляющий версию системной библиотеки.
    /// </summary>
    public class SystemLibraryVersion : VersionBase
    {
        /// <summary>
        /// Регулярное выражение для нахождения целочисленной части версии.
        /// </summary>
        private readonly Regex _regex = new Regex(@"\d+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="SystemLibraryVersion"/>.
        /// </summary>
        /// <param name="version">Номер версии системной библиотеки.</param>
        public SystemLibraryVersion(string version)
            : base(version)
        {
        }

        /// <summary>
        /// Возвращает результат сравнения версий.
        /// </summary>
        /// <param name="other">Другая версия.</param>
        /// <returns>0 - означает что версии совпадают,
        ///          -1 - означает что текущая версия меньше чем у обекта other,
        ///           1 - означает что текущая версия больше чем у обекта other</returns>
        public override int CompareTo(VersionBase other)
        {
            // Rules are applied in order: zero versions sort lowest, dotted pairs compare part by
            // part, otherwise the first run of digits in each string is compared.
            int currentVersionDotCount = _version.Count(p => p == '.');
            int otherVersionDotCount = other._version.Count(p => p == '.');
            if (VersionBase.IsZeroVersion(_version))
            {
                // Two zero versions are equal; a zero version is lower than any other.
                return !VersionBase.IsZeroVersion(other._version) ? -1 : 0;
            }

            if (VersionBase.IsZeroVersion(other._version))
            {
                return 1;
            }

            // Both sides must contain a dot for the dotted comparison; "2.1" against "3" falls to
            // the integer path and compares 2 with 3.
            if (currentVersionDotCount > 0 && otherVersionDotCount > 0)
            {
                string currentVersion = VersionBase.NormalizeVersion(_version);
                string otherVersion = VersionBase.NormalizeVersion(other._version);
                return VersionBase.CompareNumberVersion(currentVersion, otherVersion);
            }
            else
            {
                // Only the first digit run counts, e.g. "v12b7" gives 12.
                int currentVersionInt = GetInt(_version);
                int otherVersionInt = GetInt(other._version);
                return currentVersionInt.CompareTo(otherVersionInt);
            }
        }

        private int GetInt(string version)
        {
            Match match = _regex.Match(version);
            // A string with no digits gives an empty match, and Int32.Parse then throws.
            return Int32.Parse(match.Value);
        }

        /// <summary>
        /// Определяет равенство текущего объекта другому объекту.
        /// </summary>
        /// <param name="other">Объект с которым необходимо сравнить текущий объект.</param>
        /// <returns>True - текущий объект и объект другого являются равными, иначе False.</returns>
        public override bool Equals(object other)
        {
            // The cast throws for an object that is not a VersionBase; null yields an empty string
            // that never parses, so the result is false.
            var others = (VersionBase)other;
            string currentVersion = VersionBase.NormalizeVersion(_version);
            string otherVersion = others != null
                                ? VersionBase.NormalizeVersion(others._version)
                                : String.Empty;

            Version version1, version2;

            // Equality needs both normalized strings to parse as Version, so plain integer
            // versions that CompareTo handles are never equal here.
            if (Version.TryParse(currentVersion, out version1) && Version.TryParse(otherVersion, out version2))
            {
                return version1 == version2;
            }

            return false;
        }

        /// <summary>
        /// Возвращает значение хэш-кода для данного объекта.
        /// </summary>
        /// <returns>Значение хэш-кода для данного объекта.</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
