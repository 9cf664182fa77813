/*
 * A row of the audit_log table recording one action: who ran it, for which customer and hosts, its
 * danger level and result.
 */
namespace Zenlavia.Core;

[Table("audit_log")]
public sealed class AuditEntry : IEntity
{
    public long Id { get; set; }
    /// <summary>
    /// Defaults to Time.NowMs when the object is constructed.
    /// </summary>
    public long Ms { get; set; } = Time.NowMs;
    public long? CustomerId { get; set; }
    public string Technician { get; set; } = "";
    public string Hosts { get; set; } = "";
    public string Action { get; set; } = "";
    public string Parameters { get; set; } = "";
    public DangerLevel Danger { get; set; }
    public string Result { get; set; } = "";
    public string PrevHash { get; set; } = "";
    public string Hash { get; set; } = "";
}
