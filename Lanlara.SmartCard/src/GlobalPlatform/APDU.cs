using System;
using System.Resources;
using System.Security.Cryptography;
using System.IO.Ports;
using System.Runtime.Serialization.Formatters;
using Lanlara.SmartCard.GlobalPlatform;
using Lanlara.SmartCard.GlobalPlatform.Exceptions;
using Lanlara.SmartCard.TLV;
using Lanlara.SmartCard.CardReader;
using Lanlara.SmartCard.Contactless;
using Lanlara.SmartCard.ICC;

/*===============================================================================================

СБОРКА: SmartCard

===============================================================================================*/

namespace Lanlara.SmartCard.GlobalPlatform
{
	/// <summary>
	/// Static builders for card command buffers and status-word checks. Each builder returns a new
	/// array laid out as the four header bytes, then one length byte, then the data.
	/// </summary>
	public static class APDU
	{
		/// <summary>
		/// These arrays are public and mutable and are shared by every builder, so changing an
		/// element here changes every later command of that kind.
		/// </summary>
		public static class Headers
		{
			// Команда Select, CLA=0x00 INS=0xA4 P1=0x04 P2=0x00
			public static byte[] Select = { (byte)00, (byte)0xA4, (byte)04, (byte)00 };
			// Команда InitializeUpdate, CLA=0x80 INS=0x50 P1=0x00 P2=0x00
			public static byte[] InitializeUpdate = { (byte)0x80, (byte)0x50, (byte)00, (byte)00 };
			// Команда ExternalAuthenticate, CLA=0x84 INS=0x82 P1 P2
			public static byte[] ExternalAuthenticate = { (byte)0x84, (byte)0x82, (byte)00, (byte)00 };
			// Команда Install, CLA=0x80 INS=0xE6 P1=0x0C P2=0x00
			public static byte[] Install = { (byte)0x80, (byte)0xE6, (byte)0x0C, (byte)00 };
			// Команда Delete, CLA=0x80 INS=0xE4 P1=0x00 P2=0x00
			public static byte[] Delete = { (byte)0x80, (byte)0xE4, (byte)00, (byte)00 };
			// Команда WriteBinary, CLA=0x00 INS=0xD6 P1 P2
			public static byte[] WriteBinary = { (byte)00, (byte)0xD6, (byte)00, (byte)00 };
			// Команда ReadBinary, CLA=0x00 INS=0xB0 P1 P2
			public static byte[] ReadBinary = { (byte)00, (byte)0xB0, (byte)00, (byte)00 };
		}

		public static class Tags
		{
			public static byte[] AID = { (byte)0x4F };
		}

		#region Основные команды
		/// <summary>Команда "ВЫБРАТЬ" - 5 байт (Header + Lc + длина AID)</summary>
		public static byte[] Select(byte[] aid)
		{
			// An empty AID is rejected the same way as null. Only emptiness is checked here, so
			// any length from 1 to 255 passes, unlike VerifyAID.
			if (aid == null || aid.Length == 0) throw new ArgumentNullException("aid");
			// For a 7-byte AID this gives 4 header bytes, one Lc byte of 0x07 and 7 AID bytes, 12
			// bytes in all.
			return ConcatLV(APDU.Headers.Select, aid);
		}
		/// <summary>Команда "ВЫБРАТЬ"</summary>
		public static byte[] Select(string aid)
		{
			// The string must be hex. The resulting bytes are then checked only for being
			// non-empty.
			return Select(StringConvert.HexStringToByteArray(aid));
		}

		/// <summary>Команда "Инициализация апдейта"</summary>
		public static byte[] InitializeUpdate(byte[] hostChallenge)
		{
			// There is no null check here. A null challenge fails inside ConcatLV when it reads
			// data2.Length.
			return ConcatLV(APDU.Headers.InitializeUpdate, hostChallenge);
		}

		/// <summary>Команда «ВНЕШНЯЯ АВТОРИЗАЦИЯ»</summary>
		public static byte[] ExternalAuthenticate(byte[] cryptogram, byte[] mac)
		{
			// Both parts must be exactly 8 bytes, so the data field is always 16 bytes and Lc is
			// 0x10.
			if (cryptogram == null || cryptogram.Length == 0) throw new ArgumentNullException("cryptogram");
			if (cryptogram.Length != CryptogramLength) throw new ArgumentOutOfRangeException("cryptogram.Length");
			if (mac == null || mac.Length == 0) throw new ArgumentNullException("mac");
			if (mac.Length != MACLength) throw new ArgumentOutOfRangeException("mac.Length");
			// The cryptogram comes first and the MAC second. The order of arguments to Concat sets
			// the byte order on the wire.
			return ConcatLV(APDU.Headers.ExternalAuthenticate, APDU.Concat(cryptogram, mac));
		}

