using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Submittals;
using Headend.Desktop.Services;
using Headend.Output;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// One submittal in comment review. The reviewer's comment log gets entered
/// here. The row comes from the parent's live list; edits are reported to the
/// parent through <see cref="SubmittalsViewModel.ReviewEdited"/>.
/// </summary>
public sealed partial class SubmittalReviewVm : ObservableObject
{
    private readonly SubmittalsViewModel _owner;

    public SubmittalReviewVm(SubmittalsViewModel owner, Guid id)
    {
        _owner = owner;
        Id = id;
        // Rows wrap the model's own comment objects, so edits in a row land directly in the
        // submittal.
        foreach (var c in S.Comments) Comments.Add(new CommentRowVm(this, c));
        Selected = Comments.FirstOrDefault();
    }

    public Guid Id { get; }
    /// <summary>
    /// Resolves the live row from the parent on every access. A missing row yields a fresh,
    /// detached Submittal, so reads show empty values and writes are not kept.
    /// </summary>
    private Submittal S => _owner.Live(Id) ?? new Submittal();
    public bool CanEdit => _owner.CanEdit;
    public string Heading => "Submittal " + S.Label + (S.Title.Length > 0 ? " · " + S.Title : "");

    public ObservableCollection<CommentRowVm> Comments { get; } = new();

    [ObservableProperty]
    private CommentRowVm? _selected;

    public bool HasComments => Comments.Count > 0;

    /// <summary>Whether the reviewed (marked-up) drawing has been attached yet.</summary>
    public bool HasReviewFile => S.ReviewFileKey.Length > 0;
    /// <summary>The file name of the attached reviewed drawing.</summary>
    public string ReviewFileName => S.ReviewFileName;
    /// <summary>Resubmit applies only to the statuses that call for changes.</summary>
    public bool CanResubmit
        => S.Status is SubmittalStatus.ApprovedAsNoted or SubmittalStatus.ReviseAndResubmit or SubmittalStatus.Rejected;

    public string Counts
        => Comments.Count == 0
            ? "No comments entered yet."
            : $"{Comments.Count} comments · {Comments.Count(c => c.Comment.IsOpen)} open · {Comments.Count(c => !c.Comment.IsOpen)} closed";

    public string Reviewer { get => S.Reviewer;
        // Null from the editor is stored as an empty string, keeping Reviewer non-null for
        // Heading-style string use.
        set { if (CanEdit && value != S.Reviewer) { S.Reviewer = value ?? ""; Edited(); } } }
    public DateTime? ReturnedOn { get => S.ReturnedOn?.ToDateTime(TimeOnly.MinValue);
        // Only the date part is stored; any time of day from the picker is discarded, and the
        // getter returns midnight.
        set { var d = value == null ? (DateOnly?)null : DateOnly.FromDateTime(value.Value);
              if (CanEdit && d != S.ReturnedOn) { S.ReturnedOn = d; Edited(); } } }

    internal void StatusChanged() => OnPropertyChanged(nameof(CanResubmit));

    internal void Edited()
    {
        // The parent is told first, then the count summaries refresh; every comment edit and
        // add/remove comes through here.
        _owner.ReviewEdited();
        OnPropertyChanged(nameof(Counts));
        OnPropertyChanged(nameof(HasComments));
    }

    internal string User => _owner.Ws.Services.CurrentUser;

    // ----- Commands -----

