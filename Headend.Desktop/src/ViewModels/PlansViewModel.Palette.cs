using CommunityToolkit.Mvvm.Input;
using Headend.Core.Plans;
using Headend.Data;

namespace Headend.Desktop.ViewModels;

/// <summary>One door on the job — placed (has a place) or not.</summary>
public sealed record PaletteItem(Guid Id, bool IsDoor, string Title, string Description, string PlacedWhere, bool IsCloset = false)
{
    /// <summary>
    /// An empty place means the door is not placed yet.
    /// </summary>
    public bool IsPlaced => PlacedWhere.Length > 0;
}
