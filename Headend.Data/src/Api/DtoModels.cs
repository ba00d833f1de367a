/*
 * Immutable records that carry server status, first-time setup, sign-in and token refresh data
 * between client and server.
 */
namespace Headend.Data.Api;

public sealed record ServerInfo(string Name, string Version, bool NeedsSetup, bool RequireTwoFactor, string Fingerprint = "");
public sealed record SetupRequest(string Email, string Name, string Initials, string Password, string CompanyName, string SetupCode = "");
public sealed record SignInRequest(string Email, string Password, string Code, string DeviceName);
/// <summary>
/// Besides the tokens, a sign-in result carries two flags that signal follow-up steps: setting up
/// two-factor and changing the password.
/// </summary>
public sealed record SignInResult(string AccessToken, string RefreshToken, DateTimeOffset AccessExpires, UserInfo User, bool MustSetUpTwoFactor, bool MustChangePassword);
public sealed record SignInChallenge(bool NeedsCode, string Message);
public sealed record RefreshRequest(string RefreshToken);
