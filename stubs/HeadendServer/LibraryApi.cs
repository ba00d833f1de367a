// Stand-in for the Headend server, which is not in this repository: the parts library, company
// standards, files and the admin import, through Headend.Data's PartLibraryStore, CompanyStore,
// FileStore and JobStore.
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Library.Sync;
using Headend.Data;
using Headend.Data.Api;
using Microsoft.EntityFrameworkCore;

namespace HeadendServer;

public static class LibraryApi
{
    public sealed record ImportRequest(List<Part>? Parts, List<JobPayload>? Jobs, List<DoorPreset>? Presets, CompanyStandards? Standards);
    public sealed record ImportResult(int PartsAdded, int JobsAdded, int PresetsAdded, List<string> FileKeys);

    public static void Map(WebApplication app)
    {
        PartLibraryStore Parts(ServerData d, ClaimsPrincipal p) => new(() => d.Open(p.Email()));

        var parts = app.MapGroup("api/parts").RequireAuthorization();
        parts.MapGet("", (ServerData d, ClaimsPrincipal p) => Parts(d, p).LoadAllAsync());
        parts.MapPost("q360-sync", async (List<Q360PartRecord> rows, ServerData d, ClaimsPrincipal p) =>
        {
            var plan = await Parts(d, p).ApplyQ360SyncAsync(rows, p.Email());
            return Results.Ok(plan);
        }).RequireAuthorization("edit");
        parts.MapPut("{id:guid}/engineering", (Guid id, EngineeringUpdate req, ServerData d, ClaimsPrincipal p)
            => Parts(d, p).SaveEngineeringAsync(id, req.Engineering, req.Notes ?? "", p.Email())).RequireAuthorization("edit");
        parts.MapPost("{id:guid}/documents", (Guid id, PartDocument doc, ServerData d, ClaimsPrincipal p)
            => Parts(d, p).AddDocumentAsync(id, doc, p.Email())).RequireAuthorization("edit");
        parts.MapDelete("{id:guid}/documents/{docId:guid}", (Guid id, Guid docId, ServerData d, ClaimsPrincipal p)
            => Parts(d, p).RemoveDocumentAsync(id, docId, p.Email())).RequireAuthorization("edit");

        app.MapGet("api/company/standards", (ServerData d) => new CompanyStore(() => d.Open()).LoadStandardsAsync())
            .RequireAuthorization();
        app.MapPut("api/company/standards", async (CompanyStandards standards, ServerData d, ClaimsPrincipal p) =>
        {
            await new CompanyStore(() => d.Open(p.Email())).SaveStandardsAsync(standards);
            return Results.Ok();
        }).RequireAuthorization("admin");

        app.MapPost("api/files", async (HttpRequest request, ServerData d) =>
        {
            var form = await request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file) return ServerHost.Message(400, "No file was sent.");
            // Through a temporary file named like the upload, so the store's key keeps its extension.
            var tmp = Path.Combine(Path.GetTempPath(), $"headend-upload-{Guid.NewGuid():N}{Path.GetExtension(file.FileName)}");
            try
            {
                await using (var s = File.Create(tmp)) await file.CopyToAsync(s);
                return Results.Ok(new { key = await d.Files.SaveAsync(tmp) });
            }
            finally { File.Delete(tmp); }
        }).RequireAuthorization();
        app.MapGet("api/files/{key}", (string key, ServerData d) =>
        {
            var path = d.Files.PathFor(key);
            return File.Exists(path) ? Results.File(path, "application/octet-stream")
                : ServerHost.Message(404, "That file isn't on the server.");
        }).RequireAuthorization();
        app.MapPut("api/admin/files/{key}", async (string key, HttpRequest request, ServerData d) =>
        {
            var path = d.Files.PathFor(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var s = File.Create(path + ".part")) await request.Body.CopyToAsync(s);
            File.Move(path + ".part", path, overwrite: true);
            return Results.Ok();
        }).RequireAuthorization("admin");

