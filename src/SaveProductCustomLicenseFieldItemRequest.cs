using Utils;

namespace Models
{
    /// <summary>
    /// One field in a ProductCustomLicenseFieldRepository.ReplaceAll request.
    /// </summary>
    public class SaveProductCustomLicenseFieldItemRequest
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Optional; when blank, the key is made from Name.
        /// </summary>
        public string? FieldKey { get; set; }

        /// <summary>
        /// The key to store: the given FieldKey trimmed, else Name in slug form.
        /// </summary>
        public string ResolveFieldKey()
        {
            return string.IsNullOrWhiteSpace(FieldKey) ? ProductSlugHelper.NormalizeSlug(Name) : FieldKey.Trim();
        }
    }
}
