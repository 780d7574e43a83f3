/*
 * Builds the context for EF Core design-time tooling. It first loads a .env file into process
 * environment variables. It then chooses SQLite when VERIFACTU_DB_PROVIDER is "sqlite" (trimmed,
 * any case) and MySQL otherwise, applying snake_case naming in both cases.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace VerifactuDll.Infrastructure.Persistence;

public class VerifactuDbContextFactory : IDesignTimeDbContextFactory<VerifactuDbContext>
{
    public VerifactuDbContext CreateDbContext(string[] args)
    {
        // Must run before any variable is read, so values from .env are visible below.
        LoadEnv();

        var provider = Environment.GetEnvironmentVariable("VERIFACTU_DB_PROVIDER")?.Trim().ToLowerInvariant();

        if (provider == "sqlite")
        {
            // A relative default path resolves against the process working directory.
            var sqlitePath = Environment.GetEnvironmentVariable("VERIFACTU_DB_PATH") ?? "verifactu.db";
            var sqliteOptions = new DbContextOptionsBuilder<VerifactuDbContext>()
                .UseSqlite($"Data Source={sqlitePath}")
                .UseSnakeCaseNamingConvention()
                .Options;
            return new VerifactuDbContext(sqliteOptions);
        }

        var mysqlOptions = new DbContextOptionsBuilder<VerifactuDbContext>()
            .UseMySql(BuildConnectionString(), new MySqlServerVersion(new Version(8, 4, 11)))
            .UseSnakeCaseNamingConvention()
            .Options;
        return new VerifactuDbContext(mysqlOptions);
    }

    private static string BuildConnectionString()
    {
        var host = Environment.GetEnvironmentVariable("DB_HOST") ?? "127.0.0.1";
        var port = Environment.GetEnvironmentVariable("DB_PORT") ?? "3306";
        var database = Environment.GetEnvironmentVariable("DB_NAME") ?? "verifactu";
        var user = Environment.GetEnvironmentVariable("DB_USER") ?? "peldatec_app";
        var password = Environment.GetEnvironmentVariable("DB_PASSWORD") ?? "";

        return $"Server={host};Port={port};Database={database};User={user};Password={password};";
    }

    /// <summary>
    /// Walks up from the application base directory and reads only the first .env found;
    /// Path.GetDirectoryName returns null above the root, which ends the search.
    /// </summary>
    private static void LoadEnv()
    {
        var dir = AppContext.BaseDirectory;
        while (dir is not null)
        {
            var envPath = Path.Combine(dir, ".env");
            if (File.Exists(envPath))
            {
                foreach (var line in File.ReadAllLines(envPath))
                {
                    var trimmed = line.Trim();
                    if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
                    var idx = trimmed.IndexOf('=');
                    // Skips lines without '=' and lines starting with '=', which would give an
                    // empty key.
                    if (idx <= 0) continue;
                    var key = trimmed[..idx].Trim();
                    // Splits at the first '=', so "A=b=c" sets A to "b=c"; quotes are kept as
                    // written.
                    var value = trimmed[(idx + 1)..].Trim();
                    // Variables already set in the environment take precedence over the file.
                    if (Environment.GetEnvironmentVariable(key) is null)
                    {
                        Environment.SetEnvironmentVariable(key, value);
                    }
                }
                return;
            }
            dir = Path.GetDirectoryName(dir);
        }
    }
}
