using MyIconOverlayHandlersBase;
using RALNONIA;
using SharpShell.Attributes;
using SharpShell.Interop;

namespace MyIconOverlayHandlers
{
    /// <summary>
    /// Shows the overlay on a file locked by another member of the box.
    /// </summary>
    [RegistrationName(RegistrationNamePrefix + "03" + RegistrationNameProductName + "NotOwnerLocked")]
    public class SecureBoxNotOwnerLocked : MyIconOverlayHandlerBase
    {
        public override bool ShouldOverlayIconBeShown(string path, FILE_ATTRIBUTE attributes)
        {
            return SqliteConnection.IsFileLockedByMember(path);
        }
    }
}
