using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Library.Sync;
using Headend.Core.Plans;
using Headend.Data;
using Headend.Data.Api;

namespace Headend.Client;

/// <summary>
/// The client half of the backend split. Each implementation talks to the server's HTTP API
/// over <see cref="ServerConnection"/>, so all clients read the server's shared database.
/// </summary>
public sealed class RemotePartsBackend : IPartsBackend
{
    private ServerConnection server;
    public RemotePartsBackend(ServerConnection server) { this.server = server; }

    public Task<List<Part>> LoadAllAsync(CancellationToken ct = default)
        => server.GetAsync<List<Part>>("api/parts", ct);

    /// <summary>Diff a Q360 sheet against the library as currently held on the server.</summary>
    public async Task<PartSyncPlan> PlanQ360SyncAsync(IEnumerable<Q360PartRecord> incoming, CancellationToken ct = default)
        => PartSync.Plan(incoming, await LoadAllAsync(ct), DateTimeOffset.UtcNow);

    /// <summary>
    /// Plans the sync against the current library, then posts the rows to the server
    /// (<c>POST api/parts/q360-sync</c>) and returns the plan.
    /// </summary>
    public async Task<PartSyncPlan> ApplyQ360SyncAsync(
        IEnumerable<Q360PartRecord> incoming, string user, CancellationToken ct = default)
    {
        // The rows are copied into a list because the sequence is read twice, once for the plan
        // and once for the post.
        var rows = incoming.ToList();
        // The plan is computed from the library before the POST, so it shows the diff as it stood
        // before these rows were applied.
        var plan = await PlanQ360SyncAsync(rows, ct);
        await server.PostAsync("api/parts/q360-sync", rows, ct);
        return plan;
    }

    /// <summary>
    /// The user argument is not sent; only the engineering data and notes go in the request body.
    /// </summary>
    public Task<Part> SaveEngineeringAsync(Guid partId, PartEngineering engineering, string notes, string user, CancellationToken ct = default)
        => server.PutAsync<Part>($"api/parts/{partId}/engineering", new EngineeringUpdate(engineering, notes), ct);

    public Task<Part> AddDocumentAsync(Guid partId, PartDocument doc, string user, CancellationToken ct = default)
        => server.PostAsync<Part>($"api/parts/{partId}/documents", doc, ct);

    public Task<Part> RemoveDocumentAsync(Guid partId, Guid documentId, string user, CancellationToken ct = default)
        => server.DeleteAsync<Part>($"api/parts/{partId}/documents/{documentId}", ct);
}

public sealed class RemoteCompanyBackend : ICompanyBackend
{
    private ServerConnection server;
    public RemoteCompanyBackend(ServerConnection server) { this.server = server; }

    public Task<CompanyStandards> LoadStandardsAsync(CancellationToken ct = default)
        => server.GetAsync<CompanyStandards>("api/company/standards", ct);

    public Task SaveStandardsAsync(CompanyStandards standards, CancellationToken ct = default)
        => server.PutAsync("api/company/standards", standards, ct);
}

/// <summary>
/// File half: Save uploads to the server's store and caches the bytes locally; EnsureLocalAsync
/// returns the cached copy, downloading only on a miss.
/// </summary>
public sealed class RemoteFilesBackend : IFilesBackend
{
    private ServerConnection server;
    private string cacheFolder;
    public RemoteFilesBackend(ServerConnection server, string cacheFolder)
    {
        this.server = server;
        this.cacheFolder = cacheFolder;
    }

    public async Task<string> SaveAsync(string sourcePath, CancellationToken ct = default)
    {
        var key = await server.UploadAsync(sourcePath, ct);
        Directory.CreateDirectory(cacheFolder);
        // The cache file is named by the key the server returned, so the upload must finish before
        // the copy. Overwrite lets a repeated key replace an older cached copy.
        File.Copy(sourcePath, PathFor(key), overwrite: true);  // our bytes are authoritative; no re-download
        return key;
    }

    /// <summary>Writes the bytes to a temp file, saves that file, then deletes the temp file.</summary>
    public async Task<string> SaveBytesAsync(byte[] data, string extension, CancellationToken ct = default)
    {
        // A new Guid per call keeps concurrent saves from writing to the same temp file.
        var tmp = Path.Combine(Path.GetTempPath(), $"headend-{Guid.NewGuid():N}{extension}");
        await File.WriteAllBytesAsync(tmp, data, ct);
        // The temp file is deleted in finally, so it is removed whether the upload succeeds or
        // throws.
        try { return await SaveAsync(tmp, ct); }
        finally { File.Delete(tmp); }
    }

