/*
 * Defines the fixed PowerShell scripts that run on remote Windows hosts, plus a list of saved
 * diagnostic commands that each have a PowerShell and a shell variant. Each script is wrapped in a
 * RemoteScript with an id, a title, a DangerLevel and its script text; Read scripts only query,
 * while Change and Disruptive scripts start, stop or schedule something. Most scripts emit
 * pscustomobjects, so the caller receives named fields, and they signal failure by throwing, apart
 * from a few that return a status object or an exit code instead. Saved commands count as genuine
 * presets only when their script text matches a current preset exactly. FromCommand wraps any
 * saved command for execution and takes its parameter names from the PowerShell param block.
 */
using Zenlavia.Core;

namespace Zenlavia.Remote;

/// <summary>
/// Built-in remote scripts and the built-in diagnostic command presets.
/// </summary>
public static class Scripts
{
   /// <summary>
   /// Returns a single object that merges computer-system, OS and BIOS CIM data with nested lists.
   /// CIM reports FreePhysicalMemory in kilobytes, hence the multiplication: 4194304 KB becomes
   /// 4294967296 bytes, while TotalPhysicalMemory is already in bytes. UptimeSeconds is worked out
   /// from the remote host's own clock. Each nested list is wrapped in @() so that a host with one
   /// disk or adapter still yields an array and not a lone object. DriveType=3 limits volumes to
   /// local fixed disks.
   /// </summary>
   public static readonly RemoteScript SystemInfo = new(
      "sys.info", "System information", DangerLevel.Read,
      """
      $cs  = Get-CimInstance Win32_ComputerSystem
      $os  = Get-CimInstance Win32_OperatingSystem
      $bios = Get-CimInstance Win32_BIOS
      [pscustomobject]@{
        ComputerName = $env:COMPUTERNAME
        Domain = $cs.Domain
        Manufacturer = $cs.Manufacturer
        Model = $cs.Model
        SerialNumber = $bios.SerialNumber
        BiosVersion = $bios.SMBIOSBIOSVersion
        OsName = $os.Caption
        OsVersion = $os.Version
        OsBuild = $os.BuildNumber
        OsArchitecture = $os.OSArchitecture
        InstallDate = $os.InstallDate
        LastBoot = $os.LastBootUpTime
        UptimeSeconds = [int64]((Get-Date) - $os.LastBootUpTime).TotalSeconds
        TotalMemoryBytes = [int64]$cs.TotalPhysicalMemory
        FreeMemoryBytes = [int64]$os.FreePhysicalMemory * 1024
        Processors = @(Get-CimInstance Win32_Processor | ForEach-Object { [pscustomobject]@{
            Name = $_.Name.Trim(); Cores = $_.NumberOfCores; LogicalProcessors = $_.NumberOfLogicalProcessors
            MaxClockMHz = $_.MaxClockSpeed; LoadPercent = $_.LoadPercentage } })
        MemoryModules = @(Get-CimInstance Win32_PhysicalMemory | ForEach-Object { [pscustomobject]@{
            Slot = $_.DeviceLocator; CapacityBytes = [int64]$_.Capacity; SpeedMHz = $_.Speed; Manufacturer = $_.Manufacturer } })
        Disks = @(Get-CimInstance Win32_DiskDrive | ForEach-Object { [pscustomobject]@{
            Model = $_.Model; SizeBytes = [int64]$_.Size; Interface = $_.InterfaceType; MediaType = $_.MediaType } })
        Volumes = @(Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | ForEach-Object { [pscustomobject]@{
            Drive = $_.DeviceID; Label = $_.VolumeName; FileSystem = $_.FileSystem
            SizeBytes = [int64]$_.Size; FreeBytes = [int64]$_.FreeSpace } })
        Adapters = @(Get-CimInstance Win32_NetworkAdapterConfiguration -Filter 'IPEnabled=True' | ForEach-Object { [pscustomobject]@{
            Description = $_.Description; Mac = $_.MACAddress; IpAddresses = @($_.IPAddress); Gateways = @($_.DefaultIPGateway)
            DnsServers = @($_.DNSServerSearchOrder); Dhcp = $_.DHCPEnabled } })
      }
      """);

