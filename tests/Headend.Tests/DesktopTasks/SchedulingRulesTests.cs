/*
 * Checks the scheduling rules directly on core objects, with no store or view. It covers
 * work-calendar day counting, the issues reflow reports, the look-ahead window and its CSV,
 * planning and applying a GC schedule import, a field plan hooked onto starter tasks, and
 * approving a field change. All dates are fixed, so weekday logic can be traced from one known
 * Friday.
 */
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Scheduling;
using Headend.Tests.Core;
using Xunit;

namespace Headend.Tests.DesktopTasks;

/// <summary>The scheduling rules under the Tasks and Field changes tabs (the Core tests cover the
/// plain reflow chain, one field plan and tag/quantity/remove approvals).</summary>
public class SchedulingRulesTests
{
    /// <summary>
    /// A Friday used as the anchor, so each test crosses a known weekend.
    /// </summary>
    private static readonly DateOnly Fri = new(2026, 12, 18);

    [Fact]
    public void Work_calendar_skips_weekends_and_holidays_unless_the_job_works_them()
    {
        // With the following Monday a holiday, the next work day after Friday skips Saturday,
        // Sunday and Monday and lands on Tuesday.
        var cal = new WorkCalendar { Holidays = [new DateOnly(2026, 12, 21)] };   // Monday off

        Assert.Equal(new DateOnly(2026, 12, 22), cal.NextWorkDay(Fri));
        // FinishOf counts the start as day one, so three days end on Wednesday. WorkDaysBetween
        // counts both ends and gives 3 back for the same span. An end before the start gives 0
        // rather than a negative count.
        Assert.Equal(new DateOnly(2026, 12, 23), cal.FinishOf(Fri, 3));           // Fri, Tue, Wed
        Assert.Equal(3, cal.WorkDaysBetween(Fri, new DateOnly(2026, 12, 23)));
        Assert.Equal(0, cal.WorkDaysBetween(new DateOnly(2026, 12, 23), Fri));

        cal.WorkSaturdays = true;
        // Working Saturdays makes the very next day a work day.
        Assert.Equal(new DateOnly(2026, 12, 19), cal.NextWorkDay(Fri));
    }

    [Fact]
    public void Reflow_reports_loops_blocks_and_moved_starts_but_not_done_work_as_late()
    {
        var a = new JobTask { Title = "A", Start = Fri, SortOrder = 1 };
        var b = new JobTask { Title = "B", Start = Fri, SortOrder = 2, DependsOn = [a.Id], Status = JobTaskStatus.Blocked, BlockedReason = "no power" };
        var c = new JobTask { Title = "C", SortOrder = 3 };
        var d = new JobTask { Title = "D", SortOrder = 4, DependsOn = [c.Id] };
        // c and d wait on each other, a cycle the reflow should report as a Loop issue.
        c.DependsOn = [d.Id];
        var done = new JobTask { Title = "Old", Start = new DateOnly(2026, 11, 2), SortOrder = 5 };
        // Finished past work, used to show that done tasks are never reported late.
        done.MarkDone(true, "amy", new DateOnly(2026, 11, 2));

        // Today is the Monday before Fri. b waits on a, so its start should move from Friday to
        // the next work day, Monday. A note records the old start next to b's blocked reason.
        var issues = Schedule.Reflow([a, b, c, d, done], new WorkCalendar(), new DateOnly(2026, 12, 14));

        Assert.Equal(new DateOnly(2026, 12, 21), b.Start);
        Assert.Contains(issues, i => i.TaskId == b.Id && i.Kind == ScheduleIssueKind.Note && i.Message.Contains("was 12/18"));
        Assert.Contains(issues, i => i.TaskId == b.Id && i.Kind == ScheduleIssueKind.Blocked && i.Message == "Blocked: no power");
        Assert.Contains(issues, i => i.Kind == ScheduleIssueKind.Loop);
        Assert.DoesNotContain(issues, i => i.TaskId == done.Id);
        // b already waits on a, so asking about a and b in this order reports a cycle. The reverse
        // order repeats the existing link and does not.
        Assert.True(Schedule.WouldLoop([a, b], a, b));
        Assert.False(Schedule.WouldLoop([a, b], b, a));
    }

