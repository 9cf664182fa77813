using System.Text.Json;
using Zenlavia.Core;
using Zenlavia.Data;
using Zenlavia.Recording;
using Zenlavia.Remote;

namespace Zenlavia.Services;

/// <summary>
/// Starting, stopping and retaining session recordings.
/// </summary>
public sealed class RecordingService
{
    private Workspace _ws;

    public const string ConsentText = "I confirm that recording this session is lawful and agreed under this customer's policy, "
        + "and that the people on the remote computer have been informed.";

    /// <summary>Shows the people on the remote computer a message that the session is being recorded.</summary>
    public static readonly RemoteScript NoticeScript = new(
        "rec.notice", "Recording notice", DangerLevel.Read,
        """
        param([Parameter(Mandatory)][string]$Text)
        & msg.exe * /TIME:60 ($Text -replace '["\r\n]', ' ')
        [pscustomobject]@{ Sent = ($LASTEXITCODE -eq 0) }
        """);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, ActiveRecording> _active = new();

    public RecordingService(Workspace ws) => _ws = ws;

    /// <summary>Null when recording may proceed; otherwise explains why. Never throws.</summary>
    public string? CheckAllowed(Customer? customer, bool consentAcknowledged)
    {
        // A host with no customer is not blocked by policy; only consent is then required.
        if (customer != null && customer.RecordingPolicy == RecordingPolicy.Off)
            return $"Recording is switched off for {customer.Name}.";
        if (!consentAcknowledged)
            return "Recording needs the consent acknowledgement first.";
        return null;
    }

    /// <summary>Starts recording the remote desktop. Requires explicit consent.</summary>
    public async Task<ActiveRecording> StartAsync(ManagedHost host, SessionRecord? session, IFrameSource source,
        bool consentAcknowledged, int fps = 5)
    {
        var customer = host.CustomerId is { } cid ? _ws.Repo.Get<Customer>(cid) : null;
        var denied = CheckAllowed(customer, consentAcknowledged);
        if (denied != null)
        {
            _ws.Audit.Append(new AuditEntry
            {
                Technician = _ws.Technician.Name,
                CustomerId = host.CustomerId,
                Hosts = host.ToString(),
                Action = "rec.start",
                Result = "Refused: " + denied,
            });
            throw new RecordingNotAllowedException(denied);
        }

        // Recordings for hosts with no customer go in a folder named "0".
        var dir = Path.Combine(_ws.Paths.Recordings, (customer?.Id ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dir);
        // The local timestamp plus host name keeps file names sortable; two starts on the same
        // host in the same second would share a path.
        var file = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Sanitize(host.ToString())}.mp4");

        var rec = new RecordingRecord
        {
            SessionId = session?.Id,
            HostId = host.Id == 0 ? null : host.Id,
            CustomerId = host.CustomerId,
            TechnicianId = _ws.Technician.Id,
            HostName = host.ToString(),
            Path = file,
            ConsentAck = true,
        };
        // The record is inserted before capture begins so that its Id can key the active set and
        // later markers.
        _ws.Repo.Insert(rec);
        _ws.Audit.Append(new AuditEntry
        {
            Technician = _ws.Technician.Name,
            CustomerId = host.CustomerId,
            Hosts = host.ToString(),
            Action = "rec.start",
            Parameters = "Consent=acknowledged",
            Result = "Started",
        });

        // The notice runs on the remote machine and is audited. It reports whether it could actually show;
        // a silent recorder is worse than none.
        string? warning = null;
        // Only an explicit true sends the notice; a host with no customer, or a customer whose
        // setting is off, records without one.
        if (customer?.RecordingNotice == true)
        {
            string result;
            try
            {
                var r = await _ws.Remote(host).RunAsync(NoticeScript,
                    new Dictionary<string, object?> { ["Text"] = "This remote session is being recorded by your IT support provider." }).ConfigureAwait(false);
                // The parsed output can report Sent=false even when the command succeeded, so an
                // Ok result that is not delivered is read as no one there to see it.
                result = NoticeDelivered(r) ? "Delivered" : "NOT delivered: " + (r.Ok
                        ? "the remote computer reported no interactive user"
                        : r.StdErr.Split('\n').FirstOrDefault()?.Trim() ?? "failed");
            }
            catch (Exception ex)
            {
                result = "NOT delivered: " + ex.Message;
            }

            _ws.Audit.Append(new AuditEntry
            {
                Technician = _ws.Technician.Name,
                CustomerId = host.CustomerId,
                Hosts = host.ToString(),
                Action = "rec.notice",
                Danger = DangerLevel.Read,
                Result = result,
            });
            if (result != "Delivered")
            {
                // The slice drops the "NOT delivered: " prefix, so the message gives only the
                // reason; every non-delivered result starts with that prefix.
                warning = $"Recording started, but the recording notice could not be shown on {host} ({result["NOT delivered: ".Length..]}). Tell the people on that computer yourself.";
                AppLog.Warn(warning);
            }
        }

        var recorder = new SessionRecorder(source, file, fps);
        recorder.Start();
        var active = new ActiveRecording(rec, recorder) { Warning = warning };
        // The entry is keyed by the record Id that Insert assigned, and StopAsync removes it by
        // the same key.
        _active[rec.Id] = active;
        return active;
    }

