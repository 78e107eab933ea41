/*
 * Serializable snapshot of server status that pairs the caller's status flags with license limits
 * read from Lanlara.Xml.License at construction.
 */
using System;

namespace Lanlara.DB
{
	[Serializable]
	public class ConfigManagerServerStatusInfo
	{
		/// <summary>
		/// These are bit flags, so both states can be set together; for example, a value of 3 means
		/// DemoMode and DatabaseOpened.
		/// </summary>
		[Flags]
		public enum StatusFlagsInfo
		{
			DemoMode = 1,
			DatabaseOpened = 2
		}

		public ConfigManagerServerStatusInfo.StatusFlagsInfo StatusFlags;

		public readonly uint MaxNodes;
		public string LicenseId;
		public DateTime ValidTill;

		public ConfigManagerServerStatusInfo(ConfigManagerServerStatusInfo.StatusFlagsInfo status)
		{
			this.StatusFlags = status;
			this.MaxNodes = Lanlara.Xml.License.MaxNodes;
			this.LicenseId = Lanlara.Xml.License.LicenseID;
			this.ValidTill = Lanlara.Xml.License.ValidTill;
		}
	}
}
