namespace Zenlavia.Discovery;

/// <summary>
/// Progress notification emitted periodically during a scan. Useful for
/// driving progress bars without polling shared state.
/// </summary>
/// <param name="Scanned">Total probes completed so far across all targets.</param>
/// <param name="Total">Total probes scheduled.</param>
/// <param name="Found">Hosts discovered (i.e. responded to at least one probe).</param>
public sealed record ScanProgress(int Scanned, int Total, int Found);
