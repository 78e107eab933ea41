/*
 * Import and export routines for a schema-driven XML document: they check imported data against
 * schema rules, unpack zip archives, push schema and data files into a database, pack folders into
 * zip streams, and turn stored values into readable text. Import checking first walks the schema
 * with Import_GetValidatingParamsPaths to collect absolute XPaths. It then queries the whole
 * document with them, looking for repeated unique values and invalid simple-type values. Database
 * import runs in two steps: ImportSchemaAndOtherToDB reduces each input path to a map from file to
 * real name and checks schema checksums. Only after that does the helper store each file, doing
 * the write on a worker thread while the calling thread steps the progress indicator. Enumeration
 * values are mapped to display values by GetNewValueForEnum, which both the verifier and
 * GetExpandedInnerText use.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Windows.Forms;
using System.Threading;

using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;

namespace Lanlara.Xml
{
    public partial class XmlWithSchemaDocument
    {
        #region Private Methods

        /// <summary>
        /// Checks each top-level record group of doc against the schema. Values at paths marked
        /// unique, and the anchor table's identity key, must not repeat. Each checked simple-type
        /// value must pass IsBadValueOfSimpleType, and SaveAsIndex values must be integer indexes
        /// into the enumeration. Every problem is reported through MessagesGUI.ThrowMessage with
        /// the "Import_InvalidData" key. A document with no root element is not checked.
        /// </summary>
        private void Import_VerifyData(XmlDocumentCM doc)
        {
            if (doc.DocumentElement != null)
            {
                // Each child of the root is matched by name to a schema element directly under
                // documentSchemaRoot. A child with no matching schema element is skipped without
                // any check.
                foreach (XmlNodeCM node in doc.DocumentElement.ChildNodes)
                {
                    XmlSchemaElement elementSchemaRoot = null;

                    // Path prefix handed to the schema walk. It holds only the document root's
                    // name, and the walk appends and removes element names as it descends.
                    List<string> elementChildPath = new List<string>(10);

                    XmlSchemaObjectCollection schemaChildren = GetSchemaChildren(documentSchemaRoot);
                    if (schemaChildren != null)
                    {
                        foreach (XmlSchemaObject obj in schemaChildren)
                        {
                            // The cast requires every schema child here to be an XmlSchemaElement;
                            // any other particle throws InvalidCastException.
                            XmlSchemaElement elSchema = (XmlSchemaElement)obj;
                            if (elSchema.Name.Equals(node.Name))
                            {
                                elementSchemaRoot = elSchema;
                                break;
                            }
                        }
                    }

                    if (elementSchemaRoot != null)
                    {
                        // The navigator covers the whole document and every path is absolute, so
                        // each query collects matching values from all records of this element
                        // type at once.
                        XPathNavigator nav = doc.CreateNavigator();	// Для запросов внутри элемента

                        List<string> uniqueParamsPaths = new List<string>(); // Пути до параметров, которые должны быть уникальными (для Xpath)
                        Dictionary<XmlSchemaElement, string> simpleTypesPaths = new Dictionary<XmlSchemaElement, string>(); // Пути до параметров, которые просто должны проверяться (для Xpath), собственно для них и ключи

                        if (doc.DocumentElement != null)
                            elementChildPath.Add(doc.DocumentElement.Name);

                        // Fills both collections. Unique paths are kept in a list, and checked
                        // paths are keyed by their schema element so that its attributes can be
                        // read again below.
                        Import_GetValidatingParamsPaths(elementSchemaRoot, elementChildPath, uniqueParamsPaths, simpleTypesPaths);

                        // АНКЕРЫ
                        XmlSchemaElement anchorTableSchema = (XmlSchemaElement)GetSchemaChildren(elementSchemaRoot)[0];	// Нас не интересует id anchors сам по себе как параметр, из анкоров нас интересуют только ссылающиеся на запись и это значение извлекаемое при этом

                        // The anchor table's Lanlara:Identity attribute names the key inside it,
                        // using backslash-separated steps. For example, with root "Db", element
                        // "Orders", anchor table "Anchors" and key "Rec\Id", the path becomes
                        // "/Db/Orders/Anchors/Rec/Id".
                        string key = GetSchemaAttributeInternal(anchorTableSchema, "Lanlara:Identity", null);
                        if (key != null)
                        {
                            // Выбираем значения key (уникальность всех ссылок будет проверяться)
                            string tableKeyPath = '/' + documentSchemaRoot.Name + '/' + elementSchemaRoot.Name + '/' + anchorTableSchema.Name + '/' + key.Replace('\\', '/');
                            // The key path is added only once, so the same path is never scanned
                            // twice when the schema walk already marked it unique.
                            if (!uniqueParamsPaths.Contains(tableKeyPath))
                                uniqueParamsPaths.Add(tableKeyPath);
                        }

                        // For each unique path, all selected values are gathered into testMap,
                        // which is kept sorted with an ordinal comparison.
                        foreach (string path in uniqueParamsPaths)
                        {
                            XPathNodeIterator it = nav.Select(path);
                            List<string> testMap = new List<string>();
                            while (it.MoveNext())
                            {
                                if (it.Current != null)
                                {
                                    string val = it.Current.Value;
                                    // Вставка с сортировкой методом "вставок"
                                    int idx;
                                    // The scan stops at the first stored value that sorts after
                                    // val, because an equal value can only lie before that point.
                                    // Example: with testMap ["a","c"], the value "b" stops at
                                    // index 1 and gives ["a","b","c"]. The value "c" matches at
                                    // index 1 and reports a uniqueness violation.
                                    for (idx = 0; idx < testMap.Count; ++idx)
                                    {
                                        string tval = testMap[idx];
                                        if (tval.Equals(val))
                                            MessagesGUI.ThrowMessage("Import_InvalidData", new string[1] {
                                                                                                             String.Format(Messages.Get("Import_UniquinessViolation"), path)
                                                                                                         });

                                        if (String.CompareOrdinal(tval, val) > 0)
                                            break;
                                    }
                                    // After the scan, idx is the sorted position of val, or the
                                    // end of the list when no larger value exists.
                                    testMap.Insert(idx, val);
                                }
                            }
                        }

                        // Schema elements are visited in dictionary key order. Each one's values
                        // are read through the XPath saved for it.
                        foreach (XmlSchemaElement simpleElSchema in simpleTypesPaths.Keys)
                        {
                            string sCheckValidity = GetSchemaAttributeInternal(simpleElSchema, "Lanlara:CheckValidity", null);
                            bool checkValidity = true;

                            // Lanlara:CheckValidity holds "|"-separated parts, and only the first
                            // one is read. A first part of "false", in any letter case, turns the
                            // check off; an empty or missing attribute leaves it on.
                            if (!string.IsNullOrEmpty(sCheckValidity))
                            {
                                // Example: "False|anything" turns the check off, while "true|x" or
                                // "0" leaves it on.
                                string[] tmp = sCheckValidity.Split('|');
                                if (tmp[0].Equals("false", StringComparison.OrdinalIgnoreCase))
                                    checkValidity = false;
                            }

                            if (checkValidity)
                            {
                                string valuePath = simpleTypesPaths[simpleElSchema];
                                // With Lanlara:SaveAsIndex set, the stored value is a position in
                                // the enumeration facet list rather than the value itself.
                                bool saveAsIndexiser = GetSchemaAttributeInternal(simpleElSchema, "Lanlara:SaveAsIndex", false);

                                XPathNodeIterator it = nav.Select(valuePath);
                                List<string> restrictedEnumeration = null;

                                XmlSchemaSimpleType simpleTypeSchema = CheckSchemaSimpleType(simpleElSchema);

                                if (saveAsIndexiser)
                                {
                                    XmlSchemaSimpleTypeRestriction restrictionSchema = simpleTypeSchema.Content as XmlSchemaSimpleTypeRestriction;
                                    // Collects the display values of the enumeration facets in
                                    // schema order. A stored index picks from this list, so facet
                                    // order sets the meaning of each index.
                                    restrictedEnumeration = new List<string>();
                                    if (restrictionSchema != null)
                                    {
                                        foreach (XmlSchemaObject obj in restrictionSchema.Facets)
                                        {
                                            XmlSchemaFacet fa = (XmlSchemaFacet)obj;
                                            //Получаем строку перечисления для индексации данных
                                            XmlSchemaEnumerationFacet en = fa as XmlSchemaEnumerationFacet;
                                            if (en != null)
                                                restrictedEnumeration.Add(GetEnumerationValueInternal(en));
                                        }
                                    }
                                }

                                while (it.MoveNext())
                                {
                                    // A missing current node is treated as an empty value, and
                                    // empty values skip every check below.
                                    string val = it.Current != null ? it.Current.Value : "";
                                    string error = null;

                                    int idx = 0;
                                    // Example: with three enumeration facets, "0" to "2" pass, "3"
                                    // is reported as out of range 0..2, and "1a" is reported as a
                                    // non-integer. A digit string too large for Int32 makes
                                    // Convert.ToInt32 throw OverflowException.
                                    if (saveAsIndexiser && val.Length > 0)
                                    {
                                        if (!CollectionTest<char>.ForAll(val, c => char.IsDigit(c)))
                                            MessagesGUI.ThrowMessage("Import_InvalidData", new string[1] {
                                                                                                             String.Format(Messages.Get("Import_IntegerExpected"), valuePath)
                                                                                                         });
                                        idx = Convert.ToInt32(val);

                                        if (idx < 0 || idx >= restrictedEnumeration.Count)
                                            MessagesGUI.ThrowMessage("Import_InvalidData", new string[1] {
                                                                                                             String.Format(Messages.Get("Import_OutOfRange"), valuePath, 0, restrictedEnumeration.Count - 1)
                                                                                                         });
                                    }

                                    if (val.Length > 0)
                                    {
                                        // Enumeration values are mapped to their display values
                                        // before validation. The mapped value also appears in any
                                        // error message.
                                        if (IsEnum(simpleElSchema))
                                            val = GetNewValueForEnum(val, simpleElSchema);

                                        // For SaveAsIndex elements the enumeration entry at the
                                        // parsed index is validated instead of the raw digits.
                                        // Otherwise the possibly mapped value is used. The
                                        // underlying node is passed when the navigator exposes one
                                        // as XmlNodeCM.
                                        if (IsBadValueOfSimpleType(it.Current != null ? it.Current.UnderlyingObject as XmlNodeCM : null, simpleElSchema, saveAsIndexiser ? restrictedEnumeration[idx] : val, ref error))
                                            MessagesGUI.ThrowMessage("Import_InvalidData", new string[1] {
                                                                                                             string.Format(Messages.Get("Import_InvalidValue"), valuePath, val, error)
                                                                                                         });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the schema depth-first and adds each element to currentPath on entry and removes
        /// it on exit, so on return the list is exactly as it was given. Simple or named-type
        /// elements are recorded with their XPath. Elements marked Lanlara:Unique are added as
        /// unique paths, and their children are not visited.
        /// </summary>
        private static void Import_GetValidatingParamsPaths(XmlSchemaElement currentSchema, List<string> currentPath,
                                                              List<string> uniqueParamsPaths, Dictionary<XmlSchemaElement, string> simpleTypesPaths)
        {
            // Pushed on entry and popped at the end, so recursive calls share one list without
            // copying it.
            currentPath.Add(currentSchema.Name);

            string xpath = null;

            // Elements with a named type (a non-empty SchemaTypeName) are recorded too, even when
            // CheckSchemaSimpleType finds no inline simple type.
            if (CheckSchemaSimpleType(currentSchema) != null || !currentSchema.SchemaTypeName.IsEmpty)
            {
                xpath = CreateFullXPathPath(currentPath);
                // The first path recorded for a schema element is kept, and later visits of the
                // same element object do not replace it.
                if (!simpleTypesPaths.ContainsKey(currentSchema))
                    simpleTypesPaths.Add(currentSchema, xpath);
            }

            if (GetSchemaAttribute(currentSchema, "Lanlara:Unique", false))
            {
                // The XPath is built at most once per element, and only when one of the two
                // collections needs it.
                if (xpath == null)
                    xpath = CreateFullXPathPath(currentPath);
                uniqueParamsPaths.Add(xpath);
            }
            else
            {
                XmlSchemaComplexType complexTypeSchema = CheckSchemaComplexType(currentSchema);
                // Complex elements that carry Lanlara:AnchorRef are references to anchors, so the
                // walk does not descend into their children.
                if (complexTypeSchema != null && GetSchemaAttribute(currentSchema, "Lanlara:AnchorRef", null) == null /*не анкер*/)
                {
                    XmlSchemaObjectCollection seqItems = GetSchemaChildren(currentSchema);
                    if (seqItems != null)
                    {
                        foreach (XmlSchemaObject obj in seqItems)
                        {
                            XmlSchemaElement currentElement = (XmlSchemaElement)obj;

                            // Children for which CheckRecurseElementType returns true are not
                            // walked into.
                            if (!CheckRecurseElementType(currentElement))
                                Import_GetValidatingParamsPaths(currentElement, currentPath, uniqueParamsPaths, simpleTypesPaths);
                        }
                    }
                }
            }

            // Restores currentPath to its state on entry, which the caller's sibling iterations
            // rely on.
            currentPath.RemoveAt(currentPath.Count - 1);
        }

        /// <summary>
        /// Joins the steps into an absolute XPath. Example: ["Db","Orders","Id"] gives
        /// "/Db/Orders/Id", and an empty list gives an empty string.
        /// </summary>
        private static string CreateFullXPathPath(List<string> path)
        {
            System.Text.StringBuilder tmp = new System.Text.StringBuilder();
            foreach (string str in path)
            {
                tmp.Append('/');
                tmp.Append(str);
            }
            return tmp.ToString();
        }

        /// <summary>
        /// Accepts an archive entry name only if it is non-empty, not rooted, and has no segment
        /// equal to "..", splitting on both slash kinds. Example: "a/../b" is rejected, while
        /// "..x/b" is accepted because its segment is "..x" and not "..".
        /// </summary>
        private static bool IsEntryNameWithinTarget(string entryName)
        {
            if (string.IsNullOrEmpty(entryName) || Path.IsPathRooted(entryName))
                return false;
            foreach (string part in entryName.Split('/', '\\'))
            {
                if (part == "..")
                    return false;
            }
            return true;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Extracts a .zip archive and returns in outPathname the folder named by the archive
        /// comment inside the target folder. Any other path, including one without an extension, is
        /// returned unchanged.
        /// </summary>
        public void UncompressImportData(string archivePathname, out string outPathname)
        {
            // The extension is compared ignoring case. A null extension makes the comparison null,
            // which is not equal to true, so the else branch is taken.
            if (Path.GetExtension(archivePathname)?.Equals(".zip", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Extraction goes to the "Import" temp folder when Util supplies one, and
                // otherwise next to the archive.
                string targetDir = Util.GetTempFolder("Import", false);
                if (targetDir == null)
                {
                    targetDir = Util.GetFolder(archivePathname);
                }
                else if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                else
                {
                    // Only files directly in an existing temp folder are deleted; its subfolders
                    // are kept.
                    string[] files = Directory.GetFiles(targetDir);
                    foreach (var file in files)
                        System.IO.File.Delete(file);
                }

                // Извлечение zip'а будет происходить в папку, имя которой храниться в поле comment
                // архива - это чтобы сделать возможным извлечение архива всех вариантов имён (в том
                // числе и без цифр в конце) и при этом всё равно восстановить всю структуру

                using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(archivePathname))
                {
                    string comment = zip.ZipFileComment;
                    // The comment is appended to targetDir with no separator added, so the result
                    // is only a folder path when targetDir already ends in a separator.
                    outPathname = targetDir + comment;
                    for (int i = 0; i < zip.Count; ++i)
                    {
                        ICSharpCode.SharpZipLib.Zip.ZipEntry entry = zip[i];
                        // Directories, entries that cannot be decompressed and entries whose names
                        // fail IsEntryNameWithinTarget are skipped without notice.
                        if (entry.IsFile && entry.CanDecompress && IsEntryNameWithinTarget(entry.Name))
                        {
                            using (var reader = new BinaryReader(zip.GetInputStream(entry)))
                            {
                                var pathname = string.Format("{0}{1}", targetDir, entry.Name);
                                // Intermediate folders are created only for entry names containing
                                // a separator; flat names are written straight into targetDir.
                                if (entry.Name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                                    Directory.CreateDirectory(Path.GetDirectoryName(pathname));

                                using (var writer = new BinaryWriter(System.IO.File.Open(pathname, FileMode.Create, FileAccess.Write)))
                                {
                                    // Reads the whole entry into memory at once, sized from the
                                    // entry's declared uncompressed length.
                                    writer.Write(reader.ReadBytes((int)entry.Size));
                                }
                            }
                        }
                    }
                }
            }
            else outPathname = archivePathname;
        }

        /// <summary>
        /// Imports the given files into dbConnection and returns false on the first failure, with
        /// errorMessage set. Description files map stored names to real names. Zip packages are
        /// expanded or passed whole. When importSchema is true, schema checksums are checked before
        /// anything from the same input path is saved. Any exception is logged, and its message is
        /// returned as errorMessage.
        /// </summary>
        public static bool ImportSchemaAndOtherToDB(string[] paths, bool importSchema, ProgressIndication progressI, out string errorMessage, Lanlara.DB.DatabaseWrapper dbConnection)
        {
          bool res = true;
          errorMessage = "";
          try
          {
            Dictionary<string, string> names = new Dictionary<string, string>();
            //Перерабатываем файл с описаниями имен
            for (int i = 0; i < paths.Length; i++)
            {
              // First pass: only description files are read. Each line "path=realName" maps the
              // file-name part of the left side to the real name. Example: "dir/data.bin=Report"
              // gives names["data.bin"] = "Report".
              if (Path.GetExtension(paths[i])?.Equals(DescriptionFileExtension, StringComparison.OrdinalIgnoreCase) == true)
              {
                using (TextReader reader = new StreamReader(paths[i]))
                {
                  string line;
                  do
                  {
                    line = reader.ReadLine();
                    if (line != null)
                    {
                      // Empty parts are removed, so a line without both a name and a value is
                      // ignored. In "a=b=c" only "b" becomes the real name. For a repeated file
                      // name the first mapping wins.
                      var tmps = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                      if ((tmps.Length > 1) && !names.ContainsKey(Path.GetFileName(tmps[0]))) 
                        names.Add(Path.GetFileName(tmps[0]), tmps[1]);
                    }
                  } while (line != null);
                }
              }
            }
            Dictionary<string, string> files = new Dictionary<string, string>();
            // Second pass: one input path at a time. The loop stops as soon as res becomes false,
            // so later paths are not imported.
            for (int i = 0; i < paths.Length && res != false; i++)
            {
              // files maps each path to import to its real name, or to null when the file keeps
              // its own name. It is rebuilt for every input path.
              files.Clear();

              string extension = Path.GetExtension(paths[i]);
              string file = Path.GetFileName(paths[i]);
             
              // A zip counts as a package only if it is not a ".dll.zip" and has no description
              // entry. Named zips fall to the next branch and are stored as single files.
              if (extension?.Equals(".zip", StringComparison.OrdinalIgnoreCase) == true && !paths[i].EndsWith(".dll.zip", StringComparison.OrdinalIgnoreCase) && !names.ContainsKey(file))
              {
                //Пакет
                string localFileName, localFolderName;
                Lanlara.DB.DatabaseUtil.SplitFileName(paths[i], out localFileName, out localFolderName);
                if (localFolderName != null)
                {
                  //один файл Name$01
                  files.Add(localFileName, paths[i]);
                }
                else
                {
                  //Декомпресим источник
                  string targetDir = Util.GetTempFolder("Import", false) ?? Util.GetFolder(paths[i]);
                  // The archive is extracted only if all its entries are flat files. Any folder
                  // entry, or any name with a separator, makes the archive itself be imported
                  // whole.
                  using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(paths[i]))
                  {
                    bool needRestoreFolderStructure = false;

                    for (int j = 0; j < zip.Count; ++j)
                    {
                      ICSharpCode.SharpZipLib.Zip.ZipEntry entry = zip[j];
                      if (entry.IsDirectory || (entry.IsFile && (entry.Name.Contains("\\") || entry.Name.Contains("/"))))
                      {
                        needRestoreFolderStructure = true;
                        break;
                      }
                    }

                    if (needRestoreFolderStructure)
                    {
                      Lanlara.DB.DatabaseUtil.SplitFileName(paths[i], out localFileName, out localFolderName);
                      files.Add(paths[i], null);
                    }
                    else
                    {
                      for (int j = 0; j < zip.Count; ++j)
                      {
                        ICSharpCode.SharpZipLib.Zip.ZipEntry entry = zip[j];
                        if (entry.IsFile && entry.CanDecompress && IsEntryNameWithinTarget(entry.Name))
                        {
                          using (var reader = new BinaryReader(zip.GetInputStream(entry)))
                          {
                            var pathname = string.Format("{0}{1}", targetDir, entry.Name);
                            using (var writer = new BinaryWriter(System.IO.File.Open(pathname, FileMode.Create, FileAccess.Write)))
                            {
                              writer.Write(reader.ReadBytes((int)entry.Size));
                            }
                            // Each extracted file is added with a null real name, so the helper
                            // stores it under its extracted file name.
                            files.Add(pathname, null);
                          }
                        }
                      }
                    }
                  }
                }
              }
              else if ((file != null) && names.ContainsKey(file))
              {
                files.Add(paths[i], names[file]);
              }
              else if (extension == null || !extension.Equals(DescriptionFileExtension, StringComparison.OrdinalIgnoreCase))
              {
                string localFileName, localFolderName;
                Lanlara.DB.DatabaseUtil.SplitFileName(paths[i], out localFileName, out localFolderName);
                if (localFolderName != null)
                {
                  //один файл Name$01
                  files.Add(localFileName, paths[i]);
                }
                else
                {
                  files.Add(paths[i], null);
                }
              }

              // Every schema file of this input path is loaded and its checksum checked before any
              // of its files is saved. A bad checksum stops the whole import with the
              // "FailToOpenSchemaCRC" message.
              if ((res != false) && importSchema)
              {
                //Сначала схемы обрабатывает КЦ расчета
                foreach (string fileName in files.Keys)
                {
                  if (IsSchema(fileName))
                  {
                    string fileBody;

                    using (TextReader reader = new StreamReader(fileName))
                    {
                      fileBody = reader.ReadToEnd();
                    }

                    var x = new XmlDocument();
                    x.LoadXml(fileBody);

                    if (!ValidateChecksum(x))
                    {
                      errorMessage = Messages.Get("FailToOpenSchemaCRC");
                      Lanlara.LogRoute.Log.Write(errorMessage);
                      res = false;
                      break;
                    }
                  }
                }
              }

              if (res)
              {
                //Обрабатываем остальные внесения
                foreach (string fileName in files.Keys)
                {
                  // Schema files are saved only when importSchema is true; other files are always
                  // saved. The helper's errorMessage is taken as the result of the last call.
                  if (!IsSchema(fileName) || importSchema)
                  {
                    if (!ImportSchemaAndOtherToDBHelper(fileName, files[fileName], progressI, out errorMessage, dbConnection))
                    {
                      res = false;
                      break;
                    }
                  }
                } // foreach
              }
            } // for
            // The progress indicator is told the job stopped on the normal path and again after
            // the try block.
            if (progressI != null)
              progressI.Progress_JobStopped();
          }
          catch (Exception ex)
          {
            res = false;
            Lanlara.LogRoute.Log.Write(ex);
            errorMessage = ex.Message;
          }

          if (progressI != null)
            progressI.Progress_JobStopped();

          return res;
        }

      /// <summary>
      /// Stores one file in dbConnection. Schema files go through SaveSchemaToDB and, when the
      /// database does not store XML, also update the tables. Other files are written on a worker
      /// thread while this thread steps the progress indicator. Returns false on failure.
      /// errorMessage is set only when saving a schema fails; a failed data file leaves it empty.
      /// </summary>
      private static bool ImportSchemaAndOtherToDBHelper(string path, string realName, ProgressIndication progressI, out string errorMessage, Lanlara.DB.DatabaseWrapper dbConnection)
      {
        string fileNameOnly = Path.GetFileName(path);

        bool wasError = false;
        errorMessage = "";

        if (progressI != null)
          // Отображаем информационную полосу
          progressI.Progress_TaskStarted(String.Format(Messages.Get("FileAddingToDatabase"), fileNameOnly), 0, false);

        if (IsSchema(path))
        {
          if (!SaveSchemaToDB(path, dbConnection))
          {
            errorMessage = Messages.Get("FailToOpenSchema");
            return false;
          }

          // Table layout is brought in line with the new schema only for databases that do not
          // keep records as XML.
          if (!dbConnection.IsStoreAsXml)
          {
            var schema = LoadSchema(path);
            DatabaseUpdater.UpdateTables(schema, dbConnection, DatabaseUpdater.ConvertDatabaseOption.FromXmlToNonXml, false, progressI);
          }
        }
        else
        {
          Thread thread = null;
          try
          {
            // The worker captures path, realName and wasError. Its exceptions are caught and
            // logged here, because an unhandled exception on a thread other than the caller's
            // would end the process instead of reaching the caller.
            ThreadStart job = new ThreadStart(delegate
            {
              try
              {
                // With a real name from a description file, the file is saved by path under that
                // name. Otherwise its bytes are read and saved under its own file name.
                if (!string.IsNullOrEmpty(realName))
                {
                  dbConnection.SaveFile(path, realName, true);
                }
                else
                {
                  byte[] fileBody;
                  using (var reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
                  {
                    fileBody = reader.ReadBytes((int)reader.BaseStream.Length);
                  }
                  dbConnection.SaveFile(fileNameOnly, fileBody,true);
                }
              }
              catch (Exception ex)
              {
                wasError = true;
                Lanlara.LogRoute.Log.Write(ex);
              }
            });
            // Polls every 50 ms, calling Progress_Step while the worker is alive, so the progress
            // indicator advances during a long save.
            thread = new Thread(job);
            // Запускаем закачку в доп. потоке
            thread.Start();
            // Ждем и выводим прогресс выполнения на форму GUI-потока
            while (thread.IsAlive)
            {
              // Вывод информации в форму
              if (progressI != null)
                progressI.Progress_Step();
              // Пока поток выполняется
              Thread.Sleep(50);
            }
          }
          finally
          {
            // Join also runs when the polling loop exits through an exception, so the worker has
            // always finished before the method leaves.
            if (thread != null)
              thread.Join();
          }
        }

        // Отображаем информационную полосу
        if (progressI != null)
          progressI.Progress_Step();

        // wasError is read only after the worker has ended, so its final value is seen.
        return !wasError;
      }

      /// <summary>
      /// Adds to refs the dictionary records linking anchors referenced from node to their ids. For
      /// each referenced anchor, it adds both the record found for the anchor and the record
      /// GetDictionaryRecordForNode finds for that record.
      /// </summary>
      private void CreateReferencesList(XmlNodeCM node, UniqueList<XmlNodeCM> refs)
        {
            UniqueList<CAnchor> anchors = new UniqueList<CAnchor>();
            // Поиск анкеров, на которые есть ссылки
            GetAnchorsReferencedFrom(node, anchors);

            foreach (CAnchor anchor in anchors)
            {
                XmlNodeCM dictRec = GetDictionaryRecord(anchor);
                if (dictRec != null)
                    // Добавляем найденную запись про связь id записи с anchor в список
                    refs.Add(dictRec);

                XmlNodeCM dictRecKey = GetDictionaryRecordForNode(dictRec);
                if (dictRecKey != null)
                    refs.Add(dictRecKey);
            }
        }

        /// <summary>
        /// Writes every file under path into zipStream, first the files of each folder and then its
        /// subfolders recursively. Returns CancelledByUser as soon as Progress.Progress_Step(jobId)
        /// returns false, and that result passes up through every level of recursion.
        /// </summary>
        private ImportExportResult CompressFolder(string path, ZipOutputStream zipStream, int folderOffset, Guid jobId)
        {
            string[] files = Directory.GetFiles(path);
            foreach (string filename in files)
            {
                FileInfo fi = new FileInfo(filename);

                // folderOffset is the length of the root prefix to strip. Example: with root
                // "C:\Data\" (8 characters), "C:\Data\sub\a.xml" becomes "sub\a.xml". CleanName
                // then turns that into "sub/a.xml".
                string entryName = filename.Substring(folderOffset); // Makes the name in zip based on the folder
                entryName = ZipEntry.CleanName(entryName);            // Removes drive from name and fixes slash direction
                ZipEntry newEntry = new ZipEntry(entryName);
                newEntry.DateTime = fi.LastWriteTime;				  // Note the zip format stores 2 second granularity
                // The uncompressed size is set before PutNextEntry so that it is recorded in the
                // entry header.
                newEntry.Size = fi.Length;

                zipStream.PutNextEntry(newEntry);

                // Zip the file in buffered chunks
                byte[] buffer = new byte[4096];
                using (FileStream streamReader = File.OpenRead(filename))
                {
                  ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(streamReader, zipStream, buffer);
                }

                zipStream.CloseEntry();

                // The check runs after each file's entry is closed, so a cancellation leaves the
                // stream at an entry boundary.
                if (!Progress.Progress_Step(jobId))
                    return ImportExportResult.CancelledByUser;
            }

            string[] folders = Directory.GetDirectories(path);
            foreach (string folder in folders)
            {
                ImportExportResult ire = CompressFolder(folder, zipStream, folderOffset, jobId);
                if (ire != ImportExportResult.OK)
                    return ire;
            }

            return ImportExportResult.OK;
        }


        /// <summary>
        /// Deletes only the files directly in path; subfolders and their contents remain. A null,
        /// empty or missing path does nothing.
        /// </summary>
        public void ClearTempFolder(string path)
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                string[] files = Directory.GetFiles(path);
                foreach (var file in files)
                    System.IO.File.Delete(file);
            }
        }

        /// <summary>
        /// "Разворачивает" inner text, приводя значения (например, enumeration) в читаемый вид
        /// </summary>
        private StringBuilder GetExpandedInnerText(XmlNodeCM node, XmlSchemaElement nodeSchema, bool isImported)
        {
            // Pieces are appended with no separator. Children with text "a" and "b" give "ab".
            StringBuilder str = new StringBuilder();

            if (node.HasChildNodes)
            {
                XmlNodeCM rightDoc = node.OwnerDocument.DocumentElement;

                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    // The child's schema is found by name among the direct children of nodeSchema,
                    // so nodeSchema must describe node itself.
                    XmlSchemaElement childNodeSchema = GetImmediateSchemaChildByNameInternal(nodeSchema, childNode.Name);

                    CAnchor anchor = GetRecordAnchorRef(childNode, true);
                    XmlSchemaSimpleType simpleTypeSchema = CheckSchemaSimpleType(childNodeSchema);

                    // A child that refers to an anchor is replaced by the referenced record. The
                    // code starts at the node given by Lanlara:AnchorRef and walks its following
                    // siblings until one has an equal anchor, then expands that record with its
                    // own schema. If no sibling matches, nothing is appended.
                    if (!anchor.IsEmpty())
                    {
                        XmlNodeCM anchorConnector = GetNodeByPath(rightDoc, GetSchemaAttribute(childNodeSchema, "Lanlara:AnchorRef", null));
                        XmlSchemaElement anchorHolder = GetSchemaChild(SchemaRoot, GetSchemaAttribute(childNodeSchema, "Lanlara:AnchorRef", null));
                        for (; anchorConnector != null; anchorConnector = anchorConnector.NextSibling)
                        {
                            CAnchor connectedAnchor = GetRecordAnchor(anchorConnector, true);
                            if (anchor == connectedAnchor)
                            {
                                str.Append(GetExpandedInnerText(anchorConnector, anchorHolder, isImported));
                                break;
                            }
                        }
                    }
                    else if (simpleTypeSchema != null)
                    {
                        // isImported selects readable output: enumeration values become display
                        // values, and a configured Lanlara:Converter turns raw text into its
                        // representation. Without isImported the raw text is used.
                        if (isImported)
                        {
                            if (IsEnumInternal(childNodeSchema))
                                str.Append(GetNewValueForEnum(childNode.InnerText, childNodeSchema));
                            else
                            {
                                string withConverter = GetSchemaAttribute(childNodeSchema, "Lanlara:Converter", null);
                                if (withConverter != null)
                                {
                                    string converterParamString = GetSchemaAttribute(childNodeSchema, "Lanlara:ConverterParams", null);

                                    UI.CustomValueConverterFactory factory = new UI.CustomValueConverterFactory(withConverter, converterParamString, null, database);

                                    // When the factory returns no converter, the raw text is used.
                                    UI.CustomValueConverter converter = factory.CreateConverter(childNode);
                                    if (converter != null)
                                    {
                                        factory.InitConverter(converter, childNode, childNodeSchema);
                                        str.Append(converter.ConvertValueToRepresentation(childNode.InnerText));
                                    }
                                    else
                                        str.Append(childNode.InnerText);
                                }
                                else
                                    str.Append(childNode.InnerText);
                            }
                        }
                        else
                            str.Append(childNode.InnerText);

                    }

                    // This runs after the branches above. A non-simple child with content is
                    // expanded recursively with its own schema, even if it also carried an anchor
                    // reference.
                    if (simpleTypeSchema == null && childNode.HasChildNodes)
                        str.Append(GetExpandedInnerText(childNode, childNodeSchema, isImported));
                }
            }
            else
                str.Append(node.InnerText);

            return str;
        }

        /// <summary>
        /// Maps a stored enumeration value to its display value. With Lanlara:ChoiceDropDown the
        /// value is a ";"-separated list, and each item is mapped on its own. For example, with
        /// display values X for "a" and Y for "b", "a;b" gives "X;Y;", with a trailing ";". A value
        /// that matches no facet is returned unchanged.
        /// </summary>
        private string GetNewValueForEnum(string val, XmlSchemaElement schemaElement)
        {
            // Without a restriction on the simple type, the value is returned unchanged.
            string value = val;
            XmlSchemaSimpleType simpleTypeSchema = CheckSchemaSimpleType(schemaElement);

            XmlSchemaSimpleTypeRestriction restrictionSchema = simpleTypeSchema.Content as XmlSchemaSimpleTypeRestriction;
            if (restrictionSchema != null)
            {
                List<string> parsedCVal = null;
                // In list mode the value is split on ";" and empty items are dropped, so "a;;b" is
                // handled as ["a","b"].
                if (GetSchemaAttribute(schemaElement, "Lanlara:ChoiceDropDown", false))
                    parsedCVal = new List<string>(value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));

                foreach (XmlSchemaObject obj in restrictionSchema.Facets)
                {
                    XmlSchemaFacet fa = (XmlSchemaFacet)obj;

                    XmlSchemaEnumerationFacet facet = fa as XmlSchemaEnumerationFacet;
                    // In list mode each facet replaces only the first occurrence of its value in
                    // the list, since IndexOf finds the first match.
                    if (facet != null && parsedCVal != null && parsedCVal.Contains(facet.Value))
                    {
                        int idx = parsedCVal.IndexOf(facet.Value);
                        parsedCVal[idx] = GetEnumerationValueInternal(facet);
                    }
                    else if (facet != null && value == facet.Value)
                    {
                        value = GetEnumerationValueInternal(facet);
                        break;
                    }
                }

                if ((parsedCVal != null) && GetSchemaAttributeInternal(schemaElement, "Lanlara:ChoiceDropDown", false))
                {
                    value = "";
                    foreach (string parsedVal in parsedCVal)
                        value += parsedVal + ";";
                }
            }

            return value;
        }

        /// <summary>
        /// Walks the schema below schemaElement depth-first. For each complex element with
        /// Lanlara:AnchorRef it adds the second-to-last path step to result, once. Example:
        /// "Db/Anchors/Rec" adds "Anchors". For each simple element with Lanlara:Link it resolves
        /// the linked element's parent and adds it to links with an empty set. When links is null,
        /// links are ignored.
        /// </summary>
        private static void CreateReferencesList(XmlSchemaElement schemaElement, List<string> result, Dictionary<XmlSchemaElement, HashSet<XmlNodeCM>> links)
        {
            XmlSchemaComplexType complexTypeSchema = CheckSchemaComplexType(schemaElement);

            if (complexTypeSchema != null)
            {
                string anchorRef = GetSchemaAttribute(schemaElement, "Lanlara:AnchorRef", null);

                if (anchorRef != null)
                {
                    string[] arr = anchorRef.Split(new char[] { '\\', '/' });
                    if (arr.Length >= 2)
                    {
                        string str = arr[arr.Length - 2];
                        if (!result.Contains(str))
                            result.Add(str);
                    }
                }

                if (complexTypeSchema.Particle != null)
                {
                    // The content particle must be an XmlSchemaSequence whose items are all
                    // elements, or the casts throw InvalidCastException.
                    foreach (XmlSchemaObject obj in ((XmlSchemaSequence)complexTypeSchema.Particle).Items)
                    {
                        XmlSchemaElement childSchema = (XmlSchemaElement)obj;

                        if (!CheckRecurseElementType(childSchema))
                            CreateReferencesList(childSchema, result, links);
                    }
                }
            }
            else if (CheckSchemaSimpleType(schemaElement) != null)
            {
                if (links != null)
                {
                    string link = GetSchemaAttribute(schemaElement, "Lanlara:Link", null);
                    if (!string.IsNullOrEmpty(link))
                    {
                        // The link is resolved relative to this element, and the parent of the
                        // target becomes the key, so links are gathered per record element rather
                        // than per field.
                        XmlSchemaElement elTo = GetSchemaChild(schemaElement, link);
                        elTo = GetSchemaParent(elTo);
                        if (elTo != null)
                        {
                            if (!links.ContainsKey(elTo))
                                links.Add(elTo, new HashSet<XmlNodeCM>());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does the same walk as the static CreateReferencesList but reads attributes through the
        /// instance's Internal getters and records links in a ConcurrentDictionary. TryAdd makes a
        /// key already present leave the existing set in place.
        /// </summary>
        private void CreateReferencesListInternal(XmlSchemaElement schemaElement, List<string> result, ConcurrentDictionary<XmlSchemaElement, HashSet<XmlNodeCM>> links)
        {
            XmlSchemaComplexType complexTypeSchema = CheckSchemaComplexType(schemaElement);

            if (complexTypeSchema != null)
            {
                string anchorRef = GetSchemaAttributeInternal(schemaElement, "Lanlara:AnchorRef", null);

                if (anchorRef != null)
                {
                    string[] arr = anchorRef.Split(new char[] { '\\', '/' });
                    if (arr.Length >= 2)
                    {
                        string str = arr[arr.Length - 2];
                        if (!result.Contains(str))
                            result.Add(str);
                    }
                }

                if (complexTypeSchema.Particle != null)
                {
                    foreach (XmlSchemaObject obj in ((XmlSchemaSequence)complexTypeSchema.Particle).Items)
                    {
                        XmlSchemaElement childSchema = (XmlSchemaElement)obj;

                        if (!CheckRecurseElementTypeInternal(childSchema))
                            CreateReferencesListInternal(childSchema, result, links);
                    }
                }
            }
            else if (CheckSchemaSimpleType(schemaElement) != null)
            {
                if (links != null)
                {
                    string link = GetSchemaAttributeInternal(schemaElement, "Lanlara:Link", null);
                    if (!string.IsNullOrEmpty(link))
                    {
                        XmlSchemaElement elTo = GetSchemaChild(schemaElement, link);
                        elTo = GetSchemaParent(elTo);
                        if (elTo != null)
                        {
                            if (!links.ContainsKey(elTo))
                                links.TryAdd(elTo, new HashSet<XmlNodeCM>());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole file and passes true for both needPrepare and the third argument of
        /// LoadSchemaHelper.
        /// </summary>
        public static XmlSchema LoadSchema(string path)
        {
          using (TextReader reader = new StreamReader(path))
          {
            return LoadSchemaHelper(reader.ReadToEnd(), true, true);
          }
        }
        /// <summary>
        /// Differs from LoadSchema(string) only in passing false as the third argument of
        /// LoadSchemaHelper.
        /// </summary>
        public static XmlSchema LoadSchemaWithoutValidateCRC(string path)
        {
          using (TextReader reader = new StreamReader(path))
          {
            return LoadSchemaHelper(reader.ReadToEnd(), true, false);
          }
        }

        /// <summary>
        /// Reads the reader to its end; the reader is not disposed here, and the caller keeps
        /// ownership of it.
        /// </summary>
        public static XmlSchema LoadSchema(TextReader txtReader, bool needPrepare = true)
        {
            return LoadSchemaHelper(txtReader.ReadToEnd(), needPrepare, true);
        }

        /// <summary>Загружает схему из строки с её текстом</summary>
        public static XmlSchema LoadSchema(string schemaAsString, bool needPrepare)
        {
          // Passes true as the third argument of LoadSchemaHelper, as the other LoadSchema
          // overloads do.
          return LoadSchemaHelper(schemaAsString, needPrepare, true);
        }
        #endregion
    }
}
