using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenlavia.Remote;

/// <summary>
/// Reads a script's JSON output into the result types below. PsJson always writes a top-level array; a lone
/// object (e.g. from a POSIX script) reads as one item, and blank output as none, so callers never null-check.
/// </summary>
public static class RemoteJson
{
    /// <summary>Case-insensitive because the names come from PowerShell, which does not care about case.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    public static List<T> List<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.Deserialize<List<T>>(Options) ?? []
            : [doc.RootElement.Deserialize<T>(Options)!];
    }

    public static T? First<T>(string json) => List<T>(json).FirstOrDefault();
}

/// <summary>The <see cref="Scripts.SystemInfo"/> object; names as the script emits them.</summary>
public sealed class SystemInfo
{
    public string? ComputerName { get; set; }
    public string? Domain { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? BiosVersion { get; set; }
    public string? OsName { get; set; }
    public string? OsVersion { get; set; }
    public string? OsBuild { get; set; }
    public string? OsArchitecture { get; set; }
    public DateTimeOffset? InstallDate { get; set; }
    public DateTimeOffset? LastBoot { get; set; }
    public long UptimeSeconds { get; set; }
    public long TotalMemoryBytes { get; set; }
    public long FreeMemoryBytes { get; set; }
    public List<ProcessorInfo> Processors { get; set; } = [];
    public List<MemoryModule> MemoryModules { get; set; } = [];
    public List<DiskInfo> Disks { get; set; } = [];
    public List<VolumeInfo> Volumes { get; set; } = [];
    public List<AdapterInfo> Adapters { get; set; } = [];
    public TimeSpan Uptime => TimeSpan.FromSeconds(UptimeSeconds);
}

public sealed class ProcessorInfo
{
    public string Name { get; set; } = "";
    public int Cores { get; set; }
    public int LogicalProcessors { get; set; }
    public int MaxClockMHz { get; set; }
    public int? LoadPercent { get; set; }
}

public sealed class MemoryModule
{
    public string? Slot { get; set; }
    public long CapacityBytes { get; set; }
    public int? SpeedMHz { get; set; }
    public string? Manufacturer { get; set; }
}

public sealed class DiskInfo
{
    public string? Model { get; set; }
    public long SizeBytes { get; set; }
    public string? Interface { get; set; }
    public string? MediaType { get; set; }
}

public sealed class VolumeInfo
{
    public string Drive { get; set; } = "";
    public string? Label { get; set; }
    public string? FileSystem { get; set; }
    public long SizeBytes { get; set; }
    public long FreeBytes { get; set; }
}

public sealed class AdapterInfo
{
    public string? Description { get; set; }
    public string? Mac { get; set; }
    public string[] IpAddresses { get; set; } = [];
    public string[] Gateways { get; set; } = [];
    public string[] DnsServers { get; set; } = [];
    public bool Dhcp { get; set; }
}

/// <summary>InstallDate is the registry's own text (usually yyyyMMdd), so it stays a string.</summary>
public sealed class InstalledApp
{
    public string Name { get; set; } = "";
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public string? InstallDate { get; set; }
}

public sealed class ServiceInfo
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string State { get; set; } = "";
    public string? StartMode { get; set; }
    public string? Account { get; set; }
    public int ProcessId { get; set; }
    public string? Description { get; set; }
    public string? Path { get; set; }
    public string[] DependsOn { get; set; } = [];
    public string[] Dependents { get; set; } = [];
    /// <summary>Win32_Service reports the state as text, "Running" when it runs.</summary>
    public bool IsRunning => State == "Running";
}

public sealed class ProcessInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public double CpuPercent { get; set; }
    public long WorkingSetBytes { get; set; }
    public long PrivateBytes { get; set; }
    public int Threads { get; set; }
    public int Handles { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public string? Path { get; set; }
    public string? Company { get; set; }
    public string? Title { get; set; }
    public int SessionId { get; set; }
    public int? ParentId { get; set; }
    public string? CommandLine { get; set; }
    public double WorkingSetMb => Math.Round(WorkingSetBytes / 1048576.0, 1);
}

/// <summary>One quser line; Idle and LogonTime are quser's own text.</summary>
public sealed class UserSession
{
    public string User { get; set; } = "";
    public string? SessionName { get; set; }
    public int Id { get; set; }
    public string? State { get; set; }
    public string? Idle { get; set; }
    public string? LogonTime { get; set; }
    public bool Current { get; set; }
}

/// <summary>One Get-WinEvent record; Host is stamped by the caller, not sent by the script.</summary>
public sealed class EventRecordInfo
{
    public string Host { get; set; } = "";
    public string Log { get; set; } = "";
    public long RecordId { get; set; }
    public DateTimeOffset Time { get; set; }
    public int Id { get; set; }
    public int Level { get; set; }
    public string? LevelName { get; set; }
    public string Provider { get; set; } = "";
    public string? Machine { get; set; }
    public string? Message { get; set; }
    /// <summary>The host's own level name when it sent one (localised), else the standard name for Level.</summary>
    public string LevelText => !string.IsNullOrEmpty(LevelName) ? LevelName
        : Level switch { 1 => "Critical", 2 => "Error", 3 => "Warning", _ => "Information" };
}

/// <summary>Critical and error counts for one log; -1 marks an unreachable host (EventService).</summary>
public sealed class EventCount
{
    public string Host { get; set; } = "";
    public string Log { get; set; } = "";
    public int Critical { get; set; }
    public int Error { get; set; }
}
