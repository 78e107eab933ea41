using System;
using System.Text;
using System.IO;
using Lanlara.Xml;

namespace Lanlara.PublishLibrary
{
    /// <summary>
    /// <para>Класс, описывающий структуру блока</para>
    /// </summary>
    public class BlockManifest
    {
        #region Описание типов блоков
        /// <summary>
        /// Тип блока. Описывается по БД v.2
        /// </summary>
        public enum BlockType
        {
            /// <summary>
            /// Неизвестно
            /// </summary>
            Unknown,

            /// <summary>
            /// Electronic Data Application
            /// </summary>
            EDA = 9,    
            
            /// <summary>
            /// Dynamic Link Module
            /// </summary>
            DLM = 10,    
           
            /// <summary>
            /// Light State Block
            /// </summary>
            LSB = 0x10,   
            
            LCA=0x46,
            
            /// <summary>
            /// Произвольный файл
            /// </summary>
            ZIP = AnyFile,    
            
            /// <summary>
            /// Конфигурационный файл
            /// </summary>
            Config = 0x81,   
           
            /// <summary>
            /// Файл команд
            /// </summary>
            Command = 0x82,

            /// <summary>
            /// Сжатие
            /// </summary>
            CompressesConfigs = 0x83,
            
            /// <summary>
            /// Файл ОС
            /// </summary>
            OSAutoFile = 0x84, 
           
            /// <summary>
            /// Любой файл на диске
            /// </summary>
            AnyFile = 0x80 
        }
        #endregion

        #region Конструкторы

        /// <summary>
        /// Пустой конструктор
        /// </summary>
        public BlockManifest()
        {
        }
        #endregion

        #region Поля

        /// <summary>
        /// Имя блока
        /// </summary>
        public string name;

        /// <summary>
        /// Владелец блока
        /// </summary>
        public string owner;

        /// <summary>
        /// Размер блока в байтах
        /// </summary>
        public int size;

        /// <summary>
        /// Тип блока. По умолчанию Unknown
        /// </summary>
        public int type=(int)BlockType.Unknown;

        /// <summary>
        /// Версия блока
        /// </summary>
        public string version;

        /// <summary>
        /// Дата создания блока
        /// </summary>
        public string date;

        /// <summary>
        /// Время создания блока
        /// </summary>
        public string time;

        /// <summary>
        /// Контрольная сумма блока
        /// </summary>
        public byte[] checksum;

        /// <summary>
        /// true - блок является защищенным
        /// </summary>
        public bool isSecured;

        /// <summary>
        /// <para>Путь до блока</para>
        /// <para>(для ZIP-блоков относительно корня, для остальных относительно папки Block)</para>
        /// </summary>
        public string path;
        /// <summary>
        /// Размер записи в файле с записями
        /// </summary>
        public int recordSize;

        /// <summary>
        /// Какой используется алгоритм сжатия для файла с конфигурацией
        /// </summary>
        public string compress;

        /// <summary>
        /// Ноду, которая сгенерила этот блок (используется только для конфигурации и в некоторых других случаях).
        /// </summary>
        public XmlNodeCM node;

        /// <summary>
        /// Имя создаваемого файла. Если должно быть имя конфигурации с расширением *.x, \
        /// то его можно указать - в прогрессбаре в клиенте не будет отображаться второй раз
        /// </summary>
        public string fileName;

        /// <summary>
        /// Список переменных, которые требуется обработать в файле конфигурации
        /// Заполняется в клиенте. Сериализуется в формат: v1,v2,v3 и т.д.
        /// пустая строка = эмуляция обработки всех параметров
        /// поле отсутствует = без обработки
        /// Атрибут в сетевом протоколе "Variables"
        /// </summary>
        public string variables;

        /// <summary>
        /// Версия менеджера конфигураций (атрибут CMVersion)
        /// </summary>
        public string configManagerVersion;
        
        /// <summary>
        /// Список дополнительных атрибутов и их значений
        /// Не пересекается с именами основных полей класса
        /// </summary>
        public UniqueList<Pair<string, string>> additionalFlags = new UniqueList<Pair<string, string>>();

