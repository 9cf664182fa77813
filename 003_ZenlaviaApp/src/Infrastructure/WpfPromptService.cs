/*
 * Builds modal WPF dialogs in code: a single-field text or password prompt, and a confirmation
 * window that lists targets and can demand a typed phrase. The confirmation service queues
 * ConfirmWindow onto the UI dispatcher, shows it owned by the main window and turns the dialog
 * result plus the typed phrase into a ConfirmationResponse. DialogChrome supplies the shared
 * right-aligned button row used by both windows.
 */
using System.Windows;
using System.Windows.Controls;
using Zenlavia.Core;

namespace Zenlavia.App.Infrastructure;

/// <summary>Small owned dialogs with shared shell styling.</summary>
internal static class DialogChrome
{
    /// <summary>
    /// Produces a non-resizable window that keeps a fixed width, grows in height to fit its
    /// content, centres on its owner and stays out of the taskbar.
    /// </summary>
    public static Window Create(string title, double width)
    {
        var window = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = (System.Windows.Media.Brush)Application.Current.Resources["Surface"],
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 13
        };
        return window;
    }

    /// <summary>
    /// Buttons are added in argument order, so the first one passed appears leftmost; the top
    /// margin separates the row from the content above.
    /// </summary>
    public static StackPanel Buttons(params Button[] buttons)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        foreach (var b in buttons) panel.Children.Add(b);
        return panel;
    }
}

/// <summary>Single-field prompt dialog.</summary>
public sealed class PromptWindow : Window
{
    /// <summary>
    /// Both input controls are built up front, but the constructor adds only the one matching the
    /// password flag.
    /// </summary>
    private readonly System.Windows.Controls.TextBox _text = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly System.Windows.Controls.PasswordBox _pass = new() { Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Remembered so that Value reads from the same control that was shown.
    /// </summary>
    private readonly bool _password;

    public PromptWindow(string title, string label, string initial, bool password)
    {
        _password = password;
        Title = title; Width = 420; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 13;
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Style = (Style)Application.Current.Resources["AccentButton"] };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        // Setting DialogResult on a modal window closes it and makes ShowDialog return true;
        // Cancel relies on IsCancel, so Esc and the Cancel button both close with false.
        ok.Click += (_, _) => DialogResult = true;
        _text.Text = initial;

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(password ? _pass : _text);
        panel.Children.Add(DialogChrome.Buttons(ok, cancel));
        Content = panel;
        // Focus is deferred to Loaded because the controls are not yet in a shown window during
        // construction; SelectAll lets typing replace the initial text.
        Loaded += (_, _) => { if (password) _pass.Focus(); else { _text.Focus(); _text.SelectAll(); } };
    }

    /// <summary>
    /// Reads the password box when the prompt was built for a password, otherwise the text box.
    /// </summary>
    public string Value => _password ? _pass.Password : _text.Text;
}

/// <summary>Types-to-confirm dialog for high-impact local/remote disruption.</summary>
public sealed class ConfirmWindow : Window
{
    private readonly System.Windows.Controls.TextBox _phrase = new() { Margin = new Thickness(0, 4, 0, 0), FontSize = 14 };

    public ConfirmWindow(ConfirmationRequest r)
    {
        // Disruptive and Change each get their own title, and any other danger level falls back to
        // plain "Confirm".
        Title = r.Danger == DangerLevel.Disruptive ? "Confirm disruptive action" :
            r.Danger == DangerLevel.Change ? "Confirm change" : "Confirm";
        Width = 520; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 13;
        var theme = Application.Current.Resources;

        var panel = new StackPanel { Margin = new Thickness(20) };
        var banner = new Border
        {
            Background = (System.Windows.Media.Brush)theme[r.Danger == DangerLevel.Disruptive ? "DangerSoft" : "WarningSoft"],
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
            Child = new TextBlock
            {
                Text = r.Danger == DangerLevel.Disruptive
                    ? "This action can interrupt users or services."
                    : "This action changes the target system.",
                Foreground = (System.Windows.Media.Brush)theme[r.Danger == DangerLevel.Disruptive ? "Danger" : "Warning"],
                FontWeight = System.Windows.FontWeights.SemiBold
            }
        };
        panel.Children.Add(banner);
        panel.Children.Add(new TextBlock { Text = r.Title, FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold,
                                           Margin = new Thickness(0, 12, 0, 4), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = r.Details, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)theme["Muted"] });

