using System.Diagnostics;

namespace LandaLia.Tests;

public class CodingArchiveTests
{
    // project/src/a.cs and project/readme.md go in; OBJ and .git are left out by name in any case;
    // big.dat is over the test's 10-byte limit.
    private static string MakeProject()
    {
        string project = Path.Combine(TestEnvironment.Root, "archive-" + Guid.NewGuid().ToString("N"), "project");
        foreach (var (file, text) in new[] { ("src/a.cs", "class A"), ("readme.md", "hi"), ("OBJ/Debug/a.dll", "x"), (".git/HEAD", "ref"), ("big.dat", "0123456789ABC") })
        {
            string path = Path.Combine(project, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return project;
    }

    [Fact]
    public async Task PlanMarksFilesByTheRulesAndTotalsThem()
    {
        string project = MakeProject();
        var plan = await CodingArchivePlan.AnalyzeAsync(new[] { project }, new CodingArchiveOptions { MaxFileBytes = 10 }, CancellationToken.None);

        Assert.Equal(
            new[] { ".git Excluded", "OBJ Excluded", "big.dat Skipped", "readme.md Included", "src/a.cs Included" },
            plan.Files.Select(f => Path.GetRelativePath(project, f.Path).Replace('\\', '/') + " " + f.Status).OrderBy(s => s, StringComparer.Ordinal));
        Assert.Equal(2, plan.IncludedFiles);
        Assert.Equal(9, plan.IncludedBytes);
        Assert.Equal(3, plan.ExcludedFiles);
        Assert.True(plan.RequiredSpace >= plan.IncludedBytes);

        using CancellationTokenSource cancelled = new();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CodingArchivePlan.AnalyzeAsync(new[] { project }, new(), cancelled.Token));
        await Assert.ThrowsAnyAsync<IOException>(() => CodingArchivePlan.AnalyzeAsync(new[] { Path.Combine(project, "missing") }, new(), CancellationToken.None));
    }

    [Fact]
    public async Task QueuedJobArchivesTheIncludedFilesWithSevenZip()
    {
        string project = MakeProject();
        // The job runs 7z.exe from its folder; here that is a link to Debian's 7-Zip.
        string tools = Directory.CreateDirectory(Path.Combine(project, "..", "tools")).FullName;
        File.CreateSymbolicLink(Path.Combine(tools, "7z.exe"), "/usr/bin/7z");
        CodingArchiveJob job = new() { Folders = new[] { project }, Options = new() { MaxFileBytes = 10 }, SevenZipDirectory = tools, Password = "secret" };

        await job.RunAsync();

        Assert.Equal("Done", job.State);
        Assert.Null(job.Error);
        var list = Process.Start(new ProcessStartInfo("/usr/bin/7z", new[] { "l", "-slt", "-psecret", job.Result! }) { RedirectStandardOutput = true })!;
        string listing = await list.StandardOutput.ReadToEndAsync();
        await list.WaitForExitAsync();
        Assert.Equal(0, list.ExitCode);
        Assert.Equal(new[] { "project/readme.md", "project/src/a.cs" },
            listing.Split('\n').Where(l => l.StartsWith("Path = project/") && l.Contains('.')).Select(l => l[7..].Trim()).Order(StringComparer.Ordinal));
        Assert.Contains("Encrypted = +", listing);

        CodingArchiveJob missing = new() { Folders = new[] { project }, SevenZipDirectory = Path.Combine(tools, "none") };
        await missing.RunAsync();
        Assert.Equal("Failed", missing.State);
        Assert.NotNull(missing.Error);
        Assert.Null(missing.Result);
    }
}
