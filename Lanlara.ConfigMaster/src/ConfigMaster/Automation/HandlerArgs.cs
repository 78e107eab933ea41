using System.Data;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.ConfigMaster.Automation
{
    public delegate void TreeNodeSelectedHandler(TreeNode treeNode, XmlNodeCM xmlNode, XmlSchemaElement selectedSchema);
    public delegate void TreePopupMenuCreatingHandler(object sender, ContextMenuStrip popupMenu, XmlNodeCM selectedNode, XmlSchemaElement selectedSchema);
    public delegate void RowSelectedHandler(DataRow row, XmlNodeCM xmlNode, XmlSchemaElement selectedSchema);
    public delegate void ViewTypeChangedHandler(string mode);
    public delegate void SettingsEditedHandler();
    public delegate void DocumentRefreshingHandler();
    public delegate void DocumentRefreshedHandler();
    public delegate void DocumentOpenCloseHandler(Document doc);
    public delegate bool DocumentReopeningHandler(DocumentReopeningArgs args);
    public delegate void OnPluginControlsNeededHandler(PluginControlsArgs args);
    public delegate bool OnTabSelectingHandler(TabSelectingArgs args);
    public delegate bool OnTabCreatingHandler(TabCreatingArgs args);

    /// <summary>
    /// A handler sets Cancel to keep the tab from being selected.
    /// </summary>
    public class TabSelectingArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// A handler sets Cancel to keep the tab from being created.
    /// </summary>
    public class TabCreatingArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// A handler sets Cancel to keep the document from being reopened.
    /// </summary>
    public class DocumentReopeningArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// A handler puts here the controls the host docks as tool panels.
    /// </summary>
    public class PluginControlsArgs
    {
        public Control[] Controls { get; set; }
    }
}
