using System;
using Lanlara.SmartCard;

namespace Lanlara.SmartCard.GlobalPlatform
{

	/// <summary>
	/// Ошибка при работе с CAP файлом.
	/// Carries one of CapFile.ErrorCodes so ReadDataForLoading can return it as its result.
	/// </summary>
	public class CapfileException: ApplicationException
	{
		public short errorCode;							// error code of the CAP file operation

		public CapfileException()
		{
		}

		public CapfileException(short errorCode)
		{
			this.errorCode = errorCode;
		}

        public CapfileException(short errorCode, string s)
            : base(s)
		{
			this.errorCode = errorCode;
		}

        public CapfileException(short errorCode, string s, Exception innerException)
            : base(s, innerException)
		{
			this.errorCode = errorCode;
		}
	}
}
