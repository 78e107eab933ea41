using System;
using System.Collections.Generic;
using Lanlara.SmartCard;

namespace Lanlara.SmartCard.TLV
{
	#region DER_TLVMarkup
	/// <summary>Разметка DER-TLV</summary>
	public sealed class DER_TLVMarkup : DER_TLVBase
	{
		/// <summary>Начало позиции чтения Value, устанавливается
		/// PositionOfValueSet() в методе Read</summary>
		public uint ValuePosition;

		/// <summary>Последовательность TLV-объектов в сборе</summary>
		public List<DER_TLVMarkup> Sequence;

		/// <summary>Конструктор для TLV</summary>
		public DER_TLVMarkup()
			: base()
		{
		}
		/// <summary>Конструктор для TLV</summary>
		public DER_TLVMarkup(TLVTags tag, uint length, uint valuePosition)
			: base(tag, length)
		{
			// ValuePosition is an offset into the source buffer, and Sequence is never filled by
			// this class.
			ValuePosition = valuePosition;
		}
		/// <summary>Конструктор для TLV</summary>
		public DER_TLVMarkup(TLVTagClass tagClass, TLVTags tag, uint length, uint valuePosition)
			: base(tagClass, tag, length)
		{
			// ValuePosition is an offset into the source buffer, as in the other constructor.
			ValuePosition = valuePosition;
		}

		/// <summary>Установка длины разметки</summary>
		public void SetLength(uint value)
		{
			// Only the declared length changes. ValuePosition is left as it was.
			_length = value;
		}
	}
	#endregion

	#region DER_TLV
	/// <summary>Кодировка с помощью Tag-Lenght-Value</summary>
	public sealed class DER_TLV : DER_TLVBase
	{
		#region NULL
		/// <summary>Null tag</summary>
		public static readonly DER_TLV NULL = new DER_TLV(TLVTags.NULL, null);
		#endregion

		#region Fields
		/// <summary>
		/// For a constructed tag this holds the encoded children, and _seq holds those same
		/// children after parsing.
		/// </summary>
		private byte[] _value;
		/// <summary>
		/// This is null for primitive tags and for constructed ones with no value.
		/// </summary>
		private List<DER_TLV> _seq;
		#endregion

		#region Constructors
		/// <summary>Конструктор для TLV с нулевым тегом</summary>
		public DER_TLV() : this(0, null) { }
		/// <summary>Конструктор для TLV с основными параметрами TLV</summary>
		public DER_TLV(TLVTags tag, byte[] value)
			: base(tag, value == null ? 0 : (uint)value.Length)
		{
			// Setting Value checks it against the length passed to the base constructor. That
			// length was taken from this same array, so the check always passes here.
			Value = value;
		}
		/// <summary>Конструктор для TLV с основными параметрами TLV</summary>
		public DER_TLV(TLVTagClass tagClass, TLVTags tag, byte[] value)
			: base(tagClass, tag, value == null ? 0 : (uint)value.Length)
		{
			Value = value;
		}
		/// <summary>Конструктор для перестановки TLV в последовательность</summary>
		public DER_TLV(params DER_TLV[] sequence)
			: this(TLVTags.SEQUENCE, null)
		{
			// The children are encoded one after another into Value. Null items are skipped.
			Sequence = sequence;
		}
		/// <summary>Конструктор десериализации ASN.1-TLV</summary>
		public DER_TLV(byte[] data)
		{
			// A zero-tag object is built first, and its fields are then overwritten from the
			// parsed item.
			Read(data);
		}
		#endregion

