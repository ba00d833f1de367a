using System.Text.Json;
using Headend.Core.Jobs;
using Headend.Core.Plans;
using Headend.Core.Scheduling;

namespace Headend.Data.Api;

/// <summary>
/// Full job snapshot with its related rows and the server sequence number.
/// </summary>
public sealed record JobPayload(
    Job Job,
    List<Location> Locations,
    List<Door> Doors,
    List<Device> Devices,
    List<PortAssignment> Assignments,
    List<Plan> Plans,
    List<PlanPlacement> Placements,
    long Seq,
    List<SoldItem>? SoldItems = null,
    List<JobTask>? Tasks = null,
    List<FieldChange>? FieldChanges = null);

/// <summary>
/// A batch of changes pushed to the server: upserted rows and deleted rows.
/// </summary>
public sealed record ChangeSet(
    List<RecordChange> Upserts,
    List<RecordDelete> Deletes);

/// <summary>
/// One entity change against a base revision.
/// </summary>
/// <param name="Patch">Optional patch; null when not supplied.</param>
public sealed record RecordChange(
    string Type,
    Guid Id,
    int BaseRevision,
    JsonElement Data,
    JsonElement? Patch = null);

/// <summary>
/// A deleted row against a base revision.
/// </summary>
public sealed record RecordDelete(string Type, Guid Id, int BaseRevision);

/// <summary>
/// Result of one push: revisions per row, the server sequence number and any conflicts.
/// </summary>
public sealed record ChangeResult(
    Dictionary<Guid, int> Revisions,
    long Seq,
    List<string>? Conflicts = null);
