using Zenlavia.Core;

namespace Zenlavia.Remote;

/// <summary>One host's outcome within a multi-host run.</summary>
public sealed record HostRunResult(ManagedHost Host, RemoteResult Result);
