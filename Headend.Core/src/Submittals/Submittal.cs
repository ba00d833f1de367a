namespace Headend.Core.Submittals;

/// <summary>A submittal: contractor documents a client reviews in Quick Check, with who's reviewing
/// and when it's returned. PartIds point at the submittal's Parts (the things it's about); the review
/// (reviewer, returned date, review file) lands on this record when the client returns it. ResubmittalOf links
/// a corrected resubmittal back to a prior submittal of the same scope.</summary>
public sealed record Submittal
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public int Number { get; init; }
    public string Title { get; init; } = "";
    public DateTimeOffset Date { get; init; }
    public string By { get; init; } = "";
    public SubmittalStatus Status { get; init; }
    public List<Guid> PartIds { get; init; } = new();
    public bool IncludedDrawings { get; init; }
    public int PageCount { get; init; }
    public string FileKey { get; init; } = "";
    public string Note { get; init; } = "";
    public int? ResubmittalOf { get; init; }

    public string? Reviewer { get; set; } = "";
    public DateOnly? ReturnedOn { get; set; }
    public string ReviewFileKey { get; set; } = "";
    public string ReviewFileName { get; set; } = "";
    public List<ReviewComment> Comments { get; set; } = new();

    public string Label => $"{Number:00}";
    [System.Text.Json.Serialization.JsonIgnore]
    public int OpenComments => Comments.Count(c => c.IsOpen);
}

/// <summary>One Quick Check comment. Status is a <see cref="CommentStatus"/> value;
/// <see cref="CommentStatuses"/> gives its display text.</summary>
public sealed class ReviewComment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Item { get; set; } = "";
    public string Where { get; set; } = "";
    public string Comment { get; set; } = "";
    public string Action { get; set; } = "";
    public string Response { get; set; } = "";
    public CommentStatus Status { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public string RfiNumber { get; set; } = "";
    public string ResolvedBy { get; set; } = "";

    /// <summary>Open, in progress or RFI sent — so it still needs a decision.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsOpen => Status is CommentStatus.Open or CommentStatus.InProgress or CommentStatus.Rfi;
}

/// <summary>Display text for comment statuses (shared by app UIs that don't want a dull dropdown).</summary>
public static class CommentStatuses
{
    public static string Text(CommentStatus s) => s switch
    {
        CommentStatus.Open => "Open",
        CommentStatus.InProgress => "In progress",
        CommentStatus.Resolved => "Resolved",
        CommentStatus.Rfi => "RFI sent",
        CommentStatus.NoActionNeeded => "No action needed",
        _ => s.ToString()
    };

    public static CommentStatus Parse(string text) =>
        Enum.GetValues<CommentStatus>().FirstOrDefault(x => Text(x) == text);

    public static readonly IReadOnlyList<string> All =
        Enum.GetValues<CommentStatus>().Select(Text).ToList();
}
