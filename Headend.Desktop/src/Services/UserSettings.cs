using System.IO;
using System.Text.Json;

namespace Headend.Desktop.Services;

/// <summary>Per-user preferences, kept as JSON in the given folder.</summary>
public sealed class UserSettings
{
    public string Initials { get; set; } = "";
    public string FullName { get; set; } = "";

    private static string PathIn(string folder) => Path.Combine(folder, "user-settings.json");

    public static UserSettings Load(string folder)
    {
        try
        {
            var f = PathIn(folder);
            // A missing, corrupt or "null" file gives default settings, never an exception.
            return File.Exists(f) ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(f)) ?? new() : new();
        }
        catch { return new(); }
    }

    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        // Unlike Load, write errors reach the caller.
        File.WriteAllText(PathIn(folder), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Explicit initials if set, otherwise the app's own rule — applied to the signed-in
    /// user's row only, so nobody else's stamp changes under them.</summary>
    public string InitialsOf(string userName, string currentUser) =>
        userName == currentUser && Initials.Length > 0
            ? Initials : Headend.Core.Drawing.DrawingSet.DefaultInitials(userName);
}
