/*
 * Tests for the SQLite layer: schema creation and step-by-step migration, settings rows, UI
 * settings storage, path-based row updates, the state lookups and the date converter. Each test
 * starts on the empty database file that TestEnvironment places in a fresh scratch folder. Older
 * layouts are built with raw SQL through MakeDatabase before the first context is opened, so
 * opening the context is what runs the migration. Results are read back with plain SQL through
 * Query, or through the same static SqliteConnection members the product uses.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using RALNONIA;
using Xunit;

namespace PT.Tests
{
    public class DatabaseTests : TestEnvironment
    {
        /// <summary>
        /// Path of the scratch database for this test, captured once so every helper and assertion
        /// reads the same file.
        /// </summary>
        readonly string database;

        public DatabaseTests()
        {
            // The base constructor runs first and has already pointed the enforced path into this
            // test's scratch folder.
            database = SqliteConnection.CurrentFullpathDatabaseEnforced;
        }

        /// <summary>A database as an older release left it: the create statements of that entry and, for a numbered one, its DB_Schema row.</summary>
        void MakeDatabaseOf(DatabaseMigratorData version)
        {
            // A numbered entry gets its InitializeSqlCommands joined by ";" and then a DB_Schema
            // row with Mode 'Create'; for example Get_1001 yields its create statements followed
            // by ";INSERT ... VALUES ('Create', 1001)". An entry with detection text gets only the
            // tables LayoutOf builds and no DB_Schema row. The version is pasted into the SQL
            // without quotes, so it has to read as a number.
            MakeDatabase(database, (version.DetectionString == null ? string.Join(";", version.InitializeSqlCommands) : LayoutOf(version.DetectionString)) +
                (version.DetectionString == null ? ";INSERT INTO DB_Schema (Mode, Schema) VALUES ('Create', " + version.Version + ")" : ""));
        }

        /// <summary>
        /// The create statements of a layout given as detection text: one line per column with
        /// table, column, type, not-null flag, default and primary-key position. A default of one
        /// double quote is the empty text "", whose quotes the detection leaves out.
        /// </summary>
        static string LayoutOf(string detection)
        {
            // Lines are split on tabs and grouped by the first field, giving one CREATE TABLE per
            // table with its columns in detection order. For example, the line
            // "T\tid\tINTEGER\t1\t\t1" gives "CREATE TABLE 'T' ('id' INTEGER NOT NULL, PRIMARY
            // KEY('id'))". Primary-key columns are the ones whose sixth field is not "0", ordered
            // by that field as text.
            return string.Join(";", detection.Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).GroupBy(c => c[0]).Select(table =>
                "CREATE TABLE '" + table.Key + "' (" +
                string.Join(", ", table.Select(c => "'" + c[1] + "' " + c[2] + (c[3] == "1" ? " NOT NULL" : "") + (c[4] == "" ? "" : " DEFAULT " + (c[4] == "\"" ? "\"\"" : c[4])))) +
                ", PRIMARY KEY(" + string.Join(", ", table.Where(c => c[5] != "0").OrderBy(c => c[5]).Select(c => "'" + c[1] + "'")) + "))"));
        }

        /// <summary>
        /// Joins the DB_Schema versions in ascending order into one text value. A fresh database
        /// gives "1003"; a database that went through every step gives "1001,1002,1003".
        /// </summary>
        object Schema() => Query(database, "SELECT group_concat(Schema) FROM (SELECT Schema FROM DB_Schema ORDER BY Schema)");

        [Fact]
        public void ANewDatabaseGetsTheLatestSchemaAndItsCreateRow()
        {
            // Opening and disposing a context is all it takes to create the missing database and
            // record its schema.
            using (SqliteConnection.DbContextFactory()) { }

            Assert.Equal("1003", Schema());
            Assert.Equal("Create", Query(database, "SELECT Mode FROM DB_Schema"));
            Assert.Equal(1L, Query(database, "SELECT count(*) FROM pragma_table_info('UnSynced_Object') WHERE name = 'id'"));
        }

        [Fact]
        public void ADatabaseAt1001MigratesStepByStepTo1003()
        {
            MakeDatabaseOf(DatabaseMigratorDataFactory.Get_1001());
            // A row is put into the old table before migration, so the count at 64 shows that the
            // migration emptied it.
            MakeDatabase(database, "INSERT INTO UnSynced_Object (dirpath) VALUES ('/a')");

            using (SqliteConnection.DbContextFactory()) { }
            // A second open must leave DB_Schema unchanged; running the migration again would add
            // another 1003 row and break the assertion at 61.
            using (SqliteConnection.DbContextFactory()) { }

            Assert.Equal("1001,1002,1003", Schema());
            // 'Migrate' marks a row written by a migration step, unlike the 'Create' row of a
            // newly built database.
            Assert.Equal("Migrate", Query(database, "SELECT Mode FROM DB_Schema WHERE Schema = 1003"));
            Assert.Equal(1L, Query(database, "SELECT count(*) FROM pragma_table_info('Syncing_Info') WHERE name = 'id'"));
            Assert.Equal(0L, Query(database, "SELECT count(*) FROM UnSynced_Object"));
            // The migrator writes one log line for each step it runs.
            var log = ReadSetupLog();
            Assert.Contains("DatabaseMigrator execute migration to: 1002", log);
            Assert.Contains("DatabaseMigrator execute migration to: 1003", log);
        }

        [Theory]
        [InlineData("v5_5_9")]
        [InlineData("1000")]
        public void AnOlderDatabaseMigratesStepByStepTo1003AndItsTextFlagsBecomeBool(string version)
        {
            // The oldest layout has no DB_Schema and is found by its detection text.
            MakeDatabaseOf(DatabaseMigratorDataFactory.Data.Single(d => d.Version == version));
            // Row 1 holds textual flags and a number; row 2 holds a NULL recovery_days, which the
            // migration must replace with the default.
            MakeDatabase(database, "INSERT INTO App_Settings (id, caching, overlay_enabled, recovery_days) VALUES (1, 'False', 'True', '14'), (2, 'True', 'True', NULL)");

            // Reading the settings is the first access to the database, so this read also runs the
            // migration.
            var settings = SqliteConnection.AppSetting;

            // For the detection-text layout, DB_Schema did not exist before the migration, so the
            // 1000 row is written by the migration itself.
            Assert.Equal("1000,1001,1002,1003", Schema());
            Assert.Equal("BOOL,BOOL", Query(database, "SELECT group_concat(type) FROM pragma_table_info('App_Settings') WHERE name IN ('caching', 'overlay_enabled')"));
            // The text 'False' becomes 0 and 'True' becomes 1.
            Assert.Equal("0,1", Query(database, "SELECT caching || ',' || overlay_enabled FROM App_Settings WHERE id = 1"));
            // Each row keeps its own number, and a row without one gets the default.
            Assert.Equal("14,7", Query(database, "SELECT group_concat(recovery_days) FROM (SELECT recovery_days FROM App_Settings ORDER BY id)"));
            // Rows 1 and 2 differ in caching, so a false value shows that the settings object was
            // read from row 1.
            Assert.False(settings.caching);
            Assert.True(settings.overlay_enabled);
        }

        [Fact]
        public void AFailedMigrationLandsInErrorsAndTheDatabaseKeepsItsVersion()
        {
            MakeDatabaseOf(DatabaseMigratorDataFactory.Get_1002());
            // Without this table, the 1002 to 1003 step fails with the message checked at 102.
            MakeDatabase(database, "DROP TABLE UnSynced_Object");

            using (var context = SqliteConnection.DbContextFactory())
            {
                // A separate migrator over the same file, built with a no-op callback and the full
                // list of steps, so the test can read its state and errors directly.
                var migrator = new DatabaseMigrator(_ => { }, database, new SQLiteSchemaService(), DatabaseMigratorDataFactory.Data);
                migrator.Migrate(context);

                Assert.Equal(DatabaseMigrator.DatabaseMigratorState.Failed, migrator.Migrated);
                // Item3 of the single error entry holds the SQLite message.
                Assert.Contains("no such table: UnSynced_Object", migrator.Errors.Single().Item3);
            }
            // The failed step writes no DB_Schema row, so the database still reports 1002.
            Assert.Equal("1002", Schema());
            Assert.Contains("Error in DatabaseMigrator", ReadSetupLog());
        }

        [Fact]
        public void SettingsAreCreatedWithTheirDefaultsOnFirstReadAndWrittenBack()
        {
            // The database is empty here, so this first read creates the row with its default
            // values.
            var settings = SqliteConnection.AppSetting;
            Assert.Equal("Items", settings.default_view);
            Assert.Equal(7, settings.recovery_days);
            Assert.True(settings.overlay_enabled);
            settings.recovery_days = 30;
            // Assigning the property writes the object back; the count at 118 shows the existing
            // row was updated rather than a second one inserted.
            SqliteConnection.AppSetting = settings;
            Assert.Equal(30, SqliteConnection.AppSetting.recovery_days);
            Assert.Equal(1L, Query(database, "SELECT count(*) FROM App_Settings"));

            var proxy = SqliteConnection.ProxySettings;
            Assert.True(proxy.no_proxy);
            // On first creation both timestamps are equal; saving at 124 moves only updated
            // forward.
            Assert.Equal(proxy.created, proxy.updated);
            proxy.proxy_address = "proxy.local";
            SqliteConnection.ProxySettings = proxy;
            var stored = SqliteConnection.ProxySettings;
            Assert.Equal("proxy.local", stored.proxy_address);
            Assert.True(stored.updated > stored.created);
        }

        [Fact]
        public void UISettingsRoundTripTypedValuesAndClearOnNull()
        {
            // The factory is used through the contract interface, exactly as its callers see it.
            DRABEVEX.Services.Contracts.IUI_SettingsPersistenceService settings = new RALNONIA.Factories.SettingsPersistenceServiceFactory();

            settings.Set_UI_Settings("MultiUser", true);
            settings.Set_UI_Settings("Width", 12.5);
            settings.Set_UI_Settings("Name", "Ann");

            Assert.True(settings.Get_UI_Settings<bool>("MultiUser"));
            Assert.Equal(12.5, settings.Get_UI_Settings<double>("Width"));
            Assert.Equal("Ann", settings.Get_UI_Settings<string>("Name"));
            // The stored type is the assembly-qualified name, which is what lets 151 resolve a
            // type from another assembly.
            Assert.Equal(typeof(double).AssemblyQualifiedName, settings.Get_UI_SettingsType("Width"));
            // Values are stored as serialized text, so a string keeps its surrounding double
            // quotes in the Value column.
            Assert.Equal("\"Ann\"", Query(database, "SELECT Value FROM UI_Settings WHERE Key = 'Name'"));

            // Setting null clears the key: afterwards a read returns the type's default and the
            // type lookup returns null.
            settings.Set_UI_Settings<string>("Width", null);
            Assert.Equal(0.0, settings.Get_UI_Settings<double>("Width"));
            Assert.Null(settings.Get_UI_SettingsType("Width"));
            // A key that was never stored also reads as default(T).
            Assert.Equal(0, settings.Get_UI_Settings<int>("Missing"));
            // A value whose type lives in another assembly reads back as that type.
            settings.Set_UI_Settings("Server", new Uri("https://box.local/"));
            Assert.Equal(new Uri("https://box.local/"), settings.Get_UI_Settings<Uri>("Server"));
            // The static setter rejects a null key instead of storing it.
            Assert.Throws<ArgumentNullException>(() => SqliteConnection.Set_UI_Settings(null, 1));
        }

        /// <summary>
        /// Reads every Box_Info row through the generic repository and sorts the paths, so
        /// assertions can compare whole arrays whatever the insertion order.
        /// </summary>
        static string[] BoxPaths() => new RALNONIA.DAL.GenericDataRepository<SqliteConnection.Box_Info>().GetAll().Select(b => b.dirpath).OrderBy(p => p).ToArray();

        [Fact]
        public void DeleteByPathRemovesThePathAndWhatLiesBelowIt()
        {
            // The rows are the path itself, a file below it, a sibling whose name merely starts
            // with the same text, and two paths that differ only where one has '_'.
            AddBox("1", @"C:\Rooms\O'Brien");
            AddBox("2", @"C:\Rooms\O'Brien\plan.txt");
            AddBox("3", @"C:\Rooms\O'BrienX");
            AddBox("4", @"C:\Rooms\A_B\x");
            AddBox("5", @"C:\Rooms\AxB\y");

            // The apostrophe in the path must not break the SQL, and the sibling ending in X
            // survives because it does not lie below the deleted path.
            SqliteConnection.Delete_BoxInfoByDirPath(@"C:\Rooms\O'Brien");
            Assert.Equal(new[] { @"C:\Rooms\A_B\x", @"C:\Rooms\AxB\y", @"C:\Rooms\O'BrienX" }, BoxPaths());

            // '_' in the path matches only itself, so AxB stays.
            SqliteConnection.Delete_BoxInfoByDirPath(@"C:\Rooms\A_B");
            Assert.Equal(new[] { @"C:\Rooms\AxB\y", @"C:\Rooms\O'BrienX" }, BoxPaths());
        }

        [Fact]
        public void RenameByPathMovesOnlyWhatLiesBelowThePath()
        {
            AddBox("1", @"C:\Rooms\O'Brien");
            AddBox("2", @"C:\Rooms\O'Brien\plan.txt");

            // The row for the path itself keeps its old value; only the row below it is renamed.
            SqliteConnection.Rename_BoxInfoByDirPath(@"C:\Rooms\O'Brien", @"C:\Rooms\New");

            Assert.Equal(new[] { @"C:\Rooms\New\plan.txt", @"C:\Rooms\O'Brien" }, BoxPaths());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateBoxNameRenamesTheRoomAndMovesItsRows(bool parent)
        {
            // A parent mapping keeps the room as a folder of its own, so its files move with it. (The
            // files of a non-parent mapping move to C:\Rooms\ only where Path.Combine joins with '\'.)
            var file = (parent ? Path.Combine(@"C:\Rooms", "Team2") : Path.Combine(@"C:\Rooms", "Team")) + @"\plan.txt";
            AddMapping("box-1", "Team", parent);
            AddBox("1", Path.Combine(@"C:\Rooms", "Team"));
            AddBox("2", Path.Combine(@"C:\Rooms", "Team") + @"\plan.txt");

            // Returns the updated mapping. 203 and 204 show it returns null when the name is
            // already current and when the box has no mapping.
            var mapping = SqliteConnection.Update_BoxNameInfo("box-1", "Team2", "ann");

            Assert.Equal("Team2", mapping.box_name);
            Assert.Equal("Team2", SqliteConnection.Get_BoxMapping("ann", "box-1").box_name);
            Assert.Contains(file, BoxPaths());
            // The folder row moves to the new name in both cases.
            Assert.Contains(Path.Combine(@"C:\Rooms", "Team2"), BoxPaths());
            Assert.Null(SqliteConnection.Update_BoxNameInfo("box-1", "Team2", "ann"));
            Assert.Null(SqliteConnection.Update_BoxNameInfo("box-2", "Other", "ann"));
        }

        [Fact]
        public void MappedFolderOfABoxIsNullWithoutAMapping()
        {
            AddMapping("box-1", "Team", true);

            // Returns the mapped_directory of the box's mapping, and null at 213 for a box with
            // none.
            Assert.Equal(@"C:\Rooms", new RALNONIA.DAL.BoxMappingRepository().GetMappedFolderForBox("box-1"));
            Assert.Null(new RALNONIA.DAL.BoxMappingRepository().GetMappedFolderForBox("box-2"));
        }

        [Fact]
        public void StateQueriesAnswerFromTheirTables()
        {
            // A real folder and file are created, since the synced check compares the stored local
            // time with the file's last write time on disk.
            var folder = Path.Combine(Scratch, "Room");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "plan.txt");
            File.WriteAllText(file, "x");
            AddBox("1", folder, isfolder: true);
            // A locked value of "1" counts as a lock by the owner and "2" as a lock by a member,
            // as 231 to 233 show.
            AddBox("2", file, locked: "1");
            AddBox("3", file + ".member", locked: "2");
            // A blocked-list row with ID "4" for a separate path, used by the blocked checks and
            // by the ID list at 240.
            SqliteConnection.Add_BlockedList("4", "1", "box-1", "blocked.txt", file + ".blocked", false);

            Assert.True(SqliteConnection.IsDirectorySynced(folder));
            // A file counts as synced only while its local time is the file's last write time.
            Assert.False(SqliteConnection.IsDirectorySynced(file));
            Assert.True(SqliteConnection.IsFileLockedByOwner(file));
            Assert.False(SqliteConnection.IsFileLockedByMember(file));
            Assert.True(SqliteConnection.IsFileLockedByMember(file + ".member"));
            // The folder row has no locked value, so it is not owner-locked.
            Assert.False(SqliteConnection.IsFileLockedByOwner(folder));
            Assert.True(SqliteConnection.IsFileBlocked(file + ".blocked"));
            Assert.False(SqliteConnection.IsFileBlocked(file));
            // Paths are compared without regard to case, as Windows does.
            Assert.True(SqliteConnection.IsFileLockedByOwner(file.ToUpper()));
            Assert.True(SqliteConnection.IsFileBlocked(file.ToUpper() + ".BLOCKED"));
            Assert.Equal(new[] { "4" }, SqliteConnection.Get_BlockedList_IDs());
        }

        [Fact]
        public void SyncingPathsAreStoredAsGiven()
        {
            // A path containing an apostrophe is stored next to a plain one to show the quote is
            // written unchanged.
            SqliteConnection.Insert_Syncing_InfoByDirPath(new[] { @"C:\Rooms\O'Brien.txt", @"C:\Rooms\plain.txt" });

            Assert.Equal(@"C:\Rooms\O'Brien.txt", Query(database, "SELECT dirpath FROM Syncing_Info WHERE dirpath LIKE '%Brien%'"));
            Assert.True(SqliteConnection.IsFileSyncing(@"C:\Rooms\O'Brien.txt"));
            // The lookup ignores case: the upper-case path still finds the stored row.
            Assert.True(SqliteConnection.IsFileSyncing(@"C:\ROOMS\PLAIN.TXT"));

            // The list overload removes exactly the given paths; the string overload at 254
            // removes everything under the folder.
            SqliteConnection.Delete_Syncing_InfoByDirPath(new[] { @"C:\Rooms\O'Brien.txt" });
            Assert.Equal(1L, Query(database, "SELECT count(*) FROM Syncing_Info"));
            SqliteConnection.Delete_Syncing_InfoByDirPath(@"C:\Rooms");
            Assert.Equal(0L, Query(database, "SELECT count(*) FROM Syncing_Info"));
        }

        [Fact]
        public void UsersAreWrittenAsOneRowAndDeletedByName()
        {
            SqliteConnection.Insert_UserInfo("bob", "Bob", "u-2", "js", "token", "desktop", "user");
            // Saving the same user again with a new token still leaves a single row.
            SqliteConnection.Insert_UserInfo("bob", "Bob", "u-2", "js", "token2", "desktop", "user");

            Assert.Equal("Bob", SqliteConnection.Get_UserInfo_NickName());
            Assert.Equal("u-2", Query(database, "SELECT drabevex_id FROM User_Info"));
            Assert.Equal(1L, Query(database, "SELECT count(*) FROM User_Info"));
            // Another user takes the place of the stored one.
            SqliteConnection.Insert_UserInfo("carol", "Carol", "user");
            Assert.Equal("carol", Query(database, "SELECT group_concat(rid) FROM User_Info"));
            SqliteConnection.Insert_UserInfo("bob", "Bob", "u-2", "js", "token", "desktop", "user");
            Assert.Equal("bob", Query(database, "SELECT group_concat(rid) FROM User_Info"));

            // Matching ignores case, and with keepUsername a row remains that carries the name as
            // passed and a null id.
            SqliteConnection.Delete_Users_ByName("BOB", keepUsername: true);
            Assert.Equal("BOB", Query(database, "SELECT rid FROM User_Info WHERE drabevex_id IS NULL"));
            SqliteConnection.Delete_Users_ByName("bob", keepUsername: false);
            // With no user row left, the nickname reads as an empty string.
            Assert.Equal(string.Empty, SqliteConnection.Get_UserInfo_NickName());
        }

        [Fact]
        public void InsertRecordKeepsCreatedAndMovesUpdatedOn()
        {
            using (var context = SqliteConnection.DbContextFactory())
            {
                var box = context.Boxes.Create();
                box.ID = "1";
                box.bid = "box-1";
                box.rid = "ann";
                box.name = "first";
                box.dirpath = @"C:\Rooms\a";
                // InsertRecord looks up a row with the predicate: if none is found it inserts and
                // fills in created on the object, and if one is found it updates that row.
                context.Boxes.InsertRecord(box, b => b.ID == "1");
                var created = box.created;

                // A deep copy, so renaming the copy leaves box untouched, as 302 checks.
                var copy = SqliteOperations.DeepCopy(box);
                copy.name = "second";
                // The pause makes the second write's updated timestamp measurably later than
                // created.
                System.Threading.Thread.Sleep(20);
                context.Boxes.InsertRecord(copy, b => b.ID == "1");

                var stored = new RALNONIA.DAL.GenericDataRepository<SqliteConnection.Box_Info>().GetAll().Single();
                Assert.Equal("second", stored.name);
                // The update keeps the original created value and moves only updated.
                Assert.Equal(created, stored.created);
                Assert.True(stored.updated > created);
                Assert.Equal("first", box.name);

                // An update whose new row cannot be stored keeps the old row.
                var invalid = SqliteOperations.DeepCopy(box);
                // A null name makes the store reject the row, and 308 shows the stored row is
                // unchanged.
                invalid.name = null;
                Assert.ThrowsAny<Exception>(() => context.Boxes.InsertRecord(invalid, b => b.ID == "1"));
                Assert.Equal("second", new RALNONIA.DAL.GenericDataRepository<SqliteConnection.Box_Info>().GetAll().Single().name);

                // A lookup that fails is not taken for a new record.
                var other = SqliteOperations.DeepCopy(box);
                other.ID = "2";
                // Path.GetFileName inside the predicate cannot be translated into SQL, so the
                // lookup throws NotSupportedException instead of falling through to an insert, and
                // 314 shows no row was added.
                Assert.Throws<NotSupportedException>(() => context.Boxes.InsertRecord(other, b => b.name == Path.GetFileName("second")));
                Assert.Single(new RALNONIA.DAL.GenericDataRepository<SqliteConnection.Box_Info>().GetAll());
            }
        }

        [Fact]
        public void DatesAreWrittenInTheDatabaseFormatWhateverTheCulture()
        {
            // InvariantCulture is read-only, so it is cloned before its time separator is changed.
            var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
            // With "." as the time separator, any culture-dependent formatting would produce dots
            // where the expected text has colons.
            culture.DateTimeFormat.TimeSeparator = ".";
            var before = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            try
            {
                var converter = new RALNONIA.Converter.DatabaseDateTimeUTCConverter();
                var time = new DateTime(2020, 1, 1, 12, 30, 15, DateTimeKind.Utc);
                // The text carries a fixed date and time pattern with milliseconds, independent of
                // the thread's culture.
                Assert.Equal("2020-01-01 12:30:15.000", converter.ConvertTo(time, typeof(string)));
                // The stored text is read as UTC and returned converted to local time.
                Assert.Equal(time.ToLocalTime(), converter.ConvertFrom("2020-01-01 12:30:15.000"));
            }
            finally
            {
                // Restores the thread's culture so later tests on this thread format dates
                // normally.
                System.Threading.Thread.CurrentThread.CurrentCulture = before;
            }
        }
    }
}
