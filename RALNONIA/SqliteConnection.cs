/*
 * Keeps the program's settings, user, box, mapping, sync and block records in a local SQLite file
 * through Entity Framework 6, and offers static helpers that read and change them. Every helper
 * builds its own MyDBContext through DbContextFactory and disposes it before returning, so the
 * entities it hands out are detached. The setters reattach such entities by marking them Modified,
 * which writes all their columns. Building a context first runs the schema migrator on the file,
 * so each helper call also pays for that check. Path-based deletes and renames use raw SQL with
 * LIKE, replace and instr on the backslash-separated dirpath column, while the other lookups go
 * through LINQ.
 */
using DRABEVEX.Services.Enums;
using RALNONIA.Interfaces;
using PT_Installer_Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALNONIA
{
	public class SqliteConnection
	{
		/// <summary>
		/// EF6 context over one SQLite file; it owns its connection, so disposing the context also
		/// disposes the connection.
		/// </summary>
		public class MyDBContext : DbContext
		{
			/// <summary>
			/// Receives the migrator's failure reports; errors are logged here rather than thrown,
			/// so construction still succeeds.
			/// </summary>
			internal readonly Action<string> _log;
			internal readonly string _fullpathDatabase;

			/// <summary>
			/// Cached after the first read of DefaultFullpathDatabase, so the folder check and
			/// creation happen once per process.
			/// </summary>
			static string _defaultFullpathDatabase;
			internal static string DefaultFullpathDatabase
			{
				get
				{
					if (_defaultFullpathDatabase == null)
					{
						// The folder sits under the per-user local application data folder, so
						// each Windows user gets a separate database.
						var appDataDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PT_Installer_StorageLocation.AssemblyGuidOfDatabaseService, "DataFile");
						if (!System.IO.Directory.Exists(appDataDirectory))
							System.IO.Directory.CreateDirectory(appDataDirectory);
						_defaultFullpathDatabase = System.IO.Path.Combine(appDataDirectory, @"Idgard.sqlite");
					}
					return _defaultFullpathDatabase;
				}
			}
			/// <summary>
			/// Foreign key enforcement is switched on in the connection string, because SQLite
			/// leaves it off for each new connection unless asked.
			/// </summary>
			internal MyDBContext(string fullpathDatabase, Action<string> log)
				: base(
				new SQLiteConnection() { ConnectionString = new SQLiteConnectionStringBuilder() { DataSource = fullpathDatabase, ForeignKeys = true }.ConnectionString },
				contextOwnsConnection: true)
			{
				_log = log;

				// With lazy loading and proxies off, Create returns plain instances of the entity
				// classes, and related data is never fetched after the context is gone. The
				// helpers rely on this because they return entities from contexts that are already
				// disposed.
				Configuration.LazyLoadingEnabled = false;
				Configuration.ProxyCreationEnabled = false;

				_fullpathDatabase = fullpathDatabase;

				// Each of the two migrator steps runs only when the migrator reports it as not yet
				// executed, and Initialize always comes before Migrate.
				var migrator = new DatabaseMigrator(_log, _fullpathDatabase, new SQLiteSchemaService(), DatabaseMigratorDataFactory.Data);
				if (migrator.Initialized == DatabaseMigrator.DatabaseMigratorState.NotExecuted)
					migrator.Initialize(this);
				if (migrator.Migrated == DatabaseMigrator.DatabaseMigratorState.NotExecuted)
					migrator.Migrate(this);

				// Each error tuple becomes one line such as "\t * a: b -> c", built from its three
				// items in order.
				string amendErrors = migrator != null && migrator.Errors.Count > 0
					? String.Join(Environment.NewLine, migrator.Errors.Select(s => $"\t * {s.Item1}: {s.Item2} -> {s.Item3}"))
					: "No Errors reported.";

				if (migrator.Initialized == DatabaseMigrator.DatabaseMigratorState.Failed)
					_log("Error in DatabaseMigrator Initialize! " + amendErrors);
				if (migrator.Migrated == DatabaseMigrator.DatabaseMigratorState.Failed)
					_log("Error in DatabaseMigrator Initialize! " + amendErrors);

				// Opening and closing a separate plain connection only happens when neither step
				// failed and the file exists; failure of either step skips it without throwing.
				if (migrator.Initialized != DatabaseMigrator.DatabaseMigratorState.Failed
					&& migrator.Migrated != DatabaseMigrator.DatabaseMigratorState.Failed
					&& System.IO.File.Exists(_fullpathDatabase))
				{
					var connstr = "data source=" + _fullpathDatabase;
					// db connection instance
					using (var conn = new SQLiteConnection(connstr))
					{
						conn.Open();
					}
				}
			}

			/// <summary>
			/// The connection is closed before base disposal releases the rest of the context.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				Database?.Connection?.Close();
				base.Dispose(disposing);
			}

			public DbSet<App_Settings> Settings { get; set; }
			public DbSet<Proxy_Settings> ProxySettings { get; set; }

			public DbSet<UI_Settings> UI_Settings { get; set; }

			public DbSet<Block_Info> BlockedList { get; set; }
			public DbSet<Box_Info> Boxes { get; set; }
			public DbSet<Box_Mapping> BoxMappings { get; set; }
			public DbSet<Syncing_Info> SyncingList { get; set; }
			public DbSet<UnSynced_Object> UnSyncedList { get; set; }
			public DbSet<User_Info> Users { get; set; }
		}

		/// <summary>
		/// When set to a non-empty path, every later DbContextFactory call uses that file instead
		/// of the default one.
		/// </summary>
		internal static string CurrentFullpathDatabaseEnforced { get; set; }
		/// <summary>
		/// Returns a new context on each call, and the caller must dispose it. Messages are logged
		/// under the "Database" category.
		/// </summary>
		public static MyDBContext DbContextFactory()
		{
			Action<string> log = new Action<string>(msg => { PT_Installer_Logger.Log(msg, "Database"); });
			if (!string.IsNullOrEmpty(SqliteConnection.CurrentFullpathDatabaseEnforced))
				return new MyDBContext(SqliteConnection.CurrentFullpathDatabaseEnforced, log);
			return new MyDBContext(MyDBContext.DefaultFullpathDatabase, log);
		}

		/// <summary>
		/// Treats the first App_Settings row as the single settings record.
		/// </summary>
		public static App_Settings AppSetting
		{
			get
			{
				using (var context = SqliteConnection.DbContextFactory())
				{
					App_Settings setting = null;
					try
					{
						// A read failure breaks into an attached debugger and is passed on, so no
						// new row takes the place of settings that could not be read.
						setting = context.Settings.FirstOrDefault();
					}
					catch (Exception ex)
					{
						if (Debugger.IsAttached)
							Debugger.Break();
						throw;
					}

					// On an empty table a row with the constructor defaults is saved and returned,
					// so callers never get null.
					if (setting == null)
					{
						setting = context.Settings.Create();
						context.Settings.Add(setting);
						context.Entry(setting).State = EntityState.Added;
						context.SaveChanges();
					}
					return setting;
				}
			}
			// The value must carry the ID of an existing row. Marking it Modified makes
			// SaveChanges write every column of that row.
			set
			{
				using (var context = SqliteConnection.DbContextFactory())
				{
					context.Entry(value).State = EntityState.Modified;
					context.SaveChanges();
				}
			}
		}

		public static Proxy_Settings ProxySettings
		{
			get
			{
				using (var context = SqliteConnection.DbContextFactory())
				{
					var proxy = context.ProxySettings.FirstOrDefault();
					if (proxy == null)
					{
						// One timestamp is used for both fields, so a new row starts with created
						// equal to updated.
						var now = DateTime.Now;
						proxy = context.ProxySettings.Create();
						proxy.created = now;
						proxy.updated = now;
						context.Entry(proxy).State = EntityState.Added;
						context.ProxySettings.Add(proxy);
						context.SaveChanges();
					}
					return proxy;
				}
			}
			set
			{
				using (var context = SqliteConnection.DbContextFactory())
				{
					// Only updated is refreshed on save, and created stays as the caller's object
					// holds it.
					value.updated = DateTime.Now;
					context.Entry(value).State = EntityState.Modified;
					context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// The entity constructors are internal, so code outside this assembly creates instances
		/// through these factories. The attribute makes each use raise a compiler warning.
		/// </summary>
		[System.Obsolete("Avoid using the ctor of a db object!")]
		public static Box_Mapping CreateFactory_Box_Mapping()
		{
			return new Box_Mapping();
		}

		[System.Obsolete("Avoid using the ctor of a db object!")]
		public static Box_Info CreateFactory_Box_Info()
		{
			return new Box_Info();
		}

		[System.Obsolete("Avoid using the ctor of a db object!")]
		public static Syncing_Info CreateFactory_Syncing_Info()
		{
			return new Syncing_Info();
		}

		[System.Obsolete("Avoid using the ctor of a db object!")]
		public static UnSynced_Object CreateFactory_UnSynced_Object()
		{
			return new UnSynced_Object();
		}

		internal static string GetTableNameOf<T>()
		{
			return GetTableNameOf(typeof(T));
		}

		/// <summary>
		/// A Table attribute's name wins; without one the CLR type name is used. For Box_Info both
		/// give "Box_Info".
		/// </summary>
		internal static string GetTableNameOf(Type type)
		{
			var attribute = type.GetCustomAttribute(typeof(TableAttribute));
			if (attribute is TableAttribute)
				return ((TableAttribute)attribute).Name;
			return type.Name;
		}

		/// <summary>
		/// The match is case-sensitive, so "C:\Overlay\x" gives false; null, empty or whitespace
		/// paths also give false.
		/// </summary>
		public static bool ShowOverlayIconTest(string path)
		{
			if (String.IsNullOrWhiteSpace(path))
				return false;
			return path.Contains("overlay");
		}

		public static bool IsFileLockedByOwner(string fullpath)
		{
			return IsFileLockedBy(fullpath, FileLockedByType.Owner);
		}

		public static bool IsFileLockedByMember(string fullpath)
		{
			return IsFileLockedBy(fullpath, FileLockedByType.Member);
		}

		/// <summary>
		/// The path compare ignores case. A known row counts as synced when the path is a directory
		/// on disk, when the row is a folder, or when its stored local time equals the file's last
		/// write time. File.GetAttributes throws if the path no longer exists.
		/// </summary>
		public static bool IsDirectorySynced(string fullpath)
		{
			using (var context = DbContextFactory())
			{
				var item = context.Boxes.FirstOrDefault(x => x.dirpath.ToLower() == fullpath.ToLower());
				if (item == null || item.localtime == null)
					return false;
				return File.GetAttributes(fullpath).HasFlag(FileAttributes.Directory) ||
					item.isfolder ||
					item.localtime == File.GetLastWriteTime(fullpath);
			}
		}

		public static bool IsFileSyncing(string fullpath)
		{
			using (var context = DbContextFactory())
			{
				// Any number of matching rows, one or more, counts as syncing, so duplicate rows
				// added by Insert_Syncing_InfoByDirPath do no harm here.
				var query = context.SyncingList.Where(x => x.dirpath.ToLower() == fullpath.ToLower());
				return query.Count() >= 1;
			}
		}
		public static bool IsFileBlocked(string fullpath)
		{
			using (var context = DbContextFactory())
			{
				var query = context.BlockedList.FirstOrDefault(x => x.dirpath.ToLower() == fullpath.ToLower());
				return query != null;
			}
		}

		/// <summary>
		/// Box_Info.locked stores these values as decimal text, "0", "1" or "2".
		/// </summary>
		internal enum FileLockedByType
		{
			Unlocked = 0,
			Owner = 1,
			Member = 2,
		}

		/// <summary>
		/// Compares text against the enum's number: locked "1" with Owner gives "1" == "1", so
		/// true; locked "2" with Owner gives false.
		/// </summary>
		internal static bool IsLockedBy(string locked, FileLockedByType fileLockedByType)
		{
			return locked == Convert.ToInt32(fileLockedByType).ToString();
		}

		/// <summary>
		/// Rows are found by dirpath ignoring case; an unknown path or a null locked value reads as
		/// not locked.
		/// </summary>
		internal static bool IsFileLockedBy(string fullpath, FileLockedByType fileLockedByType)
		{
			using (var context = DbContextFactory())
			{
				var item = context.Boxes.FirstOrDefault(x => x.dirpath.ToLower() == fullpath.ToLower());
				if (item == null || item.locked == null)
					return false;
				return IsLockedBy(item.locked, fileLockedByType);
			}
		}

		/// <summary>
		/// Each DeleteTableContent method uses a fresh context, and SaveChanges writes whatever
		/// removals Clear has queued on that set.
		/// </summary>
		public static void DeleteTableContent_UI_Settings()
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.UI_Settings.Clear();
				context.SaveChanges();
			}
		}
		public static void DeleteTableContent_BlockedList()
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.BlockedList.Clear();
				context.SaveChanges();
			}
		}
		public static void DeleteTableContent_Boxes()
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Boxes.Clear();
				context.SaveChanges();
			}
		}
		public static void DeleteTableContent_BoxMappings()
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.BoxMappings.Clear();
				context.SaveChanges();
			}
		}
		public static void DeleteTableContent_SyncingList()
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.SyncingList.Clear();
				context.SaveChanges();
			}
		}
		public static void DeleteTableContent_UnSyncedList()
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.UnSyncedList.Clear();
				context.SaveChanges();
			}
		}
		public static void DeleteTableContent_Users()
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Users.Clear();
				context.SaveChanges();
			}
		}

		/// <summary>
		/// Escapes the LIKE wildcards '%' and '_' with '|', for patterns that end in "escape '|'".
		/// </summary>
		private static string EscapeLike(string value)
		{
			// Pipes are doubled first, so the pipes added for '%' and '_' are not doubled again.
			// "50%_a|b" becomes "50|%|_a||b".
			return value.Replace("|", "||").Replace("%", "|%").Replace("_", "|_");
		}

		/// <summary>
		/// Clearing the version lets Assembly.Load bind to whatever version of the named assembly
		/// is present.
		/// </summary>
		private static Assembly AssemblyResolver(AssemblyName assemblyName)
		{
			assemblyName.Version = null;
			return Assembly.Load(assemblyName);
		}

		/// <summary>
		/// Returns default(T) when the key is missing, its Value is null, or no type name is
		/// stored. Enums are read as strings, matching what Set_UI_Settings writes.
		/// </summary>
		public static T Get_UI_Settings<T>(string key)
		{
			UI_Settings value;
			JsonSerializerOptions options;
			Type type;
			using (var context = SqliteConnection.DbContextFactory())
			{
				value = context.UI_Settings.FirstOrDefault(s => s.Key == key);
				if (value == null)
					return default(T);

				if (value.Value == null)
					return default(T);
				
				if (String.IsNullOrEmpty(value.NET_Type))
					return default(T);


				options = new JsonSerializerOptions { WriteIndented = false, Converters = { new JsonStringEnumConverter() } };
				// Type resolution tries three steps in order: the exact stored name, then the same
				// name with any assembly version accepted, then CultureInfoKey for names ending in
				// "CultureInfoKey".
				type = Type.GetType(value.NET_Type);
				if (type == null)
					type = Type.GetType(value.NET_Type, AssemblyResolver, null);
				if (type == null && value.NET_Type.EndsWith("CultureInfoKey"))
					type = typeof(CultureInfoKey);
			}

			// This runs after the context is disposed and uses only values already read. A type
			// that none of the steps resolved makes Deserialize throw, and a stored type that is
			// not a T makes the cast throw. Example: after Set_UI_Settings("Zoom", 1.5),
			// Get_UI_Settings<double>("Zoom") gives 1.5.
			return (T)JsonSerializer.Deserialize(value.Value, type, options);
		}

		/// <summary>
		/// Returns null for a missing key or a null Value; otherwise it returns the stored type
		/// name, which may itself be null or empty.
		/// </summary>
		public static string Get_UI_SettingsType(string key)
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				var value = context.UI_Settings.FirstOrDefault(s => s.Key == key);
				if (value == null)
					return default(string);

				if (value.Value == null)
					return default(string);

				return value.NET_Type;
			}
		}

		/// <summary>
		/// Inserts a row for a new key or overwrites the existing one; a null value clears both
		/// type and value, so later reads yield default(T).
		/// </summary>
		public static void Set_UI_Settings<T>(string key, T value)
		{
			if (key == null)
				throw new ArgumentNullException(nameof(key));

			using (var context = SqliteConnection.DbContextFactory())
			{
				var item = context.UI_Settings.FirstOrDefault(s => s.Key == key);
				if (item == null)
				{
					item = context.UI_Settings.Create();
					context.Entry(item).State = EntityState.Added;
				}
				else
				{
					context.Entry(item).State = EntityState.Modified;
				}

				// The key must be assigned after Create, because the UI_Settings constructor
				// presets Key, NET_Type and Value to sample data.
				item.Key = key;
				if (value == null)
				{
					item.NET_Type = null;
					item.Value = null;
				}
				else
				{
					JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = false, Converters = { new JsonStringEnumConverter() } };
					Type type = value.GetType();
					// The assembly-qualified name lets Type.GetType on read find types of any
					// assembly; the resolver there drops a version that no longer matches.
					item.NET_Type = type.AssemblyQualifiedName;
					item.Value = JsonSerializer.Serialize(value, type, options);
				}

				context.SaveChanges();
			}
		}

		/// <summary>
		/// These Delete_BoxInfo methods match exactly and case-sensitively; when nothing matches,
		/// SaveChanges writes nothing.
		/// </summary>
		public static void Delete_BoxInfoByID(string id)
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Boxes.RemoveRange(context.Boxes.Where(b => b.ID == id));
				context.SaveChanges();
			}
		}
		public static void Delete_BoxInfoByRID(string rid)
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Boxes.RemoveRange(context.Boxes.Where(b => b.rid == rid));
				context.SaveChanges();
			}
		}
		public static void Delete_BoxInfoByRIDandNodeId(string rid, string nodeid)
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Boxes.RemoveRange(context.Boxes.Where(b => b.rid == rid && b.nodeid == nodeid));
				context.SaveChanges();
			}
		}

		/// <summary>
		/// rid is compared ignoring case and bid exactly. SingleOrDefault returns null when no
		/// mapping matches and throws when more than one does.
		/// </summary>
		public static SqliteConnection.Box_Mapping Get_BoxMapping(string rid_username, string boxId)
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				return context.BoxMappings
					.Where(x =>
					x.rid.ToLower() == rid_username.ToLower()
					).SingleOrDefault(x => x.bid == boxId);
			}
		}

		public static void Delete_BoxInfoByDirPath(string dirpath)
		{
			string tableName = GetTableNameOf<Box_Info>();
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Database.ExecuteSqlCommand("delete from " + tableName + " where dirpath like @dirpath escape '|'", new SQLiteParameter("@dirpath", EscapeLike(dirpath)));
				// The second delete removes descendants: with dirpath "C:\Rooms\A" it matches
				// "C:\Rooms\A\x.txt" but not "C:\Rooms\AB", because the separator is appended
				// before the wildcard. LIKE in SQLite is case-insensitive for ASCII; '%' and '_'
				// inside dirpath are escaped, so they match only themselves.
				context.Database.ExecuteSqlCommand("delete from " + tableName + " where dirpath like @dirpath || '\\' || '%' escape '|'", new SQLiteParameter("@dirpath", EscapeLike(dirpath)));
				context.SaveChanges();
			}
		}
		public static void SetOverlay_BoxInfo(string dirpath)
		{
			string tableName = GetTableNameOf<Box_Info>();
			using (var context = SqliteConnection.DbContextFactory())
			{
				// Only rows below dirpath get overlay set, not the row for dirpath itself: with
				// "C:\A", "C:\A\b.txt" is set and "C:\A" is not.
				context.Database.ExecuteSqlCommand("Update " + tableName + " set overlay=1 where dirpath like @dirpath || '\\%' escape '|'", new SQLiteParameter("@dirpath", EscapeLike(dirpath)));
				context.SaveChanges();
			}
		}
		/// <summary>
		/// This overload touches only rows whose dirpath equals the argument exactly, including
		/// case; changes go through tracked entities.
		/// </summary>
		public static void SetOverlay_BoxInfo(string dirpath, bool overlay)
		{
			string tableName = GetTableNameOf<Box_Info>();
			using (var context = SqliteConnection.DbContextFactory())
			{
				foreach (var item in context.Boxes.Where(b => b.dirpath == dirpath))
				{
					item.overlay = overlay;
				}
				context.SaveChanges();
			}
		}

		/// <summary>
		/// Only rows holding oldPath plus a backslash change, so the row for oldPath itself keeps
		/// its path. "C:\A" to "C:\B" turns "C:\A\x.txt" into "C:\B\x.txt". SQLite replace changes
		/// every occurrence within a value, and single quotes are doubled so they stay inside the
		/// SQL literals.
		/// </summary>
		public static void Rename_BoxInfoByDirPath(string oldPath, string newPath)
		{
			string tableName = GetTableNameOf<Box_Info>();
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Database.ExecuteSqlCommand("update " + tableName + " set dirpath = replace(dirpath, '" + oldPath.Replace("'", "''") + "\\' , '" + newPath.Replace("'", "''") + "\\') where instr(dirpath,'" + oldPath.Replace("'", "''") + "\\') > 0");
				context.SaveChanges();
			}
		}

		/// <summary>
		/// The path values are placed straight into the SQL, with single quotes doubled, and only
		/// rows whose dirpath equals newPath exactly are updated.
		/// </summary>
		public static void Rename_BoxInfoByDirPath_NoReplace(string oldPath, string newPath)
		{
			string tableName = GetTableNameOf<Box_Info>();
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Database.ExecuteSqlCommand("update " + tableName + " set dirpath = '" + oldPath.Replace("'", "''") + "' where dirpath ='" + newPath.Replace("'", "''") + "' ");
				context.SaveChanges();
			}
		}

		/// <summary>
		/// Also returns null when the new name equals the current one. Otherwise box rows move from
		/// mapped_directory\box_name to mapped_directory\new_BoxName.
		/// </summary>
		public static Box_Mapping Update_BoxNameInfo(string box_id, string new_BoxName, string rid)
		{
			string boxinfotable = GetTableNameOf<Box_Info>();
			using (var context = SqliteConnection.DbContextFactory())
			{
				// When no mapping matches, nothing is renamed and null is returned.
				var mapping = context.BoxMappings.FirstOrDefault(x => x.bid == box_id && x.rid.ToLower().Equals(rid.ToLower()));
				if (mapping != null && !mapping.box_name.Equals(new_BoxName))
				{
					// Example: mapped_directory "C:\Sync", box_name "Old", new_BoxName "New" give
					// oldPath "C:\Sync\Old" and newPath "C:\Sync\New".
					string oldPath = System.IO.Path.Combine(mapping.mapped_directory, mapping.box_name);
					string newPath = System.IO.Path.Combine(mapping.mapped_directory, new_BoxName);

					// For a parent mapping, "C:\Sync\Old\a.txt" becomes "C:\Sync\New\a.txt". For a
					// non-parent mapping, the else branch replaces the "C:\Sync\Old\" part with
					// "C:\Sync\", so the same row becomes "C:\Sync\a.txt".
					if (mapping.parent)
					{
						context.Database.ExecuteSqlCommand("update " + boxinfotable + " set dirpath = replace(dirpath, @oldPath || '\\', @newPath || '\\') where instr(dirpath, @oldPath || '\\') > 0",
							new SQLiteParameter("@oldPath", oldPath), new SQLiteParameter("@newPath", newPath));
					}
					else
					{
						context.Database.ExecuteSqlCommand("update " + boxinfotable + " set dirpath = replace(dirpath, @oldPath || '\\', @mappedDirectory || '\\') where instr(dirpath, @mappedDirectory || '\\') > 0",
							new SQLiteParameter("@oldPath", oldPath), new SQLiteParameter("@mappedDirectory", mapping.mapped_directory));
					}
					// Descendant rows are moved first; this then renames the box's own row, whose
					// dirpath has no trailing backslash.
					context.Database.ExecuteSqlCommand("update " + boxinfotable + " set dirpath = @newPath where dirpath = @oldPath",
						new SQLiteParameter("@newPath", newPath), new SQLiteParameter("@oldPath", oldPath));
					// Runs after the dirpath update, so it finds the box row under its new path.
					context.Database.ExecuteSqlCommand("update " + boxinfotable + " set name = @name where dirpath = @newPath",
						new SQLiteParameter("@name", new_BoxName), new SQLiteParameter("@newPath", newPath));
					// The mapping is tracked by this context, so SaveChanges writes the new name
					// and the returned object already holds it.
					mapping.box_name = new_BoxName;
					context.SaveChanges();
					return mapping;
				}
				return null;
			}
		}

		/// <summary>
		/// dirpath is a substring match, so "C:\A" also finds "C:\AB\x". If several rows match, the
		/// first one returned is used. With no match the result is DateTime.MinValue.
		/// </summary>
		public static DateTime Get_BoxInfo_LastWriteTime(string rid, string dirpath)
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				var info = context.Boxes.FirstOrDefault(b => b.rid == rid && b.dirpath.Contains(dirpath));
				if (info == null)
					return DateTime.MinValue;
				return info.localtime;
			}
		}

		/// <summary>
		/// ID is the key, so adding an ID that is already present makes SaveChanges fail.
		/// </summary>
		public static void Add_BlockedList(string id, string pid, string bid, string name, string dirpath, bool isFolder)
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				var block_info = context.BlockedList.Create();
				block_info.ID = id;
				block_info.pid = pid;
				block_info.bid = bid;
				block_info.name = name;
				block_info.dirpath = dirpath;
				block_info.isfolder = isFolder;
				context.BlockedList.Add(block_info);
				context.SaveChanges();
			}
		}

		/// <summary>
		/// Returns the IDs of every blocked row, or an empty list when there are none.
		/// </summary>
		public static List<string> Get_BlockedList_IDs()
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				if (context.BlockedList != null)
				{
					return context.BlockedList.Select(x => x.ID).ToList();
				}
			}
			return new List<string>();
		}


		public static void Delete_BlockedListByID(string id)
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.BlockedList.RemoveRange(context.BlockedList.Where(b => b.ID == id));
				context.SaveChanges();
			}
		}

		/// <summary>
		/// Uses the same two deletes as Delete_BoxInfoByDirPath: first the row for the path itself,
		/// then every row beneath the path plus a backslash.
		/// </summary>
		public static void Delete_Syncing_InfoByDirPath(string dirpath)
		{
			string tableName = GetTableNameOf<Syncing_Info>();
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Database.ExecuteSqlCommand("delete from " + tableName + " where dirpath like @dirpath escape '|'", new SQLiteParameter("@dirpath", EscapeLike(dirpath)));
				context.Database.ExecuteSqlCommand("delete from " + tableName + " where dirpath like @dirpath || '\\' || '%' escape '|'", new SQLiteParameter("@dirpath", EscapeLike(dirpath)));
				context.SaveChanges();
			}
		}
		public static void Delete_Syncing_InfoByDirPath(IEnumerable<string> files)
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				using (var transaction = context.Database.BeginTransaction())
				{
					foreach (var file in files)
					{
						// Paths are stored as given by Insert_Syncing_InfoByDirPath, so they are
						// matched as given.
						var query = context.SyncingList.Where(s => s.dirpath == file);
						// The removals are only queued here; SaveChanges writes them after the
						// transaction has committed.
						context.SyncingList.RemoveRange(query);
					}
					transaction.Commit();
				}
				context.SaveChanges();
			}
		}
		/// <summary>
		/// No check is made for paths already listed, so a repeated path gets another row.
		/// </summary>
		public static void Insert_Syncing_InfoByDirPath(IEnumerable<string> files)
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				using (var transaction = context.Database.BeginTransaction())
				{
					foreach (var file in files)
					{
						var entity = context.SyncingList.Create();
						entity.dirpath = file;
						context.SyncingList.Add(entity);
					}
					transaction.Commit();
				}
				context.SaveChanges();
			}
		}
		/// <summary>
		/// Removes every unsynced row with fromcloud false and keeps the fromcloud rows.
		/// </summary>
		public static void Delete_UnSyncing_InfoByFromCloudFalse()
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				using (var transaction = context.Database.BeginTransaction())
				{
					var query = context.UnSyncedList.Where(s => s.fromcloud == false);
					context.UnSyncedList.RemoveRange(query);
					transaction.Commit();
				}
				context.SaveChanges();
			}
		}

		/// <summary>
		/// Uses the same two LIKE deletes as Delete_BoxInfoByDirPath, with the same escaping and
		/// the same backslash rule for child paths.
		/// </summary>
		public static void Delete_UnSynced_ObjectByDirPath(string dirpath)
		{
			string tableName = GetTableNameOf<UnSynced_Object>();
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Database.ExecuteSqlCommand("delete from " + tableName + " where dirpath like @dirpath escape '|'", new SQLiteParameter("@dirpath", EscapeLike(dirpath)));
				context.Database.ExecuteSqlCommand("delete from " + tableName + " where dirpath like @dirpath || '\\' || '%' escape '|'", new SQLiteParameter("@dirpath", EscapeLike(dirpath)));
				context.SaveChanges();
			}
		}

		/// <summary>
		/// Null or empty names are ignored. Matching ignores case. With keepUsername the user's
		/// rows are replaced by one bare row holding only the name as rid.
		/// </summary>
		public static void Delete_Users_ByName(string username, bool keepUsername = false)
		{
			if (String.IsNullOrEmpty(username))
				return;
			using (var context = SqliteConnection.DbContextFactory())
			{
				context.Users.RemoveRange(context.Users.Where(u => u.rid.ToLower() == username.ToLower()));
				if (keepUsername)
				{
					var user = context.Users.Create();
					user.rid = username;
					context.Users.Add(user);
				}
				context.SaveChanges();
			}
		}

		/// <summary>
		/// Reads the first user row; its nickname may be null, and with no users the result is
		/// String.Empty.
		/// </summary>
		public static string Get_UserInfo_NickName()
		{
			using (var context = SqliteConnection.DbContextFactory())
			{
				User_Info user = context.Users.FirstOrDefault();
				if (user != null)
				{
					return user.nickname;
				}
			}
			return String.Empty;
		}

		/// <summary>
		/// Keeps at most the first row up to date: same rid updates it, while a different rid
		/// removes it and inserts a new one.
		/// </summary>
		public static void Insert_UserInfo(string rid, string nickname, string idgard_id, string jsession_id, string client_token, string client_type, string type)
		{
			if (rid == null)
				throw new ArgumentNullException(nameof(rid));

			using (var context = SqliteConnection.DbContextFactory())
			{
				User_Info user = context.Users.FirstOrDefault();
				// rid is the key, so a first row of another user is replaced by a new row.
				if (user != null && user.rid != rid)
				{
					context.Users.Remove(user);
					user = null;
				}
				if (user == null)
				{
					user = context.Users.Create();
					context.Entry(user).State = EntityState.Added;
				}
				else
				{
					context.Entry(user).State = EntityState.Modified;
				}

				user.rid = rid;
				user.nickname = nickname;
				user.idgard_id = idgard_id;
				user.jsession_id = jsession_id;
				user.client_token = client_token;
				user.client_type = client_type;
				user.type = type;
				context.SaveChanges();
			}
		}

		/// <summary>
		/// On an existing row for the same rid, only nickname and type change, and the token,
		/// session and id fields keep their stored values; a new row leaves them null.
		/// </summary>
		public static void Insert_UserInfo(string rid, string nickname, string type)
		{
			if (rid == null)
				throw new ArgumentNullException(nameof(rid));

			using (var context = SqliteConnection.DbContextFactory())
			{
				User_Info user = context.Users.FirstOrDefault();
				// rid is the key, so a first row of another user is replaced by a new row.
				if (user != null && user.rid != rid)
				{
					context.Users.Remove(user);
					user = null;
				}
				if (user == null)
				{
					user = context.Users.Create();
					context.Entry(user).State = EntityState.Added;
				}
				else
				{
					context.Entry(user).State = EntityState.Modified;
				}

				user.rid = rid;
				user.nickname = nickname;
				user.type = type;
				context.SaveChanges();
			}
		}


		/// <summary>
		/// The constructor defaults are what AppSetting saves when the table is empty.
		/// </summary>
		[Table("App_Settings")]
		public class App_Settings
		{
			internal App_Settings()
			{
				notification_sound = false;
				check_certificate = false;
				default_view = "Items";
				show_owner = true;
				caching = true;
				delete_data = false;
				store_session = true;
				offline_mode = false;
				delete_offline_password_after_logout = false;
				wifi_sync = true;
				background_sync = true;
				user_mode = 2;
				start_on_startup = true;
				chat_notification_popup = true;
				chat_notification_sound = false;
				chat_only_synced_box = false;
				enablessologin = false;
				singlesignon = false;
				samlenable = false;
				exclude_hidden_files = true;
				exclude_extensions = false;
				mark_download_file_read = false;
				eventslog = true;
				recovery = true;
				recovery_days = 7;
				server_delete = false;
				delete_file_after_update = false;
				overlay_enabled = true;
			}
			[Key]
			[Column("id")]
			public long ID { get; set; }

			public string rid { get; set; }
			public bool notification_sound { get; set; }
			public bool check_certificate { get; set; }
			public string default_view { get; set; }
			public bool show_owner { get; set; }
			public bool caching { get; set; }
			public bool delete_data { get; set; }
			public bool store_session { get; set; }
			public bool offline_mode { get; set; }
			public bool delete_offline_password_after_logout { get; set; }
			public bool wifi_sync { get; set; }
			public bool background_sync { get; set; }
			public long user_mode { get; set; }
			public bool start_on_startup { get; set; }
			public bool chat_notification_popup { get; set; }
			public bool chat_notification_sound { get; set; }
			public bool chat_only_synced_box { get; set; }
			public bool enablessologin { get; set; }

			public bool singlesignon { get; set; }
			public string sso_proxy { get; set; }

			public bool samlenable { get; set; }
			public string samlloginurl { get; set; }
			/// <summary>
			/// Marked obsolete with error set, so any code that uses these two properties fails to
			/// compile; the columns stay mapped.
			/// </summary>
			[System.Obsolete("Use UI_Settings -> UI_Settings_DefaultSyncDirectory", true)]
			public string data_directory { get; set; }
			[System.Obsolete("Use UI_Settings -> UI_Settings_MultiUserMode", true)]
			public bool multiple_account { get; set; }
			public bool exclude_hidden_files { get; set; }
			public bool exclude_extensions { get; set; }
			public string extenstion_list { get; set; }
			public bool mark_download_file_read { get; set; }
			public bool eventslog { get; set; }

			public bool recovery { get; set; }
			public long recovery_days { get; set; }
			public string ptstore { get; set; }
			public bool server_delete { get; set; }
			public bool delete_file_after_update { get; set; }
			public bool overlay_enabled { get; set; }
		}

		/// <summary>
		/// A single row is used, through SqliteConnection.ProxySettings, and that property
		/// maintains its created and updated stamps.
		/// </summary>
		[Table("Proxy_Settings")]
		public class Proxy_Settings : IHaveDateDetails
		{
			internal Proxy_Settings()
			{
				is_proxy_attached = false;
				is_proxy_password_required = false;
				no_proxy = true;
			}
			[Key]
			[Column("id")]
			public long ID { get; set; }
			public string proxy_address { get; set; }
			public string proxy_port { get; set; }
			public bool is_proxy_attached { get; set; }
			public bool is_proxy_password_required { get; set; }
			public string proxy_username { get; set; }
			public string proxy_password { get; set; }
			public bool no_proxy { get; set; }
			public DateTime created { get; set; }
			public DateTime updated { get; set; }
		}
		/// <summary>
		/// One row per key; Value holds JSON and NET_Type the assembly-qualified type name written
		/// by Set_UI_Settings.
		/// </summary>
		[Table("UI_Settings")]
		public class UI_Settings
		{
			/// <summary>
			/// These sample values are overwritten by Set_UI_Settings before any save.
			/// </summary>
			internal UI_Settings()
			{
				Key = "ExampleDouble";
				NET_Type = typeof(double).ToString();
				Value = "123.45";
			}
			[Key]
			public string Key { get; set; }
			public string NET_Type { get; set; }
			public string Value { get; set; }
		}

		[Table("Block_Info")]
		public class Block_Info
		{
			internal Block_Info() { }
			[Key]
			[Column("id")]
			public string ID { get; set; }
			public string pid { get; set; }
			public string bid { get; set; }
			public string name { get; set; }
			public string dirpath { get; set; }
			public bool isfolder { get; set; }
		}
		/// <summary>
		/// One row per local file or folder of a box, keyed by the string ID and located by
		/// dirpath. locked holds the number of a FileLockedByType value as text.
		/// </summary>
		[Serializable]
		[Table("Box_Info")]
		public class Box_Info : IHaveDateDetails
		{
			internal Box_Info()
			{
				issecure = false;
				// New entries start with overlay on; SetOverlay_BoxInfo changes it later.
				overlay = true;
			}
			[Key]
			[Column("id")]
			public string ID { get; set; }
			public string pid { get; set; }
			public string bid { get; set; }
			public string name { get; set; }
			public string json { get; set; }
			public string dirpath { get; set; }
			public bool isfolder { get; set; }
			public bool isbox { get; set; }
			public bool owner { get; set; }
			public string rid { get; set; }
			public DateTime localtime { get; set; }
			public DateTime servertime { get; set; }
			public DateTime created { get; set; }
			public DateTime updated { get; set; }

			public string nodeid { get; set; }
			public string locked { get; set; }
			public bool issecure { get; set; }

			public bool overlay { get; set; }
		}

		/// <summary>
		/// Links a box (bid) of a user (rid) to a local mapped_directory. parent decides how
		/// Update_BoxNameInfo moves child paths.
		/// </summary>
		[Table("Box_Mapping")]
		public class Box_Mapping
		{
			internal Box_Mapping()
			{
				box_name = string.Empty;
				auto_sync = true;
				// interval and seqno are kept as text, so "5" and "0" are strings, not numbers.
				interval = "5";
				parent = true;
				last_sync = null;
				issecure = false;
				isoffline = false;
				seqno = "0";
			}
			[Key]
			[Column("id")]
			public long ID { get; set; }
			public string bid { get; set; }
			public string box_name { get; set; }
			public string rid { get; set; }
			public bool auto_sync { get; set; }
			public string interval { get; set; }
			public string mapped_directory { get; set; }
			public bool parent { get; set; }
			public string last_sync { get; set; }
			public bool issecure { get; set; }
			public bool isoffline { get; set; }
			public string seqno { get; set; }
		}

		[Table("Syncing_Info")]
		public class Syncing_Info
		{
			internal Syncing_Info() { }
			[Key]
			[Column("id")]
			public int ID { get; set; }
			public string dirpath { get; set; }
		}

		[Table("UnSynced_Object")]
		public class UnSynced_Object
		{
			internal UnSynced_Object()
			{
				isfolder = false;
				fromcloud = false;
			}
			[Key]
			[Column("id")]
			public int ID { get; set; }
			public string bid { get; set; }
			public string pid { get; set; }
			public string nid { get; set; }
			public string dirpath { get; set; }
			public bool isfolder { get; set; }
			public string username { get; set; }
			public bool fromcloud { get; set; }
			public string nodeevent { get; set; }
			public string boxevent { get; set; }
			public string renamepath { get; set; }
			public string errortext { get; set; }
		}

		/// <summary>
		/// rid is the key, so Insert_UserInfo replaces a row instead of changing its rid.
		/// </summary>
		[Table("User_Info")]
		public class User_Info
		{
			internal User_Info()
			{
				// This placeholder only survives when a row is saved without a rid being assigned.
				rid = "default_rid";
			}
			[Key]
			public string rid { get; set; }
			/// <summary>
			/// The idgard_id property is stored in the column named drabevex_id.
			/// </summary>
			[Column("drabevex_id")]
			public string idgard_id { get; set; }
			public string jsession_id { get; set; }
			public string client_token { get; set; }
			public string client_type { get; set; }
			public string type { get; set; }
			[Column("nickname")]
			public string nickname { get; set; }
		}

		/// <summary>
		/// Used as EF6's default connection factory; the string passed in is treated as a complete
		/// SQLite connection string.
		/// </summary>
		public class SQLiteConnectionFactory : IDbConnectionFactory
		{
			public DbConnection CreateConnection(string nameOrConnectionString)
			{
				return new SQLiteConnection(nameOrConnectionString);
			}
		}

		/// <summary>
		/// EF6 picks up a DbConfiguration subclass found in the context's assembly, so this
		/// registration applies without being referenced.
		/// </summary>
		public class SQLiteConfiguration : DbConfiguration
		{
			public SQLiteConfiguration()
			{

				SetDefaultConnectionFactory(new SQLiteConnectionFactory());
				SetProviderFactory(@"System.Data.SQLite", System.Data.SQLite.SQLiteFactory.Instance);
				SetProviderFactory(@"System.Data.SQLite.EF6", System.Data.SQLite.EF6.SQLiteProviderFactory.Instance);
				// The SQLite EF6 provider services object is read from its non-public static
				// Instance field through reflection. If the type or field cannot be found, this
				// line throws before any provider services are set.
				FieldInfo fieldInfo = System.Type.GetType(@"System.Data.SQLite.EF6.SQLiteProviderServices, System.Data.SQLite.EF6")
				.GetField("Instance",
						  BindingFlags.NonPublic | BindingFlags.Static);
				SetProviderServices(@"System.Data.SQLite", (DbProviderServices)fieldInfo.GetValue(null));
			}
		}
	}
}
