/*
 * Wraps a ManagedHost for editing: the constructor copies the host's fields and its RDP settings
 * into observable properties, and ToHost writes the edited values back into that same host
 * instance. The RDP user and domain are shown as one sign-in string and split again on save.
 * Choice pairs a nullable id with a display name.
 */
using Zenlavia.Core;
using Zenlavia.Data;
using Zenlavia.Discovery;
using Zenlavia.Recording;
using Zenlavia.Services;
using Zenlavia.Transfer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenlavia.App.ViewModels;

public sealed partial class HostEditor : ObservableObject
{
    public HostEditor(ManagedHost h)
    {
        Source = h;
        Name = h.Name;
        Address = h.Address;
        Protocol = h.Protocol;
        RdpPort = h.RdpPort;
        SshPort = h.SshPort;
        WinRmHttps = h.WinRmHttps;
        CustomerId = h.CustomerId;
        SiteId = h.SiteId;
        GroupId = h.GroupId;
        CredentialId = h.CredentialId;
        Folder = h.Folder;
        Tags = h.Tags;
        Favourite = h.Favourite;
        MacAddress = h.MacAddress;
        Notes = h.Notes;
        Os = h.Os;
        Rdp = ConnectionLibrary.Settings(h);
        // Domain "CORP" with user "ann" gives "CORP\ann"; an empty domain gives just "ann".
        SignInName = Rdp.Domain.Length > 0 ? Rdp.Domain + "\\" + Rdp.UserName : Rdp.UserName;
    }

    public ManagedHost Source { get; }
    public RdpSettings Rdp { get; }
    /// <summary>
    /// A host whose Id is zero counts as new.
    /// </summary>
    public bool IsNew => Source.Id == 0;

    public ManagedHost ToHost()
    {
        // Source itself is changed, not a copy, so calling ToHost alters the host passed to the
        // constructor even if the edit is later discarded.
        var h = Source;
        // Name, address, folder, tags and MAC are trimmed; Notes and Os are written unchanged.
        h.Name = Name.Trim();
        h.Address = Address.Trim();
        h.Protocol = Protocol;
        h.RdpPort = RdpPort;
        h.SshPort = SshPort;
        h.WinRmHttps = WinRmHttps;
        h.CustomerId = CustomerId;
        h.SiteId = SiteId;
        h.GroupId = GroupId;
        h.CredentialId = CredentialId;
        h.Folder = Folder.Trim();
        h.Tags = Tags.Trim();
        h.Favourite = Favourite;
        h.MacAddress = MacAddress.Trim();
        h.Notes = Notes;
        h.Os = Os;
        // The sign-in box may hold "DOMAIN\user"; SplitUser routes it to the right RDP property.
        (Rdp.UserName, Rdp.Domain) = ParallelsImport.SplitUser((SignInName ?? "").Trim(), "");
        // Runs after user and domain are set on Rdp, so the stored settings include the edited
        // sign-in.
        ConnectionLibrary.SetSettings(h, Rdp);
        return h;
    }

    /// <summary>
    /// The toolkit generates public properties with change notification from these fields; the
    /// constructor sets those properties.
    /// </summary>
    [ObservableProperty] private HostProtocol _protocol;
    [ObservableProperty] private int _rdpPort;
    [ObservableProperty] private int _sshPort;
    [ObservableProperty] private bool _winRmHttps;
    [ObservableProperty] private long? _customerId;
    [ObservableProperty] private long? _siteId;
    [ObservableProperty] private long? _groupId;
    [ObservableProperty] private long? _credentialId;
    [ObservableProperty] private bool _favourite;
    [ObservableProperty] private string _signInName = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _folder = "";
    [ObservableProperty] private string _tags = "";
    [ObservableProperty] private string _macAddress = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _os = "";
}

/// <summary>
/// Id is nullable, matching the optional long? ids above, and ToString returns Name, so a control
/// showing the item displays its name.
/// </summary>
public sealed record Choice(long? Id, string Name)
{
    public override string ToString() => Name;
}
