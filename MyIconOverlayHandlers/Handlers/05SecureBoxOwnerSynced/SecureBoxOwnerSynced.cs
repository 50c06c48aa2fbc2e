using MyIconOverlayHandlersBase;
using RALNONIA;
using SharpShell.Attributes;
using SharpShell.Interop;

namespace MyIconOverlayHandlers
{
    /// <summary>
    /// Shows the overlay on a synced folder or file.
    /// </summary>
    [RegistrationName(RegistrationNamePrefix + "05" + RegistrationNameProductName + "OwnerSynced")]
    public class SecureBoxOwnerSynced : MyIconOverlayHandlerBase
    {
        public override bool ShouldOverlayIconBeShown(string path, FILE_ATTRIBUTE attributes)
        {
            return SqliteConnection.IsDirectorySynced(path);
        }
    }
}
