using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using Headend.Output;
using Headend.Client;
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Scheduling;
using Headend.Desktop.Services;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// Two things the rest of the app shares: the title block (name, address, sheet
/// size, wire legend) and who you are.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly Func<Task> _showSignIn;
    private readonly Func<Task> _afterChange;

    public SettingsViewModel(
        AppServices services,
        Func<Task> showSignIn,
        Func<Task> afterChange)
    {
        _services = services;
        _showSignIn = showSignIn;
        _afterChange = afterChange;
        Load();
    }

    public bool IsServerMode => _services.IsServerMode;
    public bool IsLocalMode => !_services.IsServerMode;
    /// <summary>
    /// Only admins in server mode can push local data up.
    /// </summary>
    public bool CanMoveData => _services.IsServerMode && _services.IsAdmin;
    /// <summary>
    /// Company settings are one copy shared by every PC on the server, so in
    /// server mode only an admin gets to change them; everyone else just reads.
    /// The local label is always the user's own.
    /// </summary>
    public bool CanEditStandards => !_services.IsServerMode || _services.IsAdmin;
    /// <summary>
    /// Shown read-only, and selectable so someone can read it back over the
    /// phone while pairing a second PC.
    /// </summary>
    public string Fingerprint => _services.Connection.Fingerprint;
    public string ConnectionText => _services.IsServerMode
        ? $"Connected to {_services.Server!.BaseUrl} as {_services.CurrentUserName}"
          + $" ({_services.CurrentRole})."
        : "Working on this PC only. Jobs and parts are stored on this computer.";

    [ObservableProperty] private string _moveStatus = "";

    /// <summary>
    /// Load updates the observable properties. These computed ones depend on the mode and user in
    /// AppServices, so they are raised here after a mode switch or sign-in.
    /// </summary>
    public void Reload()
    {
        Load();
        OnPropertyChanged(nameof(IsServerMode));
        OnPropertyChanged(nameof(Fingerprint));
        OnPropertyChanged(nameof(IsLocalMode));
        OnPropertyChanged(nameof(CanMoveData));
        OnPropertyChanged(nameof(CanEditStandards));
        OnPropertyChanged(nameof(ConnectionText));
        OnPropertyChanged(nameof(UserName));
    }

    [RelayCommand]
    private Task ConnectAsync() => _showSignIn();

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // In local mode there is no server session, so the command just shows sign-in.
        if (_services.Server is not null)
        {
            await _services.Server.SignOutAsync();
        }

        await _showSignIn();
    }

    [RelayCommand]
    private async Task UseThisPcAsync()
    {
        // With no dialogs attached, the switch goes ahead without asking.
        if (Dialogs is not null && !await Dialogs.ConfirmAsync(
            "Work on this PC only",
            "Switch to this PC's own data? You'll be signed out of the server. "
            + "Nothing on the server changes.",
            "Switch", danger: false))
        {
            return;
        }

        await _services.UseLocalAsync();
        await _afterChange();
    }

    [RelayCommand]
    private async Task MoveDataToServerAsync()
    {
        // Needs a server to copy to and dialogs to confirm with. Without either, the command does
        // nothing.
        if (_services.Server is null || Dialogs is null)
        {
            return;
        }

        if (!await Dialogs.ConfirmAsync(
            "Copy this PC's data to the server",
            "Copies this PC's parts library (with data sheets and engineering "
            + "data), jobs, plans, door types and title block to the server. Anything "
            + "already on the server is left alone. Safe to run more than once.",
            "Copy", danger: false))
        {
            return;
        }

        try
        {
            // Progress<T> reports on the context it was created on, the UI thread here, so
            // MoveStatus can be set safely.
            var progress = new Progress<string>(s => MoveStatus = s);
            var result = await LocalToServer.RunAsync(
                _services.Server, _services.DatabasePath, _services.LocalFilesFolder,
                progress);
            MoveStatus = $"Done: {result.PartsAdded:N0} parts, "
                + $"{result.JobsAdded} jobs, {result.PresetsAdded} door types, "
                + $"{result.FilesSent} files copied.";
            // The refresh runs only after a full copy. A failure clears the status and shows the
            // message instead. The standards may have come over too, so they are read back first.
            await _services.LoadStandardsAndDirectoryAsync();
            await _afterChange();
        }
        catch (Exception ex)
        {
            MoveStatus = "";
            await Dialogs.ShowMessageAsync("Copy didn't finish", ex.Message);
        }
    }

    /// <summary>Set by the view, which owns the window the dialogs parent to.</summary>
    public IDialogs? Dialogs { get; set; }

    [ObservableProperty] private string _companyName = "";
    [ObservableProperty] private string _tagline = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _website = "";
    [ObservableProperty] private string _disclaimer = "";

    /// <summary>
    /// The company logo. It replaces the company name in the title block unless
    /// <see cref="NameWithLogo"/> is on, in which case the name shows too.
    /// </summary>
    [ObservableProperty] private Bitmap? _logoPreview;
    [ObservableProperty] private string _logoNote = "";
    [ObservableProperty] private bool _nameWithLogo;
    public bool HasLogo => _logoKey.Length > 0;

    [RelayCommand]
    private async Task UploadLogoAsync()
    {
        // Dialogs is copied to a local, so the same instance is used across the awaits below even
        // if the view resets the property.
        var dialogs = Dialogs;
        if (dialogs is null)
        {
            return;
        }

        // One logo per company, so a new one replaces the old: it's stored under a
        // new name, and the reference in the settings row is what gets updated.
        var path = await dialogs.PickFileAsync(
            "Choose your company logo", "Pictures",
            ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp"]);
        if (path is null)
        {
            return;
        }

        try
        {
            var (bytes, aspect, width, height) =
                await Task.Run(() => LogoTools.Prepare(path, 1600));
            // The new file is written right away, but settings point to it only after Save. Until
            // then, Revert or closing keeps the old logo.
            var key = await _services.Files.SaveBytesAsync(bytes, ".png");
            // Setting the backing fields directly skips change notification, so HasLogo is raised
            // by hand below.
            _logoKey = key;
            _logoAspect = aspect;
            await ShowLogoAsync();
            LogoNote = $"Cleaned up to {width} × {height} px. It's fitted into the "
                       + "title block automatically (wide logos fill the width, tall "
                       + "ones up to 0.9\"). Click Save to use it.";
            OnPropertyChanged(nameof(HasLogo));
        }
        catch (Exception ex) when (ex is InvalidDataException or
                                        IOException or
                                        ServerException)
        {
            await dialogs.ShowMessageAsync("Can't use that picture", ex.Message);
        }
    }

    [RelayCommand]
    private void RemoveLogo()
    {
        // Only the reference is cleared. The stored file is left in place.
        _logoKey = "";
        _logoAspect = 0;
        LogoPreview = null;
        LogoNote = "Logo removed. Click Save; the company name prints instead.";
        OnPropertyChanged(nameof(HasLogo));
    }

    /// <summary>Width ÷ height of the stored logo, or 0 when there is none.</summary>
    private double _logoAspect;
    /// <summary>
    /// The sheet sizes the app knows. Fixed rather than typed: the layout math
    /// cares about the numbers, and a typo would quietly produce a bad sheet.
    /// </summary>
    public static IReadOnlyList<string> SheetSizes { get; } =
    [
        "11 x 17 (Tabloid)",
        "8.5 x 11 (Letter)",
        "24 x 36 (ARCH D)",
        "30 x 42 (ARCH E1)",
        "36 x 48 (ARCH E)",
    ];
    [ObservableProperty] private string _sheetSize = SheetSizes[0];
    [ObservableProperty] private string _sheetPrefix = "";
    [ObservableProperty] private string _byUsText = "";
    [ObservableProperty] private string _myInitials = "";
    [ObservableProperty] private string _myName = "";
    [ObservableProperty] private string _status = "";

    public ObservableCollection<CableRow> Cables { get; } = [];

    /// <summary>
    /// Wiring choices a custom item can use, by position (<see cref="CustomWiring"/>).
    /// </summary>
    public static IReadOnlyList<string> WiringChoices => CustomItemRow.WiringNames;

    // The copy of the logo that's persisted. Stored as a normal file on the shared
    // files folder.
    private string _logoKey = "";
    public ObservableCollection<CustomItemRow> CustomItems { get; } = [];
    public ObservableCollection<ChecklistTemplateRow> Templates { get; } = [];
    private HashSet<Guid> _loadedTemplates = [];

    private async Task ShowLogoAsync()
    {
        LogoPreview = null;
        if (_logoKey.Length == 0)
        {
            return;
        }

        try
        {
            // In local mode the key is already a path on this PC.
            var local = await _services.Files.EnsureLocalAsync(_logoKey);
            if (File.Exists(local))
            {
                LogoPreview = new Bitmap(local);
            }
        }
        catch (Exception ex) when (ex is IOException or ServerException or ArgumentException)
        {
            // The company name and details still save; the logo just isn't there.
            LogoNote = "Couldn't show the logo here.";
        }
    }

    [ObservableProperty] private bool _workSaturdays;
    [ObservableProperty] private string _holidays = "";

    public string UserName => _services.CurrentUserName;

    private void Load()
    {
        var standards = _services.Standards;
        CompanyName = standards.CompanyName;
        Tagline = standards.Tagline ?? "";
        Address = string.Join(Environment.NewLine, standards.AddressLines);
        Website = standards.Website ?? "";
        Disclaimer = standards.Disclaimer ?? "";
        SheetPrefix = standards.SheetNumberPrefix;
        ByUsText = standards.ByUsText;
        // Load reverses the same mapping. Any width and height pair not listed falls back to
        // Tabloid, so a stored size the list doesn't have shows as Tabloid and is saved as 17 x 11
        // next time.
        SheetSize = standards.SheetWidth switch
        {
            11 when standards.SheetHeight == 8.5 => SheetSizes[1],
            36 when standards.SheetHeight == 24 => SheetSizes[2],
            42 when standards.SheetHeight == 30 => SheetSizes[3],
            48 when standards.SheetHeight == 36 => SheetSizes[4],
            _ => SheetSizes[0],
        };

        Cables.Clear();
        foreach (var c in standards.CableTypes)
        {
            Cables.Add(new CableRow { Letter = c.Letter, Description = c.Description });
        }

        WorkSaturdays = standards.Calendar?.WorkSaturdays ?? false;
        // Whatever was saved as, show it in the app's one date format, so the box
        // reads the way the rest of the program writes dates.
        Holidays = string.Join(
            Environment.NewLine,
            (standards.Calendar?.Holidays ?? [])
                .OrderBy(h => h)
                .Select(h => h.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture)));

        // The stored logo file is shown again, so reopening Settings shows what
        // this company's drawings print.
        _logoKey = standards.LogoKey;
        _logoAspect = standards.LogoAspect;
        NameWithLogo = standards.NameWithLogo;
        LogoNote = "";
        OnPropertyChanged(nameof(HasLogo));
        // Not awaited, so Load stays synchronous. The preview fills in later, and a failure only
        // sets LogoNote, because ShowLogoAsync catches its own IO and server errors.
        ShowLogoAsync();

        CustomItems.Clear();
        foreach (var i in standards.CustomItems ?? [])
        {
            CustomItems.Add(new CustomItemRow
            {
                Key = i.Key,
                Name = i.Name,
                ShortName = i.ShortName,
                Wiring = CustomItemRow.WiringNames[(int)i.Wiring],
            });
        }

        // The starter templates are included when the library is still empty, so a
        // new install has examples to edit.
        Templates.Clear();
        foreach (var t in standards.TemplatesOrStarters())
        {
            Templates.Add(new ChecklistTemplateRow
            {
                Id = t.Id,
                Name = t.Name,
                Items = string.Join(Environment.NewLine, t.Items ?? []),
            });
        }

        // Records which templates this session shows. BuildTemplates keeps saved ones outside this
        // set.
        _loadedTemplates = [.. Templates.Select(t => t.Id)];

        MyInitials = _services.User.Initials;
        MyName = _services.User.FullName;
    }

    [RelayCommand]
    private void AddCable() => Cables.Add(new CableRow { Letter = NextLetter(), Description = "" });

    [RelayCommand]
    private void RemoveCable(CableRow? row)
    {
        if (row is not null)
        {
            Cables.Remove(row);
        }
    }

    [RelayCommand]
    private void AddCustomItem() => CustomItems.Add(new CustomItemRow());

    [RelayCommand]
    private void RemoveCustomItem(CustomItemRow? row)
    {
        if (row is not null)
        {
            CustomItems.Remove(row);
        }
    }

    [RelayCommand]
    private void AddTemplate() => Templates.Add(new ChecklistTemplateRow());

    [RelayCommand]
    private void RemoveTemplate(ChecklistTemplateRow? row)
    {
        if (row is not null)
        {
            Templates.Remove(row);
        }
    }

    /// <summary>
    /// The checklist library as it exists in the rows, minus anything that can't be
    /// saved. Null when there's a problem (an unnamed template, a repeated name) so
    /// the caller stops.
    ///
    /// A saved template this session's Settings doesn't show is kept rather than
    /// taken away.
    /// </summary>
    private List<ChecklistTemplate>? BuildTemplates()
    {
        var templates = new List<ChecklistTemplate>();
        var usedName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in Templates)
        {
            var name = row.Name.Trim();
            // Splitting on '\n' and trimming also takes off the '\r' from Environment.NewLine on
            // Windows, so CRLF text splits cleanly.
            var items = row.Items.Split('\n')
                .Select(i => i.Trim())
                .Where(i => i.Length > 0)
                .ToList();

            // A row with no name and no items is skipped. A row with items but no name stops the
            // save, so the typed items aren't lost.
            if (name.Length == 0 && items.Count == 0)
            {
                continue; // the "+" row left empty
            }

            if (name.Length == 0)
            {
                Status = "A checklist template has no name. Give it one, or delete it.";
                return null;
            }

            if (!usedName.Add(name))
            {
                Status = $"Two checklist templates are named \"{name}\". Give each a different name.";
                return null;
            }

            templates.Add(new ChecklistTemplate { Id = row.Id, Name = name, Items = items });
        }

        // Templates saved earlier but not loaded into this session's rows are carried over, so
        // someone on an older list doesn't delete them. A row deleted here is in _loadedTemplates,
        // so it is dropped rather than revived.
        foreach (var existing in _services.Standards.ChecklistTemplates ?? [])
        {
            // A name clash with one this session's Settings typed is skipped rather
            // than failed on.
            if (!_loadedTemplates.Contains(existing.Id) && usedName.Add(existing.Name.Trim()))
            {
                templates.Add(existing.Clone());
            }
        }

        return templates;
    }

    /// <summary>
    /// The custom items as they're stored, given the keys they already had. Null if
    /// there's a problem (no name, or a name the built-ins already use).
    /// </summary>
    private List<CustomItemType>? BuildCustomItems()
    {
        // Built-in labels and short labels are reserved. Custom types are left out, so a custom
        // item doesn't clash with its own earlier saved name.
        var taken = ComponentTypes.ForDoors
            .Where(t => ComponentTypes.Custom(t.Key) is null)
            .SelectMany(t => new[] { t.Label, t.ShortLabel })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var items = new List<CustomItemType>();
        var shortNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys already taken by rows, plus each key made during this loop, are passed to NewKey so
        // two new rows with the same name can't get the same key.
        var existing = CustomItems.Select(c => c.Key).Where(k => k.Length > 0).ToList();

        foreach (var row in CustomItems)
        {
            var name = row.Name.Trim();
            // A blank short name falls back to the full name, and the uniqueness check below
            // applies to that result.
            var shortName = row.ShortName.Trim().Length > 0 ? row.ShortName.Trim() : name;

            if (name.Length == 0)
            {
                continue; // the "+" row left empty
            }

            if (taken.Contains(name) || taken.Contains(shortName))
            {
                Status = $"\"{name}\" is already a built-in door item. Use that one, or pick another name.";
                return null;
            }

            if (!shortNames.Add(shortName))
            {
                Status = $"Two door items are named \"{shortName}\". Give each a different short name.";
                return null;
            }

            // An existing row keeps its key, so changing its name changes a label but
            // not which jobs own it (see CustomItemType.Key).
            var key = row.Key.Length > 0 ? row.Key : CustomItemType.NewKey(name, existing);
            existing.Add(key);
            // The key is written back to the row, so a second Save, or a save that fails later on
            // a template or holiday, reuses the key instead of making another one.
            row.Key = key;

            // IndexOf returns -1 for a wiring name not in the list; Math.Max turns that into the
            // first choice, position 0.
            var wiring = (CustomWiring)Math.Max(0, Array.IndexOf(CustomItemRow.WiringNames, row.Wiring));
            items.Add(new CustomItemType { Key = key, Name = name, ShortName = shortName, Wiring = wiring });
        }

        return items;
    }

    private string NextLetter()
    {
        for (var c = 'A'; c <= 'Z'; c++)
        {
            if (Cables.All(k => !k.Letter.Equals(c.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                return c.ToString();
            }
        }

        // All 26 letters are in use, so the new row gets a blank letter, and SaveAsync drops it
        // unless one is typed.
        return "";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Sheet sizes map by exact string match against SheetSizes, so renaming an entry there
        // without changing this switch would quietly save every sheet as 17 x 11. Width is the
        // long side: Letter is stored as 11 wide by 8.5 high.
        var (width, height) = SheetSize switch
        {
            _ when SheetSize == SheetSizes[1] => (11.0, 8.5),
            _ when SheetSize == SheetSizes[2] => (36.0, 24.0),
            _ when SheetSize == SheetSizes[3] => (42.0, 30.0),
            _ when SheetSize == SheetSizes[4] => (48.0, 36.0),
            _ => (17.0, 11.0),
        };

        var customItems = BuildCustomItems();
        if (customItems is null)
        {
            return;
        }

        var templates = BuildTemplates();
        if (templates is null)
        {
            return;
        }

        // Holidays are typed freeform as M/D/YYYY, one per line. A blank line is
        // fine; a line that isn't a date fails loudly rather than quietly dropping
        // a day off the schedule.
        var holidays = new List<DateOnly>();
        foreach (var line in Holidays.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            // Parsing uses en-US on purpose, to match the M/d/yyyy format Load writes with the
            // invariant culture. Any line that doesn't parse stops the whole save before anything
            // is written.
            if (!DateOnly.TryParse(line, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out var day))
            {
                Status = $"\"{line}\" isn't a date. Write holidays like 12/25/2026, one per line.";
                return;
            }

            holidays.Add(day);
        }

        var standards = new CompanyStandards
        {
            CustomItems = customItems,
            ChecklistTemplates = templates,
            Calendar = new WorkCalendar
            {
                WorkSaturdays = WorkSaturdays,
                Holidays = [.. holidays.Distinct().Order()],
            },
            CompanyName = CompanyName.Trim(),
            Tagline = Tagline.Trim(),
            AddressLines = Address.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList(),
            Website = Website.Trim(),
            Disclaimer = Disclaimer.Trim(),
            SheetWidth = width,
            SheetHeight = height,
            SheetNumberPrefix = SheetPrefix,
            ByUsText = ByUsText.Trim(),
            CableTypes = Cables
                .Where(c => c.Letter.Trim().Length > 0)
                .Select(c => new CableType(c.Letter.Trim().ToUpperInvariant(), c.Description.Trim()))
                .ToList(),
            LogoKey = _logoKey,
            LogoAspect = _logoAspect > 0 ? _logoAspect : _logoKey.Length > 0 ? AspectOfSaved() : 0,
            NameWithLogo = NameWithLogo,
        };

        await _services.SaveStandardsAsync(standards);
        // After saving, every template that was saved counts as loaded. Deleting one of them later
        // then removes it instead of carrying it over as unseen.
        _loadedTemplates = [.. templates.Select(t => t.Id)];
        // A template saved but not yet in the list is added, so the list shows
        // what was saved.
        foreach (var t in templates.Where(t => Templates.All(r => r.Id != t.Id)))
        {
            Templates.Add(new ChecklistTemplateRow { Id = t.Id, Name = t.Name, Items = string.Join(Environment.NewLine, t.Items) });
        }

        _services.SaveUser(new UserSettings
        {
            Initials = MyInitials.Trim().ToUpperInvariant(),
            FullName = MyName.Trim(),
        });

        // A non-empty custom item list adds the reopen hint on every save, not only when new items
        // were added.
        Status = $"Saved {DateTime.Now:h:mm tt}. Drawings use these settings the next time they're built."
                 + (customItems.Count > 0 ? " Reopen a job to see new door items in its door list." : "");
    }

    private double AspectOfSaved()
    {
        try
        {
            return LogoTools.Aspect(_services.Files.PathFor(_logoKey));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // A square fallback keeps the save going when the logo file can't be read. The logo is
            // fitted by that aspect until it is uploaded again.
            return 1;
        }
    }

    [RelayCommand]
    private void Revert()
    {
        Load();
        Status = "Changes discarded.";
    }
}
