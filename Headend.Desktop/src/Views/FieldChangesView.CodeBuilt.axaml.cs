/*
 * Builds, in code, a view for logging field changes against a job. It has a header with a filter
 * and add/delete actions, a change list, and an editor for the selected change with voice notes,
 * photos, design edits and engineer review, all bound by name to the current view model. Setting
 * Shell subscribes to shell changes, so switching workspace or client calls LoadCurrent.
 * LoadCurrent picks a Revit job view model, hooks its photo, email and browse callbacks, and
 * refills exports and the work order for Edits. Picked files are read fully into memory, with
 * scaled previews made for images and for a plan PDF's first page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Docnet.Core;
using Docnet.Core.Models;
using Headend.Core;
using Headend.Core.Revit;
using Headend.Desktop.Main;
using Headend.Desktop.ViewModels;
using SkiaSharp;

namespace Headend.Desktop.Views;

public partial class FieldChangesView : UserControl
{
    // A field change isn't an Export: it's an overlay on the approved design, with its own photos and voice notes.
    private readonly List<Export> _changeExports = new();
    // The field work order's input sets, used to help fix a room name the tech typo'd.
    private XDocument? _workorderDoc;
    private DesktopShellViewModel? _shell;

    // Where the shell wires the workspace (or nulls it on close).
    public DesktopShellViewModel? Shell
    {
        get => _shell;
        set
        {
            // Unhook the old shell first so a replaced shell stops triggering reloads in this
            // view.
            if (_shell is not null) _shell.PropertyChanged -= OnShellChanged;
            _shell = value;
            if (_shell is not null) _shell.PropertyChanged += OnShellChanged;
            // Runs on every assignment, including null; with no shell CurrentVm is null and
            // LoadCurrent returns at once.
            LoadCurrent();
        }
    }

    /// <summary>
    /// The whole visual tree is built by the local InitializeComponent, so no markup is loaded.
    /// </summary>
    public FieldChangesView() => InitializeComponent();

    // Header with the filter and actions, an empty-state hint, and the change list beside the selected change's editor.
    private void InitializeComponent()
    {
        TextBlock FieldLabel(string text)
        {
            var label = new TextBlock { Text = text };
            label.Classes.Add("label");
            return label;
        }

        TextBlock Heading(string text)
        {
            var heading = new TextBlock { Text = text };
            heading.Classes.Add("h2");
            return heading;
        }

        T At<T>(T control, int row, int column) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            return control;
        }

        void Editable(Control control) => control.Bind(IsEnabledProperty, new Binding("IsEditable"));

        ComboBox Picker(string itemsPath, string selectedPath)
        {
            var picker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            picker.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            picker.Bind(ComboBox.SelectedItemProperty, new Binding(selectedPath));
            Editable(picker);
            return picker;
        }

        Border Card(Control child)
        {
            var card = new Border { Child = child };
            card.Classes.Add("card");
            return card;
        }

        // Header: filter, summary and the add / delete actions.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,8,200,16,*,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
        };
        DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(new TextBlock { Text = "Show", VerticalAlignment = VerticalAlignment.Center });

        var filter = At(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = FieldChangesViewModel.Filters }, 0, 2);
        filter.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedFilter"));
        header.Children.Add(filter);

        var summary = At(new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }, 0, 4);
        summary.Classes.Add("muted");
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        header.Children.Add(summary);

        var actions = At(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }, 0, 5);
        var addChange = new Button { Content = "+ Field change" };
        addChange.Classes.Add("primary");
        addChange.Bind(Button.CommandProperty, new Binding("AddChangeCommand"));
        addChange.Bind(IsVisibleProperty, new Binding("CanAddChange"));
        actions.Children.Add(addChange);
        var deleteChange = new Button { Content = "Delete" };
        deleteChange.Bind(Button.CommandProperty, new Binding("DeleteChangeCommand"));
        deleteChange.Bind(IsVisibleProperty, new Binding("CanDeleteChange"));
        actions.Children.Add(deleteChange);
        header.Children.Add(actions);

        // Empty state.
        var emptyHint = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            TextAlignment = TextAlignment.Center,
            Text = "No field changes yet. When the field moves a device, swaps a part or adds a door, log it here with photos. The design only changes when an engineer approves it.",
        };
        emptyHint.Classes.Add("muted");
        emptyHint.Bind(IsVisibleProperty, new Binding("IsEmpty"));

        // Change list.
        var changeList = new ListBox { ItemTemplate = new FuncDataTemplate<FieldChangeRowVm>((_, _) => BuildChangeRowItem()) };
        changeList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Changes"));
        changeList.Bind(ListBox.SelectedItemProperty, new Binding("SelectedRow"));

        // What changed, and its kind.
        var whatGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,180"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        whatGrid.Children.Add(FieldLabel("What changed (short)"));
        whatGrid.Children.Add(At(FieldLabel("Kind"), 0, 2));
        var headline = At(new TextBox { Watermark = "e.g. Camera C-12 moved to the east wall" }, 1, 0);
        headline.Bind(TextBox.TextProperty, new Binding("Headline"));
        Editable(headline);
        whatGrid.Children.Add(headline);
        var kind = At(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = FieldChangeEditorVm.KindChoices }, 1, 2);
        kind.Bind(ComboBox.SelectedItemProperty, new Binding("Kind"));
        Editable(kind);
        whatGrid.Children.Add(kind);

        // What it is about, where, and the task at hand.
        var whereGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,Auto,12,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,6,Auto,Auto"),
        };
        whereGrid.Children.Add(FieldLabel("About (door or device)"));
        whereGrid.Children.Add(At(FieldLabel("Where"), 0, 4));
        whereGrid.Children.Add(At(Picker("TargetChoices", "Target"), 1, 0));
        var goToTarget = At(new Button { Content = "Go to it" }, 1, 2);
        goToTarget.Bind(Button.CommandProperty, new Binding("GoToTargetCommand"));
        goToTarget.Bind(IsEnabledProperty, new Binding("HasTarget"));
        ToolTip.SetTip(goToTarget, "Open this door or device");
        whereGrid.Children.Add(goToTarget);
        whereGrid.Children.Add(At(Picker("LocationChoices", "Location"), 1, 4));
        whereGrid.Children.Add(At(FieldLabel("Task (what they were working on)"), 3, 0));
        whereGrid.Children.Add(At(Picker("TaskChoices", "Task"), 4, 0));
        var goToTask = At(new Button { Content = "Go to task" }, 4, 2);
        goToTask.Bind(Button.CommandProperty, new Binding("GoToTaskCommand"));
        goToTask.Bind(IsEnabledProperty, new Binding("HasTask"));
        whereGrid.Children.Add(goToTask);
        var warning = At(new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }, 4, 4);
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("HeWarn"));
        warning.Bind(IsVisibleProperty, new Binding("Warning") { Converter = StringConverters.IsNotNullOrEmpty });
        whereGrid.Children.Add(warning);

        // Who, when and why.
        var reportGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,160,12,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        reportGrid.Children.Add(FieldLabel("Reported by"));
        reportGrid.Children.Add(At(FieldLabel("Found on"), 0, 2));
        reportGrid.Children.Add(At(FieldLabel("Why"), 0, 4));
        var reportedBy = At(new TextBox(), 1, 0);
        reportedBy.Bind(TextBox.TextProperty, new Binding("ReportedBy"));
        Editable(reportedBy);
        reportGrid.Children.Add(reportedBy);
        var foundOn = At(new CalendarDatePicker { HorizontalAlignment = HorizontalAlignment.Stretch }, 1, 2);
        foundOn.Bind(CalendarDatePicker.SelectedDateProperty, new Binding("FoundOn"));
        Editable(foundOn);
        reportGrid.Children.Add(foundOn);
        var reason = At(new TextBox { Watermark = "e.g. Ductwork in the way" }, 1, 4);
        reason.Bind(TextBox.TextProperty, new Binding("Reason"));
        Editable(reason);
        reportGrid.Children.Add(reason);

        var details = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
        details.Bind(TextBox.TextProperty, new Binding("Details"));
        Editable(details);

        var title = new TextBlock();
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var changeCard = Card(new StackPanel
        {
            Spacing = 8,
            Children = { title, whatGrid, whereGrid, reportGrid, FieldLabel("Details"), details },
        });

        // Voice notes.
        var voiceNotes = new ItemsControl { ItemTemplate = new FuncDataTemplate<VoiceNoteVm>((_, _) => BuildVoiceNoteItem()) };
        voiceNotes.Bind(ItemsControl.ItemsSourceProperty, new Binding("VoiceNotes"));
        var voiceCard = Card(new StackPanel { Spacing = 6, Children = { Heading("Voice notes"), voiceNotes } });
        voiceCard.Bind(IsVisibleProperty, new Binding("HasVoiceNotes"));

        // Photos.
        var photosHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var photosHeading = Heading("Photos");
        photosHeading.VerticalAlignment = VerticalAlignment.Center;
        photosHeader.Children.Add(photosHeading);
        var addPhoto = At(new Button { Content = "+ Photo…" }, 0, 1);
        addPhoto.Bind(Button.CommandProperty, new Binding("AddPhotoCommand"));
        addPhoto.Bind(IsVisibleProperty, new Binding("IsEditable"));
        photosHeader.Children.Add(addPhoto);
        var photos = new ItemsControl { ItemTemplate = new FuncDataTemplate<FieldPhotoVm>((_, _) => BuildPhotoItem()) };
        photos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Photos"));
        var photoCard = Card(new StackPanel { Spacing = 6, Children = { photosHeader, photos } });

        // Design edits.
        var editsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var editsHeading = Heading("What to change in the design");
        editsHeading.VerticalAlignment = VerticalAlignment.Center;
        editsHeader.Children.Add(editsHeading);
        var addEdit = At(new Button { Content = "+ Edit" }, 0, 1);
        addEdit.Bind(Button.CommandProperty, new Binding("AddEditCommand"));
        addEdit.Bind(IsVisibleProperty, new Binding("IsEditable"));
        editsHeader.Children.Add(addEdit);
        var editsHint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Text = "These happen only when an engineer approves. A moved device that stays in the same room needs no edit: just move its pin on the plan after approval.",
        };
        editsHint.Classes.Add("muted");
        var edits = new ItemsControl { ItemTemplate = new FuncDataTemplate<FieldEditRowVm>((_, _) => BuildEditRowItem()) };
        edits.Bind(ItemsControl.ItemsSourceProperty, new Binding("Edits"));
        var editCard = Card(new StackPanel { Spacing = 6, Children = { editsHeader, editsHint, edits } });

        // Engineer review.
        var reviewNote = new TextBox
        {
            Watermark = "Note (needed to reject)",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 40,
        };
        reviewNote.Bind(TextBox.TextProperty, new Binding("ReviewNote"));
        var reject = new Button { Content = "Reject" };
        reject.Bind(Button.CommandProperty, new Binding("RejectCommand"));
        var approve = new Button { Content = "Approve and update the design" };
        approve.Classes.Add("primary");
        approve.Bind(Button.CommandProperty, new Binding("ApproveCommand"));
        var reviewButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { reject, approve },
        };
        var reviewCard = Card(new StackPanel { Spacing = 6, Children = { Heading("Engineer review"), reviewNote, reviewButtons } });
        reviewCard.Bind(IsVisibleProperty, new Binding("CanReview"));

        // Review outcome.
        var outcome = new TextBlock { TextWrapping = TextWrapping.Wrap };
        outcome.Bind(TextBlock.TextProperty, new Binding("ReviewOutcome"));
        var outcomeComment = new TextBlock { TextWrapping = TextWrapping.Wrap };
        outcomeComment.Bind(TextBlock.TextProperty, new Binding("ReviewComment"));
        outcomeComment.Bind(IsVisibleProperty, new Binding("HasReviewComment"));
        outcomeComment.Classes.Add("muted");
        var outcomeCard = Card(new StackPanel { Spacing = 6, Children = { Heading("Review"), outcome, outcomeComment } });
        outcomeCard.Bind(IsVisibleProperty, new Binding("IsReviewed"));

        var editor = new StackPanel
        {
            Spacing = 10,
            Children = { changeCard, voiceCard, photoCard, editCard, reviewCard, outcomeCard },
        };
        editor.Bind(DataContextProperty, new Binding("Editor"));

        var editorScroll = At(new ScrollViewer { Content = editor }, 0, 2);
        editorScroll.Bind(IsVisibleProperty, new Binding("Editor") { Converter = ObjectConverters.IsNotNull });

        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("360,16,*"),
            Children = { changeList, editorScroll },
        };
        body.Bind(IsVisibleProperty, new Binding("!IsEmpty"));

        Content = new DockPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                header,
                new Panel { Children = { emptyHint, body } },
            },
        };
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties cause a reload; any other shell change is ignored.
        if (e.PropertyName == nameof(DesktopShellViewModel.Workspace) || e.PropertyName == nameof(DesktopShellViewModel.SelectedClient))
            LoadCurrent();
    }

    private FieldChangesViewModel? CurrentVm
    {
        get
        {
            var tab = _shell?.SelectedClient;
            // A missing tab or a tab with no jobs yields null, which makes every caller skip its
            // work.
            if (tab?.Jobs.Count == 0 || tab is null) return null;
            var si = tab.SelectedJobIndex;
            // Guards an out-of-range selection, such as -1 when no job is selected.
            if (si < 0 || si >= tab.Jobs.Count) return null;
            var sel = tab.Jobs[si];
            // Prefers the first Revit job whose envelope workset value is not "A2"
            // (case-insensitive); a job with no workset counts as not A2, since null never equals
            // "A2". Otherwise it takes the first Revit job.
            var vm = sel.RevitJobs.FirstOrDefault(j => !string.Equals(j.Workset?.GetValueOrDefault(RevitV2.JobWorksetLogic.EnvelopeWorksetKey), "A2", StringComparison.OrdinalIgnoreCase))
                     ?? sel.RevitJobs.FirstOrDefault();
            // When the job has no Revit jobs, the job's SelectedRevitJob is the last fallback.
            return vm ?? (sel.SelectedRevitJob ?? sel.RevitJobs.FirstOrDefault());
        }
    }

    private void ConfigureFieldChangeViewModel()
    {
        var vm = CurrentVm;
        if (vm is null) return;
        // Plain assignment replaces earlier handlers, so calling this method repeatedly leaves one
        // handler per callback.
        vm.FieldChangeNewPhotoRequested = StartNewPhotoEditor;
        // The recipient is empty and the totals sum over every change: for example, two changes
        // with 3 and 1 photos give "4 photo(s)".
        vm.FieldEmailRequested = () =>
            _shell!.SendMail("", $"Field changes: {vm.Summary}", $"Daily card: {vm.Summary}. {vm.Changes.Count} change(s), {vm.Changes.Sum(c => c.Photos.Count)} photo(s), {vm.Changes.Sum(c => c.Notes.Count)} voice note(s).", []);
        vm.BrowsePhotosRequested = BrowsePhotosAsync;
    }

    // The tab or selection changed: reload that job's field changes into the view model.
    private void LoadCurrent()
    {
        var vm = CurrentVm;
        if (vm is null) return;
        ConfigureFieldChangeViewModel();
        var tab = _shell?.SelectedClient;
        var tag = tab?.JobSet?.ProjectTag ?? "";
        // Clearing first keeps a reload from piling the previous job's exports on top of the new
        // ones.
        _changeExports.Clear();
        // Exports are split by Exporter.Version: everything not Version2 goes here, Version2 ones
        // go to a2Exports; a tab without exports gives two empty sets.
        _changeExports.AddRange(tab?.Exports?.Where(e => Exporter.Version(e) is not RevitV2.JobWorksetLogic.Version2) ?? []);
        var a2Exports = tab?.Exports?.Where(e => Exporter.Version(e) is RevitV2.JobWorksetLogic.Version2).ToList() ?? [];
        // Uses the first input set whose file name matches the work order artifact; null when
        // there is none.
        _workorderDoc = tab?.InputSets.FirstOrDefault(s => Artifacts.Equals(s.FileName, Artifacts.Workorder))?.LoadDocument();
        Edits.LoadEdits(vm, tag, _workorderDoc, _changeExports, a2Exports);
        // The DEN file is read only when it exists; a missing or empty path passes null facts on.
        var den = File.Exists(tab?.DenFile ?? "") ? Den.ReadFacts(XDocument.Load(tab?.DenFile ?? "")) : null;
        Edits.RefreshDenNotes(vm, den, _changeExports, a2Exports);
    }

    // Opens the picture editor over a picked photo, the editor's save runs the right Revit command, and the tree refreshes
    // on its own when that finishes, which promotes the commanded edit from "to make" to "made".
    private async void StartNewPhotoEditor()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        ConfigureFieldChangeViewModel();
        var picked = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a photo",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Images") { Patterns = ["*.jpg", "*.jpeg", "*.png"] }],
        });
        // A cancelled picker returns an empty list, so nothing is edited.
        var imageFile = picked.FirstOrDefault();
        if (imageFile is null) return;

        // CurrentVm is read again after the await, so it reflects the selection at that moment.
        var edit = await Editor.ShowPictureEditorAsync(this, imageFile.Path.LocalPath, CurrentVm!, _changeExports);
        // Passing LoadCurrent as onRan reloads this view's data once the command has run.
        if (edit is not null)
            Tree.RunPictureEdit(_shell, CurrentVm!, _changeExports, edit, onRan: LoadCurrent);
    }

    // Picks a single plan PDF, or several photos / voice notes, and attaches them to the edit row with their
    // name, path and bytes.
    private async Task BrowsePhotosAsync(FieldEditRowVm row)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        ConfigureFieldChangeViewModel();
        // PDF mode (case-insensitive match) allows one file filtered to *.pdf; any other kind
        // allows several files with no filter.
        var isPdf = string.Equals(row.TargetKind, FieldChangesViewModel.KindPdf, StringComparison.OrdinalIgnoreCase);
        IReadOnlyList<IStorageFile> picked;
        try
        {
            var options = new FilePickerOpenOptions
            {
                Title = isPdf ? $"Choose the updated {FieldChangesViewModel.PlanFileName} plan PDF" : "Choose photos",
                AllowMultiple = !isPdf,
            };
            if (isPdf) options.FileTypeFilter = [new FilePickerFileType("Plan PDF") { Patterns = ["*.pdf"] }];
            picked = await topLevel.StorageProvider.OpenFilePickerAsync(options);
        }
        catch
        {
            // A picker failure ends quietly with nothing attached.
            return;
        }
        // Cancelling yields an empty list and leaves the row untouched.
        if (picked.Count == 0) return;

        if (isPdf)
        {
            var file = picked[0];
            // Keep the full-resolution bytes in the row; the image list below uses a rendered page preview.
            var bytes = await ReadBytesAsync(file);
            using var ms0 = new MemoryStream(bytes);
            // For a PDF the local path is stored where image attachments store their base64
            // preview.
            row.Photos.Add($"from {file.Path.LocalPath}", ms0.ToArray(), file.Name, file.Path.LocalPath, "imported", file.Path.LocalPath);
            row.DateTaken = DateTime.UtcNow;
            row.SelectedFilter = FieldChangesViewModel.Imported;

            var rendered = await RevitPdfTools.RenderFirstPageAsync(bytes);
            // The preview goes onto the last photo, which is the one just added.
            if (rendered is not null && row.Photos.Count > 0)
            {
                using var preview = SKBitmap.Decode(rendered);
                if (preview is not null && preview.Width > 0 && preview.Height > 0)
                {
                    const int targetWidth = 88;
                    const int targetHeight = 88;
                    // Fits the page inside 88x88 keeping its aspect: a 1700x2200 page gives scale
                    // min(0.052, 0.04) = 0.04, so 68x88.
                    var scale = Math.Min((double)targetWidth / preview.Width, (double)targetHeight / preview.Height);
                    var drawWidth = Math.Max(1, (int)Math.Round(preview.Width * scale));
                    var drawHeight = Math.Max(1, (int)Math.Round(preview.Height * scale));
                    using var previewBitmap = new SKBitmap(targetWidth, targetHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
                    using var canvas = new SKCanvas(previewBitmap);
                    // The dark fill shows in the letterbox margins around the centred page.
                    canvas.Clear(new SKColor(18, 24, 26, 255));
                    using var previewImage = SKImage.FromBitmap(preview);
                    // Integer halves centre the image: for 68 wide, left = (88-68)/2 = 10 and
                    // right = (88+68)/2 = 78.
                    canvas.DrawImage(previewImage, new SKRect((targetWidth - drawWidth) / 2, (targetHeight - drawHeight) / 2, (targetWidth + drawWidth) / 2, (targetHeight + drawHeight) / 2));
                    using var ms = new MemoryStream();
                    previewBitmap.Encode(ms, SKEncodedImageFormat.Png, 90);
                    row.Photos[^1].SetImagePreview(new Bitmap(new MemoryStream(ms.ToArray())));
                }
            }
        }
        else
        {
            foreach (var f in picked)
            {
                var attach = await LoadAttachmentAsync(f);
                // Voice rows tag their attachments "voice"; every other kind tags them "imported".
                var tag = string.Equals(row.TargetKind, FieldChangesViewModel.KindVoice, StringComparison.OrdinalIgnoreCase) ? "voice" : "imported";
                row.Photos.Add($"from {f.Path.LocalPath}", attach.bytes, f.Name, f.Path.LocalPath, tag, attach.preview);
            }
            // Dating an import starts from now instead of the room's seed date.
            row.DateTaken = DateTime.UtcNow;
            row.SelectedFilter = FieldChangesViewModel.Imported;
        }
    }

    private async Task<(byte[] bytes, string? preview)> LoadAttachmentAsync(IStorageFile file)
    {
        // Always keep the full original bytes.
        var bytes = await ReadBytesAsync(file);
        // Revit files keep their bytes but get no preview.
        if (FieldChangeRowVm.IsRevitFile(file.Name))
            return (bytes, null);
        try
        {
            using var ms = new MemoryStream(bytes);
            // Any decoding failure falls to the catch below, giving the original bytes with no
            // preview.
            using var bitmap = new Bitmap(ms);
            var sz = bitmap.PixelSize;
            const double target = 72;
            // A bitmap without a usable size is saved unscaled as the preview.
            if (sz.Width < 1 || sz.Height < 1) { using var scratch = new MemoryStream(); bitmap.Save(scratch); return (bytes, Convert.ToBase64String(scratch.ToArray())); }
            // Fits inside 72x72 keeping aspect: 4000x3000 gives scale 0.018, so 72x54.
            var scale = Math.Min(target / sz.Width, target / sz.Height);
            var w = Math.Max(1, (int)Math.Round(sz.Width * scale));
            var h = Math.Max(1, (int)Math.Round(sz.Height * scale));
            using var small = bitmap.CreateScaledBitmap(new PixelSize(w, h));
            using var ms2 = new MemoryStream();
            small.Save(ms2);
            return (bytes, Convert.ToBase64String(ms2.ToArray()));
        }
        catch { return (bytes, null); }
    }

    private static async Task<byte[]> ReadBytesAsync(IStorageFile file)
    {
        // The whole file is buffered in memory before its bytes are returned.
        await using var stream = await file.OpenReadAsync();
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        return ms.ToArray();
    }
}
