using System;
using System.Collections.Generic;
using System.Linq;
using Headend.Core.Common;
using Headend.Core.Library;

namespace Headend.Core.Jobs;

/// <summary>
/// One line of the sales order, as we know it: what was bought, not something we
/// have installed. A device in the design is what gets installed.
/// </summary>
public sealed class SoldItem : Entity
{
    public Guid JobId { get; set; }
    /// <summary>The catalogue part, when the item code or part number is known.</summary>
    public Guid? PartId { get; set; }

    /// <summary>What the import keys on.</summary>
    public string LineKey { get; set; } = "";
    public string OrderNo { get; set; } = "";
    public string OrderType { get; set; } = "";

    public string ItemCode { get; set; } = "";
    public string PartNumber { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Quantity { get; set; }

    /// <summary>The system the line belongs to. Blank where the spreadsheet had nothing.</summary>
    public string System { get; set; } = "";
    public string Area { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>One line of the order export, decoded but not yet kept.</summary>
public sealed record SoldLine(string LineKey, string OrderNo, string OrderType, string ItemCode,
    string PartNumber, string Manufacturer, string Description, decimal Quantity,
    string System, string Area, string Serial, string Status);

/// <summary>
/// What a re-import would do, decided purely: which lines are new, which have changed,
/// and which are no longer on the order at all.
/// </summary>
public sealed class SoldItemSyncPlan
{
    public List<SoldLine> Added { get; } = new();
    public List<(SoldItem Existing, SoldLine Incoming)> Changed { get; } = new();
    public List<SoldItem> Removed { get; } = new();
    public int Unchanged { get; set; }

    public bool HasChanges => Added.Count + Changed.Count + Removed.Count > 0;

    /// <summary>Matches incoming lines to existing items by line key. A key seen again
    /// after its first line is skipped.</summary>
    public static SoldItemSyncPlan Plan(IReadOnlyList<SoldItem> existing, IReadOnlyList<SoldLine> incoming)
    {
        var plan = new SoldItemSyncPlan();
        // Existing items sharing a line key collapse to the first one; only that one can be
        // matched or marked changed.
        var byLine = existing.GroupBy(i => i.LineKey).ToDictionary(g => g.Key, g => g.First());
        var seen = new HashSet<string>();

        foreach (var line in incoming)
        {
            // Duplicate incoming keys are dropped after the first, so two lines with key "A" yield
            // at most one add or change.
            if (!seen.Add(line.LineKey)) continue;

            // A key with no existing item is added; its SoldItem is built later, through Fill.
            if (!byLine.TryGetValue(line.LineKey, out var have)) { plan.Added.Add(line); continue; }
            if (Differs(have, line)) plan.Changed.Add((have, line));
            else plan.Unchanged++;
        }

        // Removed is built from all existing items, so duplicates of a matched key are kept, not
        // removed. With existing keys A, B and incoming A, C: C is added, A is compared, B is
        // removed.
        plan.Removed.AddRange(existing.Where(i => !seen.Contains(i.LineKey)));
        return plan;
    }

    /// <summary>Whether the incoming line supersedes the item. Manufacturer and order
    /// type are not compared.</summary>
    static bool Differs(SoldItem i, SoldLine l) =>
        i.Quantity != l.Quantity || i.ItemCode != l.ItemCode || i.PartNumber != l.PartNumber
        || i.Description != l.Description || i.System != l.System || i.Area != l.Area
        || i.Serial != l.Serial || i.Status != l.Status || i.OrderNo != l.OrderNo;

    /// <summary>Copies the line onto the item. The catalogue part is matched by item
    /// code first, then by part number.</summary>
    public static void Fill(SoldItem i, SoldLine l, PartIndex parts)
    {
        i.LineKey = l.LineKey;
        i.OrderNo = l.OrderNo;
        i.OrderType = l.OrderType;
        i.ItemCode = l.ItemCode;
        i.PartNumber = l.PartNumber;
        i.Manufacturer = l.Manufacturer;
        i.Description = l.Description;
        i.Quantity = l.Quantity;
        i.System = l.System;
        i.Area = l.Area;
        i.Serial = l.Serial;
        i.Status = l.Status;
        // A blank or unknown item code falls through to the part number; if neither matches,
        // PartId is cleared to null, even if it was set before.
        i.PartId = parts.FindByItemCode(l.ItemCode)?.Id ?? parts.Find(l.PartNumber)?.Id;
    }
}
