/*
 * Runs a Telegram bot that long-polls for updates and answers each text message through an
 * OpenAI-style chat completions endpoint, keeping the conversation history in PostgreSQL through
 * Entity Framework Core. Every update gets its own DbContext scope. On each update the handler
 * first creates both tables with raw SQL, then maps the sender's Telegram user id to a stored GUID
 * conversation id. Next it sends the stored history plus the new text to the endpoint, saves both
 * turns and bumps the mapping's counter. The answer is sent back as replies of at most 4096
 * characters each.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Bound from the "BotConfiguration" section in Program. ApiKey and Referrer are read on each
/// completion request, ApiBaseUrl sets the HTTP client's base address, and BotToken and
/// BotApiBaseUrl build the Telegram client.
/// </summary>
public class BotConfiguration
{
    public string? BotToken { get; set; }
    public string? ApiBaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? Referrer { get; set; }
    public string? BotApiBaseUrl { get; set; }
}

public class BotDbContext(DbContextOptions<BotDbContext> options) : DbContext(options)
{
    public DbSet<UserChatMapping> UserChatMappings => Set<UserChatMapping>();
    public DbSet<ChatMessage> ChatMessages => Set<ChatMessage>();

    protected override void OnModelCreating(ModelBuilder mb)
    {
        // The key is the Telegram user id supplied by the caller, so ValueGeneratedNever makes EF
        // insert that value instead of waiting for the database to generate one.
        mb.Entity<UserChatMapping>().HasKey(e => e.TelegramUserId);
        mb.Entity<UserChatMapping>().Property(e => e.TelegramUserId).ValueGeneratedNever();
        mb.Entity<UserChatMapping>().Property(e => e.ChatId).IsRequired();
        mb.Entity<UserChatMapping>().Property(e => e.CreatedAt).HasDefaultValueSql("now()");
        mb.Entity<UserChatMapping>().Property(e => e.LastInteraction).HasDefaultValueSql("now()");
        mb.Entity<UserChatMapping>().Property(e => e.MessageCount).HasDefaultValue(0);
        // These table names must match the raw CREATE TABLE statements in HandleUpdateAsync: this
        // entity maps to "chat_messages", and UserChatMapping takes "UserChatMappings" from its
        // DbSet property name.
        mb.Entity<ChatMessage>().ToTable("chat_messages");
        mb.Entity<ChatMessage>().Property(e => e.Timestamp).HasDefaultValueSql("now()");
    }
}

public class UserChatMapping
{
    public long TelegramUserId { get; set; }
    public string ChatId { get; set; } = default!;
    public DateTime CreatedAt { get; set; }
    public DateTime LastInteraction { get; set; }
    public int MessageCount { get; set; }
}

public class ChatMessage
{
    /// <summary>
    /// The key is an identity column, so Ids rise in insert order, and GetAIResponseAsync relies on
    /// that order to replay the history.
    /// </summary>
    public int Id { get; set; }
    public string ChatId { get; set; } = default!;
    public string Message { get; set; } = default!;
    /// <summary>
    /// Holds "user" or "assistant" as written by GetAIResponseAsync; it is sent unchanged as the
    /// role of each history entry.
    /// </summary>
    public string Role { get; set; } = default!;
    /// <summary>
    /// Left null on insert, so the database default now() fills it in.
    /// </summary>
    public DateTime? Timestamp { get; set; }
}

public partial class AIBotService(ITelegramBotClient botClient, ILogger<AIBotService> logger, IServiceScopeFactory scopeFactory, IHttpClientFactory httpClientFactory, IOptions<BotConfiguration> options) : BackgroundService
{
    /// <summary>
    /// The model identifier placed in every completion request body.
    /// </summary>
    const string Model = "gemini-2.5-flash";

    /// <summary>
    /// StartReceiving returns at once and polls in the background, calling HandleUpdateAsync for
    /// each update. This method then only waits until the host cancels stoppingToken, which also
    /// stops the polling.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Receive all update types
        var receiverOptions = new ReceiverOptions
        {
            AllowedUpdates = Array.Empty<UpdateType>() // receive all update types
        };

        botClient.StartReceiving(
            updateHandler: HandleUpdateAsync,
            errorHandler: HandlePollingErrorAsync,
            receiverOptions: receiverOptions,
            cancellationToken: stoppingToken
        );

        logger.LogInformation("Bot started. Listening for updates...");


        // Keep the service alive until cancellation is requested
        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (TaskCanceledException) { /* graceful shutdown */ }
    }

    /// <summary>
    /// Returns the stored conversation id for the user, or creates a mapping with a new GUID string
    /// and saves it at once. If two inserts for the same new user id race, the second fails on the
    /// primary key and its exception goes up to the caller.
    /// </summary>
    async Task<string> GetOrCreateChatIdForUserAsync(BotDbContext db, long telegramUserId, CancellationToken ct)
    {
            var existing = await db.UserChatMappings.AsNoTracking().FirstOrDefaultAsync(m => m.TelegramUserId == telegramUserId, ct);
            if (existing != null) return existing.ChatId;

            var chatId = Guid.NewGuid().ToString();
            var mapping = new UserChatMapping
            {
                TelegramUserId = telegramUserId,
                ChatId = chatId,
                CreatedAt = DateTime.UtcNow,
                LastInteraction = DateTime.UtcNow,
                MessageCount = 0
            };
            db.UserChatMappings.Add(mapping);
            await db.SaveChangesAsync(ct);
            return chatId;
    }

    /// <summary>
    /// Builds the request from {role, content} objects read in Id order, with the new text appended
    /// last. For example, a stored "user: hi" and "assistant: hello" plus the new text "why?" give
    /// three messages. Both new turns are saved only after a successful reply, so a failed call
    /// stores nothing.
    /// </summary>
    async Task<string> GetAIResponseAsync(BotDbContext db, string chatId, string messageText, CancellationToken ct)
    {
        var messages = await db.ChatMessages.AsNoTracking()
            .Where(m => m.ChatId == chatId)
            .OrderBy(m => m.Id)
            .Select(m => new { role = m.Role, content = m.Message })
            .ToListAsync(ct);
        messages.Add(new { role = "user", content = messageText });

        var client = httpClientFactory.CreateClient("openai");
        // The trailing slash is trimmed before the path is appended, so a base ending in "/v1" or
        // "/v1/" both give ".../v1/chat/completions".
        using var request = new HttpRequestMessage(HttpMethod.Post, client.BaseAddress!.AbsoluteUri.TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { model = Model, messages }), System.Text.Encoding.UTF8, "application/json")
        };
        var config = options.Value;
        if (!string.IsNullOrWhiteSpace(config.ApiKey)) request.Headers.Authorization = new("Bearer", config.ApiKey);
        // Both headers are set only when configured; Referrer must be an absolute URI, or the Uri
        // constructor throws.
        if (!string.IsNullOrWhiteSpace(config.Referrer)) request.Headers.Referrer = new Uri(config.Referrer);

        using var response = await client.SendAsync(request, ct);
        // A non-success status throws here, and HandleUpdateAsync logs it, so the user gets no
        // reply.
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Reads the text of the first choice at choices[0].message.content.
        var answer = json.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()!;

        db.ChatMessages.Add(new ChatMessage { ChatId = chatId, Role = "user", Message = messageText });
        db.ChatMessages.Add(new ChatMessage { ChatId = chatId, Role = "assistant", Message = answer });
        await db.SaveChangesAsync(ct);
        // A direct SQL UPDATE outside the change tracker. It adds one per exchange, not per stored
        // message, so MessageCount counts completed question-and-answer pairs.
        await db.UserChatMappings.Where(m => m.ChatId == chatId).ExecuteUpdateAsync(s => s
            .SetProperty(m => m.MessageCount, m => m.MessageCount + 1)
            .SetProperty(m => m.LastInteraction, DateTime.UtcNow), ct);
        return answer;
    }

    async Task<UserChatMapping?> GetMappingAsync(BotDbContext db, long telegramUserId, CancellationToken ct)
    {
        return await db.UserChatMappings.AsNoTracking().FirstOrDefaultAsync(m => m.TelegramUserId == telegramUserId, ct);
    }

    async Task HandleUpdateAsync(ITelegramBotClient _, Update update, CancellationToken ct)
    {
        // One database context for each update, as the hosted service outlives them
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<BotDbContext>();
        // Ensure mappings table exists
        try
        {
            // Column names are quoted so they keep the PascalCase names that EF uses for these
            // properties. If this fails, the failure is only logged and handling goes on.
            await db.Database.ExecuteSqlRawAsync("CREATE TABLE IF NOT EXISTS \"UserChatMappings\" (\"TelegramUserId\" BIGINT PRIMARY KEY, \"ChatId\" TEXT NOT NULL, \"CreatedAt\" timestamptz DEFAULT now(), \"LastInteraction\" timestamptz DEFAULT now(), \"MessageCount\" INT DEFAULT 0);");
            await db.Database.ExecuteSqlRawAsync("CREATE TABLE IF NOT EXISTS chat_messages (\"Id\" INT GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, \"ChatId\" TEXT NOT NULL, \"Message\" TEXT NOT NULL, \"Role\" TEXT NOT NULL, \"Timestamp\" timestamptz DEFAULT now());");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not ensure UserChatMappings table exists");
        }
        try
        {
            // Only text messages are handled; every other update type ends here after the table
            // check.
            if (update.Type == UpdateType.Message && update.Message?.Text is { } messageText)
            {
                var chatId = update.Message.Chat.Id;
                // In a group the sender's user id differs from the chat id, so each sender keeps a
                // separate history even when they share a chat.
                var telegramUserId = update.Message.From?.Id ?? chatId; // fallback to chat id for private chat
                logger.LogInformation($"Received message from {chatId} (user {telegramUserId}): {messageText}");

                // Ensure mapping exists for this user and get its persistent chat id
                var mappedChatId = await GetOrCreateChatIdForUserAsync(db, telegramUserId, ct);

                var response = await GetAIResponseAsync(db, mappedChatId, messageText, ct);

                // Telegram takes at most 4096 characters a message: a longer answer goes in parts, a pair of surrogates kept whole
                var start = 0;
                // Example: a 9000-character answer is sent as 4096, 4096 and 808 characters. If
                // index 4095 holds a high surrogate, the first part is 4095 long and the next
                // starts at 4095. Because this is a do-while, an empty answer still makes one send
                // call with empty text.
                do
                {
                    var length = Math.Min(4096, response.Length - start);
                    if (length < response.Length - start && char.IsHighSurrogate(response[start + length - 1])) length--;
                    await botClient.SendMessage(
                        chatId: chatId,
                        text: response.Substring(start, length),
                        cancellationToken: ct,
                        replyParameters: new ReplyParameters { MessageId = update.Message.MessageId, AllowSendingWithoutReply = true }
                    );
                    start += length;
                } while (start < response.Length);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error handling update");
        }
    }

    /// <summary>
    /// Logs errors reported by the polling loop. Exceptions raised inside the update handler's try
    /// blocks are logged there and do not come here.
    /// </summary>
    Task HandlePollingErrorAsync(ITelegramBotClient _, Exception exception, CancellationToken __)
    {
        logger.LogError(exception, "Telegram polling error");
        return Task.CompletedTask;
    }
}
