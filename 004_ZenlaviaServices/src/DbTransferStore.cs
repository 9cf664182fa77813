using Zenlavia.Core;
using Zenlavia.Transfer;

namespace Zenlavia.Services;

/// <summary>Transfer persistence in the workspace DB: records are added and updated, and queued, running
/// or paused transfers are listed as incomplete.</summary>
public sealed class DbTransferStore(Workspace ws) : ITransferStore
{
    /// <summary>
    /// Returns the new row id from the repository.
    /// </summary>
    public long Add(TransferRecord record) => ws.Repo.Insert(record);

    public void Update(TransferRecord record) => ws.Repo.Update(record);

    /// <summary>
    /// Completed and failed states are left out; ordering by id resumes transfers in the order they
    /// were added.
    /// </summary>
    public IReadOnlyList<TransferRecord> Incomplete() =>
        ws.Repo.Where<TransferRecord>("WHERE state IN (@q,@r,@p) ORDER BY id", new
        {
            q = (int)TransferState.Queued,
            r = (int)TransferState.Running,
            p = (int)TransferState.Paused,
        });
}
