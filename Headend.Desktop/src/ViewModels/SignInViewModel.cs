/*
 * Drives a step-by-step sign-in against a remote server, from server address through first-run
 * setup or credentials, an optional code, authenticator setup and password change. ConnectAsync
 * creates the shared ServerConnection and pins its certificate fingerprint once the user confirms
 * it. Setup and sign-in both funnel into SignInCore. NextAsync then moves to whichever step the
 * connection still requires; once none remain, it hands the connection to AppServices and invokes
 * the signed-in callback. Every command except Back runs through Run, which sets Busy and turns
 * exceptions into the Error text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Client;
using Headend.Desktop.Services;
using Headend.Data.Api;
using QRCoder;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// Host login/setup. The desktop talks to the server over HTTPS.
/// Sequence: first-run → sign in → authenticator setup → change password.
/// </summary>
public sealed partial class SignInViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly Func<Task> _onSignedIn;
    private readonly Func<Task> _onUseLocal;
    /// <summary>
    /// Created by ConnectAsync, which disposes the previous one on each reconnect; the setup,
    /// sign-in, authenticator and password commands dereference it with ! and so rely on Connect
    /// having run first.
    /// </summary>
    private ServerConnection? _conn;

    public SignInViewModel(AppServices services, Func<Task> onSignedIn, Func<Task> onUseLocal)
    {
        _services = services;
        _onSignedIn = onSignedIn;
        _onUseLocal = onUseLocal;
        // Falls back to a placeholder address when no server URL has been saved yet.
        ServerUrl = _services.Connection.ServerUrl.Length > 0 ? _services.Connection.ServerUrl : "https://app.headend.example";
        Email = "";
        Password = "";
        Code = "";
        SetupName = "";
        SetupInitials = "";
        SetupCompany = _services.Standards.CompanyName;
        SetupPassword2 = "";
        SetupCode = "";
        NewPassword = "";
        NewPassword2 = "";
        Secret = "";
    }

    /// <summary>Dialog service used to confirm trusting a server's certificate.</summary>
    public IDialogs? Dialogs { get; set; }

    public enum Steps
    {
        Server, Setup, Credentials, Code, TwoFactorSetup, ChangePassword
    }

    /// <summary>
    /// Each change of Step raises notifications for every Is*Step property, so views bound to them
    /// switch panels together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsServerStep), nameof(IsSetupStep), nameof(IsCredentialsStep),
        nameof(IsCodeStep), nameof(IsTwoFactorStep), nameof(IsChangePasswordStep))]
    private Steps step = Steps.Server;

    public bool IsServerStep => Step == Steps.Server;
    public bool IsSetupStep => Step == Steps.Setup;
    /// <summary>
    /// True for Code as well, so the email and password panel stays visible while the code field is
    /// shown.
    /// </summary>
    public bool IsCredentialsStep => Step is Steps.Credentials or Steps.Code;
    public bool IsCodeStep => Step == Steps.Code;
    public bool IsTwoFactorStep => Step == Steps.TwoFactorSetup;
    public bool IsChangePasswordStep => Step == Steps.ChangePassword;

    // server step
    [ObservableProperty] private string serverUrl;
    [ObservableProperty] private string email;

    // credentials (+ code) step
    [ObservableProperty] private string password;
    [ObservableProperty] private string code;

    // first-run account
    [ObservableProperty] private string setupName;
    [ObservableProperty] private string setupInitials;
    [ObservableProperty] private string setupCompany;
    [ObservableProperty] private string setupPassword2;
    [ObservableProperty] private string setupCode;

    // change password
    [ObservableProperty] private string newPassword;
    [ObservableProperty] private string newPassword2;

    // authenticator
    [ObservableProperty] private Bitmap? qrCode;
    [ObservableProperty] private string? secret;

    [ObservableProperty] private string error = "";
    [ObservableProperty] private bool busy;

    /// <summary>
    /// Error is cleared before the work runs, so a message the work sets itself, such as a password
    /// mismatch, survives. Busy is reset in finally even when an exception is turned into Error
    /// text; the untrusted-certificate message shows only the first 23 characters of the
    /// fingerprint.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        Error = "";
        Busy = true;
        try { await work(); }
        catch (ServerException e) { Error = e.Message; }
        catch (UntrustedServerException e) { Error = $"Certificate not trusted ({e.Fingerprint[..23]}…)."; }
        catch (UriFormatException) { Error = "That server address doesn't look right. Example: https://203.0.113.5:8490"; }
        catch (Exception e) { Error = e.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private Task ConnectAsync() => Run(async () =>
    {
        var url = ServerUrl.Trim().TrimEnd('/');
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;
        _conn?.Dispose();
        // The saved fingerprint is reused only when the URL matches the saved URL, ignoring case;
        // otherwise the pin is empty and an untrusted certificate is treated as first contact.
        var pin = string.Equals(_services.Connection.ServerUrl, url, StringComparison.OrdinalIgnoreCase) ? _services.Connection.Fingerprint : "";
        _conn = new ServerConnection(url, _services.DataFolder, null, pin);
        ServerInfo info;
        try
        {
            info = await _conn.InfoAsync(default);
        }
        catch (UntrustedServerException ex)
        {
            // First contact, or the certificate changed since the pinned one. Show the fingerprint,
            // let them confirm, and remember it.
            var changed = pin.Length > 0;
            var message = (changed
                ? "WARNING: this server's security certificate CHANGED since you last connected. If you didn't rebuild the server, don't continue.\n\n"
                : "First time connecting to this server. Check this fingerprint matches the one in the server's log, then trust it.\n\n")
                + "Fingerprint (SHA-256):\n" + ex.Fingerprint;
            // With no dialog service set, the certificate is treated as refused.
            if (Dialogs is null || !await Dialogs.ConfirmAsync(changed ? "Server certificate changed" : "Trust this server?", message, "Trust", changed))
            {
                Error = "Not connected: the server's certificate wasn't trusted.";
                return;
            }
            // The confirmed fingerprint is pinned and the info call retried; a second failure
            // propagates to Run.
            _conn.PinnedFingerprint = ex.Fingerprint;
            info = await _conn.InfoAsync(default);
        }
        // The normalised URL is written back so the field shows the address that was actually
        // used.
        ServerUrl = url;
        Step = info.NeedsSetup ? Steps.Setup : Steps.Credentials;
    });

    [RelayCommand]
    private Task SetupAsync() => Run(async () =>
    {
        // First-run setup reuses the Password field as the new account password, with
        // SetupPassword2 as its confirmation.
        if (Password != SetupPassword2) { Error = "The two passwords don't match."; return; }
        await _conn!.SetupAsync(new SetupRequest(Email.Trim(), SetupName.Trim(), SetupInitials.Trim(), Password, SetupCompany.Trim(), SetupCode.Trim()));
        await SignInCore();
    });

    [RelayCommand]
    private Task SignInAsync() => Run(SignInCore);

    private async Task SignInCore()
    {
        // The code is sent only once the Code step is showing, so a first attempt sends null. A
        // false result switches to Code, and the next sign-in then includes the code.
        var done = await _conn!.SignInAsync(Email.Trim(), Password, Step == Steps.Code ? Code.Trim() : null);
        if (!done) { Step = Steps.Code; return; }   // needs the code
        await NextAsync();
    }

    private async Task NextAsync()
    {
        if (_conn!.MustSetUpTwoFactor)
        {
            var start = await _conn.StartTwoFactorAsync();
            // Splits the secret into groups of four characters: a 10-character secret gives
            // (10+3)/4 = 3 groups of 4, 4 and 2, with Math.Min sizing the last partial group.
            Secret = string.Join(" ", Enumerable.Range(0, (start.Secret.Length + 3) / 4)
                .Select(i => start.Secret.Substring(i * 4, Math.Min(4, start.Secret.Length - i * 4))));
            using var qr = new QRCodeGenerator();
            // Encodes the setup URI at error-correction level Q; GetGraphic(8) renders each module
            // 8 pixels wide.
            using var data = qr.CreateQrCode(start.SetupUri, QRCodeGenerator.ECCLevel.Q);
            var png = new PngByteQRCode(data).GetGraphic(8);
            QrCode = new Bitmap(new MemoryStream(png));
            // Cleared so a sign-in code left in the field isn't submitted as the authenticator
            // confirmation.
            Code = "";
            Step = Steps.TwoFactorSetup;
            return;
        }
        if (_conn.MustChangePassword) { Step = Steps.ChangePassword; return; }
        // Reached only when neither authenticator setup nor a password change is still required.
        Password = NewPassword = SetupPassword2 = NewPassword2 = Code = "";   // don't keep password in memory any longer than needed
        await _services.UseServerAsync(_conn);
        await _onSignedIn();
    }

    [RelayCommand]
    private Task ConfirmTwoFactorAsync() => Run(async () =>
    {
        await _conn!.ConfirmTwoFactorAsync(Code.Trim());
        // NextAsync re-checks the connection's flags, so a required password change can follow
        // authenticator setup.
        await NextAsync();
    });

    [RelayCommand]
    private Task ChangePasswordAsync() => Run(async () =>
    {
        if (NewPassword != NewPassword2) { Error = "The two new passwords don't match."; return; }
        await _conn!.ChangePasswordAsync(Password, NewPassword);
        // Keeps Password equal to the current server password in case NextAsync asks for another
        // change.
        Password = NewPassword;
        await NextAsync();
    });

    [RelayCommand]
    private void Back()
    {
        Error = "";
        // From Code this returns to Credentials; from any other step it returns to the server
        // address.
        Step = Step == Steps.Code ? Steps.Credentials : Steps.Server;
    }

    /// <summary>
    /// Switches to local use without a server; failures still appear in Error through Run.
    /// </summary>
    [RelayCommand]
    private Task UseThisPcOnlyAsync() => Run(async () => { await _services.UseLocalAsync(); await _onUseLocal(); });
}