   /// <summary>
   /// Reads uninstall entries from the 64-bit machine hive, the 32-bit WOW6432Node machine hive and
   /// the hive of the account running the script; SilentlyContinue skips any path that is missing.
   /// Entries without a DisplayName, or flagged SystemComponent, are dropped. Sort-Object -Unique
   /// then keeps one row per DisplayName, so an application registered in two hives appears only
   /// once.
   /// </summary>
   public static readonly RemoteScript InstalledApps = new(
      "sys.apps", "Installed applications", DangerLevel.Read,
      """
      $paths = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*',
               'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*',
               'HKCU:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*'
      Get-ItemProperty -Path $paths -ErrorAction SilentlyContinue |
        Where-Object { $_.DisplayName -and -not $_.SystemComponent } |
        Sort-Object DisplayName -Unique |
        ForEach-Object { [pscustomobject]@{ Name = $_.DisplayName; Version = $_.DisplayVersion; Publisher = $_.Publisher; InstallDate = $_.InstallDate } }
      """);

   /// <summary>
   /// Returns a subset of the sys.info fields; the int64 cast turns the elapsed time into whole
   /// seconds.
   /// </summary>
   public static readonly RemoteScript Uptime = new(
      "sys.uptime", "Uptime", DangerLevel.Read,
      """
      $os = Get-CimInstance Win32_OperatingSystem
      [pscustomobject]@{ ComputerName = $env:COMPUTERNAME; LastBoot = $os.LastBootUpTime; UptimeSeconds = [int64]((Get-Date) - $os.LastBootUpTime).TotalSeconds }
      """);

   /// <summary>
   /// Win32_Service supplies the account, process id and binary path but no dependency lists. A
   /// first pass over Get-Service therefore builds two maps keyed by service name: the services
   /// each one needs, and the services that need it. The CIM pass then joins those maps to its rows
   /// by Name.
   /// </summary>
   public static readonly RemoteScript ListServices = new(
      "svc.list", "List services", DangerLevel.Read,
      """
      $deps = @{}; $dependents = @{}
      Get-Service -ErrorAction SilentlyContinue | ForEach-Object {
        $deps[$_.Name] = @($_.ServicesDependedOn | ForEach-Object { $_.Name })
        $dependents[$_.Name] = @($_.DependentServices | ForEach-Object { $_.Name }) }
      Get-CimInstance Win32_Service | ForEach-Object { [pscustomobject]@{
        Name = $_.Name; DisplayName = $_.DisplayName; State = $_.State; StartMode = $_.StartMode
        Account = $_.StartName; ProcessId = $_.ProcessId; Description = $_.Description; Path = $_.PathName
        DependsOn = @($deps[$_.Name]); Dependents = @($dependents[$_.Name]) } }
      """);

   /// <summary>
   /// The risk level is Change only for the exact string "Start". Anything else, including "start"
   /// in another casing, is Disruptive. The id is lower-cased, so "Restart" gives "svc.restart".
   /// </summary>
   public static RemoteScript ServiceControlFor(string action) => new(
      "svc." + action.ToLowerInvariant(), action + " service",
      action == "Start" ? DangerLevel.Change : DangerLevel.Disruptive,
      ServiceControlBody);

   /// <summary>
   /// Every id that ServiceControlFor produces shares this body. The ValidateSet on Action, not the
   /// C# action string, decides which branch runs, so callers must also pass Action as a parameter.
   /// -Force lets Stop and Restart proceed when the service has running dependents. Refresh
   /// re-reads the service afterwards, so the returned Status shows the state after the action,
   /// e.g. Stopped instead of the Running captured before it.
   /// </summary>
   private const string ServiceControlBody = """
      param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][ValidateSet('Start','Stop','Restart')][string]$Action)
      # -Name is a wildcard pattern: '*' would stop every service. Exactly one literal match, or nothing happens.
      $s = @(Get-Service -Name ([WildcardPattern]::Escape($Name)) -ErrorAction Stop)
      if ($s.Count -ne 1) { throw "'$Name' matches $($s.Count) services; expected exactly one." }
      $s = $s[0]
      switch ($Action) {
        'Start'   { Start-Service -InputObject $s -ErrorAction Stop }
        'Stop'    { Stop-Service -InputObject $s -Force -ErrorAction Stop }
        'Restart' { Restart-Service -InputObject $s -Force -ErrorAction Stop }
      }
      $s.Refresh()
      [pscustomobject]@{ Name = $s.Name; Status = $s.Status.ToString() }
      """;

