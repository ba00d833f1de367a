/*
 * Runs server-mode scenarios through the desktop view models against an in-process LocalServer.
 * Each test gets a fresh data folder passed through the HEADEND_DATA environment variable.
 * InitializeAsync starts the server and sets that variable before AppServices.StartAsync, so the
 * services use the new folder. DisposeAsync closes the open job, clears the variable, stops the
 * server and clears SQLite pools before deleting the folder. The collection attribute keeps these
 * tests, which change a process-wide variable, from running in parallel with others in that
 * collection.
 */
using Headend.Core.Jobs;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;
using Headend.Tests.DesktopVm;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Headend.Tests.Server;

/// <summary>Server mode through the program's own view models (MainViewModel, SignInViewModel,
/// SettingsViewModel) against the in-process stand-in, from an empty data folder.</summary>
[Collection("HEADEND_DATA")]
public sealed class DesktopServerTests : IAsyncLifetime
{
    /// <summary>
    /// A GUID in "N" format (32 hex digits, no hyphens) makes the folder name unique for each test
    /// instance.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "headend-server-vm-" + Guid.NewGuid().ToString("N"));
    private LocalServer _server = null!;
    private MainViewModel _main = null!;

    public async Task InitializeAsync()
    {
        _server = await LocalServer.StartAsync(requireTwoFactor: false);
        Environment.SetEnvironmentVariable("HEADEND_DATA", _folder);
        _main = new MainViewModel(await AppServices.StartAsync()) { Dialogs = new ScriptedDialogs() };
    }

    public async Task DisposeAsync()
    {
        await _main.CloseJobAsync();
        Environment.SetEnvironmentVariable("HEADEND_DATA", null);
        await _server.DisposeAsync();
        // Pooled SQLite connections can keep the database file open, which would make the folder
        // delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>Settings → connect, trust the certificate, set up the first admin.</summary>
    private async Task<SignInViewModel> SetUpFirstAdminAsync()
    {
        // Connect on the settings page switches the current page to sign-in. The server URL must
        // be set before its own Connect runs.
        await _main.Settings.ConnectCommand.ExecuteAsync(null);
        var signIn = Assert.IsType<SignInViewModel>(_main.CurrentPage);
        signIn.ServerUrl = _server.Url;
        await signIn.ConnectCommand.ExecuteAsync(null);
        // The server has no users yet, so connecting lands on the setup step; any error text
        // becomes the assertion message.
        Assert.True(signIn.IsSetupStep, signIn.Error);
        (signIn.SetupCode, signIn.SetupName, signIn.SetupInitials, signIn.Email) = (LocalServer.SetupCode, "Ann Admin", "AA", "ann@example.com");
        signIn.Password = signIn.SetupPassword2 = "correct horse 1";
        await signIn.SetupCommand.ExecuteAsync(null);
        // An empty Error means the first admin was created and signed in.
        Assert.Equal("", signIn.Error);
        return signIn;
    }

    [Fact]
    public async Task SidebarShowsUserAndModeAfterSignInSignOutAndThisPcOnly()
    {
        await SetUpFirstAdminAsync();
        Assert.Same(_main.Jobs, _main.CurrentPage);
        Assert.Equal(("Ann Admin · Admin", "Server: 127.0.0.1", true), (_main.UserName, _main.ModeText, _main.ShowUsers));
        // Connecting saved the trusted certificate's fingerprint in the data folder's connection
        // settings.
        Assert.Equal(_server.Fingerprint, ConnectionSettings.Load(_folder).Fingerprint);

        var raised = new List<string?>();
        // Records the names of raised properties to show the sidebar was told that UserName
        // changed.
        _main.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        await _main.Settings.SignOutCommand.ExecuteAsync(null);
        var signIn = Assert.IsType<SignInViewModel>(_main.CurrentPage);
        // Nobody is signed in now: the sidebar names this PC's user, not the one who left.
        Assert.Contains(nameof(MainViewModel.UserName), raised);
        Assert.Equal((Environment.UserName, "Server: 127.0.0.1"), (_main.UserName, _main.ModeText));

        await signIn.UseThisPcOnlyCommand.ExecuteAsync(null);
        Assert.Equal((Environment.UserName, "This PC only", false), (_main.UserName, _main.ModeText, _main.ShowUsers));
        // Choosing this PC only is saved as mode "local" and hides the users entry.
        Assert.Equal("local", ConnectionSettings.Load(_folder).Mode);
    }

    [Fact]
    public async Task StartingWhileTheServerIsDownOrItsCertificateChangedGoesToSignIn()
    {
        // Protect and Unprotect are replaced by pass-through functions for this test. The finally
        // block puts back null so later tests are unaffected.
        Headend.Client.ServerConnection.Protect = Headend.Client.ServerConnection.Unprotect = b => b;
        try
        {
            await SetUpFirstAdminAsync();
            await _server.StopAsync();
            // With the server down, a fresh start opens on the sign-in page.
            Assert.IsType<SignInViewModel>(new MainViewModel(await AppServices.StartAsync()).CurrentPage);

            // The server back: the next start resumes the saved session without a password.
            await using var back = await LocalServer.StartAsync(requireTwoFactor: false, _server.Folder, _server.Url);
            var services = await AppServices.StartAsync();
            Assert.Equal((false, "ann@example.com"), (services.NeedsSignIn, services.CurrentUser));

            // The server rebuilt with a new certificate: sign-in, where Connect trusts the new one.
            await back.StopAsync();
            // With the certificate file gone, the server restarted on the same folder and URL
            // comes up with a new certificate, so the saved fingerprint no longer matches.
            File.Delete(Path.Combine(_server.Folder, "server-certificate.pfx"));
            await using var rebuilt = await LocalServer.StartAsync(requireTwoFactor: false, _server.Folder, _server.Url);
            var signIn = Assert.IsType<SignInViewModel>(new MainViewModel(await AppServices.StartAsync()) { Dialogs = new ScriptedDialogs() }.CurrentPage);
            await signIn.ConnectCommand.ExecuteAsync(null);
            (signIn.Email, signIn.Password) = ("ann@example.com", "correct horse 1");
            await signIn.SignInCommand.ExecuteAsync(null);
            Assert.Equal(rebuilt.Fingerprint, ConnectionSettings.Load(_folder).Fingerprint);
            // After signing in again, the next start no longer needs sign-in.
            Assert.False((await AppServices.StartAsync()).NeedsSignIn);
        }
        finally { Headend.Client.ServerConnection.Protect = Headend.Client.ServerConnection.Unprotect = null; }
    }

    [Fact]
    public async Task MovedDataReachesTheServerAndSettingsShowItsStandards()
    {
        // Standards and one job are saved while still in local mode, before any server is set up.
        var services = _main.Services;
        var standards = services.Standards.Clone();
        standards.CompanyName = "Local Co";
        await services.SaveStandardsAsync(standards);
        await services.Jobs.CreateAsync(new Job { JobNumber = "L-1", Name = "Local job" });

        await SetUpFirstAdminAsync();
        // Once signed in, the same services list the server's jobs, which start empty.
        Assert.Empty(await services.Jobs.ListAsync());
        await _main.Settings.MoveDataToServerCommand.ExecuteAsync(null);

        Assert.StartsWith("Done: 0 parts, 1 jobs, 0 door types", _main.Settings.MoveStatus);
        Assert.Equal("L-1", Assert.Single(await services.Jobs.ListAsync()).JobNumber);
        // The settings page now shows the company name that was moved to the server.
        Assert.Equal("Local Co", _main.Settings.CompanyName);
    }
}
