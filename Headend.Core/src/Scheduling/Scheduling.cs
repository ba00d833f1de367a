namespace Headend.Core.Scheduling;
public enum FieldOrder { ClosetByCloset, StepByStep }
public enum GcImportAction { Skip, Add, Update, Link }
public enum JobTaskStatus { NotStarted, InProgress, Blocked, Done }
/// <summary>
/// Loop names a scheduling issue kind alongside dates and blocks. PastGc and BreaksGcDate are
/// other names for PastGcDate, LateVsPlan for Late; Note and Supersedes are no warnings.
/// </summary>
public enum ScheduleIssueKind
{
    PastGcDate, Late, Blocked, NeedsDate, Loop, Note, Supersedes,
    PastGc = PastGcDate, BreaksGcDate = PastGcDate, LateVsPlan = Late,
}
public enum TaskTrack { Coordination, Design, Field, TechServices }
