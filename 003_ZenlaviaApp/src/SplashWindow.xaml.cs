using Zenlavia.App.Infrastructure;

namespace Zenlavia.App;

/// <summary>Launch splash: the brand logo card shown while services start, then the
/// shell replaces it.</summary>
public partial class SplashWindow
{
    public SplashWindow()
    {
        // The logo card comes from the shared Assets/Logo.xaml dictionary.
        Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary
        { Source = new Uri("pack://application:,,,/Assets/Logo.xaml", UriKind.Absolute) });
        // The logo dictionary is merged before InitializeComponent so the XAML's resource lookups
        // for the logo card resolve.
        InitializeComponent();
    }

    /// <summary>Service-emitted progress - the splash writes it through, it does not own wording.</summary>
    public void SetStatus(string text)
    {
        StatusText.Text = text;
        // The empty Invoke at Render priority lets the new text paint while startup keeps the UI
        // thread busy. This must be called on the UI thread.
        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, () => { });
    }

    /// <summary>Shown unless started minimized; with a custom data directory only when
    /// ZENLAVIA_SHOW_SPLASH is 1.</summary>
    public static bool ShouldShow(string[] args, string dataDirEnv) =>
        !args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrEmpty(dataDirEnv) || Environment.GetEnvironmentVariable("ZENLAVIA_SHOW_SPLASH") == "1");
}
