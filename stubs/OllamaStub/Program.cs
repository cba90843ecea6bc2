// Stand-in for the Ollama HTTP server (the local LLM that zenroZo's document commands call), not a
// model: it answers from the request itself. Endpoints, as OllamaClient uses them:
//   GET  /api/tags -> {"models":[{"name":"stub"}]}
//   POST /api/chat -> {"model":..., "message":{"role":"assistant","content":...}, "done":true}
// The content echoes the user's message. With "format":"json" it is a JSON object holding every key
// that the user's message asks for in the form "key": (e.g. "vyvod", "zapiska", "notes",
// "t_predyavleno", "num"), or "text" when it names none. A key's value is the rest of a line
// "key: value" (or "key = value") in the user's message when there is one, else the whole user
// message.
// Run: dotnet run --project stubs/OllamaStub [-- http://127.0.0.1:11434/]
// In-process (tests): using var s = OllamaStubServer.Start(); ... new OllamaClient(s.Url) ...
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OllamaStub;

public static class Program
{
    public static void Main(string[] args)
    {
        using var server = OllamaStubServer.Start(args.Length > 0 ? args[0] : "http://127.0.0.1:11434/");
        Console.WriteLine("Ollama stand-in listening on " + server.Url + " (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>The stand-in server on an HttpListener; Dispose stops it.</summary>
public sealed class OllamaStubServer : IDisposable
{
    private static readonly JsonSerializerOptions Opt = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener _listener = new();

    /// <summary>Base URL without the trailing slash, as OllamaClient takes it.</summary>
    public string Url { get; }

    private OllamaStubServer(string prefix)
    {
        if (!prefix.EndsWith('/')) prefix += "/";
        Url = prefix.TrimEnd('/');
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        Task.Run(Loop);
    }

    /// <summary>Starts listening on prefix (e.g. http://127.0.0.1:11434/); null takes a free loopback port.</summary>
    public static OllamaStubServer Start(string? prefix = null)
    {
        if (prefix == null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            prefix = $"http://127.0.0.1:{port}/";
        }
        return new OllamaStubServer(prefix);
    }

    public void Dispose() => _listener.Close();

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // closed
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private static void Handle(HttpListenerContext ctx)
    {
        int status = 200;
        object answer;
        try
        {
            string path = ctx.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
            if (ctx.Request.HttpMethod == "GET" && path == "/api/tags")
                answer = new { models = new[] { new { name = "stub" } } };
            else if (ctx.Request.HttpMethod == "POST" && path == "/api/chat")
            {
                using var rd = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                using var req = JsonDocument.Parse(rd.ReadToEnd());
                var root = req.RootElement;
                string model = root.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
                bool json = root.TryGetProperty("format", out var f) && f.ValueKind == JsonValueKind.String && f.GetString() == "json";
                // The last user message is the one answered.
                string user = "";
                if (root.TryGetProperty("messages", out var ms))
                    foreach (var msg in ms.EnumerateArray())
                        if (msg.GetProperty("role").GetString() == "user") user = msg.GetProperty("content").GetString() ?? "";
                answer = new
                {
                    model,
                    created_at = DateTime.UtcNow.ToString("o"),
                    message = new { role = "assistant", content = json ? JsonAnswer(user) : user },
                    done = true
                };
            }
            else { status = 404; answer = new { error = "not found" }; }
        }
        catch (Exception ex) { status = 400; answer = new { error = ex.Message }; }
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(answer, Opt);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    /// <summary>A JSON object with the keys the user's message asks for (see the top of the file).</summary>
    private static string JsonAnswer(string user)
    {
        var keys = Regex.Matches(user, "\"([A-Za-z_][A-Za-z0-9_]*)\"\\s*:").Select(x => x.Groups[1].Value).Distinct().ToList();
        if (keys.Count == 0) keys.Add("text");
        var obj = new Dictionary<string, string>();
        foreach (string k in keys)
        {
            var line = Regex.Match(user, @"^[ \t]*" + Regex.Escape(k) + @"[ \t]*[:=][ \t]*(.*?)[ \t]*\r?$", RegexOptions.Multiline);
            obj[k] = line.Success ? line.Groups[1].Value : user.Trim();
        }
        return JsonSerializer.Serialize(obj, Opt);
    }
}
