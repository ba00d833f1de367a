using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Headend.Core.Common;
using Headend.Core.Library;
using Headend.Core.Library.Sync;
using Headend.Desktop.Services;
using Headend.Integrations.DataSheets;
using Headend.Integrations.Q360;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// The reference library. A part list, and the selected part stops being a
/// tooltip hanging off a product and becomes something you can look at on its
/// own: its engineering values in a readable table, its data sheet one click
/// away, and a way to fix either.
/// </summary>
public sealed partial class PartsViewModel(AppServices services) : ObservableObject
{
    public const string AllCategories = "All categories";
    public const string AllManufacturers = "All manufacturers";

    public IDialogs? Dialogs { get; set; }

    private readonly AppServices services = services;

    private List<PartRow> _all = [];

    [ObservableProperty]
    public partial ObservableCollection<PartRow> Rows { get; set; } = [];

    [ObservableProperty]
    public partial PartRow? Selected { get; set; }

    [ObservableProperty]
    public partial string Search { get; set; } = "";

    /// <summary>Chosen from the loaded set, because that's what exists to filter on.</summary>
    [ObservableProperty]
    public partial string Category { get; set; } = AllCategories;

    [ObservableProperty]
    public partial string Manufacturer { get; set; } = AllManufacturers;

    [ObservableProperty]
    public partial bool ShowInactive { get; set; }

    [ObservableProperty]
    public partial bool OnlyMissingDataSheet { get; set; }

    [ObservableProperty]
    public partial bool OnlyMissingEngineering { get; set; }

    [ObservableProperty]
    public partial List<string> Categories { get; set; } = [AllCategories];

    [ObservableProperty]
    public partial List<string> Manufacturers { get; set; } = [AllManufacturers];

    [ObservableProperty]
    public partial string CountText { get; set; } = "";

    [ObservableProperty]
    public partial string SummaryText { get; set; } = "";

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    public bool IsEmpty => _all.Count == 0 && !IsBusy;

