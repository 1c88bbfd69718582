// Stand-in for llama.cpp's `llama-server` (no language model can be had here). It takes the
// arguments the pet starts the real server with, listens on loopback, answers GET /health,
// refuses every other request without the run's API key, and answers POST /v1/chat/completions by computing a
// reply from the request itself: plain chat echoes what the last user message said, a
// json_schema request gets the smallest object that satisfies its schema, and the token counts
// are the words in and out, cut at max_tokens.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>(StringComparer.Ordinal);
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
var host = options.GetValueOrDefault("--host", "127.0.0.1");
var port = options.GetValueOrDefault("--port", "8080");
var key = options.GetValueOrDefault("--api-key", "");
var model = Path.GetFileName(options.GetValueOrDefault("--model", "model.gguf"));

using var listener = new HttpListener();
listener.Prefixes.Add($"http://{host}:{port}/");
listener.Start();
Console.WriteLine($"llama-server stand-in listening on http://{host}:{port}/ with {model}");

while (listener.IsListening)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

async Task Serve(HttpListenerContext context)
{
    var request = context.Request;
    var path = request.Url?.AbsolutePath.TrimEnd('/') ?? "";
    try
    {
        // As in llama-server, /health answers without the key; everything else needs it.
        if (request.HttpMethod == "GET" && path == "/health")
        {
            await Reply(context, 200, new JsonObject { ["status"] = "ok" });
            return;
        }
        if (key.Length > 0 && request.Headers["Authorization"] != "Bearer " + key)
        {
            await Reply(context, 401, new JsonObject { ["error"] = new JsonObject { ["message"] = "Invalid API Key" } });
            return;
        }
        if (request.HttpMethod == "POST" && path == "/v1/chat/completions")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? new JsonObject();
            await Reply(context, 200, Complete(body));
            return;
        }
        await Reply(context, 404, new JsonObject { ["error"] = new JsonObject { ["message"] = "File Not Found" } });
    }
    catch (Exception ex)
    {
        await Reply(context, 500, new JsonObject { ["error"] = new JsonObject { ["message"] = ex.Message } });
    }
}

JsonObject Complete(JsonObject body)
{
    var messages = (body["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
    var promptWords = messages.Sum(m => Words(Text(m["content"])).Length);
    var lastUser = messages.LastOrDefault(m => m["role"]?.ToString() == "user");
    var schema = body["response_format"]?["json_schema"]?["schema"] as JsonObject;
    string content;
    string finish = "stop";
    if (schema != null)
    {
        content = Smallest(schema).ToJsonString();
    }
    else
    {
        var words = Words($"{model} heard: {Text(lastUser?["content"])}");
        var limit = body["max_tokens"]?.GetValue<int>() ?? int.MaxValue;
        if (words.Length > limit) { words = words[..limit]; finish = "length"; }
        content = string.Join(" ", words);
    }
    return new JsonObject
    {
        ["object"] = "chat.completion",
        ["model"] = model,
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["finish_reason"] = finish,
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
        }),
        ["usage"] = new JsonObject
        {
            ["prompt_tokens"] = promptWords,
            ["completion_tokens"] = Words(content).Length,
        },
    };
}

// The smallest value the schema accepts: required fields only, the first of an enum, empty
// text and arrays, zero and false.
JsonNode? Smallest(JsonObject schema)
{
    if (schema["enum"] is JsonArray choices && choices.Count > 0) return choices[0]?.DeepClone();
    if (schema["anyOf"] is JsonArray options && options.FirstOrDefault() is JsonObject first) return Smallest(first);
    switch (schema["type"]?.ToString())
    {
        case "object":
            var value = new JsonObject();
            var properties = schema["properties"] as JsonObject;
            foreach (var name in (schema["required"] as JsonArray ?? new JsonArray()).Select(n => n!.ToString()))
                value[name] = properties?[name] is JsonObject property ? Smallest(property) : null;
            return value;
        case "array":
            var items = new JsonArray();
            var minimum = schema["minItems"]?.GetValue<int>() ?? 0;
            for (var i = 0; i < minimum; i++)
                items.Add(schema["items"] is JsonObject item ? Smallest(item) : null);
            return items;
        case "integer":
        case "number":
            return schema["minimum"]?.DeepClone() ?? JsonValue.Create(0);
        case "boolean":
            return JsonValue.Create(false);
        default:
            return JsonValue.Create("");
    }
}

string Text(JsonNode? content) => content switch
{
    JsonValue value => value.ToString(),
    JsonArray parts => string.Join(" ", parts.OfType<JsonObject>().Select(p => p["text"]?.ToString() ?? "")),
    _ => "",
};

string[] Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

async Task Reply(HttpListenerContext context, int status, JsonObject body)
{
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
