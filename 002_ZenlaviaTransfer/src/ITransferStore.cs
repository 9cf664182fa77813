using Zenlavia.Core;

namespace Zenlavia.Transfer;

/// <summary>
/// Storage for in-flight transfers. The transfer engine references only this
/// interface; <see cref="InMemoryTransferStore"/> is one implementation.
/// </summary>
public interface ITransferStore
{
    /// <summary>
    /// Persists a new transfer and returns its assigned identifier (the
    /// store owns id allocation).
    /// </summary>
    long Add(TransferRecord record);

    /// <summary>Overwrites an existing transfer record by id.</summary>
    void Update(TransferRecord record);

    /// <summary>Transfers that have not finished, in id order.</summary>
    IReadOnlyList<TransferRecord> Incomplete();
}
