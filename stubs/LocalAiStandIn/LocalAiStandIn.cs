// Stands in for a local OpenAI-compatible model server (Ollama, llama.cpp, LM Studio, LocalAI),
// none of which can run on these machines. It listens on a loopback port and answers
// POST /v1/chat/completions in the chat-completion format, with no model behind it: the reply is
// built from the request it got — the model name, the first line of the user's request, and a
// fenced SELECT over the first table of the schema context sent with it (its columns when they
// were sent, else *).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EasyDB.Stubs;

/// <summary>A chat-completions endpoint on 127.0.0.1. <see cref="Start"/> with port 0 picks a free port.</summary>
public sealed class LocalAiStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public int Port { get; }
    public string Endpoint => $"http://127.0.0.1:{Port}/v1/chat/completions";

    private LocalAiStandIn(int port)
    {
        // HttpListener cannot bind port 0, so a free port is taken from the system first.
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = AcceptAsync();
    }

    public static LocalAiStandIn Start(int port) => new(port);

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(await _listener.GetContextAsync());
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
    }

    private static async Task ServeAsync(HttpListenerContext context)
    {
        var (status, body) = (404, Error("Not found: only POST /v1/chat/completions is served."));
        if (context.Request.HttpMethod == "POST" && context.Request.Url?.AbsolutePath == "/v1/chat/completions")
        {
            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                (status, body) = Complete(JsonNode.Parse(await reader.ReadToEndAsync()));
            }
            catch (JsonException e) { (status, body) = (400, Error("Invalid JSON: " + e.Message)); }
        }
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    /// <summary>The chat completion for one request: a model and a user message are required, as
    /// a real server requires them.</summary>
    private static (int Status, string Body) Complete(JsonNode? request)
    {
        var model = request?["model"]?.GetValue<string>();
        var user = (request?["messages"] as JsonArray)?.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(model)) return (400, Error("model is required"));
        if (user is null) return (400, Error("messages must hold a user message"));
        var answer = Answer(model, user);
        var reply = new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12],
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                ["finish_reason"] = "stop",
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = user.Length / 4, ["completion_tokens"] = answer.Length / 4, ["total_tokens"] = (user.Length + answer.Length) / 4 },
        };
        return (200, reply.ToJsonString());
    }

    /// <summary>Reads the schema lines ("schema.table(col type, …)" or "schema.table (columns not
    /// loaded)") and the request that EasyDB puts in the user message, and answers over the first
    /// table.</summary>
    private static string Answer(string model, string user)
    {
        const string schemaHead = "Schema (metadata only):\n", requestHead = "\n\nRequest:\n";
        var schemaAt = user.IndexOf(schemaHead, StringComparison.Ordinal);
        var requestAt = user.IndexOf(requestHead, StringComparison.Ordinal);
        var schema = schemaAt >= 0 && requestAt > schemaAt ? user[(schemaAt + schemaHead.Length)..requestAt] : "";
        var request = requestAt >= 0 ? user[(requestAt + requestHead.Length)..] : user;
        var asked = $"You asked {model}: \"{request.Split('\n')[0].Trim()}\"\n\n";
        var first = schema.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('('));
        if (first is null) return asked + "No tables were shared, so there is no query to suggest.";
        var open = first.IndexOf('(');
        var table = (open < 0 ? first : first[..open]).Trim();
        var columns = open >= 0 && first.EndsWith(')') && !first.EndsWith("(columns not loaded)")
            ? string.Join(", ", first[(open + 1)..^1].Split(", ").Select(c => c.Split(' ')[0]))
            : "*";
        return $"{asked}A starting point over {table}, the first table in the schema you shared:\n\n```sql\nSELECT {columns} FROM {table} LIMIT 10;\n```\n\nReview it before running.";
    }

    private static string Error(string message) => new JsonObject { ["error"] = new JsonObject { ["message"] = message } }.ToJsonString();
}

public static class Program
{
    /// <summary>Starts the stand-in by hand: the port is the first argument, else
    /// LOCAL_AI_STANDIN_PORT, else 11434 (Ollama's port); 0 picks a free one. Ctrl+C stops it.</summary>
    public static async Task Main(string[] args)
    {
        var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("LOCAL_AI_STANDIN_PORT") ?? "11434");
        using var server = LocalAiStandIn.Start(port);
        Console.WriteLine($"Local AI stand-in answering at {server.Endpoint}");
        var stopped = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
        await stopped.Task;
    }
}
