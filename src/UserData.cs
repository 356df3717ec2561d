using System.Text.Json;
using System.Text.Json.Serialization;

namespace Models
{
    /// <summary>
    /// A user's free-form profile data: every member of the JSON object is kept as it is.
    /// </summary>
    public class UserData
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Values { get; set; } = new();
    }
}