        #endregion

        #region Методы

        /// <summary>
        /// Создание манифеста блока из текста его описания
        /// </summary>
        /// <param name="asString">текст описания блока</param>
        public virtual void Create(string asString)
        {
            // Splitting on CR and LF separately and dropping empty entries lets CRLF, LF-only and
            // CR-only text all parse the same way.
            string[] lines = asString.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            // Обход всех строк
            for (int i = 0; i < lines.Length; i++)
            {
                // Разделим строку на части по =
                string[] tokens = lines[i].Split('=');
                if (tokens.Length > 1)
                {
                    // Значение не должно содержать кавычек
                    tokens[1] = tokens[1].Trim('"');

                    // Keys match case-insensitively and ignore surrounding spaces. The value is
                    // only stripped of quotes, not of spaces.
                    switch (tokens[0].ToLower().Trim())
                    {
                        // Распознавание параметров и присвоение
                        case "blockname":
                            name = tokens[1];
                            break;

                        case "blockowner":
                            owner = tokens[1];
                            break;

                        case "blockversion":
                            version = tokens[1];
                            break;

                        case "date":
                            date = tokens[1];
                            break;

                        case "time":
                            time = tokens[1];
                            break;

                        case "issecure":
                            short secureFlag;
                            // If the number cannot be parsed, the previous isSecured value stays.
                            // Any nonzero number counts as secured.
                            if (!short.TryParse(tokens[1], out secureFlag))
                                continue;
                            
                            isSecured = (secureFlag != 0);
                            break;

                        // Values longer than 5 characters are read as hex bytes, spaces allowed.
                        // Shorter ones are read as a decimal 16-bit number.
                        case "checksum":
                            try
                            {
                                //можно задать цифровой формат
                                if (tokens[1].Length > 5)
                                    checksum = HexCoder.FromHexToByte(tokens[1].Replace(" ", ""));
                                else
                                {
                                    ushort tmpChsum = Convert.ToUInt16(tokens[1]);
                                    // The low byte is stored first, as CalculateChecksum gives it
                                    // and GetChecksumAsString reads it: "1234" = 0x04D2 becomes
                                    // {0xD2, 0x04}.
                                    checksum = new byte[] { (byte)tmpChsum, (byte)(tmpChsum >> 8) };
                                }                                       
                            }
                            catch
                            {
                                // Short values that are not decimal, such as "1A2B", are read as
                                // hex instead. If that also fails, the exception leaves Create.
                                checksum = HexCoder.FromHexToByte(tokens[1].Replace(" ", ""));
                            }
                            break;

                        case "type":
                            try
                            {
                                // Type is hex on input, matching the {0:X} output in the writer,
                                // so "81" is Config. On a parse error the previous type stays.
                                type = Convert.ToInt32(tokens[1], 16);
                            }
                            catch{}
                            break;

                        case "path":
                            path = tokens[1];
                            break;

                        case "blocksize":
                            // A value that does not parse resets size to 0. The same applies to
                            // recordSize below.
                            int.TryParse(tokens[1], out size);
                            break;

                        case "recordsize":
                            int.TryParse(tokens[1], out recordSize);
                            break;

                        case "compress":
                            compress = tokens[1];
                            break;

                        case "cmversion":
                            configManagerVersion = tokens[1];
                            break;

                        case "variables":
                            variables = tokens[1];
                            break;

                        default:
                            // Unknown keys are kept with their untrimmed original spelling and
                            // written back unchanged.
                            additionalFlags.Add(new Pair<string, string>(tokens[0], tokens[1]));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Создание фрагмента, описывающего блок в манифесте
        /// </summary>
        public virtual StringBuilder Create(bool needSoftBlockProperties)
        {
            // Выделяем строчку под манифест
            StringBuilder manifest = new StringBuilder();

            // Начало манифеста
            manifest.Append("<Block>\r\n");

            // Запишем атрибуты
            if(needSoftBlockProperties)
			{
             // Name, owner, version and the secure flag are written only when requested. IsSecure
             // is written as 0 or 1.
             manifest.Append(string.Format("BlockName=\"{0}\"\r\n", name));
             manifest.Append(string.Format("BlockOwner=\"{0}\"\r\n", owner));
             manifest.Append(string.Format("BlockVersion=\"{0}\"\r\n", version));
             manifest.Append(string.Format("IsSecure=\"{0}\"\r\n", Convert.ToInt16(isSecured)));
			}

            // A null or empty checksum produces no Checksum line.
            string chsum = this.GetChecksumAsString();
            if (!string.IsNullOrEmpty(chsum))
                manifest.Append(string.Format("Checksum=\"{0}\"\r\n", chsum));	

            // Type is always written, as uppercase hex without a prefix.
            manifest.Append(string.Format("Type=\"{0:X}\"\r\n", type));	

            if (!string.IsNullOrEmpty(path))
                manifest.Append(string.Format("Path=\"{0}\"\r\n", path));	

            // Size and record size are always written, even when 0.
            manifest.Append(string.Format("BlockSize=\"{0}\"\r\n", size));	
            manifest.Append(string.Format("RecordSize=\"{0}\"\r\n", recordSize));
            
            if (!string.IsNullOrEmpty(compress))
                manifest.Append(string.Format("Compress=\"{0}\"\r\n", compress));

            // Пустые инфополя не выводим, заполненные добавляем к манифесту.
            if (!string.IsNullOrEmpty(configManagerVersion))
                manifest.Append(string.Format("CMVersion=\"{0}\"\r\n", configManagerVersion));	
            if (!string.IsNullOrEmpty(variables))
                manifest.Append(string.Format("Variables=\"{0}\"\r\n", variables));	

            // Date and Time always come from the current clock when writing. Parsed date and time
            // values are not written back.
            DateTime dt = DateTime.Now;
            TimeZone zone = TimeZone.CurrentTimeZone;
            manifest.Append(string.Format("Date=\"{0}\"\r\n", dt.ToString("yyyy.MM.dd")));	
            manifest.Append(string.Format("Time=\"{0}\"\r\n", dt.ToString("HH:mm:ss")));	
            // The offset is in minutes, for example UTC+3 gives 180.
            manifest.Append(string.Format("ServerTimeZone=\"{0}\"\r\n", (int)zone.GetUtcOffset(dt).TotalMinutes));	

            // Extra flags go last. A key repeated here would appear twice in the block.
            foreach (Pair<string, string> pair in additionalFlags)
                manifest.Append(string.Format("{0}=\"{1}\"\r\n", pair.First, pair.Second));

            // конец манифеста
            manifest.Append("</Block>\r\n");

            return manifest;
        }

        /// <summary>
        /// Returns an empty string for a null checksum. A 2-byte checksum is shown as a decimal
        /// number, any other length as hex bytes.
        /// </summary>
        public virtual string GetChecksumAsString()
        {
            string res = "";
            //если 2 байта, то это число, а не набор шестнадцатеричных байтов
            if (checksum != null && checksum.Length == 2)
                res = ((UInt16)((checksum[1] << 8) | checksum[0])).ToString();
            else if (checksum != null)
            {
                string resArr = "";
                for (int i = 0; i < checksum.Length; i++)
                {                  
                    // For example, {0x1A, 0x2B, 0x3C} becomes "1A 2B 3C". At more than 5
                    // characters, this reads back as hex.
                    resArr += checksum[i].ToString("X2") + " ";
                }
                res = resArr.Trim(' ');                
            }
            return res;
        }

        
		/// <summary>
		/// Returns the value of the first flag whose name matches case-insensitively, ignoring
		/// spaces and tabs around the stored name. Returns null when there is no match.
		/// </summary>
		public string FindAdditionalFlag(string flagName)
		{
			string flagNameLower = flagName.ToLower();
			foreach(var item in additionalFlags)
			{
				if(item.First.Trim('\t', ' ').ToLower() == flagNameLower)
				{
					return item.Second;
				}
			}
			return null;
		}
		
        #endregion
    }
}
