/*
 * Handles log and report files that terminals send back, and writes what they report into the
 * terminal's record in the configuration document. For a log file, the terminal id is taken from
 * the folder name just before a "\I\1" segment, and that terminal's upload-logs flag is reset to
 * the enumeration value for "0". For a report file, the id is the file name, and the parsed upload
 * results drive several things: the installed flags and load timestamps, the main manifest
 * (rewritten locally or over FTP), and the serial number, key status, software version and
 * returned values. Each of these updates goes to the server document and, when no publish server
 * is used, is mirrored into the client document shown in the tree. A partial terminal node is
 * loaded under a lock on doc.Xml and freed in a finally block. Value changes made off the UI
 * thread are sent to the tree control through Invoke, and only changes to the server node cause a
 * save to the database and a refresh of the selected tree node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml;
using System.Xml.Schema;
using System.Security.Cryptography;
using CAnchor = Lanlara.Xml.CAnchor;
using DocumentProxyApp = Lanlara.ConfigMaster.Automation.DocumentProxy;
using ConfigMasterAutomationSettings = Lanlara.ConfigMaster.Automation.Settings;
using Lanlara.ConfigMaster.Attributes;
using System.Windows.Forms;
using Lanlara.ConfigMaster.Automation;
using Lanlara.BelveLix;
using Lanlara.BelveLix.Models;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using UploadResults = Lanlara.PublishLibrary.Logger.UploadResults;
using Lanlara.PublishPlugIn;
using Lanlara.Xml;
using Lanlara.XmlTree;
using PublishPluginSettingsApp = Lanlara.PublishLibrary.PublishPluginSettings;

namespace Lanlara.BelveLix
{
  using Messages = Lanlara.Xml.Messages;

  /// <summary>
  /// Summary description for BRAVADORPublisher2.
  /// </summary>
  public partial class BRAVADORPublisher2 : TLVFileGenerator
  {
    /// <summary>
    /// Вызывается при проверке изменения даты и времени в Log файле.
    /// </summary>
    /// <param name="fileName">Наименование Log файла</param>
    /// <param name="folderName">Наименование папки с Log-файлами</param>
    private static void ProcessLogFileHandler(string fileName, string folderName, DocumentProxyApp doc)
    {
      // The two strings are joined with no separator added, so folderName must already end with a
      // backslash.
      ProcessLogFile(doc, folderName + fileName);
    }

    /// <summary>
    /// The terminal id is the path segment right before "\I\1". For "C:\Logs\T123\I\1.log", index
    /// points at "\I\1", LastIndexOf finds the backslash before "T123", and the substring is
    /// "T123".
    /// </summary>
    private static void ProcessLogFile(DocumentProxyApp doc, string fileName)
    {
      int index = fileName.IndexOf("\\I\\1", StringComparison.Ordinal);
      string terminalId = "";
      if (index != -1)
      {
        int slashPos = fileName.LastIndexOf('\\', index - 1);
        if (slashPos != -1)
        {
          terminalId = fileName.Substring(slashPos + 1, index - slashPos - 1);
        }
      }
	  
      // When no terminal matches the id, the method does nothing.
      XmlNodeCM terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalId);
      if (terminalNode != null)
      {
        // Records whether this call loaded the node, so the finally block frees only what it
        // loaded.
        bool isPartial = false;
        try
        {
          PluginParametersInfo pluginParameters = new PluginParametersInfo();
          // Fills pluginParameters with the flag paths set in the terminal's schema element;
          // pathToUploadLogsFlag is read just below.
          BRAVADORHelpers.ParsePluginParameters(doc.GetSchemaElement(terminalNode), pluginParameters);
		  
          //Помещаем документ в обычную форму.
          if (XmlWithSchemaDocument.IsPartialNode(terminalNode))
          {
            // Loading is done under a lock on doc.Xml so that other handlers sharing the document
            // cannot change it at the same time; terminalNode is passed by ref and comes back
            // pointing at the loaded node.
            lock (doc.Xml)
            {
              doc.LoadNodeAndReferenced(terminalNode.ParentNode, ref terminalNode);
            }
            isPartial = true;
          }

          // The flag path is relative to the terminal node. Here a missing flag node is left
          // alone, whereas SetInstallFlagHelper creates missing nodes from the schema.
          XmlNodeCM flagNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParameters.pathToUploadLogsFlag);
          if (flagNode != null)
          {
            // The log line shows the flag name, its old text and the enumeration name that "0"
            // maps to.
            string description = string.Format(Messages.Get("ReportFileSetNewValue_BRAVADOR"),
                flagNode.Name, flagNode.InnerText,
                XmlWithSchemaDocument.GetEnumerationName("0", doc.GetSchemaElement(flagNode)));
            Log.Write(description, Log.LogLevel.Trace);
            // The value is written every time, with no check against the current text. When the
            // tree control lives on another thread, the write runs on that thread through Invoke.
            if (TerminalLoading.Plugin != null && TerminalLoading.Plugin.Tree.InvokeRequired)
              TerminalLoading.Plugin.Tree.Invoke((MethodInvoker)(() => doc.SetInnerText(flagNode, XmlWithSchemaDocument.GetEnumerationName("0", doc.GetSchemaElement(flagNode)), true, false)));
            else
              doc.SetInnerText(flagNode, XmlWithSchemaDocument.GetEnumerationName("0", doc.GetSchemaElement(flagNode)), true, false);
          }

        }
        finally
        {
          // Frees the node only when it was loaded above, even if a step in between threw.
          if(isPartial)
          {
            lock(doc.Xml)
            {
              doc.FreeNode(terminalNode);
            }
          }
        }
      }
    }

    /// <summary>
    /// As with log files, folderName must end with a separator for the join to give a valid path.
    /// </summary>
    private static void ProcessReportFileHandler(string fileName, string folderName, DocumentProxyApp doc)
    {
      ProcessReportFile(doc, folderName + fileName);
    }

    /// <summary>
    /// Any exception inside is logged and not rethrown, so one bad report does not stop the caller.
    /// The terminal node is still freed afterwards when it was loaded here.
    /// </summary>
    private static void ProcessReportFile(DocumentProxyApp doc, string fileName)
    {
      // These are declared outside the try so that the finally block can free the node.
      string terminalId = null;
      XmlNodeCM terminalNode = null;
      bool isPartial = false;
	  
      try
      {
        string description = string.Format(Messages.Get("ReportFileProcessing_BRAVADOR"), fileName);
        Log.Write(description, Log.LogLevel.Debug);

        bool separateFolder = false;
        // Of the forced schema settings, only SeparatePublishFolderForTerminal is read; if it
        // appears more than once, the last entry wins.
        List<Pair<string, Pair<string, bool>>> forcedSettings = XmlWithSchemaDocument.GetForcedSettings(doc.Schema);
        foreach (Pair<string, Pair<string, bool>> s in forcedSettings)
          switch (s.First)
          {
            case "SeparatePublishFolderForTerminal":
              separateFolder = ConfigMasterAutomationSettings.IsTRUEstring(s.Second.First);
              break;
          }

        // The report's file name without extension is the terminal id; for example
        // "C:\Rep\T123.xml" gives "T123".
        terminalId = Path.GetFileNameWithoutExtension(fileName);
        // With a separate folder per terminal the result is the publish folder plus "T123\",
        // otherwise the publish folder alone; both end in a backslash.
        string configPublishFolder = PublishPluginSettingsApp.ConfigPublishFolder + '\\' +
                                     (separateFolder ? terminalId + '\\' : "");

        // Slashes are normalised and leading backslashes removed, except for a network path like
        // "\\server\share\x", which keeps them and stays rooted.
        fileName = fileName.Replace('/', '\\');
        if (!fileName.StartsWith("\\\\", StringComparison.Ordinal))
          fileName = fileName.TrimStart(new []{'\\'});
        // Set to true when any update to the server node changes a value; it decides whether the
        // node is saved to the database.
        bool generatePKCS7Flag = false;

        // A rooted path with a directory keeps its own folder for manifests, so "C:\Rep\T123.xml"
        // gives "C:\Rep\". A bare name such as "T123.xml" falls back to the publish folder.
        string pkcs7Folder = !String.IsNullOrEmpty(Path.GetDirectoryName(fileName)) && Path.IsPathRooted(fileName) ?
                             Path.GetDirectoryName(fileName) + '\\' : configPublishFolder + '\\';
        
        // The same test picks the absolute report path that UploadResults is built from.
        string absoluteFileName = !String.IsNullOrEmpty(Path.GetDirectoryName(fileName)) && Path.IsPathRooted(fileName) ? fileName
                                  : configPublishFolder + '\\' + fileName;

        // UploadResults gives access to the report's contents; its IsFilesLoaded and
        // AdditionalFlags are used below.
        UploadResults results = new UploadResults(doc, absoluteFileName);
        
        terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalId);
        // Only a terminal that is found and partial needs loading; a missing terminal skips every
        // node update, but the manifest steps can still run.
        if(terminalNode != null && XmlWithSchemaDocument.IsPartialNode(terminalNode))
        {
          //Помещаем документ в обычную форму.
          lock(doc.Xml)
          {
            doc.LoadNodeAndReferenced(terminalNode.ParentNode, ref terminalNode);
          }
          isPartial = true;
        }

        // The terminal's full path in the server document is used to find the same node in the
        // client document, so the changes can be mirrored where the tree shows them.
        var fullNodePath = terminalNode != null ? XmlWithSchemaDocument.GetFullNodePathStatic(terminalNode, doc.GetSchemaElement(terminalNode), true) : null;
        var clientDoc = new DocumentProxyApp(TerminalLoading.Document);
        var clientNode = fullNodePath != null ? clientDoc.GetNodeByPath(clientDoc.Xml, fullNodePath) : null;
        // Manifest handling and install flags are dealt with only when the results report loaded
        // files.
        if (results.IsFilesLoaded())
        {
          // When the client call below runs, its out values replace the ones from the server call.
          bool isSoftwareLoaded = false,
               isOSLoaded = false;
          PluginParametersInfo pluginParameters = new PluginParametersInfo();
          BRAVADORHelpers.ParsePluginParameters(doc.GetSchemaElement(terminalNode), pluginParameters);
          // Проверяем в основном манифесте флаг необходимости перезагрузки после установки
          string mainManifestName = terminalId + ".mnf";
          // The main manifest is read from pkcs7Folder, the same folder the FTP download and later
          // regeneration use.
          string mainManifestPath = pkcs7Folder + '\\' + mainManifestName;
          // Taken from the first manifest block with a non-empty ReconnectAfterRestart flag: "1"
          // means true and any other value false. It stays false when the local manifest does not
          // exist.
          bool reconnectAfterRestart = false;
          if (File.Exists(mainManifestPath))
          {
            Manifest mainManifest = new Manifest(mainManifestPath);
            foreach (BlockManifest blockManifest in mainManifest.Blocks)
            {
              string reconnectAfterRestartFlag = blockManifest.FindAdditionalFlag("ReconnectAfterRestart");
              if (!String.IsNullOrEmpty(reconnectAfterRestartFlag))
              {
                reconnectAfterRestart = reconnectAfterRestartFlag == "1";
                break;
              }
            }
          }
          if (terminalNode != null)
          {
            // Only the server call adds to generatePKCS7Flag; the client call's return value is
            // discarded, so mirrored changes never trigger a database save.
            generatePKCS7Flag |= SetInstallFlags(doc, terminalNode, terminalId, reconnectAfterRestart, results, pluginParameters, out isSoftwareLoaded, out isOSLoaded);
            if(!PublishPluginSettingsApp.IsUsePublishServer && clientNode != null) // если не используется элемент TerminalPublishServer
            {
              SetInstallFlags(clientDoc, clientNode, terminalId, reconnectAfterRestart, results, pluginParameters, out isSoftwareLoaded, out isOSLoaded);
            }
          }
          // In FTP mode the main manifest is downloaded into pkcs7Folder. This happens after the
          // reconnect flag was read from any local copy, and the copy downloaded here is the one
          // parsed below.
          if (PublishPluginSettingsApp.ConfigPublishFolderFTPFlag)
          {
            FTPWrapper ftpWrapper = new FTPWrapper(PublishPluginSettingsApp.ConfigPublishFolderFTPAddressPort, 
              PublishPluginSettingsApp.ConfigPublishFolderFTPLogin, PublishPluginSettingsApp.ConfigPublishFolderFTPPassword);
            Log.Write("%FTPDownloadFile_PubPlugin%", new string[] {mainManifestName}, Log.LogLevel.Debug);
            // This is just an initial value; DownloadFile overwrites it through the out parameter.
            System.Net.FtpStatusCode statusCode = new System.Net.FtpStatusCode();
            if (!ftpWrapper.DownloadFile(mainManifestName, pkcs7Folder + mainManifestName, out statusCode))
            {
              MessagesGUI.ThrowMessage("FTPDownloadFileError_PubPlugin", new object[] { mainManifestName, statusCode });
            }
          }
          // The manifest is rewritten only when software or OS files were installed.
          if (isSoftwareLoaded || isOSLoaded)
          {
            Manifest loadedFilesManifest = new Manifest(pkcs7Folder + '\\' + mainManifestName);
            Manifest updatedManifest = new Manifest();
            
            // Only the last segment of each flag path is compared with the manifest's flag names,
            // so "Status/Installed" becomes "Installed". Because the test is slashIdx > 0, a path
            // whose only slash comes first is kept whole.
            int slashIdx = pluginParameters.pathToInstalledFlag.LastIndexOf('/');
            string pathToInstalledFlag = slashIdx > 0 ? pluginParameters.pathToInstalledFlag.Substring(slashIdx + 1) : pluginParameters.pathToInstalledFlag;
            slashIdx = pluginParameters.pathToInstalledOSFlag.LastIndexOf('/');
            string pathToInstalledOSFlag = slashIdx > 0 ? pluginParameters.pathToInstalledOSFlag.Substring(slashIdx + 1) : pluginParameters.pathToInstalledOSFlag;
            // Flag names match case-insensitively. The installed flag is reset to "0", and the OS
            // flag is reset only when no reconnect after restart is required.
            foreach (BlockManifest block in loadedFilesManifest.Blocks)
            {
              for(int i=0;i<block.additionalFlags.Count;i++)
              {
                Pair<string, string> flag = block.additionalFlags[i];
                if(string.Equals(flag.First, pathToInstalledFlag, StringComparison.OrdinalIgnoreCase) && isSoftwareLoaded)
                {
                  flag.Second = "0";
                  block.additionalFlags[i] = flag;
                }
                else if(string.Equals(flag.First, pathToInstalledOSFlag, StringComparison.OrdinalIgnoreCase) && isOSLoaded && !reconnectAfterRestart)
                {
                  flag.Second = "0";
                  block.additionalFlags[i] = flag;
                }
              }
              // Every block is copied into the new manifest whether or not its flags changed;
              // installed blocks are removed afterwards.
              updatedManifest.Blocks.Add(block);
            }
            if (isSoftwareLoaded)
            {
              // The block for the newly installed software is removed so the manifest no longer
              // lists it.
              var newInstalledSoftNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParameters.pathToInstalledSoftName);
              if (newInstalledSoftNode != null)
              {
                string newInstalledSoftName = Path.GetFileName(newInstalledSoftNode.InnerText);
                // The node's file name is run through OnNewFileNameForBlock so that it matches the
                // block name used in the manifest.
                newInstalledSoftName = TLVFileGenerator.OnNewFileNameForBlock(newInstalledSoftName, newInstalledSoftNode, doc.GetSchemaElement(newInstalledSoftNode), doc.Schema, null);

                BlockManifest installedBlock = updatedManifest.FindBlockByPathFileNameOnly(newInstalledSoftName);
                if (installedBlock != null)
                {
                  Log.Write(string.Format(Messages.Get("RemoveBlockFromManifest_BelveLix"), "ProcessReportFile"),
                            Log.LogLevel.Trace);
                  updatedManifest.Blocks.Remove(installedBlock);
                }
                else
                {
                  // When no block carries the full name, the names GetPartFiles returns for the
                  // folder pkcs7Folder + terminalId are looked up, and each matching block is
                  // removed.
                  string[] partFiles = GetPartFiles(pkcs7Folder + terminalId, newInstalledSoftName);
                  foreach (string partFile in partFiles)
                  {
                    installedBlock = updatedManifest.FindBlockByPathFileNameOnly(partFile);
                    if (installedBlock != null)
                    {
                      Log.Write(string.Format(Messages.Get("RemoveBlockFromManifest_BelveLix"), "ProcessReportFile"),
                                Log.LogLevel.Trace);
                      updatedManifest.Blocks.Remove(installedBlock);
                    }
                  }
                }
              }
            }
            if (isOSLoaded)
            {
              var newInstalledOSNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParameters.pathToInstalledOSName);
              // The OS block is removed under the same condition as its flag reset, so with a
              // pending reconnect the OS entry stays in the manifest.
              if (newInstalledOSNode != null && !reconnectAfterRestart)
              {
                string newInstalledOSName = Path.GetFileName(newInstalledOSNode.InnerText);
                newInstalledOSName = TLVFileGenerator.OnNewFileNameForBlock(newInstalledOSName, newInstalledOSNode, doc.GetSchemaElement(newInstalledOSNode), doc.Schema, null);            

                BlockManifest installedBlock = updatedManifest.FindBlockByPathFileNameOnly(newInstalledOSName);
                if (installedBlock != null)
                {
                  Log.Write(string.Format(Messages.Get("RemoveBlockFromManifest_BelveLix"), "ProcessReportFile"),
                            Log.LogLevel.Trace);
                  updatedManifest.Blocks.Remove(installedBlock);
                }
              }
            }
            // Writes the rewritten manifest into pkcs7Folder for this terminal; in FTP mode this
            // is the file uploaded just below.
            updatedManifest.Generate(pkcs7Folder, terminalId);
            if (PublishPluginSettingsApp.ConfigPublishFolderFTPFlag)
            {
              FTPWrapper ftpWrapper = new FTPWrapper(PublishPluginSettingsApp.ConfigPublishFolderFTPAddressPort,
                PublishPluginSettingsApp.ConfigPublishFolderFTPLogin, PublishPluginSettingsApp.ConfigPublishFolderFTPPassword);
              Log.Write("%FTPUploadFile_PubPlugin%", new string[] { mainManifestName }, Log.LogLevel.Debug);
              System.Net.FtpStatusCode statusCode = new System.Net.FtpStatusCode();
              if (!ftpWrapper.UploadFile(pkcs7Folder + mainManifestName, out statusCode))
              {
                MessagesGUI.ThrowMessage("FTPUploadFileError_PubPlugin", new object[] {mainManifestName, statusCode});
              }
              // In FTP mode the local copy is deleted after the upload.
              File.Delete(pkcs7Folder + mainManifestName);
            }
            
          }
        }

        // These updates run whether or not files were loaded, as long as the terminal exists.
        if (terminalNode != null)
        {
          generatePKCS7Flag |= SetSerialNumber(doc, terminalNode, results);
          generatePKCS7Flag |= SetWKeysStatus(doc, terminalNode);
          generatePKCS7Flag |= SetSoftwareVersion(doc, terminalNode, results);
          generatePKCS7Flag |= SetReturnValueFromTerminal(doc, terminalNode, results);
          // The client document gets the same values, but their return values are ignored for
          // saving.
          if (!PublishPluginSettingsApp.IsUsePublishServer && clientNode != null) // если не используется элемент TerminalPublishServer
          {
            SetSerialNumber(clientDoc, clientNode, results);
            SetWKeysStatus(clientDoc, clientNode);
            SetSoftwareVersion(clientDoc, clientNode, results);
            SetReturnValueFromTerminal(clientDoc, clientNode, results);
          }
        }

        // A save happens only when a server value changed and the node is still attached to a
        // parent.
        if (generatePKCS7Flag && terminalNode != null && terminalNode.ParentNode != null)
        {
          // The anchor identifies the database record. If it is empty, nothing is saved, but the
          // tree refresh below is still considered.
          CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(terminalNode, true);
          if (!anchor.IsEmpty())
          {
            // записываем изменения флагов в БД, с пересчетом подписи
            doc.SaveNodeToDB(anchor, null, true, false);
            Log.Write(@"%NodeUpdated_BelveLix%", new[] { terminalId }, Log.LogLevel.Trace);
          }

          if (TerminalLoading.Plugin != null && TerminalLoading.Plugin.Tree != null)
          {
            // Only the client node's tree entry is refreshed, and only when it is the one
            // currently selected, so the view shows the new values.
            TreeNode refreshTreeNode = TerminalLoading.Plugin.Tree.FindTreeNode(clientNode);
            //Сравнение по ссылкам.
            if (refreshTreeNode != null && TerminalLoading.Plugin.Tree.SelectedNode == refreshTreeNode)
            {
              if (TerminalLoading.Plugin.Tree.InvokeRequired)
                TerminalLoading.Plugin.Tree.Invoke((MethodInvoker) (() => TerminalLoading.Application.Window.RefreshCurrentNode()));
              else
                TerminalLoading.Application.Window.RefreshCurrentNode();
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Exceptions are only logged here; the finally block still frees the node.
        Log.Write(ex);
      }
      finally
      {
        // Frees the node that this call loaded, under the same lock used to load it.
        if (isPartial)
        {
          lock (doc.Xml)
          {
            doc.FreeNode(terminalNode);
          }
        }
      }
    }

    /// <summary>
    /// Two separate steps: it resets the flag at pathToFlag and stamps the time at
    /// pathToLoadedDateTime, and a null or empty path skips that step. Either node is created from
    /// its schema default when missing. Returns true if the flag changed or a time was stamped; on
    /// an exception it logs it and returns what it had reached so far.
    /// </summary>
    private static bool SetInstallFlagHelper(DocumentProxyApp doc, XmlNodeCM terminalNode, string pathToFlag, string pathToLoadedDateTime)
    {
      bool result = false;
      try
      {
        if (!String.IsNullOrEmpty(pathToFlag))
        {
          var flagNode = XmlWithSchemaDocument.GetNode(terminalNode, pathToFlag);
          if (flagNode == null)
          {
            XmlSchemaElement flagSchemaNode = XmlWithSchemaDocument.GetSchemaChild(doc.GetSchemaElement(terminalNode), pathToFlag);
            if (flagSchemaNode != null)
            {
              var flagNodeParent = terminalNode;
              if (pathToFlag.Contains("/") || pathToFlag.Contains("\\"))
              {
                // The full split path, including its last segment, is passed in, and the node this
                // returns becomes the parent of the new flag node.
                flagNodeParent = doc.CreateIntermediateNodesEx(terminalNode, pathToFlag.Split(new[] { '\\', '/' }));
              }
              flagNode = doc.CreateDefaultXmlNode(flagSchemaNode);
              flagNodeParent.AppendChild(flagNode);
            }
          }

          if (flagNode != null)
          {
            // Falls back to the literal "0" when the schema defines no enumeration name for "0".
            string newInnerTextValue = XmlWithSchemaDocument.GetEnumerationName("0", doc.GetSchemaElement(flagNode));
            if (newInnerTextValue == null)
              newInnerTextValue = "0";
            // The value is written only when it differs, so a flag that is already reset does not
            // count as a change.
            if (flagNode.InnerText != newInnerTextValue)
            {
              string description = String.Format(Messages.Get("ReportFileSetNewValue_BRAVADOR"),
                                                 flagNode.Name, flagNode.InnerText, newInnerTextValue);
              Log.Write(description, Log.LogLevel.Trace);
              if (TerminalLoading.Plugin != null && TerminalLoading.Plugin.Tree.InvokeRequired)
                TerminalLoading.Plugin.Tree.Invoke((MethodInvoker)(() => doc.SetInnerText(flagNode, newInnerTextValue, false, false)));
              else
                doc.SetInnerText(flagNode, newInnerTextValue, false, false);
              result = true;
            }
          }
        }
        if (!String.IsNullOrEmpty(pathToLoadedDateTime))
        {
          var loadedDateTimeNode = XmlWithSchemaDocument.GetNode(terminalNode, pathToLoadedDateTime);
          if (loadedDateTimeNode == null)
          {
            XmlSchemaElement loadedDateTimeSchemaNode = XmlWithSchemaDocument.GetSchemaChild(doc.GetSchemaElement(terminalNode), pathToLoadedDateTime);
            if (loadedDateTimeSchemaNode != null)
            {
              var loadedDateTimeNodeParent = terminalNode;
              if (pathToLoadedDateTime.Contains("/") || pathToLoadedDateTime.Contains("\\"))
              {
                loadedDateTimeNodeParent = doc.CreateIntermediateNodesEx(terminalNode, pathToLoadedDateTime.Split(new[] { '\\', '/' }));
              }
              loadedDateTimeNode = doc.CreateDefaultXmlNode(loadedDateTimeSchemaNode);
              loadedDateTimeNodeParent.AppendChild(loadedDateTimeNode);            
            }
          }

          if (loadedDateTimeNode != null)
          {
            // The "g" format is the current culture's short date with short time, so the stamp has
            // minute resolution and its layout depends on the machine's settings.
            string newInnerTextValue = DateTime.Now.ToString("g");
            string description = String.Format(Messages.Get("ReportFileSetNewValue_BRAVADOR"),
                                               loadedDateTimeNode.Name, loadedDateTimeNode.InnerText,
                                               newInnerTextValue);
            Log.Write(description, Log.LogLevel.Trace);
            if (TerminalLoading.Plugin != null && TerminalLoading.Plugin.Tree.InvokeRequired)
              TerminalLoading.Plugin.Tree.Invoke((MethodInvoker)(() => doc.SetInnerText(loadedDateTimeNode, newInnerTextValue, false, false)));
            else
              doc.SetInnerText(loadedDateTimeNode, newInnerTextValue, false, false);
            // A time stamp always counts as a change, even when the text comes out the same.
            result = true;
          }
        }
      }
      catch (Exception ex)
      {
        Log.Write(ex);
      }
      return result;
    }

    /// <summary>
    /// Copies each name/value pair from the report's additional flags into the terminal. A name can
    /// be a path, a child name, or "tag_id", which picks a nested node by its schema id. Values are
    /// written only to nodes whose schema has Lanlara:ReturnValueAfterLoading set, and the method
    /// returns true when any text changed.
    /// </summary>
    private static bool SetReturnValueFromTerminal(DocumentProxyApp doc, XmlNodeCM terminalNode, UploadResults results)
    {
      bool result = false;
      foreach (var flag in results.AdditionalFlags)
      {
        var containsPath = flag.First.IndexOfAny(new[] { '\\', '/' }) != -1;
        var node = containsPath ? XmlWithSchemaDocument.GetNode(terminalNode, flag.First) : XmlWithSchemaDocument.GetChildByName(terminalNode, flag.First);
        if (node == null)
        {
          if (!containsPath)
          {
            // For "Terminal_42" the split gives ["Terminal", "42"]. Only the first two parts are
            // used, so in "A_B_C" the "C" is ignored.
            if (flag.First.Contains("_"))
            {
              // {tag}_{xpath-value} -  определение нужной ноды (терминла) по указанному атрибуту
              var flagData = flag.First.Split(new[] {'_'}); 
              // Only nodes whose schema carries Lanlara:ReturnValueAfterLoading are candidates for
              // the tag and id match.
              var processedTerminals = XmlWithSchemaDocument.GetNodesWithSchemaAttribute(terminalNode, doc.GetSchemaElement(terminalNode),
                                                                       "Lanlara:ReturnValueAfterLoading", true);
              foreach (var processedTerminal in processedTerminals)
              {
                if (flagData[0] == processedTerminal.First.Name)
                {
                  var processedTerminalSchemaNode = doc.GetSchemaElement(processedTerminal.First);
                  // проверяем id
                  var terminalId = doc.GetSchemaAttributeInternal(processedTerminalSchemaNode, "id", null) ?? doc.GetSchemaAttributeInternal(processedTerminalSchemaNode, "Id", null);
                  if (terminalId == null)
                  {
                    //если в схеме не указано id в нижнем регистре, проверяем set
                    var attributes = SchemeAttributes.ExtractSetAttributes(processedTerminalSchemaNode);
                    if (attributes != null)
                    {
                      foreach (var attribute in attributes)
                      {
                        if (attribute.First.Equals("Id", StringComparison.OrdinalIgnoreCase))
                        {
                          terminalId = attribute.Second;
                          break;
                        }
                      }
                    }
                  }
                  // The id match is exact and case-sensitive; the first candidate that matches
                  // wins.
                  if (terminalId != null && terminalId == flagData[1])
                  {
                    node = processedTerminal.First;
                    break;
                  }
                }
              }
            }
            else
            {
              // A plain name with no underscore creates the child only when the schema marks it as
              // a return value.
              XmlSchemaElement schemaNode = XmlWithSchemaDocument.GetSchemaChild(doc.GetSchemaElement(terminalNode), flag.First);
              if (schemaNode != null && doc.GetSchemaAttributeInternal(schemaNode, "Lanlara:ReturnValueAfterLoading", false))
              {
                node = doc.CreateDefaultXmlNode(schemaNode);
                terminalNode.AppendChild(node);
              }
            }
          }
          else
          {
            // For a path, the last segment must equal the schema element's name before the
            // intermediate nodes and the flag node are created.
            var flagData = flag.First.Split(new[] {'\\', '/'});
            var flagSchemaNode = XmlWithSchemaDocument.GetSchemaChild(doc.GetSchemaElement(terminalNode), flag.First);
            if (flagSchemaNode != null && flagData[flagData.Length - 1] == flagSchemaNode.Name && doc.GetSchemaAttributeInternal(flagSchemaNode, "Lanlara:ReturnValueAfterLoading", false))
            {
              var flagNodeParent = doc.CreateIntermediateNodesEx(terminalNode, flagData);

              node = doc.CreateDefaultXmlNode(flagSchemaNode);
              flagNodeParent.AppendChild(node);
            }
          }
        }

        if (node != null)
        {
          XmlSchemaElement schemaNode = doc.GetSchemaElement(node);
          // The attribute is checked again here because a node found by name or path may not be
          // marked as a return value.
          if(doc.GetSchemaAttributeInternal(schemaNode, "Lanlara:ReturnValueAfterLoading", false))
          {
            var newValue = flag;
            // For enumerated elements the raw value becomes its enumeration name when one exists;
            // otherwise the raw value is kept.
            if (doc.IsEnumInternal(schemaNode))
            {
              string name = XmlWithSchemaDocument.GetEnumerationName(newValue.Second, schemaNode);
              if(name != null)
                newValue.Second = name;
            }
            var newInnerTextValue = newValue.Second;
            // "start" puts the new value in front of the current text and "end" puts it after, so
            // with current text "AB" and value "C" the results are "CAB" and "ABC". Any other
            // merge setting simply replaces the text.
            var valueMerge = doc.GetSchemaAttributeInternal(schemaNode, "Lanlara:ReturnValueMerge", null);
            if(!String.IsNullOrEmpty(valueMerge))
            {
              if(valueMerge.Equals("start",StringComparison.OrdinalIgnoreCase))
                newInnerTextValue = newValue.Second + node.InnerText;
              else if(valueMerge.Equals("end",StringComparison.OrdinalIgnoreCase))
                newInnerTextValue = node.InnerText + newValue.Second;
            }
            // Only a real change is written and reported to the caller.
            if (node.InnerText != newInnerTextValue)
            {
              string description = String.Format(Messages.Get("ReportFileSetNewValue_BRAVADOR"),
                                                 node.Name, node.InnerText, newInnerTextValue);
              Log.Write(description, Log.LogLevel.Trace);
              if (TerminalLoading.Plugin != null && TerminalLoading.Plugin.Tree.InvokeRequired)
                TerminalLoading.Plugin.Tree.Invoke((MethodInvoker)(() => doc.SetInnerText(node, newInnerTextValue, false, false)));
              else
                doc.SetInnerText(node, newInnerTextValue, false, false);
              result = true;
            }                    
          }
        }        
      }
      return result;
    }

    private static bool SetInstallFlags(DocumentProxyApp doc, XmlNodeCM terminalNode, string terminalId, bool reconnectAfterRestart, UploadResults results, PluginParametersInfo pluginParameters, out bool isSoftwareFilesLoaded, out bool isOSFilesLoaded)
    {
      bool result = false;
      bool autoSoftwareFilesLoaded;
      // IsSoftwareFilesLoaded reports through its out parameter whether automatic software files
      // were loaded.
      isSoftwareFilesLoaded = IsSoftwareFilesLoaded(doc, terminalId, results, out autoSoftwareFilesLoaded);
      // autoSoftwareFilesLoaded lets the load time be stamped even when no software was loaded, without setting
      // the installed flag.
      if (isSoftwareFilesLoaded || autoSoftwareFilesLoaded)
      {
        // When only automatic files were loaded, a null flag path is passed, so only the load time
        // is stamped.
        result |= SetInstallFlagHelper(doc, terminalNode, isSoftwareFilesLoaded ? pluginParameters.pathToInstalledFlag : null, pluginParameters.pathToLoadSoftDateTime);
      }
      // The OS check always runs, so the caller learns about OS files even when a pending
      // reconnect stops the flag from being set.
      isOSFilesLoaded = IsOSFilesLoaded(doc, terminalId, pluginParameters.pathToInstalledOSName, results);
      if (isOSFilesLoaded && !reconnectAfterRestart)
      {
        result |= SetInstallFlagHelper(doc, terminalNode, pluginParameters.pathToInstalledOSFlag, null);
      }      
      return result;
    }
    
    /// <summary>
    /// With parameter signing on, names ending in .zip, .exe or .aip in any case (for example
    /// "Setup.EXE" gives ".exe") use CalculateChecksumHelper on Document. Any other name, a null
    /// name, or a null helper result falls back to the base checksum.
    /// </summary>
    public override byte[] CalculateChecksum(byte[] data, string name)
    {
      if(PublishPluginSettingsApp.UseParametersSigning)
      {
        string extension = name != null ? Path.GetExtension(name) : null;
        extension = extension != null ? extension.ToLower() : null;
        if (extension != null && (extension == ".zip" || extension == ".exe" || extension == ".aip"))
        {
          var result = CalculateChecksumHelper(data, Document);
          if (result != null)
            return result;
        }
      }

      return base.CalculateChecksum(data, name);
    }
  }
}
