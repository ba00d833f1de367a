/*
 * Reads and writes the single company standards row, keyed by Company.DefaultId, in the central
 * database. Loading returns a default CompanyStandards when that row is missing; saving creates
 * the row on first use, then sets its name and standards before committing.
 */
using Headend.Core.Common;
using Headend.Core.Drawing;
using Microsoft.EntityFrameworkCore;

namespace Headend.Data;

/// A <c>ICompanyBackend</c> over the central database for the company standards row.
/// Each call opens a short-lived context and disposes it when done.
public sealed class CompanyStore : ICompanyBackend
{
    private readonly Func<HeadendDbContext> _openDb;
    public CompanyStore(Func<HeadendDbContext> openDb) => _openDb = openDb;

    public async Task<CompanyStandards> LoadStandardsAsync(CancellationToken ct = default)
    {
        await using var db = _openDb();
        // No tracking, because this row is only read and never saved through this context.
        var row = await db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == Company.DefaultId, ct);
        return row?.Standards ?? new CompanyStandards();
    }

    public async Task SaveStandardsAsync(CompanyStandards standards, CancellationToken ct = default)
    {
        await using var db = _openDb();
        // Tracked, so the changes below are written by SaveChangesAsync.
        var row = await db.Companies.FirstOrDefaultAsync(x => x.Id == Company.DefaultId, ct);
        if (row is null)
        {
            row = new Company { Id = Company.DefaultId, Name = standards.CompanyName };
            db.Companies.Add(row);
        }
        row.Name = standards.CompanyName;
        row.Standards = standards.Clone();
        await db.SaveChangesAsync(ct);
    }
}
