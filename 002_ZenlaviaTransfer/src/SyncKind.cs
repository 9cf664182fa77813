namespace Zenlavia.Transfer;

/// <summary>What a change does to its destination.</summary>
public enum SyncKind { Add, Update, Delete }
