using Zenlavia.Core;

namespace Zenlavia.Transfer;

/// <summary>
/// Process-lifetime implementation of <see cref="ITransferStore"/>.
/// Nothing survives a restart. Records are copied on the way in and out,
/// so callers never share an instance with the store.
/// </summary>
public sealed class InMemoryTransferStore : ITransferStore
{
    private readonly object _gate = new();
    private readonly Dictionary<long, TransferRecord> _records = new();
    private long _nextId;

    /// <inheritdoc/>
    public long Add(TransferRecord record)
    {
        lock (_gate)
        {
            // The caller's record gets the new id too, so it can pass the same instance to Update
            // later; ids start at 1.
            record.Id = ++_nextId;
            // A copy is stored so later changes to the caller's instance do not reach the store
            // until Update.
            _records[record.Id] = Clone(record);
            return record.Id;
        }
    }

    /// <inheritdoc/>
    public void Update(TransferRecord record)
    {
        lock (_gate)
        {
            // An id that was never added is inserted rather than rejected.
            _records[record.Id] = Clone(record);
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<TransferRecord> Incomplete()
    {
        lock (_gate)
        {
            // Completed or other terminal states are left out; each result is a copy, so editing
            // it changes nothing stored.
            return _records.Values
                .Where(r => r.State is TransferState.Queued
                                    or TransferState.Running
                                    or TransferState.Paused)
                .OrderBy(r => r.Id)
                .Select(Clone)
                .ToList();
        }
    }

    /// <summary>Every stored transfer, in id order.</summary>
    public IReadOnlyList<TransferRecord> All()
    {
        lock (_gate) { return _records.Values.OrderBy(r => r.Id).Select(Clone).ToList(); }
    }

    private static TransferRecord Clone(TransferRecord r) =>
        new()
        {
            Id = r.Id,
            SourceUri = r.SourceUri,
            DestUri = r.DestUri,
            Size = r.Size,
            Transferred = r.Transferred,
            State = r.State,
            Hash = r.Hash,
            Verified = r.Verified,
            StartMs = r.StartMs,
            EndMs = r.EndMs,
            Error = r.Error,
        };
}
