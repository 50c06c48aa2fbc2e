/*
 * Base class of every test class here. xUnit creates a new instance for each test, so the
 * constructor and Dispose wrap every single test. The constructor points SystemRoot at the
 * repository's artifacts folder and clears the product's registry keys and data folders. It then
 * makes a unique scratch folder, sends the SQLite database there and resets the installer's static
 * options. Dispose releases the database path and pooled connections, clears the machine state
 * again and deletes the scratch folder. The helpers build databases from raw SQL, add Box_Info and
 * Box_Mapping rows through the product's context, and read single values back.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Text;
using Microsoft.Win32;
using PT_Installer_Shared;
using RALNONIA;

namespace PT.Tests
{
    /// <summary>
    /// What the tests share: a clean product registry and user data folder before each test, the
    /// RegAsm stand-in on SystemRoot, scratch folders, RALNONIA's database in the scratch folder and
    /// small database helpers.
    /// </summary>
    public abstract class TestEnvironment : IDisposable
    {
        /// <summary>
        /// Four folders up from the one holding the test assembly. The SystemRoot setting and
        /// MakeInstallFolder expect repository files under this root.
        /// </summary>
        protected static readonly string RepoRoot = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location), "..", "..", "..", ".."));

        /// <summary>
        /// The installer's setup log in the temp folder, deleted before and after each test so each
        /// test reads only its own lines.
        /// </summary>
        protected static readonly string SetupLogPath = Path.Combine(Path.GetTempPath(), "PT_SetupLog.txt");

        /// <summary>
        /// A GUID in "N" format (32 hex digits) gives each test instance its own folder.
        /// </summary>
        protected readonly string Scratch = Path.Combine(Path.GetTempPath(), "pt-tests-" + Guid.NewGuid().ToString("N"));

        protected TestEnvironment()
        {
            // Code that builds paths from SystemRoot finds the files under the repository's
            // artifacts folder instead of the Windows folder.
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(RepoRoot, "artifacts", "SystemRoot"));
            // Cleared at the start as well, so leftovers from an aborted run cannot leak into this
            // test.
            ClearMachineState();
            Directory.CreateDirectory(Scratch);
            // Every database access of the product under test goes to this file rather than to a
            // user's database.
            SqliteConnection.CurrentFullpathDatabaseEnforced = Path.Combine(Scratch, "Idgard.sqlite");
            // These installer options are static and survive between tests, so each is set back to
            // its default here.
            PT_Installer_Constants.InstalledVersion = string.Empty;
            PT_Installer_Constants.InstallIconOverlay = true;
            PT_Installer_Constants.SelvaVoLocation = string.Empty;
            PT_Installer_Constants.MultiUser = PT_Installer_Constants.SSOEnabled = PT_Installer_Constants.SSO = false;
            PT_Installer_Constants.SAML = PT_Installer_Constants.CheckCertificate = PT_Installer_Constants.EnableProxy = false;
            PT_Installer_Constants.SSOUrl = PT_Installer_Constants.SAMLUrl = string.Empty;
        }

        public virtual void Dispose()
        {
            // The path is released and pooled connections are closed first; otherwise an open
            // handle on the database file can stop Directory.Delete at 635.
            SqliteConnection.CurrentFullpathDatabaseEnforced = null;
            SQLiteConnection.ClearAllPools();
            ClearMachineState();
            Directory.Delete(Scratch, true);
        }

        static void ClearMachineState()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\LORRATO", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\DRABEVEX", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\IDGARD", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\LORRATO", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows NT", false);
            Registry.ClassesRoot.DeleteSubKeyTree(".idgard", false);
            Registry.ClassesRoot.DeleteSubKeyTree("IDGARDFile", false);
            // The product's per-user data folder, named by the database service's assembly GUID,
            // and the backup folder in temp.
            foreach (var folder in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PT_Installer_StorageLocation.AssemblyGuidOfDatabaseService),
                Path.Combine(Path.GetTempPath(), "IDGARDBACKUP")
            })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            // File.Delete does not throw when the file is missing, so no existence check is
            // needed.
            File.Delete(Path.Combine(Path.GetTempPath(), "Config.ini"));
            File.Delete(SetupLogPath);
        }

        protected static string ReadSetupLog()
        {
            // The log is written in UTF-16. A missing log reads as empty, so Contains assertions
            // fail instead of throwing.
            return File.Exists(SetupLogPath) ? File.ReadAllText(SetupLogPath, Encoding.Unicode) : string.Empty;
        }

        /// <summary>An install folder as the installer leaves it: the five overlay DLLs, DataFile\Config.ini and Idgard.sqlite.</summary>
        protected string MakeInstallFolder(bool registerIt = true)
        {
            var install = Path.Combine(Scratch, "install");
            Directory.CreateDirectory(Path.Combine(install, "DataFile"));
            foreach (var dll in new[] { "01SecureBoxBlocked", "02SecureBoxSyncing", "03SecureBoxNotOwnerLocked", "04SecureBoxOwnerLocked", "05SecureBoxOwnerSynced" })
            {
                // Empty files are enough; only their names in the folder matter.
                File.WriteAllText(Path.Combine(install, dll + ".dll"), string.Empty);
            }
            File.Copy(Path.Combine(RepoRoot, "AfterInstalltionProcess", "DataFile", "Config.ini"),
                Path.Combine(install, "DataFile", "Config.ini"));
            // The database gets only the settings tables the post-install steps write, with
            // App_Settings row 1 already present.
            MakeDatabase(Path.Combine(install, "DataFile", "Idgard.sqlite"), UserSettingsTables);
            if (registerIt)
            {
                // Recording the folder as the installed location lets the install steps find it;
                // registerIt false leaves the folder unregistered.
                PT_Installer_WinRegistry.SetProductRegistry(PT_Installer_WinRegistry.regKeyInstalledLocation, install);
            }
            return install;
        }

        /// <summary>The App_Settings and Proxy_Settings columns that the post-install steps write.</summary>
        protected const string UserSettingsTables =
            "CREATE TABLE App_Settings (id INTEGER PRIMARY KEY, enablessologin BOOL, singlesignon BOOL, samlenable BOOL, multiple_account BOOL, " +
            "sso_proxy TEXT, samlloginurl TEXT, data_directory TEXT, check_certificate BOOL); INSERT INTO App_Settings (id) VALUES (1);" +
            "CREATE TABLE Proxy_Settings (id INTEGER PRIMARY KEY, proxy_address TEXT, proxy_port TEXT, is_proxy_attached BOOL, " +
            "is_proxy_password_required BOOL, proxy_username TEXT, proxy_password TEXT, no_proxy BOOL, created DATETIME, updated DATETIME);";

        /// <summary>
        /// Creates the folder and the database file if needed, then runs the whole string, which
        /// may hold several statements separated by ";".
        /// </summary>
        protected static void MakeDatabase(string path, string sql)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var connection = new SQLiteConnection("data source=" + path))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>A Box_Info row of box-1 for user ann.</summary>
        protected static void AddBox(string id, string dirpath, string locked = null, bool isfolder = false, DateTime? localtime = null)
        {
            using (var context = SqliteConnection.DbContextFactory())
            {
                var box = context.Boxes.Create();
                box.ID = id;
                box.bid = "box-1";
                box.rid = "ann";
                box.name = id;
                box.dirpath = dirpath;
                box.isfolder = isfolder;
                box.locked = locked;
                // The local time defaults to now, so a file row counts as unchanged only when a
                // test passes the file's write time.
                box.localtime = localtime ?? DateTime.Now;
                context.Boxes.Add(box);
                context.SaveChanges();
            }
        }

        /// <summary>A Box_Mapping of user ann under C:\Rooms.</summary>
        protected static void AddMapping(string bid, string boxName, bool parent, bool offline = false)
        {
            using (var context = SqliteConnection.DbContextFactory())
            {
                var mapping = context.BoxMappings.Create();
                mapping.bid = bid;
                mapping.rid = "ann";
                mapping.box_name = boxName;
                mapping.mapped_directory = @"C:\Rooms";
                mapping.parent = parent;
                mapping.isoffline = offline;
                context.BoxMappings.Add(mapping);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is none; SQLite counts
        /// arrive as long, which is why the assertions compare with 1L.
        /// </summary>
        protected static object Query(string path, string sql)
        {
            using (var connection = new SQLiteConnection("data source=" + path))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
