using System.Text.Json.Nodes;

namespace Models
{
    /// <summary>
    /// A customer's subscription to a product. The licence and data payloads are free-form JSON,
    /// stored as text.
    /// </summary>
    public class Subscription
    {
        public Guid Id { get; set; }
        public Guid IdProduct { get; set; }
        public string? ExternalId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int SuspensionStatus { get; set; }
        public bool AutoRenewal { get; set; }
        public JsonObject? SubscriptionLicense { get; set; }
        public JsonObject? SubscriptionData { get; set; }
        public DateTime? DeletedAt { get; set; }
    }
}
