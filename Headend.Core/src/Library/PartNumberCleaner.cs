using System.Text.RegularExpressions;

namespace Headend.Core.Library;

/// <summary>
/// Strips status markers — discontinued, EOL, end of life, product replaced, obsolete — off part numbers.
/// <para>
/// A status prefix ("DISCONTINUED: X") and a status suffix ("X (DISCONTINUED)", "X - EOL") are removed;
/// status is shown separately (see <see cref="Part.Lifecycle"/>). If nothing is left, the item code is used.
/// </para>
/// </summary>
public static partial class PartNumberCleaner
{
    /// <summary>
    /// \w* lets "discont" cover "discontinued" and similar; \b keeps "eol" from matching inside a
    /// longer word.
    /// </summary>
    [GeneratedRegex(@"discont\w*|\beol\b|end[\s-]of[\s-]life|product replaced|obsolete", RegexOptions.IgnoreCase)]
    private static partial Regex StatusWord();

    /// <summary>"DISCONTINUED: X" / "EOL: X" — a status prefix followed by a colon or dash.</summary>
    [GeneratedRegex(@"^\s*(discont\w*|eol|obsolete)\s*[:\-]\s*", RegexOptions.IgnoreCase)]
    private static partial Regex StatusPrefix();

    /// <summary>A status suffix: after a dash, after a colon, or inside parentheses, to the end of the string.</summary>
    [GeneratedRegex(@"\s*[-:(]?\s*(discont\w*|\beol\b|end[\s-]of[\s-]life|product replaced|obsolete).*$", RegexOptions.IgnoreCase)]
    private static partial Regex StatusSuffix();

    public static bool IsDiscontinuedText(string? text) => !string.IsNullOrWhiteSpace(text) && StatusWord().IsMatch(text);

    public static string Clean(string? rawPartNumber, string itemCode)
    {
        string s = (rawPartNumber ?? "").Trim();
        // Prefix goes first, so "EOL: X - DISCONTINUED" is reduced to "X" once the suffix is cut.
        s = StatusPrefix().Replace(s, "");
        // Cuts from the first status word to the end, so anything after it is lost: "ABC-1
        // (discontinued, use ABC-2)" becomes "ABC-1 (".
        s = StatusSuffix().Replace(s, "");
        // Trims the separator left behind, turning "ABC-1 (" into "ABC-1".
        s = s.Trim().TrimEnd('-', ':', '(').Trim();
        // If the part number was all status text or empty, the item code is used, trimmed; an
        // empty item code gives "".
        return s.Length > 0 ? s : itemCode.Trim();
    }
}
