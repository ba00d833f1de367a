namespace Headend.Core.Scheduling;

/// <summary>
/// Who does the work. "Us" rides on company capacity; any other trade is external — dated,
/// visible, and reported on. Same escape hatch as the rest of the product: pick Us, or name
/// the trade and own the number.
/// </summary>
public static class Trades
{
    /// <summary>
    /// Import matching treats any trade other than this exact string as external, so the spelling
    /// must stay fixed.
    /// </summary>
    public const string Us = "Us";

    /// <summary>
    /// Us comes first; every other entry is an external trade label, stored as plain text on a
    /// task.
    /// </summary>
    public static readonly string[] All =
    [
        Us,
        "GC",
        "Electrician",
        "Door hardware",
        "Owner IT",
        "Owner",
        "Engineer / architect",
        "Distributor",
        "Other trade",
    ];
}
