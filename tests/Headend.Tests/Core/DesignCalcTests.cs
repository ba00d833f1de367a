/*
 * Tests the design and scheduling calculators over the SmallJob fixture, whose job D holds a
 * closet, a door with a reader and a camera. The design tests remove the camera from its closet so
 * that only the door is designed, and the PartIndex gives AutoDesigner and DesignCheck the part
 * data they see. The scheduling test is a worked example on a work calendar that skips weekends,
 * checked by its dates.
 */
using Headend.Core.Design;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Scheduling;
using Xunit;

namespace Headend.Tests.Core;

/// <summary>The design and scheduling calculators, run over a JobDesign.</summary>
public class DesignCalcTests
{
    /// <summary>
    /// Gives the job a controller part that provides two reader ports, names it in the job settings
    /// and returns an index holding only that part.
    /// </summary>
    private static (SmallJob J, PartIndex Parts, Part Controller) WithController()
    {
        var ctl = new Part
        {
            PartNumber = "CTL-2R",
            Engineering = new PartEngineering
            {
                Kind = PartKind.Controller,
                Ports = [new PortSpec { TypeKey = PortTypes.Reader.Key, Direction = PortDirection.Provides, Count = 2 }],
            },
        };
        var j = new SmallJob();
        j.Camera.ClosetId = null;   // the door alone; cameras are the PoE designer's
        j.D.Job.Settings.ControllerPartId = ctl.Id;
        return (j, new PartIndex([ctl]), ctl);
    }

    [Fact]
    public void Auto_design_adds_the_controller_and_wires_the_reader_to_it()
    {
        var (j, parts, ctl) = WithController();

        // With addEquipment on, one controller is added to the closet as CTL-1, and the door's
        // reader goes on its reader port 1.
        var r = AutoDesigner.Run(j.D, parts, j.Closet.Id, addEquipment: true);

        var controller = Assert.Single(j.D.Equipment(j.Closet.Id), e => e.PartId == ctl.Id);
        Assert.Equal("CTL-1", controller.Tag);
        var a = Assert.Single(j.D.AssignmentsOf(j.Reader));
        Assert.Equal((controller.Id, PortTypes.Reader.Key, 1), (a.BoardId, a.PortTypeKey, a.PortNumber));
        Assert.Equal(1, r.Assigned);
        Assert.Empty(r.Unplaced);
    }

    [Fact]
    public void Auto_design_without_equipment_reports_what_it_could_not_place()
    {
        var (j, parts, _) = WithController();
        // Without equipment nothing is assigned, and the reader is reported by its door tag and
        // the port type it lacks.
        var r = AutoDesigner.Run(j.D, parts, j.Closet.Id, addEquipment: false);
        Assert.Empty(j.D.Assignments);
        Assert.Equal(["Door 101: Reader needs a reader port"], r.Unplaced);
    }

    [Fact]
    public void Design_check_flags_an_empty_door_and_a_device_with_no_closet()
    {
        var j = new SmallJob();
        var empty = j.D.AddDoor("102");
        j.Camera.ClosetId = null;

        // With an empty part index, the checks work from the design alone.
        var problems = DesignCheck.Run(j.D, PartIndex.Empty);

        Assert.Contains(problems, p => p.TargetId == empty.Id && p.Message.Contains("nothing checked"));
        Assert.Contains(problems, p => p.TargetId == j.Camera.Id && p.Message.Contains("doesn't home to a closet"));
    }

    [Fact]
    public void Field_plan_builds_a_chained_task_per_step_for_the_closet()
    {
        var j = new SmallJob();
        var stop = new FieldStop(j.Closet.Id, FieldPlan.ItemsOf(j.D, j.Closet.Id));
        // One stop with two steps, Pull then Test, gives two tasks, and the second depends on the
        // first.
        var tasks = FieldPlan.Build(j.D, new FieldPlanOptions([stop], [FieldPlan.Pull, FieldPlan.Test],
            FieldOrder.ClosetByCloset, 0, new DateOnly(2026, 3, 2), "Crew A"), "amy", 0);

        Assert.Equal(2, tasks.Count);
        Assert.Equal([j.Door.Id, j.Camera.Id], tasks[0].Checklist.Select(c => c.RefId));
        Assert.Equal([tasks[0].Id], tasks[1].DependsOn);
        Assert.Null(j.D.SingleItemOf(tasks[0]));   // two items, not one
    }

    [Fact]
    public void Qr_labels_list_each_closets_equipment_under_that_closet()
    {
        var j = new SmallJob();
        var box = j.D.AddEquipment(ComponentTypes.Enclosure.Key, null, j.Closet.Id, "ENC-1");
        j.D.AddEquipment(ComponentTypes.Controller.Key, null, null, "CTL-9");   // in no closet

        // Only the enclosure gets a label, because the controller has no closet.
        var labels = QrLabels.For(j.D, QrLabelSet.Equipment);

        var l = Assert.Single(labels);
        Assert.Equal((box.Id, "HE-1"), (l.ItemId, l.Where));
    }

    [Fact]
    public void Reflow_chains_dates_over_the_weekend_and_flags_a_pinned_date_it_breaks()
    {
        // Reference date Sun 1 Mar 2026. A runs Thu 5 to Fri 6; B needs 3 workdays after A, so it
        // skips the weekend and runs Mon 9 to Wed 11. The pinned milestone on Tue 10 stays put, so
        // B, which it depends on, is reported PastGc.
        var a = new JobTask { Title = "A", Start = new DateOnly(2026, 3, 5), Duration = 2, SortOrder = 1 };   // Thu–Fri
        var b = new JobTask { Title = "B", Duration = 3, DependsOn = [a.Id], SortOrder = 2 };
        var gc = new JobTask { Title = "Ceilings", Start = new DateOnly(2026, 3, 10), FixedDates = true, Milestone = true, DependsOn = [b.Id], SortOrder = 3 };

        // The tasks are given out of order, yet B still follows A through DependsOn.
        var issues = Schedule.Reflow([gc, b, a], new WorkCalendar(), new DateOnly(2026, 3, 1));

        Assert.Equal((new DateOnly(2026, 3, 9), new DateOnly(2026, 3, 11)), (b.Start!.Value, b.Finish!.Value));   // Mon–Wed
        Assert.Equal(new DateOnly(2026, 3, 10), gc.Start);
        var past = Assert.Single(issues);
        Assert.Equal((b.Id, ScheduleIssueKind.PastGc), (past.TaskId, past.Kind));
        // Reflowed with Mon 9 Mar as the reference date, A, which finishes Fri 6, is reported
        // Late.
        Assert.Contains(Schedule.Reflow([a], new WorkCalendar(), new DateOnly(2026, 3, 9)), i => i.Kind == ScheduleIssueKind.Late);
    }
}
