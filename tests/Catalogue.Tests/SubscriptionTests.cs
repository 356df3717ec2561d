using System.Text.Json.Nodes;
using DBMS;
using Models;

namespace Catalogue.Tests
{
    public class SubscriptionTests
    {
        private readonly CatalogueDatabase _database = TestDatabase.Open();

        [Fact]
        public void Subscriptions_AddGetUpdatePatchAndSoftDelete()
        {
            var subscriptions = new SubscriptionRepository(_database);
            var access = new UserAccessRepository(_database);
            var idUser = new UserRepository(_database).Add(TestDatabase.UniqueEmail(), "pw", null);
            var idProduct = Guid.NewGuid();
            var subscription = new Subscription
            {
                IdProduct = idProduct,
                ExternalId = "ext-1",
                StartDate = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).AddTicks(1234),
                AutoRenewal = true,
                SubscriptionLicense = new JsonObject { ["seats"] = 5 },
                SubscriptionData = new JsonObject { ["note"] = "kept", ["tags"] = new JsonArray("a", "b") },
            };

            var id = subscriptions.Add(subscription, idUser);
            // With a null user, no access row is created.
            var withoutAdmin = subscriptions.Add(new Subscription { IdProduct = idProduct, StartDate = DateTime.UtcNow }, null);

            // The creator passed to Add becomes SuperAdmin on the subscription.
            Assert.Equal(AccessLevel.SuperAdmin, access.GetAccessLevel(idUser, id));
            Assert.Empty(access.ListBySubscription(withoutAdmin));
            var stored = subscriptions.Get(id)!;
            Assert.Equal(subscription.StartDate, stored.StartDate);
            Assert.Equal("ext-1", stored.ExternalId);
            Assert.Equal(5, (int)stored.SubscriptionLicense!["seats"]!);
            // The JSON round-trips with its text unchanged, including the nested array.
            Assert.Equal(subscription.SubscriptionData.ToJsonString(), stored.SubscriptionData!.ToJsonString());

            // Update ignores IdProduct and keeps the stored data when SubscriptionData is null,
            // but replaces the licence, suspension status and end date.
            stored.IdProduct = Guid.NewGuid();
            stored.SubscriptionData = null;
            stored.SubscriptionLicense = new JsonObject { ["seats"] = 9 };
            stored.SuspensionStatus = 2;
            stored.EndDate = stored.StartDate.AddYears(1);
            Assert.True(subscriptions.Update(stored));
            // PatchExternalId changes only the external id.
            Assert.True(subscriptions.PatchExternalId(id, "ext-2"));

            var updated = subscriptions.Get(id)!;
            Assert.Equal(idProduct, updated.IdProduct);
            Assert.Equal("kept", (string)updated.SubscriptionData!["note"]!);
            Assert.Equal(9, (int)updated.SubscriptionLicense!["seats"]!);
            Assert.Equal(2, updated.SuspensionStatus);
            Assert.Equal(stored.EndDate, updated.EndDate);
            Assert.Equal("ext-2", updated.ExternalId);
            Assert.Contains(subscriptions.List(), s => s.Id == id);

            Assert.True(subscriptions.Delete(id));
            // A second delete finds no live row and returns false.
            Assert.False(subscriptions.Delete(id));
            Assert.Null(subscriptions.Get(id));
            // Patching a deleted subscription returns false instead of throwing.
            Assert.False(subscriptions.PatchExternalId(id, "ext-3"));
            Assert.DoesNotContain(subscriptions.List(), s => s.Id == id);
        }

        [Fact]
        public void UserAccess_SaveListDeleteAndRevive()
        {
            var users = new UserRepository(_database);
            var subscriptions = new SubscriptionRepository(_database);
            var access = new UserAccessRepository(_database);
            var email = TestDatabase.UniqueEmail();
            var idUser = users.Add(email, "pw", null);
            var idSubscription = subscriptions.Add(new Subscription { IdProduct = Guid.NewGuid(), StartDate = DateTime.UtcNow }, null);

            // GetAccessLevel throws when no grant exists instead of returning a default level.
            Assert.Throws<InvalidOperationException>(() => access.GetAccessLevel(idUser, idSubscription));
            access.Save(idUser, idSubscription, AccessLevel.Admin);
            // A second Save overwrites the level instead of adding another row.
            access.Save(idUser, idSubscription, AccessLevel.User);
            Assert.Equal(AccessLevel.User, access.GetAccessLevel(idUser, idSubscription));

            var grant = Assert.Single(access.ListByUser(idUser));
            // ListByUser rows carry the user's email along with the grant.
            Assert.Equal((email, idSubscription, AccessLevel.User), (grant.Email, grant.IdSubscription, grant.AccessLevel));
            Assert.Equal(idUser, Assert.Single(access.ListBySubscription(idSubscription)).IdUser);

            Assert.True(access.Delete(idUser, idSubscription));
            Assert.False(access.Delete(idUser, idSubscription));
            Assert.Throws<InvalidOperationException>(() => access.GetAccessLevel(idUser, idSubscription));
            Assert.Empty(access.ListByUser(idUser));

            // Saving after a delete revives the grant with the new level.
            access.Save(idUser, idSubscription, AccessLevel.Admin);
            Assert.Equal(AccessLevel.Admin, access.GetAccessLevel(idUser, idSubscription));

            // Adding a subscription with idUser grants that user access, giving two grants.
            var otherSubscription = subscriptions.Add(new Subscription { IdProduct = Guid.NewGuid(), StartDate = DateTime.UtcNow }, idUser);
            Assert.Equal(2, access.ListByUser(idUser).Count);
            // Deleting a subscription removes its grants from both lists.
            subscriptions.Delete(otherSubscription);
            Assert.Single(access.ListByUser(idUser));
            Assert.Empty(access.ListBySubscription(otherSubscription));

            // Deleting the user hides its grants from the lists, yet GetAccessLevel still returns
            // the stored level.
            users.Delete(idUser);
            Assert.Empty(access.ListByUser(idUser));
            Assert.Empty(access.ListBySubscription(idSubscription));
            Assert.Equal(AccessLevel.Admin, access.GetAccessLevel(idUser, idSubscription));
        }
    }
}
