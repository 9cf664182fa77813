/*
 * Defines small choice records and DeviceRow, which wraps a device for the inventory list with
 * display text and a search string.
 */
namespace Zenlavia.App.ViewModels;

using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Services;

public sealed record CustomerChoice(long? Id, string Name);
public sealed record RelayChoice(ManagedHost Host, string Name);

/// <summary>One row of the device inventory, with its customer and whether it is in the host library.</summary>
public sealed class DeviceRow(Device device, string customerName, bool inLibrary)
{
    public Device Device { get; } = device;
    public string CustomerName { get; } = customerName;
    public bool InLibrary { get; } = inLibrary;

    public string InLibraryText => InLibrary ? "Yes" : "No";
    public string OnlineText => Device.Online ? "Online" : "Offline";
    /// <summary>
    /// Blank or whitespace values are shown as Unassigned or Unknown.
    /// </summary>
    public string Network => string.IsNullOrWhiteSpace(Device.Network) ? "Unassigned" : Device.Network;
    public string Category => string.IsNullOrWhiteSpace(Device.Category) ? "Unknown" : Device.Category;
    public string Summary => string.IsNullOrWhiteSpace(Device.Hostname) ? Device.Ip : Device.Hostname + " (" + Device.Ip + ")";
    /// <summary>
    /// Built once at construction in lower case, unlike the other texts, which are read fresh from
    /// Device each time.
    /// </summary>
    public string SearchText { get; } = string.Join(' ',
            device.Ip, device.Hostname, device.Mac, device.OsGuess, device.Category,
            device.OpenPorts, device.Services, device.Network, customerName).ToLowerInvariant();
}