        // Targets list, scrollable so a large scope does not blow the dialog up.
        panel.Children.Add(new TextBlock { Text = $"Targets ({r.Targets.Count}):", Margin = new Thickness(0, 12, 0, 2),
                                           FontWeight = System.Windows.FontWeights.SemiBold });
        // MaxHeight 160 with an automatic vertical scrollbar keeps a long target list from
        // stretching the dialog; targets are joined one per line.
        panel.Children.Add(new Border
        {
            BorderBrush = (System.Windows.Media.Brush)theme["BorderBrush"], BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), MaxHeight = 160,
            Child = new ScrollViewer { Content = new TextBlock { Text = string.Join(Environment.NewLine, r.Targets), Margin = new Thickness(8),
                                                                  FontFamily = new System.Windows.Media.FontFamily("Consolas") },
                                       VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        });

        // Enter triggers Run or Continue only when no phrase is required, so pressing Enter cannot
        // skip the typed confirmation.
        var ok = new Button
        {
            Content = r.Danger == DangerLevel.Disruptive ? "Run" : "Continue", MinWidth = 90,
            IsDefault = r.RequiredPhrase is null,
            Style = (Style)theme[r.Danger == DangerLevel.Disruptive ? "DangerButton" : "AccentButton"]
        };
        var cancel = new Button { Content = "Cancel", MinWidth = 90, IsCancel = true };
        ok.Click += (_, _) => DialogResult = true;

        // When a phrase is required, the OK button starts disabled and is enabled only while the
        // trimmed input matches the phrase ignoring case; for example, a phrase of "restart" is
        // matched by " RESTART ".
        if (r.RequiredPhrase is not null)
        {
            // With more than 10 targets the prompt asks for the number held in RequiredPhrase;
            // otherwise it quotes the phrase to type.
            panel.Children.Add(new TextBlock
            {
                Text = r.Targets.Count > 10
                    ? $"This affects {r.Targets.Count} targets. Type the number {r.RequiredPhrase} to confirm:"
                    : $"Type \"{r.RequiredPhrase}\" to confirm:",
                Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(_phrase);
            ok.IsEnabled = false;
            _phrase.TextChanged += (_, _) =>
                ok.IsEnabled = string.Equals(_phrase.Text.Trim(), r.RequiredPhrase,
                    StringComparison.OrdinalIgnoreCase);
            // Puts the caret in the phrase box as soon as the window appears, so the user can
            // start typing without clicking first.
            Loaded += (_, _) => _phrase.Focus();
        }

        panel.Children.Add(DialogChrome.Buttons(ok, cancel));
        Content = panel;
    }

    /// <summary>
    /// Returns the raw, untrimmed text; it stays empty when no phrase box was added to the window.
    /// </summary>
    public string Phrase => _phrase.Text;
}

/// <summary>
/// Implements the app's confirmation contract with WPF dialogs. Operations call
/// this from worker threads, so it marshals onto the UI dispatcher.
/// </summary>
public sealed class WpfConfirmationService : IConfirmationService
{
    /// <summary>
    /// The dialog is queued onto the UI dispatcher, so this can be awaited from a worker thread,
    /// and the returned task completes only after the user closes the window.
    /// </summary>
    public Task<ConfirmationResponse> ConfirmAsync(ConfirmationRequest request, CancellationToken ct = default)
    {
        return Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var window = new ConfirmWindow(request) { Owner = Application.Current.MainWindow };
            // Closing the window any way other than OK yields the shared Declined response; OK
            // yields an accepted response carrying the typed phrase.
            return window.ShowDialog() == true
                ? new ConfirmationResponse(true, window.Phrase)
                : ConfirmationResponse.Declined;
        }).Task;
    }
}