    public async Task LoadAsync()
    {
        IsBusy = true;
        // Replacing the filter lists below makes their boxes clear the choice and the grid its
        // selection, so both are taken first and put back after the reload.
        Guid? keep = Selected?.Part.Id;
        string category = Category, manufacturer = Manufacturer;
        try
        {
            var parts = await services.Parts.LoadAllAsync();

            // Feed the resolver before the grid is built, so every product row's
            // part number column already knows what it links to.
            services.UpdatePartIndex(parts);

            // Parts with no manufacturer sort last: false orders before true, so non-empty
            // manufacturers come first.
            _all = [.. parts
                .OrderBy(p => p.Manufacturer.Length == 0)   // grouped by manufacturer, which is how everyone looks here
                .ThenBy(p => p.Manufacturer)
                .ThenBy(p => p.PartNumber)
                .Select(p => new PartRow(p))];

            List<string> cats = new List<string> { AllCategories };
            // Blank categories are left out, so a part with no category is only reachable under
            // AllCategories.
            cats.AddRange(_all.Select(r => r.Category).Where(c => c.Length > 0).Distinct().Order());
            Categories = cats;

            List<string> mfrs = new List<string> { AllManufacturers };
            mfrs.AddRange(_all.Select(r => r.Manufacturer).Where(m => m.Length > 0).Distinct().Order());
            Manufacturers = mfrs;

            // A previous choice that no longer exists in the reloaded set falls back to all;
            // otherwise the filter would show nothing with no visible reason.
            Category = Categories.Contains(category) ? category : AllCategories;
            Manufacturer = Manufacturers.Contains(manufacturer) ? manufacturer : AllManufacturers;

            int active = _all.Count(r => r.Part.Lifecycle != PartLifecycle.Inactive);
            int withSheet = _all.Count(r => r.Part.HasDataSheet);
            int checked_ = _all.Count(r => r.Part.Engineering.Verified);
            // Inactive means Lifecycle is exactly Inactive; every other lifecycle value counts as
            // active here and in the filter.
            SummaryText = $"{_all.Count:N0} parts · {active:N0} active · {withSheet:N0} with data sheets · {checked_:N0} with checked engineering data";

            ApplyFilter();
            Selected ??= Rows.FirstOrDefault(r => r.Part.Id == keep);
        }
        finally
        {
            IsBusy = false;
            // IsEmpty depends on _all, which has no change notification of its own, so it is
            // raised here after the reload.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    partial void OnSearchChanged(string value) => ApplyFilter();
    partial void OnCategoryChanged(string value) => ApplyFilter();
    partial void OnManufacturerChanged(string value) => ApplyFilter();
    partial void OnShowInactiveChanged(bool value) => ApplyFilter();
    partial void OnOnlyMissingDataSheetChanged(bool value) => ApplyFilter();
    partial void OnOnlyMissingEngineeringChanged(bool value) => ApplyFilter();
    /// <summary>
    /// IsEmpty also depends on IsBusy, so the view is told whenever busy state flips.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));

    private void ApplyFilter()
    {
        // Words are split on spaces only and lower-cased, so a part is kept only when every word
        // occurs somewhere in its SearchText. An empty or all-space search gives no words, and
        // All() over no words is true, so nothing is filtered out by search.
        string[] words = Search.ToLowerInvariant()
                             .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Taken before Rows is replaced, because the grid may clear Selected when its items
        // change; the Id survives that, the row reference might not.
        Guid? keep = Selected?.Part.Id;

        var filtered = _all.Where(r =>
            (ShowInactive || r.Part.Lifecycle != PartLifecycle.Inactive) &&
            (!OnlyMissingDataSheet || !r.Part.HasDataSheet) &&
            (!OnlyMissingEngineering || !r.Part.Engineering.Verified) &&
            (Category == AllCategories || r.Category == Category) &&
            (Manufacturer == AllManufacturers || r.Manufacturer == Manufacturer) &&
            words.All(r.SearchText.Contains)).ToList();
        Rows = new ObservableCollection<PartRow>(filtered);

        // Filtering the grid's items doesn't cascade to its selection, so keep the
        // same part selected if it's still in view. Otherwise the detail pane below
        // keeps describing a part that just disappeared from the list above it.
        Selected = keep is null ? null : filtered.FirstOrDefault(r => r.Part.Id == keep);
        CountText = $"Showing {filtered.Count:N0} of {_all.Count:N0}";
    }

    [RelayCommand] private void ClearFilters()
    {
        // Each assignment triggers its own ApplyFilter through the change handlers, so clearing
        // runs the filter up to six times.
        Search = ""; Category = AllCategories; Manufacturer = AllManufacturers;
        ShowInactive = false; OnlyMissingDataSheet = false; OnlyMissingEngineering = false;
    }

    /// <summary>Reads a Q360 parts export, shows what would change, and applies it once confirmed.</summary>
    [RelayCommand]
    private async Task ImportQ360Async()
    {
        if (Dialogs is null) return;

        string? path = await Dialogs.PickFileAsync(
            "Choose a Q360 parts export", "Q360 export (CSV)", "*.csv");
        if (path is null) return;

        IsBusy = true;
        try
        {
            // Parsing runs off the UI thread; a malformed file surfaces as InvalidDataException
            // and a locked or missing one as IOException, both caught below.
            var records = await Task.Run(() => Q360PartsCsvReader.Read(path));
            PartSyncPlan plan = await services.Parts.PlanQ360SyncAsync(records);
            // Cleared before the dialogs so the screen isn't shown as busy while it waits on the
            // user; set again below only once the change is confirmed.
            IsBusy = false;

            if (!plan.HasChanges)
            {
                await Dialogs.ShowMessageAsync(
                    "Parts are up to date",
                    $"Nothing to change. {plan.Unchanged:N0} parts already match Q360.");
                return;
            }

            if (!await Dialogs.ConfirmPartSyncAsync(plan, Path.GetFileName(path))) return;

            IsBusy = true;
            // The parsed records are applied again rather than the plan, so the plan serves only
            // to show and confirm what would change.
            await services.Parts.ApplyQ360SyncAsync(records, services.CurrentUser);
            // Reloads the whole library so the grid, the filter lists, the totals and the part
            // index all reflect the sync.
            await LoadAsync();
        }
        catch (InvalidDataException ex)
        {
            await Dialogs.ShowMessageAsync("Can't read that file", ex.Message);
        }
        catch (IOException ex)
        {
            await Dialogs.ShowMessageAsync("Can't open that file",
                ex.Message + "\n\nIf it's open in Excel, close it and try again.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddDataSheetAsync()
    {
        if (Dialogs is null || Selected is null) return;

        string? path = await Dialogs.PickFileAsync(
            "Data sheet for " + Selected.PartNumber, "PDF", "*.pdf");
        if (path is null) return;

        try
        {
            // The file is stored before the document record is added, so the record always carries a
            // real storage key.
            string key = await services.Files.SaveAsync(path);
            // A single pick is always recorded as a data sheet, whereas the folder import asks KindOf
            // for each file name.
            var doc = new PartDocument { Kind = PartDocumentKind.DataSheet, FileName = Path.GetFileName(path), StorageKey = key };
            await services.Parts.AddDocumentAsync(Selected.Part.Id, doc, services.CurrentUser);
            await LoadAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                        or UnauthorizedAccessException
                                        or Headend.Client.ServerException)
        {
            await Dialogs.ShowMessageAsync("Couldn't add the data sheet", ex.Message);
        }
    }

    /// <summary>
    /// The other way to do it: a folder of PDFs, each matched to a part by the
    /// part number in its file name.
    /// </summary>
    [RelayCommand]
    private async Task AddDataSheetFolderAsync()
    {
        if (Dialogs is null) return;

        string? folder = await Dialogs.PickFolderAsync(
            "Choose the folder that holds the data sheet PDFs (the PDFs themselves don't show in this window)");
        if (folder is null) return;

        IsBusy = true;
        try
        {
            // Match against every part we know of, not just the ones that still
            // need a sheet: a file that's already attached is skipped, not redone.
            var parts = await services.Parts.LoadAllAsync();
            DataSheetPlan plan = await Task.Run(() => DataSheetFolder.Plan(folder, parts));
            // Cleared before the dialogs, as in the Q360 import, so the user isn't blocked while
            // reading the preview.
            IsBusy = false;

            if (plan.PdfsFound == 0)
            {
                await Dialogs.ShowMessageAsync("No PDFs found",
                    "There are no PDF files in " + folder + " or its sub-folders.");
                return;
            }

            // Built once and appended to both the nothing-to-add message and the confirm, so
            // unmatched names are reported either way.
            string unmatched = plan.Unmatched.Count == 0 ? "" :
                "\n\nNo part number found in these names (skipped):\n" + Preview(plan.Unmatched);

            if (plan.ToAdd.Count == 0)
            {
                await Dialogs.ShowMessageAsync("Nothing new to add",
                    $"Found {plan.PdfsFound:N0} PDFs. {plan.AlreadyAttached:N0} were already attached.{unmatched}\n\n" +
                    "Tip: the file name needs the part number in it, e.g. \"LNL-M2220.pdf\" or \"Lenel LNL-M2220 data sheet.pdf\".");
                return;
            }

            string msg =
                $"Found {plan.PdfsFound:N0} PDFs. Attach {plan.FileCount:N0} of them to {plan.PartCount:N0} parts?\n\n" +
                Preview(plan.ToAdd.Select(m => m.FileName + " → " + m.Part.PartNumber).ToList()) +
                $"\n\nAlready attached (skipped): {plan.AlreadyAttached:N0}{unmatched}\n\n" +
                "This only adds documents. Nothing else on the parts changes.";

            if (!await Dialogs.ConfirmAsync("Add data sheets", msg, "Attach", danger: false))
                return;

            IsBusy = true;

            // The same file attached to two parts is stored once: don't copy the
            // same bytes up twice.
            var stored = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Documents are added one at a time; a failure partway leaves the earlier ones
            // attached, which the error message below tells the user.
            foreach (DataSheetMatch m in plan.ToAdd)
            {
                // Keyed by path ignoring case, so one file matched to two parts is saved once and
                // both documents share the key.
                if (!stored.TryGetValue(m.FilePath, out var key))
                    stored[m.FilePath] = key = await services.Files.SaveAsync(m.FilePath);

                var doc = new PartDocument
                {
                    Kind = DataSheetFolder.KindOf(m.FileName),
                    FileName = m.FileName,
                    StorageKey = key,
                };
                await services.Parts.AddDocumentAsync(m.Part.Id, doc, services.CurrentUser);
            }

            // Reloaded before the summary so the grid already shows the new sheets behind the
            // message.
            await LoadAsync();
            await Dialogs.ShowMessageAsync("Data sheets added",
                $"Attached {stored.Count:N0} files to {plan.PartCount:N0} parts.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                        or UnauthorizedAccessException
                                        or Headend.Client.ServerException)
        {
            await Dialogs.ShowMessageAsync("Couldn't finish", ex.Message +
                "\n\nAnything already attached stays. Run it again to add the rest.");
        }
        finally { IsBusy = false; }
    }

    /// <summary>For the confirm, which isn't the place to scroll through 400 names.</summary>
    internal static string Preview(List<string> names) =>
        string.Join("\n", names.Take(12).Select(n => "  " + n))
        + (names.Count > 12 ? $"\n  …and {names.Count - 12:N0} more" : "");

    [RelayCommand]
    private async Task EditEngineeringAsync()
    {
        if (Dialogs is null || Selected is null) return;

        // The dialog edits a separate view model, so a cancelled edit leaves the part untouched.
        var vm = new PartEngineeringViewModel(Selected.Part, services.CurrentUser);
        if (!await Dialogs.EditEngineeringAsync(vm)) return;

        // Notes are trimmed so surrounding whitespace isn't saved.
        await services.Parts.SaveEngineeringAsync(
            Selected.Part.Id, vm.Build(), vm.Notes.Trim(), services.CurrentUser);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task OpenDocumentAsync(PartDocument? doc)
    {
        // Dialogs is needed here both to open the file and to report a failure, so nothing happens
        // without it.
        if (doc is null || Dialogs is null) return;
        try
        {
            // Local copy if this install has one, otherwise a download.
            Dialogs.OpenFile(await services.Files.EnsureLocalAsync(doc.StorageKey));
        }
        catch (Exception ex)
        {
            // Any failure, whether fetching or opening, is shown to the user rather than thrown
            // out of the command.
            await Dialogs.ShowMessageAsync("Can't open the document", ex.Message);
        }
    }

    [RelayCommand]
    private async Task RemoveDocumentAsync(PartDocument? doc)
    {
        // Removal asks for no confirmation and doesn't need Dialogs; it applies to whichever part
        // is selected.
        if (doc is null || Selected is null) return;
        await services.Parts.RemoveDocumentAsync(
            Selected.Part.Id, doc.Id, services.CurrentUser);
        await LoadAsync();
    }
}
