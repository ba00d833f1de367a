/*
 * Declares submittal comment status, ordering and review status enums, each defaulting to its
 * first member.
 */
namespace Headend.Core.Submittals;
public enum CommentStatus { Open, InProgress, Resolved, Rfi, NoActionNeeded }
public enum SubmittalOrder { Manufacturer, DeviceType, System }
public enum SubmittalStatus { Draft, Submitted, Approved, ApprovedAsNoted, ReviseAndResubmit, Rejected }
