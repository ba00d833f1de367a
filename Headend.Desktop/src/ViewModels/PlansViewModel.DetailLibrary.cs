using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Plans;
using Headend.Data;
using Headend.Desktop.Services;
using Headend.Output;
using Headend.UI.Controls;

namespace Headend.Desktop.ViewModels;

public sealed partial class PlansViewModel : ObservableObject, IPlanHost
{
	private async Task SaveAsNewDetailAsync(List<CadEntity> shapes, string suggested, PlacedDetail? placed)
	{
		var name = await _ws.Dialogs!.AskTextAsync("Save as a detail", "Name it (e.g. \"DS160 REX wiring\" or \"Card door with maglock\"):", suggested);
		if (string.IsNullOrWhiteSpace(name)) return;

		var template = new DetailTemplate
		{
			Name = name.Trim(),
			Source = $"Saved from job {_ws.Design.Job.JobNumber} {_ws.Design.Job.Name}".Trim(),
		};
		// Shapes come in sheet feet and are scaled back to paper inches, the unit the library
		// stores; this is the inverse of FeetPerPaperInch.
		template.SetShapes(shapes.Select(s => ToUnits(s, 1.0 / FeetPerPaperInch)));
		var saved = await _ws.Services.Jobs.SaveDetailAsync(template);

		// If this sheet is being edited, switch its copy to the saved version so it
		// knows the detail and a later ours-vs-library refresh has a match to find.
		if (SelectedPlan is { IsDetailSheet: true } plan)
		{
			// BeginChange and EndChange wrap both the Details and the Entities edits, so the two
			// are committed together as one change.
			BeginChange();
			var copy = placed ?? new PlacedDetail();
			copy.TemplateId = saved.Id;
			copy.Name = saved.Name;
			copy.TemplateRevision = saved.Revision;
			if (placed is null)
				plan.Details = [.. plan.Details, copy];          // a fresh placement: add it
			else
				plan.Details = plan.Details.ToList();           // the existing one: re-announce so the sheet notices

			// Tie the same instance's shapes to it, and point them at the library version.
			var ids = shapes.Select(s => s.Id).ToHashSet();
			plan.Entities = plan.Entities
				.Select(e =>
				{
					if (!ids.Contains(e.Id)) return e;
					var moved = e.Clone();
					// Each matched shape is cloned before its Group is reassigned, so the old
					// list's entities stay untouched and the new list is a real replacement.
					moved.Group = copy.Id;
					return moved;
				})
				.ToList();
			EndChange();
		}

		await LoadLibraryAsync();
		// SelectedLibraryItem is set to null if the reloaded list doesn't contain the saved id.
		SelectedLibraryItem = Library.FirstOrDefault(x => x.Id == saved.Id);
		StatusText = $"Saved \"{saved.Name}\". Now link it to its parts or door setup (left), so jobs that have them get it offered.";
    }

	[RelayCommand]
	private async Task NewDetailFromClipboardAsync()
	{
		if (_ws.Dialogs is null) return;
		if (!CanEditLibrary)
		{
			await _ws.Dialogs.ShowMessageAsync("Engineers only", "Only engineers and admins add saved details.");
			return;
		}

		var shapes = await ReadCopiedDrawingAsync();
		if (shapes is null || shapes.Count == 0)
		{
			await _ws.Dialogs.ShowMessageAsync(
				"Nothing copied",
				"In Visio, select the detail (not the title block) and press Ctrl+C. Then click this again.");
			return;
		}

		var name = await _ws.Dialogs.AskTextAsync("New saved detail", "Name it (e.g. \"DS160 REX wiring\"):", "");
		if (string.IsNullOrWhiteSpace(name)) return;

		var template = new DetailTemplate
		{
			Name = name.Trim(),
			Source = "Pasted from Visio",
		};
		// Pasted shapes are stored as given, with no unit scaling, unlike a detail saved from a
		// sheet.
		template.SetShapes(shapes);
		var saved = await _ws.Services.Jobs.SaveDetailAsync(template);

		await LoadLibraryAsync();
		SelectedLibraryItem = Library.FirstOrDefault(x => x.Id == saved.Id);
		StatusText =
			$"Saved \"{saved.Name}\" ({shapes.Count} shapes). Link it to its parts on the left.";
	}

	public bool HasLibraryItem => SelectedLibraryItem is not null;

	private List<Guid> ResolveParts(string text)
	{
		var result = new List<Guid>();
		foreach (var raw in text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var found = _ws.Services.PartIndex.FindBest(raw);
			if (found is not null) result.Add(found.Id);
			else
			{
				// Fall back to a text match on the part number.
				var many = _ws.Services.PartIndex.All
					.Where(p => p.Lifecycle != PartLifecycle.Archived
						&& p.PartNumber.Contains(raw, StringComparison.OrdinalIgnoreCase))
					.Take(12)
					.Select(p => p.Id);
				// When FindBest has no answer, a loose substring match can add up to 12
				// non-archived parts for one entry; an entry that matches nothing adds none.
				result.AddRange(many);
			}
		}
		// The same part can come back from two entries, so duplicates are removed here while the
		// first-seen order is kept.
		return result.Distinct().ToList();
	}

