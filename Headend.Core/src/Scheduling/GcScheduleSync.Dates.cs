namespace Headend.Core.Scheduling;

public static partial class GcScheduleSync
{
    /// <summary>
    /// Writes the activity's dates onto the task as pins (the GC's dates aren't ours to slide).
    /// A milestone finishes the day it starts; a span keeps its length in work days.
    /// </summary>
    private static void SetDates(JobTask task, GcActivity activity)
    {
        task.Milestone = activity.Milestone;
        task.Start = activity.Start;
        task.Finish = activity.Milestone ? activity.Start : activity.Finish;
        task.FixedDates = task.Start is not null || task.Finish is not null;
        if (!activity.Milestone && activity.Start is { } s && activity.Finish is { } f)
            task.Duration = Math.Max(1, new WorkCalendar().WorkDaysBetween(s, f));
    }
}
