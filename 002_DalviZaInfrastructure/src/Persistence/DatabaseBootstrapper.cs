using DalviZa.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalviZa.Infrastructure.Persistence;

/// <summary>
/// Safe, non-destructive schema bootstrap.
///
/// Databases produced by earlier builds already hold the application tables but have no
/// migration history table (__EFMigrationsHistory), so a blind Migrate() would throw
/// "table X already exists".
///
/// This bootstrapper:
///   1. If the tables already exist but no history is recorded, stamps InitialCreate as applied.
///   2. Falls through to the normal Migrate() call.
/// </summary>
public static class DatabaseBootstrapper
{
    /// <summary>
    /// The history ID of the InitialCreate migration. Stamping this ID on a database that already
    /// holds the schema records that it is at the InitialCreate boundary, so later migrations
    /// in this assembly can run on top.
    /// </summary>
    public const string InitialMigrationId = "20261019142616_InitialCreate";

    /// <summary>
    /// Stamps legacy databases where needed, then applies pending migrations.
    /// </summary>
    public static void Prepare(FenvarexDbContext db)
    {
        // The connection is opened by hand so the probes and the stamp share one open connection;
        // it is closed again before Migrate, which manages its own connection.
        var conn = db.Database.GetDbConnection();
        conn.Open();
        try
        {
            // The history table's absence alone does not mean legacy: a brand-new empty file also
            // lacks it, and that case must fall through to a normal full Migrate.
            var hasHistory = Scalar(conn, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='__EFMigrationsHistory'") > 0;

            // Requirements is used as the marker that the old schema is present. Only when it
            // exists without history is InitialCreate stamped, so Migrate skips creating tables
            // that already exist.
            if (!hasHistory && Scalar(conn, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Requirements'") > 0)
            {
                // Legacy database: create the history table and record InitialCreate as applied.
                Exec(conn, @"CREATE TABLE IF NOT EXISTS __EFMigrationsHistory (
                    MigrationId TEXT NOT NULL CONSTRAINT PK___EFMigrationsHistory PRIMARY KEY,
                    ProductVersion TEXT NOT NULL)");

                // INSERT OR IGNORE keeps the stamp idempotent if the row is already there. The ID
                // must match the InitialCreate migration exactly, or Migrate will try to recreate
                // the schema.
                Exec(conn, $"INSERT OR IGNORE INTO __EFMigrationsHistory (MigrationId, ProductVersion) VALUES ('{InitialMigrationId}', '10.0.13')");
            }
        }
        finally
        {
            conn.Close();
        }

        // Runs on every path: fresh databases get the full schema, stamped legacy ones get only
        // migrations after InitialCreate, and current ones get any pending migrations.
        db.Database.Migrate();
    }

    private static long Scalar(System.Data.Common.DbConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // A null scalar is treated as 0, so a probe that returns no value counts as "not found".
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    private static void Exec(System.Data.Common.DbConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
