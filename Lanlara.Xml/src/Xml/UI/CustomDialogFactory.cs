/*
 * Turns a dialog reference string into a CustomDialog, fills it with the document, parameter,
 * current value and node, and runs it to get a new node value. The constructor parses the
 * reference once. A bare name selects one of the built-in dialogs in a switch, while
 * "assembly#type" makes the factory load the type from that assembly file. Edit drives the
 * sequence of CreateDialog, InitDialog and DoModal, and falls back to the incoming value on
 * cancel, failure or an unknown name. The nested FileDialog, FolderDialog and DSNDialog classes
 * wrap Windows Forms and ODBC pickers behind the CustomDialog interface.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

using Lanlara.LogRoute;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Creates and initializes customized dialogs for editing XML-nodes.
    /// </summary>
    public class CustomDialogFactory
    {
        /// <summary>
        /// Path of the assembly file that holds a custom dialog type. It stays null when the
        /// reference has no '#', and then both Create methods use their built-in switch instead of
        /// loading a type.
        /// </summary>
        private String editorAssembly;

        /// <summary>
        /// Initializes factory instance.
        /// </summary>
        /// <param name="classRef">Name of the class to be used for dialog creation.</param>
        /// <param name="param">Parameter for custom dialog.</param>
        /// <param name="doc">XML-document contained corresponding node.</param>
        public CustomDialogFactory(String classRef, String param, XmlWithSchemaDocument doc)
        {
            // Init must run first, because it sets TypeName and, for an external reference,
            // editorAssembly, which both Create methods read.
            this.Init(classRef);
            this.Params = param;
            this.xmlDocument = doc;
        }

        private void Init(String classRef)
        {
            // Example: "Editors.dll#My.Dialog" gives editorAssembly "Editors.dll" and TypeName
            // "My.Dialog". "FolderDialog" alone gives TypeName "FolderDialog" and leaves
            // editorAssembly null.
            String[] splitted = classRef.Split('#');
            if (splitted.Length == 1)
            {
                this.TypeName = classRef;
                return;
            }
            // Three or more parts, such as "a#b#c", are rejected through MessagesGUI with the
            // InvalidDialogTypeRef message.
            if (splitted.Length != 2)
            {
                MessagesGUI.ThrowMessage("InvalidDialogTypeRef");
            }

            this.editorAssembly = splitted[0];
            // A path counts as absolute when it starts with a drive letter and colon or with two
            // backslashes (a UNC share). Anything else is taken relative to the directory of the
            // executing assembly, so "Editors.dll" becomes "<that directory>\Editors.dll" whatever
            // the process current directory is.
            if ((!Char.IsLetter(editorAssembly[0]) || editorAssembly[1] != ':')
                && (editorAssembly[0] != '\\' || editorAssembly[1] != '\\'))
            {
                editorAssembly =
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                    + '\\' + editorAssembly;
            }
            this.TypeName = splitted[1];
        }

        /// <summary>
        /// Executes a dialog.
        /// </summary>
        /// <param name="node">The XML-node being edited.</param>
        /// <param name="val">Current value of the node.</param>
        /// <returns>Value selected in the dialog.</returns>
        public String Edit(XmlNodeCM node, String val)
        {
            // Any exception from building, initializing or showing the dialog is shown to the user
            // and logged, and the method then returns val.
            try
            {
                CustomDialog dialog = this.CreateDialog(node, val);
                // CreateDialog returns null when the type name is unknown or loading failed, and
                // the original value is then kept.
                if (dialog != null)
                {
                    this.InitDialog(dialog, val, node);
                    // A false DoModal result (cancel, or an empty ODBC answer) also keeps val.
                    // Only a confirmed dialog replaces it with dialog.Value.
                    if (dialog.DoModal())
                    {
                        return dialog.Value;
                    }
                }
            }
            catch (Exception e)
            {
                MessagesGUI.DisplayError(e);
                Log.Write(e);
            }
            return val;
        }

        /// <summary>
        /// Creates dialog instance based on the class reference string.
        /// </summary>
        /// <param name="node">XML node.</param>
        /// <param name="val">Current value of the node.</param>
        /// <returns>The dialog object instance.</returns>
        public CustomDialog CreateDialog(XmlNodeCM node, String val)
        {
            // Creating instances of CustomDialog implementation
            CustomDialog custom = null;
            try
            {
                // Built-in names are matched exactly and case-sensitively, and any name not listed
                // falls to the default branch.
                if (this.editorAssembly == null)
                {
                    switch (this.TypeName)
                    {
                        case "OpenFileDialog":
                            // The database variant is used only when the static isDataBase flag is
                            // set and the schema lacks the StoreFilesOnDisk flag. Otherwise an
                            // ordinary open-file dialog on the file system is used.
                            bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(xmlDocument.Schema, "StoreFilesOnDisk");
                            if (XmlWithSchemaDocument.isDataBase && !storeFilesOnDisk)
                            {
                                custom = new OpenFileDatabaseDialog(null);
                            }
                            else
                            {
                                custom = new FileDialog(true);
                            }
                            break;
                        case "SaveFileDialog":
                            custom = new FileDialog(false);
                            break;
                        case "FolderDialog":
                            custom = new FolderDialog();
                            break;
                        case "MultipleSelectDialog":
                            custom = new MultipleSelectDialog();
                            break;
                        case "MultilineEditorDialog":
                            custom = new MultilineEditorDialog();
                            break;
                        case "BitMaskDialog":
                            custom = new BitMaskDialog();
                            break;
                        case "SingleSelectDialog":
                            custom = new SingleSelectDialog();
                            break;
                        case "SelectOrderedSetDialog":
                            custom = new SelectOrderedSetDialog();
                            break;
                        case "OpenFileDatabaseDialog":
                            custom = new OpenFileDatabaseDialog(null);
                            break;
                        case "DSNDialog":
                            custom = new DSNDialog();
                            break;
                        case "PasswordDialog":
                            custom = new PasswordDialog();
                            break;
                        case "TableRadioSelectDialog":
                            custom = new TableRadioSelectDialog();
                            break;
                        case "MultiNodesDialog":
                            custom = new MultiNodesDialog();
                            break;
                        default:
                            // Whatever this raises is caught below and only logged, so the method
                            // returns null.
                            MessagesGUI.ThrowMessage("InvalidDialogTypeRef");
                            break;
                    }
                }
                else
                {
                    // Loads the assembly from the file path and creates TypeName through its
                    // parameterless constructor. A missing file, a missing type or a type that is
                    // not a CustomDialog ends in the catch below with a null result.
                    custom = (CustomDialog)Activator.CreateInstanceFrom(
                        this.editorAssembly, this.TypeName).Unwrap();
                }
            }
            catch (Exception e)
            {
                // Failures are logged without a message to the user, and Edit treats the resulting
                // null as keeping the current value.
                Log.Write(e);
            }
            return custom;
        }

        /// <summary>
        /// creates dialog instance for converting
        /// </summary>
        /// <param name="node">The XML-node being edited.</param>
        /// <param name="val">Current value of the node.</param>
        /// <returns>The dialog object instance.</returns>
        public CustomDialog CreateDialogForConverting(XmlNodeCM node, String val)
        {
            // Creating instances of CustomDialog implementation
            CustomDialog custom = null;
            try
            {
                if (this.editorAssembly == null)
                {
                    // Same mapping as CreateDialog, with two differences. OpenFileDialog always
                    // yields the file-system dialog, with no database check. MultiNodesDialog is
                    // not listed and falls to the default branch.
                    switch (this.TypeName)
                    {
                        case "OpenFileDialog":
                            custom = new FileDialog(true);
                            break;
                        case "SaveFileDialog":
                            custom = new FileDialog(false);
                            break;
                        case "FolderDialog":
                            custom = new FolderDialog();
                            break;
                        case "MultipleSelectDialog":
                            custom = new MultipleSelectDialog();
                            break;
                        case "MultilineEditorDialog":
                            custom = new MultilineEditorDialog();
                            break;
                        case "BitMaskDialog":
                            custom = new BitMaskDialog();
                            break;
                        case "SingleSelectDialog":
                            custom = new SingleSelectDialog();
                            break;
                        case "SelectOrderedSetDialog":
                            custom = new SelectOrderedSetDialog();
                            break;
                        case "OpenFileDatabaseDialog":
                            custom = new OpenFileDatabaseDialog(null);
                            break;
                        case "DSNDialog":
                            custom = new DSNDialog();
                            break;
                        case
                            "PasswordDialog":
                            custom = new PasswordDialog();
                            break;
                        case "TableRadioSelectDialog":
                            custom = new TableRadioSelectDialog();
                            break;
                        default:
                            MessagesGUI.ThrowMessage(
                                "InvalidDialogTypeRef");
                            break;
                    }
                }
                else
                {
                    // External types load as in CreateDialog: a failure is logged and null is
                    // returned.
                    custom = (CustomDialog)Activator.CreateInstanceFrom(
                        this.editorAssembly, this.TypeName).Unwrap();
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            return custom;
        }

        /// <summary>
        /// Copies the factory's document and parameter plus the given value and node into the
        /// dialog. It must run before DoModal, since the wrappers read Value there and FileDialog
        /// takes its filter from Params.
        /// </summary>
        public void InitDialog(CustomDialog custom, String val, XmlNodeCM node)
        {
            custom.Document = this.xmlDocument;
            custom.Params = this.Params;
            custom.Value = val;
            custom.Node = node;
        }

        #region IDialog properties

        /// <summary>
        /// Type name of the dialog.
        /// </summary>
        public String TypeName { get; private set; }

        /// <summary>
        /// Dialog parameter.
        /// </summary>
        public String Params { get; private set; }

        /// <summary>
        /// Reference to the currently loaded XML-document.
        /// </summary>
        public XmlWithSchemaDocument xmlDocument { get; private set; }

        #endregion

        #region dialog wrapper classes

        /// <summary>
        /// Wraps the Windows Forms open or save file dialog. The mode is fixed at construction, and
        /// the document and node are ignored.
        /// </summary>
        class FileDialog : CustomDialog
        {
            private String path;
            private String filter;
            private readonly bool openMode;

            #region CustomDialog Members
            public FileDialog(bool open)
            {
                this.openMode = open;
            }
            String CustomDialog.Params
            {
                set
                {
                    String group;
                    // Only the filter part of the parameter is kept; the group part is
                    // discarded.
                    Lanlara.DB.DatabaseUtil.SplitFileName(value, out filter, out group);
                }
            }
            String CustomDialog.Value
            {
                get { return path; }
                set { path = value; }
            }
            XmlWithSchemaDocument CustomDialog.Document
            {
                set { }
            }
            XmlNodeCM CustomDialog.Node
            {
                set { }
            }

            bool CustomDialog.DoModal()
            {
                System.Windows.Forms.FileDialog f;
                if (openMode)
                    f = new OpenFileDialog();
                else
                    f = new SaveFileDialog();
                // A non-empty current path preselects that file and starts browsing in its folder;
                // for example, "C:\data\a.xml" opens in "C:\data".
                if (path.Length > 0)
                {
                    f.FileName = path;
                    f.InitialDirectory = Path.GetDirectoryName(path);
                }

                // A null filter leaves the dialog's default filter in place.
                if (filter != null)
                {
                    f.Filter = filter;
                }
                // The process current directory is captured and restored on both outcomes, because
                // navigating in a file dialog can change it and later relative paths would then
                // resolve elsewhere.
                String curDir = Directory.GetCurrentDirectory();
                if (f.ShowDialog() == DialogResult.OK)
                {
                    Directory.SetCurrentDirectory(curDir);
                    path = f.FileName;
                    return true;
                }
                Directory.SetCurrentDirectory(curDir);
                return false;
            }

            #endregion
        }

        /// <summary>
        /// Wraps FolderBrowserDialog. Only Value is used, and the other members ignore their input.
        /// </summary>
        class FolderDialog : CustomDialog
        {
            private String path;

            #region CustomDialog Members

            String CustomDialog.Params
            {
                set { }
            }
            String CustomDialog.Value
            {
                get { return path; }
                set { path = value; }
            }
            XmlWithSchemaDocument CustomDialog.Document
            {
                set { }
            }
            XmlNodeCM CustomDialog.Node
            {
                set { }
            }

            bool CustomDialog.DoModal()
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                {
                    f.ShowNewFolderButton = true;
                    // A non-empty stored path becomes the initially selected folder.
                    if (path.Length > 0)
                    {
                        f.SelectedPath = path;
                    }
                    // The current directory is saved and restored around the dialog, as in
                    // FileDialog.
                    String curDir = Directory.GetCurrentDirectory();
                    if (f.ShowDialog() == DialogResult.OK)
                    {
                        Directory.SetCurrentDirectory(curDir);
                        path = f.SelectedPath;
                        return true;
                    }
                    Directory.SetCurrentDirectory(curDir);
                    return false;
                }
            }

            #endregion
        }

        /// <summary>
        /// Lets the user pick an ODBC data source and stores the resulting connection string as the
        /// value.
        /// </summary>
        class DSNDialog : CustomDialog
        {
            private String connectionString;

            #region CustomDialog Members

            String CustomDialog.Params
            {
                set { }
            }
            String CustomDialog.Value
            {
                get { return connectionString; }
                set { connectionString = value; }
            }
            XmlWithSchemaDocument CustomDialog.Document
            {
                set { }
            }
            XmlNodeCM CustomDialog.Node
            {
                set { }
            }

            bool CustomDialog.DoModal()
            {
                // The process main window handle is passed as the owner. The answer overwrites the
                // stored value, but a null or empty answer makes DoModal return false, so Edit
                // keeps the original value.
                connectionString = Lanlara.DB.DatabaseUtil.AskOdbcDsn(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
                return !(String.IsNullOrEmpty(connectionString));
            }

            #endregion
        }

        #endregion

    }

}
