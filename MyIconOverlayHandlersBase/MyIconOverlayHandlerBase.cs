/*
 * Base class for SharpShell icon overlay handlers. CanShowOverlay shows an overlay only when both
 * installer registry flags are on and the subclass's ShouldOverlayIconBeShown returns true. An
 * exception in either check gives false.
 */
using PT_Installer_Shared;
using SharpShell.SharpIconOverlayHandler;
using SharpShell.Interop;
using System;

namespace MyIconOverlayHandlersBase
{
    public abstract class MyIconOverlayHandlerBase : SharpIconOverlayHandler
    {
        protected const string RegistrationNamePrefix = "     \"";
        protected const string RegistrationNameProductName = "SecureBox";

        protected bool IsIconOverlayEnabled()
        {
            // If reading either flag throws, overlays count as disabled.
            try
            {
                return PT_Installer_WinRegistry.IconOverlayEnabled && PT_Installer_WinRegistry.MsiFeatureIconOverlay;
            }
            catch 
            {
                return false;
            }
        }

        protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
        {
            try
            {
                // The flags are checked first, so the subclass test is skipped while overlays are
                // off.
                if (!IsIconOverlayEnabled()) return false;
        
                return ShouldOverlayIconBeShown(path, attributes);
            }
            catch (Exception)
            {
                return false;
            }
        }
        public abstract bool ShouldOverlayIconBeShown(string path, FILE_ATTRIBUTE attributes);

        protected override int GetPriority()
        {
            return 75;
        }
    }
}
