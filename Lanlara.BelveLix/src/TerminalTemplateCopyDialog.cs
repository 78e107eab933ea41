/*
 * Copies a template node in a ConfigMaster document once for each terminal listed in chosen XML
 * files, filling each copy with that terminal's imported values. The user picks a folder or a set
 * of files, then Start runs ThreadCopyTerminals on a new thread; it reads each file through
 * LoadTemplateFile and marshals that file's tree changes onto the UI thread with Invoke. Copies
 * are added next to the template and identified by TerminalId. When a copy's identity already
 * exists, a task dialog asks whether to replace it, keep it or stop, optionally for the rest of
 * the file. stopEvent and isStarted are shared between the UI thread and the worker to stop a run
 * and reset the Start button.
 */
namespace Lanlara.BelveLix
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Schema;
    using Lanlara.ConfigMaster.Automation;
    using Lanlara.LogRoute;
    using Lanlara.Xml;
    using Lanlara.Xml.UI;
    using Lanlara.XmlTree;
    using Nevron.GraphicsCore;
    using Nevron.UI;
    using Nevron.UI.WinForm;
    using Nevron.UI.WinForm.Controls;

    public partial class TerminalTemplateCopyDialog : LocalizableDialog
    {
        /// <summary>
        /// Choices for a duplicate TerminalId. The values start at 100 so a button id returned by
        /// the task dialog can be told apart from the small DialogResult values; the "All" members
        /// stop the dialog from being shown again for the rest of the current file.
        /// </summary>
        private enum LoadTerminalsFromTemplateType
        {
            ReplaceAll = 100,
            LeaveExistsAll = 101,
            ReplaceOne = 102,
            LeaveExistsOne = 103,
            CancelProcessing = 104
        }

        /// <summary>
        /// Relative paths used in two places: to read values from an import file's Terminal element
        /// and to find the matching nodes inside the new copy of the template.
        /// </summary>
        private const string pathToTerminalId = "TerminalId";
        private const string pathToAddress = "Address";
        private const string pathToSerialNumber = "SerialNo";
        /// <summary>
        /// Only used inside the new copy. In the import file, VirtualPOSID and the keys are read
        /// directly under a RegisteredTerminal element instead.
        /// </summary>
        private const string pathToVirtualPOSID = "PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/VirtualPOSID";
        private const string pathToWKey = "PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/SecurityKeys";

        /// <summary>
        /// Set on the UI thread when a run starts and cleared either by a Stop click or by the
        /// worker as it ends; startButton_Click uses it to decide between starting and stopping.
        /// </summary>
        private bool isStarted = false;
        /// <summary>
        /// Manual reset: once Set, every later WaitOne returns true until the next Start calls
        /// Reset, so one Set stops the file loop at its next check.
        /// </summary>
        private readonly EventWaitHandle stopEvent;
        private Thread terminalCopyThread;

        private readonly Document document;                                 // ConfigMaster document
        private readonly XmlNodeCM templateNode;                            // Template node
        private readonly XmlSchemaElement templateNodeSchema;               // Template node schema
        private readonly XmlTree treeView;                      // Tree
        private readonly string templateNodeIdentityPath;                   // Path to Identity in Template node

        /// <summary>
        /// Filled by the file picker. The worker reads these files only when selectedFolder is
        /// empty, because the folder takes precedence.
        /// </summary>
        private readonly List<String> selectedFiles = new List<string>();
        private string selectedFolder = "";

        /// <summary>
        /// Reads the template's schema element and its Identity schema attribute once, so every
        /// copy can be given a new identity value. The caller's tree is kept so the worker can
        /// batch its updates on it.
        /// </summary>
        public TerminalTemplateCopyDialog(Document doc, XmlNodeCM selectedNode, XmlTree tree)
        {
            this.InitializeComponent();
            this.Localize();

            this.document = doc;
            this.templateNode = selectedNode;
            this.treeView = tree;
            this.templateNodeSchema = this.document.GetSchemaElement(this.templateNode);
            this.templateNodeIdentityPath = XmlWithSchemaDocument.GetSchemaAttribute(this.templateNodeSchema, "Lanlara:Identity", null);
            this.stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        #region Private Events to Handle

        /// <summary>
        /// Fills either selectedFolder or selectedFiles, depending on the radio button. Each branch
        /// clears its own selection before its dialog opens, so cancelling the dialog leaves that
        /// kind of selection empty. Start is enabled only when a dialog returns OK.
        /// </summary>
        private void selectButton_Click(object sender, EventArgs e)
        {            
            if (selectFolderRadioButton.Checked)
            {
                // The browser opens at the previous folder, but the field is cleared at once. If
                // the user cancels, no folder is chosen and the worker falls back to any files
                // picked earlier.
                var dlg = new FolderBrowserDialog();
                dlg.SelectedPath = this.selectedFolder;
                this.selectedFolder = "";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    this.selectedFolder = dlg.SelectedPath;
                    this.startButton.Enabled = true;
                    this.startButton.Select();
                }
            }
            else if (selectFilesRadioButton.Checked)
            {
                // Allows several XML files to be picked. A successful pick clears the folder so
                // that these files are the ones processed.
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.RestoreDirectory = true;
                dlg.Multiselect = true;
                dlg.Title = Messages.Get("SelectFilesDialog_BRAVADOR");
                dlg.Filter = Messages.Get("XmlFilter");

                this.selectedFiles.Clear();

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    this.selectedFiles.AddRange(dlg.FileNames);
                    this.selectedFolder = "";

                    this.startButton.Enabled = true;
                    this.startButton.Select();
                }

                dlg.Dispose();
            }
        }

        /// <summary>
        /// Toggles between starting and stopping a run. Stopping sets stopEvent and waits for the
        /// worker thread, so the button's text, isStarted and the thread field are only reset after
        /// the worker has ended.
        /// </summary>
        private void startButton_Click(object sender, EventArgs e)
        {
            if (this.isStarted)
            {
                this.stopEvent.Set();
                
                // Waits for the worker to end while still handling messages: the worker marshals
                // its work and its log lines to the UI thread with Invoke, so it can only reach
                // the stop check after the current file's tree update has run.
                while (!this.terminalCopyThread.Join(50)) System.Windows.Forms.Application.DoEvents();
                this.startButton.Text = Messages.Get("Start_BRAVADOR");
                this.isStarted = false;
                this.terminalCopyThread = null;
            }
            else
            {                
                // The event is reset before the thread starts; otherwise the Set left behind by
                // the previous run would stop the new run at its first file.
                this.startButton.Text = Messages.Get("Stop_BRAVADOR");
                this.isStarted = true;
                this.stopEvent.Reset();

                this.terminalCopyThread = new Thread(this.ThreadCopyTerminals);
                this.terminalCopyThread.Start();
            }            
        }
        #endregion

        #region Working Thread
        /// <summary>
        /// Runs on the worker thread. It builds the file list, then for each file parses it off the
        /// UI thread and applies all of that file's changes in a single Invoke on the tree. It
        /// checks for a stop before each file. At the end it sets stopEvent and restores the Start
        /// text whether the run finished, was stopped or failed.
        /// </summary>
        private void ThreadCopyTerminals(Object param)
        {
            try
            {               
                // Clears the log from the UI thread, since the worker may not touch the control
                // directly.
                this.loggingTextBox.Invoke((MethodInvoker)(() => this.loggingTextBox.Text = ""));

                List<String> filesList = new List<string>();

                // The folder wins over the file list. With neither set, the list is empty and the
                // run ends at once.
                if (!String.IsNullOrEmpty(this.selectedFolder))
                {
                    // Only the top level of the folder is searched, and only for files matching
                    // *.xml.
                    filesList.AddRange(System.IO.Directory.GetFiles(this.selectedFolder, "*.xml"));
                }
                else if (this.selectedFiles.Count > 0)
                {
                    filesList.AddRange(this.selectedFiles);
                }                

                foreach (String file in filesList)
                {
                    // A 10 ms wait that returns true once stopEvent has been set, either by the
                    // Stop button or by a Cancel chosen in the duplicate dialog while the previous
                    // file was handled.
                    if (this.stopEvent.WaitOne(10))
                    {
                        this.OutputToLogWindow(Messages.Get("ProcessingBreak_BRAVADOR"));
                        break;
                    }

                    this.OutputToLogWindow(String.Format(Messages.Get("ProcessingFile_BRAVADOR"), file));
                    
                    
                    // Parsing happens here on the worker thread. Only the tree changes below go to
                    // the UI thread.
                    List<TemplateInfo> list = this.LoadTemplateFile(file);
                    
                    // An empty list means the file could not be read as XML or held no Terminal
                    // elements under its root. Both cases are logged as a parse error and the file
                    // is skipped.
                    if (list.Count == 0)
                    {
                        this.OutputToLogWindow(Messages.Get("TemplateParsingError_BRAVADOR"));
                        this.OutputToLogWindow(String.Format(Messages.Get("ProcessingFileEnded_BRAVADOR"), file));
                        continue;
                    }

                    // Copies are added as siblings of the template under its parent, and
                    // duplicates are searched for there too.
                    XmlNodeCM parentNode = this.templateNode.ParentNode;

                    // Declared per file, so a "for all" choice only lasts until the current file
                    // is done. The initial CancelProcessing value means a Cancel in the first
                    // dialog of a file stops processing.
                    LoadTerminalsFromTemplateType mode = LoadTerminalsFromTemplateType.CancelProcessing;
                    String message = "";

                    // The whole file is applied on the UI thread. This lets the tree, the document
                    // and the task dialog be used from their owning thread, and OutputToLogWindow
                    // writes directly there. The worker blocks until this delegate returns.
                    this.treeView.Invoke(new MethodInvoker(
                        delegate
                        {
                            this.treeView.BeginUpdate();

                            // Both tree settings are switched off for the batch and restored in
                            // the finally block, even if an exception leaves the loop.
                            bool savedProcessSelectNode = this.treeView.ProcessSelectNode;
                            this.treeView.ProcessSelectNode = false;
                            bool savedSelectNewNodes = this.treeView.SelectNewNodes;
                            this.treeView.SelectNewNodes = false;

                            try
                            {
                                foreach (TemplateInfo info in list)
                                {
                                    this.OutputToLogWindow(String.Format(Messages.Get("ProcessingNode"), info.TerminalId));

                                    // The Identity path is split on either slash, so "A/B" and
                                    // "A\B" both become ["A","B"]. The search is for a sibling
                                    // with the template's element name whose identity at that path
                                    // equals this TerminalId.
                                    XmlNodeCM node = XmlWithSchemaDocument.LookForIdentityNode(parentNode, this.templateNode.Name, null,
                                            XmlWithSchemaDocument.GetSchemaAttribute(templateNodeSchema, "Lanlara:Identity", null).
                                                Split(new char[] { '\\', '/' }), info.TerminalId);

                                    // Find terminals with equal Id

                                    if (null != node && (mode != LoadTerminalsFromTemplateType.ReplaceAll && mode != LoadTerminalsFromTemplateType.LeaveExistsAll))
                                    {
                                        // Shown only when a duplicate exists and no "All" choice
                                        // has been made for this file yet.
                                        NTaskDialog taskDlg = new NTaskDialog();

                                        taskDlg.Title = String.Format(Messages.Get("IdentityViolationError"),
                                            XmlWithSchemaDocument.GetCaption(this.templateNodeSchema, false));


                                        // The button ids are the enum values, so the number Show
                                        // returns can be cast straight back to a mode.
                                        const int ReplaceOneId = (int) LoadTerminalsFromTemplateType.ReplaceOne;
                                        const int ReplaceAllId = (int) LoadTerminalsFromTemplateType.ReplaceAll;
                                        const int LeaveOneId = (int) LoadTerminalsFromTemplateType.LeaveExistsOne;
                                        const int Cancel = (int) LoadTerminalsFromTemplateType.CancelProcessing;

                                        // The dialog offers the predefined Cancel plus three large
                                        // buttons: replace, leave and stop. The verification
                                        // checkbox turns a replace or leave choice into a choice
                                        // for the rest of the file.
                                        taskDlg.PredefinedButtons = TaskDialogButtons.Cancel;
                                        taskDlg.Verification.Text = Messages.Get("ApplyToAllTerminalsFromTemplate_BRAVADOR");

                                        NPushButtonElement pb1 = new NPushButtonElement();
                                        pb1.Text = Messages.Get("ReplaceTerminal_BRAVADOR");
                                        pb1.Image = NSystemImages.Question;
                                        pb1.TreatAsOneEntity = false;
                                        pb1.ContentAlign = ContentAlignment.MiddleLeft;
                                        pb1.ImageAlign = ContentAlignment.TopLeft;
                                        pb1.TextAlign = ContentAlignment.TopLeft;
                                        pb1.ImageSize = new NSize(32, 32);
                                        pb1.Id = ReplaceOneId;

                                        NPushButtonElement pb2 = new NPushButtonElement();
                                        pb2.Text = Messages.Get("LeaveTerminal_BRAVADOR");
                                        pb2.Image = NSystemImages.Question;
                                        pb2.TreatAsOneEntity = false;
                                        pb2.ContentAlign = ContentAlignment.MiddleLeft;
                                        pb2.ImageAlign = ContentAlignment.TopLeft;
                                        pb2.TextAlign = ContentAlignment.TopLeft;
                                        pb2.ImageSize = new NSize(32, 32);
                                        pb2.Id = LeaveOneId;

                                        NPushButtonElement pb3 = new NPushButtonElement();
                                        pb3.Text = Messages.Get("StopProcessing_BRAVADOR");
                                        pb3.Image = NSystemImages.Question;
                                        pb3.TreatAsOneEntity = false;
                                        pb3.ContentAlign = ContentAlignment.MiddleLeft;
                                        pb3.ImageAlign = ContentAlignment.TopLeft;
                                        pb3.TextAlign = ContentAlignment.TopLeft;
                                        pb3.ImageSize = new NSize(32, 32);
                                        pb3.Id = Cancel;

                                        taskDlg.LargeUserButtons = new NPushButtonElement[] { pb1, pb2, pb3 };
                                        taskDlg.DefaultButtonId = ReplaceAllId;

                                        // Example: the user clicks Replace with the checkbox
                                        // ticked. Show returns 102, which is at least 100, so mode
                                        // becomes ReplaceOne, and the checkbox then promotes it to
                                        // ReplaceAll (100). Any return below 100, such as the
                                        // predefined Cancel, leaves mode as it was.
                                        int ret = taskDlg.Show();
                                        if (ret >= ReplaceAllId)
                                        {
                                            mode = (LoadTerminalsFromTemplateType)ret;

                                        }                      

                                        // Check if to apply current operation to all other items
                                        if (taskDlg.Verification.CheckState == CheckState.Checked)
                                        {
                                            // The promotion only affects the "One" modes. A
                                            // checked box with the stop choice leaves
                                            // CancelProcessing, which the check below then acts
                                            // on.
                                            if (mode == LoadTerminalsFromTemplateType.ReplaceOne)
                                            {
                                                mode = LoadTerminalsFromTemplateType.ReplaceAll;

                                            }
                                            else if (mode == LoadTerminalsFromTemplateType.LeaveExistsOne)
                                            {
                                                mode = LoadTerminalsFromTemplateType.LeaveExistsAll;

                                            }
                                        }

                                        // add log identity
                                        message = String.Format(Messages.Get("IdentityViolationError"),
                                            XmlWithSchemaDocument.GetCaption(templateNodeSchema, false));

                                        // The identity clash is logged every time the dialog is
                                        // shown, whatever the user chose.
                                        this.OutputToLogWindow(message);



                                        // Leaving the terminal loop stops work on this file, and the
                                        // stop event ends the file loop at its next check.
                                        if (mode == LoadTerminalsFromTemplateType.CancelProcessing || ret == (int)DialogResult.Cancel)
                                        {
                                            this.stopEvent.Set();
                                            break;
                                        }
                                    }

                                    // Keeping the existing node means no copy is made for this
                                    // terminal, and the loop moves on to the next one.
                                    if (null != node && (mode == LoadTerminalsFromTemplateType.LeaveExistsAll || mode == LoadTerminalsFromTemplateType.LeaveExistsOne))
                                    {
                                        // add log
                                        message = String.Format(Messages.Get("LeavingTerminal_BRAVADOR"), info.TerminalId);
                                        this.OutputToLogWindow(message);

                                        continue;
                                    }

                                    // Replacing removes the existing node entirely and then adds a
                                    // fresh copy of the template. None of the old node's other
                                    // contents are kept.
                                    if (null != node && (mode == LoadTerminalsFromTemplateType.ReplaceAll || mode == LoadTerminalsFromTemplateType.ReplaceOne))
                                    {
                                        // add log
                                        message = String.Format(Messages.Get("ReplacingTerminal_BRAVADOR"), info.TerminalId);
                                        this.OutputToLogWindow(message);
                                        this.document.RemoveNode(node);
                                    }

                                    // A copy of the template is added under the same parent with
                                    // its identity set to TerminalId. The fields below overwrite
                                    // only the values the import file supplies.
                                    XmlNodeCM newNode = this.document.AddNodeClone(
                                        parentNode, 
                                        this.templateNode,
                                        this.templateNodeIdentityPath,
                                        info.TerminalId);

                                    // An empty or missing import value is skipped, so the
                                    // template's value stays. A value that fails the node's schema
                                    // type is logged with the node path and reason, and is not
                                    // written.
                                    XmlNodeCM terminalNode = XmlWithSchemaDocument.GetNode(newNode, pathToAddress);
                                    if (null != terminalNode && !String.IsNullOrEmpty(info.Address))
                                    {
                                        if (this.document.IsBadValueOfSimpleType(terminalNode, info.Address, ref message))
                                        {                                            
                                            String nodePath = this.document.GetNodePath(terminalNode, 0);

                                            message = String.Format(Messages.Get("Import_InvalidData"),
                                                String.Format(Messages.Get("Import_InvalidValue"), nodePath, info.Address, message));
                                            this.OutputToLogWindow(message);
                                        }
                                        else
                                        {
                                            this.document.SetInnerText(terminalNode, info.Address, true, true);
                                        }
                                    }

                                    // Same rule for the serial number: written only when present
                                    // and valid for the node's schema type.
                                    terminalNode = XmlWithSchemaDocument.GetNode(newNode, pathToSerialNumber);
                                    if (null != terminalNode && !String.IsNullOrEmpty(info.SerialNo))
                                    {
                                        if (this.document.IsBadValueOfSimpleType(terminalNode, info.SerialNo, ref message))
                                        {                                            
                                            String nodePath = this.document.GetNodePath(terminalNode, 0);

                                            message = String.Format(Messages.Get("Import_InvalidData"),
                                                String.Format(Messages.Get("Import_InvalidValue"), nodePath, info.SerialNo, message));
                                            this.OutputToLogWindow(message);
                                        }
                                        else
                                        {
                                            this.document.SetInnerText(terminalNode, info.SerialNo, true, true);
                                        }
                                    }

                                    terminalNode = XmlWithSchemaDocument.GetNode(newNode, pathToVirtualPOSID);                                    
                                    // Only the first registered terminal is used. With none,
                                    // VirtualPOSID and the keys keep whatever the template holds.
                                    RegisteredTerminalInfo rti = info.RegisteredTerminals.Count>0 ? info.RegisteredTerminals[0] : null;
                                    if (null != rti)
                                    {
                                        if (null != terminalNode && !String.IsNullOrEmpty(rti.VirtualPOSID))
                                        {
                                            if (this.document.IsBadValueOfSimpleType(terminalNode, rti.VirtualPOSID, ref message))
                                            {                                                
                                                String nodePath = this.document.GetNodePath(terminalNode, 0);

                                                message = String.Format(Messages.Get("Import_InvalidData"),
                                                    String.Format(Messages.Get("Import_InvalidValue"), nodePath, rti.VirtualPOSID, message));
                                                this.OutputToLogWindow(message);
                                            }
                                            else
                                            {
                                                this.document.SetInnerText(terminalNode, rti.VirtualPOSID, true, true);
                                            }
                                        }

                                        // The key container copied from the template is emptied
                                        // and rebuilt from the import. A terminal whose import has
                                        // no key values ends up with no keys at all.
                                        terminalNode = XmlWithSchemaDocument.GetNode(newNode, pathToWKey);
                                        if (null != terminalNode)
                                        {
                                            // Clear WKeys
                                            this.document.RemoveAllChildren(terminalNode);

                                            XmlSchemaElement wKeysSchemaElement = this.document.GetSchemaElement(terminalNode);

                                            if (null != wKeysSchemaElement)
                                            {
                                                // The per-key element definition is looked up in the
                                                // schema so that each new key node can be created
                                                // from schema defaults.
                                                wKeysSchemaElement = XmlWithSchemaDocument.GetSchemaChildByName(wKeysSchemaElement, "WKey");
                                                if (null != wKeysSchemaElement)
                                                {
                                                    // Add TPK
                                                    if (!String.IsNullOrEmpty(rti.WKeyTPK))
                                                    {
                                                        // Each non-empty key value gets its own new child,
                                                        // in the order TPK, TAK, TDK. KeyProfile is set to
                                                        // the enumeration name the schema gives for a fixed
                                                        // value, and if none is found the profile keeps its
                                                        // default.
                                                        XmlNodeCM wkeyNode = this.document.CreateSubNodeByDefault(terminalNode, wKeysSchemaElement);
                                                        if (null != wkeyNode)
                                                        {
                                                            XmlNodeCM wkeyValueNode = XmlWithSchemaDocument.GetNode(wkeyNode, "KeyProfile");
                                                            if (null != wkeyValueNode)
                                                            {
                                                                XmlSchemaElement schemaElement = this.document.GetSchemaElement(wkeyValueNode);
                                                                String enumName = XmlWithSchemaDocument.GetEnumerationName("1", schemaElement);
                                                                if (!String.IsNullOrEmpty(enumName))
                                                                {
                                                                    this.document.SetInnerText(wkeyValueNode, enumName, true, true);
                                                                }
                                                            }

                                                            wkeyValueNode = XmlWithSchemaDocument.GetNode(wkeyNode, "KeyValue");
                                                            if (null != wkeyValueNode)
                                                            {                                                                
                                                                // The key value is checked against the KeyValue
                                                                // node's schema type. If it is rejected, the new key
                                                                // node stays with its default value and the error is
                                                                // logged.
                                                                if (this.document.IsBadValueOfSimpleType(wkeyValueNode, rti.WKeyTPK, ref message))
                                                                {                                                                    
                                                                    String nodePath = this.document.GetNodePath(terminalNode, 0);

                                                                    message = String.Format(Messages.Get("Import_InvalidData"),
                                                                        String.Format(Messages.Get("Import_InvalidValue"), nodePath, rti.WKeyTPK, message));
                                                                    this.OutputToLogWindow(message);
                                                                }
                                                                else
                                                                {
                                                                    this.document.SetInnerText(wkeyValueNode, rti.WKeyTPK, true, true);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // Add TAK
                                                if (!String.IsNullOrEmpty(rti.WKeyTAK))
                                                {
                                                    // Same pattern as the TPK key, but with a different
                                                    // profile value passed to the enumeration lookup.
                                                    XmlNodeCM wkeyNode = this.document.CreateSubNodeByDefault(terminalNode, wKeysSchemaElement);
                                                    if (null != wkeyNode)
                                                    {
                                                        XmlNodeCM wkeyValueNode = XmlWithSchemaDocument.GetNode(wkeyNode, "KeyProfile");
                                                        if (null != wkeyValueNode)
                                                        {
                                                            XmlSchemaElement schemaElement = this.document.GetSchemaElement(wkeyValueNode);
                                                            String enumName = XmlWithSchemaDocument.GetEnumerationName("0", schemaElement);
                                                            if (!String.IsNullOrEmpty(enumName))
                                                            {
                                                                this.document.SetInnerText(wkeyValueNode, enumName, true, true);
                                                            }
                                                        }

                                                        wkeyValueNode = XmlWithSchemaDocument.GetNode(wkeyNode, "KeyValue");
                                                        if (null != wkeyValueNode)
                                                        {
                                                            if (this.document.IsBadValueOfSimpleType(wkeyValueNode, rti.WKeyTAK, ref message))
                                                            { 
                                                                String nodePath = this.document.GetNodePath(terminalNode, 0);

                                                                message = String.Format(Messages.Get("Import_InvalidData"),
                                                                    String.Format(Messages.Get("Import_InvalidValue"), nodePath, rti.WKeyTAK, message));
                                                                this.OutputToLogWindow(message);
                                                            }
                                                            else
                                                            {
                                                                this.document.SetInnerText(wkeyValueNode, rti.WKeyTAK, true, true);
                                                            }
                                                        }
                                                    }
                                                }


                                                // Add TDK
                                                if (!String.IsNullOrEmpty(rti.WKeyTDK))
                                                {
                                                    // Same pattern again for the TDK key, with its own
                                                    // profile value.
                                                    XmlNodeCM wkeyNode = this.document.CreateSubNodeByDefault(terminalNode, wKeysSchemaElement);
                                                    if (null != wkeyNode)
                                                    {
                                                        XmlNodeCM wkeyValueNode = XmlWithSchemaDocument.GetNode(wkeyNode, "KeyProfile");
                                                        if (null != wkeyValueNode)
                                                        {
                                                            XmlSchemaElement schemaElement = this.document.GetSchemaElement(wkeyValueNode);
                                                            String enumName = XmlWithSchemaDocument.GetEnumerationName("8", schemaElement);
                                                            if (!String.IsNullOrEmpty(enumName))
                                                            {
                                                                this.document.SetInnerText(wkeyValueNode, enumName, true, true);
                                                            }
                                                        }

                                                        wkeyValueNode = XmlWithSchemaDocument.GetNode(wkeyNode, "KeyValue");
                                                        if (null != wkeyValueNode)
                                                        {                                                                
                                                            if (this.document.IsBadValueOfSimpleType(wkeyValueNode, rti.WKeyTDK, ref message))
                                                            {                                                                    
                                                                String nodePath = this.document.GetNodePath(terminalNode, 0);

                                                                message = String.Format(Messages.Get("Import_InvalidData"),
                                                                    String.Format(Messages.Get("Import_InvalidValue"), nodePath, rti.WKeyTDK, message));
                                                                this.OutputToLogWindow(message);
                                                            }
                                                            else
                                                            {
                                                                this.document.SetInnerText(wkeyValueNode, rti.WKeyTDK, true, true);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }                                    
                                }
                            }
                            finally
                            {
                                // Restored in reverse order of saving. EndUpdate lets the tree
                                // redraw all of this file's additions at once.
                                this.treeView.SelectNewNodes = savedSelectNewNodes;
                                this.treeView.ProcessSelectNode = savedProcessSelectNode;
                                this.treeView.EndUpdate();
                                // Scrolls the tree to keep the current selection in view after the
                                // batch.
                                if (this.treeView.SelectedNode != null)
                                {
                                    this.treeView.SelectedNode.EnsureVisible();
                                }
                            }
                        }));

                    // Logged even after a Cancel. The stop event set by that Cancel then ends the
                    // loop at the next file, or the loop simply ends if this was the last file.
                    this.OutputToLogWindow(String.Format(Messages.Get("ProcessingFileEnded_BRAVADOR"), file));
                }
            }
            catch (Exception e)
            {
                // Any exception ends the whole run. This includes one thrown inside the tree
                // delegate, because Control.Invoke rethrows it on this thread. The exception goes
                // to the application log only, not to the log window.
                Log.Write(e);
            }

            // Leaves the event set after a normal end too; the next Start resets it.
            this.stopEvent.Set();
            // Any control can marshal the call, so the log box is used to restore the button's
            // text on the UI thread.
            this.loggingTextBox.Invoke((MethodInvoker)(() => this.startButton.Text = Messages.Get("Start_BRAVADOR")));
            isStarted = false;
        }

        /// <summary>
        /// Appends a line to the log box from either thread. The worker reaches the Invoke path,
        /// while calls made inside the tree delegate already run on the UI thread and write
        /// directly. Update repaints at once, because the UI thread pumps no messages while it is
        /// inside that long delegate.
        /// </summary>
        private void OutputToLogWindow(string text)
        {           
            if (this.loggingTextBox.InvokeRequired)
            {
                this.loggingTextBox.Invoke(new MethodInvoker(
                    delegate
                    {
                        this.loggingTextBox.Text += text + "\r\n";
                        this.loggingTextBox.Update();
                    }));
            }
            else
            {
                this.loggingTextBox.Text += text + "\r\n";
                this.loggingTextBox.Update();
            }

            // Every line shown is also written to the application log at a debug level.
            Log.Write(text, Log.LogLevel.LOGLEVEL_DEBUG_MODE2);
        }
        #endregion

        #region Xml Parse

        /// <summary>
        /// Values read for one Terminal element of an import file. A field whose element is missing
        /// stays null, and the copy step treats null the same as empty.
        /// </summary>
        private class TemplateInfo
        {
            public String TerminalId;
            public String Address;
            public String SerialNo;
            public readonly List<RegisteredTerminalInfo> RegisteredTerminals = new List<RegisteredTerminalInfo>();
        }

        /// <summary>
        /// Values from the single RegisteredTerminal element of a Terminal; any key left null or
        /// empty is not created.
        /// </summary>
        private class RegisteredTerminalInfo
        {
            public String VirtualPOSID;
            public String WKeyTPK;
            public String WKeyTAK;
            public String WKeyTDK;
        }

        /// <summary>
        /// Parses one import file into a list of terminal records. Failures are caught and logged,
        /// and the records built before the failure are still returned, so a file that breaks
        /// halfway yields a partial list and one that cannot be loaded yields an empty list.
        /// </summary>
        private List<TemplateInfo> LoadTemplateFile(String file)
        {
            List<TemplateInfo> templatesList = new List<TemplateInfo>();

            // Check Xml
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlTextReader reader = new XmlTextReader(file);
                // With no resolver, external resources referenced by the file, such as a DTD, are
                // not fetched while it loads.
                reader.XmlResolver = null;
                doc.Load(reader);                

                // Each Terminal element under the document root becomes one record, even if it
                // lacks a TerminalId.
                List<XmlNode> terminals = XmlWithSchemaDocument.GetNodes(doc.DocumentElement, "Terminal");
                foreach (XmlNode node in terminals)
                {
                    TemplateInfo terminalInfo = new TemplateInfo();
                    
                    XmlNode xn = XmlWithSchemaDocument.GetNode(node, pathToTerminalId);
                    if (null != xn)
                    {
                        terminalInfo.TerminalId = xn.InnerText;
                    }

                    xn = XmlWithSchemaDocument.GetNode(node, pathToAddress);
                    if (null != xn)
                    {
                        terminalInfo.Address = xn.InnerText;
                    }

                    xn = XmlWithSchemaDocument.GetNode(node, pathToSerialNumber);
                    if (null != xn)
                    {
                        terminalInfo.SerialNo = xn.InnerText;
                    }

                    // Only one RegisteredTerminal is read per Terminal, so RegisteredTerminals
                    // holds at most one entry.
                    XmlNode regTermNode = XmlWithSchemaDocument.GetNode(node, "RegisteredTerminal");
                    if (null != regTermNode)
                    {
                        RegisteredTerminalInfo rti = new RegisteredTerminalInfo();

                        xn = XmlWithSchemaDocument.GetNode(regTermNode, "VirtualPOSID");
                        if (null != xn)
                        {
                            rti.VirtualPOSID = xn.InnerText;
                        }

                        xn = XmlWithSchemaDocument.GetNode(regTermNode, "WKeyTPK");
                        if (null != xn)
                        {
                            rti.WKeyTPK = xn.InnerText;
                        }
                        
                        xn = XmlWithSchemaDocument.GetNode(regTermNode, "WKeyTAK");
                        if (null != xn)
                        {
                            rti.WKeyTAK = xn.InnerText;
                        }

                        xn = XmlWithSchemaDocument.GetNode(regTermNode, "WKeyTDK");
                        if (null != xn)
                        {
                            rti.WKeyTDK = xn.InnerText;
                        }

                        terminalInfo.RegisteredTerminals.Add(rti);
                    }

                    templatesList.Add(terminalInfo);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            
            // Returned in the same order as the Terminal elements, which is the order in which
            // copies are added to the tree.
            return templatesList;
        }

        #endregion

    }
}
