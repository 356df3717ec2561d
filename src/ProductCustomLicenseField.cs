namespace Models
{
    /// <summary>
    /// A custom field that a product's licences carry, listed in SortOrder.
    /// </summary>
    public class ProductCustomLicenseField
    {
        public Guid Id { get; set; }
        public Guid IdProduct { get; set; }
        public string Name { get; set; } = string.Empty;
        public string FieldKey { get; set; } = string.Empty;
        public int SortOrder { get; set; }
        public DateTime? DeletedAt { get; set; }
    }
}
