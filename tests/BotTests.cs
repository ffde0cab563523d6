/*
 * Integration tests that run the built bot and the stub server as two `dotnet` processes, type
 * user lines into the stub's standard input, and check the log lines both print and the rows the
 * bot stores in PostgreSQL. Each test first deletes user 1001's rows and picks a free loopback
 * port for the stub, then points the bot's Bot API and chat API base URLs at it. `Running` puts
 * each process's output lines into one queue, and `WaitFor` consumes them, so the waits must
 * follow the order in which lines are printed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Npgsql;
using Xunit;

// Runs the built bot beside the stand-in of stubs/ (Telegram's Bot API and the chat API) against the PostgreSQL of the README.
public class BotTests
{
    const string Connection = "Host=localhost;Database=HoosheEmamBot;Username=postgres;Password=postgres";
    static readonly string TestsDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."));

    [Fact]
    public async Task TwoMessagesGetTwoRepliesAndTheConversationIsKept()
    {
        // Deletes user 1001's earlier rows so that counts start from zero.
        await using var db = await CleanDatabase();
        var url = FreeUrl();
        using var stub = StartStub(url);
        using var bot = StartBot(url, $"{url}/v1");

        stub.Type("hello");
        // The stub prints "message {id} from user ...", so word 1 is the message id, which the
        // reply must name.
        var first = stub.WaitFor("message ").Split(' ')[1];
        // A count of 1 means only the new user message was sent.
        Assert.Contains("model=gemini-2.5-flash authorization=Bearer test-key referer=https://example.org/ messages=1", stub.WaitFor("chat/completions"));
        Assert.EndsWith($"replying to {first}: You said: hello (1 messages in the conversation)", stub.WaitFor("sendMessage"));

        stub.Type("and again");
        var second = stub.WaitFor("message ").Split(' ')[1];
        // A count of 3 is the first user message, the first answer and the new user message.
        Assert.EndsWith("messages=3", stub.WaitFor("chat/completions"));
        Assert.EndsWith($"replying to {second}: You said: and again (3 messages in the conversation)", stub.WaitFor("sendMessage"));

        await using var rows = await Query(db, """
            SELECT m."MessageCount", c."Role", c."Message" FROM "UserChatMappings" m
            JOIN chat_messages c ON c."ChatId" = m."ChatId" WHERE m."TelegramUserId" = 1001 ORDER BY c."Id"
            """);
        var stored = new List<string>();
        while (await rows.ReadAsync())
        {
            // After two exchanges, the mapping row's `MessageCount` is expected to be 2 in every
            // joined row.
            Assert.Equal(2, rows.GetInt32(0));
            stored.Add($"{rows.GetString(1)}: {rows.GetString(2)}");
        }
        Assert.Equal(["user: hello", "assistant: You said: hello (1 messages in the conversation)",
            "user: and again", "assistant: You said: and again (3 messages in the conversation)"], stored);

        // An answer over Telegram's 4096 characters a message arrives in two parts
        var longLine = new string('x', 4096);
        // "You said: " plus 4096 characters plus the suffix exceeds the stub's 4096-character
        // limit, so the answer has to arrive as two `sendMessage` calls. The count becomes 5
        // because four stored messages come before the new one.
        stub.Type(longLine);
        var prefix = $"replying to {stub.WaitFor("message ").Split(' ')[1]}: ";
        // Keeps what follows "replying to {id}: ", so both parts must reply to the same message,
        // and joining them in order must give the whole answer.
        string Part() { var line = stub.WaitFor("sendMessage"); return line[(line.IndexOf(prefix) + prefix.Length)..]; }
        Assert.Equal($"You said: {longLine} (5 messages in the conversation)", Part() + Part());
    }

    [Fact]
    public async Task AFailedChatCallSendsNoReplyAndStoresNothing()
    {
        await using var db = await CleanDatabase();
        var url = FreeUrl();
        using var stub = StartStub(url);
        // The stub has no route under /missing, so every chat call from the bot fails.
        using var bot = StartBot(url, $"{url}/missing");

        stub.Type("hello");
        bot.WaitFor("Error handling update");

        await using var rows = await Query(db, """
            SELECT m."MessageCount", count(c."Id") FROM "UserChatMappings" m
            LEFT JOIN chat_messages c ON c."ChatId" = m."ChatId" WHERE m."TelegramUserId" = 1001 GROUP BY m."MessageCount"
            """);
        Assert.True(await rows.ReadAsync());
        // The mapping row exists with `MessageCount` 0, and the LEFT JOIN counts 0 stored
        // messages.
        Assert.Equal((0, 0L), (rows.GetInt32(0), rows.GetInt64(1)));
        // Only the lines that have already arrived and were not consumed by earlier waits are
        // checked.
        Assert.DoesNotContain(stub.Remaining(), line => line.StartsWith("sendMessage"));
    }

    [Fact]
    public void WithoutATokenTheProgramStopsAndSaysSo()
    {
        // With no arguments, and with the token variables removed in `Running`, no bot token is
        // configured.
        using var bot = new Running("src", "HoosheEmam.dll", "");
        Assert.True(bot.Process.WaitForExit(60_000));
        // Waiting again without a timeout lets the redirected output finish reading, so
        // `Remaining` holds every line.
        bot.Process.WaitForExit();
        Assert.NotEqual(0, bot.Process.ExitCode);
        Assert.Contains(bot.Remaining(), line => line.Contains("Bot token not configured"));
    }

    static async Task<NpgsqlConnection> CleanDatabase()
    {
        var db = new NpgsqlConnection(Connection);
        await db.OpenAsync();
        foreach (var sql in new[] {
            """DELETE FROM chat_messages WHERE "ChatId" IN (SELECT "ChatId" FROM "UserChatMappings" WHERE "TelegramUserId" = 1001)""",
            """DELETE FROM "UserChatMappings" WHERE "TelegramUserId" = 1001""" })
        {
            // Disposing the reader right away is enough to run the DELETE. A missing table is
            // skipped on the first run.
            try { await using var rows = await Query(db, sql); }
            catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UndefinedTable) { /* the bot has not made its tables yet */ }
        }
        return db;
    }

    static Task<NpgsqlDataReader> Query(NpgsqlConnection db, string sql) => new NpgsqlCommand(sql, db).ExecuteReaderAsync();

    static Running StartStub(string url)
    {
        var stub = new Running("stubs", "Stubs.dll", $"--urls {url}");
        // Blocks until the stub is listening, so that the bot's first request does not reach a
        // closed port.
        stub.WaitFor("Now listening");
        return stub;
    }

    static Running StartBot(string botApiUrl, string chatApiUrl)
    {
        var bot = new Running("src", "HoosheEmam.dll", $"--BotConfiguration:BotToken=123456:TEST --BotConfiguration:BotApiBaseUrl={botApiUrl} " +
            $"--BotConfiguration:ApiBaseUrl={chatApiUrl} --BotConfiguration:ApiKey=test-key --BotConfiguration:Referrer=https://example.org/" +
            " --environment Development"); // where the host checks the services' lifetimes
        bot.WaitFor("Bot started");
        return bot;
    }

    static string FreeUrl()
    {
        // Port 0 lets the operating system choose a free port. The listener is stopped so the stub
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    sealed class Running : IDisposable
    {
        readonly BlockingCollection<string> lines = [];
        public Process Process { get; }

        public Running(string project, string dll, string args)
        {
            // Reuses the tests' output subfolder under the other project. For example,
            // tests/bin/Debug/X maps to src/bin/Debug/X.
            var start = new ProcessStartInfo("dotnet", $"{dll} {args}")
            {
                WorkingDirectory = Path.Combine(TestsDir, "..", project, Path.GetRelativePath(TestsDir, AppContext.BaseDirectory)),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Keeps the machine's environment from supplying a key or token, so only the arguments
            // configure the bot.
            start.Environment.Remove("BOT_API_KEY");
            start.Environment.Remove("BotConfiguration__BotToken");
            Process = Process.Start(start)!;
            // Standard output and standard error share one queue, which keeps their arrival order.
            Process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            Process.ErrorDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public void Type(string line) => Process.StandardInput.WriteLine(line);

        public string WaitFor(string text)
        {
            // Waits up to 60 seconds for each line and drops lines that do not match.
            while (lines.TryTake(out var line, TimeSpan.FromSeconds(60)))
                if (line.Contains(text)) return line;
            throw new TimeoutException($"no line with \"{text}\"");
        }

        public string[] Remaining() => [.. lines];

        public void Dispose()
        {
            // Kills the whole process tree so that no child process keeps the port or the database
            // connection open.
            if (!Process.HasExited) Process.Kill(entireProcessTree: true);
            Process.Dispose();
        }
    }
}
