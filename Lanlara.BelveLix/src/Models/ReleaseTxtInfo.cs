/*
 * Reads the release.txt metadata out of a .zip or .aip package and stores each field as a string
 * property. The node-and-document overload handles database storage mode: it loads the package
 * bytes, writes them to a temporary file, calls the path overload and then deletes the temporary
 * file. The path overload opens the archive with SharpZipLib, finds the release entry, decodes it
 * as ASCII and passes the text to the static parser. The parser sends known keys to typed
 * properties and all other keys to additionalParameters, which IsShortInstallation reads. Both
 * overloads log exceptions instead of throwing them.
 */
using Lanlara.Xml;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.LogRoute;

namespace Lanlara.BelveLix.Models
{
    public class ReleaseTxtInfo
    {
        /// <summary>
        /// Lines are split on '\n' only, so a CRLF file leaves a trailing '\r' on each line; the
        /// Trim calls in ParseReleaseTxtHelper remove it.
        /// </summary>
        static readonly char[] _releaseTxtSplitter = new char[] { '\n' };
        public ReleaseTxtInfo()
        {
            // The dictionary is created here and its setter is private, so the parser's default
            // branch and IsShortInstallation never see it as null.
            additionalParameters = new Dictionary<string, string>();
        }

        public string fileName { get; set; }
        public string product { get; set; }
        public string version { get; set; }
        public string deviceModel { get; set; }
        public string minVersion { get; set; }
        public string maxPartSize { get; set; }
        public string minVersionOS { get; set; }
        public string minVersionEOS { get; set; }
        public string minVersionCTLS { get; set; }
        public string loadOrder { get; set; }
        public string minVersionSchema { get; set; }
        public string subProduct { get; set; }
        public string partitionNumber { get; set; }
        public string buildDate { get; set; }
        public string installType { get; set; }
        public string signType { get; set; }
        public string controllerBT { get; set; }
        public string excludingComponent { get; set; }
        public string excludingComponentVersion { get; set; }
        public string excludingComponentVersionName { get; set; }

        /// <summary>
        /// Keys keep the casing used in the file, and lookups are case-sensitive, so
        /// "excludingcomponentflag" and "ExcludingComponentFlag" are stored as different entries.
        /// </summary>
        public Dictionary<string, string> additionalParameters { get; private set; }

        /// <summary>
        /// Files with any other extension are ignored and fileName is left unchanged. A supplied
        /// tempFolder is joined to the file name with no separator, so it must end with one:
        /// "C:\tmp" plus "pkg.zip" gives "C:\tmppkg.zip".
        /// </summary>
        public void ParseReleaseTxt(XmlNodeCM node, DocumentProxy doc, string fn, string tempFolder = null)
        {
            try
            {
                var fileExtension = Path.GetExtension(fn);
                if (fileExtension != null) fileExtension = fileExtension.ToLower();
                if (fileExtension == ".zip" || fileExtension == ".aip")
                {
                    string tmpFolder = null;
                    if (String.IsNullOrEmpty(tempFolder))
                        tmpFolder = Util.GetTempFolder(null, false);

                    string fileFinal = null;
                    // The flag is read once here and reused in the cleanup check, so the write and
                    // the delete always use the same storage decision.
                    bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "StoreFilesOnDisk");
                    // In database storage mode without the StoreFilesOnDisk schema flag, the package
                    // lives in the database and must be written out before SharpZipLib can open
                    // it. Otherwise fn is used as a path directly.
                    if (Settings.Storage == Settings.StorageType.Database && !storeFilesOnDisk)
                    {
                        var schemaNode = XmlWithSchemaDocument.GetSchemaAttribute(doc.GetSchemaElement(node), "Lanlara:EditorParams", null);
                        string dbGrp = null;
                        string prefixDB = null;
                        if (schemaNode != null)
                            DatabaseUtil.SplitFileName(schemaNode, out prefixDB, out dbGrp);
                        string fileName = DatabaseUtil.MakeFileNameWithGroup(fn, dbGrp);

                        // When the database returns no content, fileFinal stays null. The path
                        // overload then sees a null extension and returns false, and the cleanup
                        // check skips the delete.
                        var content = doc.DBConnection.LoadFile(fileName);
                        if (content != null)
                        {
                            fileFinal = (String.IsNullOrEmpty(tempFolder) ? tmpFolder : tempFolder) + Path.GetFileName(fn);
                            if (File.Exists(fileFinal))
                                File.Delete(fileFinal);
                            using (var bw = new BinaryWriter(File.Open(fileFinal, FileMode.Create, FileAccess.ReadWrite)))
                            {
                                bw.Write(content);
                            }
                        }
                    }
                    else fileFinal = fn;

                    ParseReleaseTxt(fileFinal);

                    // tmpFolder is set only when the caller gave no tempFolder, so a file written
                    // into a caller-supplied folder is kept, not deleted.
                    if (Settings.Storage == Settings.StorageType.Database && !storeFilesOnDisk && !String.IsNullOrEmpty(fileFinal) && !String.IsNullOrEmpty(tmpFolder))
                    {
                        File.Delete(fileFinal);
                    }

                    // This overwrites the temporary path that the path overload stored, so
                    // fileName ends up holding the original name rather than the temp copy.
                    fileName = fn;
                }
            }
            catch (Exception ed)
            {
                Log.Write(ed);
            }
        }

