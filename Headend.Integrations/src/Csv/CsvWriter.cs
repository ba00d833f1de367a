using System.Text;

namespace Headend.Integrations.Csv;

/// <summary>
/// RFC 4180 output — CRLF rows, UTF-8 with a BOM, cells quoted only when needed.
/// The BOM keeps the file readable by Excel, whose default is not UTF-8.
/// </summary>
public static class CsvWriter
{
    /// <summary>
    /// OWASP CSV Injection. A cell starting <c>= + - @</c> is read as a FORMULA by
    /// LibreOffice/Excel/Sheets, not as the text it is — so any reference or name
    /// beginning with one of those is code on open. Apostrophe prefix: the standard
    /// neutralisation, leaves the value readable and plain.
    /// Negative NUMBERS are exempt — a leading '-' followed by a digit parses as a
    /// number, not a formula, and the prefix would destroy a legitimate value.
    /// </summary>
    public static string Escape(string value)
    {
        value ??= "";
        // "-5" and "+1.5" parse as numbers and stay as they are; "-A1" and "=SUM(A1)" get an
        // apostrophe.
        if (value.Length > 0 && "=+-@".Contains(value[0]) && !double.TryParse(value, out _))
            value = "'" + value;
        // The apostrophe is added before quoting, so a cell like "=a,b" comes out as "'=a,b" in
        // quotes.
        return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    public static void Write(string path, IEnumerable<IReadOnlyList<string>> rows)
    {
        // The false argument overwrites any existing file.
        using var w = new StreamWriter(path, false, new UTF8Encoding(true));
        foreach (var row in rows)
            w.Write(string.Join(',', row.Select(Escape)) + "\r\n");
    }
}
