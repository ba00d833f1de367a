/*
 * Runs the data layer against a real SQLite file. Each test class instance gets a freshly migrated
 * database in its own temporary folder through TempDb, and the tests drive JobStore,
 * PartLibraryStore, CompanyStore and FileStore over it. The stores are handed the Open method, so
 * each call gets its own context on the same file. Jobs are checked across several
 * open–save–reopen sessions, including a save that conflicts with another user's. The part sync,
 * company standards and file keys are checked by reading back what was written.
 */
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Library.Sync;
using Headend.Core.Plans;
using Headend.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Headend.Tests.Data;

/// <summary>A migrated headend.db in a fresh temp data folder, as AppServices.StartAsync makes it.</summary>
public sealed class TempDb : IAsyncLifetime
{
    /// <summary>
    /// A new GUID in the folder name keeps test instances from sharing a database.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "headend-test-" + Guid.NewGuid().ToString("N"));
    public string DbPath => Path.Combine(Folder, "headend.db");
    public HeadendDbContext Open() => HeadendDbContext.OpenSqlite(DbPath);

    public async Task InitializeAsync()
    {
        await using var db = Open();
        // Applying every migration here gives each test the schema and seed data before it runs.
        await db.Database.MigrateAsync();
    }

    public Task DisposeAsync()
    {
        // Pooled SQLite connections can keep the file open, which would make the folder delete
        // fail, so the pools are cleared first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
        return Task.CompletedTask;
    }
}

public sealed class DataTests : IAsyncLifetime
{
    private readonly TempDb _db = new();
    public Task InitializeAsync() => _db.InitializeAsync();
    public Task DisposeAsync() => _db.DisposeAsync();

    [Fact]
    public async Task FreshDatabaseGetsEveryTableAndTheSeededCompany()
    {
        await using var db = _db.Open();
        // No pending migrations means MigrateAsync reached the latest one, and the named migration
        // must be among those applied.
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.Contains("20261117184047_PartEngineering", await db.Database.GetAppliedMigrationsAsync());
        // The migrations build exactly the model the context describes.
        Assert.False(db.Database.HasPendingModelChanges());
        Assert.Equal("Default", (await db.Companies.SingleAsync()).Name);
    }

    [Fact]
    public async Task JobStoreCreatesListsOpensAndDeletes()
    {
        // The store takes a context factory and the user name it stamps on the jobs it creates and
        // saves.
        var store = new JobStore(_db.Open, "ann");
        // Older is given an UpdatedAt a day back, so the list, expected newest first, puts it
        // after Newer.
        var older = await store.CreateAsync(new Job { Name = "Older", UpdatedAt = DateTimeOffset.UtcNow.AddDays(-1) });
        var newer = await store.CreateAsync(new Job { Name = "Newer", JobNumber = "J-2" });

        Assert.Equal(["Newer", "Older"], (await store.ListAsync()).Select(j => j.Name));
        await using (var session = await store.OpenAsync(newer.Id))
            Assert.Equal("ann", session.Design.Job.CreatedBy);

        await store.DeleteAsync(older.Id);
        Assert.Single(await store.ListAsync());
        // Opening a deleted job is expected to throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.OpenAsync(older.Id));
    }

    [Fact]
    public async Task SessionSavesAndReopensWithARemovedRecordAndNewShapes()
    {
        var store = new JobStore(_db.Open, "ann");
        var job = await store.CreateAsync(new Job { Name = "Site" });
        Guid keep, drop, planId;
        await using (var s = await store.OpenAsync(job.Id))
        {
            var a = new Door { JobId = job.Id, Tag = "101" };
            var b = new Door { JobId = job.Id, Tag = "102", SortOrder = 1 };
            // Line(x) is a vertical segment at x, so each entity can later be told apart by its
            // first point's X.
            var plan = new Plan { JobId = job.Id, Name = "L1", Entities = [Line(0), Line(1)] };
            s.Design.Doors.AddRange([a, b]);
            s.Design.Plans.Add(plan);
            await s.SaveAsync();
            (keep, drop, planId) = (a.Id, b.Id, plan.Id);
        }
        await using (var s = await store.OpenAsync(job.Id))
        {
            Assert.Equal(2, s.Design.Plans.Single().Entities.Count);
            // Removing through RemoveDoor rather than the list puts the door in Removed, and the
            // next open shows that the save deleted it.
            s.Design.RemoveDoor(s.Design.Doors.Single(d => d.Id == drop));
            var plan = s.Design.Plans.Single();
            // The entities go from x values [0, 1] to [1, 7] after removing the first and
            // appending a new line, which the last session reads back.
            plan.Entities.RemoveAt(0);
            plan.Entities.Add(Line(7));
            await s.SaveAsync();
        }
        await using (var s = await store.OpenAsync(job.Id))
        {
            Assert.Equal([keep], s.Design.Doors.Select(d => d.Id));
            Assert.Equal([1.0, 7.0], s.Design.Plans.Single(p => p.Id == planId).Entities.Select(e => e.Points[0].X));
            // Each save that changed the design moved the job on a revision.
            Assert.Equal(3, s.Design.Job.Revision);
        }
    }

