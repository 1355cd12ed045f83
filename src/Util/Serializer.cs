/*
 * Wraps Newtonsoft.Json with its default settings, so property names stay as declared and null
 * input text throws.
 */
using Newtonsoft.Json;

namespace Util
{
    public static class Serializer
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }
    }
}
