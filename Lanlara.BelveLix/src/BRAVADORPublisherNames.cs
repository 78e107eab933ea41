/*
 * Shared string constants and lookup sets for the assembly: option flag names, well-known file
 * names and extensions, attribute names, key names and terminal models. The sets are static
 * readonly and are built once, when the type is first used.
 */
using System.Collections.Generic;

namespace Lanlara.BelveLix
{
    public class BRAVADORPublisherNames
    {
        internal const string RemoveEmptyParamZipFromManifestFlag = "RemoveEmptyParamZipFromManifest";
        internal const string CheckTerminalModelFlag = "CheckTerminalModel";
        internal const string SmartOSLoadingFlag = "SmartOSLoading";
        internal const string SmartSoftLoadingFlag = "SmartSoftLoading";
        internal const string ReconnectAfterRestart = "ReconnectAfterRestart";
        internal const string LicenseNameUpperCase = "LicenseNameUpperCase";
        internal const string LicenseNameLowerCase = "LicenseNameLowerCase";
        internal const string LicenseExtUpperCase = "LicenseExtUpperCase";
        internal const string LicenseExtLowerCase = "LicenseExtLowerCase";

        /// <summary>
        /// ReleaseTxtName is declared further down, but it is a const and is resolved at compile
        /// time, so the order of declaration does not matter here.
        /// </summary>
        internal static readonly HashSet<string> skippedChecksumCheckFiles = new HashSet<string> { BRAVADORPublisherNames.ReleaseTxtName, "dldscript.txt" };
        internal const string DoNotUseFirmwareManifest = "DoNotUseFirmwareManifest";
        /// <summary>
        /// Unlike the checksum set above, this set holds an extension rather than full file names,
        /// so callers must match it against a file's extension.
        /// </summary>
        internal static readonly HashSet<string> skippedDifferenceLoadingFiles = new HashSet<string> { ".aip" };
        /// <summary>
        /// This is a List rather than a HashSet, so lookups against it are linear and duplicates
        /// would be kept.
        /// </summary>
        internal static readonly List<string> extensionsForCheckSignatures = new List<string> { ".out", ".lib", ".bmp" };
        internal const string DoNotUseIniFiles = "DoNotUseIniFiles";
        internal const string osArchivePostfix = "_ArchiveOS";
        internal const string verifonePackageName = "VerifonePackage";
        internal const string verifonePackageManifestName = "pkg_inst.man";
        /// <summary>
        /// HashSet uses its default case-sensitive comparer here, so model names must already be
        /// lowercase when they are looked up.
        /// </summary>
        internal static readonly HashSet<string> excludedModels = new HashSet<string>{"vx510", "vx510g", "vx570", "vx610", "vx670", "vx810"};
        internal const string ReleaseTxtName = "release.txt";
        internal const string softwareSignFileExt = ".p7s";
        internal const string ForbiddenVersionsAttributeName = "ForbiddenVersions";
        internal const string ForbiddenVersions2AttributeName = "ForbiddenVersions2";
        internal const string ForbiddenSoftVersionsAttributeName = "ForbiddenSoftVersionsForUpdateOS";
        internal const string licensesGroupName = "licenses";
        internal const string SignKeyPairPublicKeyName = "CMSignPublicKey";
        internal const string SignKeyPairPrivateKeyName = "CMSignPrivateKey";
        internal const string signatureFileExt = ".sig";
        internal const string FirmwareManifestName = "firmware_manifest.ini";
        internal const string FirmwareManifestCommonBlockName = "common";
        public const string _paramsManifestFileName = "DIRPARAM";
        internal const string dirTxtName = "dir.txt";
        internal const string licenseFileExt = ".tlv";
        public const string SoftFileWithoutComponentPostfix = "cut";
    }
}
