/*
 * Reads and writes the parts library; each method opens its own context from the factory and
 * disposes it on return. Loading returns untracked parts. The document and engineering writes each
 * load one part by id, change it, call Touch and save once. Sync planning works on the untracked
 * load, while applying loads tracked parts inside a transaction, so the plan and the saved changes
 * come from the same read.
 */
using Headend.Core.Library;
using Headend.Core.Library.Sync;
using Microsoft.EntityFrameworkCore;

namespace Headend.Data;

/// <summary>
/// Gives the program the parts library without exposing EF. It offers a read of the whole
/// library and a few small writes. Each call opens its own context, so a part and its documents
/// land together.
/// </summary>
public sealed class PartLibraryStore : IPartsBackend
{
    private readonly Func<HeadendDbContext> _openDb;

    public PartLibraryStore(Func<HeadendDbContext> openDb) => _openDb = openDb;

    public async Task<List<Part>> LoadAllAsync(CancellationToken ct = default)
    {
        await using var db = _openDb();
        return await db.Parts.AsNoTracking().AsSplitQuery().ToListAsync(ct);
    }

    public async Task<Part> AddDocumentAsync(Guid partId, PartDocument doc, string user, CancellationToken ct = default)
    {
        await using var db = _openDb();
        // SingleAsync throws when no part has this id, before the document is added.
        var part = await db.Parts.SingleAsync(p => p.Id == partId, ct);
        doc.PartId = partId;
        doc.AddedBy = user;
        db.Add(doc);
        part.Touch(user);
        await db.SaveChangesAsync(ct);
        return part;
    }

    public async Task<Part> SaveEngineeringAsync(Guid partId, PartEngineering engineering, string notes, string user, CancellationToken ct = default)
    {
        await using var db = _openDb();
        db.CurrentUser = user;
        var part = await db.Parts.SingleAsync(p => p.Id == partId, ct);
        part.Engineering = engineering.Clone();
        part.EngineeringNotes = notes;
        part.Touch(user);
        await db.SaveChangesAsync(ct);
        return part;
    }

    public async Task<Part> RemoveDocumentAsync(Guid partId, Guid documentId, string user, CancellationToken ct = default)
    {
        await using var db = _openDb();
        var part = await db.Parts.SingleAsync(p => p.Id == partId, ct);
        // Single throws when Documents holds no document with this id, so nothing is saved.
        var doc = part.Documents.Single(d => d.Id == documentId);
        part.Documents.Remove(doc);
        db.Remove(doc);
        part.Touch(user);
        await db.SaveChangesAsync(ct);
        return part;
    }

    public async Task<PartSyncPlan> PlanQ360SyncAsync(IEnumerable<Q360PartRecord> incoming, CancellationToken ct = default)
    {
        // The parts here are untracked, so nothing the planner touches can be written back.
        var parts = await LoadAllAsync(ct);
        return PartSync.Plan(incoming, parts, DateTimeOffset.UtcNow);
    }

    public async Task<PartSyncPlan> ApplyQ360SyncAsync(IEnumerable<Q360PartRecord> incoming, string user, CancellationToken ct = default)
    {
        await using var db = _openDb();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Tracked loading lets SaveChangesAsync pick up any changes Apply makes to existing parts;
        // only the parts it returns as new need AddRange.
        var parts = await db.Parts.AsSplitQuery().ToListAsync(ct);
        var now = DateTimeOffset.UtcNow;
        var plan = PartSync.Plan(incoming, parts, now);
        var added = PartSync.Apply(plan, user, now);
        db.Parts.AddRange(added);
        await db.SaveChangesAsync(ct);
        // If anything throws before this, the transaction is disposed uncommitted and the writes
        // roll back.
        await tx.CommitAsync(ct);
        return plan;
    }
}
