namespace Models
{
    /// <summary>
    /// How a product's licences are revalidated against the hub; one live policy per product.
    /// </summary>
    public class ProductHubLicensePolicy
    {
        public Guid Id { get; set; }
        public Guid IdProduct { get; set; }
        public HubRevalidationMode RevalidationMode { get; set; }
        public int? ValidationTtlMinutes { get; set; }
        public int? RefreshSkewMinutes { get; set; }
        public int? GracePeriodMinutes { get; set; }
        public int? ReminderIntervalMinutes { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
    }
}
