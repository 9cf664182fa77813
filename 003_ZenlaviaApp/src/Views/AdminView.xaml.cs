using System.Windows;
using Zenlavia.App.ViewModels;
using UserControl = System.Windows.Controls.UserControl;

namespace Zenlavia.App.Views;

public partial class AdminView
{
    public AdminView()
    {
        InitializeComponent();
        // Leaving the page deactivates its view model. A cached view can unload and load again
        // more than once.
        Unloaded += (_, _) => (DataContext as AdminViewModel)?.Deactivate();
        SysScroll.PreviewMouseWheel += OnSysScrollWheel;
    }

    /// <summary>
    /// Relay the environment card's wheel to the page: the nested app DataGrid
    /// otherwise intercepts it. Events from the grid itself are left to it.
    /// </summary>
    private void OnSysScrollWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Walk up from the source: anything inside the grid keeps its own scrolling;
        // everything else scrolls the page.
        for (var n = e.OriginalSource as System.Windows.DependencyObject; n is not null;
             n = System.Windows.Media.VisualTreeHelper.GetParent(n))
        {
            // The walk stops at SysScroll, so only ancestors inside the card are checked.
            if (ReferenceEquals(n, AppsGrid)) return;
            if (ReferenceEquals(n, SysScroll)) break;
        }
        // Delta is positive when wheeling up, about 120 per notch, so subtracting scrolls the page
        // the same way.
        SysScroll.ScrollToVerticalOffset(SysScroll.VerticalOffset - e.Delta);
        e.Handled = true;
    }
}
