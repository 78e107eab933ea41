/*
 * Checks the DatabaseWrapper data layer against a real PostgreSQL server reached over ODBC. xUnit
 * makes a new instance of the class for each test. The constructor of each instance creates a
 * database with a unique name through the base "Lanlara" DSN, and Dispose drops it. Each test
 * therefore starts on an empty database that the wrapper fills with its own tables. Open registers
 * every wrapper it hands out, so Dispose can close them all before the drop. Record builds a
 * minimal terminal record, and SaveTerminalReferringToShop supplies the shared setup for the
 * reference tests.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// The data layer against the PostgreSQL of test.sh (DSN "Lanlara"), through DatabaseWrapper as the program uses it.
    /// Each test gets an empty database of its own on that server (the DSN with another Database=), dropped
    /// afterwards, so the tables the program creates are its own.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// The name is the prefix plus the first 12 lowercase hex digits of a new Guid, for example
        /// "lanlara_t011_3f2a9c0d1e4b". It is all lowercase and unquoted, so PostgreSQL's folding
        /// of identifiers to lowercase leaves it unchanged in CREATE and DROP.
        /// </summary>
        private readonly string database = "lanlara_t011_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// This holds every wrapper handed out by Open. Dispose closes each one before dropping the
        /// database.
        /// </summary>
        private readonly List<DatabaseWrapper> opened = new List<DatabaseWrapper>();

        public DatabaseTests()
        {
            // PostgreSQL does not allow CREATE DATABASE inside a transaction block. The statement
            // therefore runs as a plain ODBC command on the server's default database, not through
            // the wrapper.
            AdminExecute("CREATE DATABASE " + database);
        }

        public void Dispose()
        {
            foreach (var db in opened)
                db.Close();
            // IF EXISTS stops the drop from failing when the database is already gone. WITH
            // (FORCE) ends any sessions still connected to it, such as ones opened directly over
            // ODBC.
            AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
        }

        /// <summary>
        /// Opens a fresh connection for each statement and disposes it right after one
        /// ExecuteNonQuery.
        /// </summary>
        private static void AdminExecute(string sql)
        {
            using (var connection = new OdbcConnection("DSN=Lanlara;"))
            {
                connection.Open();
                using (var command = new OdbcCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        private string Dsn
        {
            // Database= overrides the database the DSN names, so the driver connects to this
            // instance's database instead.
            get { return "DSN=Lanlara;Database=" + database + ";"; }
        }

        private DatabaseWrapper Open(string user)
        {
            var db = new DatabaseWrapper { UserName = user };
            db.Open(Dsn);
            db.UserName = user;
            // Registered here so that Dispose closes this wrapper even when an assertion fails
            // partway through a test.
            opened.Add(db);
            return db;
        }

        private static ConfigDBRecord Record(string dictionary, string identity, bool isMainDictionary = false)
        {
            // Each call makes a new anchor, and the xml embeds the identity. Identity "T4" gives
            // "<Terminal><Name>T4</Name></Terminal>". A null identity concatenates as empty and
            // gives "<Terminal><Name></Name></Terminal>".
            return new ConfigDBRecord
            {
                Id = CAnchor.CreateNew(),
                tableName = dictionary,
                identity = identity,
                xml = "<Terminal><Name>" + identity + "</Name></Terminal>",
                isMainDictionary = isMainDictionary
            };
        }

        /// <summary>
        /// Saves the shop and the terminal with a reference to the shop; returns the terminal's
        /// references.
        /// </summary>
        private static ReferencesInfo SaveTerminalReferringToShop(DatabaseWrapper db, ConfigDBRecord terminal, ConfigDBRecord shop)
        {
            db.CreateDictionary("Terminals");
            db.CreateDictionary("Shops");
            // Creates the references table before any save that carries references.
            db.CreateDictionary(CreateTableType.ForReferences);
            // The shop is stored first, so the reference saved with the terminal points at a
            // record that already exists.
            db.SaveNode(shop);
            var references = new ReferencesInfo(terminal.Id, "Terminals");
            references.References.Add(new ReferenceInfo(shop.Id, "Shops"));
            // This overload stores the terminal together with its outgoing references, here one
            // reference to the shop.
            db.SaveNode(terminal, references);
            return references;
        }

        [Fact]
        public void OpeningTheDsnOnAnEmptyDatabaseCreatesTheTables()
        {
            var db = Open("tester");
            Assert.True(db.IsOpened);
            Assert.True(db.IsPostGre);
            Assert.NotEqual(Guid.Empty, db.DatabaseID);

            db.CreateDictionary("Terminals");
            db.CreateFileTableIndex();
            db.CreateLocksTableIndex();
            db.CreateReferenceTableIndex();
            // No schema has been saved on a new database, so loading it gives null.
            Assert.Null(db.LoadSchemaAsString(false));

            // Each dictionary-like table comes with a B_ counterpart, and all of them start empty.
            foreach (var table in new[] { "SchemaTable", "B_SchemaTable", "XmlDataTable", "B_XmlDataTable", "ConfigManagerBackupTable",
                                          "Terminals", "B_Terminals", "LocksTable", "ReferencesTable", "B_ReferencesTable" })
                Assert.True(db.GetNumberOfRecords(table) == 0, table);

            // the identity of the database is the one file in FilesTable, so a second connection reads the same one
            Assert.Equal(1, db.GetNumberOfRecords("FilesTable"));
            // A second connection reports the same DatabaseID, so the ID is read back from the
            // database and not generated for each connection.
            Assert.Equal(db.DatabaseID, Open("tester").DatabaseID);
        }

        [Fact]
        public void RecordsOfADictionaryAreSavedAndLoadedBackByPageAndSort()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            // The records are saved in mixed order (T3, T1, T5, T2, T4), so a sorted result cannot
            // simply come from insertion order.
            var saved = new[] { "T3", "T1", "T5", "T2", "T4" }.Select(i => Record("Terminals", i)).ToList();
            foreach (var rec in saved)
                db.SaveNode(rec);

            // The page is index 1 with size 2 under ascending identity. Sorted as T1..T5, page 0
            // holds T1 and T2, and page 1 holds T3 and T4.
            var page = db.LoadDictionary("Terminals", null, null, null, 1, 2, DictionarySortType.SortByIdentityAsc, false, null);
            Assert.Equal(new[] { "T3", "T4" }, page.Select(r => r.identity));
            Assert.Equal("<Terminal><Name>T4</Name></Terminal>", page[1].xml);

            // In descending order, page 0 of size 2 is T5, T4.
            page = db.LoadDictionary("Terminals", null, null, null, 0, 2, DictionarySortType.SortByIdentityDesc, false, null);
            Assert.Equal(new[] { "T5", "T4" }, page.Select(r => r.identity));

            // saved[2] is "T5" because of the mixed order of the array above.
            var record = db.LoadNode("Terminals", saved[2].Id, null);
            Assert.Equal("T5", record.identity);
            Assert.Equal(saved[2].xml, record.xml);
            // The stored userName comes from the wrapper's UserName that was set in Open.
            Assert.Equal("tester", record.userName);
            Assert.Equal(5, db.GetNumberOfRecords("Terminals"));
        }

        [Fact]
        public void SavingAnExistingRecordReplacesItAndADuplicateIdentityIsRefused()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            var rec = Record("Terminals", "T1");
            db.SaveNode(rec);
            rec.xml = "<Terminal><Name>changed</Name></Terminal>";
            // Saving the same anchor again replaces the stored record instead of adding one. Its
            // version goes from 1 to 2, as checked below.
            db.SaveNode(rec);
            Assert.Equal(rec.xml, db.LoadNode("Terminals", rec.Id, null).xml);
            DateTime created;
            int version;
            Assert.Equal("T1", db.GetRecordIdentity("Terminals", rec.Id, out created, out version));
            Assert.Equal(2, version);
            Assert.Equal(1, db.GetNumberOfRecords("Terminals"));

            // A new anchor with an identity already stored is refused with a
            // ConfigManagerException. The count stays at 1, and the identity still resolves to the
            // first record's anchor.
            Assert.Throws<ConfigManagerException>(() => db.SaveNode(Record("Terminals", "T1")));
            Assert.Equal(1, db.GetNumberOfRecords("Terminals"));
            Assert.Equal(rec.Id, db.GetRecordIdByIdentity("Terminals", "T1"));
        }

        [Fact]
        public void ChangesMadeThroughTheConnectionReachItsSubscribers()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            db.CreateDictionary(CreateTableType.ForReferences);
            var events = new List<RecordChangedExHandlerArgs>();
            var allArrived = new ManualResetEvent(false);
            // The handler receives batches of events and may run on another thread, so the shared
            // list is locked. The wait is released once the three expected events (add, change,
            // remove) have all arrived, whatever the size of each batch.
            db.SubscribeToChangeEvents(args =>
            {
                lock (events)
                {
                    events.AddRange(args);
                    if (events.Count >= 3)
                        allArrived.Set();
                }
            }, null);

            var rec = Record("Terminals", "T1");
            db.SaveNode(rec);
            // Saving the same record a second time yields RecordChangedEx instead of a second
            // RecordAddedEx.
            db.SaveNode(rec);
            db.DeleteNodes(new List<CAnchor> { rec.Id }, "Terminals", new Dictionary<string, string>(), false);

            // Waits at most 10 seconds, so a lost event fails the test instead of hanging it.
            Assert.True(allArrived.WaitOne(10000));
            Assert.Equal(new[] { DatabaseConnection.DatabaseConnectionEvents.RecordAddedEx, DatabaseConnection.DatabaseConnectionEvents.RecordChangedEx,
                                 DatabaseConnection.DatabaseConnectionEvents.RecordRemovedEx }, events.Select(e => e.eventId).ToArray());
            Assert.All(events, e => Assert.Equal(rec.Id, e.id));
            // The add event carries the record's xml.
            Assert.Equal(rec.xml, events[0].xmlData);
        }

        [Fact]
        public void FileIsStoredAndReadBackFromFilesTable()
        {
            var db = Open("tester");
            // The payload is 20 ASCII bytes, then two accented characters of two UTF-8 bytes each,
            // then a space and 70000 'x'. That makes 70025 bytes in all, more than 65535, and it
            // checks that non-ASCII bytes survive.
            var data = Encoding.UTF8.GetBytes("terminal parameters \u00e9\u00e8 " + new string('x', 70000));
            // The backslash is part of the stored name and is matched literally by the lookups
            // below.
            db.SaveFile(@"Templates\params.bin", data, false);

            Assert.True(db.CheckFileExists(@"Templates\params.bin"));
            Assert.Equal(data, db.LoadFile(@"Templates\params.bin"));
            var info = db.GetFile(@"Templates\params.bin");
            Assert.Equal(data.Length, info.fileSize);
            Assert.Equal("tester", info.userName);
            Assert.Contains(db.GetFilesStartedWith(@"Templates\"), f => f.fileName == @"Templates\params.bin");

            db.DeleteFile(@"Templates\params.bin");
            Assert.False(db.CheckFileExists(@"Templates\params.bin"));
            // Once the file is deleted, LoadFile returns null rather than throwing.
            Assert.Null(db.LoadFile(@"Templates\params.bin"));
        }

        [Fact]
        public void LockedRecordIsSeenLockedFromASecondConnection()
        {
            // Two wrappers with different user names share one database, standing in for two
            // clients.
            var first = Open("alice");
            var second = Open("bob");
            first.CreateDictionary("Terminals");
            var rec = Record("Terminals", "T1");
            first.SaveNode(rec);

            Assert.True(first.LockRecord(rec.Id, "Terminals"));
            LockRecordInfo info;
            // The out overload tells the refused caller who holds the lock and on which
            // dictionary.
            Assert.False(second.LockRecord(rec.Id, "Terminals", out info));
            Assert.True(info.locked);
            Assert.Equal("alice", info.userName);
            Assert.Equal("Terminals", info.dictionaryName);

            Assert.True(first.UnlockRecord(rec.Id, "Terminals"));
            Assert.False(second.GetLockInfo(rec.Id).locked);
            // After alice unlocks, bob can lock. The first connection then sees bob as the holder,
            // so lock state is shared through the database and not kept inside each wrapper.
            Assert.True(second.LockRecord(rec.Id, "Terminals", out info));
            Assert.Equal("bob", first.GetLockInfo(rec.Id).userName);
        }

        [Fact]
        public void DictionaryBackupRestoresItsRecords()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            db.CreateDictionary(CreateTableType.ForReferences);
            db.LoadSchemaAsString(false);
            var kept = Record("Terminals", "T1");
            var removed = Record("Terminals", "T2");
            db.SaveNode(kept);
            db.SaveNode(removed);

            // Returns 1 for the single dictionary named in the list.
            Assert.Equal(1, db.MakeFullBackup("before changes", new UniqueList<string> { "Terminals" }));
            // Both a delete and an edit happen after the backup, so the restore must bring back a
            // removed record and also undo a changed one.
            db.DeleteNodes(new List<CAnchor> { removed.Id }, "Terminals", new Dictionary<string, string>(), false);
            kept.xml = "<Terminal><Name>changed</Name></Terminal>";
            db.SaveNode(kept);

            // Each backup is a pair whose Second is the description given above and whose First is
            // what RestoreFullBackup takes.
            var backup = db.GetBackups().Single();
            Assert.Equal("before changes", backup.Second);
            Assert.Equal(1, db.RestoreFullBackup(backup.First));

            // Page 0 with size 0 returns every record here, and both T1 and T2 come back.
            var records = db.LoadDictionary("Terminals", null, null, null, 0, 0, DictionarySortType.SortByIdentityAsc, false, null);
            Assert.Equal(new[] { "T1", "T2" }, records.Select(r => r.identity));
            // T1 holds its xml from before the backup, not the later change.
            Assert.Equal("<Terminal><Name>T1</Name></Terminal>", records[0].xml);
        }

        [Fact]
        public void ReferencesBetweenRecordsAreFoundFromBothEndsAndGoWithTheRecord()
        {
            var db = Open("tester");
            var shop = Record("Shops", "S1");
            var terminal = Record("Terminals", "T1");
            SaveTerminalReferringToShop(db, terminal, shop);

            var from = new ReferencesInfo(terminal.Id, "Terminals");
            // LoadReferencesFrom fills the ReferencesInfo passed to it instead of returning a
            // list. Passing false asks for direct references only.
            db.LoadReferencesFrom(from, false);
            Assert.Equal(shop.Id, from.References.Single().Id);
            Assert.Equal("Shops", from.References.Single().Dictionary);
            var to = db.LoadReferencesTo(new ReferenceInfo(shop.Id, "Shops"), false);
            Assert.Equal(terminal.Id, to.Single().Id);

            // Deleting the terminal also removes its outgoing references, so nothing points at the
            // shop any more.
            db.DeleteNodes(new List<CAnchor> { terminal.Id }, "Terminals", new Dictionary<string, string>(), false);
            Assert.Empty(db.LoadReferencesTo(new ReferenceInfo(shop.Id, "Shops"), false));
        }

        [Fact]
        public void NewRecordInAMainDictionaryIsRefusedOnceItHoldsLicenseMaxNodes()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            // Fills the main dictionary to exactly License.MaxNodes records, each saved with
            // isMainDictionary true.
            var records = Enumerable.Range(1, (int)License.MaxNodes).Select(i => Record("Terminals", "T" + i, true)).ToList();
            foreach (var rec in records)
                db.SaveNode(rec);

            // One more new main-dictionary record is refused. The message is the localized
            // MaxElementsExceededInDBAllowedByLicense text.
            var error = Assert.ThrowsAny<Exception>(() => db.SaveNode(Record("Terminals", "Tnew", true)));
            Assert.Equal(Messages.Get("MaxElementsExceededInDBAllowedByLicense"), error.Message);
            Assert.Equal((int)License.MaxNodes, db.GetNumberOfRecords("Terminals"));

            // a record already stored may still be saved again, and other dictionaries are not counted
            records[0].xml = "<Terminal><Name>changed</Name></Terminal>";
            db.SaveNode(records[0]);
            Assert.Equal(records[0].xml, db.LoadNode("Terminals", records[0].Id, null).xml);
            db.CreateDictionary("Shops");
            db.SaveNode(Record("Shops", "S1"));
            Assert.Equal(1, db.GetNumberOfRecords("Shops"));
        }

        [Fact]
        public void LooseIdentitySearchAppliesTheDateToEveryPattern()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            db.SaveNode(Record("Terminals", "T1a"));
            db.SaveNode(Record("Terminals", "T2a"));

            // The pattern holds two comma-separated patterns with the * wildcard, and each matches
            // one record.
            Assert.Equal(2, db.GetRecordsIdByIdentity("Terminals", "T1*,T2*", false).Count);
            // A date one day after both saves excludes both records. That shows the date applies
            // to the T1* pattern as well as the last one.
            Assert.Empty(db.GetRecordsIdByIdentity("Terminals", "T1*,T2*", false, DateTime.Now.AddDays(1), null));
        }

        [Fact]
        public void LooseIdentitySearchWithoutAPatternFindsTheRecordsWithoutIdentity()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            var unnamed = Record("Terminals", null);
            db.SaveNode(unnamed);
            db.SaveNode(Record("Terminals", "T1"));

            // A pattern of ";" matches only the record saved with a null identity, not T1.
            Assert.Equal(new[] { unnamed.Id }, db.GetRecordsIdByIdentity("Terminals", ";", false));
        }

        [Fact]
        public void EmptyValueFilterIsOneConditionInSearchAndDelete()
        {
            // An empty user name makes every record saved through this wrapper store an empty
            // userName.
            var db = Open("");
            db.CreateDictionary("Terminals");
            var t1 = Record("Terminals", "T1");
            db.SaveNode(t1);
            db.SaveNode(Record("Terminals", "T2"));
            // Both records have an empty userName. Only the identity condition separates them, so
            // the empty value counts as one condition alongside the other.
            var filters = new Dictionary<string, string> { { "userName", "" }, { "identityNode", "T1" } };

            Assert.Equal(new[] { t1.Id }, db.GetRecordsIdByFilteredColumns("Terminals", filters, true, true, DictionarySortType.SortByIdAsc));
            // The delete takes the same filters and an empty exclusion map, and removes only T1.
            Assert.Equal(1, db.DeleteNodes("Terminals", filters, new Dictionary<string, string>()));
            Assert.Equal(1, db.GetNumberOfRecords("Terminals"));
        }

        [Fact]
        public void ClearingRecordBackupsRemovesTheirReferences()
        {
            var db = Open("tester");
            // With record backups on, saving over an existing record keeps its earlier state in
            // the B_ tables.
            db.IsBackupRecords = true;
            db.CreateDictionary(CreateTableType.ForReferencesBackup);
            var terminal = Record("Terminals", "T1");
            // The helper saves the terminal once with its reference to the shop. Saving it again
            // backs up that earlier reference, which gives one row in B_ReferencesTable.
            db.SaveNode(terminal, SaveTerminalReferringToShop(db, terminal, Record("Shops", "S1")));
            Assert.Equal(1, db.GetNumberOfRecords("B_ReferencesTable"));

            // With 0 as the first argument, the call removes all of this dictionary's record
            // backups and also their reference rows.
            Assert.True(db.ClearRecordBackups(0, new[] { "Terminals" }));
            Assert.Equal(0, db.GetNumberOfRecords("B_Terminals"));
            Assert.Equal(0, db.GetNumberOfRecords("B_ReferencesTable"));
        }

        [Fact]
        public void AdditionalColumnsAreUpdatedOutsideATransaction()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            var rec = Record("Terminals", "T1");
            // additionalColumns are stored as queryable columns, which the filter search below
            // relies on.
            rec.additionalColumns["Shop"] = "S1";
            db.SaveNode(rec);

            rec.additionalColumns["Shop"] = "S2";
            // Guid.Empty as the second argument is the case the test name calls outside a
            // transaction. The new value is then found by a column filter.
            db.UpdateNodeAdditionalColumns(rec, Guid.Empty);
            Assert.Equal(new[] { rec.Id }, db.GetRecordsIdByFilteredColumns("Terminals", new Dictionary<string, string> { { "Shop", "S2" } },
                                                                           true, true, DictionarySortType.SortByIdAsc));
        }

        [Fact]
        public void DictionaryOfANewlySavedSchemaIsLoadedByItsPath()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            db.SaveNode(Record("Terminals", "T1"));
            // The sample schema lies two folders above the test assembly's directory, under
            // Data/Sample.
            string sample = Path.Combine(Path.GetDirectoryName(typeof(DatabaseTests).Assembly.Location), "..", "..", "Data", "Sample", "Sample.xsd");
            // An empty anchor is passed because the record is stored as the schema and not as a
            // dictionary record.
            db.SaveNodeAsSchema(new ConfigDBRecord { Id = CAnchor.Empty(), xml = File.ReadAllText(sample) });

            // This is the shorter LoadDictionary overload. The dictionary created before the
            // schema save is still found.
            var records = db.LoadDictionary("Terminals", null, null, null, 0, 0, DictionarySortType.SortByIdentityAsc);
            Assert.Equal(new[] { "T1" }, records.Select(r => r.identity));
        }

        [Fact]
        public void RecordIsReadAsStoredAfterAFailedSaveOfSeveral()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            var rec = Record("Terminals", "T1");
            db.SaveNode(rec);
            db.SaveNode(Record("Terminals", "T2"));
            string stored = rec.xml;

            rec.xml = "<Terminal><Name>rolled back</Name></Terminal>";
            // The batch changes T1 and also adds a second record with the existing identity T2,
            // which fails. T1's change must not persist, so the batch is not applied record by
            // record.
            Assert.Throws<ConfigManagerException>(() => db.SaveNodes(new List<ConfigDBRecord> { rec, Record("Terminals", "T2") }, null, null, null));
            Assert.Equal(stored, db.LoadNode("Terminals", rec.Id, null).xml);
        }

        [Fact]
        public void DeletingARecordAlreadyGoneRaisesNoRemovalEvent()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            db.CreateDictionary(CreateTableType.ForReferences);
            var removed = Record("Terminals", "T1");
            db.SaveNode(removed);
            var events = new List<RecordChangedExHandlerArgs>();
            var added = new ManualResetEvent(false);
            db.SubscribeToChangeEvents(args =>
            {
                lock (events)
                    events.AddRange(args);
                if (args.Any(e => e.eventId == DatabaseConnection.DatabaseConnectionEvents.RecordAddedEx))
                    added.Set();
            }, null);

            // The second anchor was never saved. Only the record that existed should produce a
            // removal event.
            db.DeleteNodes(new List<CAnchor> { removed.Id, CAnchor.CreateNew() }, "Terminals", new Dictionary<string, string>(), false);
            // The add event from this save is the signal the test waits for before it checks the
            // removal events.
            db.SaveNode(Record("Terminals", "T2"));
            Assert.True(added.WaitOne(10000));
            lock (events)
                Assert.Equal(new[] { removed.Id }, events.Where(e => e.eventId == DatabaseConnection.DatabaseConnectionEvents.RecordRemovedEx).Select(e => e.id));
        }

        [Fact]
        public void LongValueOfAColumnWithALongNameIsReadWholeAndLeavesNoTailToA2000CharacterOneSavedOverIt()
        {
            // The column name is 33 characters long.
            const string column = "SettingsParametersDescriptionText";
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            // Adds the column with int.MaxValue as its length, so a 3000-character value fits.
            db.UpdateDictionary("Terminals", null, new UniqueList<Tuple<string, int, string>> { Tuple.Create(column, int.MaxValue, "") }, null);
            // With IsStoreAsXml false, column values go into their own columns instead of only
            // into the xml.
            db.IsStoreAsXml = false;
            var rec = Record("Terminals", "T1");
            rec.columns = new Dictionary<string, string> { { column, new string('d', 3000) } };
            db.SaveNode(rec);

            // A separate wrapper reads the data back, so the value has to come from the database.
            var reader = Open("tester");
            reader.IsStoreAsXml = false;
            Assert.Equal(rec.columns[column], reader.LoadNode("Terminals", rec.Id, new List<string> { column }).columns[column]);

            // A 2000-character value overwrites the 3000-character one. Reading it back must give
            // exactly 2000 'e' with no leftover 'd' tail.
            rec.columns[column] = new string('e', 2000);
            db.SaveNode(rec);
            var records = reader.LoadDictionary("Terminals", null, null, null, 0, 0, DictionarySortType.SortByIdentityAsc, false, new List<string> { column });
            Assert.Equal(rec.columns[column], records.Single().columns[column]);
        }

        [Fact]
        public void UserBackupsAndChangeHandlerGivenBeforeOpenHoldAfterReopen()
        {
            var arrived = new ManualResetEvent(false);
            // User name, backups and the change handler are all given before Open and checked
            // after Reopen.
            var db = new DatabaseWrapper { UserName = "alice", IsBackupRecords = true };
            db.SubscribeToChangeEvents(args => arrived.Set(), null);
            db.Open(Dsn);
            opened.Add(db);
            db.Reopen();
            db.CreateDictionary("Terminals");
            var rec = Record("Terminals", "T1");
            db.SaveNode(rec);
            db.SaveNode(rec);

            Assert.Equal("alice", db.LoadNode("Terminals", rec.Id, null).userName);
            // The second save of the same record leaves one backup row.
            Assert.Equal(1, db.GetNumberOfRecords("B_Terminals"));
            Assert.True(arrived.WaitOne(10000));
        }

        [Fact]
        public void FileWithoutAStoredChecksumIsCachedUnderItsName()
        {
            var db = Open("tester");
            string name = "params_" + Guid.NewGuid().ToString("N") + ".bin";
            var data = Encoding.UTF8.GetBytes("terminal parameters");
            db.SaveFile(name, data, false);
            // Deletes the stored checksum directly over ODBC, using a positional ? parameter.
            using (var connection = new OdbcConnection(Dsn))
            using (var command = new OdbcCommand("DELETE FROM FileChecksumTable WHERE fileName = ?", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("fileName", name);
                command.ExecuteNonQuery();
            }

            Assert.Equal(data, db.LoadFile(name));
            // The cache path is the FilesCache temp folder, then the file name, a dot, and the
            // checksum. The Guid in the name keeps parallel runs apart in that shared folder.
            string cached = Util.GetTempFolder("FilesCache", false) + name + "." + db.LoadFileChecksum(name, Guid.Empty);
            Assert.True(File.Exists(cached));
            // The cached file lives outside the database, so Dispose would not remove it.
            File.Delete(cached);
        }

        [Fact]
        public void SeveralValuesOfAFilterColumnAreDeletedAndAnEmptyExclusionKeepsRecordsWithoutAUser()
        {
            var db = Open("");
            db.CreateDictionary("Terminals");
            db.SaveNode(Record("Terminals", "T1"));
            // T1 was saved with an empty user, while T2 and T3 are saved as "tester".
            db.UserName = "tester";
            db.SaveNode(Record("Terminals", "T2"));
            db.SaveNode(Record("Terminals", "T3"));

            // "T1;T2" names two identities. The exclusion on an empty userName spares T1, so only
            // T2 is deleted.
            Assert.Equal(1, db.DeleteNodes("Terminals", new Dictionary<string, string> { { "identityNode", "T1;T2" } },
                                           new Dictionary<string, string> { { "userName", "" } }));
            var records = db.LoadDictionary("Terminals", null, null, null, 0, 0, DictionarySortType.SortByIdentityAsc, false, null);
            Assert.Equal(new[] { "T1", "T3" }, records.Select(r => r.identity));
        }

        [Fact]
        public void ReferencesThatFormACycleAreLoadedIndirectlyFromBothEnds()
        {
            var db = Open("tester");
            var shop = Record("Shops", "S1");
            var terminal = Record("Terminals", "T1");
            SaveTerminalReferringToShop(db, terminal, shop);
            var back = new ReferencesInfo(shop.Id, "Shops");
            back.References.Add(new ReferenceInfo(terminal.Id, "Terminals"));
            db.SaveNode(shop, back);

            var from = new ReferencesInfo(terminal.Id, "Terminals");
            db.LoadReferencesFrom(from, true);
            Assert.Contains(shop.Id, from.References.Select(r => r.Id));
            Assert.Contains(shop.Id, db.LoadReferencesTo(new ReferenceInfo(terminal.Id, "Terminals"), true).Select(r => r.Id));
        }

        [Fact]
        public void FileWithABackslashInItsNameIsFoundByItsStartAndEnd()
        {
            var db = Open("tester");
            db.SaveFile(@"InstantScanService\a.jpg", new byte[] { 1, 2, 3 }, false);

            Assert.Equal(new[] { @"InstantScanService\a.jpg" }, db.GetFilesStartedEndedWith(@"InstantScanService\", ".jpg").Select(f => f.fileName));
            Assert.Equal(new[] { @"InstantScanService\a.jpg" }, db.GetFilesNamesStartedEndedWith(@"InstantScanService\", ".jpg").Select(f => f.fileName));
        }

        [Fact]
        public void CustomSelectReturnsACountAsText()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            db.SaveNode(Record("Terminals", "T1"));
            db.SaveNode(Record("Terminals", "T2"));

            // The custom select returns rows of text values, so COUNT(*) comes back as the string
            // "2".
            Assert.Equal("2", db.GetCustomSelect(new List<string> { "COUNT(*)" }, "Terminals", null).Single().Single());
        }

        [Fact]
        public void DisposedReaderOfTheConnectionIsClosed()
        {
            var db = Open("tester");
            db.CreateDictionary("Terminals");
            db.SaveNode(Record("Terminals", "T1"));
            db.SaveNode(Record("Terminals", "T2"));

            DatabaseReader reader;
            using (reader = db.GetData("SELECT identityNode FROM Terminals"))
                Assert.True(reader.Read());
            // After the using block has disposed the reader, Read returns false instead of
            // throwing.
            Assert.False(reader.Read());
        }
    }
}
