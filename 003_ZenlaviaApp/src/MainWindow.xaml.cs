using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using Zenlavia.App.Infrastructure;
using Zenlavia.App.ViewModels;
using Zenlavia.Core;
using Binding = System.Windows.Data.Binding;
using MessageBox = System.Windows.MessageBox;

namespace Zenlavia.App;

public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // Fit the window to the working area so a monitor at a non-default DPI can't open
        // it larger than the visible screen.
        var wa = SystemParameters.WorkArea;
        // WorkArea is in device-independent units, and the 40-unit margin keeps the window edges
        // inside it.
        Width = Math.Min(Width, wa.Width - 40);
        Height = Math.Min(Height, wa.Height - 40);
        var vm = new MainViewModel();
        DataContext = vm;
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Current)) ShowPage(vm.Current); };
        // The constructor already selected the first page before this handler existed, so it is
        // shown explicitly here.
        ShowPage(vm.Current);

        // Transfer chip: count + MB/s across running transfers, polled at 1.5s.
        var chipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        chipTimer.Tick += (_, _) => vm.RefreshTransferChip();
        chipTimer.Start();

        // Hotkeys: Ctrl+K focuses the dashboard quick box from anywhere; F11 toggles full
        // screen while the Sessions page is active; Escape exits full screen.
        PreviewKeyDown += (_, e) =>
        {
            // Modifiers must be exactly Ctrl, so Ctrl+Shift+K is ignored. The hotkey is blocked in
            // full screen because it would navigate away from Sessions.
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control && !_immersive)
            {
                vm.Navigate<DashboardViewModel>();
                e.Handled = true;
                // Focus is deferred until the dashboard view placed in PageHost has been laid out.
                // If QuickBox isn't found, nothing happens.
                Dispatcher.BeginInvoke(() =>
                {
                    var host = PageHost.Content as FrameworkElement;
                    var box = host?.FindName("QuickBox") as System.Windows.Controls.TextBox;
                    if (box is not null) { box.Focus(); box.SelectAll(); }
                }, DispatcherPriority.Input);
            }
            else if (e.Key == Key.F11 && vm.IsSessionsActive
                     && vm.Sessions.FullScreenCommand.CanExecute(null))
            {
                vm.Sessions.FullScreenCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _immersive) { vm.Sessions.FullScreenCommand.Execute(null); e.Handled = true; }
        };
    }

    /// <summary>True while the window owns the full screen (taskbar hidden, edge to edge).</summary>
    public bool IsImmersive => _immersive;

    private WindowState _beforeState;
    private System.Windows.Rect _beforeBounds;
    private bool _immersive;

    /// <summary>Covers the full screen top to bottom, above the taskbar - F11-style, the
    /// shell's own chrome hides - and restores windowed state afterwards.</summary>
    public void SetImmersive(bool on)
    {
        // This guard stops a second "on" call from overwriting the saved windowed bounds with
        // full-screen ones.
        if (on == _immersive) return;
        _immersive = on;

        var vis = on ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        SidebarPanel.Visibility = vis;
        TopBar.Visibility = vis;
        StatusBar.Visibility = vis;
        // Grid columns hold slack: collapsing the panel alone leaves a 220px void beside
        // the canvas. Release the column to 0 and drop the pane margin so full screen is really full.
        SidebarColumn.Width = on ? new System.Windows.GridLength(0) : new System.Windows.GridLength(220);
        SessionsPane.Margin = on ? new System.Windows.Thickness(0) : new System.Windows.Thickness(20, 16, 20, 8);
        SessionsPane.SetImmersive(on);

        if (on)
        {
            _beforeState = WindowState;
            // When the window is maximized or minimized, Left/Top/Width/Height don't describe the
            // normal window, so RestoreBounds is saved instead.
            _beforeBounds = WindowState == WindowState.Normal
                ? new System.Windows.Rect(Left, Top, Width, Height) : RestoreBounds;
            // A maximized window ignores explicit bounds, so the state is set to Normal before
            // positioning.
            WindowState = WindowState.Normal;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            // Covers exactly the monitor the window was on. Screen works in physical pixels, so the
            // saved bounds (DIPs) are scaled first.
            var m = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            var screen = Screen.FromRectangle(new System.Drawing.Rectangle((int)(_beforeBounds.X * m.DpiScaleX), (int)(_beforeBounds.Y * m.DpiScaleY),
                Math.Max(1, (int)(_beforeBounds.Width * m.DpiScaleX)), Math.Max(1, (int)(_beforeBounds.Height * m.DpiScaleY))));
            // Screen bounds are physical pixels and WPF uses DIPs. For example, 2560 px at scale
            // 1.5 gives a width of about 1706.7.
            Left = screen.Bounds.Left / m.DpiScaleX;
            Top = screen.Bounds.Top / m.DpiScaleY;
            Width = screen.Bounds.Width / m.DpiScaleX;
            Height = screen.Bounds.Height / m.DpiScaleY;
            // Topmost keeps the window above the taskbar.
            Topmost = true;
        }
        else
        {
            Topmost = false;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            // Bounds are applied in Normal state first, so a maximized window later restores to
            // its old normal rectangle.
            WindowState = WindowState.Normal;
            Left = _beforeBounds.X; Top = _beforeBounds.Y;
            Width = _beforeBounds.Width; Height = _beforeBounds.Height;
            WindowState = _beforeState;
        }
    }

    public MainViewModel ViewModel => (MainViewModel)DataContext;

    private void ToggleTheme_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Toggles the EFFECTIVE theme: when following the system this flips it to the
        // opposite fixed mode.
        var next = ThemeService.Resolve(ThemeService.Mode, ThemeService.SystemIsLight()) == "dark" ? "light" : "dark";
        // A failed save is only logged, and the theme still changes for this session.
        try { AppServices.Current.Ws.Repo.SetSetting("ui.theme", next); }
        catch (Exception ex) { AppLog.Error("Saving theme failed", ex); }
        ThemeService.Apply(next);
    }

    private readonly Dictionary<PageViewModel, System.Windows.FrameworkElement> _views = new();

    private void ShowPage(PageViewModel? page)
    {
        // Persistent pages keep their own view across navigation; all others get a cached view here.
        if (page is null || page is IPersistentPage) { PageHost.Content = null; return; }
        if (!_views.TryGetValue(page, out var view))
        {
            view = ViewLocator.Create(page);
            view.DataContext = page;
            _views[page] = view;
        }
        PageHost.Content = view;
    }
}
