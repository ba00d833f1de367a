/*
 * Starts the real App, MainViewModel and MainWindow on Avalonia's headless platform over an empty
 * temporary data folder, then checks navigation and the theme switch. The data folder is chosen
 * through the HEADEND_DATA environment variable, which is set in the constructor and cleared in
 * Dispose. The shared xUnit collection name stops these tests from running in parallel with other
 * classes that set the same variable. Controls are found by walking the window's logical tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Headend.Desktop;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;
using Headend.Desktop.Views;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Headend.Tests.Desktop.HeadlessApp))]

namespace Headend.Tests.Desktop;

/// <summary>The program's own App (App.axaml: theme, brushes, styles) on Avalonia's headless platform,
/// after Velopack's start as Program.Main runs it.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Velopack.VelopackApp.Build().Run();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>App, MainViewModel and MainWindow as App.OnFrameworkInitializationCompleted joins them,
/// over an empty data folder in local mode.</summary>
[Collection("HEADEND_DATA")]
public sealed class MainWindowTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "headend-ui-" + Guid.NewGuid().ToString("N"));

    public MainWindowTests() => Environment.SetEnvironmentVariable("HEADEND_DATA", _folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HEADEND_DATA", null);
        SqliteConnection.ClearAllPools();
        // Deleting only when the folder exists keeps Dispose from throwing if nothing was created.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    private static async Task<(MainViewModel, MainWindow)> StartAsync()
    {
        // The window is bound and shown before InitializeAsync runs, so the first page loads into
        // a live window.
        var vm = new MainViewModel(await AppServices.StartAsync());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.InitializeAsync();
        return (vm, window);
    }

    private static Button NavButton(Window window, string text) =>
        window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == text);

    [AvaloniaFact]
    public async Task StartsOnTheJobsPageAndTheSidebarNavigates()
    {
        var (vm, window) = await StartAsync();
        Assert.True(File.Exists(Path.Combine(_folder, "headend.db")));
        Assert.Single(window.GetLogicalDescendants().OfType<JobsView>());
        // The "active" class marks the sidebar button of the current page.
        Assert.Contains("active", NavButton(window, "Jobs").Classes);
        Assert.False(NavButton(window, "Submittals").IsEffectivelyEnabled);   // no job open yet

        NavButton(window, "Parts Library").Command!.Execute(null);
        // Executing the button's command switches CurrentPage, and the window swaps in the
        // matching view.
        Assert.IsType<PartsViewModel>(vm.CurrentPage);
        Assert.Single(window.GetLogicalDescendants().OfType<PartsView>());
        Assert.Contains("active", NavButton(window, "Parts Library").Classes);
        Assert.DoesNotContain("active", NavButton(window, "Jobs").Classes);

        NavButton(window, "Settings").Command!.Execute(null);
        Assert.Single(window.GetLogicalDescendants().OfType<SettingsView>());
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheThemeButtonSwitchesTheLookAndKeepsTheChoice()
    {
        var (vm, window) = await StartAsync();
        var toggle = window.GetLogicalDescendants().OfType<Button>().Single(b => b.Command == vm.ToggleThemeCommand);
        Assert.Equal("☾  Dark mode", toggle.Content);

        toggle.Command!.Execute(null);
        Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
        Assert.Equal("☀  Light mode", toggle.Content);
        // The choice is written to theme.txt in the data folder as the word "dark".
        Assert.Equal("dark", File.ReadAllText(Path.Combine(_folder, "theme.txt")));

        ThemePref.Set(false);   // the next start reads the file: light again
        ThemePref.Load();
        Assert.Equal(ThemeVariant.Light, Application.Current.ActualThemeVariant);
        window.Close();
    }
}
