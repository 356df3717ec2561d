using System.Text.Json;
using System.Text.Json.Nodes;
using DBMS;
using Models;
using Utils;

// Writes a product with its licence fields and hub policy, a user and a subscription, signs the
// user in, and prints what the repositories return.
var connectionString = Environment.GetEnvironmentVariable("CATALOGUE_CONNECTION_STRING")
    ?? throw new InvalidOperationException("Set CATALOGUE_CONNECTION_STRING, or run through scripts/with-postgres.sh.");

var database = new CatalogueDatabase();
// Repositories refuse every call until OpenConnection has run, and on an empty database it also
// creates the schema, so it must come first.
database.OpenConnection(connectionString);

var products = new ProductRepository(database);
// The later FindBySlug("field-planner") lookup depends on the slug stored here.
var idProduct = products.Add(new Product { Name = "Field Planner", Slug = ProductSlugHelper.NormalizeSlug("Field Planner"), UsesClientSeats = true });
// A field without FieldKey gets a key derived from its name; the tests show " Zone Name " becoming
// "zone-name".
var fields = new ProductCustomLicenseFieldRepository(database).ReplaceAll(idProduct,
[
    new SaveProductCustomLicenseFieldItemRequest { Name = "Max Seats" },
    new SaveProductCustomLicenseFieldItemRequest { Name = "Region", FieldKey = "region_code" },
]);
var policy = new ProductHubLicensePolicyRepository(database).Save(new ProductHubLicensePolicy
{
    IdProduct = idProduct,
    RevalidationMode = HubRevalidationMode.Periodic,
    ValidationTtlMinutes = 1440,
});

var users = new UserRepository(database);
var idUser = users.Add("owner@example.test", "correct horse", null);
var subscriptions = new SubscriptionRepository(database);
// Passing idUser makes that user SuperAdmin on the new subscription, which is the grant that
// ListByUser prints below.
var idSubscription = subscriptions.Add(new Subscription
{
    IdProduct = idProduct,
    ExternalId = "order-1001",
    StartDate = DateTime.UtcNow,
    AutoRenewal = true,
    SubscriptionLicense = new JsonObject { ["seats"] = 5 },
}, idUser);
// Returns the user id on success and null on any failure, and stamps last login, address and
// signature.
var signedIn = users.ValidatePassword("owner@example.test", "correct horse", "127.0.0.1", "example");

var options = new JsonSerializerOptions { WriteIndented = true };
Console.WriteLine(JsonSerializer.Serialize(new
{
    product = products.FindBySlug("field-planner"),
    fields,
    policy,
    subscription = subscriptions.Get(idSubscription),
    access = new UserAccessRepository(database).ListByUser(idUser),
    signedIn,
    user = users.Get(idUser),
}, options));
