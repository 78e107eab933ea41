using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using Lanlara.Xml;

namespace Lanlara.PublishLibrary
{
    /// <summary>
    /// Манифест терминала. Описывает набор блоков и их свойства
    /// </summary>
    public class Manifest
    {
        
        /// <summary>
        /// Расширение файла манифеста
        /// </summary>
        public const string mnfExt ="." + "mnf" ;

        /// <summary>
        /// Тип блока файла установки (любой файл на диске)
        /// </summary>
        public const int INSTALLATION_FILE = (int)BlockManifest.BlockType.AnyFile;

        /// <summary>
        /// Блоки, входящие в состав манифест
        /// </summary>
        public List<BlockManifest> Blocks
        {
            get;
            set;
        }

        /// <summary>
        /// Конструктор для создания манифеста с нуля
        /// </summary>
        public Manifest()
        {
            Blocks = new List<BlockManifest>();
        }

		/// <summary>
		/// Конструктор для создания манифеста из указанных блоков
		/// </summary>
		public Manifest(BlockManifest[] blocks)
		{
			// The list is a copy, so later changes to the array do not affect Blocks.
			Blocks = new List<BlockManifest>(blocks);
		}
		
        /// <summary>
        /// Создание манифеста из файла 
        /// </summary>
        /// <param name="fileName">имя файла манифеста</param>
        /// <param name="encoding">кодировка файла (null - по умолчанию)</param>
        public Manifest(string fileName, Encoding encoding = null)
        {
            // Without an encoding, StreamReader detects a BOM and otherwise falls back to UTF-8.
            using (TextReader treader = encoding != null ? new StreamReader(fileName, encoding) : new StreamReader(fileName))
            {
                CreateHelper(treader);
            }
        }

        /// <summary>
        /// Создание манифеста из строки. Построчный разбор
        /// </summary>
        /// <param name="str">Строка со скопированным содержимым манифеста</param>
        public bool ManifestFromString(string str)
        {
            // Any parse error returns false instead of throwing. Blocks may then hold only the
            // blocks read before the error.
            bool res = true;
            try
            {
                using (TextReader treader = new StringReader(str))
                {
                    
                    CreateHelper(treader);
                }
            }
            catch
            {
                res = false;
            }
            return res;
        }

        void CreateHelper(TextReader reader)
        {
            // Replaces any blocks already held instead of appending to them.
            Blocks = new List<BlockManifest>();

            // Чтение всего файла        
            string totalFile = reader.ReadToEnd();

           

            // Обход всех блоков
            while (!string.IsNullOrEmpty(totalFile))
            {
                // Если имеется тег блока
                int startPos = totalFile.IndexOf("<Block>",
                    StringComparison.OrdinalIgnoreCase);
                // Tags match case-insensitively. Text outside Block tags is ignored, and parsing
                // stops at the first missing tag.
                int endPos = totalFile.IndexOf("</Block>",
                    StringComparison.OrdinalIgnoreCase);
                if (startPos == -1 || endPos == -1)
                    break;

                // Выделим тело описания блока
                // !!тоесть без </Block>!!
                startPos += 7;

                // Скопируем блок
                string singleBlock = totalFile.Substring(startPos,
                    endPos - startPos);

                // В библиотеку добавим свой манифест блока
                BlockManifest blockParsed = new BlockManifest();
                // 7 and 8 above are the lengths of "<Block>" and "</Block>".
                blockParsed.Create(singleBlock);
                Blocks.Add(blockParsed);

                // Перейдем к следующему блоку
                if (endPos + 8 < totalFile.Length)
                    totalFile = totalFile.Substring(endPos + 8);
                else
                    totalFile = "";
            }
        }

        /// <summary>
        /// Генератор файла манифеста
        /// </summary>
        /// <param name="folderName">папка, в которой создается манифест</param>
        /// <param name="terminalName">имя терминала (имя файла манифеста)</param>
        /// <param name="recordSize">размер записи для выравнивания</param>
        public virtual bool Generate(string folderName, string terminalName, int recordSize = 1)
        {
            bool res = true;
            try
            {
                // Сформируем описания блоков
                StringBuilder manifestSB = new StringBuilder();
                
                foreach (BlockManifest bm in Blocks)
                {
                   
                    // AnyFile and Config blocks are written without name, owner, version and
                    // secure flag.
                    StringBuilder strBuilder = bm.Create(bm.type != (int)BlockManifest.BlockType.AnyFile && bm.type != (int)BlockManifest.BlockType.Config);
                    manifestSB.Append(strBuilder);

                    // Для TLV файлов заполню их до конца записи
                    if(bm.type == (int)BlockManifest.BlockType.Config && recordSize>1)
                        TLVFileGenerator.PadFileToRecordSize(bm.fileName,bm.recordSize);                        
                }

                // Сформируем полное имя файла
                if (!folderName.EndsWith("\\"))
                    folderName += '\\';

                // The terminal name is escaped before use, since it becomes part of a file name.
                string fullManifestName = folderName + Util.EscapeFileName(terminalName) + mnfExt;

                // И создадим его
                if (File.Exists(fullManifestName))
                    File.Delete(fullManifestName);

                // Any existing manifest is replaced completely.
                StreamWriter fileManifest = File.CreateText(fullManifestName);

                // Запишем данные
                fileManifest.WriteLine(manifestSB);
                fileManifest.Close();

                // Выровняем манифест до конца записи
                TLVFileGenerator.PadFileToRecordSize(fullManifestName, recordSize);
            }
            catch
            {
                // Any failure returns false. Block files already padded stay padded.
                res = false;
            }
            return res;
        }
		
		/// <summary>
		/// Returns the first block whose path matches case-insensitively. Returns null for a null
		/// path or no match.
		/// </summary>
		public BlockManifest FindBlockByPath(string path)
		{			
			BlockManifest res = null;
			if(path != null)
			{
				foreach(BlockManifest bItem in Blocks)
				{
					if(path.Equals(bItem.path, StringComparison.OrdinalIgnoreCase))
					{
						res = bItem;
						break;
					}
				}
			}
			return res;
		}
		
		/// <summary>
		/// Compares only the file name part, so blocks in different folders with the same name
		/// match the first one. A null path yields null.
		/// </summary>
		public BlockManifest FindBlockByPathFileNameOnly(string path)
		{			
			BlockManifest res = null;
			string fileName = Path.GetFileName(path);
			if(fileName != null)
			{
				foreach(BlockManifest bItem in Blocks)
				{
					if(fileName.Equals(Path.GetFileName(bItem.path), StringComparison.OrdinalIgnoreCase))
					{
						res = bItem;
						break;
					}
				}
			}
			return res;
		}
    }    
}
