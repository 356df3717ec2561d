/*
 * Stores the custom license fields of each product as rows that are soft-deleted instead of
 * removed. A listing returns only active rows, ordered by sort_order and then name. ReplaceAll
 * soft-deletes every active row of the product, inserts the new list with positions as sort
 * orders, and then reads the result back through the listing.
 */
using Models;
using Npgsql;

namespace DBMS
{
    public sealed class ProductCustomLicenseFieldRepository : CatalogueRepository
    {
        private const string SelectColumns = @"id,
id_product,
name,
field_key,
sort_order,
deleted_at";

        public ProductCustomLicenseFieldRepository(PostgreSQL database)
            : base(database)
        {
        }

        public IReadOnlyList<ProductCustomLicenseField> ListByProduct(Guid idProduct)
        {
            return Database.ExecuteDataTable<ProductCustomLicenseField>(
                $@"SELECT {SelectColumns}
FROM product_custom_license_field
WHERE id_product = @IdProduct AND deleted_at IS NULL
ORDER BY sort_order, name;",
                new List<NpgsqlParameter>
                {
                    new NpgsqlParameter("@IdProduct", idProduct)
                });
        }

        /// <summary>Replaces all active field rows for the product.</summary>
        public IReadOnlyList<ProductCustomLicenseField> ReplaceAll(Guid idProduct, IReadOnlyList<SaveProductCustomLicenseFieldItemRequest> fields)
        {
            // Each statement runs through the shared helpers. Without an active transaction each
            // one commits on its own connection, so an insert that fails midway leaves the earlier
            // soft-deletes and inserts in place.
            Database.ExecuteNonQuery(
                @"UPDATE product_custom_license_field
SET deleted_at = NOW() AT TIME ZONE 'UTC'
WHERE id_product = @IdProduct AND deleted_at IS NULL;",
                new List<NpgsqlParameter>
                {
                    new NpgsqlParameter("@IdProduct", idProduct)
                });

            for (var index = 0; index < fields.Count; index++)
            {
                var item = fields[index];
                var fieldKey = item.ResolveFieldKey();

                // The sort order is the item's position in the list, so the third item gets 2. The
                // name is trimmed of surrounding whitespace before it is stored. An empty list
                // leaves the product with no active fields.
                Database.ExecuteNonQuery(
                    @"INSERT INTO product_custom_license_field (id, id_product, name, field_key, sort_order)
VALUES (@Id, @IdProduct, @Name, @FieldKey, @SortOrder);",
                    new List<NpgsqlParameter>
                    {
                        new NpgsqlParameter("@Id", Guid.NewGuid()),
                        new NpgsqlParameter("@IdProduct", idProduct),
                        new NpgsqlParameter("@Name", item.Name.Trim()),
                        new NpgsqlParameter("@FieldKey", fieldKey),
                        new NpgsqlParameter("@SortOrder", index)
                    });
            }

            return ListByProduct(idProduct);
        }
    }
}
