using System;
using Headend.Core.Common;

namespace Headend.Core.Jobs;

/// <summary>
/// A row of the job's location list: a room or a closet. A location may
/// nest under another one through its parent.
/// </summary>
public sealed class Location : Entity
{
    /// <summary>
    /// Label shows Number alone when Name is empty, Name alone when Number is empty, and
    /// "(unnamed)" only when both are empty.
    /// </summary>
    public Guid JobId { get; set; }
    public Guid? ParentId { get; set; }
    public LocationKind Kind { get; set; } = LocationKind.Room;

    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>
    /// IsCloset is kept separately from Kind; nothing in this class keeps the two in agreement.
    /// </summary>
    public bool IsCloset { get; set; }
    public int SortOrder { get; set; }

    /// <summary>"HE-2 Network Closet", "CR-4"... — Number and Name, whichever are set.</summary>
    public string Label =>
        (Number.Length, Name.Length) switch
        {
            (_, 0) => Number == "" ? "(unnamed)" : Number,
            (0, _) => Name,
            _ => Number + " " + Name,
        };
}
