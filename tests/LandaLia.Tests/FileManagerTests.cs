namespace LandaLia.Tests;

public class FileManagerTests
{
    private readonly string _root = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "delete-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Makes a.txt, a tree "b" with a nested folder, and c.txt; returns their paths.</summary>
    private string[] MakeItems()
    {
        Directory.CreateDirectory(Path.Combine(_root, "b", "inner"));
        foreach (var file in new[] { "a.txt", "b/one.txt", "b/inner/two.txt", "c.txt" })
            File.WriteAllText(Path.Combine(_root, file), file);
        return new[] { "a.txt", "b", "c.txt" }.Select(name => Path.Combine(_root, name)).ToArray();
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    [Fact]
    public void DeleteRemovesFilesAndTreesAndReportsEach()
    {
        var paths = MakeItems();
        var reported = new List<(string, long)>();

        CommanderFileOperations.Delete(paths, false, () => false, (path, count) => reported.Add((path, count)), () => false);

        Assert.DoesNotContain(paths, Exists);
        Assert.Equal(paths.Select((path, i) => (path, (long)i + 1)), reported);
    }

    [Fact]
    public void AnErrorStopsTheDeleteUnlessContinueOnError()
    {
        var paths = MakeItems();
        // A file in a folder that does not exist cannot be deleted.
        var broken = new[] { paths[0], Path.Combine(_root, "missing", "x.txt"), paths[2] };

        Assert.Throws<DirectoryNotFoundException>(() =>
            CommanderFileOperations.Delete(broken, false, () => false, (_, _) => { }, () => false));
        Assert.False(Exists(paths[0]));
        Assert.True(Exists(paths[2]));

        CommanderFileOperations.Delete(broken, true, () => false, (_, _) => { }, () => false);
        Assert.False(Exists(paths[2]));
    }

    [Fact]
    public void CancelStopsTheRunAndSkipLeavesOnlyTheCurrentItem()
    {
        var paths = MakeItems();
        long deleted = 0;
        CommanderFileOperations.Delete(paths, false, () => deleted == 1, (_, count) => deleted = count, () => false);
        Assert.Equal(new[] { false, true, true }, paths.Select(Exists));

        // The skip comes while the tree "b" is being emptied: b stays whole, c.txt still goes.
        var checks = 0;
        CommanderFileOperations.Delete(paths.Skip(1), false, () => false, (_, _) => { }, () => ++checks == 2);
        Assert.True(File.Exists(Path.Combine(_root, "b", "one.txt")) && File.Exists(Path.Combine(_root, "b", "inner", "two.txt")));
        Assert.False(Exists(paths[2]));
    }
}
