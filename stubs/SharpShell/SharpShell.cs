// Stand-in for SharpShell, the library for Windows shell extensions, which is not served. It holds
// only what the overlay handlers use: the icon-overlay base class with the members they override,
// the call by which Explorer asks a handler whether a path is a member and for its priority
// (answered through those overrides), FILE_ATTRIBUTE and the registration-name attribute. No COM
// registration and no icon drawing happen here.
using System;

namespace SharpShell.Interop
{
    /// <summary>File attributes that Explorer passes with a path.</summary>
    [Flags]
    public enum FILE_ATTRIBUTE : uint
    {
        FILE_ATTRIBUTE_READONLY = 0x1,
        FILE_ATTRIBUTE_HIDDEN = 0x2,
        FILE_ATTRIBUTE_SYSTEM = 0x4,
        FILE_ATTRIBUTE_DIRECTORY = 0x10,
        FILE_ATTRIBUTE_ARCHIVE = 0x20,
        FILE_ATTRIBUTE_NORMAL = 0x80
    }

    /// <summary>How Explorer asks an overlay handler about a path.</summary>
    public interface IShellIconOverlayIdentifier
    {
        /// <returns>S_OK (0) when the overlay shows on the path, S_FALSE (1) otherwise</returns>
        int IsMemberOf(string path, FILE_ATTRIBUTE attributes);

        /// <returns>S_OK (0); the priority, 0 (highest) to 100, goes to <paramref name="priority"/></returns>
        int GetPriority(out int priority);
    }
}

namespace SharpShell.Attributes
{
    /// <summary>The name a shell extension is registered under.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegistrationNameAttribute : Attribute
    {
        public RegistrationNameAttribute(string registrationName)
        {
            RegistrationName = registrationName;
        }

        public string RegistrationName { get; }
    }
}

namespace SharpShell.SharpIconOverlayHandler
{
    using SharpShell.Interop;

    /// <summary>Base class of an icon-overlay handler.</summary>
    public abstract class SharpIconOverlayHandler : IShellIconOverlayIdentifier
    {
        protected abstract bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes);

        protected abstract int GetPriority();

        int IShellIconOverlayIdentifier.IsMemberOf(string path, FILE_ATTRIBUTE attributes)
        {
            return CanShowOverlay(path, attributes) ? 0 : 1;
        }

        int IShellIconOverlayIdentifier.GetPriority(out int priority)
        {
            priority = GetPriority();
            return 0;
        }
    }
}
