using DBMS;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Catalogue.Tests
{
    /// <summary>
    /// Opens the catalogue on the server that CATALOGUE_CONNECTION_STRING names
    /// (scripts/with-postgres.sh sets it), and runs the tests' own SQL.
    /// </summary>
    internal static class TestDatabase
    {
        /// <summary>
        /// Read on every access. The throw makes an unset variable fail with instructions instead
        /// of a connection error.
        /// </summary>
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("CATALOGUE_CONNECTION_STRING")
            ?? throw new InvalidOperationException("CATALOGUE_CONNECTION_STRING is not set; run the tests through scripts/with-postgres.sh.");

        /// <summary>
        /// Each call builds a new CatalogueDatabase. Reopening an existing database does not
        /// reapply migrations.
        /// </summary>
        public static CatalogueDatabase Open()
        {
            var database = new CatalogueDatabase();
            database.OpenConnection(ConnectionString);

            return database;
        }

        /// <summary>
        /// For the tests' own setup SQL; each (name, value) pair becomes an NpgsqlParameter.
        /// </summary>
        public static void Execute(PostgreSQL database, string sql, params (string Name, object? Value)[] parameters)
        {
            database.ExecuteNonQuery(sql, parameters.Select(p => new NpgsqlParameter(p.Name, p.Value)).ToList());
        }

        public static long Count(PostgreSQL database, string sql, params (string Name, object? Value)[] parameters)
        {
            // A null scalar counts as 0.
            return database.ExecuteScalarLong(sql, parameters.Select(p => new NpgsqlParameter(p.Name, p.Value)).ToList()) ?? 0;
        }

        public static string UniqueEmail()
        {
            // The "N" format gives 32 hex characters, so every email is unique.
            return $"{Guid.NewGuid():N}@example.test";
        }
    }
}
