/*
 * Reads the .ini entries of a zip archive into sections and uses them to work out which files a
 * given model does not need. ParseIniFile opens the archive and hands each .ini entry's text to
 * ParseIniFileString. That method fills Blocks keyed by entry name and records a processucm value
 * per file. ParseIniFile then resolves each recorded value to the first same-named section of that
 * file. GetFilesForDeleting reads only those resolved sections, so ParseIniFile must run first; a
 * second call on another archive adds to the same collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lanlara.LogRoute;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.Xml;

namespace Lanlara.BelveLix.Models
{
    public class IniFilesInfo
    {
        /// <summary>
        /// One [section]: its trimmed name plus its key=value lines, with keys lowercased, values
        /// kept as written, and a repeated key keeping its last value.
        /// </summary>
        public class IniFileBlockInfo
        {
            public string BlockName;
            public Dictionary<string, string> BlockLines = new Dictionary<string, string>();
        }

        public string FileName { get; set; }

        /// <summary>
        /// Keyed by zip entry name, including the path inside the archive. Each list holds the
        /// sections in file order, with duplicate section names kept.
        /// </summary>
        private readonly Dictionary<string, List<IniFileBlockInfo>> blocks = new Dictionary<string, List<IniFileBlockInfo>>();

        public Dictionary<string, List<IniFileBlockInfo>> Blocks
        {
            get { return blocks; }
        }

        /// <summary>
        /// Per ini file, the last non-empty processucm value found in any of its sections.
        /// </summary>
        private readonly Dictionary<string, string> needProcessBlockName = new Dictionary<string, string>();
        /// <summary>
        /// Per ini file, the section that value names; filled at the end of ParseIniFile and read
        /// by GetFilesForDeleting.
        /// </summary>
        private readonly Dictionary<string, IniFileBlockInfo> needProcessBlock = new Dictionary<string, IniFileBlockInfo>();

        private const string processUCMFlagName = "processucm";

        public bool ParseIniFile(string fileName)
        {
            bool result = false;
            try
            {
                string fileExt = Path.GetExtension(fileName);
                // Only names with a .zip extension, in any case, are read; any other name returns
                // false and changes nothing. For a null name GetExtension gives null, which fails
                // the compare.
                if (string.Compare(fileExt != null ? fileExt.ToLower() : null, ".zip", StringComparison.Ordinal) == 0 &&
                    !string.IsNullOrEmpty(fileName))
                {
                    using (var zipFile = new ZipFile(fileName))
                    {
                        for (int i = 0; i < zipFile.Count; i++)
                        {
                            var entry = zipFile[i];
                            // Directories, entries that cannot be decompressed, and names not
                            // ending in .ini (in any case) are skipped.
                            if (entry.IsFile && entry.CanDecompress && entry.Name.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
                            {
                                var iniFileString = new StringBuilder();
                                using (var binaryReader = new BinaryReader(zipFile.GetInputStream(entry)))
                                {
                                    using (var sw = new StringWriter(iniFileString))
                                    {
                                        // The whole entry is read as ASCII, using its recorded
                                        // uncompressed size as the byte count.
                                        sw.Write(Encoding.ASCII.GetString(binaryReader.ReadBytes((int)entry.Size)));
                                    }
                                }

                                IniFilesInfo.ParseIniFileString(entry.Name, iniFileString.ToString(), this);
                            }
                        }
                    }
                    FileName = fileName;
                    // Resolves each file's processucm value to a section: processucm=Models
                    // matches the first section named [models] in any case. A file without the
                    // flag, or whose named section is missing, gets no entry.
                    foreach (var iniFilePair in Blocks)
                    {
                        string blockName;
                        needProcessBlockName.TryGetValue(iniFilePair.Key, out blockName);
                        if (!string.IsNullOrEmpty(blockName))
                        {
                            foreach (var blockInfo in iniFilePair.Value)
                            {
                                if (blockInfo.BlockName.Equals(blockName, StringComparison.OrdinalIgnoreCase))
                                {
                                    needProcessBlock[iniFilePair.Key] = blockInfo;
                                    break;
                                }
                            }
                        }
                    }
                    // Returns true only when the archive was read without an exception. A failure
                    // part way is logged and returns false, keeping what was parsed so far.
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        private static readonly char[] _iniFileSplitter = new[] { '\n', '\r' };

        private static void ParseIniFileString(string iniFileName, string iniFileString, IniFilesInfo iniFilesInfo)
        {
            try
            {
                // CR and LF both split lines and empty pieces are dropped, so CRLF endings, LF
                // endings and blank lines are all handled.
                var iniLines = iniFileString.Split(_iniFileSplitter, StringSplitOptions.RemoveEmptyEntries);
                IniFileBlockInfo iniCurrentBlock = null;
                foreach (var iniLine in iniLines)
                {
                    // Only spaces are trimmed, not tabs. Lines before the first header are
                    // ignored.
                    var line = iniLine.Trim(' ');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // A header closes the previous section, which is added to the list only at
                        // this point; the last section is added after the loop.
                        if (iniCurrentBlock != null)
                        {
                            if (!iniFilesInfo.Blocks.ContainsKey(iniFileName))
                            {
                                iniFilesInfo.Blocks.Add(iniFileName, new List<IniFileBlockInfo>());
                            }
                            iniFilesInfo.Blocks[iniFileName].Add(iniCurrentBlock);
                        }
                        iniCurrentBlock = new IniFileBlockInfo { BlockName = line.Substring(1, line.Length - 2).Trim(' ') };
                    }
                    else if (iniCurrentBlock != null)
                    {
                        // Empty pieces are dropped from the split, so "a = b=c" gives key a and
                        // value b, and "=x" gives key x with an empty value. A line of only "="
                        // yields no pieces and is skipped.
                        var keyRow = line.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (keyRow.Length == 0)
                        {
                            continue;
                        }

                        var key = keyRow[0].Trim(' ').ToLower();
                        var value = keyRow.Length > 1 ? keyRow[1].Trim(' ') : string.Empty;
                        iniCurrentBlock.BlockLines[key] = value;

                        // The processucm line is also stored among the section's lines. A later
                        // non-empty one in the same file replaces the earlier value.
                        if (String.Compare(key, processUCMFlagName, StringComparison.Ordinal) == 0)
                        {
                            if (!string.IsNullOrEmpty(value))
                            {
                                iniFilesInfo.needProcessBlockName[iniFileName] = value;
                            }
                        }
                    }
                }
                if (iniCurrentBlock != null)
                {
                    if (!iniFilesInfo.Blocks.ContainsKey(iniFileName))
                    {
                        iniFilesInfo.Blocks.Add(iniFileName, new List<IniFileBlockInfo>());
                    }
                    iniFilesInfo.Blocks[iniFileName].Add(iniCurrentBlock);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Example: for entry cfg/models.ini whose chosen section has a100=a.bin, b200=b.bin and
        /// c300=a.bin, model A100 first gets cfg/b.bin and cfg/a.bin from b200 and c300. Its own
        /// value then removes cfg/a.bin, leaving cfg/b.bin, so a file the model names is kept even
        /// when other models list it.
        /// </summary>
        public List<string> GetFilesForDeleting(string model)
        {
            var listFilesForDeleting = new UniqueList<string>();
            try
            {
                // Keys were lowercased during parsing, so the model is lowercased to match. A null
                // model throws here; the exception is logged and an empty list is returned.
                var modelForProcess = model.ToLower();
                foreach (var needBlock in needProcessBlock)
                {
                    // GetDirectoryName can return backslashes, so they are turned back into '/'. A
                    // top-level ini gives an empty directory and bare file names.
                    var iniPath = (Path.GetDirectoryName(needBlock.Key) ?? string.Empty).Replace(Path.DirectorySeparatorChar, '/');
                    foreach (var blockLine in needBlock.Value.BlockLines)
                    {
                        if (blockLine.Key != modelForProcess)
                        {
                            listFilesForDeleting.Add(!string.IsNullOrEmpty(iniPath) ?
                                string.Format("{0}/{1}", iniPath, blockLine.Value) : blockLine.Value);
                        }
                    }
                    string fileToNotDelete;
                    if (needBlock.Value.BlockLines.TryGetValue(modelForProcess, out fileToNotDelete))
                    {
                        listFilesForDeleting.Remove(!string.IsNullOrEmpty(iniPath) ?
                            string.Format("{0}/{1}", iniPath, fileToNotDelete) : fileToNotDelete);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, the names gathered so far are still returned.
                Log.Write(ex);
            }
            return listFilesForDeleting;
        }
    }
}
