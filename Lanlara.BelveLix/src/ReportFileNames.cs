/*
 * Internal string constants naming report fields, usable only inside this assembly. Most values
 * repeat their member name exactly.
 */
using System;

namespace Lanlara.BelveLix
{
	public class ReportFileNames
	{
		internal const string OSBuildDate = "OSBuildDate";
		internal const string VersionOS = "VersionOS";
		internal const string Version = "Version";
		internal const string VersionCTLS = "VersionCTLS";
		internal const string VersionEOS = "VersionEOS";
		internal const string Model = "Model";
		internal const string VersionSoft = "VersionSoft";
		internal const string Product = "Product";
		internal const string SubProduct = "SubProduct";
		internal const string PartitionNumber = "PartitionNumber";
		internal const string VersionBaseSo = "VersionBaseSo"; 
		internal const string VersionApiSo = "VersionApiSo";
		internal const string VersionWiFi01Mpatch = "VersionWiFi01Mpatch";
		internal const string VersionWiFi03Mpatch = "VersionWiFi03Mpatch";
		/// <summary>
		/// From here on, several values differ from their member names: VersionPinpad,
		/// ModelDockstation, VersionDockstation and VersionSBI. Search for these by member name,
		/// not by their text.
		/// </summary>
		internal const string VersionPinpad = "VersionFirmwarePinpad";
		internal const string ModelPinpad = "ModelPinpad";
		internal const string DisplayType = "DisplayType";
		internal const string SignType = "SignType";
		internal const string InstallType = "InstallType";
		internal const string VersionLibBT = "VersionLibBT";
		internal const string ControllerBT = "ControllerBT";
		internal const string ModelDockstation = "DockstationModel";
		internal const string VersionDockstation = "DockstationOS";
		internal const string VersionSBI = "SBIVersion";
	}
}
