using System.Text.RegularExpressions;

namespace Utils
{
    public static class ProductSlugHelper
    {
        /// <summary>
        /// The one stored form of a slug: trimmed, lower case, each run of characters other than
        /// a-z and 0-9 turned into one '-', with no '-' at either end. Example: " My Product! "
        /// becomes "my-product".
        /// </summary>
        public static string NormalizeSlug(string slug)
        {
            return Regex.Replace(slug.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        }
    }
}
