namespace Models
{
    /// <summary>
    /// A user's grant on a subscription, with the user's email.
    /// </summary>
    public class UserAccess
    {
        public string Email { get; set; } = string.Empty;
        public Guid IdUser { get; set; }
        public Guid IdSubscription { get; set; }
        public AccessLevel AccessLevel { get; set; }
    }
}
