using Headend.Data.Api;

namespace Headend.Client;

/// <summary>
/// A copy of a job kept for working without the server: the job itself, the sequence
/// number it was taken at, and snapshots of its records and plans.
/// </summary>
public sealed record OfflineCopy(
    JobPayload Payload,
    long Seq,
    Dictionary<Guid, string> Snapshot,
    Dictionary<Guid, PlanSnap> Plans);
