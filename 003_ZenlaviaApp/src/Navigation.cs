/*
 * Describes sidebar navigation entries and their grouping. Each `NavItem` carries its title,
 * glyph, group, order and view-model type, plus a settable `Instance` for the page view model.
 * `NavGroups` maps known titles to one of three groups and ranks the groups in the sidebar.
 */
using Zenlavia.App.Infrastructure;

namespace Zenlavia.App;

public sealed class NavItem
{
    public NavItem(string title, string glyph, string group, Type viewModelType, int order = 0)
    {
        Title = title; Glyph = glyph; Group = group; Order = order; ViewModelType = viewModelType;
    }
    public string Title { get; }
    public string Glyph { get; }
    public string Group { get; }
    public int Order { get; }
    /// <summary>
    /// Computed on each read from the group name through `NavGroups.OrderOf`.
    /// </summary>
    public int GroupOrder => NavGroups.OrderOf(Group);
    public Type ViewModelType { get; }
    public PageViewModel? Instance { get; set; }
}

public static class NavGroups
{
    public const string Workspace = "Workspace";
    public const string Operations = "Operations";
    public const string Management = "Management";
    private static readonly string[] Order = [Workspace, Operations, Management];
    /// <summary>
    /// An unknown group gives `IndexOf` −1, which `Math.Max` raises to 0, so "Other" ranks with
    /// Workspace.
    /// </summary>
    public static int OrderOf(string group) => Math.Max(0, Array.IndexOf(Order, group));

    /// <summary>
    /// Matching is exact and case-sensitive, and any title not listed falls to Management.
    /// </summary>
    public static string For(string title) => title switch
    {
        "Dashboard" or "Connections" or "Sessions" or "Files" => Workspace,
        "Command Centre" or "Network Discovery" or "Monitoring" or "Event Viewer" => Operations,
        _ => Management
    };
}
