// Stand-in for the Windows Installer custom-action API (Microsoft.Deployment.WindowsInstaller),
// which is not served and whose host, Windows Installer, does not run here. It holds only what the
// custom actions use: a session with properties by name, CustomActionData by key, run modes and a
// log, the action results and the attribute that marks an action. A host (see
// examples/CustomActionHost) builds the session and calls the action.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        SkipRemainingActions,
        UserExit,
        Failure,
        NotExecuted
    }

    public enum InstallRunMode
    {
        Admin,
        Advertise,
        Maintenance,
        RollbackEnabled,
        LogEnabled,
        Operations,
        RebootAtEnd,
        RebootNow,
        Cabinet,
        SourceShortNames,
        TargetShortNames,
        Windows9x,
        ZawEnabled,
        Scheduled,
        Rollback,
        Commit
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    /// <summary>The key-value data that an installer hands a deferred custom action.</summary>
    public class CustomActionData : Dictionary<string, string>
    {
    }

    /// <summary>The installer session a custom action runs in.</summary>
    public class Session
    {
        readonly Dictionary<string, string> properties = new Dictionary<string, string>();
        readonly HashSet<InstallRunMode> modes = new HashSet<InstallRunMode>();
        readonly TextWriter log;

        /// <param name="log">where the session log goes</param>
        public Session(TextWriter log)
        {
            this.log = log;
        }

        /// <summary>A property's value; an unset property reads as empty, as in Windows Installer.</summary>
        public string this[string property]
        {
            get => properties.TryGetValue(property, out var value) ? value : string.Empty;
            set => properties[property] = value;
        }

        public CustomActionData CustomActionData { get; } = new CustomActionData();

        public bool GetMode(InstallRunMode mode) => modes.Contains(mode);

        public void SetMode(InstallRunMode mode, bool value)
        {
            if (value) modes.Add(mode); else modes.Remove(mode);
        }

        public void Log(string msg)
        {
            log.WriteLine(msg);
        }
    }
}
