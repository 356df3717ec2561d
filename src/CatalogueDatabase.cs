namespace DBMS
{
    /// <summary>
    /// The catalogue database that callers create and open. The tables come from the migrations;
    /// CreateSchema then runs the repositories' schema hooks on one connection.
    /// </summary>
    public sealed class CatalogueDatabase : PostgreSQL
    {
        public override void CreateSchema()
        {
            UserRepository.EnsureSchema(this);
            SubscriptionRepository.EnsureSchema(this);
        }
    }
}
