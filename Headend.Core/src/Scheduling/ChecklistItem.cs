using Headend.Core.Common;

namespace Headend.Core.Scheduling;

/// <summary>
/// A checklist line on a task. <see cref="RefId"/> ties a note back to the substrate answer
/// that generated it, so the reconcile can refresh wording when the substrate changes — and
/// only touch lines the user hasn't marked done.
/// </summary>
public sealed class ChecklistItem
{
    /// <summary>
    /// Fresh per instance, so each checklist line keeps its own identity even when two lines share
    /// the same text.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    public Guid? RefId { get; set; }
    public bool Done { get; set; }
    /// <summary>
    /// Stays null while the line is undone; whether Done and DoneAt agree is up to the caller,
    /// nothing here enforces it.
    /// </summary>
    public DateTimeOffset? DoneAt { get; set; }
    public string DoneBy { get; set; } = "";
}