    [Fact]
    public void Look_ahead_window_and_csv()
    {
        Assert.Equal(new DateOnly(2026, 12, 14), LookAhead.WeekOf(new DateOnly(2026, 12, 20)));   // Sunday → Monday before
        var d = new SmallJob().D;
        var late = new JobTask { Title = "Pull, then test", Start = new DateOnly(2026, 12, 1), Finish = new DateOnly(2026, 12, 2), SortOrder = 1 };
        var inside = new JobTask { Title = "Mount", Start = new DateOnly(2027, 1, 1), Finish = new DateOnly(2027, 1, 1), SortOrder = 2, DependsOn = [late.Id] };
        var after = new JobTask { Title = "Punch", Start = new DateOnly(2027, 1, 4), Finish = new DateOnly(2027, 1, 4), SortOrder = 3 };

        // Input order is ignored and the result follows SortOrder. It keeps the unfinished task
        // that ended before the window and the task inside it. It leaves out the task starting
        // three weeks after the window's Monday.
        Assert.Equal([late, inside], LookAhead.Pick([after, inside, late], new DateOnly(2026, 12, 14), 3));

        var issues = new List<ScheduleIssue> { new(late.Id, ScheduleIssueKind.Late, "Should have finished 12/2; not done yet.") };
        // TrimEnd drops the final newline, so Split leaves no empty last entry. lines[0] is the
        // header, lines[1] is late and lines[2] is inside.
        var lines = LookAhead.Csv(d, [inside, late], issues).TrimEnd().Split(Environment.NewLine);
        // The comma in the title forces quoting, and late's issue message fills the issue column.
        Assert.StartsWith("1,,\"Pull, then test\",,Us,,12/1/2026,12/2/2026,1,,Not started,0,,,Should have finished 12/2; not done yet.,", lines[1]);
        Assert.Contains(",1,Not started,", lines[2]);   // depends on #1
    }

    [Fact]
    public void Gc_import_ties_by_activity_id_or_an_other_trades_title_and_applies_what_is_ticked()
    {
        // The stored activity id differs from the import's only in letter case, and its dates
        // differ, so this task should get an Update.
        var tied = new JobTask { Title = "Drywall", Trade = "GC", GcActivityId = "a100", Start = new DateOnly(2027, 1, 4), Finish = new DateOnly(2027, 1, 15), SortOrder = 1 };
        var gcTitle = new JobTask { Title = "Ceilings close", Trade = "GC", SortOrder = 2 };
        var ours = new JobTask { Title = "Pull cable", SortOrder = 3 };
        var tasks = new List<JobTask> { tied, gcTitle, ours };
        // A200's title matches the GC-trade task apart from case and a trailing space. A300
        // matches our own task's title. A400 matches nothing.
        var acts = new[]
        {
            new GcActivity("A100", "Drywall", new DateOnly(2027, 1, 11), new DateOnly(2027, 1, 22), false, "L1"),
            new GcActivity("A200", "ceilings close ", new DateOnly(2027, 1, 25), new DateOnly(2027, 1, 25), true, "L1"),
            new GcActivity("A300", "Pull cable", new DateOnly(2027, 1, 5), new DateOnly(2027, 1, 6), false, ""),
            new GcActivity("A400", "Landscaping", new DateOnly(2027, 3, 1), new DateOnly(2027, 3, 12), false, "Site"),
        };

        var lines = GcScheduleSync.Plan(tasks, acts);

        // One line per activity, in input order: update by id, link by title, skip the match on
        // our own work, skip the unrelated activity.
        Assert.Equal([GcImportAction.Update, GcImportAction.Link, GcImportAction.Skip, GcImportAction.Skip], lines.Select(l => l.Action));
        Assert.Same(tied, lines[0].Linked);
        Assert.True(lines[0].DatesChanged);
        Assert.Same(gcTitle, lines[1].LinkTo);
        Assert.Null(lines[2].LinkTo);                       // our own work is never tied to the GC's
        Assert.False(lines[3].LooksRelevant);
        // Ticking Add on the third line makes Apply create a new GC task for it.
        lines[2].Action = GcImportAction.Add;

        var jobId = Guid.NewGuid();
        var added = GcScheduleSync.Apply(tasks, lines, jobId, Guid.Empty, "amy");

        // The new dates run from a Monday to the Friday of the next week: ten weekdays, which
        // becomes the duration.
        Assert.Equal((new DateOnly(2027, 1, 11), new DateOnly(2027, 1, 22), 10), (tied.Start, tied.Finish, tied.Duration));
        Assert.Equal(("A200", true, true), (gcTitle.GcActivityId, gcTitle.Milestone, gcTitle.FixedDates));
        var add = Assert.Single(added);
        // The added task follows the three existing ones with SortOrder 4 and keeps fixed dates.
        Assert.Equal(("GC", "A300", "GC schedule", 4, true), (add.Trade, add.GcActivityId, add.Phase, add.SortOrder, add.FixedDates));
        // Planning the same activity again after Apply finds nothing to change.
        Assert.Equal(GcImportAction.Skip, GcScheduleSync.Plan(tasks, [acts[0]]).Single().Action);   // the same dates again
    }

