using Headend.Core.Library;
using Headend.Core.Library.Sync;

namespace Headend.Desktop.Services;

/// <summary>
/// Things ViewModels can ask for that need a window — kept behind an interface so the
/// ViewModels can be tested without Avalonia, and so server/offline can differ.
/// </summary>
public interface IDialogs
{
    /// <summary>Asks the user to pick one file, filtered by extension ("*.stp"); null if cancelled.</summary>
    Task<string?> PickFileAsync(string title, string filterName, params string[] patterns);

    /// <summary>A save-as dialog; null if cancelled.</summary>
    Task<string?> SaveFileAsync(string title, string suggestedName, string filterName, string extension);

    /// <summary>Choose a folder; null if cancelled.</summary>
    Task<string?> PickFolderAsync(string title);

    /// <summary>'Has this part really changed?' — replace the library part with what's on the drive?</summary>
    Task<bool> ConfirmPartSyncAsync(PartSyncPlan plan, string fileName);

    /// <summary>A yes/no dialog — for confirming something that will change shared data.</summary>
    Task<bool> ConfirmAsync(string title, string message, string okText = "OK", bool danger = false);

    /// <summary>A text box — null if cancelled.</summary>
    Task<string?> AskTextAsync(string title, string prompt, string initial = "");

    /// <summary>A message the user can read and acknowledge.</summary>
    Task ShowMessageAsync(string title, string message);

    /// <summary>
    /// "Text the user can copy" — crash details, an error code. The default falls
    /// back to an ordinary message for backends that have no window of their own.
    /// </summary>
    Task ShowCopyableAsync(string title, string message, string copyText)
        => ShowMessageAsync(title, message);

    /// <summary>A choice from the given options; null if cancelled. Each option is displayed as text.</summary>
    Task<int?> ChooseAsync(string title, string prompt, IReadOnlyList<string> options);

    /// <summary>Edits a part's manufacturing and layout data. False if cancelled.</summary>
    Task<bool> EditEngineeringAsync(Desktop.ViewModels.PartEngineeringViewModel vm);

    /// <summary>Opens a link or a file with whatever the operating system uses.</summary>
    void OpenFile(string path);

    /// <summary>Opens a web page in the default browser. By default this does nothing.</summary>
    void OpenWeb(Uri url) { }
}
