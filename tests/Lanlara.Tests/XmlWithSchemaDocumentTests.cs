/*
 * Exercises XmlWithSchemaDocument against a sample schema and data set: loading, editing with undo
 * and facet checks, reference tracking, import, archive handling, and round trips through a
 * database. Most tests make their inputs by copying a sample file into a fresh temporary folder
 * with text replacements (Changed, WithUnits, WithUnit, WithMember) and open them through Open,
 * which skips the schema signature check and calls Create. Database tests run inside
 * InNewDatabase, which creates a uniquely named database through the Lanlara ODBC DSN, turns the
 * static isDataBase flag on for the duration and drops the database afterwards. SaveWhole marks
 * every record changed so that one save fills the fresh tables. ImportingDocument answers every
 * import question itself, and static state such as isDataBase and License.IsDemoMode is put back
 * in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Schema;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Xunit;

namespace Lanlara.Tests
{
    public class XmlWithSchemaDocumentTests
    {
        /// <summary>
        /// Resolved from the folder holding the test assembly, two levels up: for an assembly in
        /// X/bin/Debug this gives X/Data/Sample, so the build output must sit exactly two folders
        /// below the one holding Data.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(XmlWithSchemaDocumentTests).Assembly.Location), "..", "..", "Data", "Sample");

        private static string DataFile(string name)
        {
            // GetFullPath collapses the two .. segments, so every path handed to the document is
            // absolute and canonical.
            return Path.GetFullPath(Path.Combine(DataFolder, name));
        }

        /// <summary>
        /// Opens the sample data with the sample schema, read past the signature check.
        /// </summary>
        private static T Open<T>(string dataFile = "Sample.xml", string schemaFile = "Sample.xsd") where T : XmlWithSchemaDocument
        {
            // The sample schema carries no valid signature, so LoadSchema would throw here; the
            // check-skipping loader is what lets these tests open it.
            XmlSchema schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(DataFile(schemaFile));
            // Calls the four-argument constructor with partial mode off, paging off, no security
            // and no database connection, so T must expose a public constructor of that shape, as
            // ImportingDocument does.
            T doc = (T)Activator.CreateInstance(typeof(T), false, false, null, null);
            // The data is parsed on its own first and handed to Create together with the schema;
            // with no database connection, the records come only from this file.
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.Load(DataFile(dataFile));
            // Both paths are set to the canonical full paths of the files just read, before Create
            // builds the document.
            doc.SchemaPath = DataFile(schemaFile);
            doc.XmlPath = DataFile(dataFile);
            doc.Create(xml, schema);
            return doc;
        }

        /// <summary>
        /// Writes a copy of a sample file with each pair of texts replaced (old, new, old, new, ...)
        /// into a temporary folder, and returns its full path.
        /// </summary>
        private static string Changed(string name, params string[] replacements)
        {
            // Each even index holds an old text and the next index its replacement, so the array
            // must have an even length.
            string text = File.ReadAllText(DataFile(name));
            for (int i = 0; i < replacements.Length; i += 2)
            {
                // Fails the test when an old text is absent, so a change in the sample files shows
                // up here rather than as a silently unchanged copy.
                Assert.Contains(replacements[i], text);
                // string.Replace changes every occurrence, not only the first, so a declaration
                // that appears in several places in the schema is changed in all of them.
                text = text.Replace(replacements[i], replacements[i + 1]);
            }
            // Every call gets a folder of its own, named by 12 hex digits of a new GUID, and the
            // copy keeps its original file name; Sample.xsd stays Sample.xsd, and copies made by
            // separate calls never share a folder.
            string path = Path.Combine(Path.GetTempPath(), "lanlara_t007_" + Guid.NewGuid().ToString("N").Substring(0, 12), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // ReadAllText has already dropped any byte order mark, and WriteAllText writes UTF-8
            // without one.
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The sample schema with a dictionary of units (no Identity) before the groups, and the given
        /// elements added to each group after its name.
        /// </summary>
        private static string WithUnits(string groupElements)
        {
            // Two pairs of replacements. The Units declaration is spliced in front of the Groups
            // declaration, then groupElements is appended after every occurrence of
            // GroupNameElement. Each Unit is creatable, anchored automatically and named by its
            // Code; for example, WithUnits(MembersElement) gives every group a Members list whose
            // entries point into Units.
            return Changed("Sample.xsd", "<xs:element name=\"Groups\"",
                "<xs:element name=\"Units\"><xs:complexType><xs:sequence><xs:element name=\"Unit\" minOccurs=\"0\" maxOccurs=\"unbounded\" Lanlara:Creatable=\"true\" Lanlara:AutoAnchor=\"true\" Lanlara:Name=\"{Code}\">"
                + "<xs:complexType><xs:sequence><xs:element name=\"Code\" type=\"xs:string\" /></xs:sequence></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element><xs:element name=\"Groups\"",
                GroupNameElement, GroupNameElement + groupElements);
        }

        /// <summary>A sub-dictionary of members whose Identity is a bare reference to a unit.</summary>
        private const string MembersElement = "<xs:element name=\"Members\"><xs:complexType><xs:sequence><xs:element name=\"Member\" minOccurs=\"0\" maxOccurs=\"unbounded\" Lanlara:Creatable=\"true\" Lanlara:Identity=\"Unit\" Lanlara:Name=\"{Unit}\">"
            + "<xs:complexType><xs:sequence><xs:element name=\"Unit\" Lanlara:AnchorRef=\"Units/Unit\" /></xs:sequence></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element>";

        /// <summary>A copy of a data file with unit U1 under the given anchor, and the other replacements made.</summary>
        private static string WithUnit(string dataFile, string unitAnchor, params string[] replacements)
        {
            // The units block goes in front of <Groups> first, and the caller's pairs then run on
            // text that already holds it. For example, unitAnchor 3001 inserts <Units><Unit
            // Anchor="3001"><Code>U1</Code></Unit></Units> just before the groups.
            return Changed(dataFile, new[] { "<Groups>", "<Units><Unit Anchor=\"" + unitAnchor + "\"><Code>U1</Code></Unit></Units><Groups>" }.Concat(replacements).ToArray());
        }

        /// <summary>A copy of a data file with unit U1 under the given anchor as a member of the group named, which is renamed Shops.</summary>
        private static string WithMember(string dataFile, string group, string unitAnchor)
        {
            // Matches the group's Name only when it is the group's last child, because the closing
            // </Group> is part of the old text; otherwise Changed fails the test. For example,
            // WithMember("Import.xml", "Cafes", "6001") turns the file's Cafes into a Shops with
            // one member pointing at anchor 6001.
            return WithUnit(dataFile, unitAnchor, "<Name>" + group + "</Name></Group>", "<Name>Shops</Name><Members><Member><Unit AnchorRef=\"" + unitAnchor + "\" /></Member></Members></Group>");
        }

        /// <summary>
        /// Tests add attributes to these declarations by replacing the closing " /&gt;" with the
        /// attributes followed by " /&gt;".
        /// </summary>
        private const string PortElement = "<xs:element name=\"Port\" type=\"PortType\" />";
        /// <summary>
        /// Also the splice point for elements added to each group; Changed replaces every
        /// occurrence of it.
        /// </summary>
        private const string GroupNameElement = "<xs:element name=\"Name\" type=\"xs:string\" />";
        /// <summary>
        /// The terminal's single reference to a group, which tests extend with further fields
        /// placed right after it.
        /// </summary>
        private const string GroupRefElement = "<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" />";

        private static XmlNodeCM Record(XmlWithSchemaDocument doc, string dictionary, string identity)
        {
            // Looks the identity up among the dictionary's records, using names such as T1 or
            // Shops; MainDictionaryIsCutToTheLicenceLimit relies on a missing identity giving
            // null.
            return doc.FindNodeByIdentity(doc.GetNode(dictionary), identity);
        }

        /// <summary>
        /// Answers every question an import would otherwise put to the user. Collisions in a
        /// dictionary or a sub-dictionary keep the document's record, and a dictionary without
        /// identity gets Yes, so Import runs to the end without a dialog.
        /// </summary>
        private class ImportingDocument : XmlWithSchemaDocument
        {
            /// <summary>
            /// The signature Open&lt;T&gt; reaches through Activator; the arguments pass straight
            /// to the base constructor.
            /// </summary>
            public ImportingDocument(bool isPartialMode, bool isPagingEnabled, ConfigMaster.ConfigManagerSecurity security, DB.DatabaseWrapper db)
                : base(isPartialMode, isPagingEnabled, security, db)
            {
            }

            /// <summary>
            /// Reads the whole file as text and passes it to Import. processSubdictionaries goes
            /// through unchanged, and only ImportMatchesMembersByTheUnitTheyReferTo turns it on.
            /// </summary>
            public ImportExportResult ImportFile(string path, out string message, bool processSubdictionaries = false)
            {
                return Import(File.ReadAllText(path), null, false, processSubdictionaries, null, out message);
            }

            protected override ImportCollisionResolve OnImportCollision(XmlNodeCM documentRecord, XmlNodeCM importingRecord, XmlSchemaElement recordSchema, XmlSchemaElement dictionarySchema, ref bool forDictionary, ref bool forAll)
            {
                return ImportCollisionResolve.LeaveExists;
            }

            protected override ImportCollisionResolve OnImportSubdictionaryCollision(XmlNodeCM documentRecord, XmlNodeCM importingRecord, XmlSchemaElement recordSchema, XmlSchemaElement dictionarySchema, ref bool forDictionary, ref bool forAll)
            {
                return ImportCollisionResolve.LeaveExists;
            }

            protected override DialogResult OnImportNoIdentityResolve(XmlNodeCM dictionary, XmlSchemaElement dictionarySchema)
            {
                return DialogResult.Yes;
            }
        }

        /// <summary>
        /// The sample holds two terminals; T1 listens on 8080, and its Group field points at Shops
        /// by anchor.
        /// </summary>
        [Fact]
        public void OpensSampleSchemaAndDataFromFiles()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();

            Assert.Equal("Sample", doc.SchemaName);
            Assert.Equal(2, doc.GetNode("Terminals").ChildNodes.Count);
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlNodeCM shops = Record(doc, "Groups", "Shops");
            Assert.Equal("8080", XmlWithSchemaDocument.GetNode(t1, "Port").InnerText);
            // The reference is compared by anchor: the value read from T1's Group element must
            // equal the anchor of the Shops record.
            Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(shops), XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(t1, "Group"), true));
        }

        /// <summary>
        /// Builds a fresh document from the schema alone and fills only Groups and Terminals from
        /// the database, the two dictionaries most tests read back.
        /// </summary>
        private static XmlWithSchemaDocument LoadFromDatabase(XmlSchema schema, DB.DatabaseWrapper db)
        {
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(schema, false, false, null, db);
            doc.LoadDictionary(doc.GetNode("Groups"));
            doc.LoadDictionary(doc.GetNode("Terminals"));
            return doc;
        }

        private static void AdminExecute(string sql)
        {
            // The DSN names no database, so these statements run against the server's default
            // database rather than a test one.
            using (var connection = new System.Data.Odbc.OdbcConnection("DSN=Lanlara;"))
            {
                connection.Open();
                using (var command = new System.Data.Odbc.OdbcCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs body against an empty database of its own on the server of the DSN, dropped afterwards.
        /// </summary>
        private static void InNewDatabase(Action<DB.DatabaseWrapper> body)
        {
            // The GUID's N format is lowercase hex, so the name holds only letters, digits and
            // underscores and can go into the SQL unquoted.
            string database = "lanlara_t007_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            AdminExecute("CREATE DATABASE " + database);
            DB.DatabaseWrapper db = new DB.DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            // The flag is static and affects every document while body runs. It is set only after
            // the database has opened, so a failed open leaves it false.
            XmlWithSchemaDocument.isDataBase = true;
            try
            {
                body(db);
            }
            finally
            {
                // The cleanup order is: flag back off, this connection closed, then the database
                // dropped. FORCE ends any other connection still open on it.
                XmlWithSchemaDocument.isDataBase = false;
                db.Close();
                AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            }
        }

        /// <summary>Writes every record of the document into the database, as changed ones are.</summary>
        private static void SaveWhole(XmlWithSchemaDocument doc, DB.DatabaseWrapper db)
        {
            // Marks every record of every dictionary changed by its anchor, so the same save that
            // writes edits writes the whole document. With the unchanged sample, that is two
            // groups and two terminals.
            doc.DBConnection = db;
            foreach (XmlNodeCM dictionary in doc.Xml.DocumentElement.ChildNodes)
                foreach (XmlNodeCM record in dictionary.ChildNodes)
                    doc.AddToChangedNodes(XmlWithSchemaDocument.GetRecordAnchor(record));
            // Fails the test unless the save reports OK, so callers can rely on the tables being
            // filled.
            Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, doc.SaveToDB(true, null, true, true).Error);
        }

        /// <summary>
        /// Runs in two rounds. The in-memory document saves its two edits; a document read back
        /// from the database then edits and saves again, and a third read shows the second edit.
        /// </summary>
        [Fact]
        public void SavesChangedRecordToDatabaseAndReadsItBack()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();
            InNewDatabase(db =>
            {
                // The tables are made anew from the schema; only the changed records are written.
                doc.DBConnection = db;
                // In the sample, T2 refers to Cafes, so renaming Cafes lets the read-back check
                // that the reference still finds the renamed group.
                doc.SetValue(XmlWithSchemaDocument.GetNode(Record(doc, "Groups", "Cafes"), "Name"), "Coffee");
                doc.SetValue(XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Port"), "8099");
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, doc.SaveToDB(true, null, true, true).Error);

                XmlWithSchemaDocument read = LoadFromDatabase(doc.Schema, db);
                XmlNodeCM t2 = Record(read, "Terminals", "T2");
                Assert.Equal("8099", XmlWithSchemaDocument.GetNode(t2, "Port").InnerText);
                // The lookup of Coffee works only because the rename was stored, and T2's
                // reference must equal the anchor of that stored record.
                Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(Record(read, "Groups", "Coffee")), XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(t2, "Group"), true));

                read.SetValue(XmlWithSchemaDocument.GetNode(t2, "Port"), "8100");
                // Saved with other arguments than the first save; the read document holds only
                // this one pending change.
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, read.SaveToDB(false, true).Error);

                XmlWithSchemaDocument reread = LoadFromDatabase(doc.Schema, db);
                Assert.Equal("8100", XmlWithSchemaDocument.GetNode(Record(reread, "Terminals", "T2"), "Port").InnerText);
            });
        }

        [Fact]
        public void FieldThatAllowsSpacesKeepsThemThroughTheDatabase()
        {
            // The Name declaration gains AllowSpaces, so leading and trailing spaces of a group
            // name are part of its value.
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>("Sample.xml", Changed("Sample.xsd", GroupNameElement, GroupNameElement.Replace(" />", " Lanlara:AllowSpaces=\"true\" />")));
            InNewDatabase(db =>
            {
                doc.DBConnection = db;
                XmlNodeCM cafes = Record(doc, "Groups", "Cafes");
                doc.SetValue(XmlWithSchemaDocument.GetNode(cafes, "Name"), "  Coffee  ");
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, doc.SaveToDB(true, null, true, true).Error);
                // The stored record XML marks Name with xml:space="preserve", the standard XML way
                // to keep its whitespace when it is parsed again.
                Assert.Contains("<Name xml:space=\"preserve\">", db.LoadNode("Groups", XmlWithSchemaDocument.GetRecordAnchor(cafes), null).xml);

                XmlWithSchemaDocument read = LoadFromDatabase(doc.Schema, db);
                // Looked up by anchor rather than by name; the two leading and two trailing spaces
                // must survive the round trip.
                Assert.Equal("  Coffee  ", XmlWithSchemaDocument.GetNode(read.GetDictionaryRecord(XmlWithSchemaDocument.GetRecordAnchor(cafes)), "Name").InnerText);
            });
        }

        [Fact]
        public void ReferencedLoadComparesWithAUnitLoadedInAnEarlierCall()
        {
            // Units is not a normal dictionary (its units are not creatable); Shops refers to unit U1.
            string schemaFile = WithUnits("<xs:element name=\"Unit\" Lanlara:AnchorRef=\"Units/Unit\" />");
            // Rewrites the copied schema in place, removing Creatable from Unit while keeping
            // AutoAnchor and the name pattern.
            File.WriteAllText(schemaFile, File.ReadAllText(schemaFile).Replace("Lanlara:Creatable=\"true\" Lanlara:AutoAnchor=\"true\" Lanlara:Name=\"{Code}\"", "Lanlara:AutoAnchor=\"true\" Lanlara:Name=\"{Code}\""));
            // Shops gets a reference to unit U1 at anchor 3001, placed right after its Name.
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>(WithUnit("Sample.xml", "3001", "<Name>Shops</Name>", "<Name>Shops</Name><Unit AnchorRef=\"3001\" />"), schemaFile);
            InNewDatabase(db =>
            {
                // Writes Units, Groups and Terminals, so the database holds U1 and Shops under
                // their anchors.
                SaveWhole(doc, db);
                XmlWithSchemaDocument read = new XmlWithSchemaDocument(doc.Schema, false, false, null, db);
                read.LoadDictionary(read.GetNode("Units"));
                // Units holds only U1, so the first Unit node is U1 itself.
                XmlNodeCM unit = read.GetNode("Units/Unit");
                // Taken from the file-backed document. The stored Shops has the same anchor, and
                // that anchor is what the load below looks for.
                CAnchor shops = XmlWithSchemaDocument.GetRecordAnchor(Record(doc, "Groups", "Shops"));

                // The unit counts as loaded by an earlier call; the references read from Shops are keyed by Units/Unit as well.
                read.LoadOnlyReferencedNodes(new System.Collections.Generic.Dictionary<XmlNodeCM, UniqueList<CAnchor>> { { read.GetNode("Groups"), new UniqueList<CAnchor> { shops } } },
                    new System.Collections.Generic.Dictionary<XmlNodeCM, UniqueList<CAnchor>> { { unit, new UniqueList<CAnchor> { XmlWithSchemaDocument.GetRecordAnchor(unit) } } },
                    false, new System.Collections.Generic.HashSet<XmlNodeCM>(), new System.Collections.Generic.HashSet<XmlNodeCM>());

                // Shops must have been loaded even though its one reference points to a record the
                // second map lists as already loaded.
                Assert.NotNull(read.GetDictionaryRecord(shops));
            });
        }

        [Fact]
        public void ArchiveNamedInTheDescriptionIsStoredWholeUnderThatName()
        {
            // Changed serves only to get a fresh folder. A one-entry archive of three bytes and
            // the description file a.desc are written beside the copy.
            string folder = Path.GetDirectoryName(Changed("Import.xml"));
            string zip = Path.Combine(folder, "x.zip");
            // Disposing the stream finishes the archive and closes the file, so the zip is
            // complete before anything reads it.
            using (var stream = new ZipOutputStream(File.Create(zip)))
            {
                stream.PutNextEntry(new ZipEntry("inner.txt"));
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            string description = Path.Combine(folder, "a.desc");
            // A single line mapping the archive's file name to the name it is stored under.
            File.WriteAllText(description, "x.zip=Report");
            InNewDatabase(db =>
            {
                string message;
                Assert.True(XmlWithSchemaDocument.ImportSchemaAndOtherToDB(new[] { description, zip }, false, null, out message, db));

                // The stored bytes must equal the archive file itself, and the inner entry must
                // not be stored on its own.
                Assert.Equal(File.ReadAllBytes(zip), db.LoadFile("Report"));
                Assert.Null(db.LoadFile("inner.txt"));
            });
        }

        [Fact]
        public void ArchiveUnpacksItsDataFileFromAFolderInside()
        {
            // The comment names the data file, which lies in a folder of the archive.
            string zip = Path.Combine(Path.GetDirectoryName(Changed("Import.xml")), "x.zip");
            // The folder name inside the archive differs on each run. The archive comment set
            // below repeats the full entry path.
            string inside = "data" + Guid.NewGuid().ToString("N").Substring(0, 8) + "/Import.xml";
            using (var stream = new ZipOutputStream(File.Create(zip)))
            {
                stream.SetComment(inside);
                stream.PutNextEntry(new ZipEntry(inside));
                byte[] data = File.ReadAllBytes(DataFile("Import.xml"));
                stream.Write(data, 0, data.Length);
            }
            string xmlPath;

            // xmlPath receives the path of the extracted data file, whose text must match the
            // original.
            Open<XmlWithSchemaDocument>().UncompressImportData(zip, out xmlPath);

            Assert.Equal(File.ReadAllText(DataFile("Import.xml")), File.ReadAllText(xmlPath));
        }

        [Fact]
        public void UnsignedSchemaIsRefusedByLoadSchema()
        {
            // The signed loader throws on the unsigned sample while the unchecked one returns a
            // schema, so the refusal comes from the signature check and not from the schema
            // content.
            Assert.ThrowsAny<Exception>(() => XmlWithSchemaDocument.LoadSchema(DataFile("Sample.xsd")));
            Assert.NotNull(XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(DataFile("Sample.xsd")));
        }

        [Fact]
        public void MainDictionaryIsCutToTheLicenceLimit()
        {
            string text = File.ReadAllText(DataFile("Sample.xml"));
            string more = "";
            // Adds T3 to T6 under anchors 2003 to 2006. For i = 3 the record has anchor 2003, name
            // T3, port 8030 and flags 00, and every one refers to group 1001.
            for (int i = 3; i <= 6; i++)
                more += string.Format("<Terminal Anchor=\"200{0}\"><Name>T{0}</Name><Port>80{0}0</Port><Flags>00</Flags><Group AnchorRef=\"1001\" /></Terminal>", i);
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.LoadXml(text.Replace("</Terminals>", more + "</Terminals>"));
            // The licence mode is static, so it is saved here and restored in finally for the
            // tests that follow.
            bool demoMode = License.IsDemoMode;
            try
            {
                // Built without security or a database, so Create runs on the six terminals in
                // memory.
                XmlWithSchemaDocument doc = new XmlWithSchemaDocument(false, false, null, null);
                doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(DataFile("Sample.xsd")));

                // After Create the licence is in demo mode and the six terminals are cut to five.
                // The last one added, T6, is gone, while both groups stay.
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

        /// <summary>
        /// SetValue changes the node in place and marks the document modified; Undo returns true
        /// and puts the old text back into the same node object.
        /// </summary>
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

            // An out-of-range port, an over-long name and a flags value of the wrong form; each
            // call must throw.
            Assert.ThrowsAny<Exception>(() => doc.SetValue(port, "70000"));
            Assert.ThrowsAny<Exception>(() => doc.SetValue(XmlWithSchemaDocument.GetNode(t1, "Name"), "A name much longer than sixteen"));
            Assert.ThrowsAny<Exception>(() => doc.SetValue(XmlWithSchemaDocument.GetNode(t1, "Flags"), "XYZ"));
            // The failed calls left the port unchanged.
            Assert.Equal("8080", port.InnerText);

            // 65535 passes where 70000 failed, so the port's upper bound lies between the two.
            doc.SetValue(port, "65535");
            Assert.Equal("65535", port.InnerText);
        }

        [Fact]
        public void RemovedRecordIsDroppedFromTheReferencesToIt()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();
            XmlNodeCM groups = doc.GetNode("Groups");
            XmlSchemaElement groupSchema = doc.GetSchemaElement(groups.FirstChild);

            // Adds a third group named Bars, built from the schema element of the existing groups.
            XmlNodeCM bars = doc.CreateSubNodeByDefault(groups, groupSchema, "Name", "Bars");
            Assert.Equal(3, groups.ChildNodes.Count);
            XmlNodeCM t2Group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Group");
            // T2's Group now points at Bars instead of its previous group.
            doc.ChangeReference(t2Group, bars);
            Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(bars), XmlWithSchemaDocument.GetRecordAnchorRef(t2Group, true));

            // Removing Bars also clears the reference to it, leaving T2's Group with an empty
            // anchor instead of one that points at nothing.
            doc.RemoveNode(bars);
            Assert.Equal(2, groups.ChildNodes.Count);
            t2Group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Group");
            Assert.True(XmlWithSchemaDocument.GetRecordAnchorRef(t2Group, true).IsEmpty());
        }

        /// <summary>
        /// The import file adds terminal T3 but brings no new group. Its Cafes does not become a
        /// third group, and T3's reference ends on the anchor of the document's Cafes.
        /// </summary>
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

        /// <summary>
        /// Drives the editor named by the Flags element's Editor and EditorParams schema attributes
        /// through a real modal form.
        /// </summary>
        [Fact]
        public void BitMaskDialogReturnsTheBitsChosen()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();
            doc.DBConnection = new DB.DatabaseWrapper();
            XmlNodeCM flags = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T1"), "Flags");
            XmlSchemaElement flagsSchema = doc.GetSchemaElement(flags);
            CustomDialogFactory factory = new CustomDialogFactory(doc.GetSchemaAttributeInternal(flagsSchema, "Lanlara:Editor"), doc.GetSchemaAttributeInternal(flagsSchema, "Lanlara:EditorParams"), doc);
            // CreateDialog and InitDialog both receive the current flags text.
            CustomDialog dialog = factory.CreateDialog(flags, flags.InnerText);
            factory.InitDialog(dialog, flags.InnerText, flags);

            Form form = (Form)dialog;
            // Shown fires once the modal form is on screen, so the checks and the OK click below
            // run inside DoModal.
            form.Shown += (s, e) =>
            {
                // The boxes come in Controls<T> order, depth-first through the control tree. T1's
                // flags check the first and third boxes but not the second.
                CheckBox[] boxes = Controls<CheckBox>(form).ToArray();
                Assert.True(boxes[0].Checked && !boxes[1].Checked && boxes[2].Checked);
                boxes[0].Checked = false;
                boxes[1].Checked = true;
                // Closes the form through its OK button.
                Controls<Button>(form).First(b => b.DialogResult == DialogResult.OK).PerformClick();
            };

            Assert.True(dialog.DoModal());
            // Only the second and third boxes are now checked, and the value comes back as 06.
            Assert.Equal("06", dialog.Value);
        }

        [Fact]
        public void ImportRefusesTwoRecordsWithTheSameIdentity()
        {
            // Port is unique as well, so the identity is the second path the check scans.
            ImportingDocument doc = Open<ImportingDocument>("Sample.xml", Changed("Sample.xsd", PortElement, PortElement.Replace(" />", " Lanlara:Unique=\"true\" />")));
            // A second T3 under its own anchor 5003 and port 9001, referring to the group at 5001
            // in the file.
            string twice = Changed("Import.xml", "</Terminals>", "<Terminal Anchor=\"5003\"><Name>T3</Name><Port>9001</Port><Flags>01</Flags><Group AnchorRef=\"5001\" /></Terminal></Terminals>");
            string message;

            // The whole import fails with the invalid-data text from Messages.
            Exception refused = Assert.ThrowsAny<Exception>(() => doc.ImportFile(twice, out message));
            Assert.Equal(Messages.Get("Import_InvalidData"), refused.Message);
            // Still the two sample terminals, so not even the file's first T3 was added.
            Assert.Equal(2, doc.GetNode("Terminals").ChildNodes.Count);
        }

        [Fact]
        public void PartialLoadReadsTwoWantedFieldsSideBySide()
        {
            // Name (for the UI name) and the unique Port stand next to each other in every terminal.
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>("Sample.xml", Changed("Sample.xsd", PortElement, PortElement.Replace(" />", " Lanlara:Unique=\"true\" />")));

            doc.PartialLoadFirstLevel();

            // Taken by position: the second terminal of the sample.
            XmlNodeCM t2 = doc.GetNode("Terminals").ChildNodes[1];
            Assert.Equal("T2", XmlWithSchemaDocument.GetNode(t2, "Name").InnerText);
            Assert.Equal("8081", XmlWithSchemaDocument.GetNode(t2, "Port").InnerText);
        }

        [Fact]
        public void CaptionKeepsAnEscapedPercentSign()
        {
            // The C# literal holds a backslash before the percent sign, and GetCaption must drop
            // the backslash and keep the sign.
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>("Sample.xml", Changed("Sample.xsd", "Lanlara:Caption=\"Terminals\"", "Lanlara:Caption=\"Terminals 50\\%\""));

            Assert.Equal("Terminals 50%", XmlWithSchemaDocument.GetCaption(doc.GetSchemaElement(doc.GetNode("Terminals"))));
        }

        [Fact]
        public void NodeNameShowsTheConvertedValueInsteadOfTheRawOne()
        {
            // Shops's stored name becomes dir/Shops, and its Name element gets
            // FileNameOnlyViewConverter. Shops is the first group, so FirstChild finds it.
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>(Changed("Sample.xml", "<Name>Shops</Name>", "<Name>dir/Shops</Name>"),
                Changed("Sample.xsd", GroupNameElement, GroupNameElement.Replace(" />", " Lanlara:ValueViewConverter=\"FileNameOnlyViewConverter\" />")));
            XmlNodeCM shops = doc.GetNode("Groups").FirstChild;

            // The UI name shows only the converted value, Shops, not the stored dir/Shops.
            Assert.Equal("Shops", XmlWithSchemaDocument.GetNodeUIName(shops, doc.GetSchemaElement(shops), false, true));
        }

        [Fact]
        public void EveryReferenceToARecordIsRegistered()
        {
            // Each terminal also holds a collection of references to groups.
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>("Sample.xml", Changed("Sample.xsd", GroupRefElement, GroupRefElement
                + "<xs:element name=\"Links\"><xs:complexType><xs:sequence><xs:element name=\"Link\" minOccurs=\"0\" maxOccurs=\"unbounded\" Lanlara:AnchorRef=\"Groups/Group\" /></xs:sequence></xs:complexType></xs:element>"));
            XmlNodeCM shops = Record(doc, "Groups", "Shops");
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlNodeCM links = XmlWithSchemaDocument.GetNode(t1, "Links");

            // Shops is already referenced by T1's group, so it has a set of references.
            doc.ChangeReferencesCollection(links, new System.Collections.Generic.List<XmlNodeCM> { shops });
            // Single fails unless exactly one item of Links points at Shops.
            XmlNodeCM link = links.ChildNodes.Cast<XmlNodeCM>().Single(n => XmlWithSchemaDocument.GetRecordAnchorRef(n, true) == XmlWithSchemaDocument.GetRecordAnchor(shops));
            // A new terminal linked to Shops by its anchor before the reference is changed to the same record.
            XmlNodeCM t9 = doc.CreateSubNodeByDefault(doc.GetNode("Terminals"), doc.GetSchemaElement(t1), "Name", "T9");
            XmlNodeCM t9Group = XmlWithSchemaDocument.GetNode(t9, "Group");
            // The anchor is written directly first, so ChangeReference finds the node already
            // pointing at Shops; the node must still end up registered.
            XmlWithSchemaDocument.SetRecordAnchorRef(t9Group, XmlWithSchemaDocument.GetRecordAnchor(shops));
            doc.ChangeReference(t9Group, shops);

            var references = new UniqueList<XmlNodeCM>();
            // Both the new link and T9's Group must be among the references registered for Shops.
            doc.GetAnchorsReferencedTo(shops, references, false);
            Assert.Contains(link, references);
            Assert.Contains(t9Group, references);
        }

        [Fact]
        public void FillRefsToAnchorRegistersEveryReferenceToARecord()
        {
            // Both terminals refer to Shops. The data is handed over by ChangeXmlDocument, which registers no references.
            XmlSchema schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(DataFile("Sample.xsd"));
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(schema, false, false, null, null);
            // The schema is attached to the XML before it is loaded.
            XmlDocumentCM xml = new XmlDocumentCM { Schema = schema };
            // Repoints T2 from group 1002, Cafes, to 1001, Shops.
            xml.Load(Changed("Sample.xml", "<Group AnchorRef=\"1002\" />", "<Group AnchorRef=\"1001\" />"));
            doc.ChangeXmlDocument(xml);
            // Anchors are processed before the references to them are filled.
            doc.ProcessAnchors();

            doc.FillRefsToAnchor();

            var references = new UniqueList<XmlNodeCM>();
            doc.GetAnchorsReferencedTo(Record(doc, "Groups", "Shops"), references, false);
            // Exactly two: the Group fields of T1 and T2, each registered once.
            Assert.Equal(2, references.Count);
        }

        [Fact]
        public void SaveMergedCopiesAFileThatStartsWithADeclaration()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();
            doc.SetValue(XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Port"), "8099");
            // GetTempFileName creates an empty file at a new path, which becomes the target of the
            // merge.
            string merged = Path.GetTempFileName();

            // Merges the document into itself.
            doc.SaveMerged(doc, merged);

            XmlDocumentCM xml = new XmlDocumentCM();
            xml.Load(merged);
            // The result parses as XML with the Configuration root and holds both T2's edited port
            // and T1's untouched 8080.
            Assert.Equal("Configuration", xml.DocumentElement.Name);
            Assert.Contains("<Port>8099</Port>", xml.DocumentElement.OuterXml);
            Assert.Contains("<Port>8080</Port>", xml.DocumentElement.OuterXml);
        }

        [Fact]
        public void SchemaChildFollowsEveryPartOfThePath()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();

            // Each of the three parts is one step down from the schema root, ending at the Port
            // declaration of a terminal.
            Assert.Equal("Port", XmlWithSchemaDocument.GetSchemaChild(doc.SchemaRoot, new[] { "Terminals", "Terminal", "Port" }).Name);
        }

        [Fact]
        public void PathToARecordThatIsNotThereFindsNothing()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();

            // Parts are separated by backslashes, and a part starting with | names a record by its
            // identity; the path starts below the document element.
            Assert.Same(Record(doc, "Terminals", "T2"), doc.GetNodeByPath(doc.Xml.DocumentElement, "Terminals\\Terminal\\|T2"));
            Assert.Null(doc.GetNodeByPath(doc.Xml.DocumentElement, "Terminals\\Terminal\\|T9"));
            // The array form on the XML document also gives null for the missing record.
            Assert.Null(doc.Xml.GetNodeByPath(doc.Xml.DocumentElement, new[] { "Terminals", "Terminal", "|T9" }));
            // This path begins with the root name and resolves to the deepest part that exists.
            // |T9 is missing, so the Terminals dictionary is returned.
            Assert.Same(doc.GetNode("Terminals"), doc.GetNearestNode(new[] { "Configuration", "Terminals", "Terminal", "|T9", "Port" }));
        }

        [Fact]
        public void DocumentPreparedForSavingGetsASchemaLocation()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();

            // Prepares a copy for saving under the given path. Only the root's schemaLocation is
            // checked, and it must end with the schema file name.
            XmlWithSchemaDocument prepared = doc.SavePreparationAsDocument(DataFile("Saved.xml"));

            Assert.EndsWith("Sample.xsd", XmlWithSchemaDocument.GetXmlAttribute(prepared.Xml.DocumentElement, "schemaLocation", null));
        }

        [Fact]
        public void ImportMatchesMembersByTheUnitTheyReferTo()
        {
            // The file's Cafes becomes a second Shops, with the same unit U1 as its member under other anchors.
            ImportingDocument doc = Open<ImportingDocument>(WithMember("Sample.xml", "Shops", "3001"), WithUnits(MembersElement));
            string message;

            // processSubdictionaries is on, so the Members of the imported Shops take part in the
            // import.
            Assert.Equal(XmlWithSchemaDocument.ImportExportResult.OK, doc.ImportFile(WithMember("Import.xml", "Cafes", "6001"), out message, true));

            // The two files hold U1 under different anchors, 3001 and 6001, yet Shops ends with
            // one member and Units with one unit.
            Assert.Equal(1, XmlWithSchemaDocument.GetNode(Record(doc, "Groups", "Shops"), "Members").ChildNodes.Count);
            Assert.Equal(1, doc.GetNode("Units").ChildNodes.Count);
        }

        [Fact]
        public void RowsGivenANewAnchorCarryItInTheirXml()
        {
            // Members have no AutoAnchor, so their rows have no anchor until they are filled for the database.
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>(WithMember("Sample.xml", "Shops", "3001"), WithUnits(MembersElement));
            XmlNodeCM shops = Record(doc, "Groups", "Shops");

            // Single fails unless filling Shops yields exactly one row.
            DB.ConfigDBRecord row = XmlWithSchemaDocument.FillRecordColumns(shops, doc.GetSchemaElement(shops), true).Single();

            Assert.False(row.Id.IsEmpty());
            // The new anchor must appear in the row's XML as the Anchor attribute, equal to the
            // row's Id.
            Assert.Contains("Anchor=\"" + row.Id + "\"", row.xml);
        }

        [Fact]
        public void LocalInsertIntoAReferencedEmptyCollectionDropsItsPlaceholder()
        {
            // Each group has a collection of units, empty in Shops; T1's reference to Shops keeps a local insert of U1 into it.
            XmlSchema schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(WithUnits("<xs:element name=\"Tags\"><xs:complexType><xs:sequence>"
                + "<xs:element name=\"Tag\" minOccurs=\"0\" maxOccurs=\"unbounded\" Lanlara:AnchorRef=\"Units/Unit\" /></xs:sequence></xs:complexType></xs:element>"));
            XmlDocumentCM xml = new XmlDocumentCM();
            // T1's Group element carries an Insert of one Tag referring to unit 3001, at Path 1
            // and Index 0, as a change local to this reference.
            xml.Load(WithUnit("Sample.xml", "3001", "<Group AnchorRef=\"1001\" />", "<Group AnchorRef=\"1001\"><Insert Path=\"1\" Index=\"0\"><Tag AnchorRef=\"3001\" /></Insert></Group>"));
            // Set before Create, which is where the data is read into the document.
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(false, false, null, null) { CanUseLocalReferenceChanges = true };

            doc.Create(xml, schema);

            XmlNodeCM tags = XmlWithSchemaDocument.GetChildByName(XmlWithSchemaDocument.GetChildByName(Record(doc, "Terminals", "T1"), "Group"), "Tags");
            // The copy of Shops under T1 holds exactly the inserted Tag, with nothing beside it,
            // and the Tag points at the only unit.
            Assert.Equal(1, tags.ChildNodes.Count);
            Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(doc.GetNode("Units").FirstChild), XmlWithSchemaDocument.GetRecordAnchorRef(tags.FirstChild, true));
        }

        [Fact]
        public void ReferenceAddedToAListIsAnItemOfTheListKeptInBothStorages()
        {
            // Each terminal also holds a list of references to groups, empty in T2.
            string schemaFile = Changed("Sample.xsd", GroupRefElement, GroupRefElement + "<xs:element name=\"GroupRefs\"><xs:complexType><xs:sequence>"
                + "<xs:element name=\"GroupRef\" minOccurs=\"0\" maxOccurs=\"unbounded\" Lanlara:AnchorRef=\"Groups/Group\" /></xs:sequence></xs:complexType></xs:element>");
            // T2 gains an empty GroupRefs list right after its group reference.
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>(Changed("Sample.xml", "<Group AnchorRef=\"1002\" />", "<Group AnchorRef=\"1002\" /><GroupRefs />"), schemaFile);
            CAnchor shops = XmlWithSchemaDocument.GetRecordAnchor(Record(doc, "Groups", "Shops"));
            // Works on any document, so the same checks run on the in-memory, read-back and
            // reopened ones.
            Func<XmlWithSchemaDocument, XmlNodeCM> t2Refs = d => XmlWithSchemaDocument.GetNode(Record(d, "Terminals", "T2"), "GroupRefs");
            Action<XmlWithSchemaDocument> addShops = d => d.ChangeReferencesCollection(t2Refs(d), new System.Collections.Generic.List<XmlNodeCM> { Record(d, "Groups", "Shops") });
            // Exactly one item, named GroupRef, pointing at Shops's anchor as taken from the
            // original document.
            Action<XmlWithSchemaDocument> assertShops = d =>
            {
                XmlNodeCM item = t2Refs(d).ChildNodes.Single();
                Assert.Equal("GroupRef", item.Name);
                Assert.Equal(shops, XmlWithSchemaDocument.GetRecordAnchorRef(item, true));
            };
            InNewDatabase(db =>
            {
                // The database starts with the empty list as saved from the file.
                SaveWhole(doc, db);

                // Loaded from the database, the empty list has no placeholder item: the picker opens on it,
                // and it takes no reference or one.
                XmlWithSchemaDocument read = LoadFromDatabase(doc.Schema, db);
                new DictionaryRefs(read, "Groups/Group", t2Refs(read), read.GetSchemaElement(t2Refs(read))).Dispose();
                // A second document from the same database empties its own copy of the list; it is
                // never saved.
                XmlWithSchemaDocument other = LoadFromDatabase(doc.Schema, db);
                other.ChangeReferencesCollection(t2Refs(other), new System.Collections.Generic.List<XmlNodeCM>());
                addShops(read);
                // Saved from the first read document only, then checked on a fresh load.
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, read.SaveToDB(false, true).Error);
                assertShops(LoadFromDatabase(doc.Schema, db));
            });

            // The in-memory document gets the same change, and its item carries a copy of Shops's
            // Name.
            addShops(doc);
            assertShops(doc);
            Assert.Equal("Shops", XmlWithSchemaDocument.GetNode(t2Refs(doc).FirstChild, "Name").InnerText);
            string saved = Path.Combine(Path.GetDirectoryName(schemaFile), "Saved.xml");
            // Written beside the schema copy and reopened with it, the list must still hold the
            // one reference.
            doc.Save(saved);
            assertShops(Open<XmlWithSchemaDocument>(saved, schemaFile));
        }

        [Fact]
        public void SchemaStoredWithAByteOrderMarkReachesTheSignatureCheck()
        {
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>();
            InNewDatabase(db =>
            {
                // The three bytes are the UTF-8 byte order mark, put in front of the sample
                // schema's bytes.
                db.SaveFile("Stored.xsd", new byte[] { 0xEF, 0xBB, 0xBF }.Concat(File.ReadAllBytes(DataFile("Sample.xsd"))).ToArray(), true);
                doc.DBConnection = db;

                // The sample schema is unsigned, so the check refuses it, rather than the parser refusing the mark.
                Exception refused = Assert.ThrowsAny<Exception>(() => doc.LoadFileAsSchemaFromDB("Stored.xsd"));
                // The message is the signature failure, which shows the mark was passed over and
                // the content reached the check.
                Assert.Equal(Messages.Get("FailToOpenSchemaCRC"), refused.Message);
            });
        }

        [Fact]
        public void CopiedRecordClearsEveryFieldMarkedToBeClearedAfterTheReference()
        {
            // The reference is cleared (and so moved to the end), and the note after it is cleared too.
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>(
                Changed("Sample.xml", "<Group AnchorRef=\"1001\" />", "<Group AnchorRef=\"1001\" /><Note>N1</Note>"),
                Changed("Sample.xsd", GroupRefElement, GroupRefElement.Replace(" />", " Lanlara:CleanAfterClone=\"Clear\" />")
                    + "<xs:element name=\"Note\" type=\"xs:string\" minOccurs=\"0\" Lanlara:CleanAfterClone=\"Clear\" />"));

            // Clones T1 into Terminals and names the copy T3.
            XmlNodeCM copy = doc.AddNodeClone(doc.GetNode("Terminals"), Record(doc, "Terminals", "T1"), "Name", "T3", true);

            Assert.Equal("T3", XmlWithSchemaDocument.GetNode(copy, "Name").InnerText);
            // Note is emptied in the copy but still present.
            Assert.Equal("", XmlWithSchemaDocument.GetNode(copy, "Note").InnerText);
            Assert.True(XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(copy, "Group"), true).IsEmpty());
            // The source record keeps its note.
            Assert.Equal("N1", XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T1"), "Note").InnerText);
        }

        [Fact]
        public void ImportAcceptsAnEmptyValueStoredAsAnIndex()
        {
            // Adds after Port an optional Mode with two enumerated values, saved as an index.
            ImportingDocument doc = Open<ImportingDocument>("Sample.xml", Changed("Sample.xsd", PortElement, PortElement
                + "<xs:element name=\"Mode\" minOccurs=\"0\" Lanlara:SaveAsIndex=\"true\"><xs:simpleType><xs:restriction base=\"xs:string\"><xs:enumeration value=\"Off\" /><xs:enumeration value=\"On\" /></xs:restriction></xs:simpleType></xs:element>"));
            // T3 in the import file gets a Mode with no text.
            string empty = Changed("Import.xml", "<Port>9000</Port>", "<Port>9000</Port><Mode></Mode>");
            string message;

            // The empty value must not stop the import, and T3 is added.
            Assert.Equal(XmlWithSchemaDocument.ImportExportResult.OK, doc.ImportFile(empty, out message));
            Assert.NotNull(Record(doc, "Terminals", "T3"));
        }

        [Fact]
        public void SchemaErrorIsReportedWithItsPlaceInThePreparedSchema()
        {
            // A type that no schema defines, named after the first line of the file.
            string schemaFile = Changed("Sample.xsd", PortElement, "<xs:element name=\"Port\" type=\"NoSuchType\" />");

            // Assert.Throws demands exactly XmlSchemaException, not a subtype, and the message
            // must name the undefined type.
            XmlSchemaException refused = Assert.Throws<XmlSchemaException>(() => XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(schemaFile));
            Assert.Contains("NoSuchType", refused.Message);
        }

        [Fact]
        public void RemovedNoteOfAGroupLeavesTheCopyInTheTerminalWithTheOtherNotes()
        {
            // Shops holds two notes; T1's reference to Shops carries a copy of both.
            string schemaFile = Changed("Sample.xsd", GroupNameElement, GroupNameElement + "<xs:element name=\"Notes\" minOccurs=\"0\"><xs:complexType><xs:sequence>"
                + "<xs:element name=\"Note\" minOccurs=\"0\" maxOccurs=\"unbounded\" Lanlara:AutoAnchor=\"true\"><xs:complexType><xs:sequence>" + GroupNameElement.Replace("Name", "Text")
                + "</xs:sequence></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element>");
            // Shops gets two notes: a under anchor 4001 and b under 4002.
            string dataFile = Changed("Sample.xml", "<Name>Shops</Name>", "<Name>Shops</Name><Notes><Note Anchor=\"4001\"><Text>a</Text></Note><Note Anchor=\"4002\"><Text>b</Text></Note></Notes>");
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>(dataFile, schemaFile);
            XmlNodeCM copy = XmlWithSchemaDocument.GetChildByName(XmlWithSchemaDocument.GetChildByName(Record(doc, "Terminals", "T1"), "Group"), "Notes");
            // Before the removal, T1's reference carries both notes.
            Assert.Equal(2, copy.ChildNodes.Count);

            // Removes note a, the first one of Shops.
            doc.RemoveNode(XmlWithSchemaDocument.GetChildByName(Record(doc, "Groups", "Shops"), "Notes").FirstChild);

            Assert.Equal("b", XmlWithSchemaDocument.GetChildByName(Record(doc, "Groups", "Shops"), "Notes").InnerText);
            copy = XmlWithSchemaDocument.GetChildByName(XmlWithSchemaDocument.GetChildByName(Record(doc, "Terminals", "T1"), "Group"), "Notes");
            // T1's copy is fetched again and must hold only b, matching Shops.
            Assert.Equal("b", copy.InnerText);
        }

        [Fact]
        public void RecordWhoseColumnsCannotBeFilledIsNotReportedSaved()
        {
            // A group may have aliases: the XML storage keeps both, the columns storage has one column for them.
            XmlWithSchemaDocument doc = Open<XmlWithSchemaDocument>(Changed("Sample.xml", "<Name>Shops</Name>", "<Name>Shops</Name><Alias>a</Alias><Alias>b</Alias>"),
                Changed("Sample.xsd", GroupNameElement, GroupNameElement + "<xs:element name=\"Alias\" type=\"xs:string\" minOccurs=\"0\" maxOccurs=\"unbounded\" />"));
            InNewDatabase(db =>
            {
                SaveWhole(doc, db);
                // Rebuilds Groups with a Name column and an Alias column of size 100 each, then
                // switches the wrapper from XML storage to columns.
                db.UpdateDictionary("Groups", null, new UniqueList<Tuple<string, int, string>> { Tuple.Create("Name", 100, ""), Tuple.Create("Alias", 100, "") }, null);
                db.IsStoreAsXml = false;
                // Shops, with two aliases for one column, is marked changed again, and the save
                // must report Error instead of OK.
                doc.AddToChangedNodes(XmlWithSchemaDocument.GetRecordAnchor(Record(doc, "Groups", "Shops")));
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.Error, doc.SaveToDB(false, true).Error);
            });
        }

        /// <summary>
        /// Walks the control tree depth-first. Each control is yielded before its own children,
        /// matching controls are descended into as well, and the order follows each Controls
        /// collection.
        /// </summary>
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
