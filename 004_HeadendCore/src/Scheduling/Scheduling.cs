namespace Headend.Core.Scheduling;
public enum FieldOrder { ClosetByCloset, StepByStep }
public enum GcImportAction { Skip, Add, Update, Link }
public enum JobTaskStatus { NotStarted, InProgress, Blocked, Done }
/// <summary>
/// Loop names a scheduling issue kind alongside dates and blocks.
/// </summary>
public enum ScheduleIssueKind { PastGcDate, Late, Blocked, NeedsDate, Loop }
public enum TaskTrack { Coordination, Design, Field, TechServices }
