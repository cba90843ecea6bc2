/*
 * Turns JSON text into plain .NET values. Parse has System.Text.Json read the whole text into a
 * document, and Convert walks its root element recursively, building new dictionaries and lists. A
 * JsonException from reading is rethrown as FormatException, with the original kept as the inner
 * exception.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace zenroZo.Codes
{
    /// <summary>
    /// Разбор JSON в простые объекты: объект - Dictionary&lt;string, object&gt;, массив - List&lt;object&gt;,
    /// строка, число (long для целых, иначе double), bool, null. Ошибка в JSON - FormatException.
    /// </summary>
    internal static class JsonLite
    {
        public static object Parse(string json)
        {
            try
            {
                // Convert runs inside the using block, so every value is copied out before the
                // document is disposed, after which its elements can no longer be read. A null
                // argument is parsed as empty text, which is not valid JSON.
                using (JsonDocument doc = JsonDocument.Parse(json ?? ""))
                    return Convert(doc.RootElement);
            }
            catch (JsonException ex)
            {
                throw new FormatException("ошибка JSON: " + ex.Message, ex);
            }
        }

        private static object Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    // A repeated key keeps the last value.
                    foreach (JsonProperty p in e.EnumerateObject()) d[p.Name] = Convert(p.Value);
                    return d;
                case JsonValueKind.Array:
                    List<object> list = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray()) list.Add(Convert(item));
                    return list;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number:
                    long l;
                    // Example: 42 gives long 42, while 2.5, or a whole number beyond the long
                    // range, gives a double.
                    if (e.TryGetInt64(out l)) return l;
                    return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
