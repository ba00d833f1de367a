namespace Headend.Core.Scheduling;

/// <summary>
/// The installer's stop list for a closet: the items whose scheduled dates fall on this closet,
/// in the order they will be done. This is what prints or sits on the tablet at the rack — get the
/// cable in the jack, label it, hand it to the programmer, move on — without anyone re-sorting the
/// schedule by hand every morning as the building gets built around them.
/// </summary>
public sealed record FieldStop(Guid ClosetId, List<Guid> ItemIds);
