using System;
using Lanlara.Xml;

namespace Lanlara.DB
{
    /// <summary>
    /// Информация о lock'е
    /// </summary>
    [Serializable]
    public class LockRecordInfo
    {
        /// <summary>Id записи во внутренней структуре.</summary>
        public CAnchor id;

        /// <summary>Признак заблокирована запись или нет.</summary>
        public bool locked;

        /// <summary>Дата создания блокировки.</summary>
        public DateTime creationDate;

        /// <summary>Имя пользователя/компьютера.</summary>
        public String userName;

        /// <summary>
        /// Имя справочника.
        /// </summary>
        public string dictionaryName;
    }
}
