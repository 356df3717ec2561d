/*
 * Stores subscriptions in the subscription table and, on creation, can also grant a user access to
 * the new row in the same command. Add and Update first rewrite StartDate and EndDate on the
 * passed object through PostgreSQL.NormalizeDateTimeForStorage, so the caller sees the stored
 * values afterwards. They serialize SubscriptionLicense (and, in Add, SubscriptionData) to JSON,
 * or send DBNull when it is null. Reads and changes only touch rows whose deleted_at is null, and
 * Delete sets that column instead of removing the row.
 */
using System.Text.Json;
using Models;
using Npgsql;

namespace DBMS
{
    public sealed class SubscriptionRepository : CatalogueRepository
    {
        public SubscriptionRepository(PostgreSQL database) : base(database)
        {
        }

        internal static void EnsureSchema(PostgreSQL database)
        {
        }

        public Guid Add(Subscription subscription, Guid? idUserSuperAdmin)
        {
            var id = Guid.NewGuid();
            // Normalization assigns back into subscription, so the argument itself is changed.
            // EndDate is optional and is only normalized when present.
            subscription.StartDate = PostgreSQL.NormalizeDateTimeForStorage(subscription.StartDate);
            if (subscription.EndDate.HasValue)
                subscription.EndDate = PostgreSQL.NormalizeDateTimeForStorage(subscription.EndDate.Value);

            // A null object becomes DBNull so the column is SQL NULL; anything else is stored as
            // the JSON text produced by JsonSerializer.
            var subscriptionDataJson = subscription.SubscriptionData is null
                ? (object)DBNull.Value
                : JsonSerializer.Serialize(subscription.SubscriptionData);
            var subscriptionLicenseJson = subscription.SubscriptionLicense is null
                ? (object)DBNull.Value
                : JsonSerializer.Serialize(subscription.SubscriptionLicense);

            if (idUserSuperAdmin != null)
            {
                // The second INSERT relies on the first having created the subscription row, which
                // the statement order provides.
                const string insertBoth = """
                    INSERT INTO subscription (
                        id,
                        id_product,
                        external_id,
                        start_date,
                        end_date,
                        suspension_status,
                        auto_renewal,
                        subscription_license,
                        subscription_data)
                    VALUES (
                        @Id,
                        @IdProduct,
                        @ExternalId,
                        @StartDate,
                        @EndDate,
                        @SuspensionStatus,
                        @AutoRenewal,
                        @SubscriptionLicense,
                        @SubscriptionData);
                    INSERT INTO user_access (id_user, id_subscription, access_level)
                    VALUES (@IdUser, @Id, 1);
                    """;

                // Same parameters as the single-insert branch, plus @IdUser for the access row; a
                // null EndDate is sent as DBNull.
                Database.ExecuteNonQuery(insertBoth,
                [
                    new NpgsqlParameter("@Id", id),
                    new NpgsqlParameter("@IdProduct", subscription.IdProduct),
                    new NpgsqlParameter("@ExternalId", subscription.ExternalId),
                    new NpgsqlParameter("@StartDate", subscription.StartDate),
                    new NpgsqlParameter("@EndDate", subscription.EndDate ?? (object)DBNull.Value),
                    new NpgsqlParameter("@SuspensionStatus", subscription.SuspensionStatus),
                    new NpgsqlParameter("@AutoRenewal", subscription.AutoRenewal),
                    new NpgsqlParameter("@SubscriptionLicense", subscriptionLicenseJson),
                    new NpgsqlParameter("@SubscriptionData", subscriptionDataJson),
                    new NpgsqlParameter("@IdUser", idUserSuperAdmin.Value),
                ]);
            }
            else
            {
                const string insert = """
                    INSERT INTO subscription (
                        id,
                        id_product,
                        external_id,
                        start_date,
                        end_date,
                        suspension_status,
                        auto_renewal,
                        subscription_license,
                        subscription_data)
                    VALUES (
                        @Id,
                        @IdProduct,
                        @ExternalId,
                        @StartDate,
                        @EndDate,
                        @SuspensionStatus,
                        @AutoRenewal,
                        @SubscriptionLicense,
                        @SubscriptionData);
                    """;

                Database.ExecuteNonQuery(insert,
                [
                    new NpgsqlParameter("@Id", id),
                    new NpgsqlParameter("@IdProduct", subscription.IdProduct),
                    new NpgsqlParameter("@ExternalId", subscription.ExternalId),
                    new NpgsqlParameter("@StartDate", subscription.StartDate),
                    new NpgsqlParameter("@EndDate", subscription.EndDate ?? (object)DBNull.Value),
                    new NpgsqlParameter("@SuspensionStatus", subscription.SuspensionStatus),
                    new NpgsqlParameter("@AutoRenewal", subscription.AutoRenewal),
                    new NpgsqlParameter("@SubscriptionLicense", subscriptionLicenseJson),
                    new NpgsqlParameter("@SubscriptionData", subscriptionDataJson),
                ]);
            }

            return id;
        }

