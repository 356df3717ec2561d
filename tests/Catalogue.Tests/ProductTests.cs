using DBMS;
using Models;

namespace Catalogue.Tests
{
    public class ProductTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test opens its own CatalogueDatabase
        /// on the shared, uncleaned server.
        /// </summary>
        private readonly CatalogueDatabase _database = TestDatabase.Open();

        [Fact]
        public void Products_AddFindUpdateCountAndSoftDelete()
        {
            var products = new ProductRepository(_database);
            var subscriptions = new SubscriptionRepository(_database);
            // The random key keeps these rows apart from rows left by other runs in the shared
            // database.
            var key = Guid.NewGuid().ToString("N");
            var idB = products.Add(new Product { Name = $"{key} B", Slug = $"prod-{key}", UsesClientSeats = true });
            var idA = products.Add(new Product { Name = $"{key} A", Slug = $"other-{key}" });

            // FindBySlug normalises its input: spaces are trimmed, case is lowered, "_" becomes
            // "-" and "!" is dropped, so "  PROD_ABC!! " finds "prod-abc".
            var found = products.FindBySlug($"  PROD_{key.ToUpperInvariant()}!! ");
            Assert.Equal(idB, found?.Id);
            Assert.True(found!.UsesClientSeats);
            Assert.Equal(found.CreatedAt, found.UpdatedAt);
            Assert.True(products.ExistsBySlug($"prod-{key}"));
            // The second argument excludes that id from the check, so a product does not clash
            // with its own slug.
            Assert.False(products.ExistsBySlug($"prod-{key}", idB));
            Assert.True(products.ExistsBySlug($"prod-{key}", idA));

            found.Name = $"{key} C";
            // Update ignores the slug; the stored slug stays unchanged.
            found.Slug = "changed";
            found.UsesHubRevalidation = true;
            Assert.True(products.Update(found));
            var updated = products.Get(idB)!;
            Assert.Equal($"prod-{key}", updated.Slug);
            Assert.True(updated.UsesHubRevalidation);
            // idA was added after idB but comes first, because the list is ordered by name: "A"
            // sorts before the renamed "C".
            Assert.Equal(new[] { idA, idB }, products.List().Where(p => p.Name.StartsWith(key)).Select(p => p.Id));

            subscriptions.Add(new Subscription { IdProduct = idB, StartDate = DateTime.UtcNow }, null);
            // The deleted subscription is not counted, leaving 1.
            subscriptions.Delete(subscriptions.Add(new Subscription { IdProduct = idB, StartDate = DateTime.UtcNow }, null));
            Assert.Equal(1, products.CountSubscriptions(idB));

            Assert.True(products.Delete(idB));
            // Deleting a product that is already deleted returns false.
            Assert.False(products.Delete(idB));
            Assert.Null(products.Get(idB));
            Assert.Null(products.FindBySlug($"prod-{key}"));
            Assert.False(products.ExistsBySlug($"prod-{key}"));
            Assert.False(products.Update(updated));
            Assert.DoesNotContain(products.List(), p => p.Id == idB);
            // Delete only sets deleted_at; the row remains.
            Assert.Equal(1, TestDatabase.Count(_database, "SELECT COUNT(*) FROM product WHERE id = @Id AND deleted_at IS NOT NULL;", ("@Id", idB)));
        }

        [Fact]
        public void CustomLicenseFields_ReplaceAllKeepsOrderAndSoftDeletesEarlierRows()
        {
            var fields = new ProductCustomLicenseFieldRepository(_database);
            // No product row exists for this id; the field repository does not require one.
            var idProduct = Guid.NewGuid();
            fields.ReplaceAll(idProduct, [new SaveProductCustomLicenseFieldItemRequest { Name = "Old" }]);

            var saved = fields.ReplaceAll(idProduct,
            [
                new SaveProductCustomLicenseFieldItemRequest { Name = " Zone Name " },
                new SaveProductCustomLicenseFieldItemRequest { Name = "Area", FieldKey = " area_code " },
            ]);

            Assert.Equal(new[] { "Zone Name", "Area" }, saved.Select(f => f.Name));
            // Names are trimmed. A missing key is derived from the name ("Zone Name" becomes
            // "zone-name"), and a given key is trimmed but keeps its underscore.
            Assert.Equal(new[] { "zone-name", "area_code" }, saved.Select(f => f.FieldKey));
            // SortOrder is the position in the request list, starting at 0.
            Assert.Equal(new[] { 0, 1 }, saved.Select(f => f.SortOrder));
            Assert.Equal(saved.Select(f => f.Id), fields.ListByProduct(idProduct).Select(f => f.Id));
            // Exactly one deleted row: the "Old" field that ReplaceAll superseded.
            Assert.Equal(1, TestDatabase.Count(_database, "SELECT COUNT(*) FROM product_custom_license_field WHERE id_product = @Id AND deleted_at IS NOT NULL;", ("@Id", idProduct)));
        }

        [Fact]
        public void HubLicensePolicy_SaveInsertsThenUpdatesKeepingCreatedAt()
        {
            var policies = new ProductHubLicensePolicyRepository(_database);
            var idProduct = Guid.NewGuid();

            // RevalidationMode left unset defaults to Disabled.
            var inserted = policies.Save(new ProductHubLicensePolicy { IdProduct = idProduct, ValidationTtlMinutes = 60 });
            Assert.Equal(HubRevalidationMode.Disabled, inserted.RevalidationMode);
            Assert.Equal(inserted.CreatedAt, inserted.UpdatedAt);
            // The pause lets UpdatedAt differ measurably from the first save.
            Thread.Sleep(20);

            // Saving the same IdProduct again updates the existing row, keeping its Id and
            // CreatedAt.
            var updated = policies.Save(new ProductHubLicensePolicy
            {
                IdProduct = idProduct,
                RevalidationMode = HubRevalidationMode.Periodic,
                GracePeriodMinutes = 30,
            });

            Assert.Equal(inserted.Id, updated.Id);
            Assert.Equal(inserted.CreatedAt, updated.CreatedAt);
            Assert.True(updated.UpdatedAt > inserted.UpdatedAt);
            Assert.Equal(HubRevalidationMode.Periodic, policies.FindByIdProduct(idProduct)!.RevalidationMode);
            // Save replaces every column, so the omitted TTL becomes null instead of keeping 60.
            Assert.Null(updated.ValidationTtlMinutes);
            Assert.Equal(30, updated.GracePeriodMinutes);
            // There is at most one policy per product.
            Assert.Single(policies.List(), p => p.IdProduct == idProduct);
        }
    }
}
