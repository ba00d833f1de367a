/*
 * Immutable records define API request bodies: a sequenced batch of job record changes and
 * deletions with optional patches, plus conflict and engineering-update payloads.
 */
using System.Text.Json;
using Headend.Core.Library;

namespace Headend.Data.Api;

/// <summary>
/// Patches defaults to null, so callers may leave it out, while Records, Deleted and By must always
/// be supplied.
/// </summary>
public sealed record JobUpdates(
    long Seq,
    bool Full,
    List<RecordChange> Records,
    List<RecordDelete> Deleted,
    List<string> By,
    List<RecordPatch>? Patches = null);

// --- Body shapes ---

public sealed record RecordPatch(
    string Type, Guid Id, JsonElement Patch, string Hash,
    Dictionary<Guid, string>? Shapes = null, JsonElement? Meta = null);
public sealed record ConflictInfo(string Message, List<Guid> Records);
public sealed record EngineeringUpdate(PartEngineering Engineering, string? Notes);
