/*
 * Routes mouse and keyboard input on file panes to a FilesViewModel and to each pane's own
 * commands. Clicking or focusing a pane makes it the active pane. A left press records a start
 * point, and a later mouse move compares its offset from that point against the system drag
 * thresholds before starting a drag whose payload is the source pane itself. A drop then either
 * copies between two different panes or uploads shell-dropped paths into the target pane.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zenlavia.App.ViewModels;

namespace Zenlavia.App.Views;

public partial class FilesView : UserControl
{
    public FilesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext isn't a FilesViewModel; the handlers that need it return early in
    /// that case.
    /// </summary>
    private FilesViewModel? Vm => DataContext as FilesViewModel;

    /// <summary>
    /// Position of the last left press relative to the root element, read back by Grid_MouseMove to
    /// measure drag distance.
    /// </summary>
    private Point _dragStart;

    // Each pane's root Border carries its FilePane as DataContext.
    private static FilePane? PaneOf(object sender) => (sender as FrameworkElement)?.DataContext as FilePane;

    // Pointing at a pane marks it active.
    private void Pane_Activate(object sender, MouseButtonEventArgs e)
    {
        if (PaneOf(sender) is { } pane && Vm is { } vm)
            vm.ActivePane = pane;
    }

    private void Pane_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (PaneOf(sender) is { } pane && Vm is { } vm)
            vm.ActivePane = pane;
    }

    private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => _dragStart = e.GetPosition(null);

    // Drag the pane's selection to the other pane (copy between).
    private void Grid_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        if (sender is not DataGrid grid || PaneOf(sender) is not { } pane) return;
        // A drag starts once either axis reaches its threshold. For example, with both thresholds
        // at 4, a press at (100,100) and a move to (102,103) start nothing, while a move to
        // (104,100) does.
        var delta = e.GetPosition(null) - _dragStart;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Only a drag that starts on a row, with something selected, proceeds; headers and empty
        // space are ignored.
        if (FindAncestor<DataGridRow>(e.OriginalSource) is null || pane.Selected.Count == 0) return;

        var data = new DataObject(typeof(FilePane), pane);
        // DoDragDrop blocks until the drop completes or is cancelled.
        DragDrop.DoDragDrop(grid, data, DragDropEffects.Copy);
    }

    private void Grid_DragOver(object sender, DragEventArgs e)
    {
        // Shell file drops and pane drags are accepted; anything else shows the no-drop cursor.
        var ok = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(FilePane));
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Grid_Drop(object sender, DragEventArgs e)
    {
        if (PaneOf(sender) is not { } target || Vm is not { } vm) return;
        if (e.Data.GetData(typeof(FilePane)) is FilePane src)
        {
            // Dropping a pane onto itself does nothing. The copy task isn't awaited, so the
            // handler returns at once.
            if (!ReferenceEquals(src, target)) vm.CopyBetweenAsync(src, target, move: false);
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            vm.UploadAsync(target, paths);
        e.Handled = true;
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PaneOf(sender) is not { } pane) return;
        // Double-clicks outside a row, such as on a header or blank area, have no DataGridRow
        // ancestor and do nothing.
        if (FindAncestor<DataGridRow>(e.OriginalSource)?.Item is FileRow row)
            pane.OpenCommand.Execute(row);
    }

    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        if (PaneOf(sender) is not { } pane) return;
        // Enter opens only a single selected directory; Backspace goes up whatever is selected.
        if (e.Key == Key.Enter && pane.Selected is { Count: 1 } sel && sel[0] is { IsDirectory: true })
        {
            pane.OpenCommand.Execute(sel[0]);
            e.Handled = true;
        }
        else if (e.Key == Key.Back)
        {
            pane.UpCommand.Execute(null);
            e.Handled = true;
        }
    }

    private static T? FindAncestor<T>(object? source) where T : DependencyObject
    {
        var current = source as DependencyObject;
        while (current is not null)
        {
            if (current is T match) return match;
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements, such
            // as text runs, are walked up through the logical tree instead.
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
