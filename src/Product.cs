namespace Models
{
    /// <summary>
    /// A catalogue product; the slug is stored in the form ProductSlugHelper.NormalizeSlug gives.
    /// </summary>
    public class Product
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
        public bool UsesClientSeats { get; set; }
        public bool UsesHubRevalidation { get; set; }
        public Guid? IconId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
    }
}
