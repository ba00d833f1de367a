/*
 * Drives the Settings page as MainViewModel creates it, in local mode over an empty temporary data
 * folder, and checks that each kind of setting survives a restart. RestartAsync builds new
 * AppServices and a new MainViewModel on the same folder, with ScriptedDialogs in place of real
 * pickers. Edits persist only through SaveCommand, so each test saves, restarts and reads the
 * values back from the new page. DisposeAsync resets the HEADEND_DATA variable and the static
 * custom component types so that no state carries into other tests.
 */
using Avalonia.Headless.XUnit;
using Headend.Core.Jobs;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;
using Headend.Tests.DesktopVm;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using Xunit;

namespace Headend.Tests.Desktop;

/// <summary>The Settings page through SettingsViewModel as MainViewModel builds it, in local mode over
/// an empty data folder; "after a restart" is a fresh AppServices + MainViewModel on the same folder.</summary>
[Collection("HEADEND_DATA")]
public sealed class SettingsTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "headend-set-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Scripted dialogs let a test set in advance which file the upload picker returns.
    /// </summary>
    private readonly ScriptedDialogs _dialogs = new();
    private SettingsViewModel _settings = null!;

    public async Task InitializeAsync()
    {
        // The variable must be set before the first AppServices.StartAsync so the app uses the
        // temporary folder.
        Environment.SetEnvironmentVariable("HEADEND_DATA", _folder);
        _settings = await RestartAsync();
    }

    public Task DisposeAsync()
    {
        // ComponentTypes is static and takes in saved custom items, so it is emptied here to keep
        // one test's custom items out of later tests.
        ComponentTypes.UseCustom([]);
        Environment.SetEnvironmentVariable("HEADEND_DATA", null);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
        return Task.CompletedTask;
    }

    private async Task<SettingsViewModel> RestartAsync() =>
        new MainViewModel(await AppServices.StartAsync()) { Dialogs = _dialogs }.Settings;

    [Fact]
    public async Task StandardsAreSavedAndRevertPutsBackWhatWasSaved()
    {
        _settings.CompanyName = "Acme Security";
        _settings.SheetSize = SettingsViewModel.SheetSizes[2];
        _settings.SheetPrefix = "ES-";
        await _settings.SaveCommand.ExecuteAsync(null);

        _settings.CompanyName = "Typo Inc";
        // Revert returns unsaved edits to the last saved values.
        _settings.RevertCommand.Execute(null);
        Assert.Equal("Acme Security", _settings.CompanyName);

        var again = await RestartAsync();
        Assert.Equal("Acme Security", again.CompanyName);
        Assert.Equal(SettingsViewModel.SheetSizes[2], again.SheetSize);
        Assert.Equal("ES-", again.SheetPrefix);
    }

    [AvaloniaFact]   // the preview is an Avalonia bitmap
    public async Task LogoIsUploadedShownAndRemoved()
    {
        var picture = Path.Combine(_folder, "logo-in.png");
        // Writes an 80 by 40 solid-colour PNG into the data folder for the picker to return.
        using (var bitmap = new SKBitmap(80, 40))
        {
            bitmap.Erase(SKColors.Navy);
            using var png = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(picture, png.ToArray());
        }
        // The next file dialog returns this picture.
        _dialogs.File = picture;

        await _settings.UploadLogoCommand.ExecuteAsync(null);
        Assert.True(_settings.HasLogo);
        Assert.NotNull(_settings.LogoPreview);
        await _settings.SaveCommand.ExecuteAsync(null);

        var again = await RestartAsync();
        Assert.True(again.HasLogo);
        again.RemoveLogoCommand.Execute(null);
        await again.SaveCommand.ExecuteAsync(null);
        Assert.False((await RestartAsync()).HasLogo);
    }

    [Fact]
    public async Task CableTypesAreAddedEditedAndRemoved()
    {
        // Clearing first means the two rows added below are the only cables, so they get the
        // letters A and B in order.
        _settings.Cables.Clear();
        _settings.AddCableCommand.Execute(null);
        _settings.Cables[0].Description = "18/4 shielded";
        _settings.AddCableCommand.Execute(null);
        await _settings.SaveCommand.ExecuteAsync(null);

        var again = await RestartAsync();
        Assert.Equal(["A", "B"], again.Cables.Select(c => c.Letter));
        Assert.Equal("18/4 shielded", again.Cables[0].Description);
        // Removing B leaves a single cable after the next restart.
        again.RemoveCableCommand.Execute(again.Cables[1]);
        await again.SaveCommand.ExecuteAsync(null);
        Assert.Single((await RestartAsync()).Cables);
    }

    [Fact]
    public async Task CustomItemIsOfferedWithTheComponentTypesAndANameClashIsRefused()
    {
        _settings.AddCustomItemCommand.Execute(null);
        _settings.CustomItems[0].Name = "Strobe";
        _settings.CustomItems[0].Wiring = CustomItemRow.WiringNames[2];
        await _settings.SaveCommand.ExecuteAsync(null);
        // The saved custom item joins the door component types at once, without a restart.
        Assert.Contains(ComponentTypes.ForDoors, t => t.Label == "Strobe");

        var again = await RestartAsync();
        Assert.Equal(CustomItemRow.WiringNames[2], again.CustomItems.Single().Wiring);
        // Picks the label of the first door type that is not custom, so a built-in one. Saving
        // under that name is refused, and Status says why.
        again.CustomItems[0].Name = ComponentTypes.ForDoors.First(t => ComponentTypes.Custom(t.Key) is null).Label;
        await again.SaveCommand.ExecuteAsync(null);
        Assert.Contains("built-in", again.Status);

        again.RemoveCustomItemCommand.Execute(again.CustomItems[0]);
        await again.SaveCommand.ExecuteAsync(null);
        // Removing the item and saving takes it back out of the door types.
        Assert.DoesNotContain(ComponentTypes.ForDoors, t => t.Label == "Strobe");
    }

    [Fact]
    public async Task ChecklistTemplatesAreAddedEditedAndRemoved()
    {
        _settings.AddTemplateCommand.Execute(null);
        var row = _settings.Templates[^1];
        row.Name = "Camera turn-up";
        // The blank line is dropped: three items come back, joined by the platform's newline.
        row.Items = "Aim\nFocus\n\nRecord test clip";
        await _settings.SaveCommand.ExecuteAsync(null);

        var again = await RestartAsync();
        var saved = again.Templates.Single(t => t.Name == "Camera turn-up");
        Assert.Equal(["Aim", "Focus", "Record test clip"], saved.Items.Split(Environment.NewLine));
        again.RemoveTemplateCommand.Execute(saved);
        await again.SaveCommand.ExecuteAsync(null);
        Assert.DoesNotContain((await RestartAsync()).Templates, t => t.Name == "Camera turn-up");
    }

    [Fact]
    public async Task UserSettingsAreKeptInTheDataFolder()
    {
        _settings.MyName = "Dana Reyes";
        _settings.MyInitials = "dr";
        await _settings.SaveCommand.ExecuteAsync(null);

        var again = await RestartAsync();
        // The initials come back upper-cased.
        Assert.Equal("DR", again.MyInitials);
        Assert.Equal("Dana Reyes", again.MyName);
    }

    [Fact]
    public void LocalModeConnectionCardSaysThisPcOnly()
    {
        // A fresh data folder starts in local mode, and the connection card says so.
        Assert.True(_settings.IsLocalMode);
        Assert.StartsWith("Working on this PC only", _settings.ConnectionText);
    }
}
