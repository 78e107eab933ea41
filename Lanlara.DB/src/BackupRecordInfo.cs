using System;
using Lanlara.Xml;

namespace Lanlara.DB
{
    /// <summary>
    /// Информация об архиве
    /// </summary>
    [Serializable]
    public class BackupRecordInfo
    {
        /// <summary>Id записи во внутренней структуре.</summary>
        public CAnchor id;
        /// <summary>Id бекапируемой записи во внутренней структуре.</summary>
        public CAnchor idSrc;

        /// <summary>Дата создания записи.</summary>
        public DateTime creationDate;

        /// <summary>Имя пользователя, который выполнил действие по созданию записи</summary>
        public String userName;


        /// <summary>Действие, которое привело к созданию записи в бекапе.</summary>
        public ActionRecordType action;

        /// <summary>Identity (Не используется).</summary>
        public String identity;
    }
}
