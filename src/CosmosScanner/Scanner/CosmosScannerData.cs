using System.Runtime.CompilerServices;
using System.Windows;

namespace CosmosScanner
{
    public enum NodeCategory
    {
        Drive,
        SmartRoot,
        SteamHub,
        SteamGame,
        GameHub,
        SystemHub,
        UserHub,
        ProgramsRoot,
        AppFolder,
        Folder,
        LargeFile,
        OtherBucket
    }
}
