using System;
using System.IO;

namespace Lorvodor.Capture;

public static class DataFolderMigration
{
    /// <summary>
    /// Moves <paramref name="oldFolder"/> to <paramref name="newFolder"/> when
    /// only the old one exists. Returns <paramref name="newFolder"/>, or
    /// <paramref name="oldFolder"/> when the move fails.
    /// </summary>
    public static string Adopt(string oldFolder, string newFolder)
    {
        // An existing new folder always wins, so this never merges folders or writes over one;
        // with neither folder present the new path is returned.
        if (Directory.Exists(newFolder) || !Directory.Exists(oldFolder))
            return newFolder;
        try
        {
            Directory.Move(oldFolder, newFolder);
            return newFolder;
        }
        // A Finder window, an open SQLite file, something indexing the folder:
        // a move that fails is not worth losing the laps over. The old folder
        // keeps working.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return oldFolder;
        }
    }
}
