namespace Zenlavia.App.ViewModels
{
    /// <summary>A network adapter as a display row.</summary>
    public sealed record AdapterRow(string Description, string Mac, string Addresses, string Gateways, string Dns, string Dhcp);
}
