/*
 * A dialog that asks how to resolve a name clash at the target of a transfer and keeps the answer
 * in the public Decision property. Each button stores its choice through Finish, and setting
 * DialogResult then closes a modal window: true for every choice except Cancel, false for Cancel.
 * Closing without a button leaves Decision at its Cancel default.
 */
using System.Windows;

namespace LandaLia;

public partial class TransferConflictWindow : Window
{
    public string SourcePath { get; }
    public string TargetPath { get; }
    public string ItemTypeText { get; }
    public TransferConflictDecision Decision { get; private set; } = TransferConflictDecision.Cancel;

    public TransferConflictWindow(string sourcePath, string targetPath, bool isDirectory)
    {
        InitializeComponent();
        SourcePath = sourcePath;
        TargetPath = targetPath;
        ItemTypeText = isDirectory ? "A folder with this name already exists." : "A file with this name already exists.";
        // The properties are get-only and raise no change notification, so they are filled in
        // before DataContext is set and the XAML bindings read the final values.
        DataContext = this;
    }

    // Return an explicit decision for either one item or the Apply to all group.
    private void Finish(TransferConflictDecision decision)
    {
        Decision = decision;
        DialogResult = decision is not TransferConflictDecision.Cancel;
    }

    private void Overwrite_Click(object sender, RoutedEventArgs e) => Finish(TransferConflictDecision.Overwrite);
    private void OverwriteAll_Click(object sender, RoutedEventArgs e) => Finish(TransferConflictDecision.OverwriteAll);
    private void Skip_Click(object sender, RoutedEventArgs e) => Finish(TransferConflictDecision.Skip);
    private void SkipAll_Click(object sender, RoutedEventArgs e) => Finish(TransferConflictDecision.SkipAll);
    private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(TransferConflictDecision.Cancel);
}

public enum TransferConflictDecision
{
    Overwrite,
    OverwriteAll,
    Skip,
    SkipAll,
    Cancel
}
