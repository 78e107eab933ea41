using System.Security.Cryptography;
using System.IO.Ports;
using System.Runtime.Serialization.Formatters;
using Lanlara.SmartCard;
using Lanlara.SmartCard.TLV;

namespace Lanlara.SmartCard.CardReader
{
	/// <summary>Протокол чтения карт памяти</summary>
	public enum CardProtocol
	{
		/// <summary>Только T=0</summary>
		T0 = 0,
		/// <summary>Только T=1</summary>
		T1 = 1,
		/// <summary>Только T=0 или T=1</summary>
		T0_T1 = 4,
		/// <summary>T=0 или T=1 (вариант P8/P12)</summary>
		T0_T1_P8_P12 = 5
	};

	/// <summary>Уровень протокола карты памяти</summary>
	public enum CardProtocolLevel
	{
		/// <summary>Уровень TPDU</summary>
		TPDU = 0,
		/// <summary>Уровень APDU</summary>
		APDU = 1
	};

	/// <summary>Интерфейс карточного ридера</summary>
	public interface ICardReader
	{
		/// <summary>Проверка, вставлена ли карта в ридер</summary>
    /// <returns></returns>
    bool IsCardInserted();

		/// <summary>Закрыть слот</summary>
    void Insert();

		/// <summary>Открыть слот</summary>
    void Eject();

		/// <summary>Выполнить холодный сброс</summary>
		void PowerOn(out string Atr);

		/// <summary>Выполнить холодный сброс</summary>
		void PowerOn(out byte[] Atr);

    /// <summary>Послать карте запрос (строковый вариант))</summary>
    /// <param name="Command"></param>
    /// <param name="SW"></param>
    /// <returns></returns>
    string Apdu(string Command, out string SW);

    /// <summary>Послать карте запрос (вариант с массивами байт)</summary>
    /// <param name="Command"></param>
    /// <param name="SW"></param>
    /// <returns></returns>
    byte[] Apdu(byte[] Command, out byte[] SW);

		/// <summary>Выполнить горячий сброс (отключение питания)</summary>
		void PowerOff();

    /// <summary>Получить/установить активный протокол: T=0, T=1, T=0/T=1</summary>
    CardProtocol ActiveProtocol { get; set; }

    /// <summary>Получить/установить текущий уровень протокола: APDU-уровень или TPDU-уровень</summary>
    CardProtocolLevel ProtocolLevel { get; set; }
	}

	/// <summary>Карточный ридер, закрываемый через Dispose</summary>
	public interface ICardReaderDisposable : ICardReader, System.IDisposable
	{
	}
}
