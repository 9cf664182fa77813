using System.Windows;
using Microsoft.Win32;

namespace Zenlavia.App.Infrastructure;

/// <summary>
/// Swaps the light and dark theme resource dictionaries at runtime according to the user
/// setting, and follows system changes while the setting is "system".
/// </summary>
public static class ThemeService
{
    public const string SettingKey = "ui.theme";

    /// <summary>Every gradient key the two theme dictionaries define.</summary>
    public static readonly string[] GradientKeys =
    {
        "PageBackground", "RadialGlow", "CardGradient", "HeroGradient", "ButtonGradient",
        "NavSelectedGradient", "StatusOkGradient", "StatusWarnGradient", "StatusBadGradient"
    };

    private static string _mode = "system";
    private static ResourceDictionary? _current;
    private static ResourceDictionary? _flat;

    /// <summary>Plain brushes replacing the gradients under forced high contrast.</summary>
    private static ResourceDictionary BuildFlat()
    {
        var flat = new ResourceDictionary();
        foreach (var key in GradientKeys)
            flat[key] = key switch
            {
                "PageBackground" => SystemColors.WindowBrush,
                "CardGradient" => SystemColors.ControlBrush,
                "HeroGradient" or "ButtonGradient" => SystemColors.HighlightBrush,
                "RadialGlow" or "NavSelectedGradient" or "StatusOkGradient"
                    or "StatusWarnGradient" or "StatusBadGradient" => System.Windows.Media.Brushes.Transparent,
                _ => SystemColors.WindowBrush
            };
        return flat;
    }

    public static string Mode => _mode;

    public static string Normalise(string? setting)
        => setting?.Trim().ToLowerInvariant() switch
        {
            "light" => "light",
            "dark" => "dark",
            _ => "system"
        };

    /// <summary>
    /// Only an explicit "light" or "dark" ignores the system; anything else, including null or
    /// unknown text, follows systemIsLight.
    /// </summary>
    public static string Resolve(string? setting, bool systemIsLight) => Normalise(setting) switch
    {
        "light" => "light",
        "dark" => "dark",
        _ => systemIsLight ? "light" : "dark"
    };

    /// <summary>
    /// A missing value defaults to 1 and any read failure returns true, so light is the fallback;
    /// only a stored 0 means dark.
    /// </summary>
    public static bool SystemIsLight()
    {
        try
        {
            var v = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1);
            return !(v is int i && i == 0);
        }
        catch { return true; }
    }

    /// <summary>Apply at startup, then follow OS changes while a theme of "system" is selected.</summary>
    public static void Initialise(string? setting)
    {
        // The handler is attached on every call, so calling Initialise more than once stacks
        // duplicate handlers. The event can fire off the UI thread, hence the dispatcher hop
        // before touching resources.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Re-checking _mode inside the handler means a later switch to light or dark stops OS
            // changes taking effect without unsubscribing.
            if (_mode == "system" && e.Category == UserPreferenceCategory.General)
                Application.Current?.Dispatcher.BeginInvoke(() => Apply(_mode));
        };
        Apply(setting);
    }

    public static void Apply(string? setting)
    {
        _mode = Normalise(setting);
        // Resolve runs on the already-normalised mode, so the registry read matters only when the
        // mode is "system".
        var name = Resolve(_mode, SystemIsLight()) == "dark" ? "Dark" : "Light";
        var rd = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/{name}.xaml", UriKind.Absolute)
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        if (_current is not null) merged.Remove(_current);
        // Inserting at index 0 puts the theme first among merged dictionaries, so later
        // dictionaries, including the high-contrast overlay, override its keys.
        merged.Insert(0, rd);
        _current = rd;

        // High contrast overrides every colour: gradients become plain system brushes.
        if (_flat is not null) { merged.Remove(_flat); _flat = null; }
        if (SystemParameters.HighContrast)
        {
            _flat = BuildFlat();
            // Added last so its plain brushes win over the same gradient keys in the theme
            // dictionary.
            merged.Add(_flat);
        }
    }
}
