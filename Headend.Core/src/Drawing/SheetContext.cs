using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Drawing;

/// <summary>
/// Everything a sheet builder needs besides the generic <see cref="Sheet"/>: the job's resolved
/// design, the part index, the company standards and a resolver for device image files.
/// </summary>
public sealed class SheetContext
{
    /// <param name="filePath">
    /// Maps a <see cref="Device.ImagePath"/> (a filename keyed to a job-folder image) to an absolute
    /// path on disk, or <see langword="null"/> if it can't be located. Defaults to "not found" so
    /// callers/tests that don't care about device images are unaffected.
    /// </param>
    public SheetContext(JobDesign job, PartIndex parts, CompanyStandards standards,
                        Func<string, string?>? filePath = null)
    {
        // The job, parts and standards are stored as given, and W, H and CableTypes are read live
        // from them on each access.
        Job = job;
        Parts = parts;
        Standards = standards;
        // Storing a lambda that always returns null means callers never need a null check before
        // invoking FilePath.
        FilePath = filePath ?? (_ => null);
    }

    /// <summary>See the constructor: maps a device image filename to an on-disk path, or null.</summary>
    public Func<string, string?> FilePath { get; }

    /// <summary>
    /// Sheet size and cable catalog are taken from this job's settings first, before Standards.
    /// </summary>
    public JobDesign Job { get; }

    /// <summary>
    /// Parts resolves part ids for device and cable labels, and a missing part reads as "TBD".
    /// </summary>
    public PartIndex Parts { get; }

    /// <summary>
    /// Standards supplies sheet size and cable types whenever the job's own values are missing,
    /// zero or empty.
    /// </summary>
    public CompanyStandards Standards { get; }

    /// <summary>
    /// The fiber cable catalog in effect for this job: the job's own
    /// <see cref="Settings.CableTypes"/> when it has them, else the shared <see cref="Standards"/>'s.
    /// </summary>
    public IReadOnlyList<CableType> CableTypes =>
        Job.Job.Settings.CableTypes is { Count: > 0 } own ? own : Standards.CableTypes;

    /// <summary>Effective sheet width in feet: the job setting if positive, else the standards default if positive, else 17.</summary>
    public double W => Job.Job.Settings.SheetWidth is double w && w > 0 ? w : (Standards.SheetWidth > 0 ? Standards.SheetWidth : 17);

    /// <summary>Effective sheet height in feet: the job setting if positive, else the standards default if positive, else 11.</summary>
    public double H => Job.Job.Settings.SheetHeight is double h && h > 0 ? h : (Standards.SheetHeight > 0 ? Standards.SheetHeight : 11);

    /// <summary>
    /// A new sheet sized by the effective (job-overridden or standards-default) W/H.
    /// </summary>
    public Sheet NewSheet(string key, string title, SheetKind kind) =>
        new()
        {
            Key = key,
            Title = title,
            Kind = kind,
            Width = W,
            Height = H,
        };

    /// <summary>Text drawn above a device: make and model (resolved from <see cref="Device.PartId"/>), a
    /// “(By Others)” or “(Existing)” suffix for those responsibilities, or the literal
    /// “Supply By Others” / “Existing” for an undefined device of that kind. Suffixes apply only when
    /// the device has a part id — never on the placeholders.</summary>
    public string PartText(Device d)
    {
        // The placeholder text is returned only when no part id is set, so a placeholder never
        // takes a suffix.
        if (d.Responsibility == Responsibility.Others && d.PartId is null) return "Supply By Others";
        if (d.Responsibility == Responsibility.Existing && d.PartId is null) return "Existing";

        // A device with a part id that the index can't resolve still gets a suffix, giving "TBD
        // (By Others)".
        var part = Parts.Get(d.PartId);
        // Trim covers a blank manufacturer or part number, so "" plus "X100" gives "X100" with no
        // leading space.
        var name = part is null ? "TBD" : $"{part.Manufacturer} {part.PartNumber}".Trim();
        return d.Responsibility switch
        {
            Responsibility.Others => $"{name} (By Others)",
            Responsibility.Existing => $"{name} (Existing)",
            _ => name,
        };
    }

    /// <summary>Make/model of a part by id ("TBD" if unresolved) — for cable labels.</summary>
    public string PartName(Guid? id)
    {
        // This uses the same "TBD" and trimming rules as PartText but never adds a responsibility
        // suffix.
        var part = Parts.Get(id);
        return part is null ? "TBD" : $"{part.Manufacturer} {part.PartNumber}".Trim();
    }

    /// <summary>The cable label annotation for a run letter.</summary>
    public string CableLabel(string letter) => $"({letter})";
}
