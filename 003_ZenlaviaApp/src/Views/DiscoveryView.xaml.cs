/*
 * Connects the device inventory grid and the topology map to a DiscoveryViewModel. Grid selection
 * is pushed to the view model, and a clicked map node is passed to it, after which the row the
 * view model selects is scrolled into view. The grid's group style is kept in step with the view
 * model's grouping whenever GroupBy or DevicesView change.
 */
using System.Linq;
using System.Windows;
using Zenlavia.Discovery;
using Zenlavia.App.ViewModels;

namespace Zenlavia.App.Views;

public partial class DiscoveryView : System.Windows.Controls.UserControl
{
    public DiscoveryView()
    {
        InitializeComponent();
        TopologyMap.NodeClicked += OnNodeClicked;
        DataContextChanged += (_, _) =>
        {
            if (DataContext is DiscoveryViewModel vm)
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName is nameof(DiscoveryViewModel.GroupBy) or nameof(DiscoveryViewModel.DevicesView))
                        SyncGroupStyle(vm);
                };
        };
    }

    // The group style is attached only while the view is grouped.
    private void SyncGroupStyle(DiscoveryViewModel vm)
    {
        // A null view, or one with no group descriptions, counts as ungrouped, because a lifted
        // null > 0 comparison is false.
        var grouped = vm.DevicesView?.GroupDescriptions.Count > 0;
        // Clearing first keeps at most one copy of the style however often the sync runs.
        InventoryGrid.GroupStyle.Clear();
        if (grouped)
            InventoryGrid.GroupStyle.Add((System.Windows.Controls.GroupStyle)Resources["DeviceGroupStyle"]);
    }

    private void InventoryGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DataContext is DiscoveryViewModel vm)
            vm.SetSelection(InventoryGrid.SelectedItems.OfType<DeviceRow>().ToList());
    }

    private void OnNodeClicked(object? sender, TopologyNode node)
    {
        // Nodes without a DeviceId are ignored.
        if (DataContext is not DiscoveryViewModel vm || node.DeviceId is not { } id) return;
        vm.SelectNode(id);
        // Bring the row selected by the view model into view.
        if (vm.SelectedDevice is { } row)
        {
            // If ScrollIntoView throws InvalidOperationException, the scroll is skipped and the
            // view model's selection stands.
            try { InventoryGrid.ScrollIntoView(row); }
            catch (System.InvalidOperationException) { }
        }
    }
}
