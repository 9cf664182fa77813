/*
 * Calls Deactivate on the events view model whenever this view is unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using Zenlavia.App.ViewModels;

namespace Zenlavia.App.Views;

public partial class EventsView : UserControl
{
    public EventsView()
    {
        InitializeComponent();
        Unloaded += (_, _) =>
        {
            if (DataContext is EventsViewModel vm) vm.Deactivate();
        };
    }
}
