/*
 * Configures and runs the generic host for the bot. It binds BotConfiguration and resolves a
 * PostgreSQL connection string. It registers BotDbContext and a named "openai" HttpClient with a
 * base address and a 100-second timeout, plus a singleton Telegram client built from the
 * configured token. AIBotService then runs as the hosted service until shutdown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Telegram.Bot;

internal class Program
{
    static async Task Main(string[] args) {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.Configure<BotConfiguration>(
            builder.Configuration.GetSection("BotConfiguration"));

        // Tried in order: ConnectionStrings:DefaultConnection, then the key DEFAULT_CONNECTION,
        // then the literal key "ConnectionStrings__DefaultConnection", then a built-in local
        // default.
        var conn = builder.Configuration.GetConnectionString("DefaultConnection")
                   ?? builder.Configuration["DEFAULT_CONNECTION"]
                   ?? builder.Configuration["ConnectionStrings__DefaultConnection"]
                   ?? "Host=localhost;Database=HoosheEmamBot;Username=postgres;Password=postgres";

        builder.Services.AddDbContext<BotDbContext>(options => options.UseNpgsql(conn));

        builder.Services
            .AddHttpClient("openai")
            .ConfigureHttpClient((sp, client) =>
            {
                var bot = sp.GetRequiredService<IConfiguration>()
                            .GetSection("BotConfiguration")
                            .Get<BotConfiguration>();
                // An empty ApiBaseUrl uses the built-in address. A configured one loses its
                // trailing slash, and GetAIResponseAsync appends "/chat/completions" to it.
                var baseUrl = string.IsNullOrWhiteSpace(bot?.ApiBaseUrl)
                    ? "https://gemini.chat-gpt.me/api/openai/v1"
                    : bot!.ApiBaseUrl!.TrimEnd('/');
                client.BaseAddress = new Uri(baseUrl);
                // The timeout applies per request; when it expires the call throws, and
                // HandleUpdateAsync logs the exception.
                client.Timeout = TimeSpan.FromSeconds(100);
            });

        // The factory runs when the hosted service is constructed at startup, so a missing token
        // stops the host before polling begins.
        builder.Services.AddSingleton<ITelegramBotClient>(sp =>
        {
            var cfgOpt = sp.GetRequiredService<IConfiguration>()
                           .GetSection("BotConfiguration")
                           .Get<BotConfiguration>();
            // Tried in order: the bound section, the same key read directly, then BOT_API_KEY.
            var token = cfgOpt?.BotToken 
                      ?? sp.GetRequiredService<IConfiguration>()["BotConfiguration:BotToken"] 
                      ?? sp.GetRequiredService<IConfiguration>()["BOT_API_KEY"];
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Bot token not configured. Set BotConfiguration:BotToken in appsettings or BOT_API_KEY environment variable.");
            // A null BotApiBaseUrl leaves the library's default server address in place.
            return new TelegramBotClient(new TelegramBotClientOptions(token, cfgOpt?.BotApiBaseUrl));
        });

        builder.Services.AddHostedService<AIBotService>();
        builder.Services.AddScoped<BotDbContext>();
        var app = builder.Build();
        // Runs until shutdown, which cancels the token passed to AIBotService.ExecuteAsync.
        await app.RunAsync();
    }
}
