using System.Collections.Generic;
using System.Xml;
using Lanlara.Xml;

namespace Lanlara.PublishLibrary
{
    /// <summary>
    /// Publishing settings attached to one configuration node.
    /// </summary>
    public class PublishInfo
    {
        #region Свойства

        // Ссылка на ноду
        public XmlNodeCM Node
        {
            get;
            set;
        }

        // Ссылка на схему
        public System.Xml.Schema.XmlSchemaElement NodeSchema
        {
            get;
            set;
        }

        // Признак упаковки
        public string Compress
        {
            get;
            set;
        }

        // Верификация контрольной суммы
        public bool VerifyChecksum
        {
            get;
            set;
        }

        // Максимальный размер части архива в байтах
        public int MaxPartSize
        {
            // Maximum size of one archive part, in bytes.
            get;
            set;
        }

        // Используется для того, чтобы сообщить менеджеру, что нужно создать файл
        // на диске, когда эта опция сохранений команды обработана (например для eda
        // эта опция может появляться несколько раз, хотя файл нужно создать только
        // на конфиге ATR)
        public bool ForceFileOnDisk
        {
            get;
            set;
        }

        // Имя файла, который нужно создать
        // для примера посмотри как дублируется файл ATR
        public string ForcedFileName
        {
            get;
            set;
        }
        #endregion
    }

    /// <summary>
    /// Список объектов для публикации по ближайшим путям
    /// </summary>
    public class PublishPaths : Dictionary<string, PublishInfo>
    {      
    }
}
