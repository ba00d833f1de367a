/*
 * Drives one person through the admin's People calls against an in-process server. The admin adds
 * an operator, who must change his temporary password before the directory answers, and who is
 * refused the admin-only list. The admin then edits him and resets his password, which ends his
 * session. Turning him off makes sign-in fail. Last, the audit trail must hold exactly those four
 * admin actions in order.
 */
using Headend.Client;
using Headend.Core.Accounts;
using Headend.Data.Api;
using Xunit;

namespace Headend.Tests.Server;

/// <summary>The calls the People page (UsersViewModel) makes, against the stand-in server.</summary>
public class PeopleTests
{
    [Fact]
    public async Task AdminAddsChangesResetsAndTurnsOffAPerson()
    {
        var (server, admin) = await LocalServer.WithAdminAsync();
        // Discarded names keep the server and Ann's connection alive until the test ends, then
        // dispose them; disposing the server also deletes its data folder.
        await using var _ = server;
        using var __ = admin;
        var bob = await admin.PostAsync<UserInfo>("api/users",
            new CreateUserRequest("bob@example.com", "Bob", "BB", Role.Operator, "temporary-42!"));
        using var bobPc = server.Connect();
        await bobPc.SignInAsync("bob@example.com", "temporary-42!", "");
        // A temporary password has to be changed before anything else answers.
        Assert.True(bobPc.MustChangePassword);
        await Assert.ThrowsAsync<ServerException>(() => bobPc.GetAsync<List<UserInfo>>("api/directory"));
        await bobPc.ChangePasswordAsync("temporary-42!", "bobs own password 7");
        // Two entries: Ann, created by setup, and Bob.
        Assert.Equal(2, (await bobPc.GetAsync<List<UserInfo>>("api/directory")).Count);
        // People is for admins only.
        var refused = await Assert.ThrowsAsync<ServerException>(() => bobPc.GetAsync<List<UserInfo>>("api/users"));
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, refused.Status);

        var changed = await admin.PutAsync<UserInfo>($"api/users/{bob.Id}", new UpdateUserRequest("Robert", "RB", Role.Editor, false));
        Assert.Equal((Role.Editor, "Robert"), (changed.Role, changed.Name));
        await admin.PostAsync($"api/users/{bob.Id}/reset-password", new ResetPasswordRequest("another-temp-7!"));
        // A reset signs him out and the new temporary password must be changed again.
        await Assert.ThrowsAsync<ServerException>(() => bobPc.GetAsync<List<UserInfo>>("api/directory"));
        await bobPc.SignInAsync("bob@example.com", "another-temp-7!", "");
        Assert.True(bobPc.MustChangePassword);

        // The final true turns Bob off; his name, initials and role are sent again unchanged.
        await admin.PutAsync<UserInfo>($"api/users/{bob.Id}", new UpdateUserRequest("Robert", "RB", Role.Editor, true));
        var off = await Assert.ThrowsAsync<ServerException>(() => bobPc.SignInAsync("bob@example.com", "another-temp-7!", ""));
        Assert.Contains("turned off", off.Message);

        // Filtering out Ann's setup entry leaves only the four admin actions from this test,
        // ordered by time.
        var trail = await admin.GetAsync<List<AuditEntry>>("api/users/audit");
        Assert.Equal(["Person added", "Person changed", "Password reset", "Person changed"],
            trail.Where(a => a.User == "ann@example.com" && a.Action != "Server set up").OrderBy(a => a.At).Select(a => a.Action));
    }
}
