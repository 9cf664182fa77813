using Zenlavia.Core;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zenlavia.App.Infrastructure;

/// <summary>
/// Base for every page's view-model: busy/status state plus the one wrapper that turns a
/// service call's outcome into a consistent status-bar message.
/// </summary>
public abstract partial class PageViewModel : ObservableObject
{
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _statusIsError;

    /// <summary>
    /// Reads the composition root, so pages can only be built after AppServices.Start.
    /// </summary>
    protected static AppServices S => AppServices.Current;

    /// <summary>Called when the page is shown. Pages with shared cached state reload here.</summary>
    public virtual Task OnActivatedAsync() => Task.CompletedTask;

    /// <summary>Run an async service call with the busy/status wiring and error translation.</summary>
    protected async Task RunAsync(Func<Task> work, string? busyText = null)
    {
        Busy = true;
        StatusIsError = false;
        if (busyText != null) Status = busyText;
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not shown as an error and is not logged.
            Status = "Cancelled.";
        }
        catch (Exception ex) when (ex is RemoteOperationException or ArgumentException
            or InvalidOperationException or FormatException or UnauthorizedAccessException
            or IOException or NotSupportedException or RecordingNotAllowedException)
        {
            Status = Redactor.Redact(ex.Message);
            StatusIsError = true;
            AppLog.Warn($"{GetType().Name}: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Anything else is logged in full but still shown redacted, so the page stays usable.
            AppLog.Error("Unexpected error", ex);
            Status = "Unexpected error: " + Redactor.Redact(ex.Message);
            StatusIsError = true;
        }
        finally
        {
            // Cleared on every path, including cancellation.
            Busy = false;
        }
    }

    /// <summary>
    /// Translate a safety-gate outcome into the status bar. Returns whether it actually ran.
    /// After execution a remote result is checked too, so a failed command lands in the
    /// status bar.
    /// </summary>
    protected bool Report<T>(GateOutcome<T> o, string? success = null)
    {
        // Only Failed counts as an error; other non-Executed outcomes show their message
        // without error styling.
        StatusIsError = o.Status is GateStatus.Failed;
        Status = o.Status switch
        {
            GateStatus.Executed => success ?? "Done.",
            GateStatus.Cancelled => "Cancelled.",
            _ => o.Message,
        };
        // A command that ran but failed remotely overrides the gate message with its stderr and
        // reports false.
        if (o.Executed && o.Value is RemoteResult r && !r.Ok)
        {
            Status = r.StdErr;
            StatusIsError = true;
            return false;
        }
        return o.Executed;
    }
}

/// <summary>A page that keeps one view for its lifetime (its live sessions must not be torn down),
/// so the shell hosts it outside PageHost instead of re-templating it.</summary>
public interface IPersistentPage { }
