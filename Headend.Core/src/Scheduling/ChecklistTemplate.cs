using System.Linq;

namespace Headend.Core.Scheduling;

/// <summary>
/// A saved, named checklist whose Items seed a task's checklist when attached. Copying on attach keeps
/// the template and the task's list independent.
/// </summary>
public sealed class ChecklistTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<string> Items { get; set; } = new();

    /// <summary>Deep clone — used when a task adds a template's items to its own checklist.</summary>
    public ChecklistTemplate Clone() => new()
    {
        Id = Id,
        Name = Name,
        Items = (Items ?? new List<string>()).ToList(),
    };
}
