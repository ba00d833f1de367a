using Avalonia;
using Headend.Client;
using Headend.Desktop.Services;

namespace Headend.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must be the first thing the app does: it handles the
        // install / update / uninstall lifecycle hooks before we'd otherwise
        // show a window.
        Velopack.VelopackApp.Build().Run();

        // Working directory: anchor it at the home folder so file dialogs
        // and relative paths behave sensibly.
        try
        {
            Environment.CurrentDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep whatever directory we were launched in.
        }

        // Last-resort net: anything that escapes every catch (a crash on the
        // UI thread is handled by the dispatcher in App; this covers
        // background work) goes to the crash log and the punch list.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject can be a non-Exception object, which is then not logged.
            if (e.ExceptionObject is Exception ex)
                CrashLog.Write(ex, "unhandled");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashLog.Write(e.Exception, "background task");
            // Marking it observed keeps a faulted, unawaited task from being escalated to a
            // process crash.
            e.SetObserved();   // recorded; don't tear the app down
        };

        // Outside Windows, stored passwords are protected through the
        // keyring lock.
        if (!OperatingSystem.IsWindows())
        {
            ServerConnection.Protect = KeyringLock.Protect;
            ServerConnection.Unprotect = KeyringLock.Unprotect;
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
