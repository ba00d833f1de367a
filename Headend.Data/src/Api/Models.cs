/*
 * Records that carry account data through the API: user details projected from a domain User,
 * two-factor setup values, and request bodies for codes, password changes and creating, updating
 * or resetting users.
 */
namespace Headend.Data.Api;

using Core.Accounts;

public sealed record UserInfo(
    Guid Id, string Email, string Name, string Initials,
    Role Role, bool TwoFactorEnabled, bool Disabled, DateTimeOffset? LastSignIn)
{
    /// <summary>
    /// The user's TotpEnabled flag becomes TwoFactorEnabled; every other field copies across under
    /// the same name.
    /// </summary>
    public static UserInfo From(User u) => new(u.Id, u.Email, u.Name, u.Initials, u.Role,
        u.TotpEnabled, u.Disabled, u.LastSignIn);
}

public sealed record TwoFactorStart(string Secret, string SetupUri);

public sealed record CodeRequest(string Code);
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

public sealed record CreateUserRequest(string Email, string Name, string Initials, Role Role, string TemporaryPassword);
public sealed record UpdateUserRequest(string Name, string Initials, Role Role, bool Disabled);
public sealed record ResetPasswordRequest(string TemporaryPassword);
