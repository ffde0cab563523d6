// Stand-in for the two outside servers that the bot calls, so that it runs and is tested on this machine:
// Telegram's Bot API (getUpdates, sendMessage) and an OpenAI-compatible chat API (chat/completions).
// Like Telegram, sendMessage refuses a text over 4096 characters.
// Each line typed on standard input arrives as a text message from one user in a private chat.
// The chat API is no language model: it quotes the last user message with the number of messages it was sent.
using System.Text.Json.Nodes;

const long UserId = 1001;
var updates = new List<JsonObject>();
var arrived = new TaskCompletionSource();
var messageId = 0;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

new Thread(() =>
{
    while (Console.ReadLine() is { } line)
    {
        lock (updates)
        {
            var id = Interlocked.Increment(ref messageId);
            updates.Add(new JsonObject
            {
                ["update_id"] = updates.Count + 1,
                ["message"] = new JsonObject
                {
                    ["message_id"] = id,
                    ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["chat"] = new JsonObject { ["id"] = UserId, ["type"] = "private" },
                    ["from"] = new JsonObject { ["id"] = UserId, ["is_bot"] = false, ["first_name"] = "User" },
                    ["text"] = line
                }
            });
            Console.WriteLine($"message {id} from user {UserId}: {line}");
            arrived.TrySetResult();
            arrived = new TaskCompletionSource();
        }
    }
}) { IsBackground = true }.Start();

app.MapPost("/bot{token}/getUpdates", async (HttpRequest request) =>
{
    var body = await request.ReadFromJsonAsync<JsonObject>();
    var offset = (long?)body?["offset"] ?? 0;
    var deadline = DateTime.UtcNow.AddSeconds((int?)body?["timeout"] ?? 0);
    while (true)
    {
        Task next;
        lock (updates)
        {
            // Updates below the offset are only filtered out and never dropped, whereas Telegram
            // forgets them once an offset confirms them. The limit parameter is ignored too,
            // unlike Telegram's default of 100 updates.
            var found = updates.Where(u => (int)u["update_id"]! >= offset).Select(u => u.DeepClone()).ToArray();
            var remaining = deadline - DateTime.UtcNow;
            if (found.Length > 0 || remaining <= TimeSpan.Zero) return Ok(new JsonArray(found));
            next = Task.WhenAny(arrived.Task, Task.Delay(remaining));
        }
        await next;
    }
});

app.MapPost("/bot{token}/sendMessage", async (HttpRequest request) =>
{
    var body = (await request.ReadFromJsonAsync<JsonObject>())!;
    var replyTo = body["reply_parameters"]?["message_id"];
    if (((string?)body["text"])?.Length > 4096)
        return Results.Json(new JsonObject { ["ok"] = false, ["error_code"] = 400, ["description"] = "Bad Request: message is too long" }, statusCode: 400);
    Console.WriteLine($"sendMessage to chat {body["chat_id"]} replying to {replyTo}: {body["text"]}");
    return Ok(new JsonObject
    {
        ["message_id"] = Interlocked.Increment(ref messageId),
        ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["chat"] = new JsonObject { ["id"] = body["chat_id"]!.DeepClone(), ["type"] = "private" },
        ["from"] = new JsonObject { ["id"] = 1, ["is_bot"] = true, ["first_name"] = "Bot" },
        ["text"] = body["text"]!.DeepClone()
    });
});

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    var body = (await request.ReadFromJsonAsync<JsonObject>())!;
    var messages = body["messages"]!.AsArray();
    Console.WriteLine($"chat/completions model={body["model"]} authorization={request.Headers.Authorization} referer={request.Headers.Referer} messages={messages.Count}");
    var last = messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"];
    var content = $"You said: {last} ({messages.Count} messages in the conversation)";
    return Results.Json(new JsonObject
    {
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
            ["finish_reason"] = "stop"
        })
    });
});

app.Run();

static IResult Ok(JsonNode result) => Results.Json(new JsonObject { ["ok"] = true, ["result"] = result });
