using Headend.Core.Common;
using Headend.Core.Drawing;
using Headend.Core.Submittals;

namespace Headend.Core.Jobs;

/// <summary>
/// The root record of one job. Its design settings travel with it as JSON.
/// </summary>
public sealed class Job : Entity
{
    /// <summary>
    /// This defaults to the enum's zero value on a new job.
    /// </summary>
    public JobStatus Status { get; set; }

    // --------------------------- Identity ---------------------------

    /// <summary>
    /// The job's own number. Is given to all three trades (security, electrical, network),
    /// so it has to travel.
    /// </summary>
    public string JobNumber { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>The side that buys the service.</summary>
    public string Customer { get; set; } = "";

    public string SiteStreet { get; set; } = "";
    public string SiteCity { get; set; } = "";
    public string SiteState { get; set; } = "";
    public string SiteZip { get; set; } = "";

    /// <summary>
    /// Goes on the drawing title blocks.
    /// </summary>
    public string ProjectManager { get; set; } = "";

    public string GeneralContractor { get; set; } = "";

    /// <summary>
    /// The access platform the customer named, e.g. Lenel, C-CURE, Genetec or Avigilon.
    /// </summary>
    public string AccessPlatform { get; set; } = "";

    /// <summary>
    /// The video platform, e.g. Axis, Milestone, Genetec.
    /// </summary>
    public string VideoPlatform { get; set; } = "";

    /// <summary>
    /// The project's reference in Q360, used to tie the job and its submittals back to it.
    /// </summary>
    public string Q360ProjectId { get; set; } = "";

    public string Notes { get; set; } = "";

    /// <summary>
    /// Issues are kept on the job alongside the submittals.
    /// </summary>
    public List<DrawingIssue> Issues { get; set; } = new();

    /// <summary>
    /// Every part this job cites, and which are approved on it. The
    /// design reads this instead of judging for itself, so one job having one part picked
    /// never changes any other.
    /// </summary>
    public List<Submittal> Submittals { get; set; } = new();

    /// <summary>
    /// Everything the app is set to own about how to build on a job. Stored as JSON
    /// within the job, so there's no SQL column for every new knob. A new knob just
    /// gets added with a default and follows its job around in existing jobs unchanged.
    /// </summary>
    public DesignSettings Settings { get; set; } = new();

    // --------------------------- Derived ---------------------------

    public string DisplayName => string.IsNullOrWhiteSpace(JobNumber)
        ? Name
        : $"{JobNumber} · {Name}";

    /// <summary>
    /// Blank parts are skipped. With only a city and a zip this gives "Springfield, 12345", and an
    /// empty address gives an empty string.
    /// </summary>
    public string SiteAddress => string.Join(", ",
        new[] { SiteStreet, SiteCity, $"{SiteState} {SiteZip}".Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>
/// Open choices, not an enum: these change faster than code ships, and end
/// up needing managed by users. Keys should still be stable so changing the default value later
/// doesn't strand jobs that already picked it.
/// </summary>
public static class Platforms
{
    /// <summary>
    /// These lists are only suggestions for the free-text platform fields. A job can hold a value
    /// that isn't listed. The arrays can be changed at runtime by any caller.
    /// </summary>
    public static readonly string[] Access = ["Lenel OnGuard", "C-CURE 9000", "Genetec Security Center", "Avigilon ACM", "Feenics", "Other"];
    public static readonly string[] Video = ["Axis Camera Station", "Milestone XProtect", "Genetec Security Center", "Avigilon Unity", "Other"];
}
