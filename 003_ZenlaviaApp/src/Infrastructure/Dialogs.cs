/*
 * Wraps the standard WPF file and folder pickers, message boxes, a single-field prompt and shell
 * launching behind static helpers. Each picker returns null or an empty array when the user
 * cancels, so callers only need to check the result.
 */
using System.Windows;
using Microsoft.Win32;
using System.Diagnostics;
using Zenlavia.Core;
namespace Zenlavia.App.Infrastructure;
/// <summary>Common file/folder and “are you sure?” dialogs.</summary>
public static class Dialogs
{
    public static string? SaveFile(string defaultName, string filter)
    {
        var d = new SaveFileDialog { FileName = defaultName, Filter = filter };
        // ShowDialog returns a nullable bool, so comparing with true treats both false and null as
        // a cancel.
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public static string[] OpenFiles(string filter, bool multi = true)
    {
        var d = new OpenFileDialog { Filter = filter, Multiselect = multi };
        // On cancel this returns an empty array rather than null, so callers can loop over the
        // result directly.
        return d.ShowDialog() == true ? d.FileNames : Array.Empty<string>();
    }

    public static string? PickFolder(string title)
    {
        var d = new OpenFolderDialog { Title = title };
        return d.ShowDialog() == true ? d.FolderName : null;
    }

    public static void Info(string text, string title = "ZENLAVIA")
        => MessageBox.Show(Application.Current.MainWindow, text, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public static bool YesNo(string text, string title = "ZENLAVIA")
        => MessageBox.Show(Application.Current.MainWindow, text, title, MessageBoxButton.YesNo,
               MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>A small single-field prompt.</summary>
    public static string? Prompt(string title, string label, string initial = "", bool password = false)
    {
        // Owning the prompt by the main window centres it there; Value is read only after OK.
        var w = new PromptWindow(title, label, initial, password) { Owner = Application.Current.MainWindow };
        return w.ShowDialog() == true ? w.Value : null;
    }

    public static void OpenWithShell(string path)
    {
        // UseShellExecute lets a document path open in its associated program; any failure is
        // logged as a warning and never thrown to the caller.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Warn($"Could not open {path}: {ex.Message}"); }
    }
}
