using System.Windows;
using Zenlavia.App.ViewModels;

namespace Zenlavia.App.Views;

public partial class CommandCentreView
{
    public CommandCentreView()
    {
        // Unloaded fires each time ShowPage swaps this cached view out.
        InitializeComponent();
        // Leaving the page deactivates its view model.
        Unloaded += (_, _) => (DataContext as CommandCentreViewModel)?.Deactivate();
    }
}
