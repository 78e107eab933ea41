/*
 * Parses SBI terminal version strings and orders them. Underscores become dots before parsing, so
 * "1_2_3" reads as 1.2.3, and an unparseable string leaves Version null.
 */
using System;

namespace Lanlara.BelveLix.Versions
{
	/// <summary>
	/// Парсинг версии для терминалов SBI
	/// </summary>
	public class SBIVersion : VersionBase
	{
		public SBIVersion(string version) : base(version)
        {
            Version parsed;
            Version = Version.TryParse(version.Replace('_', '.'), out parsed) ? parsed : null;
        }

		/// <summary>
		/// Zero versions sort below every other version. A version that is not an SBIVersion, or
		/// any exception, which is logged, yields 0, meaning equal.
		/// </summary>
		public override int CompareTo(VersionBase other)
		{
            try
            {
                // Нулевые версии - меньше любой
                if (IsZeroVersion(_version))
                {
                    return IsZeroVersion(other._version) ? 0 : -1;
                }
                else if (IsZeroVersion(other._version))
                {
                    return 1;
                }

                SBIVersion sbiVersion = other as SBIVersion;

                if (sbiVersion != null)
                {
                    // A null other Version compares as greater; a null own Version throws and
                    // falls through to 0.
                    return Version.CompareTo(sbiVersion.Version);
                }
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
            }
            return 0;
		}

        public Version Version { get; set; }
	}
}
