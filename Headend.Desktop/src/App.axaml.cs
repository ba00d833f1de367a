using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Headend.Desktop.Services;
using Headend.Desktop.ViewModels;
using Headend.Desktop.Views;

namespace Headend.Desktop;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// async void so the startup awaits can run inside this override; an exception escaping here
    /// would go to the dispatcher handler rather than to any caller.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The app ends when the main window closes.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // Runs before any window exists, so the saved theme is already in place when the first
            // view is built.
            ThemePref.Load();
            Controls.PartPickerCommit.Register();
            Controls.GridLayoutMemory.Register();

            // Last-resort net for exceptions no handler claimed: log it and
            // hand the person a calm message and a report path instead of
            // letting the window die. Handled events (checkbox glitches and
            // the like) are expected to be caught where they happen;
            // whatever reaches here unhandled is worth a punch-list entry.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                // Writes the log before Handled is set, so the report path exists even if showing
                // the message fails.
                var path = CrashLog.Write(e.Exception, "screen");
                e.Handled = true;   // keep the window alive
                // Before MainWindow is assigned there is no owner, so the error is only logged.
                if (desktop.MainWindow is { } owner)
                    _ = MessageWindow.ShowAsync(owner, "Something went wrong",
                        e.Exception.Message + "\n\nThe details were saved to:\n" + path +
                        "\n\nPlease add this to your punch list.");
            };

            MainViewModel vm;
            MainWindow window;

            try
            {
                // Composition root: build the service graph once, hand it to the
                // ViewModel tree.
                var services = await AppServices.StartAsync();

                // Point grid layout memory (and anything else keyed by person)
                // at the data folder and current signed-in user.
                Controls.GridLayoutMemory.Person =
                    () => (services.DataFolder, services.CurrentUser);

                vm = new MainViewModel(services);
                window = new MainWindow { DataContext = vm };
                desktop.MainWindow = window;
                // Shown before InitializeAsync, so the window appears while data loads; a failure
                // there still lands in the catch below and replaces it.
                window.Show();

                await vm.InitializeAsync();
            }
            catch (Exception ex)
            {
                // Don't fail silently with a dead window — show the cause.
                var errorWindow = new Window
                {
                    Title = "Headend could not start",
                    Width = 560,
                    Height = 260,
                    Content = new TextBlock
                    {
                        Text = ex.ToString(), Margin = new Thickness(16),
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                // Making the error window the main window ties shutdown to it under
                // OnMainWindowClose.
                desktop.MainWindow = errorWindow;
                errorWindow.Show();
            }
        }

        // Runs on both the success and failure paths.
        base.OnFrameworkInitializationCompleted();
    }
}
