namespace Headend.Core.Scheduling;

    public enum ScheduleIssueKind { Loop, MilestoneLate }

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
