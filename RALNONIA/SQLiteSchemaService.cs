using System.Data.Entity;
using System;
using System.Diagnostics;
using System.Data.Common;
using System.Data.SQLite;

namespace RALNONIA
{
    /// <summary>
    /// service helper class to initially create and later migrate database schema
    /// </summary>
    /// <remarks>
    /// - how to alter the database schema: https://www.sqlite.org/lang_altertable.html (Full Schema: https://www.sqlite.org/schematab.html)
    /// - consider to use view for schema version see "Making Other Kinds Of Table Schema Changes" at the bottom of: https://sqlite.org/lang_altertable.html
    ///   For earlier SQL version, referenced some old remarks, e.g.:
    ///   a) https://blog.sqlite.org/pragma.html#toc-pragma-schema_version-schema_version-aka-schema-cookie-
    ///   b) https://www.sqlite.org/fileformat.html#schema_layer
    ///   c) https://www.sqlite.org/draft/fileformat.html#footer
    ///   d) https://www.sqlite.org/draft/fileformat2.html#footer_in_sqlite_version_3_7_0
    ///   e) https://docs.microsoft.com/en-us/dotnet/api/system.data.sqlite.sqliteconnection.stateful
    ///   f) http://techblog.newsweaver.com/2011/09/23/sqlite-feature-database-header-version-numbers/
    ///   g) https://www.sqlite.org/draft/fileformat.html
    /// </remarks>
    internal class SQLiteSchemaService
    {
        #region module level enumerations
        #endregion module level enumerations


        #region module level constants
        /// <summary>
        /// table creation string of DB_Schema version
        /// </summary>
        /// <remarks>
        /// INTEGER
        ///          The value is a signed integer, stored in 1, 2, 3, 4, 6, or 8 bytes depending on the magnitude of the value.
        /// TEXT
        ///          The value is a text string, stored using the database encoding (UTF-8, UTF-16BE or UTF-16LE).
        /// </remarks>
        internal const string createTab_DB_Schema_v1 = @"
            CREATE TABLE IF NOT EXISTS 'DB_Schema' (
                'ID'       INTEGER   NOT NULL   DEFAULT 1,
                'Mode'     TEXT      NOT NULL   DEFAULT 'Update',
                'Schema'   INTEGER   NOT NULL,
                'UTC'      TEXT      NOT NULL   DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now')),
                'LOCAL'    TEXT      NOT NULL   DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')),
            PRIMARY KEY('ID')
            )
        ;";
        #endregion module level constants


        #region private enumerations

        #endregion private enumerations


        #region constants
        /// <summary>
        /// name of our database table we store the schema version in
        /// </summary>
        private const string _tabName  = @"DB_Schema";
        #endregion constants


        #region inner classes & structs

        #endregion inner classes & structs


        #region delegate member vars

        #endregion delegate member vars


        #region args classes

        #endregion args classes


        #region service helper methods

        /// <summary>
        /// Create initial database schema table DB_Schema; must be executed first; all other create operations come afterwards!
        /// </summary>
        /// <param name="sqliteDatabase">database on initial creation (e.g. by using 'new sqlite_DatabaseContext().Database')</param>
        public void CreateTable(Database sqliteDatabase)
        {
            // Failures are not rethrown; the debugger is broken into and the caller carries on.
            try
            {
                sqliteDatabase.ExecuteSqlCommand(createTab_DB_Schema_v1);
            }
            catch
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
        }

        /// <summary>
        /// Inserts generic version row witin database DB_Schema table - NEVER CALL this yourself but use either SetCreateVersion() or SetMigrateVersion()!!!
        /// </summary>
        /// <param name="sqliteDatabase">LATEST version of database</param>
        /// <param name="mode">'Create' or 'Migrate' (case sensitive)</param>
        /// <param name="version">upon creation inital version, upon migration latest version</param>
        private void InsertGenericVersion(Database sqliteDatabase, string mode, long version)
        {
            try
            {
                // The table name is a fixed constant; mode and version go in as parameters.
                sqliteDatabase.ExecuteSqlCommand(
                        $@"
                    INSERT INTO '{_tabName}' ('Mode', 'Schema') VALUES (@mode, @version)
                ;",
                        new SQLiteParameter("@mode", mode),
                        new SQLiteParameter("@version", version));
            }
            catch (Exception)
            {
                // A failed insert is passed on, so the caller does not take the version as recorded.
                if (Debugger.IsAttached)
                    Debugger.Break();
                throw;
            }
        }

        /// <summary>
        /// Inserts version row with Create mode within database DB_Schema table - should only be called once (unless we drop table...)
        /// </summary>
        /// <param name="sqliteDatabase">LATEST version of database</param>
        /// <param name="version">inital (latest) version we just created</param>
        public void InsertCreateVersion(Database sqliteDatabase, long version)  
        {
            // Writes "Create", although the column default and DatabaseMode use "Update" and
            // "Create".
            InsertGenericVersion(sqliteDatabase, @"Create", version);
        }

        /// <summary>
        /// Inserts version row with Migrate mode within database DB_Schema table - write it each time appropriate!!!
        /// </summary>
        /// <param name="sqliteDatabase">LATEST version of database</param>
        /// <param name="version">latest (upgraded) version we just exectued</param>
        public void InsertMigrateVersion(Database sqliteDatabase, long version)
        {
            InsertGenericVersion(sqliteDatabase, @"Migrate", version);
        }

        /// <summary>
        /// gets the current (saved) schema version from the database
        /// </summary>
        /// <param name="sqliteDatabase">LATEST version of database</param>
        /// <returns>database schema version, or -1 on error</returns>
        public long GetSchemaVersion(Database sqliteDatabase)
        {
            var wasOpen = sqliteDatabase.Connection.State == System.Data.ConnectionState.Open;
            try
            {
                if (!wasOpen)
                {
                    sqliteDatabase.Connection.Open();
                }

                using DbCommand sqliteCommand = sqliteDatabase.Connection.CreateCommand();
                // Takes the highest recorded version, so insertion order does not matter.
                sqliteCommand.CommandText = @"SELECT Max(Schema) FROM DB_Schema";

                // On an empty table MAX returns NULL, the cast throws, and -1 is returned.
                return (long) sqliteCommand.ExecuteScalar();
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                return -1;
            }
            finally
            {
                // A connection that was open before the call stays open for the caller.
                if (!wasOpen)
                    sqliteDatabase.Connection.Close();
            }
        }
        #endregion service helper methods
    }
}
