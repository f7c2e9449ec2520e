using System;
using System.Collections.Generic;

namespace LandaLia;

/// <summary>The archive rules that decide which files of a coding folder go in.</summary>
internal sealed class CodingArchiveOptions
{
    /// <summary>
    /// Folders left out wherever they occur, by name in any case: build output, dependencies and
    /// version control.
    /// </summary>
    public HashSet<string> ExcludedFolders { get; init; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", "node_modules", "packages", ".git", ".svn", ".hg"
    };

    /// <summary>Files larger than this are skipped; 100 MB by default.</summary>
    public long MaxFileBytes { get; init; } = 100L * 1024 * 1024;
}
