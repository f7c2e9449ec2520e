using System.IO;

namespace LandaLia;

/// <summary>
/// One row of a file manager panel: a local entry, an FTP entry or the ".." parent entry.
/// </summary>
public class FileItem
{
    public string Name { get; set; } = "";
    /// <summary>"&lt;DIR&gt;" for folders, else the extension with its dot.</summary>
    public string Extension { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public FileAttributes Attributes { get; set; }
    /// <summary>The size as shown; empty for folders.</summary>
    public string Size { get; set; } = "";
    /// <summary>The size in bytes: the panel sorts by it, and transfers store the measured size here.</summary>
    public long SizeBytes { get; set; }
    public string Created { get; set; } = "";
}

/// <summary>
/// One hit of the file manager's search.
/// </summary>
public class SearchResult
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Icon { get; set; } = "";
    public bool IsDirectory { get; set; }
    public string Created { get; set; } = "";
    public string Modified { get; set; } = "";
    public long Size { get; set; }
}
