using MyIconOverlayHandlersBase;
using RALNONIA;
using SharpShell.Attributes;
using SharpShell.Interop;

namespace MyIconOverlayHandlers
{
    /// <summary>
    /// Shows the overlay on a file locked by the box owner.
    /// </summary>
    [RegistrationName(RegistrationNamePrefix + "04" + RegistrationNameProductName + "OwnerLocked")]
    public class SecureBoxOwnerLocked : MyIconOverlayHandlerBase
    {
        public override bool ShouldOverlayIconBeShown(string path, FILE_ATTRIBUTE attributes)
        {
            return SqliteConnection.IsFileLockedByOwner(path);
        }
    }
}
