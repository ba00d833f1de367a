/*
 * Makes the main window serve as the dialog service for its view model. Whenever its DataContext
 * becomes a MainViewModel, the window hands itself over as that model's Dialogs, so view-model
 * code can ask for files, folders, confirmations, text and choices without touching Avalonia. The
 * file and folder pickers use the window's StorageProvider and return a local path or null. The
 * other prompts open modal windows owned by this one. Closing is held back while a job is open, so
 * the job is closed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;

namespace Headend.Desktop.Views;

public partial class MainWindow : Window, IDialogs
{
    public MainWindow()
    {
        InitializeComponent();
        // Runs on every DataContext change, so a replacement view model also receives this window;
        // a context of any other type is ignored.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm) vm.Dialogs = this;
        };

        Closing += async (_, e) =>
        {
            if (DataContext is MainViewModel vm && vm.HasOpenJob)
            {
                // Cancel is set before the await, so this close is stopped. After CloseJobAsync
                // the window calls Close again, which passes through this handler once more and
                // only goes ahead when HasOpenJob reads false.
                e.Cancel = true;
                await vm.CloseJobAsync();
                Close();
            }
        };
    }

    public async Task<string?> PickFileAsync(string title, string filterName, params string[] patterns)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType(filterName) { Patterns = patterns }
            }
        });
        // AllowMultiple is false, so only the first item matters. Cancelling gives an empty list
        // and so null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// The filter pattern is built as "*." plus extension, so "pdf" gives "*.pdf"; extension is
    /// expected without its dot.
    /// </summary>
    public async Task<string?> SaveFileAsync(string title, string suggestedName, string filterName, string extension)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension,
            FileTypeChoices = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType(filterName) { Patterns = new[] { "*." + extension } }
            }
        });
        // Null when the dialog is cancelled or the chosen item has no local path.
        return file?.TryGetLocalPath();
    }

    public async Task<string?> PickFolderAsync(string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// The preview is modal, and its bool result becomes the caller's answer.
    /// </summary>
    public Task<bool> ConfirmPartSyncAsync(Headend.Core.Library.Sync.PartSyncPlan plan, string fileName)
        => new SyncPreviewWindow(plan, fileName).ShowDialog<bool>(this);

    public Task<bool> ConfirmAsync(string title, string message, string okText = "OK", bool danger = false)
        => MessageWindow.ConfirmAsync(this, title, message, okText, danger);

    public Task<string?> AskTextAsync(string title, string prompt, string initial = "")
        => MessageWindow.AskTextAsync(this, title, prompt, initial);

    public Task ShowMessageAsync(string title, string message)
        => MessageWindow.ShowAsync(this, title, message);

    public Task ShowCopyableAsync(string title, string message, string copyText)
        => MessageWindow.ShowCopyableAsync(this, title, message, copyText);

    public Task<int?> ChooseAsync(string title, string prompt, IReadOnlyList<string> options)
        => MessageWindow.ChooseAsync(this, title, prompt, options);

    public Task<bool> EditEngineeringAsync(PartEngineeringViewModel vm)
        => new PartEngineeringWindow { DataContext = vm }.ShowDialog<bool>(this);

    public void OpenFile(string path)
    {
        // The existence check comes before launching. The shell then opens the file with its
        // associated application, starting in the file's own folder.
        if (File.Exists(path))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ""
            });
        else
            ShowMessageAsync("File not found", "This file is missing from Headend's storage.");
    }

    /// <summary>
    /// Hands the address, as built, to the system's opener (as OpenFile does with a file).
    /// </summary>
    public void OpenWeb(Uri url) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
}