        /// <summary>
        /// Returns true only when a release entry was found and parsed. It returns false for other
        /// extensions, for an archive with no such entry, or after a logged exception; any
        /// properties set before the exception keep their values.
        /// </summary>
        public bool ParseReleaseTxt(string fn)
        {
            var result = false;
            try
            {
                var fileExtension = Path.GetExtension(fn);
                if (fileExtension != null) fileExtension = fileExtension.ToLower();
                if (fileExtension == ".zip" || fileExtension == ".aip")
                {
                    // Entry names are lowercased before the comparison, so "Release.TXT" at the
                    // root or in folder "1" matches, while the same file in any other folder does
                    // not.
                    var releaseTxtNames = new List<string> { "release.txt", "1/release.txt" };

                    if (string.IsNullOrEmpty(fn) == false)
                    {
                        using (var zipFile = new ZipFile(fn))
                        {
                            // Entries are scanned in archive order and the loop breaks at the
                            // first match, so a second release file is never read.
                            for (int i = 0; i < zipFile.Count; i++)
                            {
                                var entry = zipFile[i];
                                if (entry.IsFile && entry.CanDecompress && releaseTxtNames.Contains(entry.Name.ToLower()))
                                {
                                    var content = new StringBuilder();
                                    using (var br = new BinaryReader(zipFile.GetInputStream(entry)))
                                    using (var sw = new StringWriter(content))
                                    {
                                        // ASCII decoding turns every byte above 0x7F into '?', so
                                        // non-ASCII values in the file arrive altered.
                                        sw.Write(ASCIIEncoding.ASCII.GetString(br.ReadBytes((int)entry.Size)));
                                    }

                                    ParseReleaseTxtString(content.ToString(), this);
                                    result = true;
                                    break;
                                }
                            }
                        }
                        // This is set whenever the archive opened without an exception, even when
                        // no release entry matched.
                        fileName = fn;
                    }
                }
            }
            catch (Exception ed)
            {
                Log.Write(ed);
            }
            return result;
        }

        /// <summary>
        /// Fills an existing instance rather than creating one. Keys missing from the text leave
        /// their properties as they were, and a key repeated in the text keeps its last value.
        /// </summary>
        public static void ParseReleaseTxtString(string releaseTxtString, ReleaseTxtInfo releaseTxtInfo)
        {
            string[] properties = releaseTxtString.Split(_releaseTxtSplitter, StringSplitOptions.RemoveEmptyEntries);
            foreach (var property in properties)
            {
                // Example: "Version: 2.1\r" yields the key "Version" and the value "2.1". The key
                // is lowercased to "version", which assigns the version property.
                var parametr = ParseReleaseTxtHelper(property);
                // A line that begins with a colon, such as ":x", gives an empty key and is skipped
                // like a line with no colon.
                if (!string.IsNullOrEmpty(parametr.First))
                {
                    var key = parametr.First.ToLower();
                    switch (key)
                    {
                        case "version": { releaseTxtInfo.version = parametr.Second; break; }
                        case "product": { releaseTxtInfo.product = parametr.Second; break; }
                        case "model": { releaseTxtInfo.deviceModel = parametr.Second; break; }
                        case "minversion": { releaseTxtInfo.minVersion = parametr.Second; break; }
                        case "maxpartsize": { releaseTxtInfo.maxPartSize = parametr.Second; break; }
                        case "minversionos": { releaseTxtInfo.minVersionOS = parametr.Second; break; }
                        case "minversioneos": { releaseTxtInfo.minVersionEOS = parametr.Second; break; }
                        case "minversionctls": { releaseTxtInfo.minVersionCTLS = parametr.Second; break; }
                        case "loadorder": { releaseTxtInfo.loadOrder = parametr.Second; break; }
                        case "subproduct": { releaseTxtInfo.subProduct = parametr.Second; break; }
                        case "minversionschema": { releaseTxtInfo.minVersionSchema = parametr.Second; break; }
                        // The file key "P/N" (matched in any case) fills partitionNumber.
                        case "p/n": { releaseTxtInfo.partitionNumber = parametr.Second; break; }
                        case "builddate": { releaseTxtInfo.buildDate = parametr.Second; break; }
                        case "installtype": { releaseTxtInfo.installType = parametr.Second; break; }
                        case "signtype": { releaseTxtInfo.signType = parametr.Second; break; }
                        case "controllerbt": { releaseTxtInfo.controllerBT = parametr.Second; break; }
                        case "excludingcomponent": { releaseTxtInfo.excludingComponent = parametr.Second; break; }
                        case "excludingcomponentversion": { releaseTxtInfo.excludingComponentVersion = parametr.Second; break; }
                        case "excludingcomponentversionname": { releaseTxtInfo.excludingComponentVersionName = parametr.Second; break; }
                        // A repeated unknown key keeps its last value.
                        default: { releaseTxtInfo.additionalParameters[parametr.First] = parametr.Second; break; }
                    }
                }
            }
        }

        static Pair<string, string> ParseReleaseTxtHelper(string line)
        {
            var result = new Pair<string, string>();
            var arr = line.Split(new char[] { ':' }, 2);
            // Everything after the first colon becomes the value, so "buildDate: 12:30" yields
            // "12:30". A line with no colon gives a null key and the caller skips it.
            if (arr.Length >= 2)
            {
                // Both sides are trimmed, so " Model : A1 " matches the "model" case with the
                // value "A1".
                result.First = arr[0].Trim();
                result.Second = arr[1].Trim();
            }
            return result;
        }

        /// <summary>
        /// True only when the file had the key written exactly as "ExcludingComponentFlag" and its
        /// trimmed value is exactly "cut". A value of "Cut" or a differently cased key gives false.
        /// </summary>
        public bool IsShortInstallation()
        {
            string op;
            return additionalParameters.TryGetValue(NodeNames.excludingComponentFlagName, out op)
                && op == "cut";
        }
    }
}
