using System;
using System.Collections.Generic;
using System.Linq;
using Headend.Core.Jobs;
using Headend.Core.Library;

namespace Headend.Core.Design;

// A board's fill is resolved from the board part itself. A board is a one-slot part.
// The boards that fill an enclosure's `EnclosureSlots` are the boards linked to that
// enclosure through `EnclosureId`; `BoardSpaces` is how many of those slots they take.
//
// So what fits in a chassis is decided by the system, not typed in a box. And nothing
// at the board's own depth is pushed away: it sits in a spot, beside what shares it.
//
// Two things shape this. A spot is where a board stands. And not everything that belongs
// to the chassis belongs in a spot of its own: a sub-module slides onto the card it came
// with rather than taking a slot, and the backplate goes across the back where there is
// nowhere else to put it. A sub-module whose host is in the chassis shares its host's spot
// (`CanMountUnder`, `MountsOn`). The backplate takes no spot (`IsBackplate`), and it isn't
// counted into the spaces because it doesn't fit into Enclosure slots like a board does.
public sealed record EnclosureSpot(Headend.Core.Jobs.Device Item, int Spaces, List<Headend.Core.Jobs.Device> MountedUnder);

public sealed class EnclosureUse
{
    public required Headend.Core.Jobs.Device Enclosure { get; init; }

    public int Capacity { get; init; }

    public int Used => Spots.Sum(s => s.Spaces);

    /// <summary>
    /// A capacity of zero means the part gives no slot count, so the chassis is never reported as
    /// over.
    /// </summary>
    public bool IsOver => Capacity > 0 && Used > Capacity;

    // A chassis that takes a backplate: `BackplatePart` is the part, and `BackplateAfter`
    // is as many occupied spaces as the chassis holds before the backplate slot. Once more
    // than that is used, the backplate has to be on order.
    public int? BackplateAfter { get; init; }
    /// <summary>
    /// Used excludes the backplate and loose devices: with BackplateAfter 4 and boards taking 5
    /// spaces, a backplate is needed; with exactly 4 it is not.
    /// </summary>
    public bool NeedsBackplate => BackplateAfter is { } n && Used > n && BackplatePart.Length > 0;

    // Placed boards in spots, in SortOrder. A spot with MountedUnder holds its host
    // board and any sub-modules that mount onto it: they share its slot and its space.
    public List<EnclosureSpot> Spots { get; } = new();

    // In the chassis but in no spot: the backplate, and devices that take no space.
    public List<Headend.Core.Jobs.Device> Loose { get; } = new();

    // The part that goes in the backplate space. Empty if the chassis does not take one,
    // and an empty one means there is no way to say whether a loose device is the
    // backplate (see `IsBackplate`).
    public string BackplatePart { get; init; } = "";
}

public static class EnclosureFill
{
    // The slots one device takes in an enclosure: the part's `BoardSpaces` times the
    // quantity when the part file gives it, otherwise one per unit for a board and zero
    // for anything else.
    public static int SpacesOf(Headend.Core.Jobs.Device d, PartIndex parts)
    {
        var eng = parts.Get(d.PartId)?.Engineering;

        // A board's entry in the chassis: given in the part file.
        if (eng?.BoardSpaces is { } spaces)
            return Math.Max(0, spaces) * Math.Max(1, d.Quantity);

        // Otherwise a board takes one space per unit; anything that is not a board takes none.
        return PortNeeds.IsBoard(d, parts) ? Math.Max(1, d.Quantity) : 0;
    }

    // Does `item` actually mount on `host`: the part of `item` lists the part numbers it
    // mounts under (`MountsUnder`), and the host's part number has to be one of them.
    public static bool MountsOn(Headend.Core.Jobs.Device item, Headend.Core.Jobs.Device host, PartIndex parts)
    {
        var under = parts.Get(item.PartId)?.Engineering.MountsUnder;
        // A missing part or an empty MountsUnder list means the item mounts on nothing.
        if (under is null || under.Count == 0) return false;
        if (parts.Get(host.PartId) is not { } p) return false;
        var key = Key(p.PartNumber);
        // Part numbers compare after Key, so case, spaces and punctuation do not matter.
        return under.Any(n => Key(n) == key);
    }

    public static bool CanMountUnder(Headend.Core.Jobs.Device item, PartIndex parts)
    {
        var under = parts.Get(item.PartId)?.Engineering.MountsUnder;
        return under is not null && under.Count > 0;
    }