   /// <summary>
   /// Read-only counterpart of the service-control body, using the same escaped lookup and
   /// exactly-one rule. A name that matches nothing throws from Get-Service because of -ErrorAction
   /// Stop. The status comes back as its enum name, e.g. 'Running'.
   /// </summary>
   public static readonly RemoteScript ServiceState = new(
      "svc.state", "Service state", DangerLevel.Read,
      """
      param([Parameter(Mandatory)][string]$Name)
      # -Name is a wildcard pattern; a service name is a literal.
      $s = @(Get-Service -Name ([WildcardPattern]::Escape($Name)) -ErrorAction Stop)
      if ($s.Count -ne 1) { throw "'$Name' matches $($s.Count) services; expected exactly one." }
      $s = $s[0]
      [pscustomobject]@{ Name = $s.Name; Status = $s.Status.ToString() }
      """);

   /// <summary>
   /// CPU use is sampled over a window, not read as a lifetime total. Processor time is captured
   /// per Id first; the CIM query for parent ids and command lines runs inside the window, and the
   /// sleep covers only what is left of SampleMs. CpuPercent is 100 × CPU-ms used in the window ÷
   /// (elapsed ms × logical cores), so 500 ms used over 1000 ms on 4 cores gives 12.5. Processes
   /// that start after the snapshot report 0. Elapsed is floored at 1, the result is clamped to
   /// 0–100, and properties that cannot be read come back as null.
   /// </summary>
   public static readonly RemoteScript ListProcesses = new(
      "proc.list", "List processes", DangerLevel.Read,
      """
      param([ValidateRange(200,5000)][int]$SampleMs = 1000)
      $cores = [Environment]::ProcessorCount
      $first = @{}
      foreach ($p in [System.Diagnostics.Process]::GetProcesses()) { try { $first[$p.Id] = $p.TotalProcessorTime.TotalMilliseconds } catch { } }
      $sw = [System.Diagnostics.Stopwatch]::StartNew()
      $owners = @{}
      Get-CimInstance Win32_Process -Property ProcessId, ParentProcessId, CommandLine -ErrorAction SilentlyContinue | ForEach-Object {
        $owners[[int]$_.ProcessId] = [pscustomobject]@{ Parent = $_.ParentProcessId; CommandLine = $_.CommandLine } }
      $rest = $SampleMs - $sw.ElapsedMilliseconds; if ($rest -gt 0) { Start-Sleep -Milliseconds $rest }
      $elapsed = [math]::Max(1, $sw.ElapsedMilliseconds)
      Get-Process -ErrorAction SilentlyContinue | Where-Object { $_.Id -ne 0 } | ForEach-Object {
        $o = $owners[$_.Id]
        $cpu = 0
        try { if ($first.ContainsKey($_.Id)) { $cpu = [math]::Round(100.0 * ($_.TotalProcessorTime.TotalMilliseconds - $first[$_.Id]) / ($elapsed * $cores), 1) } } catch { }
        $start = $null; try { $start = $_.StartTime } catch { }
        $path = $null; try { $path = $_.Path } catch { }
        [pscustomobject]@{
          Id = $_.Id; Name = $_.ProcessName
          CpuPercent = [math]::Min(100, [math]::Max(0, $cpu))
          WorkingSetBytes = [int64]$_.WorkingSet64
          PrivateBytes = [int64]$_.PrivateMemorySize64
          Threads = $_.Threads.Count; Handles = $_.HandleCount
          StartTime = $start; Path = $path; Company = $_.Company; Title = $_.MainWindowTitle
          SessionId = $_.SessionId
          ParentId = if ($o) { $o.Parent } else { $null }
          CommandLine = if ($o) { $o.CommandLine } else { $null } } }
      """);

   /// <summary>
   /// -ErrorAction Stop makes a missing or inaccessible process throw, so Stopped=true is emitted
   /// only after Stop-Process has returned without error. The result echoes back the requested Id.
   /// </summary>
   public static readonly RemoteScript StopProcess = new(
      "proc.stop", "End process", DangerLevel.Disruptive,
      """
      param([Parameter(Mandatory)][int]$Id)
      Stop-Process -Id $Id -Force -ErrorAction Stop
      [pscustomobject]@{ Id = $Id; Stopped = $true }
      """);

