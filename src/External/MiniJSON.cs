using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ValheimMod.External.MiniJSON
{
    /// <summary>
    /// JSON text to plain objects: an object becomes a Dictionary&lt;string, object&gt;, an array a
    /// List&lt;object&gt;, a string a string, a number a long or a double, and true, false and null
    /// themselves. The parsing is System.Text.Json's; text that is not JSON gives null.
    /// </summary>
    public static class Json
    {
        public static object Deserialize(string json)
        {
            if (json == null) return null;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    return toObject(document.RootElement);
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static object toObject(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var dictionary = new Dictionary<string, object>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        dictionary[property.Name] = toObject(property.Value);
                    }
                    return dictionary;
                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(toObject).ToList();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    return element.TryGetInt64(out long l) ? l : (object)element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
