/*
 * Creates or upgrades a SQLite database through an Entity Framework DbContext, using an ordered
 * sequence of version entries. Initialize builds a fresh schema from one entry's initialization
 * SQL, but only when the database file is missing or empty. Migrate works out the current version,
 * either from a stored schema version or by matching the normalized schema text against each
 * entry's detection string. It then runs the migration SQL of every later entry up to the target.
 * Both methods catch exceptions into Errors, set their own state property and close the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;

namespace RALNONIA;

internal class DatabaseMigrator
{
    /// <summary>
    /// Sentinel target that selects the last entry in Initialize; in Migrate it matches no entry
    /// unless a version is literally named this, so migration runs to the end.
    /// </summary>
    public const string latest_version_tag = "latest";

    internal enum DatabaseMigratorState
    {
        Failed = -1,
        NotExecuted = 0,
        Succeeded = 1,
        NotNeeded = 2
    }

    internal readonly Action<string> _log;
    private readonly string _fullFilePathDatabase;
    private readonly SQLiteSchemaService _sqliteSchemaService;
    /// <summary>
    /// The order of this sequence is the migration path, and Last() is treated as the newest entry.
    /// When it is null, both methods skip all SQL work.
    /// </summary>
    private readonly IEnumerable<DatabaseMigratorData> _migratorData;

    public DatabaseMigrator(Action<string> log, string fullFilePathDatabase, SQLiteSchemaService sqliteSchemaService, IEnumerable<DatabaseMigratorData> migratorData)
    {
        Errors = [];

        Initialized = DatabaseMigratorState.NotExecuted;
        Migrated = DatabaseMigratorState.NotExecuted;
        _log = log;
        _fullFilePathDatabase = fullFilePathDatabase;
        _sqliteSchemaService = sqliteSchemaService;
        _migratorData = migratorData;
    }

    /// <summary>
    /// Each failure appends the stage name, the exception and its message; nothing clears the list,
    /// so entries accumulate across calls.
    /// </summary>
    public IList<Tuple<string, Exception, string>> Errors { get; set; }

    public DatabaseMigratorState Initialized { get; set; }

    public DatabaseMigratorState Migrated { get; set; }

    public void Initialize(DbContext context, string databaseTargetVersion = latest_version_tag)
    {
        try
        {
            var fileExists = File.Exists(_fullFilePathDatabase);
            // A zero-length file is treated like a missing one, so an empty placeholder file still
            // gets a full schema.
            var fileIsEmpty = fileExists
                && new FileInfo(_fullFilePathDatabase).Length <= 0;

            if (!fileExists || fileIsEmpty)
            {
                _ = context.Database.CreateIfNotExists();

                context.Database.Connection.Open();

                if (_migratorData != null)
                {
                    // Last() throws on an empty sequence and SingleOrDefault throws on duplicate
                    // versions; either lands in the catch as Failed. An unknown version yields
                    // null, so no SQL runs, yet the state still becomes Succeeded.
                    var migratorData = databaseTargetVersion == latest_version_tag
                        ? _migratorData.Last()
                        : _migratorData.SingleOrDefault(i => i.Version == databaseTargetVersion);
                    if (migratorData != null)
                    {
                        foreach (var sqlCommand in migratorData.InitializeSqlCommands)
                        {
                            _ = context.Database.ExecuteSqlCommand(sqlCommand);
                        }

                        // Entries without a detection string record their version in the schema
                        // table; long.Parse requires Version to be numeric here.
                        if (migratorData.DetectionString == null)
                        {
                            _sqliteSchemaService.InsertCreateVersion(context.Database, long.Parse(migratorData.Version));
                        }
                    }
                }

                _ = context.SaveChanges();

                Initialized = DatabaseMigratorState.Succeeded;
            }
            else
            {
                Initialized = DatabaseMigratorState.NotNeeded;
            }
        }
        catch (Exception e)
        {
            Errors.Add(new Tuple<string, Exception, string>("Initialize", e, e.Message));

            Initialized = DatabaseMigratorState.Failed;
        }
        finally
        {
            context.Database.Connection.Close();
        }
    }

    public void Migrate(DbContext context, string databaseTargetVersion = latest_version_tag)
    {
        try
        {
            var dbSchemaExtended = string.Empty;

            context.Database.Connection.Open();

            if (_migratorData != null)
            {
                var version = _sqliteSchemaService.GetSchemaVersion(context.Database);

                var resolvedDatabaseCurrentVersion = string.Empty;
                // -1 means no stored version, so the version is inferred by comparing the live
                // schema text with each entry's detection string.
                if (version == -1L)
                {
                    // The dump is normalized for plain text comparison: one leading and one
                    // trailing newline are trimmed, and null markers, carriage returns and quotes
                    // are removed. It is then lowercased, and tab-adjacent boolean words become
                    // digits, e.g. "\tFALSE" becomes "\t0".
                    var newLine = Environment.NewLine;
                    var newLineLength = newLine.Length;

                    dbSchemaExtended = SQLiteInfoService.GetDBSchemaExtended(context.Database.Connection, "\t");
                    if (dbSchemaExtended.StartsWith(newLine))
                    {
                        dbSchemaExtended = dbSchemaExtended.Remove(0, newLineLength);
                    }
                    if (dbSchemaExtended.EndsWith(newLine))
                    {
                        dbSchemaExtended = dbSchemaExtended.Remove(dbSchemaExtended.Length - newLineLength, newLineLength);
                    }
                    dbSchemaExtended = dbSchemaExtended.Replace(SQLiteInfoService.str_DB_Null, "");
                    dbSchemaExtended = dbSchemaExtended.Replace("\r", "");
                    dbSchemaExtended = dbSchemaExtended.ToLowerInvariant();
                    dbSchemaExtended = dbSchemaExtended.Replace("false\t", "0\t");
                    dbSchemaExtended = dbSchemaExtended.Replace("\tfalse", "\t0");
                    dbSchemaExtended = dbSchemaExtended.Replace("true\t", "1\t");
                    dbSchemaExtended = dbSchemaExtended.Replace("\ttrue", "\t1");
                    dbSchemaExtended = dbSchemaExtended.Replace("\"", "");

                    foreach (var databaseMigratorData in _migratorData)
                    {
                        // Detection strings get the same case, boolean and quote normalization but
                        // no newline trimming; the first equal entry wins.
                        var databaseEquals = string.Equals(
                            (databaseMigratorData.DetectionString
                                .ToLowerInvariant()
                                .Replace("false\t", "0\t")
                                .Replace("\tfalse", "\t0")
                                .Replace("true\t", "1\t")
                                .Replace("\ttrue", "\t1")
                                .Replace("\"", "")),
                (dbSchemaExtended),
                        StringComparison.OrdinalIgnoreCase
                            );
                        if (databaseEquals)
                        {
                            resolvedDatabaseCurrentVersion = databaseMigratorData.Version;
                            break;
                        }
                    }
                }
                else
                {
                    resolvedDatabaseCurrentVersion = version.ToString();
                }

                // Only entries after the one matching the current version are applied. The target
                // check comes before the flag is set, so a current version equal to the target
                // runs nothing. With versions 1, 2, 3, current 1 and target 3, entry 1 sets the
                // flag, then entries 2 and 3 run. An unresolved current version, or a target
                // listed before it, runs nothing yet still reports Succeeded.
                var startMigration = false;
                foreach (var migratorData in _migratorData)
                {
                    if (startMigration)
                    {
                        _log($"DatabaseMigrator execute migration to: {migratorData.Version}");

                        foreach (var sqlCommand in migratorData.MigrateSqlCommands)
                        {
                            _ = context.Database.ExecuteSqlCommand(sqlCommand);
                        }

                        if (migratorData.DetectionString == null)
                        {
                            _sqliteSchemaService.InsertMigrateVersion(context.Database, long.Parse(migratorData.Version));
                        }
                    }

                    if (migratorData.Version == databaseTargetVersion)
                    {
                        break;
                    }

                    if (migratorData.Version == resolvedDatabaseCurrentVersion)
                    {
                        startMigration = true;
                    }
                }
            }

            Migrated = DatabaseMigratorState.Succeeded;
        }
        catch (Exception e)
        {
            Errors.Add(new Tuple<string, Exception, string>("Migrated", e, e.Message));

            Migrated = DatabaseMigratorState.Failed;
        }
        finally
        {
            context.Database.Connection.Close();
        }
    }
}
