namespace Headend.Core.Library;

/// <summary>
/// The whole part library, indexed by id, by code (part number, item code, raw part number, alias)
/// and by exact item code.
/// </summary>
public sealed class PartIndex
{
    public IReadOnlyList<Part> All { get; }
    private readonly Dictionary<Guid, Part> _byId;
    private readonly Dictionary<string, Part> _byCode = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Part> _byItemCode = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ordering puts live parts first, and because Add uses TryAdd the first part to claim a code
    /// keeps it.
    /// </summary>
    public PartIndex(IEnumerable<Part> parts)
    {
        // Live parts win a collision: a discontinued code must not shadow a current one.
        All = parts.OrderBy(p => p.Lifecycle == PartLifecycle.Inactive).ThenBy(p => p.Manufacturer).ThenBy(p => p.PartNumber).ToList();
        _byId = All.ToDictionary(p => p.Id);

        // Parts with no engineering data yet get a starter template where one fits, marked unverified.
        foreach (Part p in All.Where(p => p.Engineering.Kind == PartKind.Unknown && p.Engineering.Ports.Count == 0))
            if (StarterTemplates.SureFit(p) is { } t)
            {
                PartEngineering e = t.Build();
                e.Source = "Starter template (automatic, check the data sheet)";
                e.Verified = false; // automatic, not verified — must read like it
                p.Engineering = e;
            }
        foreach (Part p in All)
        {
            Add(p.PartNumber, p);
            Add(p.Q360?.ItemCode, p);
            // The item code resolves to exactly one part, so index it separately and keep it exact.
            if (!string.IsNullOrWhiteSpace(p.Q360?.ItemCode)) _byItemCode.TryAdd(p.Q360.ItemCode.Trim(), p);
            Add(p.Q360?.RawPartNumber, p);
            // Aliases share the code map with part numbers, so an alias never overrides a code
            // already taken.
            foreach (PartAlias a in p.Aliases) Add(a.Code, p);
        }
    }

    private void Add(string? code, Part p)
    {
        if (string.IsNullOrWhiteSpace(code)) return;
        _byCode.TryAdd(code.Trim(), p);
    }

    /// <summary>
    /// A null id or an unknown id both return null.
    /// </summary>
    public Part? Get(Guid? id) => id is { } g && _byId.TryGetValue(g, out Part? p) ? p : null;

    /// <summary>
    /// The exact item code, and nothing else. An item code resolves to one part, so, unlike
    /// <see cref="FindBest"/>, there is no base-model fallback.
    /// </summary>
    public Part? FindByItemCode(string? itemCode)
    {
        if (string.IsNullOrWhiteSpace(itemCode)) return null;
        return _byItemCode.GetValueOrDefault(itemCode.Trim());
    }

    /// <summary>
    /// Looks <paramref name="code"/> up exactly — part number, raw part number, item code, or alias.
    /// </summary>
    public Part? Find(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        return _byCode.GetValueOrDefault(code.Trim());
    }

    /// <summary>
    /// Like <see cref="Find"/>, but falls back from the exact code to a longer part number that starts
    /// with it and continues after a separator — so a base code covers its variants, e.g. BLANK-FP
    /// covers BLANK-FP-2 and SWAP-SAT10 covers SWAP-SAT10/USB.
    /// <para>
    /// Refuses to guess when more than one live part matches.
    /// </para>
    /// </summary>
    public Part? FindBest(string? code)
    {
        Part? exact = Find(code);
        if (exact is not null) return exact;
        // Queries under 4 characters are refused so that short fragments do not pull in unrelated
        // variants.
        if (string.IsNullOrWhiteSpace(code) || code.Trim().Length < 4) return null;

        // Base-model: index entries whose code is longer than the query and starts with it,
        // then require the NEXT character to be a real separator (space, dash or slash).
        // This stops 'SWAP-SAT' from matching 'SWAP-SATELLITE'.
        string q = code.Trim();
        // Take(2) is enough to tell one match from many; a second live match makes the result
        // null.
        var bases = All
            .Where(p => p.Lifecycle != PartLifecycle.Inactive
                        && p.PartNumber.Length > q.Length
                        && p.PartNumber.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                        && p.PartNumber[q.Length] is ' ' or '-' or '/')
            .Take(2).ToList();
        return bases.Count == 1 ? bases[0] : null;
    }

    /// <summary>
    /// Built from no parts, so every lookup on it returns null.
    /// </summary>
    public static PartIndex Empty { get; } = new([]);
}
