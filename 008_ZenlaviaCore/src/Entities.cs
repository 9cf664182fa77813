/*
 * Declares the persisted record types and the attribute that names the table for each one. Each
 * class tagged with Table is a flat set of settable properties with an Id and implements IEntity.
 * Links between records are plain long or nullable long id properties rather than object
 * references, and times are unix milliseconds. Creation timestamps default to Time.NowMs, which
 * reads the overridable clock in Time, so tests can fix them. A nullable id marks a link that may
 * be absent.
 */
namespace Zenlavia.Core;

/// <summary>
/// Applies to classes only; the single constructor argument is the table name, exposed through
/// Name.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TableAttribute : Attribute
{
    public TableAttribute(string name) => Name = name;
    public string Name { get; }
}

[Table("customers")]
public sealed class Customer : IEntity
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public bool ProductionLock { get; set; }
    /// <summary>
    /// RecordingNotice starts true and RecordingPolicy starts null, so a new customer has the
    /// notice on and no policy set.
    /// </summary>
    public bool RecordingNotice { get; set; } = true;
    public RecordingPolicy? RecordingPolicy { get; set; }
    /// <summary>
    /// A newly constructed customer gets 90 unless the caller assigns another value.
    /// </summary>
    public int RetentionDays { get; set; } = 90;
    public string Notes { get; set; } = "";
    /// <summary>
    /// The initializer runs for every constructed instance, not once per type, so customers created
    /// a second apart get different values.
    /// </summary>
    public long CreatedMs { get; set; } = Time.NowMs;
    public override string ToString() => Name;
}

[Table("sites")]
public sealed class Site : IEntity
{
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Network { get; set; } = "";
    public override string ToString() => Name;
}

[Table("host_groups")]
public sealed class HostGroup : IEntity
{
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public long? SiteId { get; set; }
    public string Name { get; set; } = "";
    public override string ToString() => Name;
}

/// <summary>
/// Unlike the classes around it, this has no Table attribute and no Id, and it does not implement
/// IEntity.
/// </summary>
public sealed class RdpSettings
{
    /// <summary>
    /// Width and Height start at 0. Smart sizing, clipboard and printer redirection, auto reconnect
    /// and NLA start true, and ColorDepth starts at 32.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public bool SmartSizing { get; set; } = true;
    public bool MultiMonitor { get; set; }
    public bool FullScreen { get; set; }
    public bool RedirectClipboard { get; set; } = true;
    public bool RedirectDrives { get; set; }
    public bool SendDrive { get; set; }
    public bool RedirectPrinters { get; set; } = true;
    public bool RedirectSmartCards { get; set; }
    public bool RedirectPorts { get; set; }
    public bool RedirectDevices { get; set; }
    public int AudioMode { get; set; }
    public int ColorDepth { get; set; } = 32;
    public string Gateway { get; set; } = "";
    public bool AutoReconnect { get; set; } = true;
    public bool RequireNla { get; set; } = true;
    public string UserName { get; set; } = "";
    public string Domain { get; set; } = "";
    public long? GatewayCredentialId { get; set; }
    public bool AdminSession { get; set; }
}

