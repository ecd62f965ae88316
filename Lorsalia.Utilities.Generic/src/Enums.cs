namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Where a persistent id file is kept: the given application-data folder, or beside this
    /// assembly.
    /// </summary>
    public enum StandaloneServerUidStorage
    {
        AppData,
        BinDir
    }

    /// <summary>
    /// Win32_LogicalDisk's DriveType values.
    /// </summary>
    public enum DriveTypes
    {
        Unknown = 0,
        NoRootDirectory = 1,
        RemovableDisk = 2,
        LocalDisk = 3,
        NetworkDrive = 4,
        CompactDisc = 5,
        RAMDisk = 6
    }
}
