using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Plans;


namespace Headend.UI.Controls;

/// <summary>
/// What a plan editing surface needs from the plan designer hosting it.
/// </summary>
public interface IPlanHost
{
    Plan? Plan { get; }
    JobDesign Design { get; }
    /// <summary>
    /// Default is null so hosts without a parts index need not implement it.
    /// </summary>
    PartIndex? Parts => null;
    void AddEntity(CadEntity e);
    void AddText(Pt at);
    void PlaceAt(Pt at);
    void Calibrate(Pt a, Pt b);
    void DeleteSelected();
    void OpenItem(System.Guid id);
    void SelectionChanged();
    /// <summary>
    /// BeginChange and EndChange bracket edits, presumably forming one undo step; keep them paired.
    /// </summary>
    void BeginChange();
    void EndChange();
    void Undo();
    void Redo();
    void Status(string text);
    void CursorAt(Pt p);
    void TogglesChanged();
    void ToolChanged(PlanTool tool);
    void TypeText(string text);
    (double, double)? PaperArea { get; }
    string? PicturePath(string key);
    /// <summary>The selection as one part, kept together, to put down anywhere again.</summary>
    void CopySelection();
    void Paste(Pt at);
    void EditText(System.Guid shapeId);
    void PolarArray(Pt center);
}