	private string PartsText(IEnumerable<Guid> ids)
	{
		var names = ids.Select(id => _ws.Services.PartIndex.Get(id)).OfType<Part>()
			.Select(p => $"{p.Manufacturer} {p.PartNumber}".Trim()).ToList();
		return names.Count == 0 ? "No parts linked." : "Linked: " + string.Join(", ", names);
	}

	/// <summary>
	/// This is a deep enough copy to edit freely: the lists and entities are new, so changes don't
	/// leak into the cached library row. It also copies ShapesFile, so the copy still refers to the
	/// same stored drawing.
	/// </summary>
	private static DetailTemplate Copy(DetailTemplate t) => new()
	{
		Id = t.Id, CompanyId = t.CompanyId, CreatedAt = t.CreatedAt, CreatedBy = t.CreatedBy, Revision = t.Revision,
		Name = t.Name, Notes = t.Notes, PartIds = [.. t.PartIds], DoorItems = [.. t.DoorItems], LockWords = t.LockWords,
		Entities = [.. t.Entities.Select(e => e.Clone())], Width = t.Width, Height = t.Height,
		Source = t.Source, Category = t.Category, ShapesFile = t.ShapesFile,
	};

	// Lazy: a saved library detail's drawing is downloaded the first time a sheet
	// uses it (here) — not when the library list is read, and only once.
	private Task<DetailTemplate> WithShapesAsync(DetailTemplate t) => LibraryShapes.WithShapesAsync(t, _ws.Services.Files);

	private async Task StoreShapesAsync(DetailTemplate t, List<CadEntity> inches)
	{
		// A library drawing is a PRODUCT sheet (a bit per item). It belongs out of the
		// library row — every pick streams its whole drawing from the database.
		// Anything else is a small bit of wiring: keep it inline, one read.
		if (!t.IsProductDrawing && t.ShapesFile.Length == 0 && inches.Count < 3000)
		{
			t.SetShapes(inches);
			return;
		}

		// Normalize supplies the width and height, which are stored on the row so the size is
		// known without downloading the file.
		var (shapes, width, height) = DetailOps.Normalize(inches);
		t.Width = width; t.Height = height;
		t.Entities = [];                                          // nothing inline
		t.ShapesFile = await _ws.Services.Files.SaveBytesAsync(await Task.Run(() => DrawingPack.Save(shapes)), ".hedraw");
		LibraryShapes.Remember(t.ShapesFile, shapes);             // what we hold IS the file; no re-download
	}

	#region Finding a detail by what it goes on

	public static IReadOnlyList<string> LibraryGroups { get; } = ["All", "Wiring details", "Product drawings"];

	/// <summary>The saved details and product drawings (LoadLibraryAsync), and the one being edited.</summary>
	[ObservableProperty] public partial List<DetailTemplate> Library { get; set; } = [];
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasLibraryItem))]
	public partial DetailTemplate? SelectedLibraryItem { get; set; }
	[ObservableProperty] public partial string LibraryGroup { get; set; } = "All";
	[ObservableProperty] public partial string LibrarySearch { get; set; } = "";
	[ObservableProperty] public partial string EditName { get; set; } = "";
	/// <summary>The linked parts, typed as part numbers separated by commas.</summary>
	[ObservableProperty] public partial string EditParts { get; set; } = "";
	[ObservableProperty] public partial string EditLockWords { get; set; } = "";
	[ObservableProperty] public partial List<DoorItemCheck> EditDoorItems { get; set; } = [];
	[ObservableProperty] public partial string LinkedPartsText { get; set; } = "";

	/// <summary>The library, filtered and sorted the way the picker shows it.</summary>
	public List<DetailTemplate> ShownLibrary
	{
		get
		{
			// An empty or all-space search gives no words, and then every item in the group is
			// shown.
			var words = LibrarySearch.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			return Library
				// The group a drawing is in is something every pick reads, so it comes
				// from the stored flag — never by expanding every library drawing.
				.Where(t => LibraryGroup switch
				{
					"Wiring details" => !t.IsProductDrawing,
					"Product drawings" => t.IsProductDrawing,
					_ => true,
				})
				.Where(t =>
				{
					if (words.Length == 0) return true;
					// A part is matched on its linked maker, number and description as well as its
					// name and source; a linked id missing from the index adds nothing.
					var haystack = $"{t.Name} {t.Source} " +
						string.Join(" ", t.PartIds
							.Select(id => _ws.Services.PartIndex.Get(id))
							.OfType<Headend.Core.Library.Part>()
							.Select(p => $"{p.Manufacturer} {p.PartNumber} {p.Description}"));
					// Every word must appear somewhere, in any order and case, so each extra word
					// narrows the list.
					return words.All(w => haystack.Contains(w, StringComparison.OrdinalIgnoreCase));
				})
				.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
				.ToList();
		}
	}

	#endregion
}