[Table("hosts")]
public sealed class ManagedHost : IEntity
{
    public long Id { get; set; }
    /// <summary>
    /// CustomerId, SiteId and GroupId are all nullable, so a host can exist without a customer,
    /// site or group. By contrast, Site and HostGroup require a CustomerId.
    /// </summary>
    public long? CustomerId { get; set; }
    public long? SiteId { get; set; }
    public long? GroupId { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public HostProtocol Protocol { get; set; }
    /// <summary>
    /// Both ports are set on every host, 3389 and 22 by default, whatever Protocol holds.
    /// </summary>
    public int RdpPort { get; set; } = 3389;
    public int SshPort { get; set; } = 22;
    public bool WinRmHttps { get; set; }
    public string Os { get; set; } = "";
    public string Tags { get; set; } = "";
    public string Folder { get; set; } = "";
    public long? CredentialId { get; set; }
    public bool Favourite { get; set; }
    public string MacAddress { get; set; } = "";
    public string Notes { get; set; } = "";
    public string RdpSettingsJson { get; set; } = "";
    public long? LastConnectedMs { get; set; }
    public long CreatedMs { get; set; } = Time.NowMs;
    /// <summary>
    /// Falls back to Address when Name is null or empty, so a host added by address alone still
    /// shows a label.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Name) ? Address : Name;
}

[Table("credentials")]
public sealed class CredentialRecord : IEntity
{
    public long Id { get; set; }
    public long? CustomerId { get; set; }
    public string Name { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Domain { get; set; } = "";
    public CredentialKind Kind { get; set; }
    /// <summary>
    /// Cipher and Nonce start as empty arrays rather than null, so reading a new record yields
    /// zero-length data instead of a null.
    /// </summary>
    public byte[] Cipher { get; set; } = Array.Empty<byte>();
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    public long CreatedMs { get; set; } = Time.NowMs;
    /// <summary>
    /// A backslash joins the parts only when Domain is set. Domain "CORP" with UserName "admin"
    /// gives CORP\admin, while an empty domain gives just admin.
    /// </summary>
    public string Display => string.IsNullOrEmpty(Domain) ? UserName : Domain + "\\" + UserName;
    public override string ToString() => Name + " (" + Display + ")";
}

[Table("technicians")]
public sealed class Technician : IEntity
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public bool Active { get; set; } = true;
    public override string ToString() => Name;
}

[Table("customer_technicians")]
public sealed class CustomerTechnician : IEntity
{
    /// <summary>
    /// Each row pairs one customer id with one technician id; nothing here stops the same pair from
    /// appearing twice.
    /// </summary>
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public long TechnicianId { get; set; }
}

[Table("sessions")]
public sealed class SessionRecord : IEntity
{
    public long Id { get; set; }
    public long? HostId { get; set; }
    public long? CustomerId { get; set; }
    public long? TechnicianId { get; set; }
    public string HostName { get; set; } = "";
    public string Kind { get; set; } = "rdp";
    public long StartMs { get; set; } = Time.NowMs;
    public long? EndMs { get; set; }
    public string Outcome { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// An open session, where EndMs is null, reports 0. Otherwise it reports the difference, so
    /// StartMs 1000 and EndMs 4500 give 3500.
    /// </summary>
    public long DurationMs => (EndMs ?? StartMs) - StartMs;
}

[Table("notes")]
public sealed class Note : IEntity
{
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public long? HostId { get; set; }
    public long? TechnicianId { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public long CreatedMs { get; set; } = Time.NowMs;
}

[Table("documents")]
public sealed class CustomerDocument : IEntity
{
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string AttachmentPath { get; set; } = "";
    public long UpdatedMs { get; set; } = Time.NowMs;
}

[Table("commands")]
public sealed class SavedCommand : IEntity
{
    public long Id { get; set; }
    public long? CustomerId { get; set; }
    public string Name { get; set; } = "";
    public string Collection { get; set; } = "General";
    public string Description { get; set; } = "";
    public string ScriptPs { get; set; } = "";
    public string ScriptSh { get; set; } = "";
    /// <summary>
    /// Saved commands default to Change, whereas CommandRun leaves Danger at the enum's default
    /// value.
    /// </summary>
    public DangerLevel Danger { get; set; } = DangerLevel.Change;
    public bool BuiltIn { get; set; }
    public override string ToString() => Name;
}

[Table("command_runs")]
public sealed class CommandRun : IEntity
{
    public long Id { get; set; }
    public string CommandName { get; set; } = "";
    public string Script { get; set; } = "";
    public string Parameters { get; set; } = "";
    public DangerLevel Danger { get; set; }
    public long? TechnicianId { get; set; }
    public long StartMs { get; set; } = Time.NowMs;
    public long? EndMs { get; set; }
    /// <summary>
    /// The three counts are independent integers; nothing here keeps SuccessCount plus FailCount
    /// equal to TargetCount.
    /// </summary>
    public int TargetCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
}

[Table("command_results")]
public sealed class CommandResult : IEntity
{
    public long Id { get; set; }
    public long RunId { get; set; }
    public long? HostId { get; set; }
    public string HostName { get; set; } = "";
    public bool Ok { get; set; }
    public string Output { get; set; } = "";
    public string Error { get; set; } = "";
    /// <summary>
    /// Unlike in SessionRecord, DurationMs here is a stored value set by whoever writes the row,
    /// not computed from start and end times.
    /// </summary>
    public long DurationMs { get; set; }
}

[Table("transfers")]
public sealed class TransferRecord : IEntity
{
    public long Id { get; set; }
    public string SourceUri { get; set; } = "";
    public string DestUri { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Transferred and Size are stored separately, and nothing here caps Transferred at Size.
    /// </summary>
    public long Transferred { get; set; }
    public TransferState State { get; set; }
    public string Error { get; set; } = "";
    public string Hash { get; set; } = "";
    public bool Verified { get; set; }
    public long StartMs { get; set; } = Time.NowMs;
    public long? EndMs { get; set; }
}

[Table("scans")]
public sealed class ScanRecord : IEntity
{
    public long Id { get; set; }
    public long? CustomerId { get; set; }
    public string Range { get; set; } = "";
    public int Addresses { get; set; }
    public int Found { get; set; }
    public long StartMs { get; set; } = Time.NowMs;
    public long? EndMs { get; set; }
}

[Table("devices")]
public sealed class Device : IEntity
{
    public long Id { get; set; }
    public long? CustomerId { get; set; }
    public long? SiteId { get; set; }
    public long? HostId { get; set; }
    public string Ip { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string Mac { get; set; } = "";
    public string OsGuess { get; set; } = "";
    /// <summary>
    /// Category starts as the text Unknown rather than empty.
    /// </summary>
    public string Category { get; set; } = "Unknown";
    public string OpenPorts { get; set; } = "";
    public bool OsConfirmed { get; set; }
    public string Services { get; set; } = "";
    public string Network { get; set; } = "";
    public string Gateway { get; set; } = "";
    /// <summary>
    /// FirstSeenMs and LastSeenMs each read the clock separately at construction, so they can
    /// differ by a millisecond if the clock moves between the two reads.
    /// </summary>
    public long FirstSeenMs { get; set; } = Time.NowMs;
    public long LastSeenMs { get; set; } = Time.NowMs;
    public bool Online { get; set; }
}

[Table("power_ops")]
public sealed class PowerOperation : IEntity
{
    public long Id { get; set; }
    public long? HostId { get; set; }
    public string HostName { get; set; } = "";
    public long? CustomerId { get; set; }
    public string Action { get; set; } = "";
    public long RequestedMs { get; set; } = Time.NowMs;
    public long? CompletedMs { get; set; }
    /// <summary>
    /// State is free text that starts as Requested, not an enum, so any string can be stored in it.
    /// </summary>
    public string State { get; set; } = "Requested";
    public string Detail { get; set; } = "";
    public long? TechnicianId { get; set; }
}

[Table("schedules")]
public sealed class Schedule : IEntity
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "power";
    public long? CustomerId { get; set; }
    public string Payload { get; set; } = "";
    /// <summary>
    /// All target host ids are held together in one string property rather than a list.
    /// </summary>
    public string TargetHostIds { get; set; } = "";
    public long RunAtMs { get; set; }
    public Recurrence Recurrence { get; set; }
    public bool Enabled { get; set; } = true;
    public long? LastRunMs { get; set; }
    /// <summary>
    /// The three Approved fields are plain strings and are all empty on a new schedule.
    /// </summary>
    public string ApprovedHash { get; set; } = "";
    public string ApprovedParameters { get; set; } = "";
    public string ApprovedBy { get; set; } = "";
}

[Table("monitors")]
public sealed class MonitorDefinition : IEntity
{
    public long Id { get; set; }
    public long HostId { get; set; }
    public long? CustomerId { get; set; }
    public MonitorKind Kind { get; set; }
    public string Target { get; set; } = "";
    /// <summary>
    /// IntervalSec starts at 60 and LastState at -1. LastCheckMs stays null until something assigns
    /// it.
    /// </summary>
    public int IntervalSec { get; set; } = 60;
    public bool Enabled { get; set; } = true;
    public double Threshold { get; set; }
    public int LastState { get; set; } = -1;
    public long? LastCheckMs { get; set; }
}

[Table("monitor_samples")]
public sealed class MonitorSample : IEntity
{
    public long Id { get; set; }
    public long MonitorId { get; set; }
    /// <summary>
    /// The sample time is taken from the clock when the sample object is created, unless it is
    /// assigned afterwards.
    /// </summary>
    public long Ms { get; set; } = Time.NowMs;
    public bool Ok { get; set; }
    public string Value { get; set; } = "";
}

[Table("notifications")]
public sealed class AppNotification : IEntity
{
    public long Id { get; set; }
    public long? CustomerId { get; set; }
    public Severity Severity { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public bool Read { get; set; }
    public long Ms { get; set; } = Time.NowMs;
}

[Table("recordings")]
public sealed class RecordingRecord : IEntity
{
    public long Id { get; set; }
    public long? SessionId { get; set; }
    public long? HostId { get; set; }
    public string HostName { get; set; } = "";
    public long? CustomerId { get; set; }
    public long? TechnicianId { get; set; }
    public string Path { get; set; } = "";
    public long StartMs { get; set; } = Time.NowMs;
    public long? EndMs { get; set; }
    /// <summary>
    /// DurationMs is stored rather than derived from StartMs and EndMs, so the two can disagree
    /// unless writers keep them in step.
    /// </summary>
    public long DurationMs { get; set; }
    public bool ConsentAck { get; set; }
    public string Notes { get; set; } = "";
}

[Table("recording_markers")]
public sealed class RecordingMarker : IEntity
{
    public long Id { get; set; }
    public long RecordingId { get; set; }
    /// <summary>
    /// OffsetMs is a plain long; nothing here ties it to the recording's DurationMs.
    /// </summary>
    public long OffsetMs { get; set; }
    public string Kind { get; set; } = "note";
    public string Text { get; set; } = "";
}

[Table("onboarding_templates")]
public sealed class OnboardingTemplate : IEntity
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The template body is kept as a single string in Json, and this type does not parse it.
    /// </summary>
    public string Json { get; set; } = "";
}
