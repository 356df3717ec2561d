namespace Models
{
    /// <summary>
    /// A user's level on a subscription, stored as an integer.
    /// </summary>
    public enum AccessLevel
    {
        /// <summary>Granted to the user named when the subscription is added.</summary>
        SuperAdmin = 1,
        Admin = 2,
        User = 3
    }
}
