using Headend.Core.Library;
using Headend.Core.Library.Sync;
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Plans;

namespace Headend.Data;

/// <summary>
/// Persistence for the parts library.
/// </summary>
public interface IPartsBackend
{
    /// <summary>
    /// Loads the whole parts library in one call.
    /// </summary>
    Task<List<Part>> LoadAllAsync(CancellationToken ct = default);

    /// <summary>Dry run of a Q360 ingest: what would be created/updated/deactivated.</summary>
    Task<PartSyncPlan> PlanQ360SyncAsync(IEnumerable<Q360PartRecord> incoming, CancellationToken ct = default);

    /// <summary>Commit a Q360 ingest; returns the applied plan.</summary>
    Task<PartSyncPlan> ApplyQ360SyncAsync(
        IEnumerable<Q360PartRecord> incoming, string user, CancellationToken ct = default);

    /// <summary>Replace a part's engineering augment. Returns the updated part.</summary>
    Task<Part> SaveEngineeringAsync(
        Guid partId, PartEngineering engineering, string notes, string user, CancellationToken ct = default);

    /// <summary>Append a document; caller has already stored the file (Files backend).</summary>
    Task<Part> AddDocumentAsync(Guid partId, PartDocument doc, string user, CancellationToken ct = default);

    /// <summary>Drop a document reference.</summary>
    Task<Part> RemoveDocumentAsync(Guid partId, Guid documentId, string user, CancellationToken ct = default);
}

/// <summary>
/// Drawing/design file storage.
/// </summary>
public interface IFilesBackend
{
    /// <summary>Store a file, returning its storage key. The key is opaque to callers.</summary>
    Task<string> SaveAsync(string sourcePath, CancellationToken ct = default);

    /// <summary>Store raw bytes under an extension hint.</summary>
    Task<string> SaveBytesAsync(byte[] data, string extension, CancellationToken ct = default);

    /// <summary>
    /// Resolve a key to a readable local path.
    /// </summary>
    string PathFor(string key);

    /// <summary>Ensure <paramref name="key"/> is present and return its local path.</summary>
    Task<string> EnsureLocalAsync(string key, CancellationToken ct = default);
}

/// <summary>Company-wide configuration persistence (design standards).</summary>
public interface ICompanyBackend
{
    /// <summary>Load the company's standards.</summary>
    Task<CompanyStandards> LoadStandardsAsync(CancellationToken ct = default);
    /// <summary>
    /// Saves the whole standards object, replacing what was stored before.
    /// </summary>
    Task SaveStandardsAsync(CompanyStandards standards, CancellationToken ct = default);
}

/// <summary>Jobs, tasks, presets and detail-template persistence.</summary>
public interface IJobsBackend
{
    /// <summary>All jobs.</summary>
    Task<List<Job>> ListAsync(CancellationToken ct = default);

    /// <summary>Create a new job.</summary>
    Task<Job> CreateAsync(Job job, CancellationToken ct = default);

    /// <summary>
    /// Removes the job identified by jobId.
    /// </summary>
    Task DeleteAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>Load everything for one job as a mutable session, or null if absent.</summary>
    Task<IJobSession?> OpenAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>Dispatch-board aggregate of job tasks.</summary>
    Task<TaskBoard> ListAllTasksAsync(CancellationToken ct = default);

    /// <summary>Field changes across jobs, for dispatch.</summary>
    Task<FieldChangeBoard> ListAllFieldChangesAsync(CancellationToken ct = default);

    /// <summary>Saved door presets.</summary>
    Task<List<DoorPreset>> ListPresetsAsync(CancellationToken ct = default);

    /// <summary>Insert or update a preset.</summary>
    Task SavePresetAsync(DoorPreset preset, CancellationToken ct = default);

    /// <summary>
    /// Removes the saved preset identified by presetId.
    /// </summary>
    Task DeletePresetAsync(Guid presetId, CancellationToken ct = default);

    /// <summary>All detail templates.</summary>
    Task<List<DetailTemplate>> ListDetailsAsync(CancellationToken ct = default);

    /// <summary>Insert or update a detail.</summary>
    Task<DetailTemplate> SaveDetailAsync(DetailTemplate detail, CancellationToken ct = default);

    /// <summary>
    /// Removes the detail template identified by detailId.
    /// </summary>
    Task DeleteDetailAsync(Guid detailId, CancellationToken ct = default);
}
