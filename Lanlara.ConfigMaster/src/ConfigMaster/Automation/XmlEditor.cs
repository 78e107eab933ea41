using System.IO;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.Xml;
using Lanlara.Xml.UI;

namespace Lanlara.ConfigMaster
{
    /// <summary>
    /// The host's editor as one control: an XML file shown as a tree ("tree") beside the grid of
    /// the selected node ("grid"), opened against its schema and saved back to the file.
    /// </summary>
    public class XmlEditor : UserControl
    {
        private readonly Lanlara.XmlTree.XmlTree xmlTree;
        private readonly Lanlara.XmlGrid.XmlGrid xmlGrid;

        public XmlEditor()
        {
            xmlTree = new Lanlara.XmlTree.XmlTree { Name = Lanlara.XmlTree.XmlTree.TreeName, Dock = DockStyle.Fill };
            xmlGrid = new Lanlara.XmlGrid.XmlGrid { Name = Lanlara.XmlGrid.XmlGrid.PropertyGridName, Dock = DockStyle.Fill };
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(xmlTree);
            split.Panel2.Controls.Add(xmlGrid);
            Controls.Add(split);

            xmlTree.OnNodeSelected += (node, schemaNode, refresh) =>
            {
                if (Document != null)
                    ((InplaceXmlEditor)xmlGrid).FillIn(Document, node, schemaNode);
            };
        }

        public bool AllowBackups { get; set; }
        public bool AllowFavorites { get; set; }
        public bool AllowImportOnlyXML { get; set; }
        public bool AllowLockRecords { get; set; }
        public bool AllowNodeChangeLogging { get; set; }
        public bool AllowNodePaging { get; set; }
        public bool ExpertMode { get; set; }

        /// <summary>
        /// False lets OpenDocument load a schema without checking its signature.
        /// </summary>
        public bool ValidateSchemeCRC { get; set; }

        public bool AllowTreeSort
        {
            get { return xmlTree.AllowTreeSort; }
            set { xmlTree.AllowTreeSort = value; }
        }

        public bool NoLinesAndPlusSignStyle
        {
            get { return xmlTree.NoLinesAndPlusSignStyle; }
            set { xmlTree.NoLinesAndPlusSignStyle = value; }
        }

        public bool PartialLoad
        {
            get { return xmlTree.PartialLoad; }
            set { xmlTree.PartialLoad = value; }
        }

        public bool ShowSchemaRoot
        {
            get { return xmlTree.ShowSchemaRoot; }
            set { xmlTree.ShowSchemaRoot = value; }
        }

        public int UserLevel
        {
            get { return xmlTree.UserLevel; }
            set
            {
                xmlTree.UserLevel = value;
                ((InplaceXmlEditor)xmlGrid).UserLevel = value;
            }
        }

        public DatabaseWrapper DBConnection { get; set; }

        public ConfigManagerSecurity ConfigManagerSecurityInstance { get; set; }

        public XmlWithSchemaDocument Document { get; private set; }

        /// <summary>
        /// Opens the file against the schema (a file that does not exist yet gives a new
        /// document) and shows it; readOnly makes every node read-only.
        /// </summary>
        public bool OpenDocument(string schemaPath, string fileName, bool readOnly)
        {
            XmlSchema schema = ValidateSchemeCRC ? XmlWithSchemaDocument.LoadSchema(schemaPath) : XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(schemaPath);
            if (schema == null)
                return false;

            XmlWithSchemaDocument document = new XmlWithSchemaDocument(schema, PartialLoad, AllowNodePaging, ConfigManagerSecurityInstance, DBConnection);
            if (File.Exists(fileName))
            {
                XmlDocumentCM xml = new XmlDocumentCM();
                xml.Load(fileName);
                document.Create(xml, schema);
            }
            document.SchemaPath = schemaPath;
            document.XmlPath = fileName;
            if (readOnly)
                XmlWithSchemaDocument.SetNodeReadOnly(document.Xml.DocumentElement, true, true);

            Document = document;
            xmlTree.FillIn(document);
            return true;
        }

        /// <summary>
        /// Saves the document to its file, or with saveAs to a file the user picks; backup keeps
        /// the previous file as .bak when backups are allowed; forceSave saves even an unchanged
        /// document; silent keeps errors off the screen.
        /// </summary>
        public void Save(bool saveAs, bool backup, bool forceSave, bool silent)
        {
            if (Document == null)
                return;
            try
            {
                string fileName = Document.XmlPath;
                if (saveAs || string.IsNullOrEmpty(fileName))
                {
                    using (SaveFileDialog dialog = new SaveFileDialog { FileName = fileName, Filter = "XML (*.xml)|*.xml" })
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                            return;
                        fileName = dialog.FileName;
                    }
                }
                if (backup && AllowBackups && File.Exists(fileName))
                    File.Copy(fileName, fileName + ".bak", true);
                Document.Save(fileName, forceSave);
            }
            catch (System.Exception ex)
            {
                LogRoute.Log.Write(ex);
                if (!silent)
                    MessagesGUI.DisplayError(ex);
            }
        }
    }
}
