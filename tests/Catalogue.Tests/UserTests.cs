using System.Text.Json;
using System.Text.RegularExpressions;
using DBMS;
using Models;
using Utils;

namespace Catalogue.Tests
{
    public class UserTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test opens its own connection.
        /// </summary>
        private readonly CatalogueDatabase _database = TestDatabase.Open();
        private readonly UserRepository _users;

        public UserTests()
        {
            _users = new UserRepository(_database);
        }

        [Fact]
        public void Users_AddGetFindListPatchAndSoftDelete()
        {
            var email = TestDatabase.UniqueEmail();
            var userData = JsonSerializer.Deserialize<UserData>("""{"name":"Ada","prefs":{"theme":"dark"}}""");
            var id = _users.Add(email, "secret", userData);
            // Add accepts an empty password. Below, the literal "--FIRSTACCESS--" must not sign
            // such an account in.
            var firstAccess = _users.Add(TestDatabase.UniqueEmail(), string.Empty, null);

            var user = _users.Get(id)!;
            Assert.Equal(email, user.Email);
            // UserData round-trips to the same JSON text, with property order kept.
            Assert.Equal("""{"name":"Ada","prefs":{"theme":"dark"}}""", JsonSerializer.Serialize(user.UserData));
            Assert.Equal(id, _users.FindByEmail(email)?.Id);
            Assert.Contains(_users.List(), u => u.Id == id && u.UserData != null);
            // User exposes no password or secret property, so StoredPassword reads the hash with
            // raw SQL.
            Assert.DoesNotContain(typeof(User).GetProperties(), p => p.Name.Contains("Password") || p.Name.Contains("Secret"));
            Assert.StartsWith("pbkdf2-sha256$", StoredPassword(id));
            // An unknown email yields null, not an exception.
            Assert.Null(_users.ValidatePassword(TestDatabase.UniqueEmail(), "secret", "127.0.0.1", "sig"));
            Assert.Null(_users.ValidatePassword(_users.Get(firstAccess)!.Email, "--FIRSTACCESS--", "127.0.0.1", "sig"));

            // Patch replaces the whole UserData, so "prefs" is gone afterwards.
            _users.Patch(id, """{"name":"Grace"}""");
            Assert.Equal("""{"name":"Grace"}""", JsonSerializer.Serialize(_users.Get(id)!.UserData));

            Assert.True(_users.Delete(id));
            Assert.False(_users.Delete(id));
            Assert.Null(_users.Get(id));
            Assert.Null(_users.FindByEmail(email));
            // Patching a deleted user throws.
            Assert.Throws<InvalidOperationException>(() => _users.Patch(id, "{}"));
        }

        [Fact]
        public void ValidatePassword_StampsSuccessAndLocksAfterTenFailures()
        {
            var email = TestDatabase.UniqueEmail();
            var id = _users.Add(email, "right", null);

            Assert.Equal(id, _users.ValidatePassword(email, "right", "127.0.0.1", "device-1"));
            var user = _users.Get(id)!;
            Assert.NotNull(user.LastLogin);
            Assert.Equal("device-1", user.Signature);
            Assert.Equal(1, TestDatabase.Count(_database, """SELECT COUNT(*) FROM "user" WHERE id = @Id AND last_access_ip_address = '127.0.0.1';""", ("@Id", id)));

            // AccountPolicyLockoutAttempts is 10, as the count asserted below confirms.
            for (var attempt = 0; attempt < UserRepository.AccountPolicyLockoutAttempts; attempt++)
            {
                Assert.Null(_users.ValidatePassword(email, "wrong", "127.0.0.1", "device-1"));
            }

            Assert.Equal(10, _users.Get(id)!.LoginAttempts);
            Assert.NotNull(_users.Get(id)!.LastLoginFailed);
            // After ten failures, even the right password is refused.
            Assert.Null(_users.ValidatePassword(email, "right", "127.0.0.1", "device-1"));

            // Moving the last failure 6 minutes back ends the lockout, and the next success resets
            // the counter to 0.
            TestDatabase.Execute(_database, """UPDATE "user" SET last_login_failed = last_login_failed - INTERVAL '6 minutes' WHERE id = @Id;""", ("@Id", id));
            Assert.Equal(id, _users.ValidatePassword(email, "right", "127.0.0.1", "device-1"));
            Assert.Equal(0, _users.Get(id)!.LoginAttempts);

            Assert.Null(_users.ValidatePassword(email, "wrong", "127.0.0.1", "device-1"));
            // ResetLoginState clears the counter, and it throws for an id with no user.
            _users.ResetLoginState(id);
            Assert.Equal(0, _users.Get(id)!.LoginAttempts);
            Assert.Throws<InvalidOperationException>(() => _users.ResetLoginState(Guid.NewGuid()));
        }

