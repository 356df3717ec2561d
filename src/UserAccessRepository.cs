/*
 * Manages user_access rows that link a user to a subscription with an AccessLevel, keyed by the
 * pair (id_user, id_subscription). Rows are soft deleted, and Save revives a deleted pair instead
 * of adding a second row. The list queries join user and subscription, so entries whose user or
 * subscription is deleted are dropped, and each entry carries the user's email.
 */
using Models;
using Npgsql;

namespace DBMS
{
    public sealed class UserAccessRepository : CatalogueRepository
    {
        public UserAccessRepository(PostgreSQL database) : base(database)
        {
        }

        /// <summary>
        /// Reads the stored integer and casts it to AccessLevel; when no live row matches, it
        /// throws InvalidOperationException instead of returning a default.
        /// </summary>
        public AccessLevel GetAccessLevel(Guid idUser, Guid idSubscription)
        {
            const string sql = """

                SELECT access_level
                FROM user_access
                WHERE id_user = @IdUser
                  AND id_subscription = @IdSubscription
                  AND deleted_at IS NULL;
                """;

            long? result = Database.ExecuteScalarLong(sql,
            [
                new NpgsqlParameter("@IdUser", idUser),
                new NpgsqlParameter("@IdSubscription", idSubscription),
            ]);

            return !result.HasValue ? throw new InvalidOperationException("Access level not found.") : (AccessLevel)result.Value;
        }

        public void Save(Guid idUser, Guid idSubscription, AccessLevel accessLevel)
        {
            // Upsert: ON CONFLICT on (id_user, id_subscription) needs a unique constraint over
            // that pair. An existing row, deleted or not, gets the new level and has deleted_at
            // cleared, so Save both changes a level and restores a removed grant.
            const string sql = """

                INSERT INTO user_access (id_user, id_subscription, access_level, deleted_at)
                VALUES (@IdUser, @IdSubscription, @AccessLevel, NULL)
                ON CONFLICT (id_user, id_subscription) DO UPDATE SET
                    access_level = EXCLUDED.access_level,
                    deleted_at = NULL;
                """;

            int affected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@IdUser", idUser),
                new NpgsqlParameter("@IdSubscription", idSubscription),
                new NpgsqlParameter("@AccessLevel", (int)accessLevel),
            ]);

            // A successful upsert reports one affected row, so zero is raised as an error instead
            // of being returned.
            if (affected == 0)
                throw new InvalidOperationException("Access level not saved.");
        }

        public List<UserAccess> ListByUser(Guid idUser)
        {
            const string sql = """

                SELECT
                    u.email,
                    ua.id_user,
                    ua.id_subscription,
                    ua.access_level
                FROM user_access ua
                JOIN "user" u ON ua.id_user = u.id AND u.deleted_at IS NULL
                JOIN subscription s ON ua.id_subscription = s.id AND s.deleted_at IS NULL
                WHERE ua.id_user = @IdUser AND ua.deleted_at IS NULL;
                """;

            return Database.ExecuteDataTable<UserAccess>(sql,
            [
                new NpgsqlParameter("@IdUser", idUser),
            ]);
        }

        public List<UserAccess> ListBySubscription(Guid idSubscription)
        {
            const string sql = """

                SELECT
                    u.email,
                    ua.id_user,
                    ua.id_subscription,
                    ua.access_level
                FROM user_access ua
                JOIN "user" u ON ua.id_user = u.id AND u.deleted_at IS NULL
                JOIN subscription s ON ua.id_subscription = s.id AND s.deleted_at IS NULL
                WHERE ua.id_subscription = @IdSubscription AND ua.deleted_at IS NULL;
                """;

            return Database.ExecuteDataTable<UserAccess>(sql,
            [
                new NpgsqlParameter("@IdSubscription", idSubscription),
            ]);
        }

        /// <summary>
        /// Soft delete of one grant; returns false when the pair has no live row. A later Save on
        /// the same pair brings it back.
        /// </summary>
        public bool Delete(Guid idUser, Guid idSubscription)
        {
            const string sql = """

                UPDATE user_access
                SET deleted_at = NOW()
                WHERE id_user = @IdUser
                  AND id_subscription = @IdSubscription
                  AND deleted_at IS NULL;
                """;

            int affected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@IdUser", idUser),
                new NpgsqlParameter("@IdSubscription", idSubscription),
            ]);

            return affected > 0;
        }
    }
}
