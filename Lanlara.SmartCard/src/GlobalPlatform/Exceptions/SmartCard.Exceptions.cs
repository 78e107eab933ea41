using System;
using System.Runtime.Serialization;
using Lanlara.SmartCard;
using Lanlara.SmartCard.Properties;

namespace Lanlara.SmartCard.GlobalPlatform.Exceptions
{
	/// <summary>
	/// The private constructor below lets a serialized instance be recreated from its
	/// SerializationInfo.
	/// </summary>
	[Serializable]
	public sealed class APDUStatusWordException : ApplicationException
	{
		#region Constructors
		/// <summary>
		///生成异常
		/// </summary>
		/// <param name="sw">命令返回状态</param>
		public APDUStatusWordException(StatusWord sw)
			: base(String.Format(Resources.APDUStatusWordException1, sw))
		{
		}
		/// <summary>
		/// Генерация исключения
		/// </summary>
		/// <param name="sw">Ответ на команду</param>
		public APDUStatusWordException(byte[] sw)
			: base(String.Format(Resources.APDUStatusWordException1, StringConvert.ByteArrayToHexString(sw)))
		{
		}
		/// <summary>
		/// Генерация исключения
		/// </summary>
		/// <param name="command">Буфер команды</param>
		/// <param name="sw">Ответ на команду</param>
		public APDUStatusWordException(byte[] command, byte[] sw)
			: base(String.Format(Resources.APDUStatusWordException2
				, StringConvert.ByteArrayToHexString(command)
				, StringConvert.ByteArrayToHexString(sw)))
		{
		}
		/// <summary>
		/// Генерация исключения
		/// </summary>
		/// <param name="commandName">Наименование команды</param>
		/// <param name="sw">Ответ на команду</param>
		public APDUStatusWordException(string commandName, byte[] sw)
			: base(String.Format(Resources.APDUStatusWordException2, commandName, StringConvert.ByteArrayToHexString(sw)))
		{
		}
		/// <summary>
		/// Генерация исключения
		/// </summary>
		/// <param name="commandName">Наименование команды</param>
		/// <param name="sw">Hex-строка SW</param>
		public APDUStatusWordException(string commandName, string sw)
			: base(String.Format(Resources.APDUStatusWordException2, commandName, sw))
		{
		}
		/// <summary>
		/// Десериализация
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		private APDUStatusWordException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }
		#endregion
	}
}
