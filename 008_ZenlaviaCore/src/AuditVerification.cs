namespace Zenlavia.Core;

/// <summary>
/// Outcome of IAuditLog.Verify, naming the broken row's id when there is one.
/// </summary>
public sealed record AuditVerification(bool Ok, long? BrokenRowId, string Message);
