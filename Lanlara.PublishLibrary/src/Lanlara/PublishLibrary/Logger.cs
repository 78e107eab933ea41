/*
 * Records publishing actions on terminal records by filling child elements of a log record that is
 * linked from a terminal node in an XML-with-schema document. ModifyLogNode is the main entry. It
 * follows the terminal node's log reference to a dictionary record and loads the record fully if
 * it is only partly loaded. It then dispatches on TerminalInfo.Action to one Fill* method and
 * optionally saves the record to the database. Each Fill* method uses GetSubnodes to find existing
 * children, creates the missing ones it writes, then sets the user login and, depending on the
 * action, a status text and timestamps formatted through the schema's converter. UploadResults
 * parses a terminal's result file, in a plain line format or a block manifest, into per-file
 * UploadFileInfo entries and writes them as file elements with a status summary.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Lanlara.ConfigMaster.Automation;
using Document = Lanlara.ConfigMaster.Automation.Document;
using System.Xml.Schema;

namespace Lanlara.PublishLibrary {

  /// <summary>
  /// Logger
  /// </summary>
  public class Logger {

    #region const

    /// <summary>
    /// Element names of the log record's children; GetSubnodes matches children by these exact
    /// names and the Fill* methods create elements with them.
    /// </summary>
    private const string userNodeName = "user";
    /// <summary>
    /// Internal rather than private so the nested UploadFileInfo and UploadResults can build and
    /// read the files, file, time, result, description and status elements under the same names.
    /// </summary>
    internal const string filesNodeName = "files";
    internal const string fileNodeName = "file";
    internal const string timeNodeName = "time";
    internal const string resultNodeName = "result";
    internal const string descriptionNodeName = "description";
    internal const string statusNodeName = "status";
    internal const string dateTimeUploadedNodeName = "dateTimeUploaded";
    internal const string dateTimeCreatedNodeName = "dateTimeCreated";
    internal const string dateTimePublishedNodeName = "dateTimePublished";
    internal const string dateTimeChangedNodeName = "dateTimeChanged";
    internal const string idNodeName = "id";
    internal const string dateTimeUploadedSuccessNodeName = "dateTimeUploadedSuccess";

    #endregion

    #region data

    /// <summary>
    /// Proxy through which all instance methods write; each of the three constructors wraps its
    /// input into this type.
    /// </summary>
    private readonly DocumentProxy document;
    /// <summary>
    /// Resolved once at construction and reused by FindLogNode; being readonly, it is never
    /// recomputed for this instance.
    /// </summary>
    private readonly string logPath;

    private readonly NodeNamesResolver nodeNamesResolver;

    #endregion

    #region constructors

    /// <summary>
    /// Each constructor first brings its input to a DocumentProxy, because both the resolver and
    /// the log path lookup take the proxy; GetLogPath runs on the resolver just created, so the
    /// assignments must stay in this order.
    /// </summary>
    public Logger(Document autoDoc) {
      document = new DocumentProxy(autoDoc);
      nodeNamesResolver = new NodeNamesResolver(document);
      logPath = nodeNamesResolver.GetLogPath(document);
    }

    public Logger(XmlWithSchemaDocument doc) {
      document = new DocumentProxy(doc);
      nodeNamesResolver = new NodeNamesResolver(document);
      logPath = nodeNamesResolver.GetLogPath(document);
    }

    public Logger(DocumentProxy doc) {
      document = doc;
      nodeNamesResolver = new NodeNamesResolver(document);
      logPath = nodeNamesResolver.GetLogPath(document);
    }

    #endregion

    #region methods

    /// <summary>
    /// Appends, depth first, the paths of the *.rpt files in folder and in its subfolders to list,
    /// which the caller owns and which is never cleared here. A folder that does not exist adds
    /// nothing. Subfolders whose path ends with SourceXmlFolderName are skipped along with
    /// everything below them. Because EndsWith throws on a null argument, that property must be set
    /// before scanning a folder that has subfolders.
    /// </summary>
    public void CreateResultFilesList(string folder, List<string> list) {
      if (Directory.Exists(folder)) {
        string[] res = Directory.GetFiles(folder, "*.rpt");
        list.AddRange(res);
        foreach (string d in Directory.GetDirectories(folder))
          if (!d.EndsWith(SourceXmlFolderName)) {
            CreateResultFilesList(d, list);
            // The debug line is written after the recursive call returns, so the deepest folders
            // are logged first.
            Log.Write(String.Format("PublishPlugin: CreateResultFilesList() in {0}",
              d), Log.LogLevel.Debug);
          }
      }
    }

    /// <summary>
    /// Uploads action: reads the terminal's result file, whose path is termInfo.TerminalID, and
    /// rewrites the file list and upload summary in the log record. Existing file entries are
    /// removed first, because results.Generate only appends and would otherwise list them twice.
    /// </summary>
    private static void FillUploadsNode(XmlNodeCM log, TerminalInfo termInfo, DocumentProxy doc) {
      XmlNodeCM dateTimeCreatedNode,
        dateTimeChangedNode,
        dateTimePublishedNode,
        dateTimeUploadedNode,
        statusNode,
        userNode,
        filesNode,
        idNode,
        dateTimeUploadedSuccessNode;
      GetSubnodes(log, out dateTimeCreatedNode,
                  out dateTimeChangedNode,
                  out dateTimePublishedNode,
                  out dateTimeUploadedNode,
                  out statusNode,
                  out userNode,
                  out filesNode,
                  out idNode,
                  out dateTimeUploadedSuccessNode
                  );
      UploadResults results = new UploadResults(doc, termInfo.TerminalID);
      if (filesNode != null)
        filesNode.RemoveAll();
      results.Generate(log);
      if (dateTimeUploadedNode == null) {
        dateTimeUploadedNode = doc.Xml.CreateElement(dateTimeUploadedNodeName);
        doc.AddChildNode(log, dateTimeUploadedNode);
      }
      if (userNode == null) {
        userNode = doc.Xml.CreateElement(userNodeName);
        doc.AddChildNode(log, userNode);
      }
      // Takes the time of the first entry the dictionary enumerates; when the result file gave no
      // entries, dateTime stays null and the current local time in the short "g" pattern is used
      // instead.
      string dateTime = null;
      foreach (string k in results.Keys) {
        dateTime = results[k].Time;
        break;
      }
      SetDateTimeString(doc, dateTimeUploadedNode, doc.GetSchemaElement(dateTimeUploadedNode), dateTime ?? DateTime.Now.ToString("g"));
      // Gets the current login, or an empty string when there is no security instance or no
      // current user; every Fill* method sets the user element this way.
      doc.SetInnerText(userNode, ((doc.ConfigManagerSecurityInstance != null) &&
        (doc.ConfigManagerSecurityInstance.CurrentUser != null)) ? 
        doc.ConfigManagerSecurityInstance.CurrentUser.Login : "", false, false);
    }

    /// <summary>
    /// Publish action: sets status to the localized Published text, the user, and the published
    /// timestamp from terminalInfo.Time; any of these three elements that is missing is created and
    /// appended at the end of the record.
    /// </summary>
    private static void FillPublishedNode(XmlNodeCM log, TerminalInfo terminalInfo, DocumentProxy doc) {
      XmlNodeCM dateTimeCreatedNode,
        dateTimeChangedNode,
        dateTimePublishedNode,
        dateTimeUploadedNode,
        statusNode,
        userNode,
        filesNode,
        idNode,
        dateTimeUploadedSuccessNode;
      GetSubnodes(log, out dateTimeCreatedNode,
                  out dateTimeChangedNode,
                  out dateTimePublishedNode,
                  out dateTimeUploadedNode,
                  out statusNode,
                  out userNode,
                  out filesNode,
                  out idNode,
                  out dateTimeUploadedSuccessNode
                  );
      if (dateTimePublishedNode == null) {
        dateTimePublishedNode = doc.Xml.CreateElement(dateTimePublishedNodeName);
        doc.AddChildNode(log, dateTimePublishedNode);
      }
      if (statusNode == null) {
        statusNode = doc.Xml.CreateElement(statusNodeName);
        doc.AddChildNode(log, statusNode);
      }
      if (userNode == null) {
        userNode = doc.Xml.CreateElement(userNodeName);
        doc.AddChildNode(log, userNode);
      }
      doc.SetInnerText(statusNode, Messages.Get("Published"), false, false);
      doc.SetInnerText(userNode, ((doc.ConfigManagerSecurityInstance != null) &&
        (doc.ConfigManagerSecurityInstance.CurrentUser != null)) ?
        doc.ConfigManagerSecurityInstance.CurrentUser.Login : "", false, false);
      SetDateTimeString(doc, dateTimePublishedNode, doc.GetSchemaElement(dateTimePublishedNode),
        terminalInfo.Time.ToString("g"));
    }

    /// <summary>
    /// Change action: sets status to the localized Changed text, the user, and the changed
    /// timestamp from terminalInfo.Time.
    /// </summary>
    private static void FillChangedNode(XmlNodeCM log, TerminalInfo terminalInfo, DocumentProxy doc) {
      XmlNodeCM dateTimeCreatedNode,
        dateTimeChangedNode,
        dateTimePublishedNode,
        dateTimeUploadedNode,
        statusNode,
        userNode,
        filesNode,
        idNode,
        dateTimeUploadedSuccessNode;
      GetSubnodes(log, out dateTimeCreatedNode,
                  out dateTimeChangedNode,
                  out dateTimePublishedNode,
                  out dateTimeUploadedNode,
                  out statusNode,
                  out userNode,
                  out filesNode,
                  out idNode,
                  out dateTimeUploadedSuccessNode
                  );
      if (statusNode == null) {
        statusNode = doc.Xml.CreateElement(statusNodeName);
        doc.AddChildNode(log, statusNode);
      }
      if (userNode == null) {
        userNode = doc.Xml.CreateElement(userNodeName);
        doc.AddChildNode(log, userNode);
      }
      if (dateTimeChangedNode == null) {
        dateTimeChangedNode = doc.Xml.CreateElement(dateTimeChangedNodeName);
        doc.AddChildNode(log, dateTimeChangedNode);
      }
      // The created timestamp is written only when its element is missing or empty, so a record
      // keeps its first creation time while later changes only move the changed timestamp. This
      // text is stored as given, without the schema converter that SetDateTimeString applies.
      if (dateTimeCreatedNode == null) {
        dateTimeCreatedNode = doc.Xml.CreateElement(dateTimeCreatedNodeName);
        doc.SetInnerText(dateTimeCreatedNode, terminalInfo.Time.ToString("g"), false, false);
        doc.AddChildNode(log, dateTimeCreatedNode);
      } else if (string.IsNullOrEmpty(dateTimeCreatedNode.InnerText))
        doc.SetInnerText(dateTimeCreatedNode, terminalInfo.Time.ToString("g"), false, false);
      doc.SetInnerText(statusNode, Messages.Get("Changed"), false, false);
      doc.SetInnerText(userNode, ((doc.ConfigManagerSecurityInstance != null) &&
        (doc.ConfigManagerSecurityInstance.CurrentUser != null)) ? 
        doc.ConfigManagerSecurityInstance.CurrentUser.Login : "", false, false);
      SetDateTimeString(doc, dateTimeChangedNode, doc.GetSchemaElement(dateTimeChangedNode),
        terminalInfo.Time.ToString("g"));
    }

    /// <summary>
    /// Create action: writes the localized Created status, the login, the creation time and
    /// terminalInfo.TerminalID as the id, creating any of these four elements that is absent.
    /// Unlike FillChangedNode, it overwrites an existing creation time.
    /// </summary>
    private static void FillCreatedNode(XmlNodeCM log, TerminalInfo terminalInfo, DocumentProxy doc) {
      XmlNodeCM dateTimeCreatedNode,
        dateTimeChangedNode,
        dateTimePublishedNode,
        dateTimeUploadedNode,
        statusNode,
        userNode,
        filesNode,
        idNode,
        dateTimeUploadedSuccessNode;
      GetSubnodes(log, out dateTimeCreatedNode,
                  out dateTimeChangedNode,
                  out dateTimePublishedNode,
                  out dateTimeUploadedNode,
                  out statusNode,
                  out userNode,
                  out filesNode,
                  out idNode,
                  out dateTimeUploadedSuccessNode
                  );
      if (idNode == null) {
        idNode = doc.Xml.CreateElement(idNodeName);
        doc.AddChildNode(log, idNode);
      }
      if (statusNode == null) {
        statusNode = doc.Xml.CreateElement(statusNodeName);
        doc.AddChildNode(log, statusNode);
      }
      if (userNode == null) {
        userNode = doc.Xml.CreateElement(userNodeName);
        doc.AddChildNode(log, userNode);
      }
      if (dateTimeCreatedNode == null) {
        dateTimeCreatedNode = doc.Xml.CreateElement(dateTimeCreatedNodeName);
        doc.AddChildNode(log, dateTimeCreatedNode);
      }
      doc.SetInnerText(statusNode, Messages.Get("Created"), false, false);
      doc.SetInnerText(userNode, ((doc.ConfigManagerSecurityInstance != null) &&
        (doc.ConfigManagerSecurityInstance.CurrentUser != null)) ? 
        doc.ConfigManagerSecurityInstance.CurrentUser.Login : "", false, false);
      SetDateTimeString(doc, dateTimeCreatedNode, doc.GetSchemaElement(dateTimeCreatedNode),
        terminalInfo.Time.ToString("g"));
      doc.SetInnerText(idNode, terminalInfo.TerminalID, false, false);
    }

    /// <summary>
    /// Verify action: writes only the localized Verified status and the user. It makes sure a
    /// published element exists but leaves that element's text as it is, and sets no timestamp.
    /// </summary>
    private static void FillVerifiedNode(XmlNodeCM log, TerminalInfo terminalInfo, DocumentProxy doc) {
      XmlNodeCM dateTimeCreatedNode,
        dateTimeChangedNode,
        dateTimePublishedNode,
        dateTimeUploadedNode,
        statusNode,
        userNode,
        filesNode,
        idNode,
        dateTimeUploadedSuccessNode;
      GetSubnodes(log, out dateTimeCreatedNode,
                  out dateTimeChangedNode,
                  out dateTimePublishedNode,
                  out dateTimeUploadedNode,
                  out statusNode,
                  out userNode,
                  out filesNode,
                  out idNode,
                  out dateTimeUploadedSuccessNode
                  );
      if (dateTimePublishedNode == null) {
        dateTimePublishedNode = doc.Xml.CreateElement(dateTimePublishedNodeName);
        doc.AddChildNode(log, dateTimePublishedNode);
      }
      if (statusNode == null) {
        statusNode = doc.Xml.CreateElement(statusNodeName);
        doc.AddChildNode(log, statusNode);
      }
      if (userNode == null) {
        userNode = doc.Xml.CreateElement(userNodeName);
        doc.AddChildNode(log, userNode);
      }
      doc.SetInnerText(statusNode, Messages.Get("Verified"), false, false);
      doc.SetInnerText(userNode, ((doc.ConfigManagerSecurityInstance != null) &&
        (doc.ConfigManagerSecurityInstance.CurrentUser != null)) ?
        doc.ConfigManagerSecurityInstance.CurrentUser.Login : "", false, false);
    }

    /// <summary>
    /// Delete action: nothing is removed from the document; status becomes the localized Deleted
    /// text and the changed timestamp is set to terminalInfo.Time.
    /// </summary>
    private static void FillDeletedNode(XmlNodeCM log, TerminalInfo terminalInfo, DocumentProxy doc) {
      XmlNodeCM dateTimeCreatedNode,
        dateTimeChangedNode,
        dateTimePublishedNode,
        dateTimeUploadedNode,
        statusNode,
        userNode,
        filesNode,
        idNode,
        dateTimeUploadedSuccessNode;
      GetSubnodes(log, out dateTimeCreatedNode,
                  out dateTimeChangedNode,
                  out dateTimePublishedNode,
                  out dateTimeUploadedNode,
                  out statusNode,
                  out userNode,
                  out filesNode,
                  out idNode,
                  out dateTimeUploadedSuccessNode
                  );
      if (statusNode == null) {
        statusNode = doc.Xml.CreateElement(statusNodeName);
        doc.AddChildNode(log, statusNode);
      }
      if (userNode == null) {
        userNode = doc.Xml.CreateElement(userNodeName);
        doc.AddChildNode(log, userNode);
      }
      if (dateTimeChangedNode == null) {
        dateTimeChangedNode = doc.Xml.CreateElement(dateTimeChangedNodeName);
        doc.AddChildNode(log, dateTimeChangedNode);
      }
      doc.SetInnerText(statusNode, Messages.Get("Deleted"), false, false);
      doc.SetInnerText(userNode, ((doc.ConfigManagerSecurityInstance != null) &&
        (doc.ConfigManagerSecurityInstance.CurrentUser != null)) ? 
        doc.ConfigManagerSecurityInstance.CurrentUser.Login : "", false, false);
      SetDateTimeString(doc, dateTimeChangedNode, doc.GetSchemaElement(dateTimeChangedNode), terminalInfo.Time.ToString("g"));
    }

    /// <summary>
    /// Status action: records the outcome of a load given in termInfo.result. The upload timestamp
    /// is set to the current local time whether the load succeeded or failed.
    /// </summary>
    private static void FillStatusNode(XmlNodeCM log, TerminalInfo termInfo, DocumentProxy doc) {
      XmlNodeCM dateTimeCreatedNode,
        dateTimeChangedNode,
        dateTimePublishedNode,
        dateTimeUploadedNode,
        statusNode,
        userNode,
        filesNode,
        idNode,
        dateTimeUploadedSuccessNode;
      GetSubnodes(log, out dateTimeCreatedNode,
                  out dateTimeChangedNode,
                  out dateTimePublishedNode,
                  out dateTimeUploadedNode,
                  out statusNode,
                  out userNode,
                  out filesNode,
                  out idNode,
                  out dateTimeUploadedSuccessNode
                  );
      // On failure the file list is emptied, so no per-file results remain next to the failure
      // status.
      if (filesNode != null && !termInfo.result)
        filesNode.RemoveAll();
      if (dateTimeUploadedNode == null) {
        dateTimeUploadedNode = doc.Xml.CreateElement(dateTimeUploadedNodeName);
        doc.AddChildNode(log, dateTimeUploadedNode);
      }
      if (userNode == null) {
        userNode = doc.Xml.CreateElement(userNodeName);
        doc.AddChildNode(log, userNode);
      }
      // The success timestamp is updated only when its element already exists; unlike the upload
      // and user elements, it is never created here.
      if (termInfo.result && dateTimeUploadedSuccessNode != null)
        SetDateTimeString(doc, dateTimeUploadedSuccessNode, doc.GetSchemaElement(dateTimeUploadedSuccessNode),
          DateTime.Now.ToString("g"));
      SetDateTimeString(doc, dateTimeUploadedNode, doc.GetSchemaElement(dateTimeUploadedNode), DateTime.Now.ToString("g"));
      // On success the status text is left unchanged, so whatever an earlier uploads summary wrote
      // stays in place.
      if (!termInfo.result)
        doc.SetInnerText(statusNode, Messages.Get("FailLoad"), false, false);
      doc.SetInnerText(userNode, ((doc.ConfigManagerSecurityInstance != null) &&
        (doc.ConfigManagerSecurityInstance.CurrentUser != null)) ?
        doc.ConfigManagerSecurityInstance.CurrentUser.Login : "", false, false);
    }

    /// <summary>
    /// Applies termInfo.Action to the log record linked from termInfo.node and returns that record.
    /// It returns null when the node is null, the reference is empty or the record is not found.
    /// Any exception is logged and swallowed, and logNode may already be set by then, so a non-null
    /// result does not prove that the update finished. With needSaveToDB false, the record changes
    /// only in memory.
    /// </summary>
    public static XmlNodeCM ModifyLogNode(TerminalInfo termInfo, bool needSaveToDB = true) {
      XmlNodeCM logNode = null;
      try {
        if (termInfo.node == null)
          return null;
        // Uses the static resolver with the log path of termInfo.doc, since a static method has
        // neither the cached resolver nor the cached path.
        XmlNodeCM node = NodeNamesResolverStatic.FindLogNode(termInfo.node, 
          NodeNamesResolverStatic.GetLogPath(termInfo.doc), termInfo.doc);
        CAnchor logRef = XmlWithSchemaDocument.GetRecordAnchorRef(node, true);
        // An empty reference means the terminal has no linked log record, and nothing is written.
        if (!logRef.IsEmpty()) {
          logNode = termInfo.doc.GetDictionaryRecord(logRef);
          if (logNode != null) {
            bool freeLogNode = false;
            // A partly loaded record is loaded together with the nodes it references before its
            // children are searched. LoadNodeAndReferenced may replace logNode through ref, and
            // freeLogNode ensures the node loaded here is freed again in finally.
            if (XmlWithSchemaDocument.IsPartialNode(logNode)) {
              termInfo.doc.LoadNodeAndReferenced(logNode.ParentNode, ref logNode);
              freeLogNode = true;
            }
            // Both flags are saved so the edits below neither raise node-changed events nor leave
            // the document marked as modified. Events are restored in finally; the modified flag
            // is restored only after the try block completes.
            bool oldProcessNodeChangedEvents = termInfo.doc.ProcessNodeChangedEvents;
            bool oldModified = termInfo.doc.Modified;
            try {
              termInfo.doc.ProcessNodeChangedEvents = false;
              // Alias values such as Published or FileUploaded equal the base values, so they
              // reach the same case; a value outside these seven fills nothing, but the save below
              // still runs.
              switch (termInfo.Action) {
                case TerminalInfo.ActionType.Change:
                  FillChangedNode(logNode, termInfo, termInfo.doc);
                  break;
                case TerminalInfo.ActionType.Publish:
                  FillPublishedNode(logNode, termInfo, termInfo.doc);
                  break;
                case TerminalInfo.ActionType.Uploads:
                  FillUploadsNode(logNode, termInfo, termInfo.doc);
                  break;
                case TerminalInfo.ActionType.Create:
                  FillCreatedNode(logNode, termInfo, termInfo.doc);
                  break;
                case TerminalInfo.ActionType.Verify:
                  FillVerifiedNode(logNode, termInfo, termInfo.doc);
                  break;
                case TerminalInfo.ActionType.Delete:
                  FillDeletedNode(logNode, termInfo, termInfo.doc);
                  break;
                case TerminalInfo.ActionType.Status:
                  FillStatusNode(logNode, termInfo, termInfo.doc);
                  break;
              }
              // The save runs while node-changed events are still suppressed.
              if (needSaveToDB)
                SaveLogNodeHelper(termInfo, termInfo.doc);
            } finally {
              termInfo.doc.ProcessNodeChangedEvents = oldProcessNodeChangedEvents;
              if (freeLogNode) {
                termInfo.doc.FreeNode(logNode);
              }
            }
            termInfo.doc.Modified = oldModified;
          }
        }
      } catch (Exception ex) {
        Log.Write(ex);
      }
      return logNode;
    }

    /// <summary>
    /// Instance lookup with the resolver and log path cached by the constructor; ModifyLogNode and
    /// SaveLogNodeHelper use the static resolver instead.
    /// </summary>
    public XmlNodeCM FindLogNode(XmlNodeCM node) {
      return nodeNamesResolver.FindLogNode(node, logPath, document);
    }

    /// <summary>
    /// Matches only a direct child named files, not one deeper in the record.
    /// </summary>
    public static XmlNodeCM FindFilesNode(XmlNodeCM logNode) {
      return XmlWithSchemaDocument.GetImmediateChildByName(logNode, filesNodeName);
    }

    /// <summary>
    /// Copies the uploaded time, status, user, file list and published time from newLogNode into
    /// logNode. Only children that logNode already has are updated, and none are created. The id,
    /// created, changed and upload-success times are not copied. A field absent from newLogNode
    /// leaves the matching child untouched.
    /// </summary>
    public void FillLogNode(XmlNodeCM logNode, XmlNodeCM newLogNode) {
      XmlNodeCM dateTimeCreatedNode,
        dateTimeChangedNode,
        dateTimePublishedNode,
        dateTimeUploadedNode,
        statusNode,
        userNode,
        filesNode,
        idNode,
        dateTimeUploadedSuccessNode;
      GetSubnodes(newLogNode, out dateTimeCreatedNode,
                  out dateTimeChangedNode,
                  out dateTimePublishedNode,
                  out dateTimeUploadedNode,
                  out statusNode,
                  out userNode,
                  out filesNode,
                  out idNode,
                  out dateTimeUploadedSuccessNode
                  );
      foreach (XmlNodeCM n in logNode.ChildNodes) {
        if (n.Name == dateTimeUploadedNodeName) {
          if (dateTimeUploadedNode != null)
            document.SetInnerText(n, dateTimeUploadedNode.InnerText, false, false);
        } else if (n.Name == statusNodeName) {
          if (statusNode != null)
            document.SetInnerText(n, statusNode.InnerText, false, false);
        } else if (n.Name == userNodeName) {
          if (userNode != null)
            document.SetInnerText(n, userNode.InnerText, false, false);
        } else if (n.Name == filesNodeName) {
          if (filesNode != null) {
            // The file list is replaced, not merged: old entries are removed, then each entry is
            // cloned and brought into logNode's own document by InterdocCopy, so entries from a
            // node of another document can be attached.
            document.RemoveAllChildren(n);
            foreach (XmlNodeCM c in filesNode.ChildNodes) {
              document.AddChildNode(n,
                XmlWithSchemaDocument.InterdocCopy(n.OwnerDocument, c.Clone()));
            }
          }
        } else if (n.Name == dateTimePublishedNodeName) {
          if (dateTimePublishedNode != null)
            document.SetInnerText(n, dateTimePublishedNode.InnerText, false, false);
        }
      }
    }

    /// <summary>
    /// Writes the log record to the database only when the document has an open connection;
    /// otherwise the change stays in memory. Errors are logged and not rethrown, so a failed save
    /// does not keep ModifyLogNode from restoring the modified flag.
    /// </summary>
    private static void SaveLogNodeHelper(TerminalInfo termInfo, DocumentProxy doc) {
      try {
        if (doc.DBConnection != null && doc.DBConnection.IsOpened) {
          // The record is looked up again from the terminal node, this time through the overload
          // that takes no explicit log path.
          XmlNodeCM node = NodeNamesResolverStatic.FindLogNode(termInfo.node, doc);
          CAnchor logRef = XmlWithSchemaDocument.GetRecordAnchorRef(node, true);
          if (!logRef.IsEmpty()) {
            XmlNodeCM logNode = doc.GetDictionaryRecord(logRef);
            // A record without a parent node is not saved.
            if (logNode != null && logNode.ParentNode != null) {
              XmlNodeCM userNode = XmlWithSchemaDocument.GetChildByName(logNode, userNodeName);
              // The login stored in the record's user element, when non-empty, takes precedence
              // over the logged-in user, so the save is attributed to the user the Fill* method
              // recorded.
              string user = ((doc.ConfigManagerSecurityInstance != null) &&
                doc.ConfigManagerSecurityInstance.IsLogged) ?
                doc.ConfigManagerSecurityInstance.CurrentUser.Login : null;
              if ((userNode != null) && !String.IsNullOrEmpty(userNode.InnerText))
                user = userNode.InnerText;
              // The identity text only feeds the debug message and may be null.
              XmlNodeCM identityNode = doc.GetIdentityNode(logNode, doc.GetSchemaElement(logNode), false);
              string identity = null;
              if (identityNode != null) {
                identity = identityNode.InnerText;
              }
              if (doc.SaveNodeToDB(logRef, user, false, true)) {
                Log.Write("%NodeUpdated%",
                  new string[] { identity }, Log.LogLevel.Debug);
                // After a successful save the record is dropped from the document's changed-nodes
                // list; when SaveNodeToDB returns false, it stays listed.
                doc.RemoveFromChangedNodes(logRef);
              }
            }
          }
        }
      } catch (Exception ex) {
        Log.Write(ex);
      }
    }

    /// <summary>
    /// Finds the direct children of log by exact name; each out value is null when no such child
    /// exists. If a name occurs more than once, the last child with that name wins. Children with
    /// other names are ignored.
    /// </summary>
    private static void GetSubnodes(XmlNodeCM log,
                            out XmlNodeCM dateTimeCreatedNode,
                            out XmlNodeCM dateTimeChangedNode,
                            out XmlNodeCM dateTimePublishedNode,
                            out XmlNodeCM dateTimeUploadedNode,
                            out XmlNodeCM statusNode,
                            out XmlNodeCM userNode,
                            out XmlNodeCM filesNode,
                            out XmlNodeCM idNode,
                            out XmlNodeCM dateTimeUploadedSuccessNode) {
      dateTimeUploadedNode = null;
      dateTimeCreatedNode = null;
      dateTimePublishedNode = null;
      dateTimeChangedNode = null;
      statusNode = null;
      userNode = null;
      filesNode = null;
      idNode = null;
      dateTimeUploadedSuccessNode = null;
      foreach (XmlNodeCM n in log.ChildNodes) {
        switch (n.Name) {
          case dateTimeCreatedNodeName: dateTimeCreatedNode = n; break;
          case dateTimeChangedNodeName: dateTimeChangedNode = n; break;
          case dateTimePublishedNodeName: dateTimePublishedNode = n; break;
          case dateTimeUploadedNodeName: dateTimeUploadedNode = n; break;
          case statusNodeName: statusNode = n; break;
          case userNodeName: userNode = n; break;
          case filesNodeName: filesNode = n; break;
          case idNodeName: idNode = n; break;
          case dateTimeUploadedSuccessNodeName: dateTimeUploadedSuccessNode = n; break;
        } 
      }
    }

    /// <summary>
    /// Writes dt into node, converted when the node's schema element carries a Lanlara:Converter
    /// attribute. In that case a converter factory is built from that name, the optional
    /// Lanlara:ConverterParams and the document's database connection, and the converter's
    /// representation of dt is stored. Without the attribute, or when CreateConverter returns null,
    /// dt is stored as given.
    /// </summary>
    private static void SetDateTimeString(DocumentProxy document, XmlNodeCM node,
      System.Xml.Schema.XmlSchemaElement nodeSchema, string dt) {
      string result = dt;
      string converterName = document.GetSchemaAttributeInternal(nodeSchema, 
        "Lanlara:Converter", null);
      if (converterName != null) {
        string convParams = document.GetSchemaAttributeInternal(nodeSchema, 
          "Lanlara:ConverterParams", null);
        CustomValueConverterFactory conv = new CustomValueConverterFactory(
          converterName, convParams, null, document.DBConnection);
        CustomValueConverter convInst = conv.CreateConverter(node);
        if (convInst != null) {
          conv.InitConverter(convInst, node, nodeSchema);
          result = convInst.ConvertValueToRepresentation(dt);
        }
      }
      document.SetInnerText(node, result, false, false);
    }

    #endregion

    #region properties

    /// <summary>
    /// Path suffix that CreateResultFilesList uses to skip subfolders; it must be non-null before a
    /// folder with subfolders is scanned.
    /// </summary>
    public string SourceXmlFolderName { get; set; }

    #endregion

    /// <summary>
    /// One file's upload result: file name, time text, result text and description, fixed at
    /// construction. Objects compare by content, and equal objects get equal hash codes because
    /// both equality and the hash use all four strings.
    /// </summary>
    public class UploadFileInfo {
      readonly string dateTime;
      readonly string result;
      readonly string name;
      readonly string description;

      public string Result { get { return result; } }
      public string Time { get { return dateTime; } }

      /// <summary>
      /// The arguments come in the order name, time, result, description, which differs from the
      /// field order.
      /// </summary>
      public UploadFileInfo(string n, string d, string r, string desc) {
        dateTime = d;
        result = r;
        name = n;
        description = desc;
      }

      /// <summary>
      /// Appends file, time, result and description children to the given element and adds nothing
      /// when the element has no owner document. The element itself is created and attached by the
      /// caller, as UploadResults.Generate does.
      /// </summary>
      public void Generate(XmlNodeCM file) {
        XmlDocumentCM doc = file.OwnerDocument;
        if (doc != null) {
          XmlNodeCM fileName = doc.CreateElement(Logger.fileNodeName);
          XmlNodeCM time = doc.CreateElement(Logger.timeNodeName);
          XmlNodeCM result = doc.CreateElement(Logger.resultNodeName);
          XmlNodeCM descr = doc.CreateElement(Logger.descriptionNodeName);
          fileName.InnerText = name;
          time.InnerText = dateTime;
          result.InnerText = this.result;
          descr.InnerText = description;
          file.AppendChild(fileName);
          file.AppendChild(time);
          file.AppendChild(result);
          file.AppendChild(descr);
        }
      }

      /// <summary>
      /// Two nulls are equal, and a null and a non-null are not; otherwise all four strings must
      /// match exactly, case included.
      /// </summary>
      public static bool operator ==(UploadFileInfo i1, UploadFileInfo i2) {
        if (ReferenceEquals(i1, null) && ReferenceEquals(i2, null))
          return true;
        else if (!ReferenceEquals(i1, null) && !ReferenceEquals(i2, null) &&
          i1.name.Equals(i2.name) &&
          i1.dateTime.Equals(i2.dateTime) &&
          i1.result.Equals(i2.result) &&
          i1.description.Equals(i2.description))
          return true;
        return false;
      }

      public static bool operator !=(UploadFileInfo i1, UploadFileInfo i2) {
        return !(i1 == i2);
      }

      public override bool Equals(object a1) {
        UploadFileInfo f2 = a1 as UploadFileInfo;
        if (!ReferenceEquals(f2, null) && f2 == this)
          return true;
        return false;
      }

      /// <summary>
      /// Sums the four hashes; in the default unchecked context the sum wraps on overflow.
      /// </summary>
      public override int GetHashCode() {
        return name.GetHashCode() + dateTime.GetHashCode() +
          result.GetHashCode() + description.GetHashCode();
      }

    }

    /// <summary>
    /// Upload results keyed by file name, built either from a terminal's result file or from
    /// existing file elements of a log record. The file variant also reads the serial number,
    /// software version and other flags.
    /// </summary>
    public class UploadResults : Dictionary<string, UploadFileInfo> {
      readonly DocumentProxy document;

      /// <summary>
      /// Reads resFile in code page 866. The date of each entry comes from the file's last write
      /// time, and each line supplies only the time of day. A missing file is logged at debug level
      /// and leaves the dictionary empty; a read error is logged, and the entries parsed so far are
      /// kept.
      /// </summary>
      public UploadResults(DocumentProxy doc, string resFile) {
        document = doc;
        DateTime fileDT = File.GetLastWriteTime(resFile);
        AdditionalFlags = new List<Pair<string, string>>();
        try {
          if (File.Exists(resFile)) {
            bool modern = false;
            using (StreamReader sr = new StreamReader(resFile, Encoding.GetEncoding(866))) {
              string str;
              int line = 0;
              while ((str = sr.ReadLine()) != null) {
                // Old format: each line holds a name, a time, then a result that may itself
                // contain spaces.
                string[] data = str.Split(' ');
                if (data.Length >= 3) {
                  // Tokens from the third on are joined back with single spaces. Example: the line
                  // "A.BIN 12:30 0" gives name A.BIN, time 12:30 and result 0, which becomes the
                  // localized Successful text; a result of 7 becomes "Failed, Error:7" built from
                  // localized words. A result that is not an integer stays as text, because the
                  // conversion error is swallowed.
                  string res = "";
                  for (int j = 2; j < data.Length; j++)
                    res += data[j] + " ";
                  res = res.TrimEnd(' ');
                  try {
                    int resCode = Convert.ToInt32(res, 10);
                    res = resCode == 0 ? Messages.Get("Successful") : String.Format("{0}, {1}:{2}",
                      Messages.Get("Failed"), Messages.Get("Error"), resCode);
                  } catch {
                  }
                  // When a name repeats, the first line wins. The stored time is the file's day,
                  // month and year with two, two and four digits, joined by dots, then a space and
                  // the time from the line.
                  if (!ContainsKey(data[0]))
                    Add(data[0], new UploadFileInfo(data[0],
                      String.Format("{0:D2}.{1:D2}.{2:D4} ", fileDT.Day, fileDT.Month, fileDT.Year) +
                      data[1], res, ""));
                } else if (line == 0) {
                  // A first line with fewer than three tokens either starts the block format or
                  // holds the serial number; short lines later in the file are skipped.
                  if (str.ToLower().StartsWith("<block>")) {
                    modern = true;
                    break;
                  } else
                    SerialNumber = data[0];
                }
                line++;
              }
            }
            // Block format: the loop stopped at the first line, so every entry comes from Manifest
            // parsing the whole file again.
            if (modern) {
              Manifest man = new Manifest(resFile, Encoding.GetEncoding(866));
              foreach (BlockManifest block in man.Blocks) {
                // A block makes an entry only when it has both a path and a time. Its status flag
                // is turned into text as in the old format, and a missing status or description
                // becomes an empty string.
                if (!String.IsNullOrEmpty(block.path) && !String.IsNullOrEmpty(block.time)) {
                  string res = block.FindAdditionalFlag(statusNodeName);
                  if (res != null) {
                    try {
                      int resCode = Convert.ToInt32(res, 10);
                      res = resCode == 0 ? Messages.Get("Successful") : String.Format("{0}, {1}:{2}",
                        Messages.Get("Failed"), Messages.Get("Error"), resCode);
                    } catch {
                    }
                  }
                  string descr = block.FindAdditionalFlag(descriptionNodeName);
                  if (!ContainsKey(block.path))
                    Add(block.path, new UploadFileInfo(block.path,
                      String.Format("{0:D2}.{1:D2}.{2:D4} ", fileDT.Day, fileDT.Month, fileDT.Year) +
                      block.time, res ?? "", descr ?? ""));
                }
                // additional flags
                foreach(Pair<string, string> flag in block.additionalFlags) {
                  // Flags are read from every block, including blocks that made no entry, and
                  // names are compared in lower case. physicalnumber and softwareversion fill
                  // their properties, with the last block's value winning. Every other flag,
                  // status and description included, is kept in AdditionalFlags in file order.
                  string name = flag.First.ToLower();
                  if (name == "physicalnumber") {
                    SerialNumber = flag.Second;
                  } else if (name == "softwareversion") {
                    SoftwareVersion = flag.Second;
                  } else
                    AdditionalFlags.Add(new Pair<string, string>(flag.First, flag.Second));
                }
              }
            }
          } else {
            Log.Write(Messages.Get("FileNotExists_PubPlugin"), Log.LogLevel.Debug);
          }
        } catch (Exception ex) {
          Log.Write(ex);
        }
      }

      /// <summary>
      /// Rebuilds results from a list of file elements, such as those Generate writes; a missing
      /// child leaves its value empty. Add throws on a second element with the same file name,
      /// whereas the file constructor keeps the first.
      /// </summary>
      public UploadResults(XmlNodeCM uploads) {
        if (uploads.HasChildNodes) {
          foreach (XmlNodeCM log in uploads.ChildNodes) {
            string name = "", time = "", result = "", description = "";
            foreach (XmlNodeCM res in log.ChildNodes) {
              switch (res.Name) {
              case Logger.fileNodeName: name = res.InnerText; break;
              case Logger.timeNodeName: time = res.InnerText; break;
              case Logger.resultNodeName: result = res.InnerText; break;
              case Logger.descriptionNodeName: description = res.InnerText; break;
              }
            }
            Add(name, new UploadFileInfo(name, time, result, description));
          }
        }
      }

      /// <summary>
      /// Appends a file element for each entry to the files child of logs, creating that child when
      /// absent, and writes a summary of result counts to the status child. The owner document is
      /// locked for the whole update.
      /// </summary>
      public void Generate(XmlNodeCM logs) {
        XmlDocumentCM doc = logs.OwnerDocument;
        if (doc != null) {
          lock (doc) {
            Dictionary<string, int> stats = new Dictionary<string, int>();
            XmlNodeCM files = XmlWithSchemaDocument.GetChildByName(logs, Logger.filesNodeName);
            bool needInsert = false;
            if (files == null) {
              files = doc.CreateElement(Logger.filesNodeName);
              needInsert = true;
            }
            // Entries are appended, not replaced; FillUploadsNode clears the old file elements
            // before calling this.
            foreach (UploadFileInfo info in Values) {
              XmlNodeCM file = doc.CreateElement(Logger.fileNodeName);
              info.Generate(file);
              files.AppendChild(file);
              if (stats.ContainsKey(info.Result))
                stats[info.Result] ++;
              else
                stats.Add(info.Result, 1);
            }
            // A new files element is attached only after it is filled, and a new status element
            // only after its text is set.
            if (needInsert)
              logs.AppendChild(files);
            needInsert = false;
            XmlNodeCM status = XmlWithSchemaDocument.GetChildByName(logs, Logger.statusNodeName);
            if (status == null) {
              status = doc.CreateElement(Logger.statusNodeName);
              needInsert = true;
            }
            // Example: three entries with the Successful text and one with "Failed, Error:5" give
            // "Successful: 3, Failed, Error:5: 1" after TrimEnd drops the last comma and space,
            // and the status reads the localized Loaded word, a colon and that list. With no
            // entries, the list part is empty.
            string res = "";
            foreach (string k in stats.Keys) {
              res += String.Format("{0}: {1}, ", k, stats[k]);
            }
            res = res.TrimEnd(',', ' ');
            document.SetInnerText(status, String.Format("{0}: {1}",
              Messages.Get("Loaded"), res), true, false);
            if (needInsert)
              logs.AppendChild(status);
          }
        }
      }

      /// <summary>
      /// Counts entries per result text, the same counting Generate does for its summary.
      /// </summary>
      public Dictionary<string, int> GetStatuses() {
        Dictionary<string, int> stats = new Dictionary<string, int>();
        foreach (UploadFileInfo info in Values) {
          if (stats.ContainsKey(info.Result))
            stats[info.Result] ++;
          else
            stats.Add(info.Result, 1);
        }
        return stats;
      }

      /// <summary>
      /// Equal when both are null, or when both have the same count and every key of r1 maps in r2
      /// to an UploadFileInfo with the same four values. SerialNumber, SoftwareVersion and
      /// AdditionalFlags are not compared.
      /// </summary>
      public static bool operator ==(UploadResults r1, UploadResults r2) {
        if (ReferenceEquals(r1, null) && ReferenceEquals(r2, null))
          return true;
        else if (!ReferenceEquals(r1, null) && !ReferenceEquals(r2, null) && r1.Count == r2.Count) {
          foreach (string k in r1.Keys) {
            UploadFileInfo v2;
            if (!r2.TryGetValue(k, out v2) || r1[k] != v2)
              return false;
          }
          return true;
        }
        return false;
      }

      public static bool operator !=(UploadResults r1, UploadResults r2) {
        return !(r1 == r2);
      }

      public override bool Equals(object a1) {
        UploadResults r2 = a1 as UploadResults;
        if (!ReferenceEquals(r2, null) && r2 == this)
          return true;
        return false;
      }

      /// <summary>
      /// Count plus the key hashes, so equal dictionaries, which share the same key set, get the
      /// same code whatever their enumeration order.
      /// </summary>
      public override int GetHashCode() {
        int res = Count.GetHashCode();
        foreach (string key in Keys) {
          res += key.GetHashCode();
        }
        return res;
      }

      /// <summary>
      /// Case-insensitive lookup that returns the value of the first flag with that name, or null
      /// when none matches.
      /// </summary>
      public string FindAdditionalFlag(string flagName) {
        string flagNameLower = flagName.ToLower();
        foreach (Pair<string, string> flag in AdditionalFlags) {
          if (flag.First.ToLower() == flagNameLower)
            return flag.Second;
        }
        return null;
      }

      /// <summary>
      /// True only when there is at least one entry and every result text equals the localized
      /// Successful text; a result the file gave as a non-numeric word counts as not loaded.
      /// </summary>
      public bool IsFilesLoaded() {
        Dictionary<string, int> statistics = GetStatuses();
        if (statistics.Keys.Count == 0)
          return false;
        bool res = true;
        foreach (string stat in statistics.Keys)
          if (stat != Messages.Get("Successful")) {
            res = false;
            break;
          }
        return res;
      }

      public string SerialNumber { get; set; }
      public string SoftwareVersion { get; set; }
      public List<Pair<string, string>> AdditionalFlags { get; set; }
    }

    /// <summary>
    /// Input for ModifyLogNode: the terminal node and document to update, the action that happened,
    /// its time and, for Status, whether loading succeeded. TerminalID is written as the record id
    /// on Create and opened as the result file path on Uploads.
    /// </summary>
    public class TerminalInfo {
      /// <summary>
      /// Each alias shares the value of its base member, so a switch on Action sends every alias to
      /// the same case as its base name.
      /// </summary>
      public enum ActionType { Publish, Change, Create, Uploads, Verify, Delete, Status,
        // the names the plug-in and the download server use for the same actions
        Published = Publish, NormalPublish = Publish, TerminalPublished = Publish, Modified = Change, Created = Create,
        Uploaded = Uploads, FileUploaded = Uploads, Verified = Verify, TerminalAlreadyVerified = Verify, Deleted = Delete,
        LoadingDonw = Status, TerminalProcessed = Status };

      public string TerminalID;
      /// <summary>
      /// Feeds the created, changed and published timestamps; Uploads and Status use file times or
      /// the current time instead.
      /// </summary>
      public DateTime Time;
      public ActionType Action;
      public XmlNodeCM node;
      public DocumentProxy doc;
      /// <summary>
      /// Read only by FillStatusNode: false empties the file list and sets the failure status, true
      /// updates an existing success timestamp.
      /// </summary>
      public bool result;
    }
  }
}
