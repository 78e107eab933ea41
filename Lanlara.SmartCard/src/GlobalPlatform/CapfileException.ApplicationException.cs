using System;

namespace Lanlara.SmartCard.GlobalPlatform
{
	/// <summary>
	/// Ошибка при работе с CAP файлом.
	/// </summary>
	public class CapfileException : ApplicationException
	{
		public short errorCode;							// error code of the CAP file operation

		public CapfileException()
		{
		}

		public CapfileException(short error)
		{
			errorCode = error;
		}

		public CapfileException(short error, string message) : base(message)
		{
			errorCode = error;
		}
	}
}
