namespace DBMS
{
    /// <summary>
    /// Base of the catalogue repositories: each one runs its SQL through the database it is given.
    /// </summary>
    public abstract class CatalogueRepository
    {
        protected CatalogueRepository(PostgreSQL database)
        {
            Database = database;
        }

        protected PostgreSQL Database { get; }
    }
}
