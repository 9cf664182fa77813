using Zenlavia.Core;

namespace Zenlavia.Services;

/// The result of a host-list import.
public sealed record ImportResult(int Imported, int Skipped, IReadOnlyList<string> Messages);
