using DBMS;
using Models;
using Npgsql;

namespace Catalogue.Tests
{
    /// <summary>
    /// These tests run against the server that TestDatabase names, apart from the first, which
    /// creates and drops its own database.
    /// </summary>
    public class DatabaseTests
    {
        [Fact]
        public void OpenConnection_OnEmptyDatabase_AppliesMigrationsOnce()
        {
            // The "N" format has no hyphens, so the name is a valid unquoted identifier, and the
            // GUID keeps runs from colliding.
            var name = $"catalogue_open_{Guid.NewGuid():N}";
            var admin = TestDatabase.ConnectionString;
            // CREATE DATABASE cannot take a parameter for the name, so it is interpolated; only
            // the GUID-built name reaches it.
            RunAdmin(admin, $"CREATE DATABASE {name};");

            try
            {
                var connectionString = new NpgsqlConnectionStringBuilder(admin) { Database = name }.ConnectionString;
                var database = new CatalogueDatabase();
                var products = new ProductRepository(database);

                // Before OpenConnection, repository calls throw with exactly this message rather
                // than connecting lazily.
                var refused = Assert.Throws<InvalidOperationException>(() => products.List());
                Assert.Equal("Database is not open.", refused.Message);
                Assert.False(database.IsOpen);

                database.OpenConnection(connectionString);
                Assert.True(database.IsOpen);
                // Seven tables prove the migrations ran.
                Assert.Equal(7, TestDatabase.Count(database, """
                    SELECT COUNT(*) FROM information_schema.tables
                    WHERE table_schema = 'public'
                      AND table_name IN ('schema_option', 'product', 'product_custom_license_field',
                          'product_hub_license_policy', 'subscription', 'user', 'user_access');
                    """));

                // Reopening on the same instance and on a fresh one must not re-run migrations
                // destructively; the single row must survive both.
                products.Add(new Product { Name = "Kept", Slug = "kept" });
                database.OpenConnection(connectionString);
                new CatalogueDatabase().OpenConnection(connectionString);
                Assert.Single(products.List());
            }
            finally
            {
                // Pooled connections would keep the database in use. Clearing the pools, plus
                // FORCE, lets the drop succeed.
                NpgsqlConnection.ClearAllPools();
                RunAdmin(admin, $"DROP DATABASE IF EXISTS {name} WITH (FORCE);");
            }
        }

        [Fact]
        public void Transaction_CommitKeeps_DisposeWithoutCommitUndoes()
        {
            var database = TestDatabase.Open();
            var products = new ProductRepository(database);
            Guid kept;
            Guid undone;

            using (var transaction = database.BeginTransaction())
            {
                // The same backend id before and after Add shows the repository ran on the
                // transaction's connection.
                var backendProcessId = database.QueryBackendProcessId();
                kept = products.Add(new Product { Name = "Committed", Slug = $"c-{Guid.NewGuid():N}" });
                Assert.Equal(backendProcessId, database.QueryBackendProcessId());
                // A second BeginTransaction on the same thread while one is open is refused.
                Assert.Throws<InvalidOperationException>(() => database.BeginTransaction());
                transaction.Commit();
            }

            // Disposed without Commit, so the insert is rolled back, even though it was visible
            // inside.
            using (database.BeginTransaction())
            {
                undone = products.Add(new Product { Name = "Undone", Slug = $"u-{Guid.NewGuid():N}" });
                Assert.NotNull(products.Get(undone));
            }

            Assert.NotNull(products.Get(kept));
            Assert.Null(products.Get(undone));
        }

        [Fact]
        public void SubscriptionAdvisoryLock_MakesSecondTransactionWait()
        {
            var database = TestDatabase.Open();
            var idSubscription = Guid.NewGuid();
            // firstHolds signals that the lock is taken; releaseFirst lets the first thread
            // commit.
            using var firstHolds = new ManualResetEventSlim();
            using var releaseFirst = new ManualResetEventSlim();

            var first = new Thread(() =>
            {
                using var transaction = database.BeginTransaction();
                database.AcquireSubscriptionAdvisoryLock(idSubscription);
                firstHolds.Set();
                releaseFirst.Wait();
                transaction.Commit();
            });
            first.Start();

            // The second thread starts only once the lock is held, otherwise it could take the
            // lock first and the test would prove nothing.
            Assert.True(firstHolds.Wait(TimeSpan.FromSeconds(10)));

            var second = new Thread(() =>
            {
                // This transaction opens on another thread while the first is still open. The
                // nested call above was refused, so the test expects transaction state to be kept
                // per thread.
                using var transaction = database.BeginTransaction();
                database.AcquireSubscriptionAdvisoryLock(idSubscription);
                transaction.Commit();
            });
            second.Start();

            // Still running after 500 ms means the second thread is blocked on the lock.
            Assert.False(second.Join(TimeSpan.FromMilliseconds(500)));
            releaseFirst.Set();
            // Once the first transaction commits, the lock is released and both threads finish.
            Assert.True(first.Join(TimeSpan.FromSeconds(10)) && second.Join(TimeSpan.FromSeconds(10)));
        }

        private static void RunAdmin(string connectionString, string sql)
        {
            using var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }
    }
}
