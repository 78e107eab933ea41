using System;
using System.Reflection;
using System.Security.Cryptography;
using System.IO.Ports;
using System.Runtime.Serialization.Formatters;
using Lanlara.SmartCard;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.SmartCard.TLV;
using Lanlara.SmartCard.GlobalPlatform.Exceptions;
using Lanlara.SmartCard.Properties;

namespace Lanlara.SmartCard.GlobalPlatform
{
	/// <summary>Структура для расшифровки ответа на запрос состояния</summary>
	public class StatusWordInfo
	{
		/// <summary>Длина SW в байтах</summary>
		public const int LengthOfStatusWord = 2;
		/// <summary>Минимальное значение байта счетчика ошибок</summary>
		public const byte StartCounterRange = 0xC0; // 192 // 1100 0000 // Кодируется 0000
		/// <summary>Максимальное значение байта счетчика ошибок</summary>
		public const byte EndCounterRange = 0xCF; // 207 // 1100 1111 // Кодируется 1111
		/// <summary>Минимальное значение байта информационного запроса</summary>
		public const byte StartQueryRange = 0x02; // 2
		/// <summary>Максимальное значение байта информационного запроса</summary>
		public const byte EndQueryRange = 0x80; // 128
		/// <summary>Класс SW</summary>
		public readonly StatusWordClass Class;
		/// <summary>Принадлежность SW к группе</summary>
		public readonly StatusWordType Type;
		/// <summary>SW Value</summary>
		public readonly StatusWord Value;
		/// <summary>SW - Byte Array</summary>
		public readonly byte[] Binary;
		/// <summary>SW - Hex</summary>
		public readonly string Hex;
		/// <summary>Значение SW2 когда SW равно warning или error</summary>
		public readonly SW2Meaning SW2Meaning;
		/// <summary>Значение счетчика попыток, вычисляется если SW соответствует
		/// диапазону StatusWord.StartCounterRange...StatusWord.EndCounterRange</summary>
		public readonly byte Counter;
		/// <summary>SW is Recognized</summary>
		public readonly bool IsRecognized;
		#region Constructors
		/// <summary>
		/// Разбор результатов запроса состояния
		/// </summary>
		/// <param name="sw_b">Двухбайтовый результат запроса состояния</param>
		public StatusWordInfo(byte[] sw_b)
		{
			// Input must be exactly two bytes, SW1 and SW2. The array is stored as Binary without
			// being copied.
			if (sw_b == null) throw new ArgumentNullException("sw_b");
			// This length check uses the class constant, so StatusWord values outside two bytes
			// cannot reach this point.
			if (sw_b.Length != LengthOfStatusWord) throw new ArgumentOutOfRangeException("sw_b.Length");
			// Binary shares the caller's array, so changing that array later changes Binary as
			// well.
			Binary = sw_b;
			// The type is SW1 with SW2 dropped. For 6A 82 the type is 0x6A00.
			Type = (StatusWordType)(ushort)(sw_b[0] * 0x100);
			// SW2 в диапазоне счетчика попыток
			if (Type == StatusWordType.WarningStateOfNonVolatileMemoryHasChanged &&
				Binary[1] >= StartCounterRange && Binary[1] <= EndCounterRange)
			{
				// SW1 of 0x63 with SW2 from C0 to CF is treated as the attempt counter.
				Value = StatusWord.AttemptCounter;
				// Значение младшего ниббла байта передает счетчик
				SW2Meaning = SW2Meaning.Counter;
				// The counter is SW2 minus 0xC0, so SW2 0xC3 gives a counter of 3, in the range 0
				// to 15.
				Counter = (byte)((Binary[1] - StartCounterRange));
			}
			else
				Value = (StatusWord)(ushort)(Binary[0] * 0x100 + Binary[1]);
			// Расчет HexText и проверка на допустимость SW
			Hex = StringConvert.ByteArrayToHexString(Binary);
			// SW - Recognized
			if (IsRecognized = Enum.IsDefined(typeof(StatusWordType), Type))
			{
				// The class is assigned only when the SW1 group is defined in StatusWordType.
				// Otherwise Class stays at its default, NormalProcessing, and IsRecognized is
				// false.
				switch (Type)
				{
					case StatusWordType.ResponseBytesAvailable:
					case StatusWordType.OK:
						Class = StatusWordClass.NormalProcessing;
						break;
					case StatusWordType.WarningStateOfNonVolatileMemoryIsUnchanged:
					case StatusWordType.WarningStateOfNonVolatileMemoryHasChanged:
						Class = StatusWordClass.WarningProcessing;
						break;
					case StatusWordType.ErrorStateOfNonVolatileMemoryIsUnchanged:
					case StatusWordType.ErrorStateOfNonVolatileMemoryHasChanged:
					case StatusWordType.SecurityRelatedIssues:
						Class = StatusWordClass.ExecutionError;
						break;
					// Any remaining defined group from 0x6700 to 0x6E00 is treated as a checking
					// error.
					default:
						Class = StatusWordClass.CheckingError;
						break;
				}
				// Расшифровка SW2 имеет смысл только для некоторых SW
				if (Value != StatusWord.AttemptCounter)
				{
					// SW2 = 00
					if (Binary[1] == 0) SW2Meaning = SW2Meaning.NoInformationGiven;
					else
					{
						// For 61xx and 6Cxx, SW2 holds a byte count. For 62xx and 64xx, a value
						// from 02 to 80 is a query size and anything else is a diagnosis.
						switch(Type)
						{
							case StatusWordType.ResponseBytesAvailable:
							case StatusWordType.WrongLeField:
								SW2Meaning = SW2Meaning.LengthOfData;
								break;
							case StatusWordType.WarningStateOfNonVolatileMemoryIsUnchanged:
							case StatusWordType.ErrorStateOfNonVolatileMemoryIsUnchanged:
								// SW2 в пределах 02<=SW2<=80
								if (Binary[1] >= StartQueryRange && Binary[1] <= EndQueryRange)
									SW2Meaning = SW2Meaning.SizeOfQuery;
								else
									SW2Meaning = SW2Meaning.Diagnosis;
								break;
							default:
								SW2Meaning = SW2Meaning.Diagnosis;
								break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Разбор результатов запроса состояния
		/// </summary>
		/// <param name="sw">UShort-значение результата запроса состояния</param>
		public StatusWordInfo(StatusWord sw)
			: this(BinaryConverter.UshortToByteArray((ushort)sw))
		{
		}
		/// <summary>
		/// Разбор результатов запроса состояния
		/// </summary>
		/// <param name="sw_h">Hex-строка результата запроса состояния</param>
		public StatusWordInfo(string sw_h)
			: this(StringConvert.HexStringToByteArray(sw_h))
		{
		}
		#endregion
		/// <summary>
		/// Вывести расшифровку SW
		/// </summary>
		public override string ToString()
		{
			// For 6A 82 the output looks like "FileOrApplicationNotFound (Diagnosis = 82) (6A82)".
			// When SW2 has no meaning, the middle part is left out.
			return String.Format("{0}{1}{2} ({3})", Value.ToString(),
				SW2Meaning == SW2Meaning.NoInformationGiven ? string.Empty : " (" + SW2Meaning.ToString() + " = ",
				SW2Meaning == SW2Meaning.NoInformationGiven ? string.Empty : Binary[1].ToString("X2") + ")",
				Hex);
		}
	}

	#region Events
	/// <summary>
	/// Делегат начала прогресса выполнения операции
	/// </summary>
	/// <param name="max">Максимальное допустимое значение операции (100%)</param>
	public delegate void EventStartProgress(int max);
	/// <summary>
	/// Делегат отображения текущего прогресса
	/// </summary>
	/// <param name="value">Текущее значение выполнения операции</param>
	public delegate void EventValueProgress(int value);
	/// <summary>
	/// Делегат окончания прогресса
	/// </summary>
	public delegate void EventEndProgress();
	#endregion

	#region Enums
	#region SW

	/// <summary>Структура для определения значения SW2</summary>
	public enum SW2Meaning
	{
		/// <summary>
		/// The numeric order of these members is not used by the code, but it is still part of the
		/// public contract, so members should not be reordered.
		/// </summary>
		NoInformationGiven, // 00
		Diagnosis, // CLA not supported, INS not supported, Command not allowed, Coding of P1-P2 is invalid, Lc inconsistent
		LengthOfData, // CLA wrong, SW1-SW2 contains length, length of query for response
		SizeOfQuery, // CLA wrong, SW1-SW2 contains length query
		Counter // SW1 SW2 contains counter
	}

	/// <summary>Статусное слово</summary>
	public enum StatusWord : ushort
	{
		/// <summary>Нормальное выполнение команды, ошибок нет</summary>
		OK = 0x9000, // 36864
		/// <summary>Предупреждение о некорректном статусе</summary>
		WarningStateOfNonVolatileMemoryIsUnchanged = 0x6200, // 25088
		/// <summary>Некоторые возвращенные данные могут быть некорректными</summary>
		PartOfReturnedDataMyBeCorrupted = 0x6281, // 25217
		/// <summary>Конец файла или записи достигнут до окончания чтения Le байт</summary>
		EndOfFileOrRecordReachedBeforeReadingLeBytes = 0x6282,
		/// <summary>Выбранный файл аннулирован</summary>
		SelectedFileInvalidated = 0x6283,
		/// <summary>Не возможно интерпретировать FCI согласно описанию ISO 7816-4</summary>
		FCINotFormatedAccordingToISO7816_4 = 0x6284,
		/// <summary>Выбранный файл в состоянии завершения</summary>
		SelectedFileInTerminationState = 0x6285,
		/// <summary>Нет входных данных от сенсора читающего карту</summary>
		NoInputDataAvailableFromSensorOnCard = 0x6286,

		/// <summary>Предупреждение о некорректном статусе</summary>
		WarningStateOfNonVolatileMemoryHasChanged = 0x6300, // 25344
		/// <summary>Содержит информацию о количестве оставшихся байт, которые
		/// можно получить при помощи команды GET RESPONSE</summary>
		MoreDataAvailable = 0x6310, // 25360

		/// <summary>Содержит информацию о повторном выводе</summary>
		AttemptCounter = 0x63C0, // 25536
		/// <summary>Последняя запись в этом файле вызвала его заполнение</summary>
		FileFilledUpByLastWrite = 0x6381, // 25473
		
		/// <summary>Ошибка проверки статуса</summary>
		ErrorStateOfNonVolatileMemoryIsUnchanged = 0x6400, // 25600
		/// <summary>Запрос немедленного ответа от карты</summary>
		ImmediateResponseRequiredByCard = 0x6401, // 25601

		/// <summary>Ошибка проверки статуса</summary>
		ErrorStateOfNonVolatileMemoryHasChanged = 0x6500, // 25856
		/// <summary>Ошибка памяти</summary>
		MemoryFailure = 0x6581, // 25985

		/// <summary>Неверная длина</summary>
		WrongLength = 0x6700, // 26368

		/// <summary>Функции в CLA не поддерживаются</summary>
		FunctionsInCLANotSupported = 0x6800, // 26624
		/// <summary>Нет поддержки логического канала</summary>
		LogicalChannelNotSupported = 0x6881, // 26753
		/// <summary>Защищенная передача данных не поддерживается</summary>
		SecureMessagingNotSupported = 0x6882, // 26754
		/// <summary>Ожидалась последняя команда цепочки</summary>
		LastCommandOfChainExpected = 0x6883, // 26755
		/// <summary>Командные цепочки не поддерживаются</summary>
		CommandChainingNotSupported = 0x6884, // 26756

		/// <summary>Команда не разрешена</summary>
		CommandNotAllowed = 0x6900, // 26880
		/// <summary>Команда не совместима с структурой файла</summary>
		CommandIncompatibleWithFileStructure = 0x6981, // 27009
		/// <summary>Требуемый статус безопаности не удовлетворен</summary>
		SecurityStatusNotSatisfied = 0x6982, // 27010
		/// <summary>Метод аутентификации блокирован</summary>
		AuthenticationMethodBlocked = 0x6983, // 27011
		/// <summary>Ссылка на данные не представляет пользу</summary>
		ReferenceDataNotUsable = 0x6984, // 27012
		/// <summary>Условия использования не удовлетворены</summary>
		ConditionsOfUseNotSatisfied = 0x6985, // 27013
		/// <summary>Команда не разрешена (нет текущего EF)</summary>
		CommandNotAllowed_NoCurrentEF = 0x6986, // 27014
		/// <summary>Ожидаемые объекты данных Secure Messaging отсутствуют</summary>
		ExpectedSecurityMessagingDataObjectsMissing = 0x6987, // 27015
		/// <summary>Неверны объекты данных Secure Messaging</summary>
		IncorrectSecurityMessagingDataObjects = 0x6988, // 27016

		/// <summary>Неудачный выбор аплета</summary>
		AppletSelectionFailed = 0x6999, // 27033

		/// <summary>Неправильные параметры Р1-Р2</summary>
		WrongParameters = 0x6A00, // 27136
		/// <summary>Неверные параметры в поле данных команды</summary>
		IncorrectParametersInCommandDataField = 0x6A80, // 27264
		/// <summary>Функция не поддерживается</summary>
		FunctionNotSupported = 0x6A81, // 27265
		/// <summary>Файл или приложение не найдены</summary>
		FileOrApplicationNotFound = 0x6A82, // 27266
		/// <summary>Запись не найдена</summary>
		RecordNotFound = 0x6A83, // 27267
		/// <summary>Нет памяти для файла</summary>
		NotEnoughMemorySpaceInFile = 0x6A84, // 27268
		/// <summary>Lc некорректно в TLV структуре</summary>
		LcInconsistentWithTLVStructure = 0x6A85, // 27269
		/// <summary>Неверные параметры P1-P2</summary>
		IncorrectParameters = 0x6A86, // 27270
		/// <summary>Lc некорректный с параметрами P1-P2</summary>
		LcInconsistentWithParameters = 0x6A87, // 27271
		/// <summary>Ссылочные данные не найдены</summary>
		DataNotFound = 0x6A88, // 27272
		/// <summary>Файл уже существует</summary>
		FileAlreadyExists = 0x6A89, // 27273
		/// <summary>Имя DF уже существует</summary>
		DFNameAlreadyExists = 0x6A8A, // 27274

		/// <summary>Неверные параметры без диагноза</summary>
		WrongParametersWithOutDiagnosis = 0x6B00, // 27392

		/// <summary>Некорректное значение Le</summary>
		ExpectedLengthIncorrect = 0x6C00, // 27648

		/// <summary>Код инструкции не поддерживается или не верен</summary>
		InstructionCodeNotSupportedOrInvalid = 0x6D00, // 27904

		/// <summary>Класс не поддерживается</summary>
		ClassNotSupported = 0x6E00, // 28160

		/// <summary>Нет конкретной диагностики</summary>
		NoPreciseDiagnosis = 0x6F00, // 28416

		/// <summary>Неподдерживаемый алгоритм для проверки ключа</summary>
		AlgorithmNotSupported = 38020,
		/// <summary>Не корректная контрольная сумма для проверки ключа</summary>
		InvalidKeyCheckValue = 38021
	}
	/// <summary>Класс статусного слова</summary>
	public enum StatusWordClass
	{
		/// <summary>Нормальная обработка</summary>
		NormalProcessing,
		/// <summary>Сигнализирует о измени состояния внутренней памяти через Warning</summary>
		WarningProcessing,
		/// <summary>Информирывает о возникновеннии ошибки при выполнении</summary>
		ExecutionError,
		/// <summary>Сигнализирует о возникновении системной ошибки</summary>
		CheckingError
	}
	/// <summary>Класс типизации статусного слова</summary>
	public enum StatusWordType : ushort
	{
		/// <summary>Нормальное завершение</summary>
		OK = 0x9000,
		/// <summary>
		/// Содержит информацию о количестве оставшихся байт, которые можно
		/// получить при помощи команды GET RESPONSE
		/// </summary>
		ResponseBytesAvailable = 0x6100,

		/// <summary>Предупреждение о некорректном статусе</summary>
		WarningStateOfNonVolatileMemoryIsUnchanged = 0x6200,
		/// <summary>Предупреждение о некорректном статусе</summary>
		WarningStateOfNonVolatileMemoryHasChanged = 0x6300,

		/// <summary>Сигнализирует о состоянии ошибки</summary>
		ErrorStateOfNonVolatileMemoryIsUnchanged = 0x6400,
		/// <summary>Сигнализирует о состоянии ошибки</summary>
		ErrorStateOfNonVolatileMemoryHasChanged = 0x6500,

		/// <summary>Нарушения безопасности</summary>
		SecurityRelatedIssues = 0x6600,

		/// <summary>Неверная длина</summary>
		WrongLength = 0x6700,

		/// <summary>Функции CLA не поддерживаются</summary>
		FunctionsInCLANotSupported = 0x6800,

		/// <summary>Команда не разрешена</summary>
		CommandNotAllowed = 0x6900,

		/// <summary>Неправильные параметры Р1-Р2 с диагнозом</summary>
		WrongParametersWithDiagnosis = 0x6A00,

		/// <summary>Неверные параметры без диагноза</summary>
		WrongParametersWithOutDiagnosis = 0x6B00,

		/// <summary>Неверный Le</summary>
		WrongLeField = 0x6C00,

		/// <summary>Команда не поддерживается или некорректна</summary>
		InstructionNotSupportedOrInvalid = 0x6D00,

		/// <summary>Класс не поддерживается</summary>
		ClassNotSupported = 0x6E00
	}
	#endregion
	#endregion
}
