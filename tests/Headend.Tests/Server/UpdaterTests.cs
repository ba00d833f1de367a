using Headend.Desktop.Services;
using Xunit;

namespace Headend.Tests.Server;

public class UpdaterTests
{
    [Fact]
    public async Task ACopyVelopackDidNotInstallNeverChecks()
    {
        // As Program.Main starts; then, even with a feed folder named, a copy Velopack did not
        // install (this test host, like `dotnet Headend.dll`) asks no feed.
        Velopack.VelopackApp.Build().Run();
        var feed = Directory.CreateTempSubdirectory("headend-updates-").FullName;
        Environment.SetEnvironmentVariable("HEADEND_UPDATES", feed);
        try
        {
            var updater = new Updater(() => new ConnectionSettings("local", ""));
            Assert.False(updater.IsInstalled);
            Assert.Null(await updater.CheckAndDownloadAsync());
            // Nothing was downloaded, so restarting to update does nothing.
            updater.RestartToUpdate();
        }
        finally
        {
            Environment.SetEnvironmentVariable("HEADEND_UPDATES", null);
            Directory.Delete(feed, true);
        }
    }
}
