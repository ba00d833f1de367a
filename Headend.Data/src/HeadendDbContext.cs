using System.Linq.Expressions;
using Headend.Core.Accounts;
using Headend.Core.Common;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Plans;
using Headend.Core.Scheduling;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Headend.Data;

/// <summary>
/// The one database: jobs and everything on them, the parts library, presets, details and the
/// company standards; on a server also its users, sign-in sessions, the change journal and the
/// audit trail. Design records that have no table of their own travel as JSON columns
/// (<see cref="JsonColumn"/>); a plan's shapes live in <see cref="PlanShapes"/>, one row each.
/// </summary>
public sealed class HeadendDbContext(DbContextOptions<HeadendDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Who is saving. When set, every modified record is stamped with it; when null, the caller's
    /// own Touch/Stamp is what names the editor.
    /// </summary>
    public string? CurrentUser { get; set; }

    public DbSet<Company> Companies => Set<Company>();
    public DbSet<Job> Jobs => Set<Job>();
    public DbSet<Location> Locations => Set<Location>();
    public DbSet<Door> Doors => Set<Door>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<PortAssignment> PortAssignments => Set<PortAssignment>();
    public DbSet<Plan> Plans => Set<Plan>();
    public DbSet<PlanPlacement> PlanPlacements => Set<PlanPlacement>();
    public DbSet<PlanShapeRow> PlanShapes => Set<PlanShapeRow>();
    public DbSet<SoldItem> SoldItems => Set<SoldItem>();
    public DbSet<JobTask> JobTasks => Set<JobTask>();
    public DbSet<FieldChange> FieldChanges => Set<FieldChange>();
    public DbSet<DoorPreset> DoorPresets => Set<DoorPreset>();
    public DbSet<DetailTemplate> DetailTemplates => Set<DetailTemplate>();
    public DbSet<Part> Parts => Set<Part>();
    public DbSet<JobChange> JobChanges => Set<JobChange>();
    public DbSet<AuditEntry> Audit => Set<AuditEntry>();
    public DbSet<User> Users => Set<User>();
    public DbSet<SessionToken> Sessions => Set<SessionToken>();

    /// <summary>
    /// A context over the SQLite file at <paramref name="path"/>. Its folder is made when missing,
    /// so a fresh data folder gets its database on the first migrate.
    /// </summary>
    public static HeadendDbContext OpenSqlite(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        return new(new DbContextOptionsBuilder<HeadendDbContext>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = path }.ToString())
            .Options);
    }

    protected override void OnModelCreating(ModelBuilder m)
    {
        m.Entity<Company>(b =>
        {
            b.ToTable("Companies");
            // Nullable: the seeded row has no standards until the first save, and the store reads
            // a missing value as the defaults.
            Json(b, x => x.Standards).IsRequired(false);
            b.HasData(new { Id = Company.DefaultId, Name = "Default" });
        });

        m.Entity<Job>(b =>
        {
            b.ToTable("Jobs");
            b.HasIndex(x => new { x.CompanyId, x.JobNumber });
            Json(b, x => x.Issues);
            Json(b, x => x.Submittals);
            Json(b, x => x.Settings);
        });
        m.Entity<Location>(b => { b.ToTable("Locations"); OnJob(b, x => x.JobId); });
        m.Entity<Door>(b => { b.ToTable("Doors"); OnJob(b, x => x.JobId); });
        m.Entity<Device>(b =>
        {
            b.ToTable("Devices");
            OnJob(b, x => x.JobId);
            b.HasIndex(x => x.DoorId);
            b.HasIndex(x => x.PartId);
        });
        m.Entity<PortAssignment>(b => { b.ToTable("PortAssignments"); OnJob(b, x => x.JobId); });
        m.Entity<Plan>(b =>
        {
            b.ToTable("Plans");
            OnJob(b, x => x.JobId);
            // The shapes are rows of PlanShapes, read and written by PlanShapes.
            b.Ignore(x => x.Entities);
            NullableJson(b, x => x.Underlay);
            Json(b, x => x.Layers);
            Json(b, x => x.Details);
        });
        m.Entity<PlanPlacement>(b => { b.ToTable("PlanPlacements"); OnJob(b, x => x.JobId); b.HasIndex(x => x.PlanId); });
        m.Entity<PlanShapeRow>(b =>
        {
            b.ToTable("PlanShapes");
            b.HasKey(x => new { x.PlanId, x.Id });
            b.HasOne<Plan>().WithMany().HasForeignKey(x => x.PlanId).OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(x => x.JobId);
        });
        m.Entity<SoldItem>(b => { b.ToTable("SoldItems"); OnJob(b, x => x.JobId); });
        m.Entity<JobTask>(b =>
        {
            b.ToTable("JobTasks");
            OnJob(b, x => x.JobId);
            Json(b, x => x.DependsOn);
            Json(b, x => x.Checklist);
        });
        m.Entity<FieldChange>(b =>
        {
            b.ToTable("FieldChanges");
            OnJob(b, x => x.JobId);
            Json(b, x => x.Edits);
            Json(b, x => x.Photos);
            Json(b, x => x.VoiceNotes);
            Json(b, x => x.AppliedLog);
        });

        m.Entity<DoorPreset>(b =>
        {
            b.ToTable("DoorPresets");
            b.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.PresetId).OnDelete(DeleteBehavior.Cascade);
            b.Navigation(x => x.Items).AutoInclude();
        });
        m.Entity<DoorPresetItem>(b => b.ToTable("DoorPresetItem"));
        m.Entity<DetailTemplate>(b =>
        {
            b.ToTable("DetailTemplates");
            Json(b, x => x.PartIds);
            Json(b, x => x.DoorItems);
            Json(b, x => x.Entities);
        });

        m.Entity<Part>(b =>
        {
            b.ToTable("Parts");
            b.HasIndex(x => new { x.CompanyId, x.Manufacturer });
            b.HasIndex(x => new { x.CompanyId, x.PartNumber });
            Json(b, x => x.Engineering);
            b.OwnsOne(x => x.Q360, q => q.HasIndex(x => x.ItemCode));
            b.HasMany(x => x.Aliases).WithOne().HasForeignKey(x => x.PartId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.Documents).WithOne().HasForeignKey(x => x.PartId).OnDelete(DeleteBehavior.Cascade);
            // The library is always read with its aliases and documents.
            b.Navigation(x => x.Aliases).AutoInclude();
            b.Navigation(x => x.Documents).AutoInclude();
        });
        m.Entity<PartAlias>(b => { b.ToTable("PartAlias"); b.HasIndex(x => x.Code); });
        m.Entity<PartDocument>(b => b.ToTable("PartDocument"));

        m.Entity<JobChange>(b =>
        {
            b.ToTable("JobChanges");
            b.HasKey(x => x.Seq);
            b.HasIndex(x => x.JobId);
            Json(b, x => x.Items);
            Json(b, x => x.Patches);
        });
        m.Entity<AuditEntry>(b => b.ToTable("Audit"));
        m.Entity<User>(b => { b.ToTable("Users"); b.HasIndex(x => x.Email).IsUnique(); });
        m.Entity<SessionToken>(b => { b.ToTable("Sessions"); b.HasIndex(x => x.TokenHash); b.HasIndex(x => x.UserId); });

        foreach (var type in m.Model.GetEntityTypes())
        {
            // Every record header's Revision guards against a lost update (see SaveChanges).
            if (typeof(Entity).IsAssignableFrom(type.ClrType))
                type.FindProperty(nameof(Entity.Revision))!.IsConcurrencyToken = true;
            // Enums are kept by name, so reordering an enum never changes stored data.
            foreach (var p in type.GetProperties())
                if ((Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType).IsEnum)
                    p.SetProviderClrType(typeof(string));
        }
    }

    private static void OnJob<T>(EntityTypeBuilder<T> b, Expression<Func<T, object?>> jobId) where T : class
    {
        b.HasOne<Job>().WithMany().HasForeignKey(jobId).OnDelete(DeleteBehavior.Cascade);
        b.HasIndex(jobId);
    }

    private static PropertyBuilder<TValue> Json<T, TValue>(EntityTypeBuilder<T> b, Expression<Func<T, TValue>> p)
        where T : class where TValue : new()
        => b.Property(p).HasConversion(JsonColumn.Converter<TValue>(), JsonColumn.Comparer<TValue>());

    private static PropertyBuilder<TValue?> NullableJson<T, TValue>(EntityTypeBuilder<T> b, Expression<Func<T, TValue?>> p)
        where T : class where TValue : class
        => b.Property(p).HasConversion(JsonColumn.NullableConverter<TValue>(), JsonColumn.NullableComparer<TValue>());

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        StampChanges();
        try { return base.SaveChanges(acceptAllChangesOnSuccess); }
        catch (DbUpdateConcurrencyException e) { throw Conflict(e); }
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken ct = default)
    {
        StampChanges();
        try { return await base.SaveChangesAsync(acceptAllChangesOnSuccess, ct); }
        catch (DbUpdateConcurrencyException e) { throw Conflict(e); }
    }

    /// <summary>
    /// Each modified record moves on one revision from the one it was loaded at (unless the caller
    /// already moved it, as Touch does), and the update only lands where the stored row still has
    /// the loaded revision. Who and when are stamped from <see cref="CurrentUser"/>.
    /// </summary>
    private void StampChanges()
    {
        ChangeTracker.DetectChanges();
        var now = DateTimeOffset.UtcNow;
        foreach (var e in ChangeTracker.Entries<Entity>())
        {
            if (e.State == EntityState.Added && CurrentUser is { Length: > 0 } creator)
            {
                if (e.Entity.CreatedBy.Length == 0) e.Entity.CreatedBy = creator;
                if (e.Entity.UpdatedBy.Length == 0) e.Entity.UpdatedBy = creator;
            }
            else if (e.State == EntityState.Modified)
            {
                var rev = e.Property(x => x.Revision);
                if (rev.CurrentValue == rev.OriginalValue) rev.CurrentValue = rev.OriginalValue + 1;
                e.Entity.UpdatedAt = now;
                if (CurrentUser is { Length: > 0 } editor) e.Entity.UpdatedBy = editor;
            }
        }
    }

    private static ConflictException Conflict(DbUpdateConcurrencyException e) => new(
        $"{e.Entries.Count} item(s) were changed or removed by someone else since you opened them.");
}
