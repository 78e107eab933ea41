namespace Lanlara.WizardPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Xml.Schema;
    using Lanlara.ConfigMaster.Automation;
    using Lanlara.ResourceLibrary;
    using Lanlara.Xml;
    using Lanlara.XmlTree;
    using Messages = Lanlara.Xml.Messages;

    /// <summary>
    /// Plugin Wizard.
    /// </summary>
    public class WizardPlugin : CMDefaultPlugin
    {
        private static readonly Assembly ResourceContainer = Assembly.GetExecutingAssembly();

        private readonly CMPluginDefaultConfiguration config = new CMPluginDefaultConfiguration
            {
                PluginName = "Wizard plugin",
                PluginVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                IconName = "Lanlara.WizardPlugin.мастер.ico",
                MenuItemName = "WizardItem",
                MenuItemCaption = Messages.Get("MenuWizardCallPlugin"),
                ToolbarItemName = BUTTON_WIZARD_CALL,
                ToolbarItemTooltip = Messages.Get("ToolbarTipWizardCallPlugin"),
            };

        private const string BUTTON_WIZARD_CALL = "buttonWizardCall";

        private XmlTree xmlTreeView;

        private const string BUTTON_MULTIPLE_EDIT_CALL = "buttonMultipleEditCall";
        private ToolStripItem multipleEditButton;

        private string configFile = "";

        /// <summary>
        /// This function must return object with default configuration for current CM+ plug-in.
        /// However, plug-in can load configuration from another source and do not use this 
        /// function, in this case return null.
        /// </summary>
        /// <param name="resourceContainer">
        /// This parameter must return the assembly, which contains the images and strings if they 
        /// require to be taken from the resource plug-in. In addition, the values of 
        /// the <see cref="CMPluginDefaultConfiguration.IconName"/> parameters will be taken from there.
        /// </param>
        /// <returns>
        /// <see cref="CMPluginDefaultConfiguration"/> Object.
        /// </returns>
        protected override CMPluginDefaultConfiguration GetConfiguration(out Assembly resourceContainer)
        {
            resourceContainer = ResourceContainer;
            return config;
        }

        /// <summary>
        /// This function is called directly before unloading the plug-in.
        /// For example, can be used for deleting the buttons added to the 
        /// standard toolbar through the <see cref="IApplicationWindow.AddToToolbar"/>. 
        /// However, it is recommended that the buttons added through the 
        /// <see cref="IApplicationWindow.AddToToolbar"/> are deleted by 
        /// <see cref="IPEApplicationWindow.RemoveFromToolbar"/> to prevent improper
        /// handling of the button click events that are already free.
        /// </summary>
        protected override void OnBeforeUnload()
        {
            // The toolbar button is removed explicitly, so that a click after unloading does not
            // reach a freed handler. Settings are then saved.
            if (multipleEditButton != null)
            {
                window.RemoveFromToolbar(multipleEditButton);
            }

            WizardPluginSettings.Save();
        }

        /// <summary>
        /// This is executed directly after plug-in initialization.
        /// </summary>
        protected override void OnAfterInit()
        {
            multipleEditButton = window.AddToToolbar(BUTTON_MULTIPLE_EDIT_CALL, Messages.Get("ToolbarTipMultipleEditCallPlugin"), OnMultipleEditCall, new Pair<Image, Image>(ResourceLibrary.GetIcon("Lanlara.WizardPlugin.multipleEdit.ico", new System.Drawing.Size(16, 16), ResourceContainer).ToBitmap(), ResourceLibrary.GetIcon("Lanlara.WizardPlugin.multipleEdit.ico", new System.Drawing.Size(32, 32), ResourceContainer).ToBitmap()), true);
        }

        /// <summary>
        /// This function must return the array with ToolStripItem, which will be added to the list of 
        /// elements of the context menu of the tree view of the main configuration management window.
        /// <para>Important! This function must handle the situation when node was not selected in the tree view.</para>
        /// </summary>
        /// <param name="selectedNode">Selected node, null if node was not selected.</param>
        /// <param name="selectedSchema">Schema description Node.</param>
        /// <returns>Array with ToolStripItem.</returns>
        protected override ToolStripItem[] OnAddContextMenuItems(XmlNodeCM selectedNode, XmlSchemaElement selectedSchema)
        {
            var menuItems = new List<ToolStripItem>();
            string[] plugins;
            ToolStripMenuItem item;

            // The menu item for the wizard appears only when the schema's plugin list names this
            // assembly. The names are compared exactly, so spaces around the commas stop a match.
            string plugin = Document.GetSchemaAttribute(selectedSchema, "Lanlara:Plugin");

            if (plugin != null)
            {
                plugins = plugin.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries);

                foreach (var pluginName in plugins)
                {
                    if (pluginName.Equals(Assembly.GetExecutingAssembly().GetName().Name))
                    {
                        item = new ToolStripMenuItem(
                            Messages.Get("MenuWizardCallPlugin"),
                            ResourceLibrary.GetIcon("Lanlara.WizardPlugin.мастер.ico", new System.Drawing.Size(16, 16), ResourceContainer).ToBitmap(), OnWizardCall);
                           
                        menuItems.Add(item);
                        break;
                    }
                }
            }

            if (CanCallMultipleEdit(selectedSchema))
            {
                menuItems.Add(new ToolStripSeparator());

                item = new ToolStripMenuItem(Messages.Get("MenuMultipleEditCallPlugin"), ResourceLibrary.GetIcon("Lanlara.WizardPlugin.multipleEdit.ico", new System.Drawing.Size(16, 16), ResourceContainer).ToBitmap(), OnMultipleEditCall);

                menuItems.Add(item);
            }

            // Null is returned instead of an empty array when there is nothing to add.
            return menuItems.Count > 0 ? menuItems.ToArray() : null;
        }

        /// <summary>
        /// This function is called as a programmatic response to selection of any 
        /// element in the tree view of the main configuration management window.
        /// </summary>
        /// <param name="treeNode">TreeNode, which corresponds to selected node of XML document.</param>
        /// <param name="xmlNode">Selected node of XML document.</param>
        /// <param name="selectedSchema">Schema description Node.</param>
        protected override void OnTreeNodeSelected(TreeNode treeNode, XmlNodeCM xmlNode, XmlSchemaElement selectedSchema)
        {
            if (xmlNode != null)
            {
                // The tree is saved only when a real XML node is selected. Later calls read the
                // current selection from this tree.
                this.xmlTreeView = treeNode.TreeView as XmlTree;
            }
        }

        /// <summary>
        /// This function is called if the CM+ plug-in has been automatically called from the main 
        /// window by the programmatic response to the element selection in the tree view (see 
        /// <see cref="CMDefaultPlugin.OnTreeNodeSelected"/>).
        /// </summary>
        /// <param name="sender">Source.</param>
        protected override void OnCMPluginCall(object sender)
        {
            OnWizardCall(sender, null);
        }

        /// <summary>
        /// The processing of the call <see cref="CMDefaultPlugin"/>.
        /// </summary>
        /// <param name="sender">Source.</param>
        /// <param name="e">Empty arguments.</param>
        private void OnWizardCall(object sender, EventArgs e)
        {
            try
            {

                string[] plugins;
                int i;

                var selectedTreeNode = (this.xmlTreeView != null ? this.xmlTreeView.SelectedNode as XmlTreeNode : null);
                XmlNodeCM selectedXmlNode = (selectedTreeNode != null ? selectedTreeNode.XML : null);

                XmlSchemaElement selectedSchema = application.Document.GetSchemaElement(selectedXmlNode);

                this.configFile = "";

                string plugin = selectedSchema != null ? Document.GetSchemaAttribute(selectedSchema, "Lanlara:PluginParameters") : null;

                if (plugin != null)
                {
                    plugins = plugin.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    // The attribute holds pairs of an assembly name followed by a configuration
                    // file, for example "A,f1.xml,WizardPlugin,f2.xml". Stepping by two and
                    // stopping at Length - 1 keeps an odd trailing entry from being read as a name
                    // without a file.
                    for (i = 0; i < plugins.Length - 1; i += 2)
                    {
                        if (plugins[i].Equals(Assembly.GetExecutingAssembly().GetName().Name))
                        {
                            // The field is set only when a matching pair is found. Otherwise the
                            // empty value is passed to the wizard.
                            this.configFile = plugins[i + 1];
                            break;
                        }
                    }
                }

                // A null node (nothing selected) counts as writable, so the wizard can still open
                // without a selection.
                bool isRedOnly = (selectedXmlNode != null && XmlWithSchemaDocument.IsNodeReadOnly(selectedXmlNode));

                if (!isRedOnly)
                {
                    // New entries are allowed only while the count of main dictionary elements
                    // stays below the licence limit. Once the count reaches the limit, the user
                    // gets an error instead of the wizard.
                    if (application.Document.GetNumberOfMainDictionaryElements() < License.MaxNodes)
                    {
                        this.WizardCall();
                    }
                    else
                    {
                        if (License.IsDemoMode)
                        {
                            // The number 5 is passed as text into the demo message and is not read
                            // from License.MaxNodes.
                            MessagesGUI.DisplayError(string.Format(Messages.Get("MaxElementsInDemo"), 5));
                        }
                        else
                        {
                            MessagesGUI.DisplayError(Messages.Get("MaxElementsInLicense"));
                        }
                    }
                }
                else
                {
                    MessagesGUI.DisplayImpossible(Messages.Get("NodeReadOnlyWizard"));
                }
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user and also logged, so a menu or toolbar click
                // never ends with an unhandled exception.
                MessagesGUI.DisplayError(ex);
                application.WriteLog(ex);
            }
        }

        private void OnMultipleEditCall(object sender, EventArgs e)
        {
            try
            {
                // Administrators and groups allowed to call plugins pass this check. A user with
                // no group is always refused, even if other checks would allow it.
                if (application.ConfigManagerSecurityInstance.CurrentUserGroup != null &&
                    (application.ConfigManagerSecurityInstance.IsCurrentUserInAdminGroup ||
                     application.ConfigManagerSecurityInstance.CurrentUserGroup.CanCallPlugins))
                {
                    {
                        var selectedTreeNode = (this.xmlTreeView != null ? this.xmlTreeView.SelectedNode as XmlTreeNode : null);
                        XmlNodeCM selectedXmlNode = (selectedTreeNode != null ? selectedTreeNode.XML : null);

                        List<TreeNode> selectedNodes = (this.xmlTreeView != null ? this.xmlTreeView.SelectedNodes : new List<TreeNode>());
                        var xmlNodes = new List<XmlNodeCM>();

                        XmlSchemaElement selectedSchema = application.Document.GetSchemaElement(selectedXmlNode);

                        // When the selection is a dictionary or sub-dictionary container, its
                        // record schema is used instead. This lets the dialog edit the records of
                        // the selected container.
                        if (XmlWithSchemaDocument.IsDictionary(selectedSchema) || XmlWithSchemaDocument.IsSubDictionary(selectedSchema))
                        {
                            selectedSchema = XmlWithSchemaDocument.GetDictionaryRecordSchema(selectedSchema);
                        }

                        {
                            if (selectedSchema != null && CanCallMultipleEdit(selectedSchema))
                            {
                                foreach (TreeNode node in selectedNodes)
                                {
                                    XmlNodeCM newNode = ((XmlTreeNode)node).XML;

                                    // Only plain dictionary records, or records of a
                                    // sub-dictionary, are passed on to the dialog. Other nodes in
                                    // the multi-selection are silently dropped.
                                    if ((XmlWithSchemaDocument.IsDictionaryNode(newNode) && !XmlWithSchemaDocument.IsSubDictionary(application.Document.GetSchemaElement(newNode))) ||
                                        XmlWithSchemaDocument.IsSubDictionaryNode(newNode, application.Document.GetSchemaElement(newNode)))
                                    {
                                        xmlNodes.Add(newNode);
                                    }
                                }

                                var multipleEditDialog = new MultipleEditDialog(application, selectedSchema, xmlNodes);

                                if (multipleEditDialog.ShowDialog() == DialogResult.OK)
                                {
                                    // The parent node and then the node itself are selected again,
                                    // so the tree and the editor reread data the dialog may have
                                    // changed.
                                    XmlTreeNode curNode =(this.xmlTreeView != null ? this.xmlTreeView.SelectedNode as XmlTreeNode : null);

                                    if (curNode != null)
                                    {
                                        application.Window.SelectNode(curNode.XML.ParentNode);
                                        application.Window.SelectNode(curNode.XML);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    MessagesGUI.DisplayImpossible(Messages.Get("CallPluginsForbiddenForCurrentUser"));
                }

            }
            catch (Exception ex)
            {
                MessagesGUI.DisplayError(ex);
                application.WriteLog(ex);
            }
        }

        /// <summary>
        /// Multiple edit is allowed on a record of a normal dictionary, on a normal dictionary
        /// itself, on a record of a sub-dictionary that sits in a dictionary, or on a
        /// sub-dictionary that sits directly in a dictionary. The parent and grandparent schemas
        /// are needed to tell these cases apart.
        /// </summary>
        private bool CanCallMultipleEdit(XmlSchemaElement selectedSchema)
        {
            XmlSchemaElement parentSchema = XmlWithSchemaDocument.GetSchemaParent(selectedSchema);
            XmlSchemaElement parentParentSchema = XmlWithSchemaDocument.GetSchemaParent(parentSchema);

            return (XmlWithSchemaDocument.IsDictionaryNode(selectedSchema) && XmlWithSchemaDocument.IsNormalDictionary(parentSchema)) ||
                   XmlWithSchemaDocument.IsNormalDictionary(selectedSchema) ||

                   (XmlWithSchemaDocument.IsSubDictionaryNode(selectedSchema) && XmlWithSchemaDocument.IsSubDictionary(parentSchema, true) && XmlWithSchemaDocument.IsDictionary(parentParentSchema)) ||
                   (XmlWithSchemaDocument.IsSubDictionary(selectedSchema, true) && XmlWithSchemaDocument.IsDictionary(parentSchema));
        }        

        /// <summary>
        /// Method program call defined in configManagerAPI.
        /// </summary>
        private void WizardCall()
        {
            var form = new WizardForm(application, this.configFile, null);

            if (form.ShowDialog() == DialogResult.OK)
            {
                XmlTreeNode curNode = (this.xmlTreeView != null ? this.xmlTreeView.SelectedNode as XmlTreeNode : null);

                if (curNode != null && curNode.XML != null)
                {
                    application.Window.SelectNode(curNode.XML.ParentNode);
                    application.Window.SelectNode(curNode.XML);
                }
            }
        }
    }
}
