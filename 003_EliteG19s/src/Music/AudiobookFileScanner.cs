/*
 * Two enums: where audiobook metadata came from, and whether a source is one file or a folder.
 */
using EliteG19s.Memories;
using LiteDB;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace EliteG19s.Music;

public enum AudiobookMetadataSource
{
    Local = 0,
    OpenLibrary = 1
}

public enum AudiobookSourceType
{
    SingleFile = 0,
    Folder = 1
}
