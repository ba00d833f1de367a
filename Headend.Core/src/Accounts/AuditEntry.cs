namespace Headend.Core.Accounts;

/// <summary>
/// One line of the server's audit trail: who did what, to whom or to which job. Id grows with
/// every entry, so the newest entries have the highest ids.
/// </summary>
public sealed class AuditEntry
{
    public long Id { get; set; }
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public string User { get; set; } = "";
    public string Action { get; set; } = "";
    public string Details { get; set; } = "";
    public Guid? JobId { get; set; }
}
