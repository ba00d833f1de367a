using System;
using System.Collections.Generic;
using System.Linq;
using Headend.Core.Common;
using Headend.Core.Library;

namespace Headend.Core.Jobs;

/// <summary>
/// One printable tag: a QR code plus what/where. The payload is the job and
/// the device's Id, not the tag, so re-tagging never strands the label in
/// the drawer.
/// </summary>
public sealed record QrLabel(Guid JobId, Guid ItemId, string Tag, string What, string Where, string Job)
{
    public string Payload => QrLabels.Payload(JobId, ItemId);
}

/// <summary>
/// One link between a printed tag and a device in the design.
///
/// The link is (job, device), not the tag text. People re-tag, and a printed
/// label should not have to change with them. So a tag can say anything and
/// still find its device.
/// </summary>
public static class QrLabels
{
    const string Prefix = "HEADEND:1:";

    /// <summary>
    /// Both Guids use the "N" format, 32 hex digits with no dashes, so the only colons in the
    /// payload are the separators TryRead splits on.
    /// </summary>
    public static string Payload(Guid jobId, Guid itemId) =>
        $"{Prefix}{jobId:N}:{itemId:N}".ToUpperInvariant();

    /// <summary>True when text is one of ours. Anything else is ignored quietly - a
    /// QR code scanned by accident is not an error.</summary>
    public static bool TryRead(string text, out Guid jobId, out Guid itemId)
    {
        jobId = itemId = Guid.Empty;
        // Leading and trailing spaces are trimmed and the prefix is matched ignoring case, so a
        // lower-cased scan is still read.
        if (text == null || !text.Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;

        var parts = text.Trim()[Prefix.Length..].Split(':');
        // Exactly two fields must follow the prefix; an extra colon or a malformed Guid makes the
        // whole read false.
        return parts.Length == 2 && Guid.TryParse(parts[0], out jobId) && Guid.TryParse(parts[1], out itemId);
    }

    public static List<QrLabel> For(JobDesign job, QrLabelSet set)
    {
        // A missing or null location gives an empty place text rather than failing the label.
        string Closet(Guid? id) => job.FindLocation(id)?.Label ?? "";
        var jobText = job.Job.JobNumber.Length > 0 ? "Job " + job.Job.JobNumber : job.Job.Name;
        var all = new List<QrLabel>();

        // Equipment labels are grouped by closet, enclosures first, then by tag ignoring case.
        if (set is QrLabelSet.Equipment or QrLabelSet.All)
            foreach (var closet in job.Closets)
                foreach (var d in job.Equipment(closet.Id).OrderBy(e => e.TypeKey != ComponentTypes.Enclosure.Key).ThenBy(e => e.Tag, StringComparer.OrdinalIgnoreCase))
                    all.Add(new QrLabel(job.Job.Id, d.Id, Tag(d), d.Type.Label, closet.Label, jobText));

        if (set is QrLabelSet.Doors or QrLabelSet.All)
            foreach (var door in job.Doors.OrderBy(d => d.SortOrder))
                all.Add(new QrLabel(job.Job.Id, door.Id, ("Door " + door.Tag).Trim(),
                    door.Description.Length > 0 ? door.Description : "Door",
                    job.FindLocation(door.RoomId)?.Label ?? Closet(door.ClosetId), jobText));

        if (set is QrLabelSet.Devices or QrLabelSet.All)
            foreach (var d in job.StandaloneDevices.OrderBy(d => d.SortOrder))
                all.Add(new QrLabel(job.Job.Id, d.Id, Tag(d), d.Type.Label,
                    job.FindLocation(d.RoomId)?.Label ?? Closet(d.ClosetId), jobText));

        return all;
    }

    /// <summary>
    /// Untagged devices fall back to the type's short label, so two such labels can read alike; the
    /// payload still tells them apart.
    /// </summary>
    static string Tag(Device d) => d.Tag.Length > 0 ? d.Tag : d.Type.ShortLabel;

    public static string SetText(QrLabelSet s) => s switch
    {
        QrLabelSet.Equipment => "Enclosures and head-end equipment",
        QrLabelSet.Doors => "Doors",
        QrLabelSet.Devices => "Field devices (cameras, sensors...)",
        _ => "Everything",
    };
}