		#region Properties
		/// <summary>Значение TLV</summary>
		public byte[] Value
		{
			get { return _value; }
			set
			{
				if (value != null)
				{
					// A NULL tag may only have a null value.
					if (Tag == TLVTags.NULL) throw new ArgumentOutOfRangeException("If Tag is NULL Then Value must be null");
					if (Tag == 0x0) throw new ArgumentOutOfRangeException("Tag undefined");
					// A zero length is taken from the new array. A nonzero length must match it
					// exactly.
					if (Length == 0) _length = (uint)value.Length;
					else if (Length != value.Length) throw new ArgumentOutOfRangeException("tag.Length != value.Length");
					// Если тэг составной, то читать значение с учетом типа
					if (Type == TLVTagType.Constructed)
						_seq = value.Length > 0 ? ReadSequence(value) : null;
				}
				else _length = 0;
				// Setting null resets the length to 0, so GetHeader then returns null for non-NULL
				// tags.
				_value = value;
			}
		}
		/// <summary>Полученная последовательность тэгов</summary>
		public DER_TLV[] Sequence
		{
			get
			{
				if (_seq != null)
					return _seq.ToArray();
				return null;
			}
			set
			{
				// An empty or null sequence clears both the children and Value.
				if (value == null || value.Length == 0)
				{
					_seq = null;
					_value = null;
					return;
				}
				_seq = new List<DER_TLV>();
				_value = new byte[0];
				// Для каждого тэга выполняем разборку последовательности
				foreach (DER_TLV item in value)
				{
					if (item == null) continue;
					_seq.Add(item);
					// Упаковываем подчиненные тэги
					byte[] item_b = item.Write();
					if (item_b == null) item_b = new byte[] { (byte)((byte)item.Tag | (byte)item.Class), 0x00 };
					// Each child's encoding is appended to the end of _value. The array grows once
					// per child.
					Array.Resize(ref _value, _value.Length + item_b.Length);
					Array.Copy(item_b, 0, _value, _value.Length - item_b.Length, item_b.Length);
				}
				// The length becomes the total of all encoded children, for example two 3-byte
				// children give 6.
				_length = (uint)_value.Length;
			}
		}
		#endregion

		#region Methods
		/// <summary>Размер заголовка и значения структуры</summary>
		public uint GetSize()
		{
			// A NULL tag always takes two bytes, tag 05 and length 00.
			if (Tag == TLVTags.NULL) return 2;
			byte[] header = GetHeader();
			if(header == null) return 0;
			// The size is the header plus the value, for example 30 82 01 2C followed by 300 bytes
			// gives 304.
			return (uint)(header.Length + Length);
		}
		/// <summary>Десериализовать (прочитать) поток</summary>
		public void Read(byte[] data)
		{
			// Only the first item in data is read, and any bytes after it are ignored. Note that
			// _class is copied over from the parsed item as well.
			DER_TLV res = ReadItem(data);
			_class = res._class;
			_tag = res._tag;
			_length = res._length;
			_value = res._value;
			_seq = res._seq;
		}

		/// <summary>Сериализовать (записать) TLV</summary>
		public byte[] Write()
		{
			// Получить заголовок
			byte[] header = GetHeader();
			// Write returns null when there is no header or no value, and that includes a NULL
			// tag.
			if (header == null || Value == null) return null;
			int headerLenght = header.Length;
			// Выделить память под результат
			Array.Resize(ref header, header.Length + Value.Length);
			// Копируем данные тэга
			Array.Copy(Value, 0, header, headerLenght, Value.Length);
			return header;
		}
		#endregion

		#region ToString

		/// <summary>Вывести в виде текста</summary>
		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			Format(sb, string.Empty);
			return sb.ToString();
		}
		/// <summary>Вывести в виде текста</summary>
		private void Format(System.Text.StringBuilder text, string prefix)
		{
			// Value bytes are printed only for primitive tags. Constructed tags print their
			// children, each indented with "- ".
			text.AppendFormat("{0}{1}[{2}]: {3}{4}", prefix, Tag, Length,
				Type == TLVTagType.Primitive ? Value != null ? ByteArrayToString(Value) : "<null>" : string.Empty,
				Environment.NewLine);
			if (_seq != null)
			{
				foreach (DER_TLV item in _seq)
					item.Format(text, prefix + "- ");
			}
		}
		#endregion

		#region Static methods