		/// <summary>Команда «ИНСТАЛЯЦИЯ»</summary>
		public static byte[] Install(byte[] data)
		{
			// Install data longer than 255 bytes does not fit the single Lc byte written by
			// ConcatLV.
			if (data == null || data.Length == 0) throw new ArgumentNullException("data");
			return ConcatLV(APDU.Headers.Install, data);
		}

		/// <summary>Команда «УДАЛИТЬ»</summary>
		public static byte[] Delete(byte[] aid)
		{
			// Unlike Select, Delete enforces the 5 to 16 byte AID range before building the
			// command.
			VerifyAID(aid);
			// The AID is wrapped twice. The inner part is tag 0x4F with its own length, and the
			// outer Lc covers that whole TLV. A 5-byte AID gives 4F 05 + AID, so Lc is 0x07.
			return ConcatLV(APDU.Headers.Delete, ConcatLV(APDU.Tags.AID, aid));
		}
		#endregion Основные команды

		#region Информативные команды
		/// <summary>Команда «GetData CPLC» (T=0)</summary>
		public static byte[] GetCplc = { (byte)0x80, (byte)0xCA, (byte)0x9F, (byte)0x7F, (byte)0x00 };
		#endregion Информативные команды

		#region Простые команды (высокоуровневые)

		/// <summary>Команда записи в файл</summary>
		public static byte[] WriteBinary(byte[] data)
		{
			// Null data throws inside ConcatLV. P1 and P2 are always zero here.
			return ConcatLV(APDU.Headers.WriteBinary, data);
		}

		/// <summary>Команда чтения файла</summary>
		public static byte[] ReadBinary(byte le)
		{
			// Le is appended straight after the header with no Lc byte, which gives a 5-byte
			// command.
			return Concat(APDU.Headers.ReadBinary, new byte[] { le });
		}
		#endregion Простые команды (высокоуровневые)

		#region Утилиты для работы с APDU

		/// <summary>
		/// Only 90 00 passes this check. 144 is 0x90.
		/// </summary>
		public static void VerifyStatusWord(byte[] sw)
		{
			if (sw == null || sw.Length == 0) throw new ArgumentNullException("sw");
			if (sw.Length != StatusWordInfo.LengthOfStatusWord) throw new ArgumentOutOfRangeException("sw.Length");
			if (sw[0] != (byte)144 || sw[1] != (byte)0)
				throw new APDUStatusWordException(sw);
		}
		public static void VerifyStatusWord(StatusWord sw)
		{
			// Only StatusWord.OK passes, and every other value throws.
			if (sw != StatusWord.OK) throw new APDUStatusWordException(sw);
		}
		public static void VerifyStatusWord(StatusWord sw, params StatusWord[] possibleSW)
		{
			// OK is always accepted, even when possibleSW is empty.
			if (sw == StatusWord.OK) return;
			// Any status word listed in possibleSW is also accepted.
			for (int i = 0; i < possibleSW.Length; i++)
				if (sw == possibleSW[i]) return;
			throw new APDUStatusWordException(sw);
		}

