/*
 * Gives EF Core design-time tools a HeadendDbContext opened through OpenSqlite on a fixed file in
 * the temp directory.
 */
using Microsoft.EntityFrameworkCore.Design;
namespace Headend.Data;

public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<HeadendDbContext>
{
    /// <summary>
    /// Ignores args, so every call uses the same temp-path file.
    /// </summary>
    public HeadendDbContext CreateDbContext(string[] args) => HeadendDbContext.OpenSqlite(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "headend-design.db"));
}
