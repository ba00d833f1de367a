namespace Headend.Integrations.Csv;

/// <summary>
/// CSV — RFC 4180 — for integration manifests and cross-references: columns by name,
/// rows by number.
/// </summary>
public sealed class CsvTable
{
    public IReadOnlyList<string> Headers { get; }
    public IReadOnlyList<CsvRow> Rows { get; }
    private readonly Dictionary<string, int> _index;

    private CsvTable(List<string> headers, List<CsvRow> rows)
    {
        Headers = headers;
        Rows = rows;
        _index = new(StringComparer.OrdinalIgnoreCase);
        // With a duplicate header, the first column of that name wins.
        for (var i = 0; i < headers.Count; i++) _index.TryAdd(headers[i].Trim(), i);
        // Rows read their columns by name through the table, so every row must point back here
        // before it is indexed.
        foreach (var r in rows) r.Table = this;
    }

    public bool HasColumn(string name) => _index.ContainsKey(name.Trim());
    internal int IndexOf(string name) => _index.TryGetValue(name.Trim(), out var i) ? i : -1;

    public static CsvTable Load(string path)
    {
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    /// <summary>Line numbers survive quoting: a quoted field with an embedded newline is
    /// one record spanning several lines, and the row keeps the line it starts on.</summary>
    public static CsvTable Load(Stream stream)
    {
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var records = Parse(reader.ReadToEnd());
        // A file holding only a header still loads, with no rows.
        if (records.Count == 0) throw new InvalidDataException("The file is empty.");

        var headers = records[0].fields;
        // Records whose cells are all empty, such as blank lines, are dropped, but their line
        // numbers still count.
        var rows = records.Skip(1).Where(r => r.fields.Any(f => f.Length > 0))
                          .Select(r => new CsvRow(r.fields, r.line)).ToList();
        return new CsvTable(headers, rows);
    }

    /// <summary>RFC 4180: cells split on commas, quoted cells may contain commas and
    /// newlines and doubled quotes; LF ends the record and a CR outside quotes is
    /// dropped; the last record needs no terminator.</summary>
    private static List<(List<string> fields, int line)> Parse(string text)
    {
        var records = new List<(List<string> fields, int line)>();
        var fields = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool quoted = false;
        // line counts every newline, even inside quotes; start keeps the line the current record
        // began on.
        int line = 1, start = 1;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // A doubled quote inside a quoted cell is one literal quote; "a""b" reads as
                    // a"b.
                    if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = false;
                }
                else
                {
                    if (c == '\n') line++;
                    sb.Append(c);
                }
                continue;
            }
            switch (c)
            {
                case '\r': continue;                       // LF ends the record; CR is its shadow
                // A quote in mid-cell switches quoting on, so a"b,c"d reads as one cell ab,cd.
                case '"': quoted = true; break;
                case ',':  fields.Add(sb.ToString()); sb.Clear(); break;
                case '\n':
                    fields.Add(sb.ToString()); sb.Clear();
                    records.Add((fields, start));
                    fields = []; line++; start = line;
                    break;
                default: sb.Append(c); break;
            }
        }
        // A trailing newline leaves both empty, so no extra empty record is added.
        if (sb.Length > 0 || fields.Count > 0)
        { fields.Add(sb.ToString()); records.Add((fields, start)); }
        return records;
    }
}

public sealed class CsvRow
{
    private readonly List<string> _fields;
    public CsvRow(List<string> fields, int line) { _fields = fields; Line = line; }
    internal CsvTable? Table { get; set; }
    public int Line { get; }
    /// <summary>Reads are trimmed; a column the row lacks reads as empty.</summary>
    public string this[string column]
    {
        // Short rows read missing columns as empty rather than failing.
        get { int i = Table!.IndexOf(column); return i < 0 || i >= _fields.Count ? "" : _fields[i].Trim(); }
    }
}