   /// <summary>
   /// Parses the fixed-width text that quser prints. The header row is skipped, and the first
   /// character of each line, which is '&gt;' for the session running the script, is removed before
   /// splitting on runs of two or more spaces. A line with five fields has an empty session-name
   /// column, so '' is inserted at index 1 to keep Id, State, Idle and LogonTime aligned. Lines
   /// with fewer than five fields are dropped, and quser's error output is discarded.
   /// </summary>
   public static readonly RemoteScript ListSessions = new(
      "power.sessions", "User sessions", DangerLevel.Read,
      """
      $lines = @(quser 2>$null)
      foreach ($l in ($lines | Select-Object -Skip 1)) {
        $t = $l.Substring(1)
        $parts = $t -split '\s{2,}'
        if ($parts.Count -ge 5) {
          if ($parts.Count -eq 5) { $parts = @($parts[0], '', $parts[1], $parts[2], $parts[3], $parts[4]) }
          [pscustomobject]@{ User = $parts[0].Trim(); SessionName = $parts[1]; Id = [int]$parts[2]; State = $parts[3]; Idle = $parts[4]; LogonTime = $parts[5]; Current = $l.StartsWith('>') }
        }
      }
      """);

   /// <summary>
   /// DelaySeconds is range-checked before shutdown.exe sees it. Double quotes and line breaks in
   /// Message are replaced by spaces so the text stays one /c argument. shutdown.exe only schedules
   /// the restart, so Scheduled=true means the request was accepted, not that the host has
   /// restarted. A nonzero exit code throws.
   /// </summary>
   public static readonly RemoteScript Restart = new(
      "power.restart", "Restart computer", DangerLevel.Disruptive,
      """
      param([ValidateRange(0,315360000)][int]$DelaySeconds = 0, [string]$Message = 'Restart requested by ZENLAVIA')
      $msg = ($Message -replace '["\r\n]', ' ')
      & shutdown.exe /r /t $DelaySeconds /c $msg /d p:0:0
      if ($LASTEXITCODE -ne 0) { throw "shutdown.exe returned $LASTEXITCODE" }
      [pscustomobject]@{ Scheduled = $true; DelaySeconds = $DelaySeconds }
      """);

   /// <summary>
   /// Same as Restart except for /s, which powers the host off instead of restarting it. During the
   /// delay, power.abort can cancel it.
   /// </summary>
   public static readonly RemoteScript Shutdown = new(
      "power.shutdown", "Shut down computer", DangerLevel.Disruptive,
      """
      param([ValidateRange(0,315360000)][int]$DelaySeconds = 0, [string]$Message = 'Shutdown requested by ZENLAVIA')
      $msg = ($Message -replace '["\r\n]', ' ')
      & shutdown.exe /s /t $DelaySeconds /c $msg /d p:0:0
      if ($LASTEXITCODE -ne 0) { throw "shutdown.exe returned $LASTEXITCODE" }
      [pscustomobject]@{ Scheduled = $true; DelaySeconds = $DelaySeconds }
      """);

   /// <summary>
   /// Unlike the other power scripts, this one does not throw on failure. A nonzero exit code, for
   /// example when nothing is pending, is returned as Aborted=false together with the code.
   /// </summary>
   public static readonly RemoteScript AbortShutdown = new(
      "power.abort", "Abort pending restart", DangerLevel.Change,
      """
      & shutdown.exe /a
      [pscustomobject]@{ Aborted = ($LASTEXITCODE -eq 0); Code = $LASTEXITCODE }
      """);

   /// <summary>
   /// SessionId is the numeric Id column from power.sessions. A nonzero exit from logoff.exe
   /// throws, so a failed log-off never reports LoggedOff=true.
   /// </summary>
   public static readonly RemoteScript LogOff = new(
      "power.logoff", "Log off user", DangerLevel.Disruptive,
      """
      param([Parameter(Mandatory)][int]$SessionId)
      & logoff.exe $SessionId
      if ($LASTEXITCODE -ne 0) { throw "logoff.exe returned $LASTEXITCODE" }
      [pscustomobject]@{ SessionId = $SessionId; LoggedOff = $true }
      """);

   /// <summary>
   /// Disconnects the session instead of ending it, so the user's programs keep running, unlike
   /// power.logoff. Uses the same session Id and the same exit-code rule as LogOff.
   /// </summary>
   public static readonly RemoteScript Disconnect = new(
      "power.disconnect", "Lock (disconnect) session", DangerLevel.Disruptive,
      """
      param([Parameter(Mandatory)][int]$SessionId)
      & tsdiscon.exe $SessionId
      if ($LASTEXITCODE -ne 0) { throw "tsdiscon.exe returned $LASTEXITCODE" }
      [pscustomobject]@{ SessionId = $SessionId; Disconnected = $true }
      """);

