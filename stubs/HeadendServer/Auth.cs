// Stand-in for the Headend server, which is not in this repository: accounts, sessions and
// two-step sign-in through Headend.Core.Accounts (User, SessionToken, Totp, Role), with
// PBKDF2-hashed passwords and rotating refresh tokens.
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Headend.Core.Accounts;
using Headend.Core.Common;
using Headend.Data;
using Headend.Data.Api;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace HeadendServer;

public static class Passwords
{
    private const int Iterations = 100_000;

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string stored)
    {
        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256") return false;
        var expected = Convert.FromBase64String(parts[3]);
        var actual = Rfc2898DeriveBytes.Pbkdf2(password ?? "", Convert.FromBase64String(parts[2]),
            int.Parse(parts[1]), HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>Refresh tokens are stored only as this hash (SessionToken.TokenHash).</summary>
    public static string TokenHash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    public static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>Short-lived access tokens, held in memory: a restart only costs each client one refresh.</summary>
public sealed class Tokens
{
    public static readonly TimeSpan AccessLife = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan RefreshLife = TimeSpan.FromDays(30);

    public sealed record Grant(Guid UserId, Guid SessionId, DateTimeOffset Expires);
    private readonly ConcurrentDictionary<string, Grant> _grants = new();

    public (string Token, DateTimeOffset Expires) Issue(Guid userId, Guid sessionId)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var (k, g) in _grants) if (g.Expires < now) _grants.TryRemove(k, out _);
        var token = Passwords.NewToken();
        var expires = now + AccessLife;
        _grants[token] = new Grant(userId, sessionId, expires);
        return (token, expires);
    }

    public Grant? Find(string token)
        => _grants.TryGetValue(token, out var g) && g.Expires > DateTimeOffset.UtcNow ? g : null;

    /// <summary>Opens a new session (one SessionToken row) and returns what the client keeps.</summary>
    public async Task<SignInResult> StartSessionAsync(HeadendDbContext db, User user, string device, ServerData data)
    {
        var refresh = Passwords.NewToken();
        var session = new SessionToken
        {
            UserId = user.Id, TokenHash = Passwords.TokenHash(refresh), DeviceName = device ?? "",
            ExpiresAt = DateTimeOffset.UtcNow + RefreshLife,
        };
        db.Sessions.Add(session);
        await db.SaveChangesAsync();
        return Result(user, session.Id, refresh, data);
    }

    public SignInResult Result(User user, Guid sessionId, string refresh, ServerData data)
    {
        var (access, expires) = Issue(user.Id, sessionId);
        return new SignInResult(access, refresh, expires, UserInfo.From(user),
            data.RequireTwoFactor && !user.TotpEnabled, user.MustChangePassword);
    }

    public static async Task RevokeAllAsync(HeadendDbContext db, Guid userId)
        => await db.Sessions.Where(s => s.UserId == userId && s.RevokedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.RevokedAt, DateTimeOffset.UtcNow));
}

