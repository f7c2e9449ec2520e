using System.IO;

namespace LandaLia;

/// <summary>
/// The file manager's file system work that needs no window.
/// </summary>
public static class CommanderFileOperations
{
    /// <summary>
    /// Deletes files and folder trees for good. Before each item, and between the entries of a
    /// folder, shouldCancel stops the whole run and consumeSkip leaves the current item. onDeleted
    /// gets each deleted path with the number of paths deleted so far. An error is thrown, unless
    /// continueOnError is set: then the entry that failed is left and the rest go on.
    /// </summary>
    public static void Delete(IEnumerable<string> paths, bool continueOnError, Func<bool> shouldCancel,
        Action<string, long> onDeleted, Func<bool> consumeSkip)
    {
        long deleted = 0;
        foreach (var path in paths)
        {
            if (shouldCancel())
                return;
            if (consumeSkip())
                continue;

            try
            {
                FileSystemInfo entry = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
                if (DeleteEntry(entry, continueOnError, shouldCancel, consumeSkip))
                    onDeleted(path, ++deleted);
            }
            catch (Exception) when (continueOnError)
            {
            }
        }
    }

    /// <summary>False when a cancel or skip left the entry in place.</summary>
    private static bool DeleteEntry(FileSystemInfo entry, bool continueOnError, Func<bool> shouldCancel, Func<bool> consumeSkip)
    {
        // A link to a folder is removed itself; what it points to is not emptied.
        if (entry is DirectoryInfo folder && folder.LinkTarget == null)
        {
            foreach (var child in folder.EnumerateFileSystemInfos())
            {
                if (shouldCancel() || consumeSkip())
                    return false;
                try
                {
                    if (!DeleteEntry(child, continueOnError, shouldCancel, consumeSkip))
                        return false;
                }
                catch (Exception) when (continueOnError)
                {
                }
            }
        }
        else if (entry is FileInfo { Exists: true, IsReadOnly: true } file)
        {
            file.IsReadOnly = false;
        }

        entry.Delete();
        return true;
    }
}
