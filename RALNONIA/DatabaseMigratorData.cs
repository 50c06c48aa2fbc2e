/*
 * Immutable description of one schema version: its version string, an optional schema text for
 * recognizing unversioned databases, and the SQL that creates it fresh or upgrades to it from the
 * preceding entry.
 */
using System;
using System.Collections.Generic;

namespace RALNONIA;

internal class DatabaseMigratorData
{
    public string Version { get; }

    public string DetectionString { get; }

    public IEnumerable<string> InitializeSqlCommands { get; }

    public IEnumerable<string> MigrateSqlCommands { get; }

    public DatabaseMigratorData(string version, string detectionString, IEnumerable<string> initializeSqlCommands, IEnumerable<string> migrateSqlCommands)
    {
        Version = version;
        DetectionString = detectionString;
        InitializeSqlCommands = initializeSqlCommands;
        MigrateSqlCommands = migrateSqlCommands;
    }
}