   // Wake-on-LAN relay: sent from a host on the target's broadcast domain.
   public static readonly RemoteScript WakeRelay = new(
      "power.wol-relay", "Wake-on-LAN (relayed)", DangerLevel.Change,
      """
      param([Parameter(Mandatory)][ValidatePattern('^[0-9A-Fa-f]{12}$')][string]$Mac, [string]$Broadcast = '255.255.255.255', [int]$Port = 9)
      $m = [byte[]]::new(6); for ($i = 0; $i -lt 6; $i++) { $m[$i] = [Convert]::ToByte($Mac.Substring($i * 2, 2), 16) }
      $packet = [byte[]](,0xFF * 6) + ($m * 16)
      $u = New-Object System.Net.Sockets.UdpClient
      $u.EnableBroadcast = $true
      [void]$u.Send($packet, $packet.Length, $Broadcast, $Port)
      $u.Close()
      [pscustomobject]@{ Sent = $true; Bytes = $packet.Length }
      """);

   /// <summary>
   /// The pattern admits only one letter with an optional colon, so the value inserted into the CIM
   /// filter is always a letter plus a colon: 'd' and 'D:' both become 'D:'. FreePercent divides by
   /// at least 1, so a zero-size drive gives 0 instead of failing, and 50 GB free of 200 GB gives
   /// 25.0. A drive that is not present throws.
   /// </summary>
   public static readonly RemoteScript DiskFree = new(
      "mon.disk", "Disk free", DangerLevel.Read,
      """
      param([Parameter(Mandatory)][ValidatePattern('^[A-Za-z]:?$')][string]$Drive)
      $d = $Drive.Substring(0,1).ToUpper() + ':'
      $v = Get-CimInstance Win32_LogicalDisk -Filter "DeviceID='$d'"
      if (-not $v) { throw "Drive $d not found" }
      [pscustomobject]@{ Drive = $d; SizeBytes = [int64]$v.Size; FreeBytes = [int64]$v.FreeSpace; FreePercent = [math]::Round(100.0 * $v.FreeSpace / [math]::Max(1,$v.Size), 1) }
      """);

   /// <summary>
   /// The filter hashtable gains a key only for a parameter whose value is truthy, so an EventId of
   /// 0 or an empty Level list applies no filter on that field. Messages longer than 4000
   /// characters are cut. Access denial comes back as a single object with _status 'not_authorised'
   /// instead of an error, whether it arrives as an exception type or as message text. Get-WinEvent
   /// can report no events for a log it cannot read, so that case probes the log directly; if the
   /// probe succeeds, the output is simply empty. Any other error is rethrown. The last constructor
   /// argument passes a three-minute TimeSpan.
   /// </summary>
   public static readonly RemoteScript QueryEvents = new(
      "events.query", "Query event log", DangerLevel.Read,
      """
      param([Parameter(Mandatory)][ValidateSet('System','Application','Security','Setup')][string]$LogName,
            [int[]]$Level, [string]$ProviderName, [int]$EventId, [datetime]$StartTime, [datetime]$EndTime,
            [ValidateRange(1,20000)][int]$MaxEvents = 500)
      $f = @{ LogName = $LogName }
      if ($Level) { $f.Level = $Level }
      if ($ProviderName) { $f.ProviderName = $ProviderName }
      if ($EventId) { $f.Id = $EventId }
      if ($StartTime) { $f.StartTime = $StartTime }
      if ($EndTime) { $f.EndTime = $EndTime }
      try {
        Get-WinEvent -FilterHashtable $f -MaxEvents $MaxEvents -ErrorAction Stop | ForEach-Object {
          $m = $_.Message; if ($m -and $m.Length -gt 4000) { $m = $m.Substring(0,4000) }
          [pscustomobject]@{ Log = $_.LogName; RecordId = [int64]$_.RecordId; Time = $_.TimeCreated; Id = $_.Id; Level = [int]$_.Level
            LevelName = $_.LevelDisplayName; Provider = $_.ProviderName; Machine = $_.MachineName; Message = $m } }
      } catch [System.UnauthorizedAccessException] {
        [pscustomobject]@{ _status = 'not_authorised' }
      } catch {
        if ($_.FullyQualifiedErrorId -like 'NoMatchingEventsFound*') {
          # Get-WinEvent reports "no events" when it may not read the log; check access explicitly.
          try { $null = [System.Diagnostics.Eventing.Reader.EventLogSession]::GlobalSession.GetLogInformation($LogName, 'LogName').RecordCount
                $r = New-Object System.Diagnostics.Eventing.Reader.EventLogReader($LogName); $null = $r.ReadEvent(); $r.Dispose() }
          catch [System.UnauthorizedAccessException] { [pscustomobject]@{ _status = 'not_authorised' } }
          catch { if ("$($_.Exception.InnerException)" -like '*Unauthorized*' -or "$($_.Exception.Message)" -like '*unauthorized*') { [pscustomobject]@{ _status = 'not_authorised' } } }
          return }
        if ($_.Exception -is [System.UnauthorizedAccessException] -or "$($_.Exception.Message)" -like '*unauthorized*' -or "$($_.Exception.Message)" -like '*Attempted to perform an unauthorized operation*') {
          [pscustomobject]@{ _status = 'not_authorised' }; return }
        throw
      }
      """,
      null, default, null, TimeSpan.FromMinutes(3));