    [RelayCommand]
    private void AddComment()
    {
        if (!CanEdit) return;
        // The item number is one past the highest number in use, so a removal never makes it
        // repeat one; numbers are not renumbered.
        var c = new ReviewComment { Item = (S.Comments.Select(x => int.TryParse(x.Item, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString() };
        S.Comments.Add(c);
        var row = new CommentRowVm(this, c);
        Comments.Add(row);
        Selected = row;
        Edited();
    }

    [RelayCommand]
    private async Task RemoveCommentAsync()
    {
        if (!CanEdit || Selected is not { } row || _owner.Ws.Dialogs is not { } d) return;
        if (!await d.ConfirmAsync("Remove comment", $"Remove comment {row.Item}?", "Remove", danger: true)) return;
        S.Comments.Remove(row.Comment);
        Comments.Remove(row);
        // Selection falls back to the first comment, or null when the log is empty.
        Selected = Comments.FirstOrDefault();
        Edited();
    }

    /// <summary>Attach the way the architect returned it — the marked-up drawing
    /// (their file name is kept).</summary>
    [RelayCommand]
    private async Task AttachReviewAsync()
    {
        if (!CanEdit || _owner.Ws.Dialogs is not { } d) return;
        var path = await d.PickFileAsync("Choose the reviewed (marked-up) submittal", "PDF", "*.pdf");
        if (path is null) return;
        try
        {
            S.ReviewFileKey = await _owner.Ws.Services.Files.SaveAsync(path);
            S.ReviewFileName = Path.GetFileName(path);
            // Attaching the review marks it returned today unless a date is already set.
            S.ReturnedOn ??= DateOnly.FromDateTime(DateTime.Today);
            // These properties read through S and have no setters of their own, so they must be
            // raised by hand after the model changes.
            OnPropertyChanged(nameof(HasReviewFile));
            OnPropertyChanged(nameof(ReviewFileName));
            OnPropertyChanged(nameof(ReturnedOn));
            Edited();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Client.ServerException)
        {
            await d.ShowMessageAsync("Couldn't attach it", ex.Message);
        }
    }

    [RelayCommand]
    private async Task OpenReviewAsync()
    {
        if (S.ReviewFileKey.Length == 0 || _owner.Ws.Dialogs is not { } d) return;
        try { d.OpenFile(await _owner.Ws.Services.Files.EnsureLocalAsync(S.ReviewFileKey)); }
        catch (Exception ex) when (ex is IOException or Client.ServerException)
        {
            await d.ShowMessageAsync("Can't open it", ex.Message);
        }
    }

    /// <summary>The architect's comments answered, point by point — the letter that goes
    /// back along with the resubmit. Generated from the comment log, so the response and
    /// the record can't drift apart.</summary>
    [RelayCommand]
    private async Task ResponseLetterAsync()
    {
        if (_owner.Ws.Dialogs is not { } d) return;
        var job = _owner.Ws.Job;
        // Number is padded to two digits, e.g. 7 becomes "07"; Trim drops the leading space when
        // JobNumber is empty.
        var name = $"{job.JobNumber} Submittal {S.Number:00} Response".Trim();
        // Removes characters the file system rejects, so a job number or title can't break the
        // suggested file name.
        name = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        var path = await d.SaveFileAsync("Save the comment response letter", name + ".pdf", "PDF", "pdf");
        if (path is null) return;
        try
        {
            var services = _owner.Ws.Services;
            var std = services.Standards;
            // An empty logo key means no logo; the letter gets an empty path instead of a file
            // download.
            var logo = std.LogoKey.Length > 0
                ? await services.Files.EnsureLocalAsync(std.LogoKey) : "";
            var cover = new SubmittalCover(
                std.CompanyName, std.AddressLines, logo,
                job.JobNumber, job.Name, job.Customer, job.SiteAddress, job.GeneralContractor,
                S.Number, S.Title, DateTimeOffset.Now, services.CurrentUserName);
            var s = S;
            // The snapshot in s is taken on the UI thread so the background build works on one
            // fixed submittal rather than re-resolving S off-thread.
            await Task.Run(() => CommentResponseLetter.Build(path, cover, s));
            d.OpenFile(path);
        }
        catch (IOException e) { await d.ShowMessageAsync("Can't save the PDF", e.Message + "\n\nIf it's open in a PDF viewer, close it and try again."); }
        catch (Exception ex) when (ex is Client.ServerException or UnauthorizedAccessException)
        {
            await d.ShowMessageAsync("Couldn't make the letter", ex.Message);
        }
    }

    [RelayCommand]
    private void Resubmit()
    {
        if (!CanEdit) return;
        _owner.StartResubmit(S);
    }
}

/// <summary>A comment-log row, bound directly to the model's <see cref="ReviewComment"/> —
/// edits write straight through to it.</summary>
public sealed class CommentRowVm : ObservableObject
{
    private readonly SubmittalReviewVm _owner;
    public CommentRowVm(SubmittalReviewVm owner, ReviewComment c) { _owner = owner; Comment = c; }
    public ReviewComment Comment { get; }
    public bool CanEdit => _owner.CanEdit;

    public static IReadOnlyList<string> StatusChoices => CommentStatuses.All;

    private void Set(Action apply, [CallerMemberName] string? name = null)
    {
        // When editing is locked the change is dropped, but the property is still raised so a
        // bound editor snaps back to the model's value.
        if (!_owner.CanEdit) { OnPropertyChanged(name); return; }
        apply();
        OnPropertyChanged(name);
        _owner.Edited();
    }

    public string Item { get => Comment.Item; set => Set(() => Comment.Item = value ?? ""); }
    public string Where { get => Comment.Where; set => Set(() => Comment.Where = value ?? ""); }
    public string Text { get => Comment.Comment; set => Set(() => Comment.Comment = value ?? ""); }
    public string Action { get => Comment.Action; set => Set(() => Comment.Action = value ?? ""); }
    public string RfiNumber { get => Comment.RfiNumber; set => Set(() => Comment.RfiNumber = value ?? ""); }
    public string Response { get => Comment.Response; set => Set(() => Comment.Response = value ?? ""); }
    /// <summary>How the item stands. Setting it writes through and stamps who resolved
    /// it and when, or clears both while the comment is open.</summary>
    public string Status
    {
        // The getter shows the model's status through CommentStatuses.Text, so the bound value
        // round-trips through Parse on every set.
        get => CommentStatuses.Text(Comment.Status);
        set
        {
            // A null status (as a combo box can send when its selection is cleared) is ignored, so
            // the stored status and resolution stamps stay as they were.
            if (value is null) return;
            Set(() =>
            {
                Comment.Status = CommentStatuses.Parse(value);
                // Stamps are recomputed on every status write, so moving a closed comment to
                // another closed status re-stamps the current user and time, and reopening clears
                // both.
                Comment.ResolvedBy = Comment.IsOpen ? "" : _owner.User;
                Comment.ResolvedAt = Comment.IsOpen ? null : DateTimeOffset.UtcNow;
            });
            // IsOpen is raised after Set so the row's open/closed display follows the new status;
            // Set only raises Status itself.
            OnPropertyChanged(nameof(IsOpen));
        }
    }
    /// <summary>Whether the comment is still open.</summary>
    public bool IsOpen => Comment.IsOpen;
}
