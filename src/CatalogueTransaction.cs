using DBMS;
using Npgsql;

namespace Catalogue.Data
{
    /// <summary>
    /// A transaction opened by PostgreSQL.BeginTransaction. Commit or Rollback ends it and frees the
    /// flow's connection; Dispose without Commit rolls back.
    /// </summary>
    public sealed class CatalogueTransaction : IDisposable
    {
        private readonly PostgreSQL _database;
        private readonly NpgsqlTransaction _transaction;
        private bool _completed;

        internal CatalogueTransaction(PostgreSQL database, NpgsqlTransaction transaction)
        {
            _database = database;
            _transaction = transaction;
        }

        public void Commit()
        {
            End(_transaction.Commit);
        }

        public void Rollback()
        {
            End(_transaction.Rollback);
        }

        public void Dispose()
        {
            if (!_completed)
            {
                Rollback();
            }
        }

        private void End(Action finish)
        {
            if (_completed)
            {
                throw new InvalidOperationException("The catalogue transaction has already ended.");
            }

            // Marked first, so a failed commit is not rolled back again by Dispose; the lease is
            // released whatever the outcome.
            _completed = true;

            try
            {
                finish();
            }
            finally
            {
                _transaction.Dispose();
                _database.ReleaseTransactionLease();
            }
        }
    }
}
