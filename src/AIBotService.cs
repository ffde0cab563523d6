using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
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

public class BotConfiguration
{
    public string? BotToken { get; set; }
    public string? ApiBaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? Referrer { get; set; }
}

public class BotDbContext(DbContextOptions<BotDbContext> options) : DbContext(options)
{
    public DbSet<UserChatMapping> UserChatMappings => Set<UserChatMapping>();

    protected override void OnModelCreating(ModelBuilder mb)
    {
        mb.Entity<UserChatMapping>().HasKey(e => e.TelegramUserId);
        mb.Entity<UserChatMapping>().Property(e => e.TelegramUserId).ValueGeneratedNever();
        mb.Entity<UserChatMapping>().Property(e => e.ChatId).IsRequired();
        mb.Entity<UserChatMapping>().Property(e => e.CreatedAt).HasDefaultValueSql("now()");
        mb.Entity<UserChatMapping>().Property(e => e.LastInteraction).HasDefaultValueSql("now()");
        mb.Entity<UserChatMapping>().Property(e => e.MessageCount).HasDefaultValue(0);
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

public partial class AIBotService(ITelegramBotClient botClient, ILogger<AIBotService> logger, BotDbContext db) : BackgroundService
{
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

    async Task<string> GetOrCreateChatIdForUserAsync(long telegramUserId, CancellationToken ct)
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

    async Task<UserChatMapping?> GetMappingAsync(long telegramUserId, CancellationToken ct)
    {
        return await db.UserChatMappings.AsNoTracking().FirstOrDefaultAsync(m => m.TelegramUserId == telegramUserId, ct);
    }

    async Task HandleUpdateAsync(ITelegramBotClient _, Update update, CancellationToken ct)
    {
        // Ensure mappings table exists
        try
        {
            await db.Database.ExecuteSqlRawAsync("CREATE TABLE IF NOT EXISTS \"UserChatMappings\" (\"TelegramUserId\" BIGINT PRIMARY KEY, \"ChatId\" TEXT NOT NULL, \"CreatedAt\" timestamptz DEFAULT now(), \"LastInteraction\" timestamptz DEFAULT now(), \"MessageCount\" INT DEFAULT 0);");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not ensure UserChatMappings table exists");
        }
        try
        {
            if (update.Type == UpdateType.Message && update.Message?.Text is { } messageText)
            {
                var chatId = update.Message.Chat.Id;
                var telegramUserId = update.Message.From?.Id ?? chatId; // fallback to chat id for private chat
                logger.LogInformation($"Received message from {chatId} (user {telegramUserId}): {messageText}");

                // Ensure mapping exists for this user and get its persistent chat id
                var mappedChatId = await GetOrCreateChatIdForUserAsync(telegramUserId, ct);

                var response = await GetAIResponseAsync(mappedChatId, messageText, ct);

                await botClient.SendMessage(
                    chatId: chatId,
                    text: response,
                    cancellationToken: ct,
                    replyParameters: new ReplyParameters { MessageId = update.Message.MessageId, AllowSendingWithoutReply = true }
                );
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error handling update");
        }
    }

    Task HandlePollingErrorAsync(ITelegramBotClient _, Exception exception, CancellationToken __)
    {
        logger.LogError(exception, "Telegram polling error");
        return Task.CompletedTask;
    }
}
