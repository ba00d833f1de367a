/*
 * Builds a printable multi-week look-ahead and a CSV export from a job's tasks and its schedule
 * issues. Pick chooses unfinished, dated tasks in the window. Sheets sorts them into a late
 * section and per-week sections, then pages the rows 31 at a time onto 11 by 8.5 sheets. Sheets
 * and Csv both number each task by its place among all tasks in SortOrder, so the two outputs show
 * the same numbers. Issue messages fill the notes and warnings columns, and StatusText turns a
 * status into words for the CSV.
 */
namespace Headend.Core.Scheduling;

    using System.Text;
    using Headend.Core.Drawing;

// A printable look-ahead for the next few weeks. The controller prints this every week and works from
// it with the field, the way most yards do off a Friday sheet.

    public static class LookAhead
    {
        /// <summary>Monday of the week with this date.</summary>
        public static DateOnly WeekOf(DateOnly d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));

        /// <summary>Tasks whose work falls in the window, in wave order.</summary>
        public static List<JobTask> Pick(IEnumerable<JobTask> tasks, DateOnly from, int weeks)
        {
            // The window ends on the Sunday of the last week. For example, with weeks = 2 and a
            // Wednesday start, it is WeekOf's Monday plus 13 days. WeekOf steps back (DayOfWeek +
            // 6) % 7 days, so a Wednesday (3) goes back 2 days and a Sunday (0) goes back 6.
            var to = WeekOf(from).AddDays(7 * weeks - 1);
            // There is no lower bound on Start, so unfinished work that began long ago still comes
            // through, and this is what feeds the late section.
            return [.. tasks.Where(t => !t.IsDone && t.Start != null && t.Finish != null
                                         && t.Start <= to)
                            .OrderBy(t => t.Start).ThenBy(t => t.SortOrder)];
        }
        public static List<Sheet> Sheets(Jobs.JobDesign job, IReadOnlyList<JobTask> all,
                                         IReadOnlyList<ScheduleIssue> issues, DateOnly today, int weeks, string companyName)
        {
            // The task's number is its place in the project. Keep it with the task when it pages.
            var numberOf = all.OrderBy(t => t.SortOrder).Select((t, i) => (t.Id, Number: i + 1)).ToDictionary(x => x.Id, x => x.Number);
            var picked = Pick(all, today, weeks);
            var monday = WeekOf(today);

            // What actually prints, in order, with section headings.
            var rows = new List<(string? Head, JobTask T)>();

            // Late work has to be visible, not quietly missing. Otherwise the yard gets a clean-looking sheet
            // and shows up on the wrong site.
            var late = picked.Where(t => t.Finish is {} f && f < today).ToList();
            if (late.Count > 0)
            {
                // Heading rows carry a null task. The page loop checks Head first and continues,
                // so that task is never read.
                rows.Add(("LATE — should already be finished", null!));
                rows.AddRange(late.Select(t => ((string?)null, t)));
            }

            for (var w = 0; w < weeks; w++)
            {
                var ws = monday.AddDays(7 * w);
                // In week 0, any task that overlaps the week is listed. In later weeks, only tasks
                // that start in that week are listed, so a task running 3/4–3/20 shows once, under
                // 3/2, and not again under 3/9 or 3/16.
                var wk = picked.Except(late)
                                 .Where(t => t.Start is {} s && s <= ws.AddDays(6)
                                           && t.Finish is {} f && f >= ws && (w == 0 || t.Start >= ws))
                                 .ToList();
                // A week with no tasks gets no heading.
                if (wk.Count == 0) continue;
                rows.Add(("WEEK OF " + ws.ToString("MMMM d", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant(), null!));
                rows.AddRange(wk.Select(t => ((string?)null, t)));
            }
            // This placeholder makes sure at least one page prints.
            if (rows.Count == 0) rows.Add(("Nothing scheduled in these weeks.", null!));
            const int perPage = 31;
            // For example, 40 rows gives Ceiling(40/31) = 2 pages.
            var pages = (int)Math.Ceiling(rows.Count / (double)perPage);

            var outSheets = new List<Sheet>();
            // These are the left edges of the eight columns in inches, matched by index to head
            // and to each row array. The last column runs to 10.5.
            double[] edge = [0.5, 0.9, 4.15, 5.35, 6.75, 7.35, 7.95, 8.45];
            string[] head = ["#", "Task", "Area", "Who", "Start", "Finish", "Done", "Notes"];

            for (var p = 0; p < pages; p++)
            {
                var sh = new Sheet { Key = $"lookahead-{p}", Title = "Look-ahead", Width = 11, Height = 8.5 };
                sh.Text(0.5, 7.95, $"{weeks}-WEEK LOOK-AHEAD", 0.20, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);
                sh.Text(10.5, 8.0, TitleBlock.Fit((job.Job.JobNumber + " " + job.Job.Name).Trim(), 5.5, 0.12), 0.12, "E-SEC-TEXT", HAlign.Right, VAlign.Bottom, true);
                sh.Text(10.5, 7.78, $"{companyName} · printed {today:M/d/yyyy}", 0.09, "E-SEC-TEXT", HAlign.Right, VAlign.Bottom);

                for (var i = 0; i < head.Length; i++)
                    sh.Text(edge[i] + 0.03, 7.42, head[i], 0.09, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);
                sh.Line(0.5, 7.35, 10.5, 7.35, "E-SEC-TABL", 0.015);

                // Each row steps down 0.21 from the header rule, so 31 rows reach 7.35 − 6.51 =
                // 0.84, which stays above the footer at 0.45.
                var y = 7.35;
                foreach (var (head2, t) in rows.Skip(p * perPage).Take(perPage))
                {
                    y -= 0.21;
                    if (head2 != null)
                    {
                        sh.Text(0.53, y + 0.065, head2, 0.095, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom, true);
                        sh.Line(0.5, y, 10.5, y, "E-SEC-TABL", 0.005);
                        continue;
                    }

                    // The task's first issue message wins. Without one, Blocked comes before Fixed
                    // date, and otherwise the cell is blank.
                    var bad = issues.Where(i => i.TaskId == t.Id).Select(i => i.Message).FirstOrDefault()
                           ?? (t.Status == JobTaskStatus.Blocked ? "Blocked" : t.FixedDates ? "Fixed date" : "");
                    // A trade of "Us" prints as the company name, and any assignee is added in
                    // parentheses.
                    var who = t.Trade == "Us" ? companyName : t.Trade;
                    if (t.AssignedTo.Length > 0) who += " (" + t.AssignedTo + ")";
                    string[] row =
                    [
                        numberOf.GetValueOrDefault(t.Id).ToString(),
                        (t.Milestone ? "◊ " : "") + t.Title,
                        job.FindLocation(t.LocationId)?.Label ?? "",
                        who,
                        $"{t.Start:M/d}", t.Milestone ? "" : $"{t.Finish:M/d}",
                        $"{t.PercentDone}%", bad,
                    ];
                    // Each cell is fitted to its column width minus a 0.08 margin. The last column
                    // uses 10.5 as its right edge, giving 10.5 − 8.45 − 0.08 = 1.97.
                    for (var i = 0; i < row.Length; i++)
                        sh.Text(edge[i] + 0.03, y + 0.065,
                            TitleBlock.Fit(row[i], (i + 1 < edge.Length ? edge[i + 1] : 10.5) - edge[i] - 0.08, 0.085),
                            0.085, "E-SEC-TEXT", HAlign.Left, VAlign.Bottom);
                    sh.Line(0.5,y, 10.5,y, "E-SEC-TABL", 0.005);
                }

                sh.Text(0.5, 0.45, "◊ = date (milestone). Dates move automatically when earlier work moves; fixed dates come from the GC / PM.", 0.075, "E-SEC-TEXT");
                sh.Text(10.5, 0.45, $"Page {p + 1} of {pages}", 0.08, "E-SEC-TEXT", HAlign.Right, VAlign.Bottom);
                outSheets.Add(sh);
            }
            return outSheets;
        }

        /// <summary>CSV snapshot for Excel — the full project, every column.</summary>
        public static string Csv(Jobs.JobDesign job, IReadOnlyList<JobTask> all, IReadOnlyList<ScheduleIssue> issues)
        {
            var tasks = all.OrderBy(t => t.SortOrder).ToList();
            // The CSV numbers match the sheets' numbers because both count from 1 in SortOrder.
            var numberOf = tasks.Select((t, i) => (t.Id, Number: i + 1)).ToDictionary(x => x.Id, x => x.Number);
            // A field is quoted only if it contains a comma, a quote or a newline, and inner
            // quotes are doubled, so a"b becomes "a""b".
            string Q(string s) => !s.Contains(',') && !s.Contains('"') && !s.Contains('\n') ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

            var o = new StringBuilder();
            o.AppendLine("#,Phase,Task,Area,Who,Assigned to,Start,Finish,Work days,Depends on,Status,% done,Fixed date,GC activity,Warnings,Notes");
            foreach (var t in tasks)
            {
                // Milestones report 0 work days. The depends-on column lists the numbers of
                // dependencies found among the tasks, sorted ascending, and skips ids that are not
                // present.
                var row = new[]
                {
                    numberOf[t.Id].ToString(), t.Phase, t.Title,
                    job.PathOf(t.LocationId), t.Trade, t.AssignedTo,
                    t.Start?.ToString("M/d/yyyy") ?? "", t.Finish?.ToString("M/d/yyyy") ?? "",
                    t.Milestone ? "0" : t.Duration.ToString(),
                    string.Join(" ", t.DependsOn.Where(numberOf.ContainsKey).Select(id => numberOf[id]).Order()),
                    StatusText(t.Status), t.PercentDone.ToString(), t.FixedDates ? "Yes" : "", t.GcActivityId,
                    string.Join("; ", issues.Where(i => i.TaskId == t.Id).Select(i => i.Message)), t.Notes,
                };
                o.AppendLine(string.Join(",", row.Select(Q)));
            }
            return o.ToString();
        }

        /// <summary>
        /// A status outside the four named cases falls back to the enum's own name.
        /// </summary>
        public static string StatusText(JobTaskStatus s) => s switch
        {
            JobTaskStatus.NotStarted => "Not started",
            JobTaskStatus.InProgress => "In progress",
            JobTaskStatus.Blocked => "Blocked",
            JobTaskStatus.Done => "Done",
            _ => s.ToString()
        };
    }
