/*
 * Handles the checksum and signing steps that run after the compressed volume is built, and works
 * out which files a terminal already holds so they can be left out of a load.
 * GenerateCompressedVolume runs the base build and then signs the parameters archive. It may then
 * append a loading package, and last it injects a DIRPARAM.mnf manifest of MD5 checksums into the
 * same archive. The comparison methods open zip archives entry by entry and compare each entry's
 * MD5 with the checksum in the terminal's manifest. Matches, entries left out by
 * firmware_manifest.ini or .ini rules, and their .sig or .p7s companions all go into one shared
 * lowercase name list for deletion.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.Xml;
using Lanlara.BelveLix.Properties;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using Lanlara.BelveLix.Models;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Cryptography;


namespace Lanlara.BelveLix
{
    public partial class BRAVADORPublisher2 : TLVFileGenerator
    {
        /// <summary>
        /// A string collection that lowercases every value on Add and lowercases the argument in
        /// Contains, so membership tests ignore case.
        /// </summary>
        private class StringListInLowerCase : IEnumerable<string>
        {
            private readonly UniqueList<string> list = new UniqueList<string>();

            public void Add(string s)
            {
                list.Add(s.ToLower());
            }

            public bool Contains(string s)
            {
                return list.Contains(s.ToLower());
            }

            /// <summary>
            /// Copies the other list's stored values directly; they are already lowercase, so they
            /// are not lowered again.
            /// </summary>
            public void AddRange(StringListInLowerCase l)
            {
                list.AddRange(l.list);
            }

            public void AddRange(List<string> l)
            {
                foreach (var item in l)
                {
                     list.Add(item.ToLower());   
                }

            }

            public IEnumerator<string> GetEnumerator()
            {
                return list.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public void Clear()
            {
                list.Clear();
            }
        }

        private enum PublishType
        {
            UnknownType = 0,
            BCDType = 1,
            ASCIIType = 2,
            ByteType = 3,
            WordType = 4,
            DwordType = 5,
            DoubleType = 6,
        }

        /// <summary>
        /// Signs data with RSA and SHA1 and returns the signature, or null when no key is
        /// available. A caller-supplied key is used as-is. Otherwise, and only when loadKey is
        /// true, the key is read from the database or, with the StoreFilesOnDisk schema flag, from
        /// the sign-keys folder.
        /// </summary>
        private static byte[] CalculateChecksumHelper(byte[] data, DocumentProxy doc, byte[] bothKeys = null, bool loadKey = true)
        {
            if (bothKeys == null)
            {
                if (loadKey)
                {
                    var storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "StoreFilesOnDisk");
                    // The database is used only when the connection is open, files are not stored
                    // on disk, and both key names exist; only the private key file is read.
                    if (doc.DBConnection != null && doc.DBConnection.IsOpened && !storeFilesOnDisk && doc.DBConnection.CheckFileExists("CMSignPublicKey") && doc.DBConnection.CheckFileExists("CMSignPrivateKey"))
                    {
                        bothKeys = doc.DBConnection.LoadFile("CMSignPrivateKey");
                    }
                    else if (storeFilesOnDisk)
                    {
                        var privateFileName = BelveLixPluginSettings.SignKeysFolder + "\\CMSignPrivateKey";
                        var pubKeyfname = BelveLixPluginSettings.SignKeysFolder + "\\CMSignPublicKey";
                        // Both key files must be present, although only the private one is read.
                        if (File.Exists(privateFileName) && File.Exists(pubKeyfname))
                        {
                            using (var br = new BinaryReader(File.Open(privateFileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                            {
                                bothKeys = br.ReadBytes((int)br.BaseStream.Length);
                            }
                        }
                    }
                }
            }

            if (bothKeys != null)
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // The key bytes are decoded as UTF-8 text holding an RSA XML key string.
                    rsa.FromXmlString(System.Text.Encoding.UTF8.GetString(bothKeys)); 
                    return rsa.SignData(data, "SHA1");
                }
            }
            else
            {
                // A null result tells callers to write no .sig file for this data.
                return null;
            }
        }

        /// <summary>
        /// Signs every entry of the parameters archive and adds the signatures back into it. It
        /// then refreshes that block's size and checksum because the archive file has changed.
        /// </summary>
        private void SignFiles(List<BlockManifest> blocks, string parametersFileName)
        {
            // The key is loaded once here, using the same source rules as CalculateChecksumHelper,
            // so the per-entry calls below can pass loadKey false and avoid reloading it.
            byte[] bothKeys = null;
            var storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "StoreFilesOnDisk");
            if (Document.DBConnection != null && Document.DBConnection.IsOpened && !storeFilesOnDisk && Document.DBConnection.CheckFileExists("CMSignPublicKey") && Document.DBConnection.CheckFileExists("CMSignPrivateKey"))
            {
                bothKeys = Document.DBConnection.LoadFile("CMSignPrivateKey");
            }
            else if (storeFilesOnDisk)
            {
                var privateFileName = BelveLixPluginSettings.SignKeysFolder + "\\CMSignPrivateKey";
                var pubKeyfname = BelveLixPluginSettings.SignKeysFolder + "\\CMSignPublicKey";
                if (File.Exists(privateFileName) && File.Exists(pubKeyfname))
                {
                    using (var br = new BinaryReader(File.Open(privateFileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                    {
                        bothKeys = br.ReadBytes((int)br.BaseStream.Length);
                    }
                }
            }
            foreach (var block in blocks)
            {
                // Only the block whose file name matches the parameters archive, ignoring case, is
                // processed, and the loop stops after it.
                if (string.Equals(block.fileName, parametersFileName, StringComparison.OrdinalIgnoreCase))
                {
                    using (var zipFile = new ZipFile(parametersFileName))
                    {
                        var signFiles = new List<string>();
                        for (int i = 0; i < zipFile.Count; i++)
                        {
                            var entry = zipFile[i];
                            // The public key and its own signature are not signed again.
                            if (string.Equals(zipFile[i].Name, "CMSignPublicKey", StringComparison.InvariantCultureIgnoreCase)
                                || string.Equals(zipFile[i].Name, "CMSignPublicKey.sig", StringComparison.InvariantCultureIgnoreCase))
                            {
                                continue;
                            }
                            using (var br = new BinaryReader(zipFile.GetInputStream(entry)))
                            {
                                // With no key loaded, the helper returns null and the entry simply
                                // gets no signature.
                                var signData = CalculateChecksumHelper(br.ReadBytes((int) entry.Size), Document, bothKeys, false);
                                if (signData != null)
                                {
                                    // FolderName is concatenated without a separator, so it must
                                    // already end with one.
                                    string signFileName = string.Format("{0}{1}", FolderName, entry.Name + ".sig");
                                    using (var wr = new BinaryWriter(File.Open(signFileName, FileMode.Create, FileAccess.Write)))
                                    {
                                        wr.Write(signData);
                                    }
                                    signFiles.Add(signFileName);
                                }
                            }
                        }
                        // Signatures are added in one update after every entry has been read. Each
                        // is stored at the archive root under its bare file name, so an entry
                        // "cfg/a.txt" becomes "a.txt.sig".
                        zipFile.BeginUpdate();
                        foreach (var signFile in signFiles)
                        {                     
                            zipFile.Add(signFile, Path.GetFileName(signFile));
                        }
                        zipFile.CommitUpdate();
                    }
                    // The size and checksum are recomputed because the archive was rewritten.
                    block.size = (int) new FileInfo(block.fileName).Length;
                    block.checksum = CalculateChecksumForFile(block.fileName);
                    break;
                }
            }
        }

        /// <summary>
        /// Adds the Verifone loading package to the parameters archive unless some other .zip
        /// block's release info names an excluded device model.
        /// </summary>
        private void SmartOsLoad(List<BlockManifest> blocks, string parametersFileName)
        {
            bool needGenerateLoadingPackage = true;
            foreach (var block in blocks)
            {
                var extension = Path.GetExtension(block.fileName);
                // Only .zip blocks other than the parameters archive are inspected; blocks whose
                // release text fails to parse or has no device model are ignored.
                if (extension == null || extension.ToLower() != ".zip" || string.Equals(block.fileName, parametersFileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var model = new ReleaseTxtInfo();
                if (!model.ParseReleaseTxt(block.fileName))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(model.deviceModel))
                {
                    continue;
                }
                // The model is split on underscores, so for "A_B" either "a" or "b" in the
                // excluded list, compared in lowercase, suppresses the package.
                var modelArray = model.deviceModel.Split('_');
                foreach (var item in modelArray)
                {
                    if (BRAVADORPublisherNames.excludedModels.Contains(item.ToLower()))
                    {
                        needGenerateLoadingPackage = false;
                        // This leaves only the inner loop; once cleared, the flag stays false for
                        // all remaining blocks.
                        break;
                    }
                }
            }
            if (needGenerateLoadingPackage)
            {
                AddVerifonePackageToParameters(blocks, FolderName, parametersFileName, null, null);
            }
        }

        /// <summary>
        /// The order matters. Signing runs before the DIRPARAM manifest is built, so the manifest
        /// also lists the new .sig entries and anything the loading package added. Any exception is
        /// logged and not rethrown.
        /// </summary>
        public override void GenerateCompressedVolume(List<BlockManifest> blocks)
        {
            // A shallow copy taken before the base call, so the manifest step receives the block
            // list as it was on entry.
            List<BlockManifest> blocksWithPublicBlocks = blocks.ToList();
            base.GenerateCompressedVolume(blocks);
            try
            {
                var terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(Document, TerminalName);
                string parametersFileName = GetParametersFileName(Document.GetSchemaElement(terminalNode), FolderName, TerminalName);
                if (PublishPluginSettings.UseParametersSigning)
                {
                    SignFiles(blocks, parametersFileName);
                }

                var smartOsLoading = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "SmartOSLoading");
                if (smartOsLoading)
                {
                    SmartOsLoad(blocks, parametersFileName);
                }
                // The manifest is injected only when a parameters file name was resolved and a
                // block with that name, ignoring case, exists.
                if (!string.IsNullOrEmpty(parametersFileName))
                {
                    var block = blocks.FirstOrDefault(b => string.Equals(b.fileName, parametersFileName, StringComparison.OrdinalIgnoreCase));
                    if (block != null)
                    {
                        InjectCheckSummFile(blocksWithPublicBlocks, block);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Writes DIRPARAM.mnf into the parameters archive, then refreshes the block's size and
        /// checksum because the archive has changed.
        /// </summary>
        private void InjectCheckSummFile(List<BlockManifest> blocks, BlockManifest parametersBlock)
        {
            Manifest paramsManifest = new Manifest();
            string parametersFileName = parametersBlock.fileName;
            if (string.IsNullOrEmpty(parametersFileName))
            {
                return;
            }
            // The manifest is generated in the directory that holds the parameters file.
            MakeParametersFileChecksum(parametersFileName, paramsManifest, blocks, Path.GetDirectoryName(parametersFileName));
            parametersBlock.size = (int)new FileInfo(parametersFileName).Length;
            parametersBlock.checksum = CalculateChecksumForFile(parametersFileName);
        }

        /// <summary>
        /// Builds a manifest entry for every file in the archive except DIRPARAM.mnf itself, then
        /// adds the generated manifest file into the archive.
        /// </summary>
        private static void MakeParametersFileChecksum(string parametersFileName, Manifest paramsManifest, List<BlockManifest> blocks, string tempFolder)
        {
            string manifestName = "DIRPARAM.mnf";
            using (var fs = new ZipInputStream(File.OpenRead(parametersFileName)))
            {
                ZipEntry inputEntry;
                while ((inputEntry = fs.GetNextEntry()) != null)
                {
                    if (inputEntry.IsFile)
                    {
                        if (!string.Equals(inputEntry.Name, manifestName, StringComparison.OrdinalIgnoreCase))
                        {
                            // A block whose path matches the entry name, ignoring case, supplies
                            // type, size and record size. The checksum always comes from the
                            // archive content.
                            var originalBlock = blocks == null ? null : blocks.FirstOrDefault(b => string.Equals(b.path, inputEntry.Name, StringComparison.OrdinalIgnoreCase));
                            BlockManifest block = new BlockManifest()
                            {
                                checksum = GetMd5FileChecksum(fs),
                                path = inputEntry.Name,
                                type = Manifest.INSTALLATION_FILE,
                                size = (int)inputEntry.Size
                            };
                            if (originalBlock != null)
                            {
                                block.type = originalBlock.type;
                                block.size = originalBlock.size;
                                block.recordSize = originalBlock.recordSize;
                            }
                            paramsManifest.Blocks.Add(block);
                        }
                    }
                }
            }
            // The code below expects the generated file at tempFolder combined with DIRPARAM.mnf.
            paramsManifest.Generate(tempFolder, "DIRPARAM", 1);

            // With no folder, the bare manifest name is used as a relative path.
            string manifestFullName = manifestName;
            if (!string.IsNullOrEmpty(tempFolder))
            {
                manifestFullName = Path.Combine(tempFolder, manifestName);
            }
            using (var zipFile = new ZipFile(parametersFileName))
            {
                zipFile.BeginUpdate();
                zipFile.Add(manifestFullName, manifestName);
                zipFile.CommitUpdate();
            }
        }

        /// <summary>
        /// Returns true if any archive entry has a counterpart in the terminal's manifest. Entries
        /// whose MD5 matches are added to the deletion list together with their .sig names. Errors
        /// are logged and the flag gathered so far is returned.
        /// </summary>
        private bool CalculateParametersFilesChecksum(string parametersFileName, Manifest manifestResponse, StringListInLowerCase fileNamesForDeleting)
        {
            bool filesFound = false;
            try
            {
                var skipFile = Path.GetExtension(parametersFileName) ?? "";
                // Files with a skipped extension, or files that do not exist, are not compared at
                // all.
                if (BRAVADORPublisherNames.skippedDifferenceLoadingFiles.Contains(skipFile.ToLower()) || !File.Exists(parametersFileName))
                {
                    return false;
                }

                // Precomputed checksums from the archive are preferred over hashing entry data;
                // see the stream-based CalculateChecksumHelper.
                Manifest dirParamManifest = GetCalculatedChecksumsFromArchive(parametersFileName);
                using (var zipInputStream = new ZipInputStream(File.OpenRead(parametersFileName)))
                {
                    ZipEntry entry;
                    while ((entry = zipInputStream.GetNextEntry()) != null)
                    {
                        if (!entry.IsFile)
                        {
                            continue;
                        }
                        var fileName = Path.GetFileName(entry.Name);
                        if (fileName == null || BRAVADORPublisherNames.skippedChecksumCheckFiles.Contains(fileName.ToLower()))
                        {
                            continue;
                        }
                        // Lookup first uses "I:\1\" plus the bare file name, so "cfg/a.txt" is
                        // looked up as "I:\1\a.txt"; the raw entry name is the fallback.
                        var fullName = @"I:\1\" + fileName;
                        // Because ?: binds more loosely than ??, a null manifest yields null, and
                        // otherwise the two lookups are tried in order.
                        var blockManifest = manifestResponse == null ? null : manifestResponse.FindBlockByPath(fullName) ?? manifestResponse.FindBlockByPath(entry.Name);
                        if (blockManifest == null)
                        {
                            continue;
                        }
                        // A true result means the terminal already has identical content, so the
                        // entry and its signature can be dropped.
                        if (CalculateFilesChecksumHelper(zipInputStream, blockManifest.checksum, parametersFileName, fullName, dirParamManifest))
                        {
                            fileNamesForDeleting.Add(entry.Name);
                            fileNamesForDeleting.Add(entry.Name + ".sig");
                        }
                        filesFound = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return filesFound;
        }

        /// <summary>
        /// Compares installation archive parts with the terminal manifest and fills
        /// fileNamesForDeleting. It returns true when any entry was marked or found in the terminal
        /// manifest. With no part files, the main archive itself is scanned.
        /// </summary>
        private static bool CalculateInstallationFilesChecksum(string newFileName, string[] newPartFiles, Manifest manifestResponse, StringListInLowerCase fileNamesForDeleting, bool doNotUseFirmwareManifest, bool doNotUseIniFiles)
        {
            bool filesFound = false;
            var skipFile = Path.GetExtension(newFileName) ?? "";
            if (BRAVADORPublisherNames.skippedDifferenceLoadingFiles.Contains(skipFile.ToLower()))
            {
                return false;
            }
            if (newPartFiles.Length == 0)
            {
                newPartFiles = new[] {newFileName};
            }

            var firmwareManifestInfo = new FirmwareManifestInfo();
            // The firmware manifest and .ini rules are parsed from the main archive, not from each
            // part, unless the flags disable them.
            if (!doNotUseFirmwareManifest)
            {
                firmwareManifestInfo.ParseFirmwareManifest(newFileName);
            }            

            var iniFilesInfo = new IniFilesInfo();
            if (!doNotUseIniFiles)
            {
                iniFilesInfo.ParseIniFile(newFileName);
            }            

            string model = BRAVADORHelpers.GetModel(manifestResponse);
            var modelBlock = firmwareManifestInfo.GetModelBlock(model);
            var commonBlock = firmwareManifestInfo.CommonBlock;

            Manifest dirParamManifest = GetCalculatedChecksumsFromArchive(newFileName);

            foreach (var newPartFile in newPartFiles)
            {
                using (var zipInputStream = new ZipInputStream(File.OpenRead(newPartFile)))
                {
                    ZipEntry entry;
                    while ((entry = zipInputStream.GetNextEntry()) != null)
                    {
                        if (entry.IsFile)
                        {
                            // Entry folders are mapped to terminal paths. "f1\app.bin" becomes
                            // "F:\1\app.bin", "1\app.bin" becomes "I:\1\app.bin", and a root entry
                            // keeps just its file name.
                            var directory = Path.GetDirectoryName(entry.Name);
                            if (!string.IsNullOrEmpty(directory))
                            {
                                switch (directory.ToLower()[0])
                                {
                                    case 'f':
                                        directory = @"F:\" + directory.Substring(1);
                                        break;
                                    default:
                                        directory = @"I:\" + directory;
                                        break;
                                }
                            }
                            var fileName = Path.GetFileName(entry.Name);
                            var fullFileName = directory + (directory != "" ? @"\" : "") + fileName;

                            var name = Path.GetFileName(entry.Name);
                            if (name != null && !BRAVADORPublisherNames.skippedChecksumCheckFiles.Contains(name.ToLower()))
                            {
                                // Filtering by firmware manifest applies only when a block exists
                                // for this model. An entry listed in neither the model block nor
                                // the common block is deleted without a checksum check.
                                if (modelBlock != null && !modelBlock.CheckLine(entry.Name))
                                {
                                    if (commonBlock == null || !commonBlock.CheckLine(entry.Name))
                                    {                                        
                                        fileNamesForDeleting.Add(entry.Name);
                                        filesFound = true;
                                        Log.Write(string.Format("{0} : (-) file={1} not in {2}", Path.GetFileName(newPartFile), fullFileName, "firmware_manifest.ini"), Log.LogLevel.Full);
                                    }
                                }

                                // Already-deleted entries skip the checksum comparison.
                                if (fileNamesForDeleting.Contains(entry.Name))
                                    continue;

                                var blockManifest = manifestResponse == null ? null : manifestResponse.FindBlockByPath(fullFileName);
                                if (blockManifest != null)
                                {
                                    // filesFound is set for any entry the terminal knows, whether
                                    // or not its checksum matched.
                                    if (CalculateFilesChecksumHelper(zipInputStream, blockManifest.checksum, newPartFile, fullFileName, dirParamManifest))
                                    {
                                        fileNamesForDeleting.Add(entry.Name);
                                    }
                                    filesFound = true;
                                }
                            }
                        }
                    }
                }
                // The .ini deletions and the .p7s pass below run once per part file, each time
                // over the whole accumulated list.
                var iniFiles = iniFilesInfo.GetFilesForDeleting(model);
                if (Log.Level == Log.LogLevel.Full)
                {
                    foreach (var file in iniFiles)
                    {
                        Log.Write(string.Format("{0} : (-) file={1} because of .ini", Path.GetFileName(newPartFile), file), Log.LogLevel.Full);
                    }
                }
                fileNamesForDeleting.AddRange(iniFiles);
                // Delete p7s files, if files without p7s is contained in fileNamesForDeleting.
                var allP7sFiles = new StringListInLowerCase(); 
                foreach (var file in fileNamesForDeleting)
                {
                    var extension = Path.GetExtension(file);
                    if (extension != null && extension.Equals(".p7s", StringComparison.OrdinalIgnoreCase))
                    {
                        allP7sFiles.Add(file);
                    }
                }
                // New names are collected separately because fileNamesForDeleting is being
                // enumerated and cannot be changed inside the loop.
                var additionalP7sFile = new StringListInLowerCase();
                foreach (var name in fileNamesForDeleting)
                {
                    var extension = Path.GetExtension(name);
                    if (extension == null)
                        continue;
                    extension = extension.ToLower();
                    var directoryName = Path.GetDirectoryName(name);
                    // Toggles a leading F on the folder: "F1" becomes "1", "1" becomes "F1", and
                    // an empty folder becomes "F".
                    var otherDirectoryName = !string.IsNullOrEmpty(directoryName) && (directoryName[0] == 'F' || directoryName[0] == 'f') ? directoryName.Substring(1) : "F" + directoryName;
                    var filename = Path.GetFileName(name);
                    var fileWithoutExtension = Path.GetFileNameWithoutExtension(name);
                    // For "1/app.bin" the candidates are "1/app.p7s", "1/app.bin.p7s",
                    // "F1/app.p7s" and "F1/app.bin.p7s".
                    var n1 = string.Format(@"{0}/{1}{2}", directoryName, fileWithoutExtension, ".p7s");
                    var n2 = string.Format(@"{0}/{1}{2}", directoryName, filename, ".p7s");
                    var n3 = string.Format(@"{0}/{1}{2}", otherDirectoryName, fileWithoutExtension, ".p7s");
                    var n4 = string.Format(@"{0}/{1}{2}", otherDirectoryName, filename, ".p7s");

                    foreach (var fileExt in BRAVADORPublisherNames.extensionsForCheckSignatures)
                    {
                        // For a file with a checked extension whose signature is not already
                        // scheduled in any of the four forms, all four candidate .p7s names are
                        // scheduled for deletion.
                        if (extension.StartsWith(fileExt) && !allP7sFiles.Contains(n1) && !allP7sFiles.Contains(n2) && !allP7sFiles.Contains(n3) && !allP7sFiles.Contains(n4))
                        {
                            Log.Write(string.Format(Lanlara.Xml.Messages.Get("p7sWithoutFileRemove_BelveLix"), Path.GetFileName(newFileName), name), Log.LogLevel.Full);
                            additionalP7sFile.Add(n1);
                            additionalP7sFile.Add(n2);
                            additionalP7sFile.Add(n3);
                            additionalP7sFile.Add(n4);
                        }
                    }
                }
                fileNamesForDeleting.AddRange(additionalP7sFile);
            }
            return filesFound;
        }

        /// <summary>
        /// Returns true when the terminal hash equals the archive hash. A null computed hash never
        /// matches. The log marks a match with "-" and a difference with "+".
        /// </summary>
        private static bool CalculateFilesChecksumHelper(ZipInputStream zipInputStream, byte[] hashFromTerminal, string parametersFileName, string entryName, Manifest dirParamManifest)
        {
            bool result = false;
            var hashValueArray = CalculateChecksumHelper(zipInputStream, entryName, dirParamManifest);
            if (hashValueArray != null && ArrayCompare.Compare(hashFromTerminal, hashValueArray))
            {
                result = true;                
            }
            Log.Write(string.Format("{0} : ({1}) file={2}, MD5(from .dir)={3}, MD5(calculated)={4} ", Path.GetFileName(parametersFileName), result ? "-" : "+", entryName,
                              hashFromTerminal != null ? HexCoder.FromByteToHex(hashFromTerminal) : "",
                              hashValueArray != null ? HexCoder.FromByteToHex(hashValueArray) : ""), Log.LogLevel.Full);
            return result;
        }

        /// <summary>
        /// Hashes the stream to its end with MD5, reading up to 65536 bytes at a time. An empty
        /// stream gives null rather than the MD5 of empty input.
        /// </summary>
        private static byte[] GetMd5FileChecksum(Stream stream)
        {
            int bufferLen = 65536;
            byte[] readBuffer = new byte[bufferLen];
            bool readed = false;
            using (MD5 md5 = MD5.Create())
            {
                while (true)
                {
                    bufferLen = stream.Read(readBuffer, 0, readBuffer.Length);
                    if (bufferLen <= 0)
                    {
                        break;
                    }
                    md5.TransformBlock(readBuffer, 0, bufferLen, readBuffer, 0);
                    readed = true;
                }
                if (readed)
                {
                    md5.TransformFinalBlock(readBuffer, 0, 0);
                }
                return readed ? md5.Hash : null;
            }
        }

        /// <summary>
        /// A checksum stored in the archive's manifest under the mapped entry name is returned
        /// without reading the stream. Otherwise the current zip entry is hashed.
        /// </summary>
        private static byte[] CalculateChecksumHelper(ZipInputStream zipInputStream, string entryName, Manifest dirTxtManifest)
        {
            if (dirTxtManifest != null && entryName != null)
            {
                var block = dirTxtManifest.FindBlockByPath(entryName);
                if (block != null)
                {
                    return block.checksum;
                }
            }
            return GetMd5FileChecksum(zipInputStream);
        }

        /// <summary>
        /// Extracts one entry to path combined with the entry name, reading the whole entry into
        /// memory, and returns the written file name.
        /// </summary>
        private static string UnpackFile(ZipFile zipFile, ZipEntry entry, string path)
        {
            using (var br = new BinaryReader(zipFile.GetInputStream(entry)))
            {
                string fileName = Path.Combine(path, entry.Name);
                using (var bw = new BinaryWriter(File.Open(fileName, FileMode.Create, FileAccess.Write)))
                {
                    bw.Write(br.ReadBytes((int)entry.Size));
                }
                return fileName;
            }
        }
    }
}
