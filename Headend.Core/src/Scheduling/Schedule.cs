namespace Headend.Core.Scheduling;

    /// <summary>
    /// Something wrong with a computed schedule, kept apart from the tasks rather than written onto them — a
    /// warning is a fact about the whole plan at one moment, not an attribute of one task, and a task does
    /// not carry around a list of complaints it may not have.
    /// </summary>
    public sealed record ScheduleIssue(Guid TaskId, ScheduleIssueKind Kind, string Message);

    // The other half of the schedule. Dates follow work: move a task and everything that depends on it moves
    // with it, across weekends and days off.

    public static class Schedule
    {
        // Depth-first order: every task comes after the tasks it depends on, otherwise in sort order. A cycle
        // surfaces as a warning the planner can see rather than a silent date change they never asked for.
        private static List<JobTask> Order(IReadOnlyList<JobTask> tasks, Dictionary<Guid, JobTask> byId, List<ScheduleIssue> issues)
        {
            var result = new List<JobTask>();
            // A state of 1 means the task is still on the current path, and 2 means it is
            // finished. Reaching a task again at 1 is a cycle.
            var state = new Dictionary<Guid, int>();
            void Visit(JobTask t)
            {
                if (state.TryGetValue(t.Id, out var s))
                {
                    // The cycle is reported on the task reached twice. Returning here breaks the
                    // loop, so every task still lands in the result exactly once.
                    if (s == 1) issues.Add(new(t.Id, ScheduleIssueKind.Loop, "Depends on itself through other tasks; check its \"depends on\"."));
                    return;
                }
                state[t.Id] = 1;
                foreach (var d in t.DependsOn)
                    if (byId.TryGetValue(d, out var sp)) Visit(sp);
                state[t.Id] = 2;
                result.Add(t);
            }
            // Starting roots in sort order keeps unrelated tasks in sort order in the result.
            foreach (var t in tasks.OrderBy(t => t.SortOrder)) Visit(t);
            return result;
        }

        /// <summary>
        /// Lays the dates out again: a task that isn't pinned starts the work day after the last of
        /// what it depends on finishes (or on its own start when it depends on nothing) and runs its
        /// duration on the calendar; a milestone finishes the day it starts. Done tasks keep the
        /// dates they happened on, pinned ones keep theirs. Returns what the planner should see:
        /// loops, moved starts (notes), work running past a pinned date, late and blocked tasks.
        /// </summary>
        public static List<ScheduleIssue> Reflow(IReadOnlyList<JobTask> tasks, WorkCalendar calendar, DateOnly today)
        {
            var issues = new List<ScheduleIssue>();
            // A repeated id keeps its first task, as the rest of the schedule reads it.
            var byId = tasks.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
            foreach (var t in Order(tasks, byId, issues))
            {
                var deps = t.DependsOn.Where(byId.ContainsKey).Select(id => byId[id]).Where(d => d != t).ToList();
                var ends = deps.Select(d => d.Finish ?? d.Start).OfType<DateOnly>().ToList();
                DateOnly? after = ends.Count > 0 ? calendar.NextWorkDay(ends.Max()) : null;

                if (!t.IsDone && t.FixedDates && t.Start is { } pin)
                {
                    // A pinned date doesn't move; what it waits on running past it is the problem.
                    if (t.Milestone) t.Finish = pin;
                    else t.Finish ??= calendar.FinishOf(pin, t.Duration);
                    foreach (var d in deps.Where(d => !d.IsDone && (d.Finish ?? d.Start) is { } f && f >= pin))
                        issues.Add(new(d.Id, ScheduleIssueKind.PastGcDate,
                            $"Finishes {(d.Finish ?? d.Start):M/d}, past \"{t.Title}\" on {pin:M/d}."));
                }
                else if (!t.IsDone)
                {
                    var was = t.Start;
                    var start = after ?? (t.Start is { } own ? calendar.OnOrAfter(own) : (DateOnly?)null);
                    if (start is { } st)
                    {
                        t.Start = st;
                        t.Finish = t.Milestone ? st : calendar.FinishOf(st, t.Duration);
                        if (was is { } w && w != st)
                            issues.Add(new(t.Id, ScheduleIssueKind.Note,
                                $"Moved to {st:M/d} (was {w:M/d}) to follow what it depends on."));
                    }
                }

                if (t.IsDone) continue;
                if (t.Status == JobTaskStatus.Blocked)
                    issues.Add(new(t.Id, ScheduleIssueKind.Blocked,
                        "Blocked" + (t.BlockedReason.Length > 0 ? ": " + t.BlockedReason : ".")));
                if ((t.Finish ?? t.Start) is { } due && due < today)
                    issues.Add(new(t.Id, ScheduleIssueKind.Late, $"Should have finished {due:M/d}; not done yet."));
            }
            return issues;
        }

        /// <summary>Would this dependency introduce a cycle? Walks everything <c>on</c> depends on.</summary>
        public static bool WouldLoop(IReadOnlyList<JobTask> tasks, JobTask task, JobTask on)
        {
            // A task that depends on itself is a loop.
            if (task.Id == on.Id) return true;
            var byId = tasks.ToDictionary(t => t.Id);
            var seen = new HashSet<Guid>();
            var stack = new Stack<Guid>([on.Id]);
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                // If on can already reach task through its dependencies, then making task depend
                // on on closes a cycle.
                if (id == task.Id) return true;
                // seen stops the walk from revisiting shared dependencies or going round existing
                // cycles. Unknown ids end that branch.
                if (seen.Add(id) && byId.TryGetValue(id, out var t))
                    foreach (var d in t.DependsOn) stack.Push(d);
            }
            return false;
        }
    }
