using System.Text.Json;

namespace zenroZo.AiDocs;

/// <summary>Reading values out of the JSON objects that OllamaClient.ExtractObject returns.</summary>
public static class MiniJson
{
    /// <summary>
    /// The value of key as text: a string trimmed, null as "", any other value as its JSON text.
    /// "" for a null object, an object that is not a JSON object, or a missing key.
    /// </summary>
    public static string Str(JsonElement? obj, string key)
    {
        if (obj is not { ValueKind: JsonValueKind.Object } o || !o.TryGetProperty(key, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => (v.GetString() ?? "").Trim(),
            JsonValueKind.Null => "",
            _ => v.GetRawText()
        };
    }
}
