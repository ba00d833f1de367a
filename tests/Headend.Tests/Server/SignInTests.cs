using Headend.Client;
using Headend.Core.Accounts;
using Headend.Core.Jobs;
using Headend.Data.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Headend.Tests.Server;

/// <summary>The stand-in Headend server started in-process on a loopback port, in its own
/// temporary data folder.</summary>
public sealed class LocalServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public const string SetupCode = "5E7C0DE5";
    public string Folder { get; }
    public string Url { get; }
    public string Fingerprint { get; }

    private LocalServer(WebApplication app, string folder, string url, string fingerprint)
        => (_app, Folder, Url, Fingerprint) = (app, folder, url, fingerprint);

    public static async Task<LocalServer> StartAsync(bool requireTwoFactor = true, string? folder = null, string url = "https://127.0.0.1:0")
    {
        folder ??= Path.Combine(Path.GetTempPath(), "headend-server-test-" + Guid.NewGuid().ToString("N"));
        var app = HeadendServer.ServerHost.Build(["--urls", url, "--data", folder,
            "--require-two-factor", requireTwoFactor ? "true" : "false", "--setup-code", SetupCode, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        return new LocalServer(app, folder, HeadendServer.ServerHost.Address(app),
            app.Services.GetRequiredService<HeadendServer.ServerData>().Fingerprint);
    }

    /// <summary>A client as the desktop makes one, its own data folder, the certificate pinned.</summary>
    public ServerConnection Connect(string? clientFolder = null)
        => new(Url, clientFolder ?? Path.Combine(Folder, "client-" + Guid.NewGuid().ToString("N")), null, Fingerprint);

    /// <summary>A server with its first admin set up and signed in on the returned connection.</summary>
    public static async Task<(LocalServer Server, ServerConnection Admin)> WithAdminAsync()
    {
        var server = await StartAsync(requireTwoFactor: false);
        var admin = server.Connect();
        await admin.SetupAsync(new SetupRequest("ann@example.com", "Ann Admin", "AA", "correct horse 1", "Acme Security", LocalServer.SetupCode));
        await admin.SignInAsync("ann@example.com", "correct horse 1", "");
        return (server, admin);
    }

    /// <summary>Stops listening and keeps the data folder, so a server started on it later is the same server.</summary>
    public Task StopAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public class SignInTests
{
    [Fact]
    public async Task FirstRunSetsUpAdminThenTwoStepSignInWithCode()
    {
        await using var server = await LocalServer.StartAsync();
        // First contact: the certificate isn't trusted and its fingerprint is the one the server prints.
        using var stranger = new ServerConnection(server.Url, Path.Combine(server.Folder, "c0"));
        var untrusted = await Assert.ThrowsAsync<UntrustedServerException>(() => stranger.InfoAsync());
        Assert.Equal(server.Fingerprint, untrusted.Fingerprint);

        using var conn = server.Connect();
        Assert.True((await conn.InfoAsync()).NeedsSetup);
        await conn.SetupAsync(new SetupRequest("ann@example.com", "Ann Admin", "AA", "correct horse 1", "Acme Security", LocalServer.SetupCode));
        Assert.False((await conn.InfoAsync()).NeedsSetup);

        // Signed in without a code, but two-step setup has to come first: nothing else answers.
        Assert.True(await conn.SignInAsync("ann@example.com", "correct horse 1", ""));
        Assert.True(conn.MustSetUpTwoFactor);
        Assert.Equal(Role.Admin, conn.User!.Role);
        await Assert.ThrowsAsync<ServerException>(() => conn.GetAsync<List<Job>>("api/jobs"));

        var start = await conn.StartTwoFactorAsync();
        Assert.Contains("secret=" + start.Secret, start.SetupUri);
        await conn.ConfirmTwoFactorAsync(Totp.Code(start.Secret, DateTimeOffset.UtcNow));
        Assert.False(conn.MustSetUpTwoFactor);
        Assert.True(conn.User!.TwoFactorEnabled);
        await conn.SignOutAsync();

        // From now on the password alone asks for the code.
        Assert.False(await conn.SignInAsync("ann@example.com", "correct horse 1", ""));
        Assert.True(await conn.SignInAsync("ann@example.com", "correct horse 1", Totp.Code(start.Secret, DateTimeOffset.UtcNow)));
        Assert.Empty(await conn.GetAsync<List<Job>>("api/jobs"));
    }

    [Fact]
    public async Task WrongPasswordOrCodeIsRefusedWithTheServersMessage()
    {
        await using var server = await LocalServer.StartAsync();
        using var conn = server.Connect();
        // Setup needs the code from the server's log.
        await Assert.ThrowsAsync<ServerException>(() => conn.SetupAsync(
            new SetupRequest("ann@example.com", "Ann Admin", "AA", "correct horse 1", "Acme Security", "guess")));
        await conn.SetupAsync(new SetupRequest("ann@example.com", "Ann Admin", "AA", "correct horse 1", "Acme Security", LocalServer.SetupCode));
        var wrong = await Assert.ThrowsAsync<ServerException>(() => conn.SignInAsync("ann@example.com", "wrong horse 1", ""));
        Assert.Equal("That email and password don't match.", wrong.Message);
        Assert.False(conn.IsSignedIn);

        await conn.SignInAsync("ann@example.com", "correct horse 1", "");
        var start = await conn.StartTwoFactorAsync();
        // A code from the wrong secret doesn't confirm it.
        await Assert.ThrowsAsync<ServerException>(() => conn.ConfirmTwoFactorAsync(Totp.Code(Totp.NewSecret(), DateTimeOffset.UtcNow)));
        await conn.ConfirmTwoFactorAsync(Totp.Code(start.Secret, DateTimeOffset.UtcNow));
        await conn.SignOutAsync();
        await Assert.ThrowsAsync<ServerException>(() => conn.SignInAsync("ann@example.com", "correct horse 1", "000000"));
        // And a second setup on a server that has an admin is refused.
        await Assert.ThrowsAsync<ServerException>(() => conn.SetupAsync(new SetupRequest("eve@example.com", "Eve", "E", "correct horse 2", "X", LocalServer.SetupCode)));
    }

    [Fact]
    public async Task SavedSessionResumesThroughRefreshUntilSignedOutEverywhere()
    {
        ServerConnection.Protect = b => b;
        ServerConnection.Unprotect = b => b;
        try
        {
            var (server, admin) = await LocalServer.WithAdminAsync();
            await using var _ = server;
            using var __ = admin;
            var folder = Path.Combine(server.Folder, "bob-pc");
            var me = await admin.PostAsync<UserInfo>("api/users",
                new CreateUserRequest("bob@example.com", "Bob", "BB", Role.Admin, "temporary-42!"));
            using (var bob = server.Connect(folder))
            {
                Assert.True(await bob.SignInAsync("bob@example.com", "temporary-42!", ""));
                Assert.True(bob.MustChangePassword);
                await bob.ChangePasswordAsync("temporary-42!", "bobs own password 7");
            }

            // The next start picks the session back up with the saved refresh token.
            using var again = server.Connect(folder);
            Assert.True(await again.ResumeAsync());
            Assert.Equal("bob@example.com", again.User!.Email);
            Assert.False(again.MustChangePassword);

            await admin.PostAsync($"api/users/{me.Id}/sign-out-everywhere", null);
            using var later = server.Connect(folder);
            Assert.False(await later.ResumeAsync());
        }
        finally { ServerConnection.Protect = ServerConnection.Unprotect = null; }
    }
}
