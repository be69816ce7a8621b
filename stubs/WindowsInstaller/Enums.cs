// Stand-in for Windows Installer's managed API (WixToolset.Dtf.WindowsInstaller): the enums, the
// custom action attribute and the exception, with the values Windows Installer gives them.
using System;

namespace WixToolset.Dtf.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
        public CustomActionAttribute() { }

        public CustomActionAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    public enum ActionResult
    {
        NotExecuted,
        Success,
        UserExit,
        Failure,
        SkipRemainingActions,
    }

    public enum InstallMessage
    {
        FatalExit = 0x00000000,
        Error = 0x01000000,
        Warning = 0x02000000,
        User = 0x03000000,
        Info = 0x04000000,
        FilesInUse = 0x05000000,
        ResolveSource = 0x06000000,
        OutOfDiskSpace = 0x07000000,
        ActionStart = 0x08000000,
        ActionData = 0x09000000,
        Progress = 0x0A000000,
        CommonData = 0x0B000000,
    }

    public enum MessageResult
    {
        Error = -1,
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
    }

    public enum InstallRunMode
    {
        Admin = 0,
        Advertise = 1,
        Maintenance = 2,
        RollbackEnabled = 3,
        Scheduled = 16,
        Rollback = 17,
        Commit = 18,
    }

    public class InstallerException : Exception
    {
        public InstallerException(string message) : base(message) { }
    }
}
