using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace zenroZo.AiDocs;

/// <summary>
/// Client of the local Ollama server's HTTP API (default http://127.0.0.1:11434): one chat
/// request without streaming, and the list of installed models. An unreachable server raises
/// HttpRequestException; an error answer from the server raises InvalidOperationException with
/// the server's message.
/// </summary>
public sealed class OllamaClient
{
    // One client for the process. A local model may think for minutes, above all on the first
    // request after Ollama starts.
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string _base;

    public OllamaClient(string baseUrl)
    {
        _base = (baseUrl ?? "").Trim().TrimEnd('/');
    }

    /// <summary>
    /// POST /api/chat with a system and a user message; returns message.content of the answer.
    /// With json the server is asked for a JSON object (format "json").
    /// </summary>
    public async Task<string> ChatAsync(string model, string system, string user, bool json)
    {
        var req = new Dictionary<string, object>
        {
            ["model"] = model,
            ["messages"] = new[]
            {
                new Dictionary<string, string> { ["role"] = "system", ["content"] = system ?? "" },
                new Dictionary<string, string> { ["role"] = "user", ["content"] = user ?? "" }
            },
            ["stream"] = false
        };
        if (json) req["format"] = "json";
        using var body = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
        using var resp = await Http.PostAsync(_base + "/api/chat", body).ConfigureAwait(false);
        using var doc = await ReadAsync(resp).ConfigureAwait(false);
        return doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString() ?? "" : "";
    }

    /// <summary>GET /api/tags: names of the installed models.</summary>
    public async Task<List<string>> ListModelsAsync()
    {
        using var resp = await Http.GetAsync(_base + "/api/tags").ConfigureAwait(false);
        using var doc = await ReadAsync(resp).ConfigureAwait(false);
        var res = new List<string>();
        if (doc.RootElement.TryGetProperty("models", out var ms) && ms.ValueKind == JsonValueKind.Array)
            foreach (var m in ms.EnumerateArray())
                if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                    res.Add(n.GetString() ?? "");
        return res;
    }

    /// <summary>
    /// The first JSON object in a model's reply, or null when there is none. Code fences and text
    /// around the object are skipped: reading starts at each '{' in turn and takes one JSON value.
    /// </summary>
    public static JsonElement? ExtractObject(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var opt = new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        for (int i = text.IndexOf('{'); i >= 0; i = text.IndexOf('{', i + 1))
        {
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text.Substring(i)), opt);
            try
            {
                using var doc = JsonDocument.ParseValue(ref reader);
                return doc.RootElement.Clone();
            }
            catch (JsonException) { }
        }
        return null;
    }

    private static async Task<JsonDocument> ReadAsync(HttpResponseMessage resp)
    {
        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // Ollama explains errors (e.g. an unknown model) in an "error" field.
            string err = MiniJson.Str(ExtractObject(text), "error");
            throw new InvalidOperationException("Ollama вернула ошибку " + (int)resp.StatusCode + ": "
                + (err != "" ? err : resp.ReasonPhrase));
        }
        return JsonDocument.Parse(text);
    }
}
