using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RALNONIA;
using RALNONIA.DAL;

namespace TalreRa.Core
{
    /// <summary>
    /// Offline boxes: boxes whose files are encrypted with the user's offline password.
    /// </summary>
    public static class OfflineBoxes
    {
        /// <summary>
        /// The UI setting under which the main program keeps the offline password.
        /// </summary>
        public const string OfflinePasswordSetting = "UI_Settings_OfflinePassword";

        /// <summary>
        /// True when the path lies in the mapped folder of an offline box: the box's own folder
        /// under the mapped directory for a parent mapping, else the mapped directory itself.
        /// </summary>
        public static Task<bool> IsBoxOffline(string path)
        {
            return Task.Run(() => new GenericDataRepository<SqliteConnection.Box_Mapping>().GetList(m => m.isoffline).Any(m =>
            {
                var folder = (m.parent ? Path.Combine(m.mapped_directory, m.box_name) : m.mapped_directory).TrimEnd('\\', '/');
                return path.Equals(folder, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
            }));
        }

        /// <summary>
        /// The offline password the main program stores in the database, or "" without one.
        /// </summary>
        public static string ReadOfflinePassword()
        {
            return SqliteConnection.Get_UI_Settings<string>(OfflinePasswordSetting) ?? string.Empty;
        }
    }
}
