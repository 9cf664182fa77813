/*
 * Tallies per-host outcomes into success and failure counts, and builds an audit line that lists
 * the failed hosts.
 */
using Zenlavia.Core;

namespace Zenlavia.Remote;

/// <summary>The outcome of running one script across several hosts.</summary>
public sealed record MultiRunResult(IReadOnlyList<HostRunResult> Results) : IAuditSummary
{
    public int Succeeded => Results.Count(r => r.Result.Ok);
    public int Failed    => Results.Count - Succeeded;

    /// <summary>
    /// With one failure among three results, this gives "2 succeeded, 1 failed: " followed by that
    /// host.
    /// </summary>
    public string AuditSummary =>
        $"{Succeeded} succeeded, {Failed} failed" +
        (Failed > 0 ? ": " + string.Join(", ", Results.Where(r => !r.Result.Ok).Select(r => r.Host)) : "");
}
