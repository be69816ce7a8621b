using System;

namespace Brarovo.Deployment
{
    /// <summary>
    /// Values of the Root column of the Registry and RegLocator tables.
    /// </summary>
    public enum RegistryRoot
    {
        UserOrMachine = -1,
        ClassesRoot = 0,
        CurrentUser = 1,
        LocalMachine = 2,
        Users = 3
    }

    /// <summary>
    /// Values of the Type column of the RegLocator table.
    /// </summary>
    [Flags]
    public enum LocatorTypes
    {
        Directory = 0,
        FileName = 1,
        RawValue = 2,
        SixtyFourBit = 16
    }

    /// <summary>
    /// Values of the InstallMode column of the RemoveFile table.
    /// </summary>
    [Flags]
    public enum RemoveFileModes
    {
        OnInstall = 1,
        OnRemove = 2,
        OnBoth = 3
    }

    /// <summary>
    /// Values of the Options column of the MoveFile table.
    /// </summary>
    public enum MoveFileModes
    {
        Copy = 0,
        Move = 1
    }
}
