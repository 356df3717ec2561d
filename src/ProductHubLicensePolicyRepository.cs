/*
 * Keeps at most one active hub license policy per product, found by id_product. Save does a lookup
 * and then either an insert or an update, and afterwards reads the row back. The result therefore
 * reflects stored values, such as timestamps truncated to milliseconds and labelled Utc, and not
 * the object that was passed in. The revalidation mode is stored as its integer value, and unset
 * minute settings are stored as SQL NULL.
 */
using Models;
using Npgsql;

namespace DBMS
{
    public sealed class ProductHubLicensePolicyRepository : CatalogueRepository
    {
        private const string SelectColumns = @"id,
id_product,
revalidation_mode,
validation_ttl_minutes,
refresh_skew_minutes,
grace_period_minutes,
reminder_interval_minutes,
created_at,
updated_at,
deleted_at";

        public ProductHubLicensePolicyRepository(PostgreSQL database)
            : base(database)
        {
        }

        /// <summary>
        /// Returns every active policy, ordered by product id.
        /// </summary>
        public IReadOnlyList<ProductHubLicensePolicy> List()
        {
            return Database.ExecuteDataTable<ProductHubLicensePolicy>(
                $@"SELECT {SelectColumns}
FROM product_hub_license_policy
WHERE deleted_at IS NULL
ORDER BY id_product;",
                null);
        }

        public ProductHubLicensePolicy? FindByIdProduct(Guid idProduct)
        {
            // ExecuteDataRow returns the typed row, or null when no active policy exists for the
            // product.
            return Database.ExecuteDataRow<ProductHubLicensePolicy>(
                $@"SELECT {SelectColumns}
FROM product_hub_license_policy
WHERE id_product = @IdProduct
  AND deleted_at IS NULL;",
                new List<NpgsqlParameter>
                {
                    new NpgsqlParameter("@IdProduct", idProduct)
                });
        }

        /// <summary>
        /// The lookup and the write are separate statements. They share one connection only when
        /// the caller holds a transaction lease.
        /// </summary>
        public ProductHubLicensePolicy Save(ProductHubLicensePolicy policy)
        {
            var existing = FindByIdProduct(policy.IdProduct);

            if (existing == null)
            {
                // The id is generated in the application. created_at and updated_at start from the
                // same UtcNow value.
                var id = Guid.NewGuid();
                var now = DateTime.UtcNow;

                Database.ExecuteNonQuery(
                    @"INSERT INTO product_hub_license_policy (
    id,
    id_product,
    revalidation_mode,
    validation_ttl_minutes,
    refresh_skew_minutes,
    grace_period_minutes,
    reminder_interval_minutes,
    created_at,
    updated_at)
VALUES (
    @Id,
    @IdProduct,
    @RevalidationMode,
    @ValidationTtlMinutes,
    @RefreshSkewMinutes,
    @GracePeriodMinutes,
    @ReminderIntervalMinutes,
    @CreatedAt,
    @UpdatedAt);",
                    new List<NpgsqlParameter>
                    {
                        new NpgsqlParameter("@Id", id),
                        new NpgsqlParameter("@IdProduct", policy.IdProduct),
                        new NpgsqlParameter("@RevalidationMode", (int)policy.RevalidationMode),
                        new NpgsqlParameter("@ValidationTtlMinutes", (object?)policy.ValidationTtlMinutes ?? DBNull.Value),
                        new NpgsqlParameter("@RefreshSkewMinutes", (object?)policy.RefreshSkewMinutes ?? DBNull.Value),
                        new NpgsqlParameter("@GracePeriodMinutes", (object?)policy.GracePeriodMinutes ?? DBNull.Value),
                        new NpgsqlParameter("@ReminderIntervalMinutes", (object?)policy.ReminderIntervalMinutes ?? DBNull.Value),
                        new NpgsqlParameter("@CreatedAt", now),
                        new NpgsqlParameter("@UpdatedAt", now)
                    });

                // The re-read fills in database-side values, and it throws only if the inserted
                // row cannot be found as active.
                return FindByIdProduct(policy.IdProduct) ?? throw new InvalidOperationException("Failed to load product hub license policy after insert.");
            }

            // Updates the existing row by its id. created_at and id_product are left unchanged,
            // and the passed policy's Id is ignored.
            Database.ExecuteNonQuery(
                @"UPDATE product_hub_license_policy
SET revalidation_mode = @RevalidationMode,
    validation_ttl_minutes = @ValidationTtlMinutes,
    refresh_skew_minutes = @RefreshSkewMinutes,
    grace_period_minutes = @GracePeriodMinutes,
    reminder_interval_minutes = @ReminderIntervalMinutes,
    updated_at = @UpdatedAt
WHERE id = @Id
  AND deleted_at IS NULL;",
                new List<NpgsqlParameter>
                {
                    new NpgsqlParameter("@Id", existing.Id),
                    new NpgsqlParameter("@RevalidationMode", (int)policy.RevalidationMode),
                    new NpgsqlParameter("@ValidationTtlMinutes", (object?)policy.ValidationTtlMinutes ?? DBNull.Value),
                    new NpgsqlParameter("@RefreshSkewMinutes", (object?)policy.RefreshSkewMinutes ?? DBNull.Value),
                    new NpgsqlParameter("@GracePeriodMinutes", (object?)policy.GracePeriodMinutes ?? DBNull.Value),
                    new NpgsqlParameter("@ReminderIntervalMinutes", (object?)policy.ReminderIntervalMinutes ?? DBNull.Value),
                    new NpgsqlParameter("@UpdatedAt", DateTime.UtcNow)
                });

            // Re-reads the row so the caller gets the stored state after the update.
            return FindByIdProduct(policy.IdProduct) ?? throw new InvalidOperationException("Failed to load product hub license policy after update.");
        }
    }
}