		/// <summary>
		/// Десериализовать поток TLV. Разбор одного TLV-компонента и получения информации о нём.
		/// </summary>
		public static DER_TLV ReadItem(byte[] data, uint startPosition)
		{
			if (data == null) throw new ArgumentNullException("data");
			// Проверка корректности позиции
			if (data.Length < startPosition + 1)
				throw new ArgumentOutOfRangeException("data.Length");
			// Создание объекта компонента
			DER_TLV item = new DER_TLV();
			// Парсинг класса
			item._class = DER_TLVBase.ByteToTagClass(data[startPosition]);
			// Парсинг тэга
			item._tag = DER_TLVBase.ByteToTags(data[startPosition]);
			// NULL-тэг обрабатывается особым образом
			if (item.Tag == TLVTags.NULL)
			{
				// Если тэг NULL, то поле длинны должно быть 0x00
				if (data[startPosition + 1] != 0x00)
					throw new ArgumentOutOfRangeException("Length of NULL tag must be zero");
			}
			// Остальные тэги обрабатываются стандартным образом
			else
			{
				// Позиция начала длинны
				uint lengthStart = DER_TLVBase.GetStartOfLength(data, startPosition);
				// Число байт длинны
				uint lengthNumber = DER_TLVBase.GetNumberOfLength(data, startPosition);
				// Проверка затрагивает ли структура чтения выход за границы массива данных
				if (lengthStart + lengthNumber > data.Length) return item;
				// Длина значения
				item._length = DER_TLVBase.GetLenghtOfValue(data, lengthStart, lengthNumber);
				// Позиция начала значения
				uint valueStart = lengthStart + lengthNumber;
				// Проверка затрагивает ли структура чтения выход за границы массива данных
				if (valueStart + item.Length > data.Length) return item;
				// Значение
				item._value = new byte[item.Length];
				// A truncated length field or value returns early with only part of the item
				// filled in. When that happens _value stays null and nothing is thrown.
				Array.Copy(data, valueStart, item._value, 0, item.Length);
				// Если тэг составной, то читать значение с учетом типа
				if (item.Type == TLVTagType.Constructed && item.Length > 0)
					item._seq = ReadSequence(item.Value);
			}
			// Возвращаем считанное TLV
			return item;
		}
		/// <summary>
		/// Десериализовать поток TLV. Разбор одного TLV-компонента и получения информации о нём.
		/// </summary>
		public static DER_TLV ReadItem(byte[] data)
		{
			return ReadItem(data, 0);
		}
		/// <summary>
		/// Десериализовать поток TLV (последовательность). Разбор TLV-компонентов и получения информации о нём.
		/// </summary>
		public static List<DER_TLV> ReadSequence(byte[] data)
		{
			// An empty buffer is rejected. A constructed value of length zero is never parsed,
			// because ReadItem and the Value setter skip that case.
			if (data == null || data.Length == 0) throw new ArgumentNullException("data");

			List<DER_TLV> seq = new List<DER_TLV>();
			uint pos = 0;
			// Читаем все тэги из массива
			do
			{
				// Each item starts right where the previous one ended.
				DER_TLV item = ReadItem(data, pos);
				// Сохраняем итем в списке результатов
				seq.Add(item);
				// Пересчитываем позицию начала для следующего чтения
				// GetSize gives 0 for an empty item (its tag and zero length take 2 bytes) and for a
				// cut-off one (no value was read), which ends the data.
				uint size = item.GetSize();
				if (size == 0 && item.Value == null) break;
				pos += size == 0 ? 2 : size;
			} while (pos < data.Length && data[pos] != 0x00);
			// Возвращаем список распарсенных итемов
			return seq;
		}
		/// <summary>Вывести заданный массив байт в виде текста</summary>
		public static string ByteArrayToString(byte[] data)
		{
			// Each byte is printed as three decimal digits separated by spaces, so {1, 255}
			// becomes "001 255".
			System.Text.StringBuilder sb = new System.Text.StringBuilder(data.Length * 3);
			foreach (byte b in data)
			{
				sb.AppendFormat("{0} ", b.ToString("000"));
			}
			return sb.ToString().Trim();
		}
		#endregion Static methods
	}
	#endregion
}