        app.MapPost("api/admin/import", Import).RequireAuthorization("admin");
    }

    /// <summary>
    /// Adds what the server doesn't have yet — parts, jobs with all their records, presets, and
    /// the standards while the server's are untouched — and names the files those refer to that it lacks.
    /// </summary>
    private static async Task<ImportResult> Import(ImportRequest req, ServerData d, ClaimsPrincipal p)
    {
        var user = p.Email();
        // What was actually added, for the file keys it refers to.
        var added = new List<object>();
        await using (var db = d.Open(user))
        {
            var haveParts = (await db.Parts.Select(x => x.Id).ToListAsync()).ToHashSet();
            foreach (var part in req.Parts ?? [])
                if (haveParts.Add(part.Id)) { db.Parts.Add(part); added.Add(part); }
            var haveJobs = (await db.Jobs.Select(x => x.Id).ToListAsync()).ToHashSet();
            foreach (var job in req.Jobs ?? [])
            {
                if (!haveJobs.Add(job.Job.Id)) continue;
                db.Add(job.Job);
                db.AddRange(job.Locations); db.AddRange(job.Doors); db.AddRange(job.Devices);
                db.AddRange(job.Assignments); db.AddRange(job.Placements);
                db.AddRange(job.SoldItems ?? []); db.AddRange(job.Tasks ?? []); db.AddRange(job.FieldChanges ?? []);
                foreach (var plan in job.Plans)
                {
                    db.Add(plan);
                    await PlanShapes.ReplaceAllAsync(db, plan, true);
                }
                added.Add(job);
            }
            await db.SaveChangesAsync();
        }
        var jobs = new JobStore(() => d.Open(user), user);
        var havePresets = (await jobs.ListPresetsAsync()).Select(x => x.Id).ToHashSet();
        foreach (var preset in req.Presets ?? [])
            if (havePresets.Add(preset.Id)) { await jobs.SavePresetAsync(preset); added.Add(preset); }
        // Standards come over while the server's are as setup left them (only a company name).
        var company = new CompanyStore(() => d.Open(user));
        var current = await company.LoadStandardsAsync();
        if (req.Standards is not null && JsonSerializer.Serialize(current, ApiJson.Options)
                == JsonSerializer.Serialize(new CompanyStandards { CompanyName = current.CompanyName }, ApiJson.Options))
        {
            if (req.Standards.CompanyName.Length == 0) req.Standards.CompanyName = current.CompanyName;
            await company.SaveStandardsAsync(req.Standards);
            added.Add(req.Standards);
        }
        int partsAdded = added.OfType<Part>().Count(), jobsAdded = added.OfType<JobPayload>().Count(),
            presetsAdded = added.OfType<DoorPreset>().Count();

        // Every file key the added records mention (fileKey, storageKey, logoKey..., and the file
        // an underlay or background shape names in its text) that the server's store doesn't hold.
        var keys = new HashSet<string>();
        foreach (var item in added) CollectKeys(JsonSerializer.SerializeToNode(item, item.GetType(), ApiJson.Options), keys);
        var files = d.Files;
        var missing = keys.Where(k => !k.Contains("..") && !k.Contains('/') && !k.Contains('\\') && !File.Exists(files.PathFor(k)))
            .OrderBy(k => k).ToList();
        await using (var db = d.Open(user))
        {
            AuthApi.Audit(db, user, "Data moved to server",
                $"{partsAdded} parts, {jobsAdded} jobs, {presetsAdded} presets added; {missing.Count} files to send");
            await db.SaveChangesAsync();
        }
        return new ImportResult(partsAdded, jobsAdded, presetsAdded, missing);
    }

    private static void CollectKeys(JsonNode? node, HashSet<string> keys)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (name, value) in o)
                {
                    if (name.EndsWith("Key", StringComparison.OrdinalIgnoreCase) && value is JsonValue v
                        && v.TryGetValue<string>(out var key) && key.Length > 0) keys.Add(key);
                    CollectKeys(value, keys);
                }
                if (o["kind"]?.ToString() is "Underlay" or "BackgroundImage"
                    && o["text"]?.ToString() is { Length: > 0 } text) keys.Add(text);
                break;
            case JsonArray a:
                foreach (var item in a) CollectKeys(item, keys);
                break;
        }
    }
}
