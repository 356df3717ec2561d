namespace Models
{
    /// <summary>
    /// Whether the hub revalidates a product's licences, stored as an integer.
    /// </summary>
    public enum HubRevalidationMode
    {
        /// <summary>Licences are never revalidated.</summary>
        Disabled = 0,

        /// <summary>Licences are revalidated when their validation TTL runs out.</summary>
        Periodic = 1
    }
}