    [Fact]
    public void Field_plan_splits_door_steps_runs_step_by_step_and_hooks_onto_the_starter_dates()
    {
        var j = new SmallJob();
        // A second closet with nothing in it. The new door goes into the fixture's closet, which
        // then holds two doors and a camera.
        var other = j.D.AddLocation(LocationKind.Room, "HE-2", "", j.Floor.Id, closet: true);
        j.D.AddDoor("102").ClosetId = j.Closet.Id;
        var user = "amy";
        var all = StarterTasks.Build(j.D, [], user, Fri, "");
        // Stops are listed with the empty closet first. Remembered must return that same order
        // later.
        var stops = new List<FieldStop> { new(other.Id, []), new(j.Closet.Id, FieldPlan.ItemsOf(j.D, j.Closet.Id)) };

        var field = FieldPlan.Build(j.D, new FieldPlanOptions(stops, [FieldPlan.HeadEnd, FieldPlan.Pull],
            FieldOrder.StepByStep, 2, Fri, "Crew"), user, all.Count);
        all.AddRange(field);
        // Link runs once the field tasks are in the full list, so it can find the starter tasks by
        // GeneratedKey.
        FieldPlan.Link(j.D, all, field);
        string KeyOf(Guid id) => all.Single(x => x.Id == id).GeneratedKey;

        // Both head-ends come first; HE-1's 3 items (2 doors, 1 camera) pull as 2 + 1, and the
        // empty HE-2 has nothing to pull.
        Assert.Equal([FieldPlan.HeadEnd, FieldPlan.HeadEnd, FieldPlan.Pull, FieldPlan.Pull],
            field.Select(t => t.Title.Split(" –")[0]));
        Assert.Equal([2, 1], field.Skip(2).Select(t => t.Checklist.Count));
        Assert.Contains($"{FieldPlan.ItemName(j.D, j.Door.Id)} to ", field[2].Title);
        Assert.Contains(field[2].Id, field[3].DependsOn);
        // The first head-end should wait on the task keyed "on-site" and the first pull on an
        // "area-ready:" task. A "ceilings:" task should in turn wait on that pull.
        Assert.Contains("on-site", field[0].DependsOn.Select(KeyOf));
        Assert.Contains(field[2].DependsOn, id => KeyOf(id).StartsWith("area-ready:"));
        Assert.Contains(all.Where(t => t.GeneratedKey.StartsWith("ceilings:")), t => t.DependsOn.Contains(field[2].Id));

        // Reopening the planner remembers the closet order the tasks were planned in.
        Assert.Equal([other.Id, j.Closet.Id], FieldPlan.Remembered(j.D, all).Select(s => s.ClosetId));
    }

    [Fact]
    public void Approving_a_closet_move_and_a_part_the_library_lacks()
    {
        var j = new SmallJob();
        var other = j.D.AddLocation(LocationKind.Room, "HE-2", "", j.Floor.Id, closet: true);
        var part = new Part { Manufacturer = "Acme", PartNumber = "R-10" };
        var fc = j.D.AddFieldChange("amy");
        fc.DoorId = j.Door.Id;
        // The edits are logged in order, one line each: the closet move, then a part id the index
        // lacks, then a part it holds.
        fc.Edits.Add(new FieldEdit { Kind = FieldEditKind.Closet, Value = other.Id.ToString() });
        fc.Edits.Add(new FieldEdit { Kind = FieldEditKind.Part, TargetId = j.Reader.Id, Value = Guid.NewGuid().ToString() });
        fc.Edits.Add(new FieldEdit { Kind = FieldEditKind.Part, TargetId = j.Camera.Id, Value = part.Id.ToString() });

        var log = j.D.ApproveFieldChange(fc, new PartIndex([part]), "bob", "");

        Assert.Equal(other.Id, j.Door.ClosetId);
        // The reader's part id is a fresh Guid that isn't in the PartIndex, so its log line says
        // so. The camera takes the indexed part, and its line names manufacturer and part number.
        Assert.Contains("isn't in the Parts Library", log[1]);
        Assert.Equal(part.Id, j.Camera.PartId);
        Assert.EndsWith("part is now Acme R-10.", log[2]);
    }
}
