/*
 * Backs a user-administration screen: LoadAsync fetches the user list and the audit trail from the
 * server, and selecting a user copies its fields into the Form properties that the commands read.
 * Save creates a user with a temporary password when nothing is selected, or updates the selected
 * user, and then reloads. The reset and sign-out commands act on the selected user's Id after the
 * user confirms. Server errors show in Status or a dialog, and every command except Refresh does
 * nothing until Dialogs is set.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Client;
using Headend.Core.Accounts;
using Headend.Data.Api;
using Headend.Desktop.Services;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// One audit-trail line for display, with the timestamp already formatted as local text.
/// </summary>
public sealed record AuditRow(string When, string Who, string Action, string Details);

public sealed partial class UsersViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Read from the services on each use, so it can become null; LoadAsync returns early in that
    /// case.
    /// </summary>
    private ServerConnection? Server => _services.Server;
    public IDialogs? Dialogs { get; set; }

    public UsersViewModel(AppServices services)
    {
        _services = services;
    }

    public ObservableCollection<UserInfo> Users { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial UserInfo? Selected { get; set; }
    public bool HasSelection => Selected is not null;

    [ObservableProperty] public partial List<AuditRow> Audit { get; set; } = [];

    // The form — blank to add, filled from Selected to edit
    [ObservableProperty] public partial string Status { get; set; } = "";
    [ObservableProperty] public partial string FormEmail { get; set; } = "";
    [ObservableProperty] public partial string FormName { get; set; } = "";
    [ObservableProperty] public partial string FormInitials { get; set; } = "";
    [ObservableProperty] public partial Role FormRole { get; set; }
    [ObservableProperty] public partial bool FormDisabled { get; set; }
    public static IReadOnlyList<Role> Roles { get; } = Enum.GetValues<Role>();

    /// <summary>
    /// Clearing the selection leaves the form values as they were; New resets them explicitly.
    /// </summary>
    partial void OnSelectedChanged(UserInfo? value)
    {
        if (value is null) return;
        FormEmail = value.Email;
        FormName = value.Name;
        FormInitials = value.Initials;
        FormRole = value.Role;
        FormDisabled = value.Disabled;
    }

    public async Task LoadAsync()
    {
        if (Server is null)
            return;
        try
        {
            // The Id is captured before the list is rebuilt; if that user is no longer returned,
            // Selected becomes null and the form keeps its last values.
            var keep = Selected?.Id;
            Users.Clear();
            var users = await Server.GetAsync<List<UserInfo>>("api/users");
            foreach (var user in users)
                Users.Add(user);
            Selected = Users.FirstOrDefault(u => u.Id == keep);                        // keep the selection across a refresh
            // Either request can throw a ServerException, which goes to Status; if the user list
            // fails, Users stays empty because it was cleared first, and the audit trail is not
            // refreshed.
            var trail = await Server.GetAsync<List<AuditEntry>>("api/users/audit");    // who did what, to whom
            Audit = trail.Select(a => new AuditRow(
                a.At.LocalDateTime.ToString("M/d h:mm tt"), a.User, a.Action, a.Details)).ToList();
        }
        catch (ServerException ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Ten characters drawn with RandomNumberGenerator, then a hyphen, a number from 10 to 98 (the
    /// upper bound is exclusive) and "!", giving 14 characters, e.g. "Xk7pQ2mRta-47!".
    /// </summary>
    private static string TempPassword()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789"; // no look-alikes
        var chars = Enumerable.Range(0, 10).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]);
        return new string([.. chars]) + "-" + RandomNumberGenerator.GetInt32(10, 99) + "!";
    }

    [RelayCommand]
    private void New()
    {
        // A null Selected is what makes SaveAsync take the create path.
        Selected = null;
        FormEmail = FormName = FormInitials = "";
        FormRole = Role.Operator;
        FormDisabled = false;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Dialogs is null)
            return;
        try
        {
            // The create request carries FormEmail, but the update request has no email field, so
            // changing FormEmail for an existing user is never sent.
            if (Selected is null)
            {
                var temp = TempPassword();
                await Server!.PostAsync<UserInfo>("api/users",
                    new CreateUserRequest(FormEmail, FormName, FormInitials, FormRole, temp));
                // The password is shown only here, with the raw value passed for copying; nothing
                // else keeps it.
                await Dialogs.ShowCopyableAsync("Person added",
                    $"{FormName} can sign in with:\n\nEmail: {FormEmail}\nTemporary password: {temp}\n\n" +
                    "Give them this privately. They'll pick their own password and set up two-step sign-in the first time.",
                    temp);
            }
            else
            {
                await Server!.PutAsync<UserInfo>($"api/users/{Selected.Id}",
                    new UpdateUserRequest(FormName, FormInitials, FormRole, FormDisabled));
                Status = "Saved.";
            }
            // Reloading shows the new or changed user and its audit entry, and keeps the current
            // selection by Id.
            await LoadAsync();
        }
        catch (ServerException ex)
        {
            await Dialogs.ShowMessageAsync("Couldn't save", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ResetPasswordAsync()
    {
        if (Selected is null || Dialogs is null)
            return;
        if (!await Dialogs.ConfirmAsync("Reset password", $"Give {Selected.Name} a new temporary password? They'll be signed out everywhere.", "Reset"))
            return;
        // Generated before the request and sent to the server, so the dialog shows exactly what
        // was set.
        var temp = TempPassword();
        try
        {
            await Server!.PostAsync($"api/users/{Selected.Id}/reset-password", new ResetPasswordRequest(temp));
            await Dialogs.ShowCopyableAsync("Temporary password",
                $"New temporary password for {Selected.Email}:\n\n{temp}\n\nGive it to them privately.", temp);
        }
        catch (ServerException ex)
        {
            await Dialogs.ShowMessageAsync("Couldn't reset", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ResetTwoFactorAsync()
    {
        if (Selected is null || Dialogs is null)
            return;
        if (!await Dialogs.ConfirmAsync("Reset two-step sign-in",
                $"Use this when {Selected.Name} has a new phone. They'll set up the authenticator again at next sign-in.", "Reset"))
            return;
        try
        {
            await Server!.PostAsync($"api/users/{Selected.Id}/reset-2fa", null);
            Status = "Two-step reset.";
            // Reloads so the audit trail records the reset; sign-out-everywhere below only updates
            // Status.
            await LoadAsync();
        }
        catch (ServerException ex)
        {
            await Dialogs.ShowMessageAsync("Couldn't reset", ex.Message);
        }
    }

    [RelayCommand]
    private async Task SignOutEverywhereAsync()
    {
        if (Selected is null || Dialogs is null)
            return;
        if (!await Dialogs.ConfirmAsync("Sign out everywhere", $"Sign {Selected.Name} out of every PC, phone and tablet now? Use this for a lost device.", "Sign out", danger: true))
            return;
        try
        {
            await Server!.PostAsync($"api/users/{Selected.Id}/sign-out-everywhere", null);
            Status = "Signed out everywhere.";
        }
        catch (ServerException ex)
        {
            await Dialogs.ShowMessageAsync("Couldn't sign out", ex.Message);
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();
}
