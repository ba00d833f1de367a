/*
 * Declares account and change-log data: user roles, session token records, and job change entries
 * that each hold text items and a list of ChangeItem patches.
 */
namespace Headend.Core.Accounts;
public enum Role { Operator, Planner, Editor, Admin }
public sealed class SessionToken
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string TokenHash { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastUsedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// ExpiresAt has no initializer, so it stays default(DateTimeOffset), the minimum value, until
    /// a caller sets it. CreatedAt and LastUsedAt take the UTC time when the object is built.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// RevokedAt starts null.
    /// </summary>
    public DateTimeOffset? RevokedAt { get; set; }
}
public sealed class JobChange
{
    public long Seq { get; set; }
    public Guid JobId { get; set; }
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public string By { get; set; } = "";
    public int Records { get; set; }
    public List<string> Items { get; set; } = new();
    /// <summary>
    /// Items and Patches both start as empty lists rather than null.
    /// </summary>
    public List<ChangeItem> Patches { get; set; } = new();
}
public sealed class ChangeItem
{
    public string T { get; set; } = "";
    public Guid Id { get; set; }
    public string Op { get; set; } = "";
    public string? Patch { get; set; }
    public string? Hash { get; set; }
    public string? Meta { get; set; }
    /// <summary>
    /// Patch, Hash, Meta and Shapes are all null until assigned.
    /// </summary>
    public Dictionary<Guid, string>? Shapes { get; set; }
}
