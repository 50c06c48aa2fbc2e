/*
 * Exercises the database layer in one run. App settings and proxy settings are read, changed and
 * written back through static properties, and UI settings go through the factory's interface. A
 * box mapping and two box rows are added through a context, and blocked, syncing and user rows are
 * added through static helpers. The state queries are printed before and after the box is renamed,
 * and the folder on disk is moved to the new name so that both name the same place. Finally rows
 * are deleted by path and by name, and the remaining counts are printed.
 */
using System;
using System.IO;
using System.Linq;
using DRABEVEX.Services.Contracts;
using RALNONIA;
using RALNONIA.DAL;
using RALNONIA.Factories;

namespace DatabaseExample
{
    /// <summary>
    /// Opens the user database (under the local application data folder), writes and
    /// reads settings, UI settings, boxes, blocked, syncing and user rows, renames and deletes by path,
    /// and prints what each state query answers.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The change is stored by assigning the object back to the property; the read that
            // follows shows what was stored.
            var settings = SqliteConnection.AppSetting;
            Console.WriteLine($"AppSetting: default_view={settings.default_view} recovery_days={settings.recovery_days} overlay_enabled={settings.overlay_enabled}");
            settings.recovery_days = 14;
            SqliteConnection.AppSetting = settings;
            Console.WriteLine("AppSetting after write: recovery_days=" + SqliteConnection.AppSetting.recovery_days);

            var proxy = SqliteConnection.ProxySettings;
            proxy.proxy_address = "proxy.example";
            proxy.proxy_port = "3128";
            SqliteConnection.ProxySettings = proxy;
            Console.WriteLine($"ProxySettings: {SqliteConnection.ProxySettings.proxy_address}:{SqliteConnection.ProxySettings.proxy_port}");

            // A bool and a double are stored under string keys and read back with matching type
            // arguments; Get_UI_SettingsType prints the type reported for the bool.
            IUI_SettingsPersistenceService uiSettings = new SettingsPersistenceServiceFactory();
            uiSettings.Set_UI_Settings("UI_Settings_MultiUserMode", true);
            uiSettings.Set_UI_Settings("WindowWidth", 1024.5);
            Console.WriteLine($"UI settings: MultiUserMode={uiSettings.Get_UI_Settings<bool>("UI_Settings_MultiUserMode")} ({uiSettings.Get_UI_SettingsType("UI_Settings_MultiUserMode")}) WindowWidth={uiSettings.Get_UI_Settings<double>("WindowWidth")}");

            // box is <temp>/DatabaseExample/Team, and the mapping's directory is its parent. file
            // joins with a backslash, as do every path given to the state queries.
            var box = Path.Combine(Path.GetTempPath(), "DatabaseExample", "Team");
            var file = box + "\\plan.txt";
            Directory.CreateDirectory(box);
            using (var context = SqliteConnection.DbContextFactory())
            {
                var mapping = context.BoxMappings.Create();
                mapping.bid = "box-1";
                mapping.rid = "ann";
                mapping.box_name = "Team";
                mapping.mapped_directory = Path.GetDirectoryName(box);
                context.BoxMappings.Add(mapping);
                // Two rows are added. The box folder itself has ID box-1, is a folder and is a
                // box. plan.txt has ID node-1, and only this row gets locked = "1".
                foreach (var path in new[] { box, file })
                {
                    var info = context.Boxes.Create();
                    info.ID = path == box ? "box-1" : "node-1";
                    info.bid = "box-1";
                    info.rid = "ann";
                    // Backslashes are turned into forward slashes first, so GetFileName yields
                    // "Team" or "plan.txt" even where a backslash is not a separator.
                    info.name = Path.GetFileName(path.Replace('\\', '/'));
                    info.dirpath = path;
                    info.isfolder = path == box;
                    info.isbox = path == box;
                    info.owner = true;
                    info.locked = path == file ? "1" : null;
                    info.localtime = DateTime.Now;
                    context.Boxes.Add(info);
                }
                // The context rows are saved before the helper calls and the queries below, so all
                // of them are in the database by then.
                context.SaveChanges();
            }
            SqliteConnection.Add_BlockedList("node-2", "box-1", "box-1", "secret.txt", box + "\\secret.txt", false);
            SqliteConnection.Insert_Syncing_InfoByDirPath(new[] { box + "\\upload.txt" });
            SqliteConnection.Insert_UserInfo("ann", "Ann", "u-42", "jsession", "token", "desktop", "user");

            Console.WriteLine("Mapped folder of box-1: " + new BoxMappingRepository().GetMappedFolderForBox("box-1"));
            Console.WriteLine("Box mapping of ann/box-1: " + SqliteConnection.Get_BoxMapping("ann", "box-1")?.box_name);
            Console.WriteLine("Nickname: " + SqliteConnection.Get_UserInfo_NickName());
            PrintStates(box, file);

            // The ?. allows for a null result. The listing of every dirpath shows what the rename
            // did to the stored paths.
            var renamed = SqliteConnection.Update_BoxNameInfo("box-1", "Team2", "ann");
            var newBox = Path.Combine(Path.GetDirectoryName(box), "Team2");
            // Deleting the parent with its contents and then creating Team2 leaves the disk
            // matching the renamed box.
            Directory.Delete(Path.GetDirectoryName(box), true);
            Directory.CreateDirectory(newBox);
            Console.WriteLine("Renamed box to " + renamed?.box_name + "; rows: " +
                string.Join(", ", new GenericDataRepository<SqliteConnection.Box_Info>().GetAll().Select(b => b.dirpath)));
            PrintStates(newBox, newBox + "\\plan.txt");

            // The syncing row is deleted under the old box path, the one it was inserted under.
            // The user is named "ANN", in capitals.
            SqliteConnection.Delete_BoxInfoByDirPath(newBox);
            SqliteConnection.Delete_Syncing_InfoByDirPath(box);
            SqliteConnection.Delete_Users_ByName("ANN", keepUsername: false);
            Console.WriteLine("After deleting by path: boxes=" + new GenericDataRepository<SqliteConnection.Box_Info>().GetAll().Count +
                " syncing=" + new GenericDataRepository<SqliteConnection.Syncing_Info>().GetAll().Count +
                " users=" + new GenericDataRepository<SqliteConnection.User_Info>().GetAll().Count);
            Directory.Delete(Path.GetDirectoryName(box), true);
            return 0;
        }

        /// <summary>
        /// Only IsDirectorySynced is wrapped in Safe; an exception from any other query ends the
        /// program.
        /// </summary>
        static void PrintStates(string box, string file)
        {
            Console.WriteLine($"  IsDirectorySynced({box}) = {Safe(() => SqliteConnection.IsDirectorySynced(box))}");
            Console.WriteLine($"  IsFileLockedByOwner({file}) = {SqliteConnection.IsFileLockedByOwner(file)}");
            Console.WriteLine($"  IsFileLockedByMember({file}) = {SqliteConnection.IsFileLockedByMember(file)}");
            Console.WriteLine($"  IsFileBlocked({box}\\secret.txt) = {SqliteConnection.IsFileBlocked(box + "\\secret.txt")}");
            Console.WriteLine($"  IsFileSyncing({box}\\upload.txt) = {SqliteConnection.IsFileSyncing(box + "\\upload.txt")}");
        }

        /// <summary>
        /// Safe turns an exception into "TypeName: message" text, so one failing query still prints
        /// a line.
        /// </summary>
        static string Safe(Func<bool> query)
        {
            try
            {
                return query().ToString();
            }
            catch (Exception ex)
            {
                return ex.GetType().Name + ": " + ex.Message;
            }
        }
    }
}
