using System.ComponentModel;
using System.IO;
using System.Linq;

namespace LandaLia;

internal sealed class CodingArchiveJob : INotifyPropertyChanged {
    public string? Result { get; set; }
    public string? Error { get; set; }
    public string[] Folders { get; init; } = System.Array.Empty<string>();
    public CodingArchiveOptions Options { get; init; } = new();
    public string Password { get; set; } = "";
    public string SevenZipDirectory { get; init; } = "";
    public string Comment { get; init; } = "";
    /// <summary>
    /// Folders C:\a\src and D:\docs give "src, docs".
    /// </summary>
    public string Name => string.Join(", ", Folders.Select(Path.GetFileName));
    private string _state = "Waiting";
    /// <summary>
    /// Only State raises PropertyChanged, and it fires on every set, even when the value is
    /// unchanged.
    /// </summary>
    public string State { get => _state; set { _state = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State))); } }

    public event PropertyChangedEventHandler? PropertyChanged;
}
