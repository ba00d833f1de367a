/*
 * Tests the parts-library rules directly on objects, with no storage involved. PartSync.Plan
 * compares incoming sync records with the existing parts and reports what would be added, changed
 * or left unchanged, along with per-line problems. PartSync.Apply then writes a plan onto the
 * parts. PartIndex answers lookups by part number, item code and base model, and fills in
 * engineering from a starter template. PartNumberCleaner removes status words from raw part
 * numbers.
 */
using Headend.Core.Library;
using Headend.Core.Library.Sync;
using Xunit;

namespace Headend.Tests.DesktopParts;

/// <summary>The rules under the Parts Library: Q360 sync, the part index and part-number cleaning.</summary>
public sealed class PartRulesTests
{
    /// <summary>
    /// Plan and Apply both receive this fixed instant, so the result does not depend on the clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 2, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// SourceLine is the line number that problem messages quote.
    /// </summary>
    private static Q360PartRecord Rec(string code, string pn, string description = "Reader", int line = 2) => new()
        { ItemCode = code, RawPartNumber = pn, Description = description, Manufacturer = "HID", Category = "Readers", SourceLine = line };

    /// <summary>
    /// Plans against an empty library, so the single record is added, and returns that one new
    /// part.
    /// </summary>
    private static Part Synced(params Q360PartRecord[] records) =>
        PartSync.Apply(PartSync.Plan(records, [], Now), "ann", Now).Single();

    [Fact]
    public void Sync_skips_lines_without_a_code_or_with_a_repeated_one()
    {
        // The third code repeats the second once it is trimmed and case is ignored, so it is
        // reported as a problem. The blank code is reported too, and only A1 is added.
        var plan = PartSync.Plan([Rec(" ", "A", line: 2), Rec("A1", "A", line: 3), Rec("a1 ", "B", line: 4)], [], Now);

        Assert.Equal("A1", Assert.Single(plan.Added).ItemCode);
        Assert.Equal(2, plan.Problems.Count);
        Assert.StartsWith("Line 2: no item code", plan.Problems[0]);
        Assert.StartsWith("Line 4: item code 'a1 '", plan.Problems[1]);
    }

    [Fact]
    public void Sync_keeps_an_engineers_edit_and_follows_Q360_where_nothing_was_edited()
    {
        // The status text is removed from the part number and instead sets the lifecycle to
        // Discontinued.
        var part = Synced(Rec("A1", "R10 (DISCONTINUED)"));
        Assert.Equal("R10", part.PartNumber);
        Assert.Equal(PartLifecycle.Discontinued, part.Lifecycle);
        part.Description = "Reader, mullion";   // the engineer's fix

        // Description is listed as changed even though the local edit will be kept when the plan
        // is applied.
        var plan = PartSync.Plan([Rec("A1", "R15", "Reader v2") with { Category = "Access" }], [part], Now);
        Assert.Equal(["Part No.", "Description", "Category", "Discontinued"], Assert.Single(plan.Changed).ChangedFields);
        PartSync.Apply(plan, "bob", Now);

        // Fields nobody edited follow the incoming record, while the edited description stays as
        // it is.
        Assert.Equal(("R15", "Reader, mullion", "Access"), (part.PartNumber, part.Description, part.Category));
        // The incoming description is still kept in the part's sync info.
        Assert.Equal("Reader v2", part.Q360!.Description);
        Assert.Equal(PartLifecycle.Active, part.Lifecycle);
    }

    [Fact]
    public void A_part_left_out_is_flagged_once_and_comes_back_when_listed_again()
    {
        var part = Synced(Rec("A1", "R10"));

        // A plan with no records marks the existing part as missing. A second empty plan finds
        // nothing new, so the flag is set only once.
        PartSync.Apply(PartSync.Plan([], [part], Now), "bob", Now);
        Assert.True(part.Q360!.MissingFromLastSync);
        Assert.False(PartSync.Plan([], [part], Now).HasChanges);

        var back = PartSync.Plan([Rec("A1", "R10")], [part], Now);
        Assert.Equal(["Back in Q360"], Assert.Single(back.Changed).ChangedFields);
        PartSync.Apply(back, "bob", Now);
        Assert.False(part.Q360!.MissingFromLastSync);
        // Once the part is back, the same record counts as unchanged.
        Assert.Equal(1, PartSync.Plan([Rec("A1", "R10")], [part], Now).Unchanged);
    }

    [Fact]
    public void Index_gives_a_shared_code_to_the_live_part_and_finds_base_models_only_at_a_separator()
    {
        var old = new Part { PartNumber = "SWAP-SAT10", Manufacturer = "A", Q360 = new Q360PartInfo { ItemCode = "S10", IsInactive = true } };
        var live = new Part { PartNumber = "SWAP-SAT10", Manufacturer = "B" };
        var variant = new Part { PartNumber = "BLANK-FP-2" };
        var twinA = new Part { PartNumber = "DUO-1 A" };
        var twinB = new Part { PartNumber = "DUO-1/B" };
        var index = new PartIndex([old, live, variant, twinA, twinB, new Part { PartNumber = "SWAP-SATELLITE" }]);

        // Find trims the text and ignores case. When an inactive part and a live part share a
        // number, it prefers the live one.
        Assert.Same(live, index.Find(" swap-sat10 "));
        Assert.Same(old, index.FindByItemCode("S10"));
        // BLANK-FP-2 continues BLANK-FP after a hyphen, so it counts as a variant of that base
        // model.
        Assert.Same(variant, index.FindBest("BLANK-FP"));
        Assert.Null(index.FindBest("SWAP-SAT"));   // 'E' is no separator, and the others are exact codes
        Assert.Null(index.FindBest("DUO-1"));      // two live variants: no guess
        Assert.Null(index.FindBest("BLA"));        // under four characters
    }

    [Fact]
    public void Index_fills_a_part_with_no_engineering_from_a_sure_template_but_unchecked()
    {
        // The blank part takes the power-supply template that matches its number, but is marked
        // unverified with a Starter template source. The part that already has engineering is left
        // alone.
        var blank = new Part { PartNumber = "AL400ULX", Description = "Power supply" };
        var own = new Part { PartNumber = "AL400ULX-2", Engineering = new PartEngineering { Kind = PartKind.Other } };

        var index = new PartIndex([blank, own]);

        Assert.Equal(PartKind.PowerSupply, index.Find("AL400ULX")!.Engineering.Kind);
        Assert.False(blank.Engineering.Verified);
        Assert.StartsWith("Starter template", blank.Engineering.Source);
        Assert.Equal(PartKind.Other, own.Engineering.Kind);
    }

    [Theory]
    [InlineData("DISCONTINUED: LNL-1300", "LNL-1300")]
    [InlineData("EOL - LNL-1300", "LNL-1300")]
    [InlineData("LNL-1300 (discontinued, use LNL-1320)", "LNL-1300")]
    [InlineData("LNL-1300 - End of Life", "LNL-1300")]
    [InlineData("  Obsolete  ", "IC-9")]
    [InlineData("GEOL-5", "GEOL-5")]
    public void Cleaner_strips_status_words_and_falls_back_to_the_item_code(string raw, string clean)
    {
        // A raw value that is nothing but a status word falls back to the item code, trimmed.
        Assert.Equal(clean, PartNumberCleaner.Clean(raw, " IC-9 "));
        // The text counts as discontinued exactly when cleaning changed it. GEOL-5 contains EOL
        // only inside a word, so it stays unchanged.
        Assert.Equal(clean != raw.Trim(), PartNumberCleaner.IsDiscontinuedText(raw));
    }
}
