/*
 * Tests the converter library in two ways. Convert actions run on an in-memory document built from
 * Converter.xml and a schema read without its CRC check. The transfer helper moves files and
 * records between two throwaway databases. Each convert test wraps one action in a fresh rule set
 * through Convert. Database tests get their databases from NewDatabase, which records every name
 * and connection so Dispose can close and drop them. NewDatabase also sets the static isDataBase
 * flag, which Dispose turns back off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using Lanlara.ConverterLibrary;
using Lanlara.DB;
using Lanlara.Xml;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// The converter library: the convert actions on a small document (schema read past the signature check), and the transfer of a
    /// configuration between two PostgreSQL databases of the test's own on the server of the DSN "Lanlara".
    /// </summary>
    public class ConverterLibraryTests : IDisposable
    {
        /// <summary>
        /// The data folder lies two levels above the test assembly's directory, so the tests depend
        /// on that build output layout.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(ConverterLibraryTests).Assembly.Location), "..", "..", "Data", "Converter");
        /// <summary>
        /// The schema is static, so it is loaded once and shared by every test and every document
        /// built here.
        /// </summary>
        private static readonly XmlSchema Schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(Path.GetFullPath(Path.Combine(DataFolder, "Converter.xsd")));
        /// <summary>
        /// Names of the databases this test created; Dispose drops each one.
        /// </summary>
        private readonly List<string> databases = new List<string>();
        private readonly List<DatabaseWrapper> opened = new List<DatabaseWrapper>();

        public void Dispose()
        {
            XmlWithSchemaDocument.isDataBase = false;
            foreach (var db in opened)
                db.Close();
            // Connections are closed first. WITH (FORCE) still drops a database that has sessions
            // left, so a leaked connection cannot keep it alive.
            foreach (var name in databases)
                AdminExecute("DROP DATABASE IF EXISTS " + name + " WITH (FORCE)");
        }

        /// <summary>
        /// Connects through the DSN without naming a database, because a database cannot be created
        /// or dropped over a connection to itself.
        /// </summary>
        private static void AdminExecute(string sql)
        {
            using (var connection = new System.Data.Odbc.OdbcConnection("DSN=Lanlara;"))
            {
                connection.Open();
                using (var command = new System.Data.Odbc.OdbcCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>An empty database of the test's own, dropped afterwards.</summary>
        private DatabaseWrapper NewDatabase()
        {
            // The "N" format gives 32 lowercase hex digits without hyphens, and 12 of them are
            // kept. The name therefore stays a plain unquoted identifier and differs between
            // tests.
            string name = "lanlara_t003_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            AdminExecute("CREATE DATABASE " + name);
            // The name is recorded right after creation, so Dispose drops the database even if
            // opening it fails.
            databases.Add(name);
            var db = new DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + name + ";");
            opened.Add(db);
            XmlWithSchemaDocument.isDataBase = true;
            return db;
        }

        private static XmlWithSchemaDocument Open()
        {
            // The null last argument leaves this document without a database; only Fill attaches
            // one.
            var doc = new XmlWithSchemaDocument(false, false, null, null);
            var xml = new XmlDocumentCM();
            xml.Load(Path.Combine(DataFolder, "Converter.xml"));
            doc.Create(xml, Schema);
            return doc;
        }

        /// <summary>Writes the sample document into the database through the document's own save.</summary>
        private static XmlWithSchemaDocument Fill(DatabaseWrapper db)
        {
            var doc = Open();
            // The connection must be set before the save, because SaveToDB writes through it.
            doc.DBConnection = db;
            // Every record of every dictionary under the root is marked as changed, so the save
            // has the whole sample to write.
            foreach (XmlNodeCM dictionary in doc.Xml.DocumentElement.ChildNodes)
                foreach (XmlNodeCM record in dictionary.ChildNodes)
                    doc.AddToChangedNodes(XmlWithSchemaDocument.GetRecordAnchor(record));
            // Asserting OK here stops the test at a failed write instead of at a confusing later
            // check.
            Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, doc.SaveToDB(true, null, true, true).Error);
            return doc;
        }

        private static XmlWithSchemaDocument Load(DatabaseWrapper db)
        {
            // Only Groups and Terminals are loaded from the database, which is all the tests read
            // back.
            var doc = new XmlWithSchemaDocument(Schema, false, false, null, db);
            doc.LoadDictionary(doc.GetNode("Groups"));
            doc.LoadDictionary(doc.GetNode("Terminals"));
            return doc;
        }

        private static XmlNodeCM Record(XmlWithSchemaDocument doc, string dictionary, string identity)
        {
            // Finds the record by its identity inside the named dictionary, for example "T2" in
            // Terminals.
            return doc.FindNodeByIdentity(doc.GetNode(dictionary), identity);
        }

        private static string Port(XmlWithSchemaDocument doc, string terminal)
        {
            return XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", terminal), "Port").InnerText;
        }

        private static CAnchor GroupOf(XmlWithSchemaDocument doc, string terminal)
        {
            // Resolves the Group field of the terminal to the anchor of the group record it points
            // at.
            return XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", terminal), "Group"), true);
        }

        private static void Convert(XmlWithSchemaDocument doc, IConvertParameters parameters)
        {
            var rules = new ConvertParametersBase(doc);
            rules.ConvertActions.Add(parameters);
            rules.Convert();
        }

        [Fact]
        public void ConditionalRemoveTakesOnlyTheRecordsWhoseConditionHolds()
        {
            var doc = Open();
            var p = new ConvertConditionalRemoveNodesParameters();
            // The key is a backslash path from the root to the record, and the value is the
            // condition. T1 has port 8080, which is not over 8080, so it stays; T2 has 8081, so it
            // is removed.
            p.NamesForConditionalRemove[@"Configuration\Terminals\Terminal"] = "Port > 8080";
            Convert(doc, p);

            // The names are compared as an ordered sequence, so only T1 may be left.
            Assert.Equal(new[] { "T1" }, doc.GetNode("Terminals").ChildNodes.Cast<XmlNodeCM>().Select(t => XmlWithSchemaDocument.GetNode(t, "Name").InnerText));
        }

        [Fact]
        public void RemoveNodesTakesTheNodesOnThePathOutOfTheDocument()
        {
            var doc = Open();
            var p = new ConvertRemoveNodesParameters();
            // The path reaches a field, so Port is removed and each terminal keeps just Name and
            // Group.
            p.NamesForRemove.Add(@"Configuration\Terminals\Terminal\Port");
            Convert(doc, p);

            foreach (XmlNodeCM terminal in doc.GetNode("Terminals").ChildNodes)
                Assert.Equal(new[] { "Name", "Group" }, terminal.ChildNodes.Cast<XmlNodeCM>().Select(n => n.Name));
        }

        [Fact]
        public void ReplaceNodeNamesRenamesTheNodesOnThePathInPlace()
        {
            var doc = Open();
            var p = new ConvertReplaceNodeNamesParameters();
            // Renaming keeps the node's position and value: the children read Name, TcpPort,
            // Group, and T2 still holds 8081.
            p.NamesForReplace[@"Configuration\Terminals\Terminal\Port"] = "TcpPort";
            Convert(doc, p);

            foreach (XmlNodeCM terminal in doc.GetNode("Terminals").ChildNodes)
                Assert.Equal(new[] { "Name", "TcpPort", "Group" }, terminal.ChildNodes.Cast<XmlNodeCM>().Select(n => n.Name));
            Assert.Equal("8081", XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "TcpPort").InnerText);
        }

        [Fact]
        public void SetReferencesPointsTheReferencesAtTheRecordsMatchingTheCondition()
        {
            var doc = Open();
            var p = new ConvertSetReferencesParameters();
            // The pair's first part is a condition evaluated from the Group node, where "../Port"
            // goes up to the terminal. The second part picks the target group. T2 (8081) is
            // pointed at Cafes, while T1 (8080) keeps a group other than Cafes.
            p.NamesForReferencesSet[@"Configuration\Terminals\Terminal\Group"] = new List<Pair<string, string>> { new Pair<string, string>("../Port > 8080", "Name = 'Cafes'") };
            Convert(doc, p);

            CAnchor cafes = XmlWithSchemaDocument.GetRecordAnchor(Record(doc, "Groups", "Cafes"));
            Assert.Equal(cafes, GroupOf(doc, "T2"));
            Assert.NotEqual(cafes, GroupOf(doc, "T1"));
        }

        [Fact]
        public void MergeNodesTakesTheRecordsOfTheDatabaseIntoTheDocument()
        {
            var db = NewDatabase();
            Fill(db);

            // the document in memory has T2 changed and T1 gone; merging takes both back as stored
            var doc = Load(db);
            // Both edits stay in memory; the database still holds the ports 8080 and 8081 that
            // Fill saved.
            doc.SetValue(XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Port"), "9999");
            doc.RemoveNode(Record(doc, "Terminals", "T1"));
            var p = new ConvertMergeNodesParameters();
            p.NamesForMerge.Add(@"Configuration\Terminals\Terminal");
            Convert(doc, p);

            // The merge brings back T1, which was removed, and the stored port of T2, which was
            // changed.
            Assert.Equal(2, doc.GetNode("Terminals").ChildNodes.Count);
            Assert.Equal("8080", Port(doc, "T1"));
            Assert.Equal("8081", Port(doc, "T2"));
        }

        [Fact]
        public void TransferFilesCopiesTheSystemFilesToo()
        {
            var oldDb = NewDatabase();
            var newDb = NewDatabase();
            oldDb.SaveFile("Converter.xsd", new byte[] { 1, 2, 3 }, true);
            var helper = new TransferHelper { OldDatabase = oldDb, NewDatabase = newDb };
            // Neither database has tables from the schema here, so only the file copy is under
            // test.
            Assert.Equal(TransferHelper.TransferResult.Ok, helper.TransferFiles());

            Assert.Equal(new byte[] { 1, 2, 3 }, newDb.LoadFile("Converter.xsd"));
        }

        [Fact]
        public void TransferHelperCopiesTheTerminalsAndWhatTheyReferenceToTheNewDatabase()
        {
            var oldDb = NewDatabase();
            var newDb = NewDatabase();
            var saved = Fill(oldDb);
            // The new database gets its tables from the same schema before the transfer; the old
            // one was filled by Fill.
            DatabaseUpdater.UpdateTables(Schema, newDb, DatabaseUpdater.ConvertDatabaseOption.None, false, null);

            var after = new ConvertSetValuesParameters();
            // The set action runs after the transfer because it is passed to TransferTerminals,
            // and it writes 9000 into the terminals' Port.
            after.NamesForSet[@"Configuration\Terminals\Terminal\Port"] = new Pair<string, string>("", "9000");
            var helper = new TransferHelper
            {
                OldDatabase = oldDb, NewDatabase = newDb, OldSchema = Schema, NewSchema = Schema,
                TerminalPresetName = "Terminals", PossessorPresetName = "Groups", PublishNeeded = false
            };
            // Anchors of all terminals, taken from the saved document through T1's parent
            // dictionary.
            var terminals = Record(saved, "Terminals", "T1").ParentNode.ChildNodes.Cast<XmlNodeCM>().Select(t => XmlWithSchemaDocument.GetRecordAnchor(t)).ToList();
            Assert.Equal(TransferHelper.TransferResult.Ok, helper.TransferTerminals(terminals, true, null, new List<IConvertParameters> { after }));

            var moved = Load(newDb);
            // The names are sorted because the order of the loaded records is not under test.
            Assert.Equal(new[] { "T1", "T2" }, moved.GetNode("Terminals").ChildNodes.Cast<XmlNodeCM>().Select(t => XmlWithSchemaDocument.GetNode(t, "Name").InnerText).OrderBy(n => n));
            Assert.Equal("9000", Port(moved, "T2"));
            // T1 points at Shops in the new database, which shows that the groups the terminals
            // reference were moved with them.
            Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(Record(moved, "Groups", "Shops")), GroupOf(moved, "T1"));
        }
    }
}
