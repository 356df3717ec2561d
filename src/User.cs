namespace Models
{
    /// <summary>
    /// A user account as UserRepository returns it: no password or secret is ever loaded into it.
    /// </summary>
    public class User
    {
        public Guid Id { get; set; }
        public string Email { get; set; } = string.Empty;
        public int LoginAttempts { get; set; }
        public DateTime? LastLoginFailed { get; set; }
        public DateTime? LastLogin { get; set; }
        public string? Signature { get; set; }
        public UserData? UserData { get; set; }
    }
}
