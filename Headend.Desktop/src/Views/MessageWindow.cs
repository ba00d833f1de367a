using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Collections.Generic;
using Avalonia.Media;

namespace Headend.Desktop.Views;

// In-app replacements for the OS message box and prompt.

public static class MessageWindow
{
    // A short notice with a single OK button.
    public static Task ShowAsync(Window owner, string title, string message)
        => Build(owner, title, message, null, "OK", null, false).ShowDialog(owner);

    // A notice with a "Copy password" button placed in the body — the OK button
    // stays the only thing pinned to the bottom right.
    public static Task ShowCopyableAsync(Window owner, string title, string message, string copyText)
    {
        var copyButton = new Button { Content = "Copy password", HorizontalAlignment = HorizontalAlignment.Left };
        var w = Build(owner, title, message, copyButton, "OK", null, false);
        copyButton.Click += async (_, _) =>
        {
            // Without a clipboard, the click does nothing and the label stays unchanged.
            if (w.Clipboard is { } cb)
            { await cb.SetTextAsync(copyText); copyButton.Content = "Copied ✓"; }
        };
        return w.ShowDialog(owner);
    }

    // OK / Cancel; resolves true if OK was chosen.
    public static Task<bool> ConfirmAsync(Window owner, string title, string message, string okText,
        bool danger)
        => Build(owner, title, message, null, okText, "Cancel", danger).ShowDialog<bool>(owner);

    // A one-line text prompt, or null when cancelled.
    public static async Task<string?> AskTextAsync(Window owner, string title, string prompt, string initial)
    {
        var box = new TextBox { Text = initial };
        var w = Build(owner, title, prompt, box, "OK", "Cancel", false);
        // Select the existing name so the common case — a rename — is one keystroke
        // away from typing the replacement.
        w.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        // Closing from the title bar resolves false, so that returns null too. The trimmed text
        // may still be empty, so callers must handle an empty string.
        return await w.ShowDialog<bool>(owner) ? box.Text?.Trim() : null;
    }

    // A single-choice picker. Resolves the chosen index, or null when cancelled.
    // The options are shown in a list; a double-click picks and closes.
    public static async Task<int?> ChooseAsync(Window owner, string title, string prompt,
        IReadOnlyList<string> options)
    {
        // Preselecting the first option lets OK or Enter pick it without a click.
        var list = new ListBox { ItemsSource = options, SelectedIndex = 0, MaxHeight = 360 };
        var w = Build(owner, title, prompt, list, "OK", "Cancel", false);
        // A double-click with nothing selected leaves the dialog open.
        list.DoubleTapped += (_, _) => { if (list.SelectedIndex >= 0) w.Close(true); };
        // Focus the list so the arrow keys navigate it.
        w.Opened += (_, _) => list.Focus();
        // Closing the window from its title bar resolves false, so that counts as a cancel. An
        // empty options list leaves the index at -1, which also yields null.
        if (await w.ShowDialog<bool>(owner) && list.SelectedIndex >= 0)
            return list.SelectedIndex;
        return null;
    }

    private static Window Build(Window owner, string title, string message, Control? extra,
        string okText, string? cancelText, bool danger)
    {
        // IsDefault makes Enter press OK. Only the Cancel button has IsCancel, so Escape does
        // nothing in the one-button notices.
        var ok = new Button { Content = okText, Classes = { "primary" }, MinWidth = 90, IsDefault = true };
        // Falls back to dark red when the theme has no HeBad resource or it is not a brush.
        if (danger) ok.Background = Application.Current?.TryGetResource("HeBad", Application.Current.ActualThemeVariant,
            out var bad) == true && bad is IBrush b ? b : Brushes.DarkRed;

        Button? cancel = null;
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        if (cancelText is not null)
        {
            cancel = new Button { Content = cancelText, MinWidth = 90, IsCancel = true };
            buttons.Children.Add(cancel);
        }
        // Added last so OK sits to the right of Cancel.
        buttons.Children.Add(ok);

        var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold });
        // Selectable so an error message can be copied out.
        panel.Children.Add(new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        if (extra is not null) panel.Children.Add(extra);
        panel.Children.Add(buttons);

        // The width is fixed and only the height follows the content, so long messages wrap
        // instead of widening the window.
        var window = new Window
        {
            Title = title, Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel,
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Headend/Assets/headend.ico"))),
        };
        // Close(true) resolves the ShowDialog<bool> callers to true. The callers that take no
        // result ignore it.
        ok.Click += (_, _) => window.Close(true);
        if (cancel is not null) cancel.Click += (_, _) => window.Close(false);
        return window;
    }
}
