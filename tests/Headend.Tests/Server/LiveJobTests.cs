using Headend.Client;
using Headend.Core.Jobs;
using Headend.Data;
using Xunit;

namespace Headend.Tests.Server;

/// <summary>Two people with the same job open through the in-process stand-in server.</summary>
public class LiveJobTests
{
    private static RemoteJobsBackend Jobs(ServerConnection c, string folder) => new(c, new RemoteFilesBackend(c, folder));

    [Fact]
    public async Task EditArrivesSameFieldConflictsAndDeleteIsSeen()
    {
        var (server, admin) = await LocalServer.WithAdminAsync();
        await using var _ = server;
        using var __ = admin;
        using var other = server.Connect();
        await other.SignInAsync("ann@example.com", "correct horse 1", "");
        var jobsA = Jobs(admin, Path.Combine(server.Folder, "a"));
        var jobsB = Jobs(other, Path.Combine(server.Folder, "b"));

        var job = await jobsA.CreateAsync(new Job { Name = "Shared job" });
        Assert.Contains(await jobsB.ListAsync(), j => j.Id == job.Id);
        await using var a = (RemoteJobSession)(await jobsA.OpenAsync(job.Id))!;
        await using var b = (RemoteJobSession)(await jobsB.OpenAsync(job.Id))!;
        var conflicts = new List<string>();
        b.Updated += u => conflicts.AddRange(u.Conflicts);
        var deleted = new TaskCompletionSource<string>();
        b.ChangedElsewhere += by => deleted.TrySetResult(by);

        // An edit saved by one reaches the other.
        var door = new Door { JobId = job.Id, Tag = "D-101" };
        a.Design.Doors.Add(door);
        await a.SaveAsync();
        await b.PullAsync();
        var theirs = Assert.Single(b.Design.Doors);
        Assert.Equal("D-101", theirs.Tag);

        // Both change the same field: the first save stands and the second is told.
        door.Description = "Front entrance";
        await a.SaveAsync();
        theirs.Description = "Back entrance";
        await b.SaveAsync();
        Assert.Equal("Front entrance", theirs.Description);
        Assert.Contains(conflicts, c => c.Contains("Door D-101"));

        // Deleting the job tells the other over the hub.
        await jobsA.DeleteAsync(job.Id);
        Assert.Same(deleted.Task, await Task.WhenAny(deleted.Task, Task.Delay(10_000)));
        Assert.Contains("deleted the job", deleted.Task.Result);
    }
}
