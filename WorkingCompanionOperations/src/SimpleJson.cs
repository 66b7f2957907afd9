/*
 * Parses one JSON text with Newtonsoft's JsonTextReader into a JToken tree and checks that nothing
 * but comments follows it. It then hands the tree to Convert, which recurses through objects and
 * arrays and maps each scalar token to a plain value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Reads JSON into plain values: objects as Dictionary&lt;string, object&gt; (exact-case keys),
    /// arrays as List&lt;object&gt;, numbers as double, plus string, bool and null. Malformed input
    /// throws.
    /// </summary>
    internal static class SimpleJson
    {
        public static object Parse(string json)
        {
            // A null argument is read as empty text instead of letting StringReader throw
            // ArgumentNullException.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json ?? string.Empty)))
            {
                // Date-like strings stay strings.
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                JToken token = JToken.ReadFrom(reader);
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment)
                    {
                        throw new JsonReaderException("Unexpected content after the JSON value.");
                    }
                }
                return Convert(token);
            }
        }

        private static object Convert(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    Dictionary<string, object> map = new Dictionary<string, object>();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        // Because this assigns through the indexer, a repeated property name keeps
                        // its last value instead of throwing.
                        map[property.Name] = Convert(property.Value);
                    }
                    return map;
                case JTokenType.Array:
                    List<object> list = new List<object>();
                    foreach (JToken item in (JArray)token)
                    {
                        list.Add(Convert(item));
                    }
                    return list;
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Integers and floats both become double, so 42 comes back as 42.0 and callers
                    // never see an int or long.
                    return System.Convert.ToDouble(((JValue)token).Value, CultureInfo.InvariantCulture);
                case JTokenType.Boolean:
                    return (bool)((JValue)token).Value;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    // Strings and every other remaining scalar kind are turned into text using the
                    // invariant culture.
                    return System.Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
            }
        }
    }
}
