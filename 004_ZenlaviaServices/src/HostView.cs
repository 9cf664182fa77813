using Zenlavia.Core;

namespace Zenlavia.Services;

/// One row of the inventory grid, with its group path flattened for display/sorting/search.
public sealed record HostView(
    ManagedHost Host, string CustomerName, string SiteName, string GroupName)
{
    /// One lowercase bag the inventory search matches against — every relevant axis joined
    /// by spaces in a single string.
    public string SearchText { get; } = string.Join(' ',
        Host.Name, Host.Address, Host.Tags, Host.Folder,
        CustomerName, SiteName, GroupName, Host.Os).ToLowerInvariant();
}
