using System;

namespace Lanlara.SmartCard.CardReader
{
    /// <summary>
    /// Ошибка связанная с не верным использованием классов Wrapper и CardReader.
    /// </summary>
    [Serializable]
    public class SupportDllCardReaderException : ApplicationException
    {
        public SupportDllCardReaderException()
        {
        }

        /// <summary>
        /// Конструктор класса с указанием сообщения об ошибке.
        /// </summary>
        public SupportDllCardReaderException(string message):base(message)
        {
        }
    }
}
