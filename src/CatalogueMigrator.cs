using System.Reflection;
using Npgsql;

namespace Catalogue.Data
{
    /// <summary>
    /// Applies the schema script embedded in the library. Every statement in it is written so that
    /// running it again on an up-to-date database changes nothing.
    /// </summary>
    internal static class CatalogueMigrator
    {
        public static void ApplyMigrations(string connectionString)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Catalogue.Schema.sql")
                ?? throw new InvalidOperationException("The catalogue schema script is missing.");
            using var reader = new StreamReader(stream);
            var script = reader.ReadToEnd();

            using var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var command = new NpgsqlCommand(script, connection, transaction);
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }
}
