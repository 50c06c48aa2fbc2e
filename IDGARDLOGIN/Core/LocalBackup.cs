using System;
using System.IO;
using System.Linq;
using DRABEVEX.Services.Core.Interfaces;
using RALNONIA;
using RALNONIA.DAL;

namespace IDGARDLOGIN.Core
{
    /// <summary>
    /// The local backup of a user's box folders.
    /// </summary>
    public class LocalBackup
    {
        private readonly IBoxService boxService;
        private readonly ILocalBackupConfig config;

        public LocalBackup(IBoxService boxService, ILocalBackupConfig config)
        {
            this.boxService = boxService;
            this.config = config;
        }

        /// <summary>
        /// True when one of the user's mapped boxes has files in its local folder.
        /// </summary>
        public bool ShouldBackup => new GenericDataRepository<SqliteConnection.Box_Mapping>()
            .GetList(m => string.Equals(m.rid, config.Username, StringComparison.OrdinalIgnoreCase))
            .Select(m => config.GetBoxDefaultLocalFolder(m.box_name))
            .Any(folder => Directory.Exists(folder) && !SELVAVO.Core.StorageUtilities.IsDirectoryEmpty(folder));
    }
}