   /// <summary>
   /// Emits one row for System and one for Application whatever happens; Level 1 events count as
   /// Critical and Level 2 events as Error. Errors from Get-WinEvent, including its no-events
   /// error, are swallowed, so an empty log and an unreadable log both show 0 and 0. With Hours at
   /// 24, the window starts 24 hours before the remote host's current time.
   /// </summary>
   public static readonly RemoteScript EventCounts = new(
      "events.counts", "Critical and error counts (24 h)", DangerLevel.Read,
      """
      param([ValidateRange(1,720)][int]$Hours = 24)
      $since = (Get-Date).AddHours(-$Hours)
      foreach ($log in 'System','Application') {
        $c = 0; $e = 0
        try {
          Get-WinEvent -FilterHashtable @{ LogName = $log; Level = 1,2; StartTime = $since } -ErrorAction Stop | ForEach-Object { if ($_.Level -eq 1) { $c++ } else { $e++ } }
        } catch { }
        [pscustomobject]@{ Log = $log; Critical = $c; Error = $e }
      }
      """);

   /// <summary>
   /// Every preset is Read, belongs to the "Diagnostics" collection and is marked BuiltIn.
   /// IsGenuinePreset compares the script text exactly. Editing any preset string here makes
   /// previously stored copies no longer count as genuine presets.
   /// </summary>
   private static SavedCommand Preset(string name, string ps, string sh) => new()
   {
      Name = name, Collection = "Diagnostics", BuiltIn = true,
      Danger = DangerLevel.Read,
      ScriptPs = ps, ScriptSh = sh,
      Description = "Built-in read-only diagnostic."
   };

