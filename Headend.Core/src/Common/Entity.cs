namespace Headend.Core.Common;

/// <summary>
/// Everything the app files away: a job, a part, an accessory.
/// Identity plus who/when/which-revision — the header every top-level object carries.
/// </summary>
public abstract class Entity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Records file under the default company unless they are given another.
    /// </summary>
    public Guid CompanyId { get; set; } = Common.Company.DefaultId;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string CreatedBy { get; set; } = "";

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string UpdatedBy { get; set; } = "";

    /// <summary>Bumps on every save so two editors don't silently overwrite each other.</summary>
    public int Revision { get; set; } = 1;

    /// <summary>Called before every write, so the headers can't drift.</summary>
    public void Touch(string user)
    {
        UpdatedAt = DateTimeOffset.UtcNow;
        UpdatedBy = user;
        // Any write path that skips Touch leaves the revision unchanged, so a concurrent edit
        // would not be seen.
        Revision++;
    }

    /// <summary>Stamps audit without bumping the revision — for one-shot maintenance, not editing.</summary>
    public void Stamp(string user)
    {
        UpdatedAt = DateTimeOffset.UtcNow;
        // An empty user keeps the previous editor's name and only moves the timestamp.
        if (user.Length > 0) UpdatedBy = user;
    }
}
