/*
 * Passes the hosts selected in the targets list to the monitoring view model as its current
 * targets.
 */
using System.Linq;
using System.Windows.Controls;
using Zenlavia.App.ViewModels;

namespace Zenlavia.App.Views;

public partial class MonitoringView : UserControl
{
    public MonitoringView()
    {
        InitializeComponent();
    }

    private void TargetsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MonitoringViewModel vm)
            vm.SetTargets(TargetsList.SelectedItems.OfType<Zenlavia.Services.HostView>().ToList());
    }
}
