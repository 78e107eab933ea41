/*
 * Declares the numeric option values of the Windows WinVerifyTrust data structure for interop:
 * provider flags that combine as bit flags, and single-choice values for UI context, revocation
 * checking, UI display, state action and the kind of object being checked. All of them are based
 * on uint to match the native field size.
 */
using System;

namespace Lanlara.Xml
{
	#region Enums

	[Flags]
	internal enum WinTrustDataProvFlags : uint
	{
		UseIe4TrustFlag = 0x00000001,
		NoIe4ChainFlag = 0x00000002,
		NoPolicyUsageFlag = 0x00000004,
		RevocationCheckNone = 0x00000010,
		RevocationCheckEndCert = 0x00000020,
		RevocationCheckChain = 0x00000040,
		RevocationCheckChainExcludeRoot = 0x00000080,
		SaferFlag = 0x00000100,
		HashOnlyFlag = 0x00000200,
		UseDefaultOsverCheck = 0x00000400,
		LifetimeSigningFlag = 0x00000800,
		CacheOnlyUrlRetrieval = 0x00001000
	}
	internal enum WinTrustDataUIContext : uint
	{
		Execute = 0,
		Install = 1
	}
	internal enum WinTrustDataRevocationChecks : uint
	{
		None = 0,
		WholeChain = 1
	}
	internal enum WinTrustDataUIChoice : uint
	{
		All = 1,
		None = 2,
		NoBad = 3,
		NoGood = 4
	}
	internal enum WinTrustDataStateAction : uint
	{
		Ignore = 0x00000000,
		Verify = 0x00000001,
		Close = 0x00000002,
		AutoCache = 0x00000003,
		AutoCacheFlush = 0x00000004
	}
	internal enum WinTrustDataChoice : uint
	{
		File = 1,
		Catalog = 2,
		Blob = 3,
		Signer = 4,
		Certificate = 5
	}

	#endregion Enums
}