   /// <summary>
   /// Built-in read-only diagnostic presets.
   /// </summary>
   public static IReadOnlyList<SavedCommand> Presets { get; } =
   [
      Preset("Computer information",
         "Get-CimInstance Win32_ComputerSystem | Select-Object Name, Domain, Manufacturer, Model, TotalPhysicalMemory, NumberOfLogicalProcessors | Format-List",
         "hostname; uname -a; cat /etc/os-release 2>/dev/null | head -n 4"),
      Preset("Operating system information",
         "Get-CimInstance Win32_OperatingSystem | Select-Object Caption, Version, BuildNumber, OSArchitecture, InstallDate, LastBootUpTime | Format-List",
         "cat /etc/os-release; uname -r"),
      Preset("Network configuration",
         "Get-CimInstance Win32_NetworkAdapterConfiguration -Filter 'IPEnabled=True' | Select-Object Description, MACAddress, IPAddress, IPSubnet, DefaultIPGateway, DNSServerSearchOrder, DHCPEnabled | Format-List",
         "ip -brief address; ip route; cat /etc/resolv.conf"),
      Preset("Disk space",
         "Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | Select-Object DeviceID, VolumeName, @{n='SizeGB';e={[math]::Round($_.Size/1GB,1)}}, @{n='FreeGB';e={[math]::Round($_.FreeSpace/1GB,1)}}, @{n='FreePct';e={[math]::Round(100*$_.FreeSpace/[math]::Max(1,$_.Size),1)}} | Format-Table -AutoSize",
         "df -h -x tmpfs -x devtmpfs"),
      Preset("Running processes (top 15 by CPU)",
         "Get-Process | Sort-Object CPU -Descending | Select-Object -First 15 Id, ProcessName, CPU, @{n='WorkingSetMB';e={[math]::Round($_.WorkingSet64/1MB,1)}} | Format-Table -AutoSize",
         "ps -eo pid,comm,%cpu,%mem --sort=-%cpu | head -n 16"),
      Preset("Windows services (running)",
         "Get-Service | Where-Object Status -eq 'Running' | Sort-Object DisplayName | Format-Table Name, DisplayName, StartType -AutoSize",
         "systemctl list-units --type=service --state=running --no-pager"),
      Preset("System uptime",
         "$o = Get-CimInstance Win32_OperatingSystem; 'Last boot: ' + $o.LastBootUpTime; 'Uptime: ' + ((Get-Date) - $o.LastBootUpTime).ToString('d\\.hh\\:mm\\:ss')",
         "uptime"),
      Preset("Application inventory",
         "Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*','HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*' -ErrorAction SilentlyContinue | Where-Object DisplayName | Sort-Object DisplayName -Unique | Format-Table DisplayName, DisplayVersion, Publisher -AutoSize",
         "(dpkg-query -W -f='${Package} ${Version}\\n' 2>/dev/null || rpm -qa) | head -n 200"),
      Preset("Recent errors in event logs",
         "Get-WinEvent -FilterHashtable @{LogName='System','Application'; Level=1,2; StartTime=(Get-Date).AddDays(-1)} -MaxEvents 25 -ErrorAction SilentlyContinue | Format-Table TimeCreated, LogName, Id, ProviderName, Message -AutoSize -Wrap",
         "journalctl -p err -n 25 --no-pager 2>/dev/null || tail -n 25 /var/log/syslog"),
      new()
      {
         Name = "Connectivity diagnostics", Collection = "Diagnostics", BuiltIn = true,
         Danger = DangerLevel.Read,
         Description = "Ping and TCP check to a target from the remote host.",
         ScriptPs = """
            param([string]$Target = 'www.microsoft.com', [int]$Port = 443)
            $p = New-Object System.Net.NetworkInformation.Ping
            foreach ($i in 1..3) { try { $r = $p.Send($Target, 1500); "Ping $Target : $($r.Status) $($r.RoundtripTime) ms" } catch { "Ping $Target : $($_.Exception.Message)" } }
            $c = New-Object System.Net.Sockets.TcpClient
            try { $ok = $c.ConnectAsync($Target, $Port).Wait(3000); "TCP $Target`:$Port : " + $(if ($ok -and $c.Connected) { 'open' } else { 'no answer' }) } catch { "TCP $Target`:$Port : $($_.Exception.InnerException.Message)" } finally { $c.Dispose() }
            try { "DNS $Target : " + (([System.Net.Dns]::GetHostAddresses($Target) | ForEach-Object { $_.ToString() }) -join ', ') } catch { "DNS $Target : failed" }
            """,
         ScriptSh = "ping -c 3 \"${1:-www.microsoft.com}\"; (command -v nc >/dev/null && nc -zvw3 \"${1:-www.microsoft.com}\" \"${2:-443}\") 2>&1"
      },
   ];

   /// <summary>
   /// True when the stored command matches a current built-in by script, i.e. it was seeded from
   /// a preset. Clones keep <see cref="SavedCommand.BuiltIn"/> but diverge in script text.
   /// </summary>
   public static bool IsGenuinePreset(SavedCommand c) =>
      c.BuiltIn
      && Presets.Any(p => string.Equals(p.ScriptPs, c.ScriptPs, StringComparison.Ordinal)
         && string.Equals(p.ScriptSh, c.ScriptSh, StringComparison.Ordinal));

   /// <summary>A saved command wrapped for execution; empty shell text leaves the shell script unset. The shell
   /// body gets the PS param block's values as $1..$n in declaration order, the order the form is built in.</summary>
   public static RemoteScript FromCommand(SavedCommand c) =>
      new("cmd." + (c.BuiltIn ? "builtin" : "user"), c.Name, c.Danger, c.ScriptPs,
         string.IsNullOrWhiteSpace(c.ScriptSh) ? null : c.ScriptSh, ScriptOutput.Text,
         ScriptParameters.Parse(c.ScriptPs, out _).Select(p => p.Name).ToList());
}
