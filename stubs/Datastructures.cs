// Stand-in for the game's API: the JSON attribute wrapper that the mod reads.
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public class JsonObject
    {
        private readonly JToken token;

        public JsonObject(JToken token) { this.token = token; }

        /// <summary>True only where the key holds the boolean true.</summary>
        public bool IsTrue(string attributeKey)
            => token is JObject obj && obj[attributeKey]?.Type == JTokenType.Boolean && (bool)obj[attributeKey];
    }
}
