using MyIconOverlayHandlersBase;
using RALNONIA;
using SharpShell.Attributes;
using SharpShell.Interop;

namespace MyIconOverlayHandlers
{
    /// <summary>
    /// Shows the overlay on a path the sync has blocked.
    /// </summary>
    [RegistrationName(RegistrationNamePrefix + "01" + RegistrationNameProductName + "Blocked")]
    public class SecureBoxBlocked : MyIconOverlayHandlerBase
    {
        public override bool ShouldOverlayIconBeShown(string path, FILE_ATTRIBUTE attributes)
        {
            return SqliteConnection.IsFileBlocked(path);
        }
    }
}