    [Fact]
    public async Task SaveOverSomeoneElsesSaveIsAConflict()
    {
        var store = new JobStore(_db.Open, "ann");
        var job = await store.CreateAsync(new Job { Name = "Site" });
        await using var mine = await store.OpenAsync(job.Id);
        // A second store under another user opens the same job, so two sessions hold the same
        // revision.
        await using var theirs = await new JobStore(_db.Open, "bob").OpenAsync(job.Id);

        theirs.Design.Job.Notes = "theirs";
        await theirs.SaveAsync();
        mine.Design.Job.Notes = "mine";
        // The other user's save moved the job on, so the later save from the stale session is
        // refused with ConflictException.
        await Assert.ThrowsAsync<ConflictException>(() => mine.SaveAsync());

        // The stored job keeps the other user's save, as UpdatedBy shows.
        Assert.Equal("bob", (await store.ListAsync()).Single().UpdatedBy);
    }

    [Fact]
    public async Task Q360SyncAddsThenUpdatesAndFlagsMissingParts()
    {
        var parts = new PartLibraryStore(_db.Open);
        // The first sync adds both parts; the plan below compares against them without writing.
        await parts.ApplyQ360SyncAsync([Rec("A1", "Reader"), Rec("B2", "Lock")], "ann");

        // The code "a1 ", lower-case with a trailing space, still matches A1, so it counts as
        // changed rather than added. B2 is absent from this input and counts as missing.
        var plan = await parts.PlanQ360SyncAsync([Rec("a1 ", "Reader, black")]);
        Assert.Equal((0, 1, 1), (plan.Added.Count, plan.Changed.Count, plan.Missing.Count));
        Assert.Equal(2, (await parts.LoadAllAsync()).Count); // planning writes nothing

        // Applying changes A1's description, stamps the user and raises its revision to 2, and it
        // flags B2 rather than deleting it.
        await parts.ApplyQ360SyncAsync([Rec("A1", "Reader, black")], "bob");
        var all = (await parts.LoadAllAsync()).ToDictionary(p => p.Q360!.ItemCode);
        Assert.Equal("Reader, black", all["A1"].Description);
        Assert.Equal(("bob", 2), (all["A1"].UpdatedBy, all["A1"].Revision));
        Assert.True(all["B2"].Q360!.MissingFromLastSync);
        Assert.Equal("A1", all["A1"].Aliases.Single().Code);
    }

    [Fact]
    public async Task CompanyStandardsDefaultUntilSavedThenRoundTrip()
    {
        var company = new CompanyStore(_db.Open);
        // Before any save, LoadStandardsAsync returns default standards with an empty company
        // name.
        Assert.Equal("", (await company.LoadStandardsAsync()).CompanyName);

        await company.SaveStandardsAsync(new CompanyStandards { CompanyName = "Acme Security", AddressLines = ["1 Main St"] });

        var back = await company.LoadStandardsAsync();
        Assert.Equal(("Acme Security", "1 Main St"), (back.CompanyName, back.AddressLines.Single()));
        await using var db = _db.Open();
        // Saving the standards also renames the seeded company row.
        Assert.Equal("Acme Security", (await db.Companies.SingleAsync()).Name);
    }

    [Fact]
    public async Task FileStoreKeepsFilesUnderOpaqueKeysAndRefusesKeysThatEscape()
    {
        var files = new FileStore(Path.Combine(_db.Folder, "files"));
        // The key keeps the extension in lower case; the bytes are read back through the local
        // path that EnsureLocalAsync returns.
        var key = await files.SaveBytesAsync([1, 2, 3], ".PDF");

        Assert.EndsWith(".pdf", key);
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(await files.EnsureLocalAsync(key)));
        // PathFor rejects a key that climbs out of the files folder, and also a key that names a
        // subfolder.
        Assert.Throws<ArgumentException>(() => files.PathFor("../headend.db"));
        Assert.Throws<ArgumentException>(() => files.PathFor("sub/x.pdf"));
    }

    private static CadEntity Line(double x) => new() { Kind = CadKind.Line, Points = [new Pt(x, 0), new Pt(x, 1)] };

    /// <summary>
    /// Builds an import record whose part number is the code plus "-PN".
    /// </summary>
    private static Q360PartRecord Rec(string code, string description) => new()
        { ItemCode = code, Description = description, Manufacturer = "HID", RawPartNumber = code + "-PN" };
}
