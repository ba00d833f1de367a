/*
 * Builds local-mode data in a subfolder of the server's folder. It is a migrated SQLite database
 * with one part, one job, one door and one door preset, plus a file store holding a logo and a
 * data sheet. LocalToServer then copies it to the server as the signed-in admin. The test checks
 * the summary counts and that the logo key, the sheet's bytes and the job's door can be read back
 * over the API. A second run must report nothing added.
 */
using Headend.Client;
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Data;
using Headend.Data.Api;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Headend.Tests.Server;

public class MoveToServerTests
{
    [Fact]
    public async Task ThisPcsDataAndItsFilesReachTheServerOnce()
    {
        var (server, admin) = await LocalServer.WithAdminAsync();
        await using var _ = server;
        using var __ = admin;
        // This PC's data, as local mode keeps it.
        var local = Path.Combine(server.Folder, "pc");
        var files = new FileStore(Path.Combine(local, "files"));
        var dbPath = Path.Combine(local, "headend.db");
        Directory.CreateDirectory(local);
        // The logo is referenced by the company standards and the data sheet by the part's
        // document storage key.
        var logo = await files.SaveBytesAsync([1, 2, 3], ".png");
        var sheet = await files.SaveBytesAsync([4, 5, 6], ".pdf");
        var job = new Job { Name = "Moved job" };
        await using (var db = HeadendDbContext.OpenSqlite(dbPath))
        {
            // Migrating creates the schema before any rows are added.
            await db.Database.MigrateAsync();
            db.Parts.Add(new Part { PartNumber = "RDR-1", Documents = [new PartDocument { FileName = "rdr-1.pdf", StorageKey = sheet }] });
            db.Jobs.Add(job);
            db.Doors.Add(new Door { JobId = job.Id, Tag = "D-1" });
            db.DoorPresets.Add(new DoorPreset { Name = "Single door" });
            await db.SaveChangesAsync();
        }
        // CompanyStore opens its own context through the factory, after the first context has been
        // disposed.
        await new CompanyStore(() => HeadendDbContext.OpenSqlite(dbPath))
            .SaveStandardsAsync(new CompanyStandards { CompanyName = "Acme Security", LogoKey = logo });

        var summary = await LocalToServer.RunAsync(admin, dbPath, files.RootFolder);

        Assert.Equal(new LocalToServer.Summary(1, 1, 1, 2), summary);
        // The logo keeps the same storage key on the server.
        Assert.Equal(logo, (await admin.GetAsync<CompanyStandards>("api/company/standards")).LogoKey);
        await admin.DownloadAsync(sheet, Path.Combine(server.Folder, "check.pdf"));
        // The sheet downloaded by its original key has the bytes stored locally.
        Assert.Equal([4, 5, 6], await File.ReadAllBytesAsync(Path.Combine(server.Folder, "check.pdf")));
        var payload = await admin.GetAsync<JobPayload>($"api/jobs/{job.Id}");
        Assert.Equal("D-1", Assert.Single(payload.Doors).Tag);
        // Additive: a second run adds nothing twice.
        Assert.Equal(new LocalToServer.Summary(0, 0, 0, 0), await LocalToServer.RunAsync(admin, dbPath, files.RootFolder));
    }
}