        [Fact]
        public void ValidatePassword_RehashesOutdatedHash()
        {
            var email = TestDatabase.UniqueEmail();
            var id = _users.Add(email, "first", null);
            // A hash with 1000 iterations; a successful login rewrites it with 600000, and the new
            // hash still verifies.
            TestDatabase.Execute(_database, """UPDATE "user" SET password = @Password WHERE id = @Id;""", ("@Id", id), ("@Password", PasswordHasher.Hash("old", 1000)));

            Assert.Equal(id, _users.ValidatePassword(email, "old", "127.0.0.1", "sig"));
            Assert.StartsWith("pbkdf2-sha256$600000$", StoredPassword(id));
            Assert.Equal(id, _users.ValidatePassword(email, "old", "127.0.0.1", "sig"));
        }

        [Fact]
        public void UpdatePassword_ChecksOldPasswordUnlessSystem()
        {
            var email = TestDatabase.UniqueEmail();
            var id = _users.Add(email, "first", null);

            // A wrong old password and an unknown id both return false.
            Assert.False(_users.UpdatePassword(id, "wrong", "second"));
            Assert.True(_users.UpdatePassword(id, "first", "second"));
            Assert.Equal(id, _users.ValidatePassword(email, "second", "127.0.0.1", "sig"));
            Assert.False(_users.UpdatePassword(Guid.NewGuid(), "first", "second"));

            // With 'SYSTEM' stored as the password, the old-password check is skipped.
            TestDatabase.Execute(_database, """UPDATE "user" SET password = 'SYSTEM' WHERE id = @Id;""", ("@Id", id));
            Assert.True(_users.UpdatePassword(id, "anything", "third"));
            Assert.Equal(id, _users.ValidatePassword(email, "third", "127.0.0.1", "sig"));

            // The overload without an old password sets the new one unconditionally.
            Assert.True(_users.UpdatePassword(id, "fourth"));
            Assert.Null(_users.ValidatePassword(email, "third", "127.0.0.1", "sig"));
            Assert.Equal(id, _users.ValidatePassword(email, "fourth", "127.0.0.1", "sig"));
        }

        [Fact]
        public void Secrets_TwoFactorAndPasswordRecovery()
        {
            var id = _users.Add(TestDatabase.UniqueEmail(), "pw", null);

            _users.SetTwoFA(id, "TWOFA");
            Assert.Equal("TWOFA", _users.GetTwoFA(id));
            // Setting 2FA for an unknown id throws.
            Assert.Throws<InvalidOperationException>(() => _users.SetTwoFA(Guid.NewGuid(), "TWOFA"));

            var ensured = _users.EnsurePasswordRecoverySecret(id);
            // The secret is 32 characters from A–Z and 2–7, and later Ensure calls return the same
            // value.
            Assert.Matches(new Regex("^[A-Z2-7]{32}$"), ensured);
            Assert.Equal(ensured, _users.EnsurePasswordRecoverySecret(id));
            Assert.Equal(ensured, _users.GetPasswordRecoverySecret(id));

            // A whitespace-only secret is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => _users.SetPasswordRecoverySecret(id, "  "));
            _users.SetPasswordRecoverySecret(id, "RECOVERY");
            Assert.Equal("RECOVERY", _users.GetPasswordRecoverySecret(id));
        }

        private string? StoredPassword(Guid id)
        {
            return _database.ExecuteScalarString("""SELECT password FROM "user" WHERE id = @Id;""", [new Npgsql.NpgsqlParameter("@Id", id)]);
        }
    }
}