    /// <summary>How many recordings are in progress right now.</summary>
    public int ActiveCount => _active.Count;

    /// <summary>
    /// Saves every recording in progress.
    /// </summary>
    /// <remarks>
    /// A recording that is still running when the app closes is left with no end time and an unfinalized file nothing can
    /// play - and worse, no audit entry. Call this on window close, behind a confirmation if <see cref="ActiveCount"/> &gt; 0.
    /// </remarks>
    public async Task StopAllAsync()
    {
        // Copy first: StopAsync removes itself from _active, which would otherwise be mutated mid-enumeration.
        foreach (var active in _active.Values.ToList())
        {
            try
            {
                await StopAsync(active).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not save a recording at exit", ex);
            }
        }
    }

    private static bool NoticeDelivered(RemoteResult r)
    {
        if (!r.Ok)
            return false;
        try
        {
            // The first JSON object in the output - the remote machine may print more before it. Parsing, not SubString tricks.
            var root = r.Root();
            // A top-level array means several objects were emitted; only the first is checked.
            var first = root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0 ? root[0] : root;
            // Sent must be the JSON literal true; a string "True" or a missing property counts as
            // not delivered.
            return first.ValueKind == JsonValueKind.Object && first.TryGetProperty("Sent", out var sent)
                   && sent.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public async Task<RecordingRecord> StopAsync(ActiveRecording active)
    {
        var rec = active.Record;
        // The entry is removed before stopping, so a failed stop is not retried by StopAllAsync
        // and the count drops even on failure.
        _active.TryRemove(rec.Id, out _);
        try
        {
            var result = await active.Recorder.StopAsync().ConfigureAwait(false);
            // End time is taken after the recorder stops, so it includes the time spent finalizing
            // the file.
            rec.EndMs = Time.NowMs;
            rec.DurationMs = (long)result.Duration.TotalMilliseconds;
            _ws.Repo.Update(rec);

            foreach (var m in result.Markers)
            {
                _ws.Repo.Insert(new RecordingMarker
                {
                    RecordingId = rec.Id,
                    OffsetMs = m.OffsetMs,
                    Kind = m.Kind,
                    Text = m.Text,
                });
            }

            // A capture worker stopping mid-session must not look like a silent, complete recording.
            var fault = active.Recorder.CaptureFault;
            _ws.Audit.Append(new AuditEntry
            {
                Technician = _ws.Technician.Name,
                CustomerId = rec.CustomerId,
                Hosts = rec.HostName,
                Action = "rec.stop",
                Result = $"Saved {result.Duration:hh\\:mm\\:ss}, {result.GapCount} gap(s)" + (fault != null ? "; " + fault : ""),
            });
            // The fault goes into the notes as well as the audit entry, so the library search and
            // the CSV report show it.
            if (fault != null)
            {
                rec.Notes = fault;
                _ws.Repo.Update(rec);
            }
            return rec;
        }
        catch (Exception ex)
        {
            rec.EndMs = Time.NowMs;
            // Even a failed encode gets an end time and an audit entry; the exception is then
            // rethrown to the caller.
            rec.Notes = "Encoding failed: " + ex.Message;
            _ws.Repo.Update(rec);
            _ws.Audit.Append(new AuditEntry
            {
                Technician = _ws.Technician.Name,
                CustomerId = rec.CustomerId,
                Hosts = rec.HostName,
                Action = "rec.stop",
                Result = "Failed: " + ex.Message,
            });
            throw;
        }
        finally
        {
            // The recorder is disposed on both paths, after the record and audit updates.
            await active.Recorder.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Library listing, newest first.</summary>
    public List<RecordingRecord> Library(string? search = null, long? customerId = null)
    {
        var all = _ws.Repo.Where<RecordingRecord>(
            "WHERE (@c IS NULL OR customer_id=@c) ORDER BY start_ms DESC", new { c = customerId });
        if (string.IsNullOrWhiteSpace(search))
            return all;

        // Markers match too, so an engineer who noted what happened at a point can rediscover it.
        var hits = _ws.Repo.Where<RecordingMarker>("WHERE text LIKE @q", new { q = "%" + search + "%" })
            .Select(m => m.RecordingId).ToHashSet();
        return all.Where(r => hits.Contains(r.Id)
                              || r.HostName.Contains(search, StringComparison.OrdinalIgnoreCase)
                              || r.Notes.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public List<RecordingMarker> Markers(long recordingId) =>
        _ws.Repo.Where<RecordingMarker>("WHERE recording_id=@recordingId ORDER BY offset_ms", new { recordingId });

    /// <summary>A technician's own marker: a manual note at a point in the recording.</summary>
    public long AddNote(RecordingRecord r, long offsetMs, string text) =>
        _ws.Repo.Insert(new RecordingMarker { RecordingId = r.Id, OffsetMs = offsetMs, Kind = "note", Text = text });

    /// <summary>
    /// Deletes recordings past their customer's retention.
    /// </summary>
    public int ApplyRetention(int defaultDays = 90)
    {
        var retention = _ws.Repo.All<Customer>().ToDictionary(c => c.Id, c => c.RetentionDays);
        var deleted = 0;
        foreach (var r in _ws.Repo.All<RecordingRecord>())
        {
            // A recording whose customer no longer exists falls back to the default, e.g. 90 days.
            var days = r.CustomerId is { } cid && retention.TryGetValue(cid, out var d) ? d : defaultDays;
            // Zero or negative days means keep forever. With 30 days, a recording started 31 days
            // ago is deleted and one started 29 days ago is kept.
            if (days <= 0 || Time.FromMs(r.StartMs) > Time.Now().AddDays(-days))
                continue;
            try
            {
                if (File.Exists(r.Path))
                    File.Delete(r.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("Retention could not delete " + r.Path + ": " + ex.Message);
                // If the file cannot be deleted, the row stays so that the next run tries again
                // and the file is not left untracked.
                continue;
            }
            _ws.Repo.Delete<RecordingRecord>(r.Id);
            _ws.Audit.Append(new AuditEntry
            {
                Technician = "retention",
                CustomerId = r.CustomerId,
                Hosts = r.HostName,
                Action = "rec.retention",
                Parameters = $"RetentionDays={days}",
                Result = "Deleted " + Path.GetFileName(r.Path),
            });
            deleted++;
        }
        return deleted;
    }

    /// <summary>Tabular evidence of who did what when, with time spent per host.</summary>
    public string ActivityReportCsv(long? customerId = null)
    {
        // Listing order is newest first. Markers are fetched once per row, which is one query per
        // recording.
        var rows = Library(customerId: customerId).Select(r =>
            new object?[] { r.HostName, Time.FromMs(r.StartMs), Time.FromMs(r.EndMs), r.DurationMs / 1000, r.TechnicianId, Markers(r.Id).Count, r.Notes });
        return Csv.Write(["Host", "Started", "Ended", "DurationSeconds", "Technician", "Markers", "Notes"], rows);
    }

    /// <summary>
    /// Spaces become underscores as well as invalid characters, e.g. "pc 01:a" becomes "pc_01_a".
    /// </summary>
    private static string Sanitize(string s) => string.Concat(s.Select(c =>
        Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
}
