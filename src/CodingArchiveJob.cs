/*
 * Runs an archiving job that re-analyzes each folder, writes its included files to a temporary
 * list and calls 7-Zip to add them to one timestamped archive. RunAsync walks Folders in order,
 * reusing one list file and one archive path, and reports progress through State, which raises
 * change notifications. Any exception becomes Error with a Failed state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LandaLia;

internal sealed class CodingArchiveJob : INotifyPropertyChanged {
    public string? Result { get; set; }
    public string? Error { get; set; }
    public string[] Folders { get; init; } = System.Array.Empty<string>();
    public CodingArchiveOptions Options { get; init; } = new();
    public string Password { get; set; } = "";
    public string SevenZipDirectory { get; init; } = "";
    public string Comment { get; init; } = "";
    public string Name => string.Join(", ", Folders.Select(Path.GetFileName));
    private string _state = "Waiting";
    /// <summary>
    /// Only State raises PropertyChanged, so listeners learn of Result or Error by watching for
    /// Done or Failed.
    /// </summary>
    public string State { get => _state; set { _state = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State))); } }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Checks the files again, then runs 7z.exe from SevenZipDirectory on the included ones, once per
    /// folder from its parent, so the archive keeps each folder's name. The archive goes to
    /// %LOCALAPPDATA%\LandaLia\CodingArchives, its path to Result; a failure goes to Error.
    /// </summary>
    public async Task RunAsync()
    {
        State = "Checking";
        // The temp file exists from here on, so the finally block has a file to delete even if a
        // later step throws.
        string list = Path.GetTempFileName();
        try
        {
            string directory = Directory.CreateDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandaLia", "CodingArchives")).FullName;
            // The archive is named after the first folder plus local time to the second; an empty
            // Folders array throws here and ends as Failed.
            string archive = Path.Combine(directory, $"{Path.GetFileName(Folders[0])} {DateTime.Now:yyyy-MM-dd HHmmss}.7z");
            foreach (string folder in Folders)
            {
                CodingArchivePlan plan = await CodingArchivePlan.AnalyzeAsync(new[] { folder }, Options, CancellationToken.None);
                string parent = Path.GetDirectoryName(folder) ?? folder;
                // Paths are relative to the parent, so C:\work\app\src\a.cs from folder
                // C:\work\app is listed as app\src\a.cs and keeps the folder name.
                File.WriteAllLines(list, plan.Files.Where(f => f.Status == "Included").Select(f => Path.GetRelativePath(parent, f.Path)));
                State = "Archiving";
                ProcessStartInfo start = new(Path.Combine(SevenZipDirectory, "7z.exe"))
                {
                    WorkingDirectory = parent, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
                };
                // -bso0 -bsp0 silence the output and progress; the list file is read as UTF-8.
                foreach (string argument in new[] { "a", "-t7z", "-y", "-bso0", "-bsp0", "-scsUTF-8", archive, "@" + list }) start.ArgumentList.Add(argument);
                if (Password.Length > 0) start.ArgumentList.Add("-p" + Password);
                using Process process = Process.Start(start)!;
                // Standard error is read to the end before waiting, so a full pipe cannot stall
                // the child process.
                string errors = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                // A non-zero exit stops the loop; folders already added stay in the archive.
                if (process.ExitCode != 0) throw new IOException($"7-Zip exited with code {process.ExitCode}. {errors.Trim()}");
            }
            Result = archive;
            State = "Done";
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            State = "Failed";
        }
        finally
        {
            File.Delete(list);
        }
    }
}