        /// <summary>
        /// Soft delete that stamps deleted_at with NOW(); returns false if the id is unknown or
        /// already deleted. Rows in user_access are not changed here, but ListByUser and
        /// ListBySubscription in UserAccessRepository drop them through their join on live
        /// subscriptions.
        /// </summary>
        public bool Delete(Guid id)
        {
            const string sql = """

                UPDATE subscription
                SET deleted_at = NOW()
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            int affected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
            ]);

            return affected > 0;
        }

        public Subscription? Get(Guid id)
        {
            // SELECT * hands every column to ExecuteDataRow for mapping onto Subscription; a
            // deleted or unknown id matches no row.
            const string sql = """

                SELECT *
                FROM subscription
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            return Database.ExecuteDataRow<Subscription>(sql,
            [
                new NpgsqlParameter("@Id", id),
            ]);
        }

        /// <summary>
        /// Updates the editable fields of a live subscription. id_product and subscription_data are
        /// absent from the SET list, so they keep their stored values, while a null EndDate or
        /// SubscriptionLicense clears its column. Returns false when no live row has
        /// subscription.Id.
        /// </summary>
        public bool Update(Subscription subscription)
        {
            subscription.StartDate = PostgreSQL.NormalizeDateTimeForStorage(subscription.StartDate);
            if (subscription.EndDate.HasValue)
                subscription.EndDate = PostgreSQL.NormalizeDateTimeForStorage(subscription.EndDate.Value);

            var subscriptionLicenseJson = subscription.SubscriptionLicense is null
                ? (object)DBNull.Value
                : JsonSerializer.Serialize(subscription.SubscriptionLicense);

            const string sql = """

                UPDATE subscription
                SET
                    external_id = @ExternalId,
                    start_date = @StartDate,
                    end_date = @EndDate,
                    suspension_status = @SuspensionStatus,
                    auto_renewal = @AutoRenewal,
                    subscription_license = @SubscriptionLicense
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            int affected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", subscription.Id),
                new NpgsqlParameter("@ExternalId", subscription.ExternalId),
                new NpgsqlParameter("@StartDate", subscription.StartDate),
                new NpgsqlParameter("@EndDate", subscription.EndDate ?? (object)DBNull.Value),
                new NpgsqlParameter("@SuspensionStatus", subscription.SuspensionStatus),
                new NpgsqlParameter("@AutoRenewal", subscription.AutoRenewal),
                new NpgsqlParameter("@SubscriptionLicense", subscriptionLicenseJson),
            ]);

            return affected > 0;
        }

        /// <summary>
        /// Changes only external_id, leaving dates, status and JSON columns as they are; returns
        /// false when the id is unknown or deleted.
        /// </summary>
        public bool PatchExternalId(Guid id, string externalId)
        {
            const string sql = """

                UPDATE subscription
                SET external_id = @ExternalId
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            int affected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@ExternalId", externalId),
            ]);

            return affected > 0;
        }

        public List<Subscription> List()
        {
            // No ORDER BY, so rows come back in whatever order PostgreSQL returns them.
            const string sql = """

            SELECT *
            FROM subscription
            WHERE deleted_at IS NULL;
            """;

            return Database.ExecuteDataTable<Subscription>(sql);
        }
    }
}
