using System.Text.RegularExpressions;

namespace Headend.Core.Jobs;

/// <summary>
/// The voice channel's best guess at what a markup sentence refers to — offered in the
/// confirm dialog, which always asks. Tag matching only: the field devices are named
/// ("an access point on the second floor") far more often than tagged, and that ambiguity
/// is exactly what the confirm step is for.
/// </summary>
public sealed record VoiceGuessResult(Guid? DoorId, Guid? DeviceId, FieldChangeKind? Kind, string Title);

public static partial class VoiceGuess
{
    public static VoiceGuessResult Read(JobDesign job, string transcript)
    {
        var t = transcript.Trim();
        var norm = Normalize(t);

        Guid? doorId = null, deviceId = null;
        // Longest tag first, so a short tag doesn't shadow a longer one that contains it.
        // (Word-boundary tag match, both ways: "rm4" surfaces as "rm 4" after letter-digit splitting.)
        foreach (var d in job.Devices.Where(d => d.Tag.Length >= 2).OrderByDescending(d => d.Tag.Length))
            if (Regex.IsMatch(norm, @"(^|\s)" + Regex.Escape(Normalize(d.Tag)) + @"(\s|$)"))
            { deviceId = d.Id; break; }
        // A device match wins; door tags are only tried when no device tag was heard, and they
        // must follow the word "door".
        if (deviceId is null)
            foreach (var d in job.Doors.Where(d => d.Tag.Length > 0).OrderByDescending(d => d.Tag.Length))
                if (Regex.IsMatch(norm, @"(^|\s)door\s+(number\s+)?" + Regex.Escape(Normalize(d.Tag)) + @"(\s|$)"))
                { doorId = d.Id; break; }

        // Order matters: the first kind with a hit wins, so "move the extra camera" reads as
        // Moved, not Added.
        var kind = Has(norm, "moved", "move", "relocated", "relocate", "shifted") ? FieldChangeKind.Moved
            : Has(norm, "removed", "remove", "not needed", "delete", "deleted", "no longer", "eliminate") ? FieldChangeKind.Removed
            : Has(norm, "renumber", "renumbered", "retag", "retagged", "relabel", "wrong tag", "wrong number") ? FieldChangeKind.Retagged
            : Has(norm, "different", "swapped", "swap", "replaced", "instead of", "wrong part", "substitute") ? FieldChangeKind.DifferentPart
            : Has(norm, "wire", "wiring", "home run", "homerun", "cable", "pulled") ? FieldChangeKind.Wiring
            : Has(norm, "added", "add", "extra", "new", "another", "missing") ? FieldChangeKind.Added
            : (FieldChangeKind?)null;

        // Record title: the sentence, capitalized, trimmed at a word boundary if very long.
        var cut = t.Length > 60 ? (t.LastIndexOf(' ', 57) is > 20 and var c ? c : 57) : t.Length;
        var title = cut == t.Length ? t : t[..cut] + "…";
        // An empty transcript yields an empty title, so the first character is only touched when
        // one exists.
        if (title.Length > 0) title = char.ToUpperInvariant(title[0]) + title[1..];

        return new VoiceGuessResult(doorId, deviceId, kind, title);
    }

    /// <summary>
    /// Words match only as whole normalized tokens, so "add" does not fire inside "address".
    /// </summary>
    private static bool Has(string norm, params string[] words) =>
        words.Any(w => Regex.IsMatch(norm, @"(^|\s)" + Regex.Escape(w) + @"(\s|$)"));

    /// <summary>
    /// Order matters: punctuation becomes spaces first, then letter–digit seams split, then runs of
    /// spaces collapse. "RM-4B" becomes "rm 4 b".
    /// </summary>
    private static string Normalize(string s) =>
        Spaces().Replace(LetterDigit().Replace(Punct().Replace(s.ToLowerInvariant(), " "), " "), " ").Trim();

    // Letter↔digit runs read as one compound token ("RM4", "B10")
    // but tags are "RM 4", "B 10" — split at the seam before matching. Built once.
    [GeneratedRegex(@"[^a-z0-9]+")] private static partial Regex Punct();
    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
    [GeneratedRegex(@"(?<=[a-z])(?=[0-9])|(?<=[0-9])(?=[a-z])")] private static partial Regex LetterDigit();
}
