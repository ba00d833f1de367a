// Stand-in for the Headend server, which is not in this repository: shared jobs through
// Headend.Data's JobStore and JobChangeApplier, presets and details, and the /hubs/jobs
// SignalR hub that tells the people in a job when it changed or was deleted.
using System.Security.Claims;
using Headend.Core.Accounts;
using Headend.Core.Jobs;
using Headend.Core.Plans;
using Headend.Data;
using Headend.Data.Api;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace HeadendServer;

/// <summary>One group per job: Join on open, Leave on close; the server sends
/// JobChanged(jobId, by, seq) and JobDeleted(jobId, by).</summary>
[Authorize]
public sealed class JobsHub : Hub
{
    public Task Join(Guid jobId) => Groups.AddToGroupAsync(Context.ConnectionId, jobId.ToString());
    public Task Leave(Guid jobId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, jobId.ToString());
}

public static class JobsApi
{
    /// <summary>Record types anyone signed in may save (techs record field changes and tick
    /// task checklists); the rest of a job needs an editor, as the desktop's CanEdit says.</summary>
    private static readonly HashSet<string> OpenTypes = ["task", "fieldchange"];

    public static void Map(WebApplication app)
    {
        app.MapHub<JobsHub>("/hubs/jobs");
        JobStore Store(ServerData d, ClaimsPrincipal p) => new(() => d.Open(p.Email()), p.Email());

        var jobs = app.MapGroup("api/jobs").RequireAuthorization();
        jobs.MapGet("", (ServerData d, ClaimsPrincipal p) => Store(d, p).ListAsync());
        jobs.MapPost("", (Job job, ServerData d, ClaimsPrincipal p) => Store(d, p).CreateAsync(job)).RequireAuthorization("edit");
        jobs.MapGet("tasks", (ServerData d, ClaimsPrincipal p) => Store(d, p).ListAllTasksAsync());
        jobs.MapGet("fieldchanges", (ServerData d, ClaimsPrincipal p) => Store(d, p).ListAllFieldChangesAsync());
        jobs.MapGet("{id:guid}", async (Guid id, ServerData d) =>
        {
            await using var db = d.Open();
            return await JobChangeApplier.LoadAsync(db, id);
        });
        jobs.MapDelete("{id:guid}", async (Guid id, ServerData d, ClaimsPrincipal p, IHubContext<JobsHub> hub) =>
        {
            await Store(d, p).DeleteAsync(id);
            await using (var db = d.Open(p.Email()))
            {
                await db.JobChanges.Where(c => c.JobId == id).ExecuteDeleteAsync();
                AuthApi.Audit(db, p.Email(), "Job deleted", id.ToString());
                await db.SaveChangesAsync();
            }
            await hub.Clients.Group(id.ToString()).SendAsync("JobDeleted", id, p.Email());
            return Results.Ok();
        }).RequireAuthorization("edit");

        jobs.MapPost("{id:guid}/changes", async (Guid id, ChangeSet set, ServerData d, ClaimsPrincipal p, IHubContext<JobsHub> hub) =>
        {
            if (!p.IsInRole(nameof(Role.Editor)) && !p.IsInRole(nameof(Role.Admin))
                && set.Upserts.Select(u => u.Type).Concat(set.Deletes.Select(x => x.Type)).Any(t => !OpenTypes.Contains(t)))
                return ServerHost.Message(403, "Your account can only change tasks and field changes on a job.");
            ChangeResult result;
            await using (var db = d.Open(p.Email()))
                result = await JobChangeApplier.ApplyAsync(db, id, set, p.Email());
            await hub.Clients.Group(id.ToString()).SendAsync("JobChanged", id, p.Email(), result.Seq);
            return Results.Ok(result);
        });
        jobs.MapGet("{id:guid}/changes", async (Guid id, long since, long? skip, ServerData d) =>
        {
            await using var db = d.Open();
            return await JobChangeApplier.ChangesSinceAsync(db, id, since, skip ?? 0);
        });
        jobs.MapPost("{id:guid}/records", async (Guid id, List<RecordDelete> keys, ServerData d) =>
        {
            await using var db = d.Open();
            return await JobChangeApplier.LoadRecordsAsync(db, id, keys.Select(k => (k.Type, k.Id)));
        });

        var presets = app.MapGroup("api/presets").RequireAuthorization();
        presets.MapGet("", (ServerData d, ClaimsPrincipal p) => Store(d, p).ListPresetsAsync());
        presets.MapPut("", async (DoorPreset preset, ServerData d, ClaimsPrincipal p) =>
        {
            await Store(d, p).SavePresetAsync(preset);
            return Results.Ok();
        }).RequireAuthorization("edit");
        presets.MapDelete("{id:guid}", async (Guid id, ServerData d, ClaimsPrincipal p) =>
        {
            await Store(d, p).DeletePresetAsync(id);
            return Results.Ok();
        }).RequireAuthorization("edit");

        var details = app.MapGroup("api/details").RequireAuthorization();
        details.MapGet("", (ServerData d, ClaimsPrincipal p) => Store(d, p).ListDetailsAsync());
        details.MapPut("", (DetailTemplate detail, ServerData d, ClaimsPrincipal p) => Store(d, p).SaveDetailAsync(detail))
            .RequireAuthorization("edit");
        details.MapDelete("{id:guid}", async (Guid id, ServerData d, ClaimsPrincipal p) =>
        {
            await Store(d, p).DeleteDetailAsync(id);
            return Results.Ok();
        }).RequireAuthorization("edit");
    }
}
