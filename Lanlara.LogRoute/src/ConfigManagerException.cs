using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Lanlara.LogRoute
{
    /// <summary>
    /// Exception Class
    /// </summary>
    [Serializable]
    public class ConfigManagerException : Exception
    {
        #region Constructor

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="innerEx"></param>
        public ConfigManagerException(Exception innerEx) : base(innerEx.Message, innerEx) { }

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="exId">Код ошибки</param>
        /// <param name="innerEx">Внутренняя ошибка</param>
        public ConfigManagerException(int exId, Exception innerEx = null)
            : base(String.Format("Exception[{0}]: {1}", exId, innerEx == null ? "" : innerEx.Message), innerEx)
        {
            // Id keeps the numeric code apart from Message, which already embeds it as
            // "Exception[code]: text"; with no inner exception the text part is empty.
            Id = exId;
            OriginalMessage = innerEx == null ? "" : innerEx.Message;
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="exId">Код ошибки</param>
        /// <param name="innerEx">Внутренняя ошибка</param>
        public ConfigManagerException(ConfigManagerExceptionIDs exId, Exception innerEx = null)
            : this((int)exId, innerEx)
        {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="exId">Код ошибки</param>
        /// <param name="message">Строка ошибки</param>
        public ConfigManagerException(ConfigManagerExceptionIDs exId, String message)
            : base(String.Format("Exception[{0}]: {1}", (int)exId, message))
        {
            // This overload has no inner exception, so OriginalMessage is the caller's text rather
            // than an inner message.
            Id = (int)exId;
            OriginalMessage = message;
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected ConfigManagerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // These keys must match the names written in GetObjectData, or deserialization throws
            // for a missing member.
            Id = info.GetInt32("Id");
            OriginalMessage = info.GetString("OriginalMessage");
        }

        #endregion Constructor

        #region ISerializable Members

        /// <summary>
        /// Информация о исключении
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Custom fields are added before the base data; both sides use the same two key names,
            // "Id" and "OriginalMessage".
            info.AddValue("Id", Id);
            info.AddValue("OriginalMessage", OriginalMessage);
            base.GetObjectData(info, context);
        }

        #endregion ISerializable Members

        /// <summary>
        /// Код ошибки
        /// </summary>
        public Int32 Id { get; private set; }
        /// <summary>
        /// Исходное сообщение об ошибке
        /// </summary>
        public String OriginalMessage { get; private set; }
    }
}
