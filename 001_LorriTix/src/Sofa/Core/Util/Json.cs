using Newtonsoft.Json;

namespace Sofa.Core.Util
{
    /// <summary>
    /// JSON for settings, profiles and deep copies (Newtonsoft.Json). Lists are replaced, not
    /// appended to, so defaults set by a constructor do not double up on a round trip.
    /// </summary>
    public static class Json
    {
        private static readonly JsonSerializerSettings Plain = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        private static readonly JsonSerializerSettings Indented = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented
        };

        public static string Serialize(object value) { return JsonConvert.SerializeObject(value, Plain); }

        public static string SerializeIndented(object value) { return JsonConvert.SerializeObject(value, Indented); }

        public static T Deserialize<T>(string json) { return JsonConvert.DeserializeObject<T>(json, Plain); }
    }
}
