using System.Runtime.CompilerServices;

namespace LandaLia.Tests;

/// <summary>
/// Points the program's settings and data folders at a temporary folder before any test runs, so
/// the tests never touch the user's own files.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "landalia-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Initialize()
    {
        // .NET answers an empty path for a folder that does not exist, so both are made first.
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
        {
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Root, folder)).FullName);
        }
    }
}
