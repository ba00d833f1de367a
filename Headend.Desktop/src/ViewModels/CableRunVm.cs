using static Headend.Core.Design.CableRuns;

namespace Headend.Desktop.ViewModels;

/// One cable run as shown in the Cable Runs list: its name, cable, plan,
/// lengths (in whole feet) and note, read straight off the model run.
public sealed class CableRunVm
{
    private Run _run;

    public CableRunVm(Run r)
    {
        _run = r;
    }

    /// <summary>
    /// Values are read from the run on every get and are never cached.
    /// </summary>
    public string Name => _run.Name;
    public string Cable => _run.Cable;
    public string Plan => _run.Plan;

    /// The run's length, or "" when it has none yet.
    public string Length => _run.Length is { } length ? $"{length:0}'" : "";

    /// The measured horizontal length, flagged "(square)" when the run doesn't
    /// follow a pathway.
    public string Measured => _run.Horizontal is { } horizontal
        ? $"{horizontal:0}'" + (_run.FollowsPathway ? "" : " (square)")
        : "";

    public string Note => _run.Note;
}
