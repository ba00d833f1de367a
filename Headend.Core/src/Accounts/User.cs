namespace Headend.Core.Accounts;

/// <summary>
/// A person who signs in to a Headend server. Only a salted hash of the password is kept;
/// TotpSecret is set once two-factor is switched on.
/// </summary>
public sealed class User
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Initials { get; set; } = "";
    public Role Role { get; set; }
    public bool Disabled { get; set; }

    public string PasswordHash { get; set; } = "";
    /// <summary>Set when an admin hands out a temporary password.</summary>
    public bool MustChangePassword { get; set; }

    public string TotpSecret { get; set; } = "";
    public bool TotpEnabled { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Null until the first sign-in.</summary>
    public DateTimeOffset? LastSignIn { get; set; }
}
