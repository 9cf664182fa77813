namespace Zenlavia.Transfer;

/// <summary>
/// Free space on whatever volume a path belongs to. Optional: a provider
/// whose storage has no meaningful notion of it simply does not implement this.
/// </summary>
public interface IFreeSpaceProvider
{
    /// <summary>Bytes free at a path, or null when there is no answer to give.</summary>
    long? FreeBytes(string path);
}
