/*
 * Processes a terminal's response for this publisher. It reads the manifest the terminal reported
 * and compares it with the currently published manifest and the published installation files. It
 * strips entries the terminal does not need from copied ZIP archives and writes a new per-terminal
 * manifest into a subfolder named after the terminal. ProcessTerminalResponse drives the whole
 * flow: ReadTerminalResponse first, then per-file checksum and ZIP pruning, then OS and software
 * selection, and finally MoveBlocksAndGenerateNewManifest. When the FTP publish-folder flag is
 * set, a single FTPWrapper fetches the current manifest at the start and uploads the results at
 * the end. The remaining static helpers route uploaded report and log files, switch key nodes off,
 * and relay FTP progress messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Lanlara.ConfigMaster.Automation;
using Lanlara.BelveLix.Models;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using Lanlara.PublishPlugIn;
using Lanlara.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace Lanlara.BelveLix
{
  public partial class BRAVADORPublisher2:TLVFileGenerator
  {
    /// <summary>
    /// Opens the parameters ZIP and deletes "pkg_inst.man", plus every entry whose file name
    /// matches the tail of an embedded resource name containing the package marker. Only
    /// Path.GetFileName of each candidate is matched, so folder parts of a resource tail are
    /// ignored. It returns true when the archive has no entries left after the commit.
    /// </summary>
    private static bool RemoveVerifonePackageFromParameters(string parametersFileName)
    {
      using (ZipFile parameterFile=new ZipFile(parametersFileName))
      {
        List<string> filenamesForDelete=new List<string>{"pkg_inst.man"};
        string[] resourceNames=Assembly.GetExecutingAssembly().GetManifestResourceNames();
        foreach (var resName in resourceNames)
          if (resName.Contains("VerifonePackage"))
          {
            // Skips the marker and the one separator character after it. For example, if the
            // marker starts at index 2, the result is 2+1+15 = 18, so the substring begins right
            // after the dot that follows the 15-character marker.
            int indexOf=resName.IndexOf("VerifonePackage",StringComparison.Ordinal)+1+"VerifonePackage".Length;
            string pathToFile=resName.Substring(indexOf);
            filenamesForDelete.Add(pathToFile);
          }
        // SharpZipLib stages the deletions between BeginUpdate and CommitUpdate. Without the
        // commit, the archive on disk stays unchanged and Count would not reflect the removals.
        parameterFile.BeginUpdate();
        foreach (var filenameForDelete in filenamesForDelete)
        {
          ZipEntry zipEntry=parameterFile.GetEntry(Path.GetFileName(filenameForDelete));
          if (zipEntry!=null)
            parameterFile.Delete(zipEntry);
        }
        parameterFile.CommitUpdate();
        return (parameterFile.Count==0);
      }
    }

    /// <summary>
    /// Finds every Enabled node of a WKey under the terminal's registered terminals, logs the old
    /// and new values, and sets each node to the localized "No" text. When the plugin tree reports
    /// InvokeRequired, the write is marshalled to its UI thread through Invoke; otherwise it is
    /// done directly. Returns true if at least one node was found.
    /// </summary>
    private static bool SetWKeysStatus(DocumentProxy doc,XmlNodeCM terminalNode)
    {
      var wKeys=XmlWithSchemaDocument.GetNodesBySchemaPath(terminalNode,
        "./PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/SecurityKeys/WKey/Enabled");
      foreach (var wKey in wKeys)
      {
        string message=string.Format(Messages.Get("ReportFileSetNewValue_BRAVADOR"),wKey.Name,wKey.InnerText,Messages.Get("No"));
        Log.Write(message,Log.LogLevel.Information);
        if (TerminalLoading.Plugin!=null && TerminalLoading.Plugin.Tree.InvokeRequired)
        {
          var enabledNode=wKey;
          // The lambda captures enabledNode, so each marshalled call writes the node of its own
          // iteration.
          TerminalLoading.Plugin.Tree.Invoke(new MethodInvoker(() => { doc.SetInnerText(enabledNode,Messages.Get("No"),false); }));
        }else
          doc.SetInnerText(wKey,Messages.Get("No"),false);
      }
      return (wKeys.Count>0);
    }

    private static void PrintFTPDownloadingMessage(string fn,bool res)
    {
      string message=string.Format(Messages.Get("FTPDownloadFile_PubPlugin"),fn)+" : "+(res ? Messages.Get("Successful") : Messages.Get("Failed"));
      if (TerminalLoading.Instance!=null)
        TerminalLoading.LogMessage(message);
    }

    /// <summary>
    /// Upload counterpart of the download message, with the same rule: nothing is logged without a
    /// TerminalLoading instance.
    /// </summary>
    private static void PrintFTPUploadingMessage(string fn,bool res)
    {
      string message=string.Format(Messages.Get("FTPUploadFile_PubPlugin"),fn)+" : "+(res ? Messages.Get("Successful") : Messages.Get("Failed"));
      if (TerminalLoading.Instance!=null)
        TerminalLoading.LogMessage(message);
    }

    /// <summary>
    /// Returns false only when an exception reaches the outer catch. Several inner steps catch and
    /// log their own errors, and processing then continues with whatever state they left behind.
    /// </summary>
    public override bool ProcessTerminalResponse(XmlNodeCM node, string fileName)
    {
      bool result=true;
      try
      {
        string manifestFile=TerminalName+".mnf";

        Lanlara.Xml.FTPWrapper ftpWrapper=null;
        System.Net.FtpStatusCode ftpStatus=default(System.Net.FtpStatusCode);
        // With FTP enabled, the current manifest is downloaded into FolderName before the Manifest
        // constructor below reads it from there. A failed download is reported through
        // MessagesGUI.ThrowMessage together with the FTP status.
        if (ConfigPublishFolderFTPFlag)
        {
          ftpWrapper=new FTPWrapper(PublishPluginSettings.ConfigPublishFolderFTPAddressPort,PublishPluginSettings.ConfigPublishFolderFTPLogin,PublishPluginSettings.ConfigPublishFolderFTPPassword);
          ftpWrapper.OnFileDownloaded+=PrintFTPDownloadingMessage;
          ftpWrapper.OnFileUploaded+=PrintFTPUploadingMessage;
          if (!ftpWrapper.DownloadFile(manifestFile,FolderName+manifestFile,out ftpStatus))
            MessagesGUI.ThrowMessage("FTPDownloadFileError_PubPlugin",manifestFile,ftpStatus);
        }

        // Per-terminal output folder. The parameters copy, the pruned archives, the carried-over
        // blocks and the generated manifest all end up here.
        string newFolderName=FolderName+"\\"+TerminalName+"\\";
        Manifest currentManifest=new Manifest(FolderName+manifestFile,null);
        Manifest terminalResponse=ReadTerminalResponse(fileName);
        Manifest newManifest=new Manifest();
        PluginParametersInfo pluginParameters=new PluginParametersInfo();
        var schemaElement=Document.GetSchemaElement(node);
        BRAVADORHelpers.ParsePluginParameters(schemaElement,pluginParameters);

        // The flag lookup below uses only the segment after the last '/', so "a/b/Installed"
        // becomes "Installed". A path whose only '/' is at index 0 gives lastIndexOf 0 and is kept
        // whole.
        int lastIndexOf=pluginParameters.pathToInstalledFlag.LastIndexOf('/');
        string pathToInstalledFlag=lastIndexOf>0 ? pluginParameters.pathToInstalledFlag.Substring(lastIndexOf+1) : pluginParameters.pathToInstalledFlag;
        lastIndexOf=pluginParameters.pathToInstalledOSFlag.LastIndexOf('/');
        string pathToInstalledOSFlag=lastIndexOf>0 ? pluginParameters.pathToInstalledOSFlag.Substring(lastIndexOf+1) : pluginParameters.pathToInstalledOSFlag;
        bool softLoading=false;                                        //флаг, указывающий на то, что присутствуют айтемы, описывающие загрузку приложения
        bool osLoading=false;                                          //флаг, указывающий на то, что присутствуют айтемы, описывающие загрузку операционной системы
        // A flag counts only when it is present and converts to a nonzero integer. A non-numeric
        // value makes Convert.ToInt32 throw, and the outer catch then returns false. One matching
        // block anywhere in the manifest is enough to set either flag.
        foreach (var block in currentManifest.Blocks)
        {
          string flag=block.FindAdditionalFlag(pathToInstalledFlag);  //признаки обновления софта
          softLoading|=!string.IsNullOrEmpty(flag) && (Convert.ToInt32(flag)!=0);
          flag=block.FindAdditionalFlag(pathToInstalledOSFlag);       //признаки обновления операционной системы
          osLoading|=!string.IsNullOrEmpty(flag) && (Convert.ToInt32(flag)!=0);
        }

        // iniFileName points into the publish folder. newIniFileName is the same file name inside
        // the terminal folder, and it is the copy that gets pruned and measured later.
        string iniFileName=GetParametersFileName(schemaElement,FolderName,TerminalName); //файл с параметрами
        string newIniFileName=newFolderName+Path.GetFileName(iniFileName);               //путь до файла с параметрами в новом манифесте
        string simpleIniFileName=Path.GetFileName(iniFileName);                          //файл с параметрами
        List<string> otherFiles=new List<string>();

        Directory.CreateDirectory(newFolderName);            //создаём папку для нового манифеста

        bool iniFileFlag=false;                              //флаг, указывающий на то, что присутствуют  изменения в файле с параметрами
        bool manifestChanged=false;                          //флаг, указывающий на то, что нужно отобразить состояние этого файла в манифесте
        
        // All schema flags are read once here and steer the branches below. For example, with
        // SmartOSLoading set, MakeArchiveForOSLoading replaces the plain CheckOSForTerminal path.
        bool removeEmptyParamZipFiles=XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema,"RemoveEmptyParamZipFromManifest");  //по какому признаку удалять ZIP с пустыми параметрами из манифеста
        
        bool smartOSLoading=XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema,"SmartOSLoading");     //будет ли меняться ОС в зависимости от устройства
        bool smartSoftLoading=XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema,"SmartSoftLoading"); //будет ли меняться приложение в зависимости от устройства
        bool storeFilesOnDisk=XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema,"StoreFilesOnDisk");  //храним ли мы файлы на диске
        bool doNotUseFirmwareManifest=XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema,"DoNotUseFirmwareManifest"); //не создавать вложенный манифест для прошивки (for Verifone V200 and V400m)
        bool doNotUseIniFiles=XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema,"DoNotUseIniFiles"); //данная схема не использует INI файлы с параметрами

        // Built even when terminalResponse is null, which ReadTerminalResponse returns if the
        // response file is missing or unreadable.
        TerminalInfo terminalInfo=new TerminalInfo(TerminalName,terminalResponse);
                
        // Shared scratch list. The checksum helpers fill it with entry names to drop,
        // DeleteFilesFromZIP consumes it, and it is cleared before each later reuse.
        StringListInLowerCase listFileNamesForDelete=new StringListInLowerCase();      //список файлов для удаления из ZIP-архива

        //ищем файл с параметрами в списке файлов для загрузки;
        //если его нет, то создаём его с нуля используя анкету терминала
        if (PublishedFiles.Keys.Count>0)
        {
          // The parameters file is copied only if it exists, and a failed copy is only logged. The
          // checksum step then works on the terminal copy, so the published original is never
          // modified.
          if (File.Exists(iniFileName))
          {
            try
            {
              Util.CopyFileWithCheck(iniFileName,newIniFileName,true);
            }catch (Exception e)
            {
              Log.Write(e);
            }
          }
          // When the comparison returns true, the collected names are removed from the copy. If
          // that empties the archive and the RemoveEmptyParamZipFromManifest schema flag is set,
          // manifestChanged marks the ini block to be dropped later.
          iniFileFlag=CalculateParametersFilesChecksum(newIniFileName,terminalResponse,listFileNamesForDelete);
          if (iniFileFlag)
          {
            bool isEmptyZip=false;
            DeleteFilesFromZIP(newIniFileName,listFileNamesForDelete,ref isEmptyZip);
            if (removeEmptyParamZipFiles && isEmptyZip)
              manifestChanged=true; //ZIP-архив с файлом  параметров пуст и будет удалён из манифеста
          }
        }
        // Only files that request checksum verification, or the parameters file itself, are
        // processed. Files bound to a schema node get their subfolder and output name from the
        // delegates; the others use their directory relative to FolderName and their plain file
        // name.
        foreach (var publishedFileName in PublishedFiles.Keys)
        {
          PublishInfo publishInfo=PublishedFiles[publishedFileName];
          if (publishInfo.VerifyChecksum || (publishedFileName==iniFileName))
          {
            bool copyUpdates=softLoading;
            string subFolderName=null;
            if (publishInfo.Node==null)
            {
              string folderName=Path.GetDirectoryName(publishedFileName)+"\\";
              // Case-insensitive comparison. For example, FolderName "C:\pub\" and a file
              // "C:\pub\os\a.zip" give folderName "C:\pub\os\", subFolderName "os\" and
              // oldFolderName "C:\pub\os\".
              if (!folderName.Equals(FolderName,StringComparison.OrdinalIgnoreCase))
                subFolderName=folderName.Substring(FolderName.Length);
            }else
              subFolderName=OnNewSubFolderNameForFileDelegate(publishInfo.Node,publishInfo.NodeSchema);
            string oldFolderName=!String.IsNullOrEmpty(subFolderName) ? $"{FolderName}{subFolderName}" : FolderName;
            string newFileName=null;
            if (publishInfo.Node!=null)
              newFileName=newFolderName+"\\"+OnNewFileNameForBlock(publishedFileName,publishInfo.Node,publishInfo.NodeSchema,Document.Schema,NewFileNameForBlock);
            else
              newFileName=newFolderName+"\\"+Path.GetFileName(publishedFileName);
            // Looks up the archive parts both in the old location and in the terminal folder. A
            // file that exists only as parts is pruned part by part further down.
            string[] oldFileParts=GetPartFiles(oldFolderName,newFileName);             //получаем части ZIP-архива
            string[] newFileParts=GetPartFiles(newFolderName,newFileName);
            // Without soft loading, copyUpdates stays false. The file is then not copied, and
            // neither checksum comparison nor pruning happens for it.
            if (softLoading)
              copyUpdates=CopyInstallationFileIntoNewFolder(publishedFileName,publishInfo,newFileName,ftpWrapper,oldFileParts,storeFilesOnDisk);
            bool isEmptyZip=false;
            // Every part starts marked as not empty. DeleteFilesFromZIP overwrites an entry only
            // when the whole archive is missing and the parts are processed instead.
            Dictionary<string,bool> isEmptyZipParts=new Dictionary<string,bool>();
            foreach (var newFilePart in newFileParts) isEmptyZipParts.Add(newFilePart,false);
            bool canChangeManifest=false;
            try
            {
              listFileNamesForDelete.Clear();
              // The parameters file is skipped here by a suffix match on its name, because it was
              // already handled before the loop.
              if (!newFileName.EndsWith(simpleIniFileName))
                if (copyUpdates)
                  canChangeManifest=CalculateInstallationFilesChecksum(newFileName,newFileParts,terminalResponse,listFileNamesForDelete,doNotUseFirmwareManifest,doNotUseIniFiles);
              if (canChangeManifest)
                DeleteFilesFromZIP(newFileName,listFileNamesForDelete,ref isEmptyZip,isEmptyZipParts,newFileParts);
            }catch (Exception ex)
            {
              Log.Write(ex);
            }
            // The old block with the same file name supplies the checksum and size passed in, or
            // null and -1 if there is none. Its type and additional flags are copied onto the new
            // block so the install flags survive into the new manifest.
            if (canChangeManifest && !string.IsNullOrEmpty(newFileName))
            {
              BlockManifest oldBlockManifest=currentManifest.FindBlockByPath(Path.GetFileName(newFileName));
              byte[] blockChecksum=(oldBlockManifest != null ? oldBlockManifest.checksum:null);   //контрольная сумма блока
              int blockSize=(oldBlockManifest != null ? oldBlockManifest.size:-1);                //размер блока
              BlockManifest newBlockManifest=CreateNewBlockForInstallation(newFileName,newFileParts,publishInfo,isEmptyZip,isEmptyZipParts,newManifest,otherFiles,blockChecksum,blockSize);
              if (newBlockManifest!=null && oldBlockManifest!=null)
              {
                newBlockManifest.type=oldBlockManifest.type;
                newBlockManifest.additionalFlags.AddRange(oldBlockManifest.additionalFlags);
              }
            }
          }
        }
        // License handling needs the terminal response and is skipped when reading it failed.
        if (terminalResponse!=null)
          ProcessLicenseNumberInTerminalResponse(terminalResponse,newIniFileName,currentManifest);
        // false.ToString() yields "False", which MoveBlocksAndGenerateNewManifest treats as "no
        // changes" and removes the block for. The mark goes on the new block if one exists,
        // otherwise on the current one.
        if (iniFileFlag)
        {
          var blkCurr=currentManifest.FindBlockByPath(Path.GetFileName(iniFileName));
          if (blkCurr!=null)
          {
            if (manifestChanged)
            { //выставляем признак изменений в манифесте - ini-файл не будет добавлен в манифест
              var blkNew=newManifest.FindBlockByPath(Path.GetFileName(iniFileName));
              if (blkNew!=null)
                blkNew.version=(false.ToString()); //при необходимости меняем значение в  новом манифесте
              else
                blkCurr.version=(false.ToString()); //при необходимости меняем значение в уже готовом манифесте
            }
          }
          // If no new block exists for the parameters file, the current block is reused. Its size
          // and checksum are recomputed from the pruned copy, and the copy is queued in otherFiles
          // for upload.
          if ((blkCurr!=null) && (newManifest.FindBlockByPath(Path.GetFileName(iniFileName))==null))
          { //оставляем параметры в манифесте полностью, с правками
            blkCurr.size=(int)(new FileInfo(newIniFileName)).Length;
            blkCurr.checksum=CalculateChecksumForFile(newIniFileName);
            newManifest.Blocks.Add(blkCurr);
            otherFiles.Add(newIniFileName);
          }
        }else
        {
          // Without parameter changes, the current block is carried over as is, unless a new block
          // for the file already exists.
          var blkCurr=currentManifest.FindBlockByPath(Path.GetFileName(iniFileName));
          if ((blkCurr!=null) && (newManifest.FindBlockByPath(Path.GetFileName(iniFileName))==null))
          { 
            //оставляем параметры в манифесте полностью
            newManifest.Blocks.Add(blkCurr);
          }
        }
        {
          // Filled by reference in MakeArchiveForOSLoading or MakeSoftForLoading, then passed on
          // to AddVerifonePackageToParameters.
          string verifoneFolderName=null;
          if (osLoading)
          {
            // The out parameter reuses manifestChanged. If new blocks were produced and it comes
            // back true, the first block of the new manifest gets ReconnectAfterRestart=1.
            if (smartOSLoading)
            {
              //создаём архив только для изменившейся ОС
              List<BlockManifest> newBlocks=new List<BlockManifest>();
              Dictionary<string,ReleaseTxtInfo> releaseInfos=new Dictionary<string,ReleaseTxtInfo>();
              MakeArchiveForOSLoading(terminalInfo,currentManifest,newManifest,newBlocks,ref verifoneFolderName,out manifestChanged,releaseInfos);
              if (newBlocks.Count>0)
              {
                newManifest.Blocks.AddRange(newBlocks);
                if (manifestChanged)
                  newManifest.Blocks[0].additionalFlags.Add(new Pair<string,string>("ReconnectAfterRestart","1"));
              }
            }else
            {
              // On a failed OS check with a known OS block, that block is removed from
              // currentManifest. MoveBlocksAndGenerateNewManifest therefore cannot carry it over,
              // and a warning is logged and shown.
              if (!CheckOSForTerminal(terminalInfo,currentManifest,node,out var blkCurOS,out var requiredOSVersion) && (blkCurOS!=null))
              {
                currentManifest.Blocks.Remove(blkCurOS);
                string resultMessage=string.Format(Messages.Get("WrongOSForTerminal_BRAVADOR"),TerminalName,requiredOSVersion);
                Log.Write(resultMessage,Log.LogLevel.Warning);
                FirePrintMessage(resultMessage);
              }
            }
          }
          {
            if (softLoading)
            {
              // The new software block is compared with an empty parts array. If pruning empties
              // it, its version becomes "True", which later removes it from the manifest. Size and
              // checksum are recomputed only when the file size actually changed.
              if (smartSoftLoading)
              {
                //создаём выходной файл только для изменившегося приложения
                var blkNew=MakeSoftForLoading(terminalResponse,terminalInfo,currentManifest,newManifest,osLoading,ref verifoneFolderName,node,Document);
                if (blkNew!=null)
                {
                  listFileNamesForDelete.Clear();
                  bool canChangeManifest=CalculateInstallationFilesChecksum(blkNew.fileName,new string[0],terminalResponse,listFileNamesForDelete,doNotUseFirmwareManifest,doNotUseIniFiles);
                  if (canChangeManifest)
                  {
                   bool isEmptyZip=false;
                   DeleteFilesFromZIP(blkNew.fileName,listFileNamesForDelete,ref isEmptyZip); //удаляем ненужные файлы из нового манифеста
                    if (isEmptyZip)
                      blkNew.version=(true.ToString()); //выставляем признак того, что манифест пустой и его не нужно добавлять в выходной ZIP

                    int newSize=(int)(new FileInfo(blkNew.fileName)).Length; //размер нового блока
                    if (blkNew.size!=newSize)
                    { //блок изменился, размер тоже - изменяем значения контрольной суммы и размера
                      blkNew.size=newSize;
                      blkNew.checksum=CalculateChecksumForFile(blkNew.fileName);
                    }
                  }
                }
              }else
              {
                // Only the first CheckTerminalModel entry is evaluated, since every path through
                // it breaks the loop. On a mismatch with a known block, the block leaves both
                // manifests. SplitSoftForTerminal runs afterwards regardless of the result.
                string schemaPluginParameters=XmlWithSchemaDocument.GetSchemaAttribute(schemaElement,"Lanlara:PluginParameters",null);
                if (schemaPluginParameters!=null)
                {
                  var pars=ConfigMaster.Automation.Application.GetPluginParameters(schemaPluginParameters,Assembly.GetExecutingAssembly().GetName().Name);
                  foreach (var par in pars)
                    if (par.First=="CheckTerminalModel")
                    {
                      if (CheckModelInSoftForTerminal(terminalResponse,currentManifest,node,out var blkCurSoft) || (blkCurSoft==null))
                        break;
                      var blockForDelete=newManifest.FindBlockByPath(blkCurSoft.path);
                      if (blockForDelete!=null)
                        newManifest.Blocks.Remove(blockForDelete);
                      currentManifest.Blocks.Remove(blkCurSoft);
                      string resultMessage=string.Format(Messages.Get("WrongSoftModelForTerminal_BRAVADOR"),TerminalName,Messages.Get("WrongModel_BRAVADOR"));
                      Log.Write(resultMessage,Log.LogLevel.Warning);
                      FirePrintMessage(resultMessage);
                      break;
                    }
                }
                SplitSoftForTerminal(terminalResponse,currentManifest,newManifest,node);
              }
            }
            {
              // In smart OS mode, the extracted files in the temporary per-terminal folder are
              // added to the parameters first. The folder is then deleted recursively.
              if (smartOSLoading)
              {
                //удаляем временную папку с распакованными файлами верефона
                string tempOSFolder=Util.GetTempFolder($"OSes\\{TerminalName}",false);
                AddVerifonePackageToParameters(newManifest.Blocks,tempOSFolder,newIniFileName,verifoneFolderName,terminalResponse);
                Directory.Delete(tempOSFolder,true);
              }

              // FTP upload happens only after the manifest is generated. The remote terminal
              // directory is removed and recreated, then the manifest and every queued file are
              // uploaded, each failure being reported with its status.
              MoveBlocksAndGenerateNewManifest(FolderName,TerminalName,newManifest,currentManifest,newFolderName,otherFiles,ftpWrapper);
              if (ConfigPublishFolderFTPFlag && ftpWrapper!=null)
              {
                ftpWrapper.RemoveDirectory(TerminalName);
                ftpWrapper.CreateDirectory(TerminalName);
                if (!ftpWrapper.UploadFile(newFolderName+manifestFile,TerminalName+"\\"+manifestFile,out ftpStatus,true))
                  MessagesGUI.ThrowMessage("FTPUploadFileError_PubPlugin",manifestFile,ftpStatus);
                foreach (var fn in otherFiles)
                  if (!ftpWrapper.UploadFile(fn,TerminalName+"\\"+Path.GetFileName(fn),out ftpStatus,true))
                    MessagesGUI.ThrowMessage("FTPUploadFileError_PubPlugin",fn,ftpStatus);
              }
            }
          }
        }
      }catch (Exception ex)
      {
        // Any escaping exception is logged and turns the result into false. Work already written
        // to disk stays in place.
        Log.Write(ex);
        result=false;
      }
      return result;
    }
    
    /// <summary>
    /// Removes a stale copy of the response file from the terminal folder, then parses the response
    /// into a Manifest if the file exists. Parse errors are logged and give null. The outcome is
    /// logged either way, so callers must accept a null result.
    /// </summary>
    private Manifest ReadTerminalResponse(string fileName)
    {
      string manifestPath=$"{FolderName}\\{TerminalName}\\";
      Manifest terminalResponse=null;
      Log.Write(
        "%CreatingManifest%",new string[]
        {
          TerminalName,
          Path.GetFileName(fileName)
        },
        Log.LogLevel.Warning
      );
      // The directory check matters because File.Delete throws for a missing directory but does
      // nothing for a missing file.
      if (Directory.Exists(manifestPath))
        File.Delete(Path.Combine(manifestPath,Path.GetFileName(fileName)));
      try
      {
        if (File.Exists(fileName))
          terminalResponse=new Manifest(fileName,null);
      }catch (Exception ex)
      {
        Log.Write(ex);
      }
      Log.Write(
        "%ManifestFor%", new string[]
        {
          TerminalName,
          Path.GetFileName(fileName),
          (terminalResponse!=null ? Messages.Get("CreatedSuccessfully") : Messages.Get("NotCreatedTimeout")),
        },
        Log.LogLevel.Warning
      );
      if (terminalResponse==null)
        Log.Write(string.Format(Messages.Get("FileNotExists_PubPlugin"),fileName),Log.LogLevel.Warning);

      return terminalResponse;
    }

    /// <summary>
    /// Merges the old manifest into the new one by file name. Old blocks with no match are carried
    /// over, their files are copied or downloaded into the terminal folder, their path is rewritten
    /// to the bare name, and the file is queued in otherFiles. Matched blocks whose version is
    /// "True" or "False" are dropped, and their flags move to the first remaining block or to an
    /// Unknown placeholder. Errors are logged per block, and at least one block always exists
    /// before Generate runs.
    /// </summary>
    private static void MoveBlocksAndGenerateNewManifest(string folderName,string terminalName,Manifest newManifest,
      Manifest oldManifest,string newFolderName,List<string> otherFiles,Lanlara.Xml.FTPWrapper ftpWrapper
    )
    {
      System.Net.FtpStatusCode ftpStatus;
      foreach (var block in oldManifest.Blocks)
      {
        try
        {
          string blockFileName=Path.GetFileName(block.path);
          var blk=newManifest.FindBlockByPathFileNameOnly(blockFileName);        //ищем такой же по имени файл в новом манфесте
          if (blk==null)
          {
            newManifest.Blocks.Add(block);
            if (!string.IsNullOrEmpty(block.path))
            {
              // The attributes are reset to Archive before deleting, because File.Delete throws on
              // a read-only file.
              if (File.Exists(newFolderName+blockFileName))
              {
                File.SetAttributes(newFolderName+blockFileName,FileAttributes.Archive);
                File.Delete(newFolderName+blockFileName);
              }
              // The static FTP setting is read here, since this static method has no access to the
              // instance flag.
              if (PublishPluginSettings.ConfigPublishFolderFTPFlag && ftpWrapper!=null)
              {
                if (!ftpWrapper.DownloadFile(block.path,newFolderName+blockFileName,out ftpStatus))
                  MessagesGUI.ThrowMessage("FTPDownloadFileError_PubPlugin",block.path,ftpStatus);
              }else
                Util.CopyFileWithCheck(folderName+block.path,newFolderName+blockFileName);
              // This rewrites the path on the old manifest's block object, which is the same
              // object just added to the new manifest.
              block.path=blockFileName;
              otherFiles.Add(newFolderName+blockFileName);
            }
          }else
          {
            // A version of "True" or "False" is the no-change mark set earlier, for an emptied
            // archive or for parameters that were dropped.
            if ((blk.version==bool.TrueString) || (blk.version==bool.FalseString))
            {  //нет никаких изменений для обновления терминала, удаляем блок из манифеста
              Log.Write(
                string.Format(Messages.Get("RemoveBlockFromManifest_BelveLix"),"block.version="+blk.version),
                Log.LogLevel.Information
              );
              newManifest.Blocks.Remove(blk);
              // Keeps the flags of the removed block, such as ReconnectAfterRestart, so the
              // terminal still receives them.
              if (newManifest.Blocks.Count>0)
                newManifest.Blocks[0].additionalFlags.AddRange(blk.additionalFlags);
              else
              {
                //вдруг в манифесте не осталось блоков
                BlockManifest add=new BlockManifest {type=(int)BlockManifest.BlockType.Unknown};
                add.additionalFlags.AddRange(blk.additionalFlags);
                newManifest.Blocks.Add(add);
              }
            }
          }
        }catch (Exception ex)
        {
          Log.Write(ex);
        }
      }
      if (newManifest.Blocks.Count==0)
      {
        BlockManifest add=new BlockManifest {type=(int)BlockManifest.BlockType.Unknown};
        newManifest.Blocks.Add(add);
      }
      newManifest.Generate(newFolderName,terminalName);
    }

    /// <summary>
    /// Names ending in '/' or '\' are treated as folders and stored without the trailing separator.
    /// The whole archive is pruned when it exists, otherwise each part file is. isEmptyZip is left
    /// unchanged in the parts case. Errors are logged, not rethrown.
    /// </summary>
    private void DeleteFilesFromZIP(
      string newFileName,
      StringListInLowerCase fileNamesForDeleting,
      ref bool isEmptyZip,
      Dictionary<string,bool> isEmptyZipParts=null,
      string[] partFiles=null
    )
    {
      try
      {
        List<string> foldersForDelete=new List<string>();
        foreach (string sfd in fileNamesForDeleting)
        {
          if ((sfd[sfd.Length-1]=='/') || (sfd[sfd.Length-1]=='\\'))
            foldersForDelete.Add(sfd.Remove(sfd.Length-1));
        }
        if (File.Exists(newFileName))
          isEmptyZip=DeleteFilesFromZIPHelper(newFileName,fileNamesForDeleting,foldersForDelete);
        else if (partFiles!=null && partFiles.Length>0)
          foreach (var partFile in partFiles)
            isEmptyZipParts[partFile]=DeleteFilesFromZIPHelper(partFile,fileNamesForDeleting,foldersForDelete);
      }catch (Exception ex)
      {
        Log.Write(ex);
      }
    }

    /// <summary>
    /// Deletes entries named in the list, and entries under a listed folder: the lowercased name
    /// must start with the folder and be followed directly by a separator. So "cfg" matches
    /// "cfg/a.ini" but not "cfg2/a.ini". An archive that was already empty returns true without
    /// being updated.
    /// </summary>
    private bool DeleteFilesFromZIPHelper(string zipFileName,StringListInLowerCase fileNamesForDeleting,List<string> foldersForDelete)
    {
      using (ZipFile parameterFile=new ZipFile(zipFileName))
      {
        if (parameterFile.Count>0)
        {
          parameterFile.BeginUpdate();
          // SharpZipLib applies the deletions only at CommitUpdate, so indexing by i stays valid
          // while entries are marked inside the loop.
          for (int i=0;i<parameterFile.Count;i++)
          {
            ZipEntry ze=parameterFile[i];
            if (fileNamesForDeleting.Contains(ze.Name))
            {
              parameterFile.Delete(ze);
              continue;
            }
            if (foldersForDelete.Count>0)
            {
              foreach (string fd in foldersForDelete)
              {
                if (ze.Name.ToLower().StartsWith(fd))
                {
                  if ((ze.Name[fd.Length]=='/') || (ze.Name[fd.Length]=='\\'))
                  {
                    parameterFile.Delete(ze);
                    break;
                  }
                }
              }
            }
          }
          parameterFile.CommitUpdate();
        }
        return (parameterFile.Count==0);
      }
    }

    /// <summary>
    /// Routes an uploaded file by its extension, compared case-insensitively: ".rpt" goes to report
    /// processing and ".log" to log processing. With FTP enabled, a fresh FTPWrapper with the
    /// progress callbacks is handed to Loader.FTPWatcherExtractFile along with the handler;
    /// otherwise the local file is processed directly. Other extensions are ignored, and any
    /// exception is logged.
    /// </summary>
    static void Loader_OnFileUploaded(DocumentProxy doc,string fileName)
    {
      try
      {
        var ext=Path.GetExtension(fileName);
        if (ext!=null && ext.ToLower().Equals(".rpt"))
        {
          if (PublishPluginSettings.ConfigPublishFolderFTPFlag)
          {
            Lanlara.Xml.FTPWrapper ftpWrapper=new FTPWrapper(PublishPluginSettings.ConfigPublishFolderFTPAddressPort,PublishPluginSettings.ConfigPublishFolderFTPLogin,PublishPluginSettings.ConfigPublishFolderFTPPassword);
            ftpWrapper.OnFileDownloaded+=PrintFTPDownloadingMessage;
            ftpWrapper.OnFileUploaded+=PrintFTPUploadingMessage;
            Loader.FTPWatcherExtractFile(ftpWrapper,fileName,ProcessReportFileHandler,doc);
          }else
            ProcessReportFile(doc,fileName);
        }else if (ext!=null && ext.ToLower().Equals(".log"))
        {
          if (PublishPluginSettings.ConfigPublishFolderFTPFlag)
          {
            Lanlara.Xml.FTPWrapper ftpWrapper=new FTPWrapper(PublishPluginSettings.ConfigPublishFolderFTPAddressPort,PublishPluginSettings.ConfigPublishFolderFTPLogin,PublishPluginSettings.ConfigPublishFolderFTPPassword);
            ftpWrapper.OnFileDownloaded+=PrintFTPDownloadingMessage;
            ftpWrapper.OnFileUploaded+=PrintFTPUploadingMessage;
            Loader.FTPWatcherExtractFile(ftpWrapper,fileName,ProcessLogFileHandler,doc,true);
          }else
            ProcessLogFile(doc,fileName);
        }
      }catch (Exception ex)
      {
        Log.Write(ex);
      }
    }
  }
}