/// <summary>
/// Bearer access tokens (the hub sends its token as access_token on the query string). The
/// user and session are read afresh on every request, so disabling an account or signing it out
/// everywhere takes effect at once.
/// </summary>
public sealed class TokenAuth(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
    UrlEncoder encoder, Tokens tokens, ServerData data) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "HeadendToken";
    /// <summary>Signed in, but two-step setup or a password change must come first: only
    /// api/me/... answers.</summary>
    public const string Limited = "limited";

    public static void AddPolicies(AuthorizationOptions o)
    {
        o.AddPolicy("session", p => p.RequireAuthenticatedUser());
        o.DefaultPolicy = new AuthorizationPolicyBuilder(SchemeName).RequireAuthenticatedUser()
            .RequireAssertion(c => !c.User.HasClaim(Limited, "true")).Build();
        o.AddPolicy("edit", p => p.Combine(o.DefaultPolicy).RequireRole(nameof(Role.Editor), nameof(Role.Admin)));
        o.AddPolicy("admin", p => p.Combine(o.DefaultPolicy).RequireRole(nameof(Role.Admin)));
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? token = null;
        var header = Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = header[7..].Trim();
        else if (Request.Path.StartsWithSegments("/hubs")) token = Request.Query["access_token"];
        if (string.IsNullOrEmpty(token)) return AuthenticateResult.NoResult();
        if (tokens.Find(token) is not { } grant) return AuthenticateResult.Fail("Expired or unknown token.");
        await using var db = data.Open();
        var user = await db.Users.AsNoTracking().SingleOrDefaultAsync(u => u.Id == grant.UserId);
        var session = await db.Sessions.AsNoTracking().SingleOrDefaultAsync(s => s.Id == grant.SessionId);
        if (user is null || user.Disabled || session is null || session.RevokedAt != null)
            return AuthenticateResult.Fail("Signed out.");
        var limited = user.MustChangePassword || (data.RequireTwoFactor && !user.TotpEnabled);
        var identity = new ClaimsIdentity([
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new Claim(ClaimTypes.Email, user.Email),
            new Claim(ClaimTypes.Role, user.Role.ToString()),
            new Claim("sid", session.Id.ToString()),
            new Claim(Limited, limited ? "true" : "false"),
        ], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}

/// <summary>The caller, as the handlers need it.</summary>
public static class Caller
{
    public static Guid Id(this ClaimsPrincipal p) => Guid.Parse(p.FindFirstValue(ClaimTypes.NameIdentifier)!);
    public static string Email(this ClaimsPrincipal p) => p.FindFirstValue(ClaimTypes.Email) ?? "";
    public static Guid SessionId(this ClaimsPrincipal p) => Guid.Parse(p.FindFirstValue("sid")!);
}

public static class AuthApi
{
    private const string BadCode = "That code isn't right. Codes change every 30 seconds; try the current one.";

    public static void Map(WebApplication app)
    {
        app.MapGet("api/health", async (ServerData data) =>
        {
            await using var db = data.Open();
            return new ServerInfo("Headend server (stand-in)", typeof(AuthApi).Assembly.GetName().Version?.ToString() ?? "1.0",
                !await db.Users.AnyAsync(), data.RequireTwoFactor, data.Fingerprint);
        });

        app.MapPost("api/auth/setup", async (SetupRequest req, ServerData data) =>
        {
            await using var db = data.Open(req.Email);
            if (await db.Users.AnyAsync()) return ServerHost.Message(403, "This server is already set up. Sign in instead.");
            if (!string.Equals(req.SetupCode?.Trim(), data.SetupCode, StringComparison.OrdinalIgnoreCase))
                return ServerHost.Message(403, "That setup code isn't right. It is in the server's start-up log.");
            if (Refused(req.Email, req.Password) is { } refused) return refused;
            var user = new User
            {
                Email = req.Email.Trim(), Name = req.Name.Trim(), Initials = req.Initials.Trim(), Role = Role.Admin,
                PasswordHash = Passwords.Hash(req.Password),
            };
            db.Users.Add(user);
            Audit(db, user.Email, "Server set up", $"{user.Name} <{user.Email}> is the first admin");
            await db.SaveChangesAsync();
            var company = new CompanyStore(() => data.Open(user.Email));
            var standards = await company.LoadStandardsAsync();
            if (!string.IsNullOrWhiteSpace(req.CompanyName)) standards.CompanyName = req.CompanyName.Trim();
            await company.SaveStandardsAsync(standards);
            return Results.Ok(UserInfo.From(user));
        });

        app.MapPost("api/auth/signin", async (SignInRequest req, ServerData data, Tokens tokens) =>
        {
            await using var db = data.Open();
            var email = (req.Email ?? "").Trim().ToLower();
            var user = await db.Users.SingleOrDefaultAsync(u => u.Email.ToLower() == email);
            if (user is null || !Passwords.Verify(req.Password ?? "", user.PasswordHash))
                return ServerHost.Message(401, "That email and password don't match.");
            if (user.Disabled) return ServerHost.Message(403, "This account is turned off. Ask an admin.");
            if (user.TotpEnabled)
            {
                if (string.IsNullOrWhiteSpace(req.Code))
                    return Results.Ok(new SignInChallenge(true, "Enter the 6-digit code from your authenticator app."));
                if (!Totp.Verify(user.TotpSecret, req.Code, DateTimeOffset.UtcNow)) return ServerHost.Message(401, BadCode);
            }
            user.LastSignIn = DateTimeOffset.UtcNow;
            return Results.Ok(await tokens.StartSessionAsync(db, user, req.DeviceName, data));
        });

        app.MapPost("api/auth/refresh", async (RefreshRequest req, ServerData data, Tokens tokens) =>
        {
            await using var db = data.Open();
            var hash = Passwords.TokenHash(req.RefreshToken ?? "");
            var session = await db.Sessions.SingleOrDefaultAsync(s => s.TokenHash == hash);
            var user = session is null ? null : await db.Users.SingleOrDefaultAsync(u => u.Id == session.UserId);
            if (session is null || user is null || session.RevokedAt != null || session.ExpiresAt < DateTimeOffset.UtcNow || user.Disabled)
                return ServerHost.Message(401, "Your session has ended. Sign in again.");
            // Each refresh token is good once: the next one replaces it.
            var refresh = Passwords.NewToken();
            session.TokenHash = Passwords.TokenHash(refresh);
            session.LastUsedAt = DateTimeOffset.UtcNow;
            session.ExpiresAt = DateTimeOffset.UtcNow + Tokens.RefreshLife;
            await db.SaveChangesAsync();
            return Results.Ok(tokens.Result(user, session.Id, refresh, data));
        });

        app.MapPost("api/auth/signout", async (RefreshRequest req, ServerData data) =>
        {
            await using var db = data.Open();
            var hash = Passwords.TokenHash(req.RefreshToken ?? "");
            await db.Sessions.Where(s => s.TokenHash == hash && s.RevokedAt == null)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.RevokedAt, DateTimeOffset.UtcNow));
            return Results.Ok();
        });

        var me = app.MapGroup("api/me").RequireAuthorization("session");
        me.MapPost("2fa/start", async (ClaimsPrincipal p, ServerData data) =>
        {
            await using var db = data.Open(p.Email());
            var user = await db.Users.SingleAsync(u => u.Id == p.Id());
            if (user.TotpEnabled) return ServerHost.Message(400, "Two-step sign-in is already set up. An admin can reset it.");
            user.TotpSecret = Totp.NewSecret();
            await db.SaveChangesAsync();
            return Results.Ok(new TwoFactorStart(user.TotpSecret, Totp.SetupUri(user.TotpSecret, user.Email)));
        });
        me.MapPost("2fa/confirm", async (CodeRequest req, ClaimsPrincipal p, ServerData data, Tokens tokens) =>
        {
            await using var db = data.Open(p.Email());
            var user = await db.Users.SingleAsync(u => u.Id == p.Id());
            if (user.TotpEnabled) return ServerHost.Message(400, "Two-step sign-in is already set up.");
            if (user.TotpSecret.Length == 0) return ServerHost.Message(400, "Start two-step setup first.");
            if (!Totp.Verify(user.TotpSecret, req.Code ?? "", DateTimeOffset.UtcNow)) return ServerHost.Message(400, BadCode);
            user.TotpEnabled = true;
            Audit(db, user.Email, "Two-step sign-in set up", user.Email);
            // The session that set it up is replaced by a fresh one.
            var session = await db.Sessions.SingleAsync(s => s.Id == p.SessionId());
            session.RevokedAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync();
            var device = session.DeviceName;
            return Results.Ok(await tokens.StartSessionAsync(db, user, device, data));
        });
        me.MapPost("password", async (ChangePasswordRequest req, ClaimsPrincipal p, ServerData data) =>
        {
            await using var db = data.Open(p.Email());
            var user = await db.Users.SingleAsync(u => u.Id == p.Id());
            if (!Passwords.Verify(req.CurrentPassword ?? "", user.PasswordHash))
                return ServerHost.Message(400, "Your current password isn't right.");
            if (Refused(user.Email, req.NewPassword) is { } refused) return refused;
            if (req.NewPassword == req.CurrentPassword) return ServerHost.Message(400, "Pick a password different from the current one.");
            user.PasswordHash = Passwords.Hash(req.NewPassword);
            user.MustChangePassword = false;
            Audit(db, user.Email, "Password changed", user.Email);
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        app.MapGet("api/directory", async (ServerData data) =>
        {
            await using var db = data.Open();
            return (await db.Users.AsNoTracking().ToListAsync())
                .OrderBy(u => u.Name).Select(u => new { u.Email, u.Name, u.Initials }).ToList();
        }).RequireAuthorization();

        var users = app.MapGroup("api/users").RequireAuthorization("admin");
        users.MapGet("", async (ServerData data) =>
        {
            await using var db = data.Open();
            return (await db.Users.AsNoTracking().ToListAsync()).OrderBy(u => u.Name).Select(UserInfo.From).ToList();
        });
        users.MapGet("audit", async (ServerData data) =>
        {
            await using var db = data.Open();
            return (await db.Audit.AsNoTracking().ToListAsync()).OrderByDescending(a => a.At).Take(500).ToList();
        });
        users.MapPost("", async (CreateUserRequest req, ClaimsPrincipal p, ServerData data) =>
        {
            await using var db = data.Open(p.Email());
            var email = (req.Email ?? "").Trim();
            if (await db.Users.AnyAsync(u => u.Email.ToLower() == email.ToLower()))
                return ServerHost.Message(400, $"Someone already signs in as {email}.");
            if (Refused(email, req.TemporaryPassword) is { } refused) return refused;
            var user = new User
            {
                Email = email, Name = req.Name.Trim(), Initials = req.Initials.Trim(), Role = req.Role,
                PasswordHash = Passwords.Hash(req.TemporaryPassword), MustChangePassword = true,
            };
            db.Users.Add(user);
            Audit(db, p.Email(), "Person added", $"{user.Name} <{user.Email}> as {user.Role}");
            await db.SaveChangesAsync();
            return Results.Ok(UserInfo.From(user));
        });
        users.MapPut("{id:guid}", async (Guid id, UpdateUserRequest req, ClaimsPrincipal p, ServerData data) =>
        {
            await using var db = data.Open(p.Email());
            var user = await db.Users.SingleAsync(u => u.Id == id);
            var what = new List<string>();
            if (user.Name != req.Name) what.Add($"name {req.Name}");
            if (user.Initials != req.Initials) what.Add($"initials {req.Initials}");
            if (user.Role != req.Role) what.Add($"role {user.Role} → {req.Role}");
            if (user.Disabled != req.Disabled) what.Add(req.Disabled ? "turned off" : "turned on");
            (user.Name, user.Initials, user.Role, user.Disabled) = (req.Name.Trim(), req.Initials.Trim(), req.Role, req.Disabled);
            if (req.Disabled) await Tokens.RevokeAllAsync(db, id);
            Audit(db, p.Email(), "Person changed", $"{user.Email}: {(what.Count > 0 ? string.Join(", ", what) : "no change")}");
            await db.SaveChangesAsync();
            return Results.Ok(UserInfo.From(user));
        });
        users.MapPost("{id:guid}/reset-password", async (Guid id, ResetPasswordRequest req, ClaimsPrincipal p, ServerData data) =>
        {
            await using var db = data.Open(p.Email());
            var user = await db.Users.SingleAsync(u => u.Id == id);
            if (Refused(user.Email, req.TemporaryPassword) is { } refused) return refused;
            user.PasswordHash = Passwords.Hash(req.TemporaryPassword);
            user.MustChangePassword = true;
            await Tokens.RevokeAllAsync(db, id);
            Audit(db, p.Email(), "Password reset", user.Email);
            await db.SaveChangesAsync();
            return Results.Ok();
        });
        users.MapPost("{id:guid}/reset-2fa", async (Guid id, ClaimsPrincipal p, ServerData data) =>
        {
            await using var db = data.Open(p.Email());
            var user = await db.Users.SingleAsync(u => u.Id == id);
            (user.TotpEnabled, user.TotpSecret) = (false, "");
            Audit(db, p.Email(), "Two-step sign-in reset", user.Email);
            await db.SaveChangesAsync();
            return Results.Ok();
        });
        users.MapPost("{id:guid}/sign-out-everywhere", async (Guid id, ClaimsPrincipal p, ServerData data) =>
        {
            await using var db = data.Open(p.Email());
            var user = await db.Users.SingleAsync(u => u.Id == id);
            await Tokens.RevokeAllAsync(db, id);
            Audit(db, p.Email(), "Signed out everywhere", user.Email);
            await db.SaveChangesAsync();
            return Results.Ok();
        });
    }

    /// <summary>The few rules a new password has to meet.</summary>
    private static IResult? Refused(string? email, string? password)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return ServerHost.Message(400, "Enter an email address.");
        password ??= "";
        if (password.Length < 12 || !password.Any(char.IsLetter) || !password.Any(char.IsDigit) || password.All(char.IsLetterOrDigit))
            return ServerHost.Message(400, "Passwords need 12 or more characters, with letters, numbers and symbols.");
        return null;
    }

    public static void Audit(HeadendDbContext db, string who, string action, string details)
        => db.Audit.Add(new AuditEntry { User = who, Action = action, Details = details, At = DateTimeOffset.UtcNow });
}
