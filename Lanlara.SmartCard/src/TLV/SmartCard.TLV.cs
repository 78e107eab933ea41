using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lanlara.SmartCard.TLV
{
	#region Enums
	/// <summary>
	/// Класс объектов (3 старшие бита тэга)
	/// </summary>
	[FlagsAttribute]
	public enum TLVTagClass : byte
	{
		/// <summary>
		/// Класс объектов (определяется ATI)
		/// </summary>
		UNIVERSAL = (byte)0x0,// 0000 0000
		/// <summary>
		/// Класс объектов, только для текущих приложений
		/// </summary>
		APPLICATION = (byte)0x40, // 0100 0000
		/// <summary>
		/// Класс объектов (определяется контекстом)
		/// </summary>
		ContextDefined = (byte)0x80, // 1000 0000
		/// <summary>
		/// Класс объектов, только для специальных приложений
		/// </summary>
		PRIVATE = (byte)0xC0 // 1100 0000
	}
	/// <summary>
	/// Тип тэга (бит номер 6 тэга)
	/// </summary>
	[FlagsAttribute]
	public enum TLVTagType : byte
	{
		/// <summary>
		/// Простой тип
		/// </summary>
		Primitive = (byte)0x00, // 0000 0000
		/// <summary>
		/// Составной тип
		/// </summary>
		Constructed = (byte)0x20 // 0010 0000
	}
	/// <summary>
	/// Номер тэга (5 младших бит тэга)
	/// </summary>
	public enum TLVTags : byte
	{
		/// <summary>BITSTRING (Cтрока бит)</summary>
		BIT_STRING = (byte)0x03,
		/// <summary>BOOLEAN (Логическая переменная)</summary>
		BOOLEAN = (byte)0x01,
		/// <summary>INTEGER (Целое число)</summary>
		INTEGER = (byte)0x02,
		/// <summary>NULL (Нулевой указатель)</summary>
		NULL = (byte)0x05,
		/// <summary>OBJECT IDENTIFIER</summary>
		OBJECT_IDENTIFIER = (byte)0x06,
		/// <summary>OCTETSTRING (Стpока октетов)</summary>
		OCTET_STRING = (byte)0x04,
		/// <summary>BMPString (Двухбайтовая строка - Расширение стандарта)</summary>
		BMPString = (byte)0x1e,
		/// <summary>IA5String (Международное семибитная строка - Расширение стандарта)</summary>
		IA5String = (byte)0x16,
		/// <summary>PrintableString (Печатная строка)</summary>
		PrintableString = (byte)0x13,
		/// <summary>TeletexString (Строка телетекстового кодирования)</summary>
		TeletexString = (byte)0x14,
		/// <summary>UTF8String (Строка кодирования UTF8)</summary>
		UTF8String = (byte)0x0c,
		/// <summary>SEQUENCE (Последовательность)</summary>
		SEQUENCE = (byte)0x30,
		/// <summary>SET (Множество); OID-значение: 1.3.6.1.5.5.7.3.8=id-kp-timeStamping</summary>
		SET = (byte)0x31,
	}
	#endregion

	/// <summary>Абстрактный класс TLV-структуры</summary>
	public abstract class DER_TLVBase
	{
		#region Fields
		/// <summary>Указатель на начало диапазона, означающего число байт в поле длины</summary>
		public const byte RangeNumberOfLength = (byte)128;
		/// <summary>Граница диапазона, означающего число байт в поле длины</summary>
		public const byte LimitNumberOfLength = (byte)132;

		/// <summary>Класс</summary>
		protected TLVTagClass _class;
		/// <summary>Тип</summary>
		protected TLVTags _tag;
		/// <summary>Длина</summary>
		protected uint _length;
		#endregion
		#region Constructors
		/// <summary>Конструктор для TLV</summary>
		protected DER_TLVBase()
			: this(0, 0)
		{
		}
		/// <summary>Конструктор для TLV с основными параметрами TLV</summary>
		protected DER_TLVBase(TLVTags tag, uint length)
			: this(0x00, tag, length)
		{
		}
		/// <summary>Конструктор для TLV с основными параметрами TLV</summary>
		protected DER_TLVBase(TLVTagClass tagClass, TLVTags tag, uint length)
		{
			// The tag class and tag number are stored separately and combined only when the header
			// is written.
			_class = tagClass;
			_tag = tag;
			_length = length;
		}
		#endregion
		#region Properties
		/// <summary>Класс тэга</summary>
		public TLVTagClass Class { get { return _class; } }

		/// <summary>Тип тэга</summary>
		public TLVTagType Type { get { return (TLVTagType)((byte)Tag & 0x20); } }

		/// <summary>Значение тэга</summary>
		public TLVTags Tag { get { return _tag; } }

		/// <summary>Длина TLV</summary>
		public uint Length { get { return _length; } }
		#endregion
		#region Method
		/// <summary>Представить в виде последовательности байт заголовок TLV</summary>
		/// <returns></returns>
		public byte[] GetHeader()
		{
			// No header is produced for a zero tag, or for a non-NULL tag whose length is zero. In
			// those cases the caller gets null, not bytes.
			if (_tag == 0x0 || _tag != TLVTags.NULL && Length == 0) return null;
			List<byte> result = new List<byte>();
			// Добавление тэга
			byte tag = (byte)((byte)_tag | (byte)_class);
			// Only the class bits are ORed into the tag byte. The constructed bit comes from the
			// tag value itself, as with SEQUENCE 0x30.
			result.Add(tag);
			// Добавление длины
			byte[] length_b = BinaryConverter.UintToByteArray(Length, true);
			// Lengths below 128 take a single byte. Longer ones use a 0x8n prefix followed by n
			// bytes, so a length of 300 becomes 82 01 2C, assuming UintToByteArray trims leading
			// zeros.
			if (Length >= RangeNumberOfLength) result.Add((byte)(RangeNumberOfLength | length_b.Length));
			result.AddRange(length_b);
			// Вернуть заголовок TLV
			return result.ToArray();
		}

		/// <summary>Прочитать класс объекта из байта тэга (3 старшие бита тэга)</summary>
		public static TLVTagClass ByteToTagClass(byte data)
		{
			// 11 - PRIVATE
			if ((data & 0xC0) == 0xC0) return TLVTagClass.PRIVATE;
			// 10 - ContextDefined
			if ((data & 0x80) > 0) return TLVTagClass.ContextDefined;
			// 01 - APPLICATION
			if ((data & 0x40) > 0) return TLVTagClass.APPLICATION;
			// 00 - UNIVERSAL
			return TLVTagClass.UNIVERSAL;
		}

		/// <summary>Прочитать тип и номер тэга (6 младших бит тэга)</summary>
		public static TLVTags ByteToTags(byte data)
		{
			// Отрезать префикс, если он есть
			if (data > 0xC0) data -= 192;
			// Class bits are removed by subtraction, so a byte exactly equal to 0x80 or 0xC0 keeps
			// them and then fails the enum check.
			if (data > 0x80) data -= 128;
			if (data > 0x40) data -= 64;
			// 6 бит тэга должны содержать один из определенных значений
			if (!Enum.IsDefined(typeof(TLVTags), data))
				throw new ArgumentOutOfRangeException("Invalid of Tags");
			// What remains must be a defined TLVTags value, so the constructed bit 0x20 stays part
			// of the tag, for example 0x30.
			return (TLVTags)data;
		}
		#endregion
		#region Static Methods
		/// <summary>
		/// Начало поля длинны в десериализованном массиве байт
		/// </summary>
		/// <param name="data">Данные</param>
		/// <param name="startTag">Позиция начала тега</param>
		public static uint GetStartOfLength(byte[] data, uint startTag)
		{
			// The tag byte and the first length byte must both be present.
			if (data == null) throw new ArgumentNullException("data");
			// Длина данных не может быть меньше данных
			if (data.Length < startTag + 2) throw new ArgumentOutOfRangeException("data.Length");
			// Длина закодирована в 1 байт
			if (data[startTag + 1] < RangeNumberOfLength) return startTag + 1;
			// Длина закодирована более чем в 3 байта - недопустимо
			if (data[startTag + 1] > LimitNumberOfLength)
				throw new ArgumentOutOfRangeException("NumberOfLength");
			// Длина закодирована в 2 или 3 байта
			return startTag + 2;
		}
		/// <summary>
		/// Начало поля длинны в десериализованном массиве байт
		/// </summary>
		/// <param name="data">Тэг</param>
		public static uint GetStartOfLength(byte[] data)
		{
			// This reads the item that starts at offset 0.
			return GetStartOfLength(data, 0);
		}

		/// <summary>
		/// Размер поля длинны в десериализованном массиве байт
		/// </summary>
		/// <param name="data">Данные</param>
		/// <param name="startTag">Позиция начала тега</param>
		public static uint GetNumberOfLength(byte[] data, uint startTag)
		{
			// The first length byte decides the form. Below 0x80 it is the length itself. From
			// 0x81 to 0x84 it counts 1 to 4 following length bytes.
			if (data == null) throw new ArgumentNullException("data");
			// Длина данных не может быть меньше данных
			if (data.Length < startTag + 2) throw new ArgumentOutOfRangeException("data.Length");
			// Длина закодирована в 1 байт
			if (data[startTag + 1] < RangeNumberOfLength) return 1;
			// Длина закодирована более чем в 3 байта - недопустимо
			if (data[startTag + 1] > LimitNumberOfLength)
				throw new ArgumentOutOfRangeException("NumberOfLength");
			// Длина закодирована в 2 или 3 байта
			return data[startTag + 1] - 128u;
		}
		/// <summary>
		/// Размер поля длинны в десериализованном массиве байт
		/// </summary>
		/// <param name="data">Данные</param>
		public static uint GetNumberOfLength(byte[] data)
		{
			// This reads the item that starts at offset 0.
			return GetNumberOfLength(data, 0);
		}

		/// <summary>
		/// Размер поля Value в десериализованного массиве байт
		/// </summary>
		/// <param name="data">Данные</param>
		/// <param name="startOfLength">Позиция начала длинны в массиве данных</param>
		/// <param name="numberOfLength">Длина поля длинны в массиве данных</param>
		public static uint GetLenghtOfValue(byte[] data, uint startOfLength, uint numberOfLength)
		{
			// The length bytes are read big-endian as a uint, so at most 4 bytes are used.
			if (data == null) throw new ArgumentNullException("data");
			// Длина данных не может быть меньше данных
			if (data.Length < startOfLength + numberOfLength)
				throw new ArgumentOutOfRangeException("data.Length");
			// Вычисление числа в поле длинны
			return BinaryConverter.ByteArrayToUint(data, startOfLength, numberOfLength);
		}
		#endregion

	}
}
