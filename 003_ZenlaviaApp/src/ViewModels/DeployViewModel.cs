/*
 * Defines the row objects for the deploy page's grids. ParamRow holds a parameter whose Value
 * alone can be edited. TargetItem wraps a HostView with an observable selection flag. RunResultRow
 * is a per-host result that starts as "Queued" and is updated through observable properties.
 */
using Zenlavia.Core;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zenlavia.App.ViewModels;

// One editable row of the execution-parameter grid.
public sealed class ParamRow
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool Mandatory { get; init; }
    public string Value { get; set; } = "";
}

// One selectable target host, with its selection state.
public sealed partial class TargetItem : ObservableObject
{
    public TargetItem(HostView view) => View = view;
    public HostView View { get; }
    public ManagedHost Host => View.Host;
    /// <summary>
    /// The customer name is appended in parentheses, after two spaces, only when it is non-empty.
    /// </summary>
    public string Display => string.IsNullOrEmpty(View.CustomerName) ? Host.ToString() : $"{Host}  ({View.CustomerName})";
    [ObservableProperty] private bool _isSelected;
}

// One row of the live per-host run results.
public sealed partial class RunResultRow : ObservableObject
{
    public RunResultRow(ManagedHost host)
    {
        Host = host;
        // The backing fields are set directly, so construction raises no change notifications and
        // every text starts non-null.
        _status = "Queued";
        _output = "";
        _error = "";
        _duration = "";
    }

    public ManagedHost Host { get; }
    public string HostName => Host.ToString();
    [ObservableProperty] private string _status;
    [ObservableProperty] private string _output;
    [ObservableProperty] private string _error;
    [ObservableProperty] private string _duration;
}
