using System;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Headend.Desktop.Services;

/// <summary>Light / dark switch, kept as a file in the data folder so the choice is there next time.</summary>
public static class ThemePref
{
    /// <summary>
    /// HEADEND_DATA, when set, moves the file along with the rest of the data folder.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetEnvironmentVariable("HEADEND_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeadendData"),
        "theme.txt");

    public static bool IsDark => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>Once, before MainWindow is shown, so the first draw is already in the right theme.</summary>
    public static void Load()
    {
        var dark = false;
        // A missing, unreadable or unexpected file means light.
        try { dark = File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "dark"; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Apply(dark);
    }

    public static void Set(bool dark)
    {
        // The theme is applied first, so a failed write only loses the choice for the next run.
        Apply(dark);
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, dark ? "dark" : "light"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void Apply(bool dark)
    {
        var app = Application.Current;
        // With no running application there is nothing to switch; the saved choice still applies
        // next time.
        if (app != null)
            app.RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}