		/// <summary>
		/// Same check as the byte-array overload, but the exception message includes the command
		/// name.
		/// </summary>
		public static void VerifyStatusWord(byte[] sw, string commandName)
		{
			if (sw == null || sw.Length == 0) throw new ArgumentNullException("sw");
			if (sw.Length != StatusWordInfo.LengthOfStatusWord) throw new ArgumentOutOfRangeException("sw.Length");
			if (sw[0] != (byte)144 || sw[1] != (byte)0)
				throw new APDUStatusWordException(commandName, sw);
		}
		/// <summary>
		/// Each possibleSW entry is either one 4-digit hex code or several codes separated by
		/// spaces, such as "6D00 6E00".
		/// </summary>
		public static void VerifyStatusWord(byte[] sw, string commandName, params string[] possibleSW)
		{
			if (sw == null || sw.Length == 0) throw new ArgumentNullException("sw");
			// 90 00 is always accepted before the list is examined.
			if (sw.Length != StatusWordInfo.LengthOfStatusWord) throw new ArgumentOutOfRangeException("sw.Length");
			// SW = 9000
			if (sw[0] == (byte)144 && sw[1] == (byte)0) return;
			// Перевод SW в hex-строку
			string swStr = StringConvert.ByteArrayToHexString(sw);
			// Перебрать все повторители (может быть "6A86" или "6D00 6E00")
			for (int i = 0; i < possibleSW.Length; i++)
			{
				// Вариант - "6A86"
				if (possibleSW[i].Length == 4 && swStr.Equals(possibleSW[i], StringComparison.OrdinalIgnoreCase))
					return;
				// Вариант - "6D00 6E00"
				string swList = possibleSW[i].Replace(" ", "");
				// Codes are matched in fixed 4-character chunks, and any leftover characters are
				// ignored. This comparison is case-sensitive, unlike the single-code check above.
				for (int j = 0; j < (swList.Length / 4); j++)
					if (swStr == swList.Substring(j * 4, 4)) return;
			}
			// The command name is included in the message to show which command failed.
			throw new APDUStatusWordException(commandName, sw);
		}
		#endregion Утилиты для работы с APDU

		#region ByteUtils

		/// <summary>
		/// Конкатенация массивов байт
		/// </summary>
		public static byte[] Concat(params byte[][] data)
		{
			// The total size is worked out first so the result is allocated only once. A null
			// element throws.
			int size = 0;
			byte[] resArray = new byte[0];
			foreach (byte[] array in data)
				size += array.Length;
			// Arrays of {1,2} and {3} give a single 3-byte result, {1,2,3}.
			Array.Resize<byte>(ref resArray, size);
			int index = 0;
			foreach (byte[] array in data)
			{
				// The arrays are copied in argument order, each placed right after the one before
				// it.
				Array.Copy(array, 0, resArray, index, array.Length);
				index += array.Length;
			}
			return resArray;
		}
		/// <summary>
		/// Конкатенация с учетом длины
		/// </summary>
		public static byte[] ConcatLV(byte[] data1, byte[] data2)
		{
			// The length byte is data2.Length cast to byte, so 256 bytes would be written as 0x00
			// and 300 as 0x2C. Callers must keep data2 to 255 bytes or fewer.
			byte[] res_array = new byte[0];
			// Выделить память
			Array.Resize<byte>(ref res_array, data1.Length + 1 + data2.Length);
			// Скопировать DATA1 в result
			Array.Copy(data1, 0, res_array, 0, data1.Length);
			// Скопировать Length в result
			res_array[data1.Length] = (byte)data2.Length;
			// Скопировать DATA2 в result
			Array.Copy(data2, 0, res_array, data1.Length + 1, data2.Length);
			// Возврат
			return res_array;
		}
		#endregion

		#region AID

		/// <summary>Длина минимального АИД</summary>
		public const int MinLengthAID = 5;
		/// <summary>Длина максимального АИД</summary>
		public const int MaxLengthAID = 16;

		/// <summary>Длина CRYPTOGRAMM в Authenticate</summary>
		public const int CryptogramLength = 8;
		/// <summary>Длина MAC в Authenticate</summary>
		public const int MACLength = 8;

		/// <summary>Проверка корректности длины AID</summary>
		public static bool CheckAID(byte[] aid)
		{
			// Дополнительная проверка длины AID
			return aid != null && aid.Length >= MinLengthAID && aid.Length <= MaxLengthAID;
		}

		/// <summary>Проверка корректности длины AID,
		/// если длина AID для Smart-карты задана некорректно выбрасывает исключения</summary>
		public static void VerifyAID(byte[] aid)
		{
			// Проверка AID на null или нулевой длины
			if (aid == null || aid.Length == 0) throw new ArgumentNullException("aid");
			// Дополнительная проверка длины AID
			if (aid.Length < MinLengthAID || aid.Length > MaxLengthAID)
				throw new ArgumentOutOfRangeException("aid.Length");
		}
		/// <summary>Проверка корректности длины AID,
		/// если длина AID для Smart-карты задана некорректно выбрасывает исключения</summary>
		public static void VerifyAID(string aid)
		{
			// The hex string is converted first, and then the same 5 to 16 byte length check
			// applies.
			VerifyAID(StringConvert.HexStringToByteArray(aid));
		}
		#endregion AID
	}
}
