/*
 * Drives a GlobalPlatform card manager through a card reader: it opens an SCP01 or SCP02 secure
 * channel, lists, loads, installs and deletes packages and applets, and reads CPLC data.
 * Authenticate derives session keys from the INITIALIZE UPDATE response, checks the card
 * cryptogram and sends EXTERNAL AUTHENTICATE. It leaves the session keys, the chained MAC value,
 * the protocol type and the security level in instance fields. Every command sent through Apdu or
 * SendApdu then passes through SecurityApdu, which adds a C-MAC and may encrypt the data according
 * to that level before the base reader sends it. The GET STATUS methods rebuild packetsList and
 * appletsList, which the filter and GetSaved methods only read, so a listing must come before
 * filtering, and any SELECT drops the channel state until Authenticate runs again.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using Lanlara.SmartCard.CardReader;
using Lanlara.SmartCard.Security;

namespace Lanlara.SmartCard.GlobalPlatform
{
	/// <summary>
	/// Extends the reader base class with GlobalPlatform commands. One instance holds one
	/// secure-channel session at a time, because the session keys, MAC chain, protocol type and
	/// security level live in instance fields shared by every command it sends.
	/// </summary>
	public class GlobalPlatformTools : SupportDllCardReader
	{		
		#region Constructors

		/// <summary>
		/// Resets the session and list state through InitializeData once the base constructor has
		/// run.
		/// </summary>
		public GlobalPlatformTools() : base()
		{
			this.InitializeData();
		}

		/// <summary>
		/// Same as the default constructor, but also hands back the reader names from
		/// GetReadersList, so a caller can pick a reader without a second call.
		/// </summary>
		public GlobalPlatformTools(out StringCollection cardReaders) : base()
		{
			this.InitializeData();

			cardReaders = this.GetReadersList();
		}
		#endregion Constructors
		#region Events

		/// <summary>
		/// Raised only by PerformPacketLoad. Start gets the total byte count of the load image,
		/// Value gets the image bytes sent so far after each LOAD block, and End fires once all
		/// blocks are out. Each event is skipped when no handler is attached.
		/// </summary>
		public event EventStartProgress onEventStartProgress;
		public event EventValueProgress onEventValueProgress;
		public event EventEndProgress onEventEndProgress;

		#endregion Events
		#region Enums

		/// <summary>
		/// Life-cycle byte values as they appear in GET STATUS entries. AnyState is not a card
		/// state: it is the wildcard that GetFilteredAppletsList and GetFilteredPacketsList compare
		/// against to accept every entry.
		/// </summary>
		public enum LifeCycleStates : byte
		{
			StateLogicallyDeleted = 0x00,
			StateLoaded = 0x01,
			StateInstalled = 0x03,
			StateSelectable = 0x07,
			StatePersonalized = 0x0f,
			StateBlocked = 0x7f,
			StateLocked = 0xff,
			AnyState = 0x80
		}

		public enum ApplicationsStatus : byte
		{
			LOADED		= 0x01,
			INSTALLED	= 0x03,
			SELECTABLE	= 0x07,
			PERSONALIZED= 0x0F,
			BLOCKED		= 0x7F,
			LOCKED		= 0xFF
		}

		public enum CardManagerStatus : byte
		{
			OP_READY	= 0x01,
			INITIALIZED = 0x07,
			SECURED		= 0x0F,
			CARD_LOCKED	= 0x7F
		}

		/// <summary>
		/// These values match byte 11 of the INITIALIZE UPDATE response, and any other value there
		/// makes the authentication methods throw.
		/// </summary>
		public enum SecureChannelProtocolType :byte
		{
			SCP01 = 0x01,
			SCP02 = 0x02
		}

		/// <summary>
		/// The level requested in EXTERNAL AUTHENTICATE, where it is sent as P1, and then applied
		/// by SecurityApdu. NO_SECURE sends commands unchanged, C_MAC appends a MAC, and
		/// C_DECRYPTION_C_MAC also encrypts the command data.
		/// </summary>
		public enum ExtAuthSecurityLevel :byte
		{
			NO_SECURE = 0x00,
			C_MAC = 0x01,
			C_DECRYPTION_C_MAC = 0x03
		}

		/// <summary>
		/// Chooses how the second Authenticate overload turns the given keys into static keys. None
		/// uses them as given. SecurityDomain and Cps each encrypt, with every given key, a block
		/// built from the INITIALIZE UPDATE diversification data.
		/// </summary>
		public enum KeyDerivationSchema
		{
			None = 0,
			SecurityDomain = 1,
			Cps = 2
		}

		#endregion
		#region Members

		/// <summary>
		/// Hex form of byteMac, kept in step with it by CalcMac and by Authenticate.
		/// </summary>
		private string stringMac;
		/// <summary>
		/// The last MAC sent to the card. CalcMac folds it into the next MAC, so each wrapped
		/// command depends on the one before it. Authenticate seeds it with the EXTERNAL
		/// AUTHENTICATE MAC.
		/// </summary>
		private byte[] byteMac												= new byte[8];

		//Secure Channe Variables		
		private byte apduDataLengthLimit;		
		/// <summary>
		/// Guards the listing, load, install and delete methods. It is set only after a successful
		/// EXTERNAL AUTHENTICATE. SetSecurityLevel, InitializeData, the second Authenticate on
		/// entry and any SELECT passing through SecurityApdu all clear it.
		/// </summary>
		private bool isAuthenticated;		
		/// <summary>
		/// Key version byte, at offset 10, of the last INITIALIZE UPDATE answer read by an
		/// Authenticate overload.
		/// </summary>
		private byte keySetVersion;
		/// <summary>
		/// Hex session keys exposed through the properties. Under SCP01 the KEK entry holds the
		/// static KEK string, since that path derives no KEK session key. EncryptKekECB uses
		/// whatever is stored here.
		/// </summary>
		private string kekSessionKey;
		private string encSessionKey;
		private string macSessionKey;	
		/// <summary>
		/// Static keys actually used by the second Authenticate after optional diversification.
		/// They stay empty until that method runs.
		/// </summary>
		private string encMasterKey										    = "";
		private string macMasterKey											= "";
		private string kekMasterKey											= "";
		/// <summary>
		/// Holds the first 10 bytes of the last INITIALIZE UPDATE answer seen by the second
		/// Authenticate overload. The property returns this array itself, so callers can change its
		/// contents.
		/// </summary>
		private byte[] keyDerivationData									= new byte[10];
		/// <summary>
		/// Caches of PacketData and AppletData filled by the GET STATUS methods. Each listing call
		/// clears its list first, so a list only reflects the latest call.
		/// </summary>
		private ArrayList packetsList;
		private ArrayList appletsList;
		/// <summary>
		/// Current wrapping level for SecurityApdu. The first Authenticate overload leaves it at
		/// NO_SECURE, and the second sets it to the requested level only when it succeeds.
		/// </summary>
		private ExtAuthSecurityLevel	SecurityLevel;
		/// <summary>
		/// Set by the second Authenticate. It picks the MAC and encryption variant used in CalcMac
		/// and SecurityApdu.
		/// </summary>
		private SecureChannelProtocolType	ScpType;
		/// <summary>
		/// Binary session keys derived in Authenticate and used by the cryptogram checks, by
		/// CalcMac and by data encryption. byteSessionKeyKek is derived only on the SCP02 path.
		/// </summary>
		private byte[] byteSessionKeyEnc;
		private byte[] byteSessionKeyMac;
		private byte[] byteSessionKeyKek;

		/// <summary>
		/// Six two-byte postfixes in left/right pairs for the ENC, MAC and KEK keys. They have the
		/// same values as the local postfix strings in the second Authenticate and in DeriveKeys.
		/// </summary>
		public readonly string[] DiversifyDataPostfix						= new string[6]{"F001", "0F01", "F002", "0F02", "F003", "0F03"};
		
		#endregion
		#region States Enums And Structures

		/// <summary>
		/// One GET STATUS entry for a load file: its AID, the module AIDs under it and its
		/// life-cycle byte.
		/// </summary>
		public struct PacketData
		{
			#region Constructors
			public PacketData(string aid, StringCollection list, byte state)
			{
				PacketAid = aid;
				ModuleAidList = list;
				State = state;
			}
			#endregion
			#region Public
			public string PacketAid;
			public StringCollection ModuleAidList;
			public byte State;

			/// <summary>
			/// Copies the struct fields. ModuleAidList is a reference, so the clone and the
			/// original share the same StringCollection.
			/// </summary>
			public PacketData Clone()
			{
				return new PacketData(this.PacketAid, this.ModuleAidList, this.State);
			}
			#endregion
		}

		/// <summary>
		/// One GET STATUS entry for an application: its AID, its life-cycle byte and its privileges
		/// byte. GetAppletsListInternal reads bit 0x80 of the privileges byte as the mark of a
		/// security domain.
		/// </summary>
		public struct AppletData
		{
			#region Constructors
			public AppletData(string aid, byte state, byte privileges)
			{
				AppletAid = aid;
				State = state;
				Privileges = privileges;
			}
			#endregion
			#region Public
			public string AppletAid;
			public byte State;
			public byte Privileges;

			/// <summary>
			/// All three fields are a string or bytes, so the copy is fully independent of the
			/// cached entry.
			/// </summary>
			public AppletData Clone()
			{
				return new AppletData(this.AppletAid, this.State, this.Privileges);
			}
			#endregion
		}
		#endregion
		#region Properties
		
		/// <summary>
		/// Maximum number of command data bytes per LOAD APDU used by PerformPacketLoad. Setting it
		/// to 0 is ignored and the previous limit is kept.
		/// </summary>
		public byte ApduDataLengthLimit 
		{
			get
			{
				return apduDataLengthLimit;
			}
			set
			{
				if(value>0)
					apduDataLengthLimit=value;
			}
		}

		/// <summary>
		/// Stays 0 until an Authenticate overload has read an INITIALIZE UPDATE answer.
		/// </summary>
		public byte KeySetVersion 
		{
			get
			{
				return keySetVersion;
			}
		}

		/// <summary>
		/// These strings are empty after InitializeData and are set by the Authenticate overloads.
		/// runInitUpdate does not touch them.
		/// </summary>
		public string KekSessionKey
		{
			get { return this.kekSessionKey; }
		}

		public string EncSessionKey
		{
			get { return this.encSessionKey; }
		}

		public string MacSessionKey
		{
			get { return this.macSessionKey; }
		}

		/// <summary>
		/// Empty until the second Authenticate overload stores the keys it used. The first overload
		/// leaves them unchanged.
		/// </summary>
		public string EncMasterKey
		{
			get { return this.encMasterKey; }
		}

		public string MacMasterKey
		{
			get { return this.macMasterKey; }
		}

		public string KekMasterKey
		{
			get { return this.kekMasterKey; }
		}

		public byte[] KeyDerivationData
		{
			get { return this.keyDerivationData; } 
		}

		#endregion
        #region  Initialize Data Functions
		/// <summary>
		/// Called from both constructors. After the base class has reset its own data, this resets
		/// authentication, the session key strings, the LOAD block limit and the two list caches.
		/// </summary>
		protected override void InitializeData()
		{
			base.InitializeData();

			isAuthenticated	= false;
			kekSessionKey	= "";
			encSessionKey	= "";
			macSessionKey	= "";	
			apduDataLengthLimit=128;// As BPOC CAP files use the 128 lengs packets 
									// and non-complient readers with the (Command Data) limit 
									// less than 249 bytes can not manage bigger Apdu packets 
									// but BPOC Applets should complain with JCOP cards SUN compliance files
									// So we use the 128 bytes by default as a worst case. 
									// JCOP V2.2 card use 128 or more, JCOP2.1.1 card use 64 bytes packets but can manage 256+2 
									// If one sets lower size (i.e 64 byte) for the JCOP2.2 it is handled as a normal
									// situation (but in the load time only - and never for 128+ packets).
				
			packetsList		= new ArrayList();
			appletsList		= new ArrayList();

			packetsList.Clear();
			appletsList.Clear();
			
		}
		#endregion
		#region GP Functions
		#region Authenticate
		/// <summary>
		/// Opens a secure channel with the given static keys and no diversification. It sends
		/// SELECT, then INITIALIZE UPDATE with a random 8-byte host challenge, derives the SCP01 or
		/// SCP02 session keys, checks the card cryptogram, and sends EXTERNAL AUTHENTICATE with P1
		/// 0 and a MAC. SecurityLevel stays NO_SECURE and ScpType is not set, so later commands go
		/// out without wrapping.
		/// </summary>
		public void Authenticate(string aid, string encMasterKey, string macMasterKey, string kekMasterKey)
		{
			SecurityLevel = ExtAuthSecurityLevel.NO_SECURE;

			string cmdInitUpdate				= "8050000008";	// Initialize Update
			string cmdExtAuth					= "8482000010";	// External Authenticate
			// Header bytes of EXTERNAL AUTHENTICATE as they enter the MAC: CLA with bit 0x04 set,
			// INS, P1 0, P2 0, and Lc 16 for the 8-byte host cryptogram plus the 8-byte MAC.
			byte[] extAuthHeader				= new byte[5] { 0x84, 0x82, 0x00, 0x00, 0x10 };
			byte[] hostChallenge				= new byte[8];
			byte[] cardChallenge				= new byte[8];
			byte[] cardCryptogram				= new byte[8];
			byte[] hostCryptogram				= new byte[8];
			byte[] cryptogramData				= new byte[24];
			// Padding block appended to the 16 challenge bytes, so the cryptogram input is a whole
			// 24 bytes, three 8-byte blocks.
			byte[] cryptogramPadding			= new byte[8] { 0x80, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			// The 5 header bytes plus the 8 cryptogram bytes leave 3 bytes to reach a 16-byte MAC
			// input. These bytes fill that gap.
			byte[] macPadding					= new byte[3] { 0x80, 0x00, 0x00 };
			byte[] derivationData				= new byte[16];
			byte[] macData						= new byte[16];
			byte[] sequenceCounter				= new byte[2];
			// Two-byte constants placed in front of the sequence counter in the SCP02 derivation
			// block. Each one makes the same counter yield a different session key.
			byte[] kekConstant					= new byte[2] { 0x01, 0x81 };
			byte[] encConstant					= new byte[2] { 0x01, 0x82 };
			byte[] macConstant					= new byte[2] { 0x01, 0x01 };
			byte[] keyEnc						= StringConvert.HexStringToByteArray(encMasterKey);
			byte[] keyMac						= StringConvert.HexStringToByteArray(macMasterKey);
			byte[] keyKek						= StringConvert.HexStringToByteArray(kekMasterKey);
			byte[] response;
			byte[] cipher;
			string strCardCryptogram;
			string strHostCryptogram;

			// The SELECT passes through SecurityApdu, which also clears the session flags before
			// the new handshake.
			Select(aid);
			// Fills the 8-byte host challenge with random data from the crypto helper.
			SupportDllCrypto.GetRandomData(hostChallenge);
			response = StringConvert.HexStringToByteArray(
				SendApdu(cmdInitUpdate + StringConvert.ByteArrayToHexString(hostChallenge), "Initialize Update"));

			// A well-formed answer is 28 bytes. It holds 10 bytes of diversification data, the key
			// version, the protocol byte, an 8-byte card challenge and the 8-byte card cryptogram
			// at bytes 20 to 27. Any other length, empty included, stops here before any byte is
			// indexed.
			if(response.Length != 28)
				throw new GlobalPlatformToolsException("Init Update Response Error");

			if(response[11] != (byte)SecureChannelProtocolType.SCP01 && response[11] != (byte)SecureChannelProtocolType.SCP02)
				throw new GlobalPlatformToolsException("Init Update: Wrong ALGSCP");

			keySetVersion = response[10];
			// On the SCP02 path the first 2 of these 8 bytes also serve as the sequence counter.
			// Both paths use all 8 bytes in the cryptograms.
			System.Array.Copy(response, 12, cardChallenge, 0, 8);
			strCardCryptogram = StringConvert.ByteArrayToHexString(response, 20, 8);

			if(response[11] == (byte)SecureChannelProtocolType.SCP01)
			{
				// SCP01 derivation block: card challenge bytes 4 to 7, host challenge bytes 0 to
				// 3, card challenge bytes 0 to 3, then host challenge bytes 4 to 7, 16 bytes in
				// all. Each static key encrypts it in ECB mode to give that key's session key.
				System.Array.Copy(cardChallenge, 4, derivationData, 0, 4);
				System.Array.Copy(hostChallenge, 0, derivationData, 4, 4);
				System.Array.Copy(cardChallenge, 0, derivationData, 8, 4);
				System.Array.Copy(hostChallenge, 4, derivationData, 12, 4);

				byteSessionKeyEnc = SupportDllCrypto.Encrypt3DesEcb(derivationData, keyEnc);
				if(byteSessionKeyEnc == null)
					throw new GlobalPlatformToolsException("Authentication: SessionKeyEnc is not derived");

				byteSessionKeyMac = SupportDllCrypto.Encrypt3DesEcb(derivationData, keyMac);
				if(byteSessionKeyMac == null)
					throw new GlobalPlatformToolsException("Authentication: SessionKeyMac is not derived");

				encSessionKey = StringConvert.ByteArrayToHexString(byteSessionKeyEnc);
				macSessionKey = StringConvert.ByteArrayToHexString(byteSessionKeyMac);
				// SCP01 has no KEK session key here, so the static KEK string is stored as it is.
				kekSessionKey = kekMasterKey;
			}
			else
			{
				// SCP02 derivation block: two constant bytes, the two sequence-counter bytes, then
				// 12 zero bytes. The buffer is rebuilt for each key, and the Clear calls keep
				// bytes 4 to 15 zero each time.
				System.Array.Copy(response, 12, sequenceCounter, 0, 2);

				System.Array.Copy(kekConstant, 0, derivationData, 0, 2);
				System.Array.Copy(sequenceCounter, 0, derivationData, 2, 2);
				System.Array.Clear(derivationData, 4, 12);
				byteSessionKeyKek = SupportDllCrypto.Encrypt3DesCbc(derivationData, keyKek);
				if(byteSessionKeyKek == null)
					throw new GlobalPlatformToolsException("Authentication: SessionKeyKek is not derived");

				System.Array.Copy(encConstant, 0, derivationData, 0, 2);
				System.Array.Copy(sequenceCounter, 0, derivationData, 2, 2);
				System.Array.Clear(derivationData, 4, 12);
				byteSessionKeyEnc = SupportDllCrypto.Encrypt3DesCbc(derivationData, keyEnc);
				if(byteSessionKeyEnc == null)
					throw new GlobalPlatformToolsException("Authentication: SessionKeyEnc is not derived");

				System.Array.Copy(macConstant, 0, derivationData, 0, 2);
				System.Array.Copy(sequenceCounter, 0, derivationData, 2, 2);
				System.Array.Clear(derivationData, 4, 12);
				byteSessionKeyMac = SupportDllCrypto.Encrypt3DesCbc(derivationData, keyMac);
				if(byteSessionKeyMac == null)
					throw new GlobalPlatformToolsException("Authentication: SessionKeyMac is not derived");

				encSessionKey = StringConvert.ByteArrayToHexString(byteSessionKeyEnc);
				macSessionKey = StringConvert.ByteArrayToHexString(byteSessionKeyMac);
				kekSessionKey = StringConvert.ByteArrayToHexString(byteSessionKeyKek);
			}

			// Card cryptogram check
			System.Array.Copy(hostChallenge, 0, cryptogramData, 0, 8);
			System.Array.Copy(cardChallenge, 0, cryptogramData, 8, 8);
			System.Array.Copy(cryptogramPadding, 0, cryptogramData, 16, 8);
			cipher = SupportDllCrypto.Encrypt3DesCbc(cryptogramData, byteSessionKeyEnc);
			if(cipher == null)
				throw new GlobalPlatformToolsException("Authentication: Card Cryptogram is not calculated");

			System.Array.Copy(cipher, 16, cardCryptogram, 0, 8);
			if(StringConvert.ByteArrayToHexString(cardCryptogram) != strCardCryptogram)
				throw new GlobalPlatformToolsException("Authentication: Wrong Card Cryptogram");

			// Host cryptogram
			System.Array.Copy(cardChallenge, 0, cryptogramData, 0, 8);
			System.Array.Copy(hostChallenge, 0, cryptogramData, 8, 8);
			System.Array.Copy(cryptogramPadding, 0, cryptogramData, 16, 8);
			cipher = SupportDllCrypto.Encrypt3DesCbc(cryptogramData, byteSessionKeyEnc);
			if(cipher == null)
				throw new GlobalPlatformToolsException("Authentication: Host Cryptogram is not calculated");

			System.Array.Copy(cipher, 16, hostCryptogram, 0, 8);
			strHostCryptogram = StringConvert.ByteArrayToHexString(hostCryptogram);

			// MAC of External Authenticate
			System.Array.Copy(extAuthHeader, 0, macData, 0, 5);
			System.Array.Copy(hostCryptogram, 0, macData, 5, 8);
			System.Array.Copy(macPadding, 0, macData, 13, 3);

			if(response[11] == (byte)SecureChannelProtocolType.SCP01)
			{
				// SCP01: CBC encryption of the two blocks with the MAC session key. The second
				// 8-byte block of the output is the MAC, and it is kept in byteMac.
				cipher = SupportDllCrypto.Encrypt3DesCbc(macData, byteSessionKeyMac);
				if(cipher == null)
					throw new GlobalPlatformToolsException("Authentication: MAC is not calculated");

				System.Array.Copy(cipher, 8, byteMac, 0, 8);
				stringMac = StringConvert.ByteArrayToHexString(byteMac);
			}
			else
			{
				// SCP02: retail MAC over the same 16 bytes. Only stringMac is set on this path,
				// and byteMac keeps its earlier value.
				cipher = SupportDllCrypto.CalculateRetailMac(macData, byteSessionKeyMac);
				if(cipher == null)
					throw new GlobalPlatformToolsException("Authentication: MAC is not calculated");

				stringMac = StringConvert.ByteArrayToHexString(cipher);
			}

			// SendApdu throws unless the card answers 9000, so isAuthenticated becomes true only
			// after the card has accepted EXTERNAL AUTHENTICATE.
			SendApdu(cmdExtAuth + strHostCryptogram + stringMac, "External Authenticate");
			isAuthenticated = true;
		}

		/// <summary>
		/// Changes the wrapping level for the commands that follow, and clears isAuthenticated so
		/// the guarded methods refuse until Authenticate runs again. The session keys and the MAC
		/// chain are left in place.
		/// </summary>
		public void SetSecurityLevel(ExtAuthSecurityLevel securityLevel)
		{
			isAuthenticated = false;
			SecurityLevel = securityLevel;
		}

		/// <summary>
		/// Full handshake with optional key diversification and a chosen security level. The given
		/// keys are diversified from the INITIALIZE UPDATE data when derivationSchema asks for it,
		/// session keys are derived for the protocol named in byte 11, the card cryptogram is
		/// checked, and EXTERNAL AUTHENTICATE carries the level in P1. isAuthenticated and
		/// SecurityLevel take effect only after a 9000 answer, so a failure leaves later commands
		/// unwrapped.
		/// </summary>
		public void Authenticate(string aid, ExtAuthSecurityLevel securityLevel, string initKeyEnc, string initKeyMac, string initKeyKek, KeyDerivationSchema derivationSchema)
		{
			isAuthenticated = false;
			// Kept at NO_SECURE during the handshake, so SecurityApdu sends INITIALIZE UPDATE and
			// EXTERNAL AUTHENTICATE exactly as built here.
			SecurityLevel = ExtAuthSecurityLevel.NO_SECURE;

			string cmdInitUpdate				= "8050000008";	// Initialize Update
			string cmdExtAuth;
			string encPostfixLeft				= "F001";
			string encPostfixRight				= "0F01";
			string macPostfixLeft				= "F002";
			string macPostfixRight				= "0F02";
			string kekPostfixLeft				= "F003";
			string kekPostfixRight				= "0F03";
			byte[] hostChallenge				= new byte[8];
			byte[] cardChallenge				= new byte[8];
			byte[] cardCryptogram				= new byte[8];
			byte[] hostCryptogram				= new byte[8];
			byte[] cryptogramData				= new byte[24];
			byte[] cryptogramPadding			= new byte[8] { 0x80, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			byte[] derivationData				= new byte[16];
			byte[] macData;
			byte[] sequenceCounter				= new byte[2];
			byte[] kekConstant					= new byte[2] { 0x01, 0x81 };
			byte[] encConstant					= new byte[2] { 0x01, 0x82 };
			byte[] macConstant					= new byte[2] { 0x01, 0x01 };
			byte[] keyEnc;
			byte[] keyMac;
			byte[] keyKek;
			byte[] response;
			byte[] cipher;
			string strTemp;
			string strCardCryptogram;
			string strHostCryptogram;
			string sSW;

			Select(aid);
			SupportDllCrypto.GetRandomData(hostChallenge);
			response = StringConvert.HexStringToByteArray(
				SendApdu(cmdInitUpdate + StringConvert.ByteArrayToHexString(hostChallenge), "Initialize Update"));

			if(response.Length != 28)
				throw new GlobalPlatformToolsException("Init Update Response Error");

			// Saves answer bytes 0 to 9 before the protocol check, so KeyDerivationData is updated
			// even when the protocol byte is then rejected.
			System.Array.Copy(response, keyDerivationData, 10);

			if(response[11] != (byte)SecureChannelProtocolType.SCP01 && response[11] != (byte)SecureChannelProtocolType.SCP02)
				throw new GlobalPlatformToolsException("Init Update: Wrong ALGSCP");

			keySetVersion = response[10];

			// With KeyDerivationSchema.None the given keys are used as they stand.
			encMasterKey = initKeyEnc;
			macMasterKey = initKeyMac;
			kekMasterKey = initKeyKek;

			if(derivationSchema == KeyDerivationSchema.SecurityDomain)
			{
				// The block is answer bytes 0–1 and 4–7 followed by the left postfix, then the
				// same six bytes followed by the right postfix, 16 bytes in all, encrypted with
				// each given key. For example, prefix 1122 and serial 33445566 give
				// 112233445566F001 followed by 1122334455660F01 as the ENC input.
				string prefix = StringConvert.ByteArrayToHexString(response, 0, 2);
				string serial = StringConvert.ByteArrayToHexString(response, 4, 4);

				strTemp = prefix + serial + encPostfixLeft + prefix + serial + encPostfixRight;
				encMasterKey = StringConvert.ByteArrayToHexString(SupportDllCrypto.Encrypt3DesEcb(
					StringConvert.HexStringToByteArray(strTemp), StringConvert.HexStringToByteArray(initKeyEnc)));

				strTemp = prefix + serial + macPostfixLeft + prefix + serial + macPostfixRight;
				macMasterKey = StringConvert.ByteArrayToHexString(SupportDllCrypto.Encrypt3DesEcb(
					StringConvert.HexStringToByteArray(strTemp), StringConvert.HexStringToByteArray(initKeyMac)));

				strTemp = prefix + serial + kekPostfixLeft + prefix + serial + kekPostfixRight;
				kekMasterKey = StringConvert.ByteArrayToHexString(SupportDllCrypto.Encrypt3DesEcb(
					StringConvert.HexStringToByteArray(strTemp), StringConvert.HexStringToByteArray(initKeyKek)));
			}
			else if(derivationSchema == KeyDerivationSchema.Cps)
			{
				// Uses answer bytes 4 to 9 as the card ID. The block is the card ID plus the left
				// postfix, then the card ID plus the right postfix, 16 bytes for each key.
				string cardId = StringConvert.ByteArrayToHexString(response, 4, 6);

				strTemp = cardId + encPostfixLeft + cardId + encPostfixRight;
				encMasterKey = StringConvert.ByteArrayToHexString(SupportDllCrypto.Encrypt3DesEcb(
					StringConvert.HexStringToByteArray(strTemp), StringConvert.HexStringToByteArray(initKeyEnc)));

				strTemp = cardId + macPostfixLeft + cardId + macPostfixRight;
				macMasterKey = StringConvert.ByteArrayToHexString(SupportDllCrypto.Encrypt3DesEcb(
					StringConvert.HexStringToByteArray(strTemp), StringConvert.HexStringToByteArray(initKeyMac)));

				strTemp = cardId + kekPostfixLeft + cardId + kekPostfixRight;
				kekMasterKey = StringConvert.ByteArrayToHexString(SupportDllCrypto.Encrypt3DesEcb(
					StringConvert.HexStringToByteArray(strTemp), StringConvert.HexStringToByteArray(initKeyKek)));
			}

			// From here on the flow matches the first overload, but with the keys that may have
			// been diversified above.
			keyEnc = StringConvert.HexStringToByteArray(encMasterKey);
			keyMac = StringConvert.HexStringToByteArray(macMasterKey);
			keyKek = StringConvert.HexStringToByteArray(kekMasterKey);

			System.Array.Copy(response, 12, cardChallenge, 0, 8);
			strCardCryptogram = StringConvert.ByteArrayToHexString(response, 20, 8);

			if(response[11] == (byte)SecureChannelProtocolType.SCP01)
			{
				System.Array.Copy(cardChallenge, 4, derivationData, 0, 4);
				System.Array.Copy(hostChallenge, 0, derivationData, 4, 4);
				System.Array.Copy(cardChallenge, 0, derivationData, 8, 4);
				System.Array.Copy(hostChallenge, 4, derivationData, 12, 4);

				byteSessionKeyEnc = SupportDllCrypto.Encrypt3DesEcb(derivationData, keyEnc);
				if(byteSessionKeyEnc == null)
					throw new GlobalPlatformToolsException("Authentication: SessionKeyEnc is not derived");

				byteSessionKeyMac = SupportDllCrypto.Encrypt3DesEcb(derivationData, keyMac);
				if(byteSessionKeyMac == null)
					throw new GlobalPlatformToolsException("Authentication: SessionKeyMac is not derived");

				encSessionKey = StringConvert.ByteArrayToHexString(byteSessionKeyEnc);
				macSessionKey = StringConvert.ByteArrayToHexString(byteSessionKeyMac);
				kekSessionKey = kekMasterKey;
			}
			else
			{
				System.Array.Copy(response, 12, sequenceCounter, 0, 2);

				System.Array.Copy(kekConstant, 0, derivationData, 0, 2);
				System.Array.Copy(sequenceCounter, 0, derivationData, 2, 2);
				System.Array.Clear(derivationData, 4, 12);
				byteSessionKeyKek = SupportDllCrypto.Encrypt3DesCbc(derivationData, keyKek);
				if(byteSessionKeyKek == null)
					throw new GlobalPlatformToolsException("Authentication: SessionKeyKek is not derived");

				System.Array.Copy(encConstant, 0, derivationData, 0, 2);
				System.Array.Copy(sequenceCounter, 0, derivationData, 2, 2);
				System.Array.Clear(derivationData, 4, 12);
				byteSessionKeyEnc = SupportDllCrypto.Encrypt3DesCbc(derivationData, keyEnc);
				if(byteSessionKeyEnc == null)
					throw new GlobalPlatformToolsException("Authentication: SessionKeyEnc is not derived");

				System.Array.Copy(macConstant, 0, derivationData, 0, 2);
				System.Array.Copy(sequenceCounter, 0, derivationData, 2, 2);
				System.Array.Clear(derivationData, 4, 12);
				byteSessionKeyMac = SupportDllCrypto.Encrypt3DesCbc(derivationData, keyMac);
				if(byteSessionKeyMac == null)
					throw new GlobalPlatformToolsException("Authentication: SessionKeyMac is not derived");

				encSessionKey = StringConvert.ByteArrayToHexString(byteSessionKeyEnc);
				macSessionKey = StringConvert.ByteArrayToHexString(byteSessionKeyMac);
				kekSessionKey = StringConvert.ByteArrayToHexString(byteSessionKeyKek);
			}

			// Card cryptogram check
			System.Array.Copy(hostChallenge, 0, cryptogramData, 0, 8);
			System.Array.Copy(cardChallenge, 0, cryptogramData, 8, 8);
			System.Array.Copy(cryptogramPadding, 0, cryptogramData, 16, 8);
			cipher = SupportDllCrypto.Encrypt3DesCbc(cryptogramData, byteSessionKeyEnc);
			if(cipher == null)
				throw new GlobalPlatformToolsException("Authentication: Card Cryptogram is not calculated");

			System.Array.Copy(cipher, 16, cardCryptogram, 0, 8);
			if(StringConvert.ByteArrayToHexString(cardCryptogram) != strCardCryptogram)
				throw new GlobalPlatformToolsException("Authentication: Wrong Card Cryptogram");

			// Host cryptogram
			System.Array.Copy(cardChallenge, 0, cryptogramData, 0, 8);
			System.Array.Copy(hostChallenge, 0, cryptogramData, 8, 8);
			System.Array.Copy(cryptogramPadding, 0, cryptogramData, 16, 8);
			cipher = SupportDllCrypto.Encrypt3DesCbc(cryptogramData, byteSessionKeyEnc);
			if(cipher == null)
				throw new GlobalPlatformToolsException("Authentication: Host Cryptogram is not calculated");

			System.Array.Copy(cipher, 16, hostCryptogram, 0, 8);
			strHostCryptogram = StringConvert.ByteArrayToHexString(hostCryptogram);

			// MAC of External Authenticate
			cmdExtAuth = "8482" + ((byte)securityLevel).ToString("X2") + "0010";
			// The MAC input is the header, the host cryptogram and 800000, 16 bytes as in the
			// first overload.
			macData = StringConvert.HexStringToByteArray(cmdExtAuth + strHostCryptogram + "800000");

			// Stored here so CalcMac and SecurityApdu follow the same protocol as this handshake.
			ScpType = (SecureChannelProtocolType)response[11];

			if(response[11] == (byte)SecureChannelProtocolType.SCP01)
			{
				cipher = SupportDllCrypto.Encrypt3DesCbc(macData, byteSessionKeyMac);
				if(cipher == null)
					throw new GlobalPlatformToolsException("Authentication: MAC is not calculated");

				System.Array.Copy(cipher, 8, byteMac, 0, 8);
				stringMac = StringConvert.ByteArrayToHexString(byteMac);
			}
			else
			{
				cipher = SupportDllCrypto.CalculateRetailMac(macData, byteSessionKeyMac);
				if(cipher == null)
					throw new GlobalPlatformToolsException("Authentication: MAC is not calculated");

				stringMac = StringConvert.ByteArrayToHexString(cipher);
			}
			// Parses stringMac back into bytes, so byteMac holds the EXTERNAL AUTHENTICATE MAC on
			// both protocol paths. CalcMac chains the first wrapped command from it.
			byteMac = StringConvert.HexStringToByteArray(stringMac);

			cmdExtAuth = cmdExtAuth + strHostCryptogram + stringMac;
			// Sent through Apdu rather than SendApdu so the status word can be checked here.
			// SecurityLevel is still NO_SECURE, so the command goes out exactly as built.
			this.Apdu(cmdExtAuth, out sSW);
			if(sSW != "9000")
				throw new Exception("Error External Authenticate : SW = " + sSW);

			isAuthenticated = true;
			SecurityLevel = securityLevel;
		}

		/// <summary>
		/// Sends SELECT and a single INITIALIZE UPDATE with a random host challenge, and checks
		/// only the answer length and the protocol byte. Nothing from the answer is kept and no
		/// session is opened. Any failure is rethrown as a plain Exception that carries only the
		/// original message.
		/// </summary>
		public void runInitUpdate(string aid)
		{
			try
			{
				string cmdInitUpdate = "8050000008";	// Initialize Update
				byte[] hostChallenge = new byte[8];

				Select(aid);
				SupportDllCrypto.GetRandomData(hostChallenge);
				byte[] response = StringConvert.HexStringToByteArray(
					SendApdu(cmdInitUpdate + StringConvert.ByteArrayToHexString(hostChallenge), "Initialize Update"));

				if(response.Length != 28)
					throw new GlobalPlatformToolsException("Init Update Response Error");

				if(response[11] != (byte)SecureChannelProtocolType.SCP01 && response[11] != (byte)SecureChannelProtocolType.SCP02)
					throw new GlobalPlatformToolsException("Init Update: Wrong ALGSCP");
			}
			catch(Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}
		#endregion
        #region PackageData Property
        /// <summary>
        /// Returns a new ArrayList of clones of the cached PacketData entries, in cache order. It
        /// is empty when no listing has run or the last one found nothing. The module lists inside
        /// are still shared with the cache.
        /// </summary>
        public ArrayList GetSavedPacketsData()
        {
            ArrayList Data = new ArrayList();
            bool state = true;
            IEnumerator enumerator = this.packetsList.GetEnumerator();

            Data.Clear();
            if (this.packetsList.Count == 0)
            {
                return Data;
            }

            enumerator.Reset();
            state = enumerator.MoveNext();

            while (state)
            {
                PacketData data1 = (PacketData)enumerator.Current;
                Data.Add(data1.Clone());
                state = enumerator.MoveNext();
            }
            return Data;
        }
        #endregion
        #region Applet Data Property
        /// <summary>
        /// Works like GetSavedPacketsData, but for the applet cache. AppletData clones share no
        /// collection with the cache.
        /// </summary>
        public ArrayList GetSavedAppletsData()
        {
            ArrayList Applets = new ArrayList();
            bool state = true;
            IEnumerator enumerator = this.appletsList.GetEnumerator();

            Applets.Clear();
            if (this.appletsList.Count == 0)
            {
                return Applets;
            }

            enumerator.Reset();
            state = enumerator.MoveNext();

            while (state)
            {
                AppletData data1 = (AppletData)enumerator.Current;
                Applets.Add(data1.Clone());
                state = enumerator.MoveNext();
            }
            return Applets;
        }
        #endregion
        #region Filter
        /// <summary>
        /// Returns AIDs from the applet cache, so GetAppletsList or GetAppletsDomainsList must run
        /// first. An entry matches when its state equals state or state is AnyState, and when it
        /// has every bit of privileges set or privileges is 0. For example, privileges 0x80 keeps
        /// an entry with 0xC0 but drops one with 0x40.
        /// </summary>
        public StringCollection GetFilteredAppletsList(byte state, byte privileges)
        {
            StringCollection FilteredApplets = new StringCollection();
            bool temp = true;
            IEnumerator enumerator = this.appletsList.GetEnumerator();
            FilteredApplets.Clear();
            if (this.appletsList.Count == 0)
            {
                return FilteredApplets;
            }
            enumerator.Reset();
            temp = enumerator.MoveNext();
            while (temp)
            {
                AppletData data1 = (AppletData)enumerator.Current;
                if (((state == data1.State) || (state == (byte)LifeCycleStates.AnyState)) && (((privileges & data1.Privileges) == privileges) || (privileges == 0)))
                {
                    FilteredApplets.Add(data1.AppletAid);
                }
                temp = enumerator.MoveNext();
            }
            return FilteredApplets;
        }

        /// <summary>
        /// Returns the AIDs of cached packets whose life-cycle byte equals state, or all of them
        /// for AnyState. It reads the cache left by the last packet listing.
        /// </summary>
        public StringCollection GetFilteredPacketsList(byte state)
        {
            StringCollection FilteredPacketsAids = new StringCollection();
            bool temp = true;
            IEnumerator enumerator = this.packetsList.GetEnumerator();
            FilteredPacketsAids.Clear();
            if (this.packetsList.Count == 0)
            {
                return FilteredPacketsAids;
            }
            enumerator.Reset();
            temp = enumerator.MoveNext();
            while (temp)
            {
                PacketData data1 = (PacketData)enumerator.Current;
                if (((state == data1.State) || (state == (byte)LifeCycleStates.AnyState)))
                {
                    FilteredPacketsAids.Add(data1.PacketAid);
                }
                temp = enumerator.MoveNext();
            }
            return FilteredPacketsAids;
        }
        #endregion
        #region GetPacketAndModulesLists
	
		/// <summary>
		/// Lists load files with their modules through GET STATUS with P1 0x10, then returns clones
		/// of the rebuilt packetsList. The card may split its answer: 6310 asks for a follow-up
		/// with P2 0x01, 9000 ends the loop, and 6A88 means nothing was found. Needs a prior
		/// successful Authenticate.
		/// </summary>
		public ArrayList GetPacketsAndModulesList()
		{
			string cmd				="80F21000024F00";	// Get Packets and Modules 1st
			string cmdNext			="80F21001024F00";	// Get Packets and Modules Next

			string strTemp;
			byte[] byteTemp;

			int i					=0; 
   
			string sSW;
			string Sw1Next			="6310";
			string Sw1NotFound		="6A88"; 
			string sw1w2NoError		="9000"; 
            // byte AidLength       and  2 letters - Life Cycle state and Count of (Life Cycle and Module AID lists) also Count of Life Cycle and Aids
			byte AidLength			=0;
			string PacketAID;
			byte LifeCycleState		=0;
			byte AIDCount			=0;
			byte ModuleAidLength	=0;
			string ModuleAID;
			StringCollection ModulesAIDs;

            ArrayList Ret           = new ArrayList();
            bool isFirstCommand = true;

            Ret.Clear();
			// The cache is cleared before the authentication guard, so a refused call still
			// empties the previous listing.
			packetsList.Clear();

			if(!isAuthenticated)
				throw new GlobalPlatformToolsException("Authentication Needed");

			do
			{
			
				if (isFirstCommand)
				{
                    // 6310 and 6A88 are accepted besides 9000. The two codes are joined into one
                    // 8-character list, which SendApdu splits back into 4-character codes.
                    strTemp = this.SendApdu(cmd, "Get Status(Packets And Modules)", Sw1Next + Sw1NotFound, out sSW);
				isFirstCommand=false;
			}
				else
                    strTemp = this.SendApdu(cmdNext, "Get Status(Packets And Modules)", Sw1Next + Sw1NotFound, out sSW);
				
				// There is no packets & modules
                if (strTemp.Length == 0 || sSW == Sw1NotFound)
					break;
				
				// Each entry is an AID length, the AID, a life-cycle byte, one more byte, a module
				// count, then a length byte and an AID for each module. For example, 05 0102030405
				// 01 00 01 06 010203040506 is one package with one module.
				byteTemp = StringConvert.HexStringToByteArray(strTemp);

				i = 0;
				while(i < byteTemp.Length)
				{
					// AID with A5 tag
					AidLength = byteTemp[i++];
					// There must be room for the AID plus the life-cycle byte, the skipped byte
					// and the count byte. A short buffer throws instead of reading past its end.
					if (i + AidLength + 3 > byteTemp.Length)
						throw new GlobalPlatformToolsException("Get Status(Packets And Modules): Incorrect Response Data");
					
					PacketAID = StringConvert.ByteArrayToHexString(byteTemp, i, AidLength);
					i += AidLength;
					
					LifeCycleState = byteTemp[i];
					i += 2; // Skip "A6 0F" 

					AIDCount = byteTemp[i++];

					ModulesAIDs = new StringCollection();
					for(; AIDCount > 0; AIDCount--)
					{
						// A module needs at least its length byte and one more byte before the
						// bounds of its AID are checked.
						if (i + 2 > byteTemp.Length)
						throw new GlobalPlatformToolsException("Get Status(Packets And Modules): Incorrect Response Data");
						// Length of the module AID
						ModuleAidLength = byteTemp[i++];

						// Daughter's AID
						if(i + ModuleAidLength > byteTemp.Length)
						throw new GlobalPlatformToolsException("Get Status(Packets And Modules): Incorrect Response Data");

						ModuleAID = StringConvert.ByteArrayToHexString(byteTemp, i, ModuleAidLength);
						i += ModuleAidLength;
						ModulesAIDs.Add(ModuleAID);
					}
					PacketData Packet = new PacketData(PacketAID, ModulesAIDs, LifeCycleState);
					packetsList.Add(Packet);
				}
			}while(sSW != sw1w2NoError);

			// The loop ends on 9000, on an empty answer or on 6A88. Any other status word has
			// already made SendApdu throw.
			Ret = GetSavedPacketsData();

            return Ret;
		}
        
        #endregion
        #region GetPacketsList
        /// <summary>
        /// Runs GET STATUS with P1 0x20 for load files only. Each entry is an AID length, the AID,
        /// a life-cycle byte and one more byte. Paging works as in GetPacketsAndModulesList: 6310
        /// repeats the command with P2 0x01, and 9000 stops.
        /// </summary>
        public ArrayList GetPacketsList()
		{     
			string cmd					="80F22000024F00";	// 
			string cmdNext			="80F22001024F00";	// 

			string strTemp;
			byte[] byteTemp;

			int i						=0;
			
			string sSW;
			string Sw1Next				="6310";
			string Sw1NotFound		    ="6A88"; 
			string sw1w2NoError			="9000"; 

			byte AidLength				=0;
			string PacketAID;	
			byte LifeCycleState			=0;
			StringCollection   Empty    = new StringCollection();
            ArrayList Ret               = new ArrayList();
						
			
            Ret.Clear();
			packetsList.Clear();
			bool isFirstCommand = true;


			if(!isAuthenticated)
				throw new GlobalPlatformToolsException("Authentication Needed");

			do
			{
                if(isFirstCommand)
                {
                    strTemp = this.SendApdu(cmd, "Get Status(Packets)", Sw1Next + Sw1NotFound, out sSW);
                }
                else
                {
                    strTemp = this.SendApdu(cmdNext, "Get Status(Packets)", Sw1Next + Sw1NotFound, out sSW);
                }

                // There is no packets & modules
				if (strTemp.Length == 0 || sSW == Sw1NotFound)
					break;

				byteTemp	= StringConvert.HexStringToByteArray(strTemp); 
				i			=0;

				while(i < byteTemp.Length)
				{
					// AID with 4F tag
					AidLength = byteTemp[i];
					i++;
					// The AID plus its two trailing bytes must fit in what is left of the buffer,
					// or the answer is rejected.
					if(i + AidLength + 2 > byteTemp.Length)
						throw new GlobalPlatformToolsException("Get Status(Packets): Incorrect Response Data");
					
					PacketAID = StringConvert.ByteArrayToHexString(byteTemp, i, AidLength);
					i += AidLength;
					LifeCycleState = byteTemp[i];
					i++;
					byte Privileges = byteTemp[i];
					i++;
					Empty.Clear();
					PacketData Packet = new PacketData(PacketAID, Empty, LifeCycleState);
					packetsList.Add(Packet);
				}
				
				// 9000 means the card has sent its last part. With 6310 the loop asks for the next
				// part.
				if(sSW == sw1w2NoError)
					break;
	
                isFirstCommand = false;

			}while(true);

			Ret = GetSavedPacketsData();
			
			return Ret;
		}
        #endregion
        #region GetAppletsList
        /// <summary>
        /// Lists applications including security domains.
        /// </summary>
        public ArrayList GetAppletsDomainsList()
        {
            return this.GetAppletsListInternal(true);
        }
        /// <summary>
        /// Lists applications but leaves out entries whose privileges byte has bit 0x80 set.
        /// </summary>
        public ArrayList GetAppletsList()
        {
            return this.GetAppletsListInternal(false);
        }
        /// <summary>
        /// Runs GET STATUS with P1 0x40 and P2 0x00, then P2 0x01 while the card answers 6310. It
        /// rebuilds appletsList from entries made of an AID length, the AID, a life-cycle byte and
        /// a privileges byte. Returns clones of the cache and needs a prior Authenticate.
        /// </summary>
        private ArrayList GetAppletsListInternal(bool includeDomain)
        {     
            ArrayList ReturnApplets = new ArrayList();
            
			string cmd						="80F24000024F00";	 // Get Status
			string cmdNext					="80F24001024F00";	// Get Status Next

			string strTemp;
			byte[] byteTemp;

			int i							=0;
			string sSW;
			string Sw1Next					="6310";
			string Sw1NotFound				="6A88"; 
			string sw1w2NoError			    ="9000";
			
			// Skip Length, Skip state
            byte AidLength = 0;

            byte lifeCycleState = 0;
            byte privileges = 0;
            string appletAid;
			
            ReturnApplets.Clear();
			appletsList.Clear();
			bool isFirstCommand = true;

			if(!isAuthenticated)
				throw new GlobalPlatformToolsException("Authentication Needed");

			do
			{
				if (isFirstCommand)
				{
                    strTemp = this.SendApdu(cmd, "Get Status(Applets)", Sw1Next + Sw1NotFound, out sSW);
				}
				else
                    strTemp = this.SendApdu(cmdNext, "Get Status(Applets)", Sw1Next + Sw1NotFound, out sSW);

				// There is no packets & modules
                if (strTemp.Length == 0 || sSW == Sw1NotFound)
					break;

				byteTemp	= StringConvert.HexStringToByteArray(strTemp); 
				i			= 0;

				while(i < byteTemp.Length)
				{
					// AID with 4F tag
                    AidLength = byteTemp[i];
					i++;
					// The AID plus the life-cycle and privileges bytes must fit, or the answer is
					// rejected as malformed.
					if(i + AidLength + 2 > byteTemp.Length)
						throw new GlobalPlatformToolsException("Get Status(Applets): Incorrect Response Data");
					
                    appletAid = StringConvert.ByteArrayToHexString(byteTemp, i, AidLength);
					i += AidLength;
                    lifeCycleState = byteTemp[i];
					i++;
                    privileges = byteTemp[i];
					i++;
                    if (!includeDomain)
                    {
                        // i has already moved past this entry, so continue only skips storing it.
                        if ((privileges & 0x80) != 0) // Security Domains
						{
							continue;
						}
					}
                    AppletData Applet = new AppletData(appletAid, lifeCycleState, privileges);
                    this.appletsList.Add(Applet);

				}
				
				if(sSW == sw1w2NoError)
					break;
	
                isFirstCommand = false;

			}while(true);
			
			ReturnApplets =  GetSavedAppletsData();
			
			return ReturnApplets;
		}
		#endregion
		#region InstallForLoad
		/// <summary>
		/// Overload without a load-file hash or load token. Both go out as zero-length fields.
		/// </summary>
		private void InstallForLoad(string securityDomainAid, string packetAid, string codeSpace, string volatileDataSpace, string nonVolatileDataSpace)
		{
			InstallForLoad(securityDomainAid, packetAid, codeSpace, volatileDataSpace, nonVolatileDataSpace, "","");
		}

		/// <summary>
		/// Builds the INSTALL [for load] data (P1 0x02) from hex strings. The package AID, security
		/// domain AID, hash, parameters and token are each preceded by their byte length, and the
		/// whole data is preceded by Lc. Each length is the hex length divided by 2 stored in one
		/// byte, so every part and the whole data must stay under 256 bytes.
		/// </summary>
		private void InstallForLoad(string securityDomainAid, string packetAid, string codeSpace, string volatileDataSpace, string nonVolatileDataSpace, string loadFileHash, string loadToken)
		{
			string cmd						="80E60200";	//Install For Load
			
			string strLength;
			byte[] byteTemp					= new byte[1];
			string strSpaceLength;
			
			string cmdData;
			string tag						="EF";
			string tagCodeSpace				="C602";
			string tagVolatileDataSpace		="C702";
			string tagNonVolatileDataSpace	="C802";
			string strCodeSpace				="";
			string strVolatileDataSpace		="";
			string strNonVolatileDataSpace	="";
			string SpaceData				=""; 
			string strSecurityDomainAidLength;
			string strPacketAidLength;

			byteTemp[0]=(byte)(securityDomainAid.Length/2);
			strSecurityDomainAidLength = StringConvert.ByteArrayToHexString(byteTemp);
			byteTemp[0]=(byte)(packetAid.Length/2);
			strPacketAidLength = StringConvert.ByteArrayToHexString(byteTemp);
			
			// Each space given as 4 hex characters (2 bytes) gets its tag with the fixed length
			// 02. Empty spaces are left out.
			if(codeSpace.Length			!= 0)
				strCodeSpace			= tagCodeSpace				+ codeSpace;
			if(volatileDataSpace.Length	!= 0)
				strVolatileDataSpace	= tagVolatileDataSpace		+ volatileDataSpace;
			if(nonVolatileDataSpace.Length	!= 0)
				strNonVolatileDataSpace =tagNonVolatileDataSpace	+ nonVolatileDataSpace;
			
			SpaceData=strCodeSpace+strVolatileDataSpace+strNonVolatileDataSpace;
			// When any space is present, the parameters become EF, their length, then the spaces.
			// For example, codeSpace 1000 alone gives EF04C6021000, a 6-byte field. Without spaces
			// the parameter field is empty and its length is 00.
			byteTemp[0]=(byte)(SpaceData.Length/2);
			if(byteTemp[0]!=0)
				cmdData= tag + StringConvert.ByteArrayToHexString(byteTemp) + SpaceData ;
			else
				cmdData="";
			byteTemp[0] = (byte)(cmdData.Length/2);
			strSpaceLength=StringConvert.ByteArrayToHexString(byteTemp);
			byteTemp[0] =(byte)(loadFileHash.Length/2);
			string strLoadFileHash=StringConvert.ByteArrayToHexString(byteTemp);
			byteTemp[0]=(byte)(loadToken.Length/2);
			string strLoadToken=StringConvert.ByteArrayToHexString(byteTemp);

			// The order is package AID, security domain AID, hash, parameters, then token, each
			// with its length byte. With no hash or token these appear as 00.
			string installData=strPacketAidLength+packetAid 
							+strSecurityDomainAidLength+securityDomainAid 
							+strLoadFileHash+loadFileHash
							+strSpaceLength+cmdData 
							+strLoadToken+loadToken;

			byteTemp[0] = (byte)(installData.Length/2);
			strLength	= StringConvert.ByteArrayToHexString(byteTemp);

			SendApdu(cmd + strLength + installData, "Install For Load");
		}
		#endregion
		#region PerformPacketLoad
		/// <summary>
		/// Sends the load image as LOAD commands. The first command starts with tag C4 and the
		/// total length in one byte (under 128), in the 81 form (under 256) or in the 82 form; i is
		/// the size of this header. Each block fits ApduDataLengthLimit, P2 is the block number,
		/// and P1 switches from 00 to 80 on the last block. For 300 bytes with limit 128: 124 image
		/// bytes after C482012C, then 128, then 48 with P1 80, numbered 00, 01 and 02.
		/// </summary>
		public void PerformPacketLoad(byte[] loadBuffer)
		{
			string cmd						="80E8";	//Load Packet
			string strP1					="00";
			string strP1prev				="80";
			string strP1Temp				=strP1;
			
			int length = 0;
			int blockSize;
			string blockTlvTagLength;
			string strBlock;
			bool isLastCommand				= false;
			bool isFirst					= true;
			
			if(onEventStartProgress != null)
				onEventStartProgress(loadBuffer.Length);

			int byteBlockCounter			= 0;

			int loadBufferLength			= loadBuffer.Length; 
			
			byte[] byteBlockTlvTagLength;
			string strDataTag;
			int i;
			
			
			// the first block, P2="00"
			if (loadBufferLength < 128)
			{
				byteBlockTlvTagLength = new byte[1];
				byteBlockTlvTagLength[0] = (byte)loadBufferLength;
				strDataTag = "C4";
				i = 2;
			}
			else if (loadBufferLength < 256)
			{
				byteBlockTlvTagLength = new byte[1];
				byteBlockTlvTagLength[0] = (byte)loadBufferLength;
				strDataTag = "C481";
				i = 3;
			}
			#region Limiters 65K-1; 65K; 16M; 1G; 4G; SysCall CAP File Limiters
			else		// loadBufferLength >=256
			{
				byteBlockTlvTagLength = new byte[2];
				strDataTag = "C482";
				i = 4;
                // Above 65535 the two length bytes are set to FF FF.
                if (loadBufferLength > 65535) //legal limit
                {
                    byteBlockTlvTagLength[0] = 0xFF;
					byteBlockTlvTagLength[1] = 0xFF;
                }
                else
                {
                    // Big-endian length; for example, 300 gives 01 2C.
                    byteBlockTlvTagLength[0] = (byte)(loadBufferLength / 256);
                    byteBlockTlvTagLength[1] = (byte)(loadBufferLength % 256);       
                }
			}
            #endregion
			blockTlvTagLength = StringConvert.ByteArrayToHexString(byteBlockTlvTagLength);

			
			while(length < loadBufferLength)
			{
				// Decides before the block is built whether this is the last command. The first
				// block must also fit its header bytes (i), later blocks only the remaining data.
				// The last one gets P1 80.
				if(	(isFirst && (((loadBufferLength + i - length) <= ApduDataLengthLimit))) ||
					(!isFirst && ((loadBufferLength - length) <=ApduDataLengthLimit)) )
				{
					isLastCommand = true;
					strP1Temp = strP1prev;
				}

				strBlock="";
				
				// First block, with more data than fits: fill the limit minus the header, for
				// example 128 - 4 = 124 image bytes.
				if (isFirst && loadBufferLength > ApduDataLengthLimit - i)
				{
					blockSize = (byte)(ApduDataLengthLimit - i);
					strBlock = strDataTag + blockTlvTagLength;
					isFirst = false;
				}
				else if (isFirst)
				{
					// The whole image fits in one command together with its header.
					blockSize = loadBufferLength;
					strBlock = strDataTag + blockTlvTagLength;
					isFirst = false;
					isLastCommand = true;
				}
				else if(!isLastCommand && loadBufferLength - length > ApduDataLengthLimit)
				{
					// Middle block: a full ApduDataLengthLimit bytes.
					blockSize = ApduDataLengthLimit;
				}
				else
				{
					// The remaining bytes make the final block.
					blockSize = loadBufferLength - length;
					isLastCommand = true;
				}

				string strData = StringConvert.ByteArrayToHexString(loadBuffer, length, blockSize);
				length += blockSize;
						
				// Lc adds the header bytes carried in the first block. strBlock is empty for later
				// blocks, so nothing is added there.
				blockSize += (byte)(strBlock.Length / 2);

                // Command layout: 80 E8, P1, the block number as P2, Lc, then the data. Header
                // plus data never exceed the byte-sized limit, so Lc always formats as two hex
                // digits.
                SendApdu(cmd + strP1Temp + byteBlockCounter.ToString("X2") + blockSize.ToString("X2")
                    + strBlock + strData, "Load Packet");
				// The block number stays at 255 once it reaches it.
				if(byteBlockCounter < 255)
					byteBlockCounter++;
				// Reports the image bytes sent so far, header bytes not included.
				if(onEventValueProgress != null)
					onEventValueProgress(length);
			}

			if(onEventEndProgress != null)
				onEventEndProgress();
		}
		#endregion
		#region LoadPacket
        /// <summary>
        /// Loads with no memory parameters and no load token.
        /// </summary>
        public void LoadPacket(string capFilePath, string securityDomainAid,
			out string packetAid, out StringCollection appletAidList)
		{
			LoadPacket(capFilePath, securityDomainAid, out packetAid, out appletAidList, "","","");
		}
		
		/// <summary>
		/// Loads without a load token.
		/// </summary>
		public void LoadPacket(string capFilePath, string securityDomainAid,
			out string packetAid, out StringCollection appletAidList,
			string codeSpace, string volatileDataSpace, string nonVolatileDataSpace)
		{
			LoadPacket(capFilePath, securityDomainAid, out packetAid, out appletAidList, codeSpace, volatileDataSpace, nonVolatileDataSpace,"");
		}

		/// <summary>
		/// Reads a CAP file, checks the parameters, sends INSTALL [for load] and then the LOAD
		/// blocks. It hands back the package AID and the applet AIDs read from the file. With a
		/// non-empty loadToken, the CalculateHashSHA1 result over the load image is sent with the
		/// token; otherwise both fields are empty.
		/// </summary>
		public void LoadPacket(string capFilePath, string securityDomainAid,
			out string packetAid, out StringCollection appletAidList,
			string codeSpace, string volatileDataSpace, string nonVolatileDataSpace, string loadToken)
		{
			byte[] loadBuffer;
			int loadBufferLength			= 0;
			byte[] packetAidByte;
			string appletAidtemp;
			int appletCount					= 0;
			int i							= 0;

			appletAidList = new StringCollection();
			appletAidList.Clear();
			byte[] loadFilesTags			= new byte[10] { 0x00,0x01,0x02,0x03,0x04,0x05,0x06,0x07,0x08,0x09};
			CapFile2 loadFile			= new CapFile2();

			if(capFilePath.Length == 0)
				throw new GlobalPlatformToolsException("No File Path");

			// The security domain AID may be empty, which gives length byte 00 in INSTALL, or 5 to
			// 16 bytes of even-length hex.
			if((securityDomainAid.Length < 10 && securityDomainAid.Length > 0) || securityDomainAid.Length % 2 != 0 || securityDomainAid.Length > 32)
				throw new GlobalPlatformToolsException("Wrong Security Domain AID");
			
			// Each space is empty or exactly 4 hex characters, matching the fixed 02 length that
			// InstallForLoad writes.
			if((codeSpace.Length != 0 && codeSpace.Length != 4) || (volatileDataSpace.Length != 0 && volatileDataSpace.Length != 4) || (nonVolatileDataSpace.Length != 0 && nonVolatileDataSpace.Length != 4))
				throw new GlobalPlatformToolsException("Install For Load: Wrong Parameters");

			// Checked after the parameter tests but before the file is opened, so a bad argument
			// is reported ahead of a missing session.
			if(!isAuthenticated)
				throw new GlobalPlatformToolsException("Authentication Needed");
		
			loadFile.Open(capFilePath);
			
			if(loadFile.ReadDataForLoading(loadFilesTags) != 0)
				throw new GlobalPlatformToolsException("CAP File Read Error");
			
			// A zero length means nothing loadable was parsed from the file.
			loadBufferLength=loadFile.GetDataForLoadingLength();
			if(loadBufferLength==0)
				throw new GlobalPlatformToolsException("CAP File Parse Error");
			
			loadBuffer=loadFile.GetDataForLoading();
			packetAidByte = loadFile.GetPacketAID();
			if (packetAidByte == null)
				throw new GlobalPlatformToolsException("Packet AID Is Missing");
			
			// The AID comes with its length in byte 0. For example, 05 0102030405 gives
			// 0102030405.
			packetAid=StringConvert.ByteArrayToHexString(packetAidByte,1,packetAidByte[0]);
			
			// The package AID must be 5 to 16 bytes.
			if(packetAid.Length <10 || packetAid.Length%2 !=0 || packetAid.Length > 32)
				throw new GlobalPlatformToolsException("Wrong Packet AID");
			
			appletCount = loadFile.GetAppletAidAmount();
			if ((appletCount!=0))
			{
				for(i = 0; i < appletCount; i++)
				{
					// Applet AIDs are length-prefixed in the same way. A null entry ends the loop
					// early, keeping the AIDs found before it.
					packetAidByte = loadFile.GetAppletAidByIndex((byte)i);
					if (packetAidByte==null)
						break;
					
					appletAidtemp = StringConvert.ByteArrayToHexString(packetAidByte, 1, packetAidByte[0]);
					appletAidList.Add(appletAidtemp);
				}
			}

			if(loadToken != string.Empty)
			{
				string strHash = StringConvert.ByteArrayToHexString(SupportDllCrypto.CalculateHashSHA1(loadBuffer));
				this.InstallForLoad(securityDomainAid, packetAid, codeSpace, volatileDataSpace, nonVolatileDataSpace, strHash, loadToken);
			}
			else
			{
				this.InstallForLoad(securityDomainAid, packetAid, codeSpace, volatileDataSpace, nonVolatileDataSpace);
			}

			
			// Builds a label for the log: the name from TranslatePacketAID if there is one, then a
			// version from load image bytes 11 and 10. For example, byte 10 = 3 and byte 11 = 1
			// print v1.3.
			string sEmbbededPak = this.TranslatePacketAID(packetAid);
			if(sEmbbededPak != "")
				sEmbbededPak += " ";
			sEmbbededPak += "v" + ((int)loadBuffer[11]) + "."
				+ ((int)loadBuffer[10]) ;

			// logging to Output
			this.WriteLog("---------------- Load packet ----------------\n");
			this.WriteLog("AID " + packetAid + " (" + sEmbbededPak + ") " + loadBuffer.Length + " bytes long\n");
			this.WriteLog("---------------------------------------------\n\n");

			// LOAD comes last. SendApdu throws on any non-9000 answer, so a rejected INSTALL stops
			// the method before any block is sent.
			this.PerformPacketLoad(loadBuffer);
		}
		#endregion	
		#region TranslatePacketAID
		/// <summary>
		/// Maps an AID hex string to a readable name for log output by exact, case-sensitive match.
		/// An unknown AID gives an empty string, which LoadPacket then leaves out of its label.
		/// </summary>
		public string TranslatePacketAID(string packetAid)
		{
			string s="";
			// ---------------- Treat statically known packets content know pak AIDs treatment ------------------
			switch(packetAid)
			{
				case "A0000004329000":    
					s="UEC ID Application";
					break;
				case "F7496E70617349706179534441":
					s="IPay SDA";
					break;
				case "F7496E70617349706179444441":
					s="IPay DDA";
					break;
				case "F7496E706173536F6369616C4170":
					s="LANLARA Social Applet";
					break;
				case "F7496E7061734461746153414D":
					s="LANLARA Social SAM";
					break;
				case "A00000043210":
					s="LANLARA Bioapplet";
					break;
				case "F00000000101":
					s="LANLARA ScriptSam";
					break;
				case "F643494E504153504F54":
					s="LANLARA Keys Data Container";
					break;
				case "F0000000000808":
					s="Simple MifareManager";
					break;
				case "F7496E7061734D69666172654D6E67":
					s="LANLARA MifareManager";
					break;
				case "F7496E7061734D69664D6E67":
					s="LANLARA NewMifareManager";
					break;
				case "A000000078584C53534401":
					s="XLS SD";
					break;

                //
                // -------------------------------------------------
                // Real packets to Main Applications mapping -------
                // -------------------------------------------------
                // 
                // Base platform packets
                // 
				case "A0000000620001":
					s="java.lang";
					break;
				case "A0000000620002":
					s="java.io";
					break;
				case "A0000000620003":
					s="java.rmi";
					break;
				case "A0000000620101":
					s="javacard.framework";
					break;
				case "A000000062010101":
					s="javacard.framework.service";
					break;
				case "A0000000620102":
					s="javacard.security";
					break;
				case "A0000000620201":
					s="javacardx.crypto";
					break;
				case "A00000015100":
					s="org.globalplatform";
					break;
				case "A0000000030000":
					s="visa.openplatform";
					break;
				case "A000000004000000":
					s="ISD (MC)";
					break;
				case "A00000003000009004650010000012":
					s="Axalto EMV Library";
					break;
				case "A00000003000009001650210000012":
					s="Axalto EMV Core Library";
					break;
				case "A000000003101012":
					s="VSDC Client (v1.2)";
					break;
				case "A00000006500009001650210000012":
					s="Axalto JSmart Library";
					break;
				case "A000000065101012":
					s="Axalto JSmart Client v1.2";
					break;
				case "A00000003000009004650110000012":
					s="Axalto MChip Library";
					break;
				case "A00000003000009004660010000012":
					s="Axalto MChip2.1 Client v1.2";
					break;
				case "A00000003000009004660010000020":
					s="Axalto MChip2.1 Client v2.0";
					break;
				case "A000000098300000":
					s="Axalto Smart Framework";
					break;
				case "A000000078584C50":
					s="Axalto XLS V5.4.0";
					break;
				case "A00000000227011000":
					s="Axalto SEED Algo";
					break;
				case "A00000000310":	// VSDC AIDs
					s="VSDC applet (v2.4.1/v2.5.1/etc)";
					break;
				case "A00000000410":	// MChip AIDs
					s="MChip applet";
					break;
				case "504159464c455850355311":
					s="Axalto Payflex";
					break;
				case "A000000065101022":
					s="Axalto JSmart Client v2.2";
					break;
				case "A000000227011000":	
					s="Axalto SEED Algo(koreanpackage.crypto)";
					break;
				case "A000000065101026":	
					s="Axalto JSmart Client v2.6";
					break;
				case "A000000065101030":	
					s="Axalto JSmart Client v3.0";
					break;
				
                case "D410650990003000":	
                    s="South Korea - KCash ATM";
					break;
                case "D410650990001000":	
                    s="South Korea - KCash PKI";
					break;
                case "D410650990002000":	
                    s="South Korea - KCash";
                    break;
                case "D4106401604D4600":
                    s = "South Korea - Kona Mifare Applet";
                    break;

                case "A000000004304D4334100210":
                    s = "Axalto MChip4 Lite/Select Client v2.0";
                    break;
                    
                case "A000000018434D00":	
					s="GemPlus Card Manager";
					break;
				case "A0000000180F00000183":    
					s="GemPlus MChip4Select/Paypass/PPSE v2.1-v2.3";
                    break;
                case "A0000000180F000001832713":
                    s = "GemPlus MChip4Select/Paypass/PPSE v2.7-v2.9";
                    break;
				case "A00000001830030F0000000000000000": 
					s="GemPlus Mifare Access Applet";
					break;
				case "A00000001830030F00000000000000FF": 
					s="GemPlus Mifare Access Applet";
					break;
				case "A00000001830900000":
					s="GemPlus Mifare Access Applet (Installed)";
					break;
				case "A000000018100301":	
					s="com.gemplus...activation";
					break;
				case "A000000018100201":	
					s="com.gemplus.javacardx.crypto?";
					break;
				case "A00000001800D15600":	
					s="GemPlus PBOC?";
					break;
				case "A0000000035350":	
					s="VISA security domain (RSA)";
					break;
				case "636F6D2E6178616C746F2E70626F63":	
					s="GemPlus PBOC 2.0 e-Purse";
					break;
				case "A000000018320B0100000000000000FF":	
					s="GemPlus PMPC ATM";
					break;
				case "585900FF00FF020049":	
					s="GemPlus WG10";
					break;
				case "A000000018300C0100000000000000FF":	
					s="GemPlus Setec EID";
					break;
				case "A000000018300C0200000000000000FF":	
					s="GemPlus Setec EID";
					break;
				case "A000000018300C0300000000000000FF":	
					s="GemPlus Setec EID";
					break;
				case "A00000001830030100000000000000FF":	
					s="GemPlus MPCOS Applet";
					break;

				case "A00000001830080100000000000000FE":	
					s="GemSafe ID API (Classic v2)";
					break;
				case "A00000001830080100000000000000FF":
					s="GemSafe ID (Classic v2)";
				break;
				case "A00000001830060200000000000000FF":
					s="GemPlus Mistral Lite Applet";
				break;
				case "A00000001830060100000000000000FF":
					s="GemPlus Mistral Lite Share";
				break;
				case "A00000001830060200000000000000FE":
					s="GemPlus Mistral Lite API";
				break;
				case "A00000001830030100000000000000FE":
					s="GemPlus MPCOS API";
				break;
				case "A00000024300130000000101":
					s="GemPlus MPCOS instance AID";
				break;
				case "A00000001830040100000000000000FF":
					s="GemPlus Mistral Applet";
				break;
				case "A00000001830040100000000000000FE":
					s="GemPlus Mistral API";
				break;
				case "A000000018100106":
					s="com.gemplus.javacard.util";
				break;
				case "A000000018100107":
					s="com.gemplus.javacard.conformance";
				break;
				case "A000000018100101":
					s="Gemalto Security Domain";
				break;
				case "A000000018100102":
					s="com.gemplus.javacardx.crypto";
				break;
				case "A000000018100108":
					s="com.gemplus.javacard.stub";
				break;
				case "A0000001320001":
					s="org.javacardforum.javacard.biometry";
				break;
				case "A00000008400":
					s="Precise Biometrics Cryptomanager";
				break;
				case "A0000000031010FFE010":	// - is VISA's CPA02-1-16 (subset of VISA's specifications).
					s="CPA08-1-17";
				break;
				case "A0000000650000FFE010":
					s="GemPlus CPA Release 1.0";
				break;
				case "A0000000183203010000000000000011":
					s="GemPlus CPA Lib Release 1.1";
					break;
				case "A0000000183203020000000000000011":
					s="GemPlus CPA Release 1.1";
				break;
				case "A000000018100202":
					s="com.gemplus.javacardx.nax";
				break;
				case "A00000001830070100000000000000FF":	// For Pse 2.0
					s="Gemalto PSE 2.0 applet";
				break;
				case "A00000001830070100000000000001FF":	// For Dual PSE 1.0
					s="Gemalto Dual PSE 1.0";
				break;
				case "A000000003101020": 
					s="Dual VSDC < 1.69";
				break;
				case "A000000003101021": 
					s="Dual VSDC 1.69";
				break;
				case "A00000001830070100000000000002FF":
					s="Gemalto Global PIN Applet";
				break;
				case "A000000018300B0100000000000000FF":
					s="Gemborder nax 2.1";
				break;
				case "A0000000183009010000000000000000":
					s="Gemborder personalization applet v1";
				break;
				case "A000000018300A010000000000000000":
					s="Gemborder personalization applet v1";
				break;
				case "A0000000183009020000000000000000":
					s="Gemborder functional applet v1";
				break;
				case "A000000018300A020000000000000000":
					s="Gemborder functional applet v1";
				break;
				case "315041592E":
					s="PSE"; // it has pecial hint in Gemalto, see GemPlus MChip4Select/Paypass/PPSE v2.1-v2.3 above
				break;
				case "A0000000180F000001832714": // H-107-J01	
					s="MChip4 Select/Paypass/PPSE v2.B";
					break;
				case "A000000004304D4F4453200110":
					s="MODS";
				break;
				case "A0000004480101010601":
					s="eToken ГОСТ";
				break;
				case "A0000004329953552E4F44542E":
                // UEC ODT Service
					s="МО ВТ УЭК";
				break;
				case "F0000004329953552E4F44542E": // for Extra Memory Info (LANLARA)
					s="Lanlara MemoryInfo";
					break;
			}
			return s;
		}
		#endregion

		#region  InstallApplet
		/// <summary>
		/// Installs without an install token, which is sent as length 00.
		/// </summary>
		public void InstallApplet(string packetAid, string appletAid,
			string instanceAid, string volatileDataSpace, string nonVolatileDataSpace, string applicationParams, string applicationPrivileges)
		{
			InstallApplet(packetAid,appletAid,instanceAid,volatileDataSpace,nonVolatileDataSpace,applicationParams,applicationPrivileges, "");
		}


		/// <summary>
		/// Sends INSTALL with P1 0x0C, which installs one applet class of a loaded package under a
		/// new instance AID and makes it selectable. All arguments are hex strings. The method
		/// checks their lengths, builds the C9 application parameters and the optional EF memory
		/// block, and prefixes each part with its byte length.
		/// </summary>
		public void InstallApplet(string packetAid, string appletAid,
			string instanceAid, string volatileDataSpace, string nonVolatileDataSpace, string applicationParams, string applicationPrivileges, string installToken)
		{
			string cmd						="80E60C00";	//Install Applet
			
			string strLength;
			byte[] byteTemp					= new byte[1];
			string strSpaceLength;
			string cmdData;
			string tag						="EF";
			string tagCodeSpace				="C9";
			string tagVolatileDataSpace		="C702";
			string tagNonVolatileDataSpace	="C802";
			string strVolatileDataSpace		="";
			string strNonVolatileDataSpace	="";
			string symbols					="00";
			string SpaceData				="";
			string apptag;
			string strPacketAidLength;
			string strAppletAidLength;
			string strInstanceAidLength;
			string applicationPrivilegesLength;

			if(!isAuthenticated)
				throw new GlobalPlatformToolsException("Authentication Needed");
			
			// Privileges must be exactly one byte, each space empty or 2 bytes, the parameters
			// whole bytes, and each AID 5 to 16 bytes.
			if(	applicationPrivileges.Length != 2 ||
				(volatileDataSpace.Length != 0 && volatileDataSpace.Length != 4) || 
				(nonVolatileDataSpace.Length != 0 && nonVolatileDataSpace.Length != 4) || 
				applicationParams.Length % 2 != 0 || packetAid.Length % 2 != 0 || 
				packetAid.Length > 32 || packetAid.Length<10 || appletAid.Length % 2 != 0 || 
				appletAid.Length > 32 || appletAid.Length < 10 || instanceAid.Length % 2 != 0 || 
				instanceAid.Length > 32 || instanceAid.Length < 10)
				throw new GlobalPlatformToolsException("Install Applet: Wrong Parameters");

			byteTemp[0]=(byte)(packetAid.Length/2);
			strPacketAidLength = StringConvert.ByteArrayToHexString(byteTemp);
			byteTemp[0]=(byte)(appletAid.Length/2);
			strAppletAidLength = StringConvert.ByteArrayToHexString(byteTemp);
			byteTemp[0]=(byte)(instanceAid.Length/2);
			strInstanceAidLength = StringConvert.ByteArrayToHexString(byteTemp);
			
			// The parameter length is written in BER form: one byte under 128, otherwise preceded
			// by 81, so 200 bytes give 81C8. Without parameters the length stays 00, giving C900.
			if(applicationParams.Length !=0)
			{
				byteTemp[0]=(byte)(applicationParams.Length/2);
				if(byteTemp[0]>=0x80)
					symbols="81" +  StringConvert.ByteArrayToHexString(byteTemp);
				else
					symbols=StringConvert.ByteArrayToHexString(byteTemp);
			}

			apptag = tagCodeSpace + symbols + applicationParams;

			if(volatileDataSpace.Length != 0)
				strVolatileDataSpace = tagVolatileDataSpace + volatileDataSpace;
			if(nonVolatileDataSpace.Length != 0)
				strNonVolatileDataSpace = tagNonVolatileDataSpace + nonVolatileDataSpace;
			
			// Memory spaces, if any, follow the C9 field inside an EF block. For example,
			// volatileDataSpace 0200 alone gives C900EF04C7020200.
			SpaceData = strVolatileDataSpace + strNonVolatileDataSpace;
			byteTemp[0] = (byte)(SpaceData.Length/2);
			if(byteTemp[0]!=0)
				cmdData = apptag + tag + StringConvert.ByteArrayToHexString(byteTemp) + SpaceData ;
			else
				cmdData = apptag;
			byteTemp[0] = (byte)(cmdData.Length/2);
			strSpaceLength=StringConvert.ByteArrayToHexString(byteTemp);
			byteTemp[0] = (byte)(installToken.Length / 2);
			string strInstallToken=StringConvert.ByteArrayToHexString(byteTemp);

			// The privileges field is always one byte long, as checked above.
			applicationPrivilegesLength = "01";
			string installData=strPacketAidLength+packetAid
							+strAppletAidLength+appletAid
							+strInstanceAidLength+instanceAid
							+applicationPrivilegesLength+applicationPrivileges
							+strSpaceLength+cmdData
							+strInstallToken+installToken;

			// Lc is a single byte, so the install data must stay within 255 bytes.
			byteTemp[0]=(byte)(installData.Length/2);
			strLength=StringConvert.ByteArrayToHexString(byteTemp);

			SendApdu(cmd + strLength + installData, "Install Applet");
		}
		#endregion
		#region GetCPLC
		/// <summary>
		/// Reads CPLC data with GET DATA for tag 9F7F. An answer with fewer than 74 hex characters
		/// (37 bytes) throws, and the message gives the length in bytes. 6A83 is accepted by
		/// SendApdu, but its short answer then fails that length check.
		/// </summary>
		public string GetCplc()
		{
			string cmd							="80CA9F7F00";	//Get CPLC
		    string str;
            string strCmdName                   = "Get CPLC";
			str = SendApdu(cmd, strCmdName, "6A83"); // We can face SW of 6A83 if incorrect 
            if (str.Length < 74)
            {
                throw new SupportDllCardReaderException(strCmdName
                    + @" Error. CPLC is too short (" + str.Length / 2 + " bytes)");
            }
            return str;
		}
		#endregion
		#region DeriveKeys
		/// <summary>
		/// Derives card-specific ENC, MAC and KEK keys from base keys without opening a channel. It
		/// uses the last 2 bytes of the AID and 4 bytes of CPLC data. Each key encrypts a 16-byte
		/// block in ECB mode: AID tag, counter and left postfix, then AID tag, counter and right
		/// postfix.
		/// </summary>
		public void DeriveKeys(string aid, string initKeyEnc, string initKeyMac, 
			string initKeyKek, out string derivedKeyEnc, out string derivedKeyMac, out string derivedKeyKek)
		{
			string cplc;
			string encPostfixLeft				= "F001";
			string encPostfixRight				= "0F01";
			string macPostfixLeft				= "F002";
			string macPostfixRight				= "0F02";
			string kekPostfixLeft				= "F003";
			string kekPostfixRight				= "0F03";
			byte[] key;
			string strTemp;
			byte[] byteTemp;
			byte[] keyDerivationData;
			int diversData							= 3;
			int serialNum							= 12;
			
			// SELECT and GET DATA run before the argument checks, so they reach the card even when
			// the keys are malformed.
			Select(aid);								// Select Application
			cplc = GetCplc();							// Get CPLC On Application

			// Each key must be 32 hex characters (16 bytes), and the AID 10 to 32 hex characters.
			if( aid.Length < 10
				|| aid.Length > 32 
				|| initKeyEnc.Length != 32
				|| initKeyMac.Length != 32
				|| initKeyKek.Length != 32
				|| cplc.Length < 32)
				throw new GlobalPlatformToolsException("Key Derivation: Wrong Parameters");

			byteTemp = StringConvert.HexStringToByteArray(aid);
			// The last two AID bytes; for example, AID 0102030405 gives 0405.
			string aidtag						= StringConvert.ByteArrayToHexString(byteTemp,  byteTemp.GetLength(0)-2, 2);
			byteTemp = StringConvert.HexStringToByteArray(cplc);
			// Four CPLC bytes starting at offset 15, that is 3 + 12.
			string counter						= StringConvert.ByteArrayToHexString(byteTemp, diversData + serialNum, 4);
			
			// For example, tag 0405 and counter 0A0B0C0D give 04050A0B0C0DF00104050A0B0C0D0F01 as
			// the ENC input.
			strTemp = aidtag + counter + encPostfixLeft + aidtag + counter + encPostfixRight;
			keyDerivationData = StringConvert.HexStringToByteArray(strTemp);
			key = StringConvert.HexStringToByteArray(initKeyEnc);
			byte[] byteDerivedKeyEnc = SupportDllCrypto.Encrypt3DesEcb(keyDerivationData, key);
			
			if(byteDerivedKeyEnc == null)
				throw new GlobalPlatformToolsException("Key Derivation: Encryption Error");

			derivedKeyEnc = StringConvert.ByteArrayToHexString(byteDerivedKeyEnc); 
			
			strTemp = aidtag + counter + macPostfixLeft + aidtag + counter + macPostfixRight;
			keyDerivationData = StringConvert.HexStringToByteArray(strTemp);
			key = StringConvert.HexStringToByteArray(initKeyMac);
			byte[] byteDerivedKeyMac = SupportDllCrypto.Encrypt3DesEcb(keyDerivationData, key);
		
			if(byteDerivedKeyMac == null)
				throw new GlobalPlatformToolsException("Key Derivation: Encryption Error");

			derivedKeyMac = StringConvert.ByteArrayToHexString(byteDerivedKeyMac);
	
			strTemp = aidtag + counter + kekPostfixLeft + aidtag + counter + kekPostfixRight;
			keyDerivationData = StringConvert.HexStringToByteArray(strTemp);
			key = StringConvert.HexStringToByteArray(initKeyKek);
			byte []byteDerivedKeyKek = SupportDllCrypto.Encrypt3DesEcb(keyDerivationData, key);
		
			if(byteDerivedKeyKek == null)
				throw new GlobalPlatformToolsException("Key Derivation: Encryption Error");

			derivedKeyKek = StringConvert.ByteArrayToHexString(byteDerivedKeyKek);
		}
		#endregion
		#region Delete
		/// <summary>
		/// Sends DELETE for one AID as tag 4F, a length byte and the AID. Lc is the AID length plus
		/// 2 for the tag and length bytes, so a 5-byte AID gives 80E40000 07 4F05 followed by the
		/// AID. 6200 and 6A88 are accepted as well as 9000, so an absent AID does not throw.
		/// </summary>
		public void Delete(string aid)
		{
			byte[] byteTemp						= new byte[1];
			string strLength;
			string strAidLength;
			
			string cmd							="80E40000";	//Delete
			string tag							="4F";

			if(!isAuthenticated)
				throw new GlobalPlatformToolsException("Delete: Authentication Needed");
			
			if(aid.Length == 0 || aid.Length % 2 != 0)
				throw new GlobalPlatformToolsException("Delete: Wrong AID");

			// Calculate AID Length
			byteTemp[0]=(byte)(aid.Length/2);
			strAidLength = StringConvert.ByteArrayToHexString(byteTemp);
			byteTemp[0] += 2;
			strLength = StringConvert.ByteArrayToHexString(byteTemp);
				
			SendApdu(cmd + strLength + tag + strAidLength + aid, "Delete", "6200 6A88");
		}
		#endregion
		#region DeleteRelatedObject
		/// <summary>
		/// Same as Delete but with P2 0x80, which also removes the objects related to the AID. It
		/// accepts the same status words.
		/// </summary>
		public void DeleteRelatedObject(string aid)
		{
			byte[] byteTemp						= new byte[1];
			string strLength;
			string strAidLength;
			
			string cmd							="80E40080";	//Delete Related
			string tag							="4F";

			if(!isAuthenticated)
				throw new GlobalPlatformToolsException("DeleteRelatedObject: Authentication Needed");
			
			if(aid.Length == 0 || aid.Length % 2 != 0)
				throw new GlobalPlatformToolsException("DeleteRelatedObject: Wrong AID");

			byteTemp[0]=(byte)(aid.Length/2);
			strAidLength = StringConvert.ByteArrayToHexString(byteTemp);
			byteTemp[0] += 2;
			strLength = StringConvert.ByteArrayToHexString(byteTemp);
				
			SendApdu(cmd + strLength + tag + strAidLength + aid, "DeleteRelatedObject", "6200 6A88");
		}
		#endregion
		#region  Select
		/// <summary>
		/// SELECT by AID with P1 04 and P2 00, with Lc taken from the AID length; an empty AID
		/// gives Lc 00. Because it passes through SecurityApdu, this command ends any secure
		/// channel state.
		/// </summary>
		public void Select(string aid)
		{
			string cmd							="00A40400";	//Select
			string strLength;
			byte[] byteTemp						= new byte[1];

			if(aid.Length % 2 != 0)
				throw new GlobalPlatformToolsException("Select: Wrong AID");
			
			byteTemp[0] = (byte)(aid.Length/2);
			strLength = StringConvert.ByteArrayToHexString(byteTemp);
			
			SendApdu(cmd + strLength + aid, "Select");
		}
		#endregion
        #region Apdu
        /// <summary>
        /// Routes every string command through SecurityApdu, so wrapping applies to all callers of
        /// Apdu and SendApdu.
        /// </summary>
        public override string Apdu(string command, out string SW)
        {
            return this.SecurityApdu(command, out SW);
        }

        /// <summary>
        /// Converts to hex and back around SecurityApdu.
        /// </summary>
        public override byte[] Apdu(byte[] command, out byte[] SW)
        {
            string outSW;
            string result = this.SecurityApdu(StringConvert.ByteArrayToHexString(command), out outSW);
            SW = StringConvert.HexStringToByteArray(outSW);
            return StringConvert.HexStringToByteArray(result);
        }

        /// <summary>
        /// Throws unless the status word is exactly 9000, and returns the answer data as hex.
        /// </summary>
        public string SendApdu(string command, string commandName)
		{
			string SW;
			string response = this.Apdu(command, out SW);
			if(SW != "9000")
				throw new SupportDllCardReaderException(commandName + " Error. SW=" + SW);
			return response;
		}

		/// <summary>
		/// possibleSWs lists extra accepted status words as 4-character hex codes, with spaces
		/// ignored. For example, "6200 6A88" accepts 6200 and 6A88 besides 9000. A list whose
		/// length is not a multiple of 4 is ignored entirely, leaving only 9000.
		/// </summary>
		public string SendApdu(string command, string commandName, string possibleSWs)
		{
			string SW;
			string response;
			int possibleSWsize=0;
			int j=0;
			
			response = this.Apdu(command, out SW);

			possibleSWs=possibleSWs.Trim();
			possibleSWs=possibleSWs.Replace(" ","");
			if((possibleSWs.Length!=0) && ((possibleSWs.Length%4)==0))
			{
				possibleSWsize=possibleSWs.Length/4;
				for(j=0;j<possibleSWsize;j++)
				{
					if (possibleSWs.Substring(j*4, 4)==SW)
						return response;
				}
			}
			if(SW != "9000")
				throw new SupportDllCardReaderException(commandName + " Error. SW=" + SW);
			return response;
		}

        /// <summary>
        /// Same as the previous overload, but also returns the status word, which the GET STATUS
        /// loops need to tell 6310 from 9000 and 6A88.
        /// </summary>
        public string SendApdu(string command, string commandName, string possibleSWs, out string SW)
        {
            string response;
            int possibleSWsize = 0;
            int j = 0;

            response = this.Apdu(command, out SW);

            possibleSWs = possibleSWs.Replace(" ", "");
            if ((possibleSWs.Length != 0) && ((possibleSWs.Length % 4) == 0))
            {
                possibleSWsize = possibleSWs.Length / 4;
                for (j = 0; j < possibleSWsize; j++)
                {
                    if (possibleSWs.Substring(j * 4, 4) == SW)
                        return response;
                }
            }
            if (SW != "9000")
                throw new SupportDllCardReaderException(commandName + " Error. SW=" + SW);
            return response;
        }

        /// <summary>
        /// Applies the current SecurityLevel to a hex command before the base reader sends it.
        /// NO_SECURE sends it as it is. C_MAC sets bit 0x04 in CLA, raises Lc by 8 and appends a
        /// MAC over the padded, modified command. C_DECRYPTION_C_MAC also pads and encrypts the
        /// data with the ENC session key, after the MAC has been computed over the plain data.
        /// </summary>
        private string SecurityApdu(string command, out string SW)
        {
            string cmdIns = string.Empty;
            // Commands of 4 bytes or less (8 hex characters) get no prefix, so they are never
            // treated as SELECT.
            if (command.Length > 8)
            {
                cmdIns = command.Substring(0, 6);
            }
            // Avoid use of unknown encrypted Secure Channel for the "SELECT" commands
            if (cmdIns == "00A404")
            {
                // Any SELECT by name drops the session: later commands go out unwrapped, and the
                // guarded methods need a new Authenticate.
                this.isAuthenticated = false;
                this.SecurityLevel = ExtAuthSecurityLevel.NO_SECURE; // to Avoid further secure APDU we set level to 0
            }
            string sResult = string.Empty;
            SW = string.Empty;
            if (this.SecurityLevel == ExtAuthSecurityLevel.NO_SECURE)
            {
                sResult = this.ApduBase(command, out SW);
                return sResult;
            }
            if (this.SecurityLevel == ExtAuthSecurityLevel.C_MAC || this.SecurityLevel == ExtAuthSecurityLevel.C_DECRYPTION_C_MAC)
            {
                // Original Command
                byte[] OriginalCommand = StringConvert.HexStringToByteArray(command);
                // Command To Execute
                byte[] Command = StringConvert.HexStringToByteArray(command);
				// The command is read as CLA, INS, P1, P2, Lc and data, so it needs at least 5
				// bytes here. Lc is raised by 8 for the MAC and must stay within 255.
				Command[0] |= 0x04;
				if(Command[4] + 8 > 0xFF)
					throw new ApplicationException("Apdu data too long");
                Command[4] += 8;
                command = StringConvert.ByteArrayToHexString(Command);

				// The MAC covers the modified header and the plain data, padded to 8-byte blocks.
				// CalcMac also advances the MAC chain, even if the card later rejects the command.
				string DesPacketed = this.DesPadding(command);
				// CalcMac Also Calculate MAC 
                string MAC = this.CalcMac(DesPacketed);
                if (this.SecurityLevel == ExtAuthSecurityLevel.C_DECRYPTION_C_MAC)
                {
                    // encrypt data
                    if (this.ScpType == SecureChannelProtocolType.SCP01)
                    {
                        // Encrypt the internal data of the command (padded data from the body of the command 
                        //(excluding the CLA, INS, P1, P2 bytes, the Lc byte, the C-MAC and the Le byte) )
                        // using DES in cbc mode with the s-enc session key, an initial value of zero and no padding, 
                        // then replace the command data block according to bit 1 of the SecurityLevel APDU command.
                        int iDataLen;
                        // Copies Lc + 1 bytes starting at offset 4, so the block holds the Lc byte
                        // followed by the data. The block is padded to a multiple of 8, and its
                        // encryption replaces everything after the header. The new Lc is the
                        // padded length plus 8.
                        if (OriginalCommand.Length >= OriginalCommand[4])
                        {
                            iDataLen = OriginalCommand[4];
                        }
                        else
                        {
                            iDataLen = 0;
                        }
                        byte[] cmdData;
                        if (iDataLen > 0)
                        {
                            cmdData = new byte[OriginalCommand[4] + 1];
                            System.Array.Copy(OriginalCommand, 4, cmdData, 0, cmdData.Length);
                        }
                        else
                        {
                            cmdData = new byte[0];
                        }
                        byte[] btUnciphered;
                        if ((cmdData.Length % 8) != 0)
                        {
                            btUnciphered = StringConvert.HexStringToByteArray(this.DesPadding(StringConvert.ByteArrayToHexString(cmdData)));
                        }
                        else
                        {
                            btUnciphered = cmdData;
                        }
						if(btUnciphered.Length + 8 > 0xFF)
							throw new ApplicationException("Apdu data too long");
						byte[] Ciphered = SupportDllCrypto.Encrypt3DesCbc(btUnciphered, this.byteSessionKeyEnc);
                        // result holds the 4 header bytes, the Lc byte and the encrypted block.
                        // The MAC is appended afterwards as hex.
                        byte[] result = new byte[5 + btUnciphered.Length];
                        System.Array.Copy(Command, 0, result, 0, 4);
                        if (Ciphered != null)
                        {
                            System.Array.Copy(Ciphered, 0, result, 5, Ciphered.Length);
                        }
                        result[4] = (byte)(btUnciphered.Length + 8); // for MAC length
                        command = StringConvert.ByteArrayToHexString(result);
                    }
                    else
                    {
                        string DesPaddeddata;
                        // Encrypt the internal data of the command (padded data from the body of the command 
                        //(excluding the CLA, INS, P1, P2 bytes, the Lc byte, the C-MAC and the Le byte) )
                        // using DES in cbc mode with the s-enc session key, an initial value of zero and no padding, 
                        // then replace the command data block according to bit 1 of the SecurityLevel APDU command.
                        // encrypt data
                        int iDataLen;
                        // Only the data is encrypted. DesPadding always adds at least the 80 byte,
                        // and Lc grows by the padding. For example, 10 data bytes mean an original
                        // Lc of 0A and 12 after the MAC step; the data pads to 16 bytes, so Lc
                        // becomes 18: 16 encrypted bytes plus 8 MAC bytes.
                        if (OriginalCommand.Length >= OriginalCommand[4])
                        {
                            iDataLen = OriginalCommand[4];
                        }
                        else
                        {
                            iDataLen = 0;
                        }
                        byte[] cmdData = new byte[iDataLen];
                        System.Array.Copy(OriginalCommand, 5, cmdData, 0, iDataLen);
                        if (iDataLen > 0)
                        {
                            DesPaddeddata = this.DesPadding(StringConvert.ByteArrayToHexString(cmdData));
                        }
                        else
                        {
                            DesPaddeddata = "";
                        }
                        byte[] btUnciphered = StringConvert.HexStringToByteArray(DesPaddeddata);
                        byte btPadCorrection = (byte)(btUnciphered.Length - cmdData.Length);
						if(Command[4] + btPadCorrection > 0xFF)
							throw new ApplicationException("Apdu data too long");

						// Send ENCRYPTED CMD now
                        byte[] Ciphered = SupportDllCrypto.Encrypt3DesCbc(btUnciphered, this.byteSessionKeyEnc);
                        byte[] result = new byte[Command.Length + btPadCorrection];
                        System.Array.Copy(Command, 0, result, 0, 4);
                        if (Ciphered != null)
                        {
                            System.Array.Copy(Ciphered, 0, result, 5, Ciphered.Length);
                        }
                        result[4] = (byte)(Command[4] + btPadCorrection); // for MAC length
                        command = StringConvert.ByteArrayToHexString(result);
                    }
                }
                // The MAC goes at the end, after the data, whether that data is encrypted or not.
                string FinalCommand = command + MAC;
                // ANSWER TO INITIAL COMMAND
                sResult = this.ApduBase(FinalCommand, out SW);
            }
            return sResult;
        }


        /// <summary>
        /// Sends with no wrapping at all by calling the reader base class directly, bypassing this
        /// class's Apdu override.
        /// </summary>
        private string ApduBase(string command, out string SW)
        {
            return base.Apdu(command, out SW);
        }
        #endregion
		/// <summary>
		/// Appends 80, then 00 bytes up to a multiple of 8 bytes, working on hex strings. For
		/// example, 0102030405 becomes 0102030405800000. Seven bytes become exactly 8 with no
		/// zeros, 8 bytes grow to 16, and empty input gives 8000000000000000.
		/// </summary>
		public string DesPadding(string data)
		{
			string pad = data + "80";
			if(pad.Length % 16 == 0)
				return pad;
			return pad.PadRight(pad.Length + 16 - pad.Length % 16, '0');
		}

		/// <summary>
		/// Computes the C-MAC for padded hex data and stores it in byteMac and stringMac, so the
		/// next call chains from it. SCP01 XORs the previous MAC into the first block and takes the
		/// last 8 bytes of the CBC encryption. SCP02 puts the previous MAC in front of the data and
		/// uses the retail MAC helper. Input that is not whole 8-byte blocks throws.
		/// </summary>
		private string CalcMac(string paddedData)
		{
			byte[] macValueEnc = new byte[8];

			byte[] bytes= StringConvert.HexStringToByteArray(paddedData);

			if(bytes.Length % 8 != 0)
				throw new ApplicationException("Mac calculation - incorrect length");

			if (this.ScpType == SecureChannelProtocolType.SCP01) 
			{
				for (int i=0; i<8; i++)
				{
					bytes[i] = (byte)(bytes[i] ^ byteMac[i]);
				}
				byte[] tempBytes= SupportDllCrypto.Encrypt3DesCbc(bytes, byteSessionKeyMac);
				System.Array.Copy(tempBytes, tempBytes.Length - 8, macValueEnc, 0, 8);
			}
			else
			{	
		
				bytes=StringConvert.HexStringToByteArray(	StringConvert.ByteArrayToHexString(byteMac) +
					paddedData);
				macValueEnc = SupportDllCrypto.CalculateRetailMac(bytes, byteSessionKeyMac);
			}
			System.Array.Copy(macValueEnc, byteMac, 8);
			this.stringMac = StringConvert.ByteArrayToHexString(byteMac);
			return StringConvert.ByteArrayToHexString(macValueEnc);
		}

        /// <summary>
        /// Encrypt kkek with given key with ECB mode
        /// </summary>
        /// <returns>Encrypted data</returns>
        public byte [] EncryptKekECB (byte [] data)
        {
            // Needs kekSessionKey to be 32 hex characters. After SCP01 it holds the static KEK,
            // and after SCP02 the derived KEK session key. Data must be whole 8-byte blocks.
            if(kekSessionKey == null || kekSessionKey.Length != 32)
                throw new GlobalPlatformToolsException("Encryption on Kkek: Kkek is not defined");
            
			if(data == null || data.Length % 8 != 0)
				throw new GlobalPlatformToolsException("Encryption on Kkek: Wrong data for encryption");

            return SupportDllCrypto.Encrypt3DesEcb(data, StringConvert.HexStringToByteArray(kekSessionKey));
        }

        /// <summary>
        /// Encrypt kkek with given key with ECB mode
        /// </summary>
        /// <returns>Encrypted data</returns>
        public string EncryptKekECB (string data)
        {
            // Hex form of the same operation: data must be a multiple of 16 hex characters (8
            // bytes), and the encrypted result is returned as hex.
            if(kekSessionKey == null || kekSessionKey.Length != 32)
                throw new GlobalPlatformToolsException("Encryption on Kkek: Kkek is not defined");
            
			if(data == null || data.Length % 16 != 0)
				throw new GlobalPlatformToolsException("Encryption on Kkek: Wrong data for encryption");

			byte []byteEncrypted=SupportDllCrypto.Encrypt3DesEcb(StringConvert.HexStringToByteArray(data), StringConvert.HexStringToByteArray(kekSessionKey));
			return StringConvert.ByteArrayToHexString(byteEncrypted);
        }
		#endregion
	}
}
