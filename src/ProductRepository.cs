/*
 * Reads and writes rows of the product table through the Database helper inherited from
 * CatalogueRepository, and treats a row with a non-null deleted_at as gone. Every read filters on
 * deleted_at IS NULL, and Delete only stamps that column, so removed products stay in the table
 * but vanish from List, Get, FindBySlug and ExistsBySlug. Slug lookups pass the input through
 * ProductSlugHelper.NormalizeSlug before comparing. ExistsBySlug with an excludeId lets a caller
 * ask whether some other live product already holds a slug.
 */
using Models;
using Npgsql;
using Utils;

namespace DBMS
{
    public sealed class ProductRepository : CatalogueRepository
    {
        /// <summary>
        /// Column list spliced into each SELECT by constant interpolation, so List, Get and
        /// FindBySlug map the same fields onto Product; a column added here reaches all three.
        /// </summary>
        private const string SelectColumns = """
        id,
        name,
        slug,
        uses_client_seats,
        uses_hub_revalidation,
        icon_id,
        created_at,
        updated_at,
        deleted_at
        """;

        public ProductRepository(PostgreSQL database) : base(database)
        {
        }

        public IReadOnlyList<Product> List()
        {
            const string sql = $"""
                SELECT {SelectColumns}
                FROM product
                WHERE deleted_at IS NULL
                ORDER BY name;
                """;
            return Database.ExecuteDataTable<Product>(sql);
        }

        public Product? Get(Guid id)
        {
            const string sql = $"""
                SELECT {SelectColumns}
                FROM product
                WHERE id = @Id AND deleted_at IS NULL;
                """;
            return Database.ExecuteDataRow<Product>(sql,
            [
                new NpgsqlParameter("@Id", id),
            ]);
        }

        public Product? FindBySlug(string slug)
        {
            const string sql = $"""
                SELECT {SelectColumns}
                FROM product
                WHERE slug = @Slug AND deleted_at IS NULL;
                """;
            return Database.ExecuteDataRow<Product>(sql,
            [
                new NpgsqlParameter("@Slug", ProductSlugHelper.NormalizeSlug(slug)),
            ]);
        }

        /// <summary>
        /// SELECT 1 with LIMIT 1 yields 1 when some live row matches and no row otherwise, so the
        /// comparison with 1 is false on the empty result. Passing excludeId leaves that product
        /// out: when editing product A whose slug is x, the call returns false if only A holds x.
        /// </summary>
        public bool ExistsBySlug(string slug, Guid? excludeId = null)
        {
            var sql = """
                SELECT 1
                FROM product
                WHERE slug = @Slug AND deleted_at IS NULL
                """;

            var parameters = new List<NpgsqlParameter>
            {
                new("@Slug", ProductSlugHelper.NormalizeSlug(slug)),
            };

            if (excludeId.HasValue)
            {
                // Appended before LIMIT so the clause stays inside WHERE.
                sql += " AND id <> @ExcludeId";
                parameters.Add(new NpgsqlParameter("@ExcludeId", excludeId.Value));
            }

            sql += " LIMIT 1;";

            return Database.ExecuteScalarLong(sql, parameters) == 1;
        }

        public int CountSubscriptions(Guid idProduct)
        {
            const string sql = """
                SELECT COUNT(*) FROM subscription WHERE id_product = @Id AND deleted_at IS NULL;
                """;
            // COUNT(*) returns one row even when nothing matches; the ?? 0 covers a null result
            // from the helper, and the cast narrows the long to int.
            return (int)(Database.ExecuteScalarLong(sql,
            [
                new NpgsqlParameter("@Id", idProduct),
            ]) ?? 0);
        }

        public Guid Add(Product product)
        {
            // The id and both timestamps are made here rather than taken from product, so
            // created_at and updated_at start out equal.
            var id = Guid.NewGuid();
            var now = DateTime.UtcNow;

            const string sql = """
                INSERT INTO product (
                    id, name, slug, uses_client_seats, uses_hub_revalidation, icon_id, created_at, updated_at)
                VALUES (
                    @Id, @Name, @Slug, @UsesClientSeats, @UsesHubRevalidation, @IconId, @CreatedAt, @UpdatedAt);
                """;

            // A null IconId is sent as DBNull.Value so the column gets SQL NULL.
            Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@Name", product.Name),
                new NpgsqlParameter("@Slug", product.Slug),
                new NpgsqlParameter("@UsesClientSeats", product.UsesClientSeats),
                new NpgsqlParameter("@UsesHubRevalidation", product.UsesHubRevalidation),
                new NpgsqlParameter("@IconId", (object?)product.IconId ?? DBNull.Value),
                new NpgsqlParameter("@CreatedAt", now),
                new NpgsqlParameter("@UpdatedAt", now),
            ]);

            return id;
        }

        public bool Update(Product product)
        {
            // Slug and created_at are not in the SET list, so an update keeps them; only live rows
            // match, so a deleted or unknown id returns false.
            const string sql = """
                UPDATE product
                SET name = @Name,
                    uses_client_seats = @UsesClientSeats,
                    uses_hub_revalidation = @UsesHubRevalidation,
                    icon_id = @IconId,
                    updated_at = @UpdatedAt
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            int affected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", product.Id),
                new NpgsqlParameter("@Name", product.Name),
                new NpgsqlParameter("@UsesClientSeats", product.UsesClientSeats),
                new NpgsqlParameter("@UsesHubRevalidation", product.UsesHubRevalidation),
                new NpgsqlParameter("@IconId", (object?)product.IconId ?? DBNull.Value),
                new NpgsqlParameter("@UpdatedAt", DateTime.UtcNow),
            ]);

            return affected > 0;
        }

        public bool Delete(Guid id)
        {
            // Soft delete using the database clock in UTC; the deleted_at IS NULL guard makes a
            // second call on the same id return false.
            const string sql = """
                UPDATE product SET deleted_at = NOW() AT TIME ZONE 'UTC'
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            int affected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
            ]);

            return affected > 0;
        }
    }
}