    // The enclosure's use: computed, never stored, rebuilt whenever EnclosureId,
    // SortOrder, EnclosureSlots or BackplateAfter changes. A board takes its spaces of
    // the chassis
    // whether or not a sub-module goes with it. A sub-module shares the spot of a board
    // in the chassis that it mounts onto (`MountsUnder`), otherwise it takes a spot of its own.
    public static EnclosureUse For(JobDesign job, PartIndex parts, Headend.Core.Jobs.Device enclosure)
    {
        var eng = parts.Get(enclosure.PartId)?.Engineering;
        var use = new EnclosureUse
        {
            Enclosure = enclosure,
            Capacity = eng?.EnclosureSlots ?? 0,
            BackplateAfter = eng?.SpacesBeforeBackplate,
            BackplatePart = eng?.BackplatePart?.Trim() ?? "",
        };

        // The enclosure itself is excluded in case its own EnclosureId points at itself; SortOrder
        // sets the spot order and so which host a sub-module finds first.
        var inIt = job.Devices
            .Where(d => d.EnclosureId == enclosure.Id && d.Id != enclosure.Id)
            .OrderBy(d => d.SortOrder)
            .ToList();

        // Boards first: every one of them takes its spaces of the chassis, whether or not a
        // sub-module goes with it. A sub-module that mounts onto one of these boards is not
        // the chassis's separately, it slides onto its host's spot.
        var floating = new List<Headend.Core.Jobs.Device>();
        foreach (var d in inIt)
        {
            // The backplate test comes before the sub-module test, so a backplate part that also
            // lists MountsUnder still goes to Loose and never to a spot.
            if (IsBackplate(d, use, parts))
            {
                // The backplate sets across the back of the row: it takes no space and no
                // spot of its own, it belongs to this chassis whatever it is.
                use.Loose.Add(d);
                continue;
            }
            if (CanMountUnder(d, parts))
            {
                // Held over, until its host comes. Not matched below against the size of
                // every empty spot: a sub-module is as wide as the thing it mounts onto,
                // and that way it could find a host that isn't its own.
                floating.Add(d);
                continue;
            }
            int n = SpacesOf(d, parts);
            if (n > 0)
                use.Spots.Add(new EnclosureSpot(d, n, new List<Headend.Core.Jobs.Device>()));
            else
                use.Loose.Add(d);
        }

        // Now the floaters, when the host they mount onto is in the chassis: each against
        // the first free host that carries it (`MountsOn`), in the order the chassis holds
        // them. One with no host in it is not ignored, it gets a spot of its own (its
        // `BoardSpaces` when given, otherwise one), and that way it is there to be ordered
        // rather than missed out of the build.
        foreach (var m in floating)
        {
            var spot = use.Spots.FirstOrDefault(s => s.MountedUnder.Count == 0 && MountsOn(m, s.Item, parts));
            // Each host takes at most one sub-module: a host whose MountedUnder is already filled
            // is skipped, so a second sub-module for the same board falls through to a spot of its
            // own.
            if (spot is not null)
            {
                spot.MountedUnder.Add(m);
                continue;
            }
            // A floater with no host takes the part's BoardSpaces times quantity when the part
            // gives them, otherwise exactly one space whatever its quantity, since SpacesOf would
            // give a non-board zero.
            int n = parts.Get(m.PartId)?.Engineering.BoardSpaces is not null ? SpacesOf(m, parts) : 1;
            if (n > 0)
                use.Spots.Add(new EnclosureSpot(m, n, new List<Headend.Core.Jobs.Device>()));
            else
                use.Loose.Add(m);
        }
        return use;
    }

    // The enclosure takes a backplate and this is it: a device whose part is the
    // backplate part for that chassis. Without a backplate part nothing is the backplate.
    public static bool IsBackplate(Headend.Core.Jobs.Device d, EnclosureUse use, PartIndex parts)
    {
        // With no backplate part, nothing matches, even a device whose part number also reduces to
        // an empty key.
        if (use.BackplatePart.Length == 0) return false;
        return parts.Get(d.PartId) is { } p && Key(p.PartNumber) == Key(use.BackplatePart);
    }

    // Spaces an arbitrary set of items would take if installed in one chassis: used to
    // ask what adding them would take before touching anything. Mirrors `For`'s own
    // accounting.
    public static int SpacesFor(IEnumerable<Headend.Core.Jobs.Device> items, PartIndex parts)
    {
        var all = items.ToList();
        var placed = all.Where(d => !CanMountUnder(d, parts)).ToList();
        var spaces = placed.Sum(d => SpacesOf(d, parts));
        // Only items that take space can be hosts, as in For, where a zero-space board goes to
        // Loose and never gets a spot.
        var hosts = placed.Where(h => SpacesOf(h, parts) > 0).ToList();
        foreach (var m in all.Where(d => CanMountUnder(d, parts)))
        {
            var host = hosts.FirstOrDefault(h => MountsOn(m, h, parts));
            // Removing the host keeps one board from carrying two sub-modules, matching the
            // one-per-spot rule in For: two sub-modules and one host count as one host space plus
            // one extra.
            if (host is not null) hosts.Remove(host);   // shares its host's space
            else spaces += parts.Get(m.PartId)?.Engineering.BoardSpaces is not null ? SpacesOf(m, parts) : 1;
        }
        return spaces;
    }

    /// <summary>
    /// Keeps letters and digits only and upper-cases them, so "ab-12 c" and "AB12C" give the same
    /// key; a null gives an empty key.
    /// </summary>
    public static string Key(string s) =>
        new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
