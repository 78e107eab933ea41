using System.Security.Cryptography;
using System.IO.Ports;
using System.Runtime.Serialization.Formatters;
using Lanlara.SmartCard;

namespace Lanlara.SmartCard.Contactless
{
	#region Enums
	#region MifareKey

	/// <summary>Тип ключа Mifare-карт</summary>
	public enum MifareKeyType
	{
		/// <summary>KeyA - бесконтактной карты</summary>
		KeyA = 0x00,
		/// <summary>KeyB - бесконтактной карты</summary>
		KeyB = 0x01
	}
	#endregion
	#region ContactlessResults

	/// <summary>Результат операции бесконтактного чтения</summary>
	public enum ContactlessResults
	{
		/// <summary>Успех</summary>
		Success = 0x00,
		/// <summary>Нет карты</summary>
		NoCard = -1,
		/// <summary>Ошибка ридера</summary>
		ReaderError = -2,
		/// <summary>Ошибка форматирования</summary>
		FormatError = -3,
		/// <summary>Ошибка последовательности</summary>
		SequenceError = -4
	};

	#endregion
	#endregion

	#region IContactlessReader
	/// <summary>Интерфейс бесконтактного ридера</summary>
	public interface IContactlessReader
	{
		/// <summary>UID</summary>
		string Uid { get; }
		/// <summary>SAC</summary>
		string Sac { get; }
		/// <summary>ATQ</summary>
		string Atq { get; }

		/// <summary>Закрытие порта</summary>
		void Close();
		/// <summary>Получить код последней ошибки</summary>
		int GetLastError();

		/// <summary>Обнаружить карту типа A</summary>
		int GetFirstCardA(out string response);
		/// <summary>Перевести карту в состояние TCL для карты типа A (уровень 4 по стандарту ISO 14443-4)</summary>
		int GetFirstCardA_TCL(out string response);
		/// <summary>Обнаружить карту типа B - перевод в состояние TCL (уровень 4 по стандарту ISO 14443-4)</summary>
		int GetFirstCardB_TCL(out string response);

		/// <summary>Отправка карте команды</summary>
		int APDU(string command, out string SW, out string response);
	}
	#endregion
}
