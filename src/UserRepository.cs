/*
 * Keeps user accounts in the "user" table: creation, profile data, password hashes through
 * PasswordHasher, two-factor and password recovery secrets, and login with a lockout policy.
 * ValidatePassword drives login. It clears an expired lockout, refuses accounts at the failure
 * limit, verifies the hash and counts failures. On success it records signature, IP and time, and
 * rehashes the password when the hasher asks for it. Get, List and FindByEmail do not select the
 * password; only the private GetStoredPassword reads it. Every query ignores rows with a non-null
 * deleted_at, and Delete only sets that column.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Models;
using Npgsql;
using Utils;

namespace DBMS
{
    public sealed class UserRepository : CatalogueRepository
    {
        /// <summary>
        /// Number of failures that locks an account, and the minutes after the last failure before
        /// ValidatePassword resets the count.
        /// </summary>
        public const int AccountPolicyLockoutAttempts = 10;
        public const int AccountPolicyLockoutMinutes = 5;

        public UserRepository(PostgreSQL database) : base(database)
        {
        }

        internal static void EnsureSchema(PostgreSQL database)
        {
        }

        /// <summary>
        /// Creates an account and returns its id. A non-empty password is stored as its hash, while
        /// a null or empty one stores the literal --FIRSTACCESS-- marker unhashed. A null userData
        /// is written as an empty string, not SQL NULL, unlike Patch.
        /// </summary>
        public Guid Add(string email, string password, UserData? userData)
        {
            if (!string.IsNullOrEmpty(password))
                password = PasswordHasher.Hash(password);
            else
                password = "--FIRSTACCESS--";

            var userDataJson = userData is not null
                ? JsonSerializer.Serialize(userData)
                : string.Empty;

            var id = Guid.NewGuid();
            const string sql = """

                INSERT INTO "user" (id, email, password, user_data)
                VALUES (@Id, @Email, @Password, @UserData);
                """;

            var rowsAffected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@Email", email),
                new NpgsqlParameter("@Password", password),
                new NpgsqlParameter("@UserData", userDataJson),
            ]);

            if (rowsAffected == 0)
                throw new InvalidOperationException("User not created.");

            return id;
        }

        /// <summary>
        /// Replaces user_data with the given text as is, without JSON serialization here; null sets
        /// SQL NULL. Throws when no live user has the id.
        /// </summary>
        public void Patch(Guid id, string? userData)
        {
            const string sql = """

                UPDATE "user"
                SET user_data = @UserData
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            var rowsAffected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@UserData", userData ?? (object)DBNull.Value),
            ]);

            if (rowsAffected == 0)
                throw new InvalidOperationException("User not updated.");
        }

        public bool Delete(Guid id)
        {
            const string sql = """

                UPDATE "user"
                SET deleted_at = NOW()
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            int affected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
            ]);

            return affected > 0;
        }

        public User? Get(Guid id)
        {
            const string sql = """

                SELECT id,
                       email,
                       login_attempts,
                       last_login_failed,
                       last_login,
                       signature,
                       user_data
                FROM "user"
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            return Database.ExecuteDataRow<User>(sql,
            [
                new NpgsqlParameter("@Id", id),
            ]);
        }

        /// <summary>
        /// Same projection as Get minus signature, in no set order.
        /// </summary>
        public List<User> List()
        {
            const string sql = """

                SELECT id,
                       email,
                       login_attempts,
                       last_login_failed,
                       last_login,
                       user_data
                FROM "user"
                WHERE deleted_at IS NULL;
                """;

            return Database.ExecuteDataTable<User>(sql);
        }

        public User? FindByEmail(string email)
        {
            const string sql = """

                SELECT id,
                       email,
                       login_attempts,
                       last_login_failed,
                       last_login,
                       signature,
                       user_data
                FROM "user"
                WHERE email = @Email AND deleted_at IS NULL;
                """;

            return Database.ExecuteDataRow<User>(sql,
            [
                new NpgsqlParameter("@Email", email),
            ]);
        }

        /// <summary>
        /// Changes a password after checking the old one. When the stored value is the literal
        /// SYSTEM, the old password is not verified. A missing or deleted user returns false before
        /// any hashing.
        /// </summary>
        public bool UpdatePassword(Guid id, string oldPassword, string newPassword)
        {
            var storedPassword = GetStoredPassword(id);

            if (storedPassword is null)
                return false;

            if (storedPassword != "SYSTEM")
                if (!PasswordHasher.Verify(storedPassword, oldPassword, out _))
                    return false;

            var newHash = PasswordHasher.Hash(newPassword);

            const string sql = """

                UPDATE "user"
                SET password = @Password
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            var affected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@Password", newHash),
            ]);

            return affected > 0;
        }

        /// <summary>
        /// Sets a new password without checking the old one; returns false when no live user has
        /// the id.
        /// </summary>
        public bool UpdatePassword(Guid id, string newPassword)
        {
            var newHash = PasswordHasher.Hash(newPassword);

            const string sql = """

                UPDATE "user"
                SET password = @Password
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            var affected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@Password", newHash),
            ]);

            return affected > 0;
        }

        /// <summary>
        /// Stores the two-factor secret as given, overwriting any earlier one; throws when no live
        /// user matches.
        /// </summary>
        public void SetTwoFA(Guid id, string twoFASecret)
        {
            const string sql = """

                UPDATE "user"
                SET two_fa_secret = @TwoFASecret
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            var rowsAffected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@TwoFASecret", twoFASecret),
            ]);

            if (rowsAffected == 0)
                throw new InvalidOperationException("Two-factor secret not updated.");
        }

        public string? GetTwoFA(Guid id)
        {
            const string sql = """

                SELECT two_fa_secret
                FROM "user"
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            return Database.ExecuteScalarString(sql,
            [
                new NpgsqlParameter("@Id", id),
            ]);
        }

        public string? GetPasswordRecoverySecret(Guid id)
        {
            const string sql = """

                SELECT password_recovery_secret
                FROM "user"
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            return Database.ExecuteScalarString(sql,
            [
                new NpgsqlParameter("@Id", id),
            ]);
        }

        public void SetPasswordRecoverySecret(Guid id, string secret)
        {
            if (string.IsNullOrWhiteSpace(secret))
                throw new ArgumentException("secret is required", nameof(secret));

            const string sql = """

                UPDATE "user"
                SET password_recovery_secret = @Secret
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            var rowsAffected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
                new NpgsqlParameter("@Secret", secret),
            ]);

            if (rowsAffected == 0)
                throw new InvalidOperationException("Password recovery secret not updated.");
        }

        /// <summary>
        /// Returns the stored recovery secret, or, when it is null or empty, creates one, saves it
        /// and returns it. Repeated calls therefore give the same value until the column is
        /// changed.
        /// </summary>
        public string EnsurePasswordRecoverySecret(Guid id)
        {
            var existing = GetPasswordRecoverySecret(id);

            if (!string.IsNullOrEmpty(existing))
                return existing;

            var secret = GeneratePasswordRecoverySecret();
            SetPasswordRecoverySecret(id, secret);

            return secret;
        }

        private static string GeneratePasswordRecoverySecret()
        {
            // 20 random bytes are 160 bits, which Base32 turns into exactly 32 characters with no
            // leftover bits.
            Span<byte> bytes = stackalloc byte[20];
            RandomNumberGenerator.Fill(bytes);

            return Base32Encode(bytes);
        }

        /// <summary>
        /// Packs bits into 5-bit groups and maps each group to alphabet. buffer takes in bytes from
        /// the right while bitsRemaining counts the unread low bits; left shifts push older bits
        /// out of the int, which does no harm because only those low bits are read. A final partial
        /// group is padded with zero bits on the right, and no = padding is added. Example: one
        /// byte 0xFF gives index 31, '7', then the 3 leftover bits 111 become 11100, index 28, '4',
        /// so the result is "74".
        /// </summary>
        private static string Base32Encode(ReadOnlySpan<byte> data)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            // Capacity is the output length rounded up: 20 bytes give (160 + 4) / 5 = 32.
            var result = new StringBuilder((data.Length * 8 + 4) / 5);
            var buffer = 0;
            var bitsRemaining = 0;

            foreach (var b in data)
            {
                buffer = (buffer << 8) | b;
                bitsRemaining += 8;

                while (bitsRemaining >= 5)
                {
                    result.Append(alphabet[(buffer >> (bitsRemaining - 5)) & 0x1f]);
                    bitsRemaining -= 5;
                }
            }

            if (bitsRemaining > 0)
                result.Append(alphabet[(buffer << (5 - bitsRemaining)) & 0x1f]);

            return result.ToString();
        }

        /// <summary>
        /// Returns the user's id on a correct password, or null for an unknown email, a locked
        /// account, a missing stored value or a wrong password, without saying which.
        /// </summary>
        public Guid? ValidatePassword(string email, string password, string clientIPAddress, string signature)
        {
            // Runs first so an expired lockout is lifted before the count is read. After a 10th
            // failure at minute 0, a call at minute 3 still sees 10 and is refused, while a call
            // at minute 6 resets the count to 0 and goes on. A null last_login_failed makes the
            // comparison null, so the count is not reset.
            Database.ExecuteNonQuery("""

                UPDATE "user"
                SET login_attempts = 0
                WHERE email = @Email
                  AND deleted_at IS NULL
                  AND NOW() > last_login_failed + (@LockoutMinutes * INTERVAL '1 minute');
                """,
            [
                new NpgsqlParameter("@Email", email),
                new NpgsqlParameter("@LockoutMinutes", AccountPolicyLockoutMinutes),
            ]);

            var user = Database.ExecuteDataRow<User>("""

                SELECT id,
                       login_attempts
                FROM "user"
                WHERE email = @Email AND deleted_at IS NULL;
                """,
            [
                new NpgsqlParameter("@Email", email),
            ]);

            if (user is null)
                return null;

            // Locked accounts are refused before the password is checked, and the failure counter
            // is not raised.
            if (user.LoginAttempts >= AccountPolicyLockoutAttempts)
                return null;

            var storedPassword = GetStoredPassword(user.Id);

            if (storedPassword is null)
                return null;

            if (!PasswordHasher.Verify(storedPassword, password, out bool needsRehash))
            {
                // Each wrong password adds one to the count and restarts the lockout window from
                // now.
                Database.ExecuteNonQuery("""

                    UPDATE "user"
                    SET login_attempts = login_attempts + 1,
                        last_login_failed = NOW()
                    WHERE email = @Email AND deleted_at IS NULL;
                    """,
                [
                    new NpgsqlParameter("@Email", email),
                ]);

                return null;
            }

            // Ends in a comma so it can sit before last_login in the SET list, and is empty when
            // no rehash is needed. BuildLoginSuccessParameters adds @Password only in that same
            // case, which keeps the parameters in step with the SQL.
            var rehashPasswordClause = needsRehash ? "password = @Password," : string.Empty;

            // login_attempts is not cleared on success here; ResetLoginState sets it to 0.
            Database.ExecuteNonQuery($"""

                UPDATE "user"
                SET {rehashPasswordClause}
                    last_login = NOW(),
                    signature = @Signature,
                    last_access_ip_address = @LastAccessIPAddress
                WHERE email = @Email AND deleted_at IS NULL;
                """,
                BuildLoginSuccessParameters(email, signature, clientIPAddress, needsRehash, password));

            return user.Id;
        }

        /// <summary>
        /// Stamps last_login and clears the failure count for a live user; throws when none
        /// matches.
        /// </summary>
        public void ResetLoginState(Guid id)
        {
            const string sql = """

                UPDATE "user"
                SET last_login = NOW(),
                    login_attempts = 0
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            int rowsAffected = Database.ExecuteNonQuery(sql,
            [
                new NpgsqlParameter("@Id", id),
            ]);

            if (rowsAffected == 0)
                throw new InvalidOperationException("Last login not updated.");
        }

        /// <summary>
        /// Reads the stored hash or marker for a live user; callers treat null as no usable
        /// account.
        /// </summary>
        private string? GetStoredPassword(Guid id)
        {
            const string sql = """

                SELECT password
                FROM "user"
                WHERE id = @Id AND deleted_at IS NULL;
                """;

            return Database.ExecuteScalarString(sql,
            [
                new NpgsqlParameter("@Id", id),
            ]);
        }

        private List<NpgsqlParameter> BuildLoginSuccessParameters(string email, string signature, string clientIPAddress, bool needsRehash, string plainPassword)
        {
            var parameters = new List<NpgsqlParameter>
            {
                new("@Email", email),
                new("@Signature", signature),
                new("@LastAccessIPAddress", clientIPAddress),
            };

            if (needsRehash)
                parameters.Add(new NpgsqlParameter("@Password", PasswordHasher.Hash(plainPassword)));

            return parameters;
        }
    }
}
