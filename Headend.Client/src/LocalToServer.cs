using System.Text.Json;
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Data;
using Headend.Data.Api;
using Microsoft.EntityFrameworkCore;

namespace Headend.Client;

/// <summary>
/// The one-tap route-to-server merge: this PC's parts, jobs, presets and
/// standards go over /api/admin/import (additive), then every file the server
/// doesn't have follows on PUT. The local copy stays where it is — routing
/// out is a copy, not a migration step.
/// </summary>
public static class LocalToServer
{
    public sealed record Summary(int PartsAdded, int JobsAdded, int PresetsAdded, int FilesSent);
    private sealed record ImportResultDto(int PartsAdded, int JobsAdded, int PresetsAdded,
        List<string> FileKeys);

    public static async Task<Summary> RunAsync(
        ServerConnection server, string localDbPath, string localFilesFolder,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        progress?.Report("Reading this PC's data…");
        HeadendDbContext Open() => HeadendDbContext.OpenSqlite(localDbPath);

        var parts = await new PartLibraryStore(Open).LoadAllAsync(ct);
        var jobsStore = new JobStore(Open, "import");
        var jobs = new List<JobPayload>();
        await using (var db = Open())
        {
            // Ids are read first, then each job is loaded on the same context, one query per job.
            var ids = await db.Jobs.Select(j => j.Id).ToListAsync(ct);
            foreach (var id in ids)
                jobs.Add(await JobChangeApplier.LoadAsync(db, id, ct));
        }
        var presets = await jobsStore.ListPresetsAsync(ct);
        var standards = await new CompanyStore(Open).LoadStandardsAsync(ct);

        progress?.Report($"Sending {parts.Count:N0} parts and {jobs.Count} jobs…");
        var result = await server.PostAsync<ImportResultDto>("api/admin/import",
            new { parts, jobs, presets, standards }, ct);

        int sent = 0;
        foreach (var key in result.FileKeys)
        {
            string? src = ResolveInside(localFilesFolder, key);
            // Keys the server lacks but this PC has no file for, or that resolve outside the
            // folder, are skipped without error and are not counted in FilesSent.
            if (src == null || !File.Exists(src)) continue;
            progress?.Report($"Sending files… {sent + 1} of {result.FileKeys.Count}");
            // The key is escaped as one path segment, so any slash in it is percent-encoded rather
            // than forming extra route levels.
            await server.PutRawAsync("api/admin/files/" + Uri.EscapeDataString(key), src, ct);
            sent++;
        }
        return new Summary(result.PartsAdded, result.JobsAdded, result.PresetsAdded, sent);
    }

    // The key's full path, or null when it falls outside the files folder.
    private static string? ResolveInside(string folder, string key)
    {
        // An empty folder means the current directory, so the prefix check still has a root to
        // compare against.
        string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        string full = Path.GetFullPath(Path.Combine(root, key));
        // The trailing separator stops a sibling such as "files2" from passing a check against
        // "files".
        string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // Ordinal comparison is case-sensitive, so on a case-insensitive file system a key whose
        // resolved path differs only in case from the root is skipped.
        return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
    }
}
