using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Xunit;

namespace Lanlara.Tests
{
    public class XmlWithSchemaDocumentTests
    {
        private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(XmlWithSchemaDocumentTests).Assembly.Location), "..", "..", "Data", "Sample");

        private static string DataFile(string name)
        {
            return Path.GetFullPath(Path.Combine(DataFolder, name));
        }

        /// <summary>
        /// Opens the sample data with the sample schema, read past the signature check.
        /// </summary>
        private static T Open<T>(string dataFile = "Sample.xml") where T : XmlWithSchemaDocument
        {
            XmlSchema schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(DataFile("Sample.xsd"));
            T doc = (T)Activator.CreateInstance(typeof(T), false, false, null, null);
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.Load(DataFile(dataFile));
            doc.SchemaPath = DataFile("Sample.xsd");
            doc.XmlPath = DataFile(dataFile);
            doc.Create(xml, schema);
            return doc;
        }

        private static XmlNodeCM Record(XmlWithSchemaDocument doc, string dictionary, string identity)
        {
            return doc.FindNodeByIdentity(doc.GetNode(dictionary), identity);
        }

        private class ImportingDocument : XmlWithSchemaDocument
        {
            public ImportingDocument(bool isPartialMode, bool isPagingEnabled, ConfigMaster.ConfigManagerSecurity security, DB.DatabaseWrapper db)
                : base(isPartialMode, isPagingEnabled, security, db)
            {
            }

            public ImportExportResult ImportFile(string path, out string message)
            {
                return Import(File.ReadAllText(path), null, false, false, null, out message);
            }

            protected override ImportCollisionResolve OnImportCollision(XmlNodeCM documentRecord, XmlNodeCM importingRecord, XmlSchemaElement recordSchema, XmlSchemaElement dictionarySchema, ref bool forDictionary, ref bool forAll)
            {
                return ImportCollisionResolve.LeaveExists;
            }
        }

        [Fact]
        public void OpensSampleSchemaAndDataFromFiles()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();

            Assert.Equal("Sample", doc.SchemaName);
            Assert.Equal(2, doc.GetNode("Terminals").ChildNodes.Count);
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlNodeCM shops = Record(doc, "Groups", "Shops");
            Assert.Equal("8080", XmlWithSchemaDocument.GetNode(t1, "Port").InnerText);
            Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(shops), XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(t1, "Group"), true));
        }

        private static XmlWithSchemaDocument LoadFromDatabase(XmlSchema schema, DB.DatabaseWrapper db)
        {
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(schema, false, false, null, db);
            doc.LoadDictionary(doc.GetNode("Groups"));
            doc.LoadDictionary(doc.GetNode("Terminals"));
            return doc;
        }

        private static void AdminExecute(string sql)
        {
            using (var connection = new System.Data.Odbc.OdbcConnection("DSN=Lanlara;"))
            {
                connection.Open();
                using (var command = new System.Data.Odbc.OdbcCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void SavesChangedRecordToDatabaseAndReadsItBack()
        {
            // An empty database of its own on the server of the DSN, dropped afterwards.
            string database = "lanlara_t007_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            AdminExecute("CREATE DATABASE " + database);
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();
            DB.DatabaseWrapper db = new DB.DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            XmlWithSchemaDocument.isDataBase = true;
            try
            {
                // The tables are made anew from the schema; only the changed records are written.
                doc.DBConnection = db;
                doc.SetValue(XmlWithSchemaDocument.GetNode(Record(doc, "Groups", "Cafes"), "Name"), "Coffee");
                doc.SetValue(XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Port"), "8099");
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, doc.SaveToDB(true, null, true, true).Error);

                XmlWithSchemaDocument read = LoadFromDatabase(doc.Schema, db);
                XmlNodeCM t2 = Record(read, "Terminals", "T2");
                Assert.Equal("8099", XmlWithSchemaDocument.GetNode(t2, "Port").InnerText);
                Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(Record(read, "Groups", "Coffee")), XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(t2, "Group"), true));

                read.SetValue(XmlWithSchemaDocument.GetNode(t2, "Port"), "8100");
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, read.SaveToDB(false, true).Error);

                XmlWithSchemaDocument reread = LoadFromDatabase(doc.Schema, db);
                Assert.Equal("8100", XmlWithSchemaDocument.GetNode(Record(reread, "Terminals", "T2"), "Port").InnerText);
            }
            finally
            {
                XmlWithSchemaDocument.isDataBase = false;
                db.Close();
                AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            }
        }

        [Fact]
        public void UnsignedSchemaIsRefusedByLoadSchema()
        {
            Assert.ThrowsAny<Exception>(() => XmlWithSchemaDocument.LoadSchema(DataFile("Sample.xsd")));
            Assert.NotNull(XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(DataFile("Sample.xsd")));
        }

        [Fact]
        public void MainDictionaryIsCutToTheLicenceLimit()
        {
            string text = File.ReadAllText(DataFile("Sample.xml"));
            string more = "";
            for (int i = 3; i <= 6; i++)
                more += string.Format("<Terminal Anchor=\"200{0}\"><Name>T{0}</Name><Port>80{0}0</Port><Flags>00</Flags><Group AnchorRef=\"1001\" /></Terminal>", i);
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.LoadXml(text.Replace("</Terminals>", more + "</Terminals>"));
            bool demoMode = License.IsDemoMode;
            try
            {
                XmlWithSchemaDocument doc = new XmlWithSchemaDocument(false, false, null, null);
                doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(DataFile("Sample.xsd")));

                Assert.True(License.IsDemoMode);
                Assert.Equal(5, doc.GetNode("Terminals").ChildNodes.Count);
                Assert.Null(Record(doc, "Terminals", "T6"));
                Assert.Equal(2, doc.GetNode("Groups").ChildNodes.Count);
            }
            finally
            {
                License.IsDemoMode = demoMode;
            }
        }

        [Fact]
        public void UndoRestoresChangedValue()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();
            XmlNodeCM port = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T1"), "Port");

            doc.SetValue(port, "9090");
            Assert.Equal("9090", port.InnerText);
            Assert.True(doc.Modified);

            Assert.True(doc.Undo());
            Assert.Equal("8080", port.InnerText);
        }

        [Fact]
        public void ValueBreakingItsFacetIsRefused()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlNodeCM port = XmlWithSchemaDocument.GetNode(t1, "Port");

            Assert.ThrowsAny<Exception>(() => doc.SetValue(port, "70000"));
            Assert.ThrowsAny<Exception>(() => doc.SetValue(XmlWithSchemaDocument.GetNode(t1, "Name"), "A name much longer than sixteen"));
            Assert.ThrowsAny<Exception>(() => doc.SetValue(XmlWithSchemaDocument.GetNode(t1, "Flags"), "XYZ"));
            Assert.Equal("8080", port.InnerText);

            doc.SetValue(port, "65535");
            Assert.Equal("65535", port.InnerText);
        }

        [Fact]
        public void RemovedRecordIsDroppedFromTheReferencesToIt()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();
            XmlNodeCM groups = doc.GetNode("Groups");
            XmlSchemaElement groupSchema = doc.GetSchemaElement(groups.FirstChild);

            XmlNodeCM bars = doc.CreateSubNodeByDefault(groups, groupSchema, "Name", "Bars");
            Assert.Equal(3, groups.ChildNodes.Count);
            XmlNodeCM t2Group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Group");
            doc.ChangeReference(t2Group, bars);
            Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(bars), XmlWithSchemaDocument.GetRecordAnchorRef(t2Group, true));

            doc.RemoveNode(bars);
            Assert.Equal(2, groups.ChildNodes.Count);
            t2Group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Group");
            Assert.True(XmlWithSchemaDocument.GetRecordAnchorRef(t2Group, true).IsEmpty());
        }

        [Fact]
        public void ImportsRecordsFromFileKeepingReferences()
        {
            ImportingDocument doc = Open<ImportingDocument>();
            string message;

            Assert.Equal(XmlWithSchemaDocument.ImportExportResult.OK, doc.ImportFile(DataFile("Import.xml"), out message));

            Assert.Equal(3, doc.GetNode("Terminals").ChildNodes.Count);
            Assert.Equal(2, doc.GetNode("Groups").ChildNodes.Count);
            XmlNodeCM t3 = Record(doc, "Terminals", "T3");
            Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(Record(doc, "Groups", "Cafes")), XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(t3, "Group"), true));
        }

        [Fact]
        public void BitMaskDialogReturnsTheBitsChosen()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();
            doc.DBConnection = new DB.DatabaseWrapper();
            XmlNodeCM flags = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T1"), "Flags");
            XmlSchemaElement flagsSchema = doc.GetSchemaElement(flags);
            CustomDialogFactory factory = new CustomDialogFactory(doc.GetSchemaAttributeInternal(flagsSchema, "Lanlara:Editor"), doc.GetSchemaAttributeInternal(flagsSchema, "Lanlara:EditorParams"), doc);
            CustomDialog dialog = factory.CreateDialog(flags, flags.InnerText);
            factory.InitDialog(dialog, flags.InnerText, flags);

            Form form = (Form)dialog;
            form.Shown += (s, e) =>
            {
                CheckBox[] boxes = Controls<CheckBox>(form).ToArray();
                Assert.True(boxes[0].Checked && !boxes[1].Checked && boxes[2].Checked);
                boxes[0].Checked = false;
                boxes[1].Checked = true;
                Controls<Button>(form).First(b => b.DialogResult == DialogResult.OK).PerformClick();
            };

            Assert.True(dialog.DoModal());
            Assert.Equal("06", dialog.Value);
        }

        private static System.Collections.Generic.IEnumerable<T> Controls<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T match)
                    yield return match;
                foreach (T inner in Controls<T>(c))
                    yield return inner;
            }
        }
    }
}
