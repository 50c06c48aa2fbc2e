using MyIconOverlayHandlersBase;
using RALNONIA;
using SharpShell.Attributes;
using SharpShell.Interop;

namespace MyIconOverlayHandlers
{
    /// <summary>
    /// Shows the overlay on a path that is syncing.
    /// </summary>
    [RegistrationName(RegistrationNamePrefix + "02" + RegistrationNameProductName + "Syncing")]
    public class SecureBoxSyncing : MyIconOverlayHandlerBase
    {
        public override bool ShouldOverlayIconBeShown(string path, FILE_ATTRIBUTE attributes)
        {
            return SqliteConnection.IsFileSyncing(path);
        }
    }
}