    public string PathFor(string key)
    {
        // Rejecting "..", '/' and '\\' keeps every key a single name directly inside the cache
        // folder. A rejected key throws ArgumentException, which callers that catch only
        // ServerException do not swallow.
        if (key.Contains("..") || key.Contains('/') || key.Contains('\\'))
            throw new ArgumentException("Invalid file key.", nameof(key));
        return Path.Combine(cacheFolder, key);
    }

    public async Task<string> EnsureLocalAsync(string key, CancellationToken ct = default)
    {
        var path = PathFor(key);
        // A file already present is trusted as is; it is never checked against the server, so a
        // hit costs no request.
        if (!File.Exists(path))
            await server.DownloadAsync(key, path, ct);
        return path;
    }
}

/// <summary>
/// Jobs, presets and detail templates, each living in the SERVER's database.
/// </summary>
public sealed class RemoteJobsBackend : IJobsBackend
{
    private ServerConnection server;
    /// <summary>File backend used to cache underlay drawings locally.</summary>
    private RemoteFilesBackend files;
    public RemoteJobsBackend(ServerConnection server, RemoteFilesBackend files) { this.server = server; this.files = files; }

    public Task<List<Job>> ListAsync(CancellationToken ct = default)
        => server.GetAsync<List<Job>>("api/jobs", ct);

    public Task<Job> CreateAsync(Job job, CancellationToken ct = default)
        => server.PostAsync<Job>("api/jobs", job, ct);

    public Task DeleteAsync(Guid jobId, CancellationToken ct = default)
        => server.DeleteAsync($"api/jobs/{jobId}", ct);

    public Task<List<DoorPreset>> ListPresetsAsync(CancellationToken ct = default)
        => server.GetAsync<List<DoorPreset>>("api/presets", ct);

    public Task<TaskBoard> ListAllTasksAsync(CancellationToken ct = default)
        => server.GetAsync<TaskBoard>("api/jobs/tasks", ct);

    public Task<FieldChangeBoard> ListAllFieldChangesAsync(CancellationToken ct = default)
        => server.GetAsync<FieldChangeBoard>("api/jobs/fieldchanges", ct);

    public Task SavePresetAsync(DoorPreset preset, CancellationToken ct = default)
        => server.PutAsync("api/presets", preset, ct);

    public Task DeletePresetAsync(Guid presetId, CancellationToken ct = default)
        => server.DeleteAsync($"api/presets/{presetId}", ct);

    public async Task<List<DetailTemplate>> ListDetailsAsync(CancellationToken ct = default)
    {
        var details = await server.GetAsync<List<DetailTemplate>>("api/details", ct);
        // Warm the cache with the details' underlay files. Best-effort: a failed
        // download is ignored.
        foreach (var key in details.SelectMany(d => d.Entities)
            .Where(e => e.Kind == CadKind.Image && e.Text.Length > 0)
            .Select(e => e.Text).Distinct())
        {
            // Downloads run one at a time here, unlike the bounded parallel prefetch in OpenAsync.
            try { await files.EnsureLocalAsync(key, ct); }
            catch (ServerException) { }
        }
        return details;
    }

    public Task<DetailTemplate> SaveDetailAsync(DetailTemplate detail, CancellationToken ct = default)
        => server.PutAsync<DetailTemplate>("api/details", detail, ct);

    public Task DeleteDetailAsync(Guid detailId, CancellationToken ct = default)
        => server.DeleteAsync($"api/details/{detailId}", ct);

    /// <summary>
    /// Loads the job over HTTP, caches its underlay files, then opens a live session for it.
    /// </summary>
    public async Task<IJobSession> OpenAsync(Guid jobId, CancellationToken ct = default)
    {
        var payload = await server.GetAsync<JobPayload>($"api/jobs/{jobId}", ct);

        // Warm the cache with every underlay drawing on this job's plans, with bounded
        // parallelism.
        await Parallel.ForEachAsync(
            payload.Plans.Select(p => p.Underlay?.FileKey).OfType<string>()
                .Concat(payload.Plans.SelectMany(p => p.Entities)
                    .Where(e => e.Kind == CadKind.Image && e.Text.Length > 0)
                    .Select(e => e.Text))
                .Where(k => k.Length > 0).Distinct().ToList(),
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (key, c) => { try { await files.EnsureLocalAsync(key, c); } catch (ServerException) { } });

        // The session is built only after prefetching, so drawings that downloaded are already in
        // the local cache when it first renders.
        var session = new RemoteJobSession(server, payload, files);
        // The live connection is made last; if the GET or a non-server error fails first, no
        // session is created.
        await session.ConnectLiveAsync();
        return session;
    }
}
