using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace DalviZa.Infrastructure.Persistence;

/// <summary>Lets the EF Core CLI (dotnet ef migrations add ...) construct the context at design time.</summary>
public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<FenvarexDbContext>
{
    public FenvarexDbContext CreateDbContext(string[] args)
    {
        // The data source only gives the CLI a SQLite provider to build the model; migration
        // scaffolding does not need the file to exist.
        var opts = new DbContextOptionsBuilder<FenvarexDbContext>()
            .UseSqlite("Data Source=design-time-placeholder.db")
            .Options;
        return new FenvarexDbContext(opts);
    }
}
