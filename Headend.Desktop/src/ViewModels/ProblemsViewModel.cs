/*
 * Runs the design check over the workspace's design and part index, caches every result, and
 * exposes filtered display rows plus error and warning totals. Only Refresh reruns the check;
 * toggling ShowInfo just refilters the cached list. Go passes a selected row's problem back to the
 * workspace.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Design;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// The Problems workspace: design issues.
/// </summary>
public sealed partial class ProblemsViewModel : ObservableObject
{
    /// <summary>
    /// Each new Rows list also raises a change for IsEmpty, so an empty-state view updates on every
    /// refilter.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private List<ProblemRow> rows = new();
    public bool IsEmpty => Rows.Count == 0;
    [ObservableProperty] private bool showInfo;
    [ObservableProperty] private string counts = "";

    /// <summary>
    /// Counted over the unfiltered list, so hiding info items never changes these totals; Refresh
    /// raises their notifications by hand.
    /// </summary>
    public int ErrorCount => _all.Count(p => p.Severity == Severity.Error);
    public int WarningCount => _all.Count(p => p.Severity == Severity.Warning);
    public bool HasErrors => ErrorCount > 0;

    private readonly JobWorkspaceViewModel _ws;
    private List<DesignProblem> _all = new();

    public ProblemsViewModel(JobWorkspaceViewModel ws) { _ws = ws; }

    [RelayCommand] public void Refresh()
    {
        _all = DesignCheck.Run(_ws.Design, _ws.Services.PartIndex);
        Apply();
        OnPropertyChanged(nameof(ErrorCount));
        OnPropertyChanged(nameof(WarningCount));
        OnPropertyChanged(nameof(HasErrors));
    }

    private void Apply()
    {
        // Info problems are dropped unless ShowInfo is set; errors and warnings always pass.
        Rows = _all.Where(p => ShowInfo || p.Severity != Severity.Info).Select(p => new ProblemRow(p)).ToList();
        Counts = $"{ErrorCount} errors · {WarningCount} warnings · {_all.Count(p => p.Severity == Severity.Info)} notes";
    }

    partial void OnShowInfoChanged(bool value) => Apply();

    [RelayCommand] private void Go(ProblemRow row)
    {
        if (row is null) return;
        _ws.GoTo(row.Problem);
    }
}

public sealed class ProblemRow
{
    private readonly DesignProblem _p;
    public ProblemRow(DesignProblem p) { _p = p; }
    public DesignProblem Problem => _p;

    /// <summary>
    /// Any severity other than Error or Warning, Info included, shows as "i".
    /// </summary>
    public string Icon => _p.Severity switch {
        Severity.Error   => "●",
        Severity.Warning => "▲",
        _                => "i",
    };
    public string SeverityText => _p.Severity.ToString();
    public string Area => _p.Area;
    public string Message => _p.Message;

    public bool IsError => _p.Severity == Severity.Error;
    public bool IsWarning => _p.Severity == Severity.Warning;
}
