/*
 * Declares field change kinds, their Proposed/Approved/Rejected status, and field edit kinds.
 */
namespace Headend.Core.Jobs;
public enum FieldChangeKind
{
    Moved,
    DifferentPart,
    Added,
    Removed,
    Retagged,
    Wiring,
    Other,
}
public enum FieldChangeStatus { Proposed, Approved, Rejected }
public enum FieldEditKind { Tag, Part, Room, Closet, Quantity, Notes, Remove, Position }
