using System.Net;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Telegram.Application;
using Renrelia.Hostpanel.Plugins.Telegram.Domain;
using TelegramBotApi;

namespace Renrelia.Hostpanel.Plugins.Telegram.Tests;

/// <summary>
/// The plugin as the host joins it, on the Bot API stand-in or a handler of the test's own.
/// </summary>
internal sealed class Harness
{
    public const string Token = "7000000001:AAHtestTokenForTheStandInOnly_0123456789";
    public const string Group = "-1001234567890";
    public const string Ops = "@hostpanel_ops";

    public Harness(
        string? token = Token,
        string chats = Group + ", " + Ops,
        HttpMessageHandler? handler = null,
        IPluginStore? store = null)
    {
        Telegram = new TelegramBotApiStandIn(Time, Token, "hostpanel_test_bot", [Group, Ops]);
        Store = store ?? new InMemoryPluginStore();
        Plugin = new TelegramNotificationPlugin(
            Settings(token, chats, "{text}\n#{number} {link}"),
            NullLogger<TelegramNotificationPlugin>.Instance,
            new HttpClient(handler ?? Telegram),
            Time,
            Store);
    }

    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2026, 12, 15, 9, 0, 0, TimeSpan.Zero));

    public TelegramBotApiStandIn Telegram { get; }

    public IPluginStore Store { get; }

    public TelegramNotificationPlugin Plugin { get; }

    public static IConfiguration Settings(string? token, string? chats, string? template)
        => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["integration:telegram:bot_token"] = token,
            ["integration:telegram:operator_chat_ids"] = chats,
            ["integration:telegram:operator_template"] = template,
        }).Build();

    public static NotificationMessage Message(string text = "Invoice 42 paid")
        => new("evt-1", NotificationAudience.Recipient, text, "A-1", "https://panel.example/a/1");
}

/// <summary>
/// Answers every request with what the test hands it, and counts them.
/// </summary>
internal sealed class AnswerHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public int Calls { get; private set; }

    public static HttpResponseMessage Json(HttpStatusCode status, string body)
        => new(status) { Content = new StringContent(body) };

    public static HttpResponseMessage RateLimited(int seconds)
    {
        var answer = Json(HttpStatusCode.TooManyRequests, """{"ok":false,"error_code":429}""");
        answer.Headers.RetryAfter = new(TimeSpan.FromSeconds(seconds));
        return answer;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Calls++;
        return Task.FromResult(answer(request));
    }
}

internal sealed class FailingStore : IPluginStore
{
    public Task<string?> GetAsync(string key, CancellationToken ct) => throw new PluginStoreException("table offline");

    public Task<bool> TryAddAsync(string key, string value, CancellationToken ct) => throw new PluginStoreException("table offline");

    public Task RemoveAsync(string key, CancellationToken ct) => throw new PluginStoreException("table offline");
}

public sealed class PluginJobsTests
{
    private static readonly PluginCall PostTest = new(PluginArea.Action, PluginRouteMethod.Post, "/test");

    [Fact]
    public async Task Deliver_sends_the_rendered_cleaned_text_to_each_chat_once()
    {
        var host = new Harness();
        var message = Harness.Message($"Paid with 4111 1111 1111 1111 by {Harness.Token}");

        var first = await host.Plugin.DeliverAsync(message, CancellationToken.None);
        var again = await host.Plugin.DeliverAsync(message, CancellationToken.None);
        var customer = await host.Plugin.DeliverAsync(message with { Audience = NotificationAudience.Customer }, CancellationToken.None);
        var unconfigured = await new Harness(token: null).Plugin.DeliverAsync(message, CancellationToken.None);

        Assert.Equal(NotificationDeliveryStatus.Delivered, first.Status);
        Assert.Equal(NotificationDeliveryStatus.Delivered, again.Status);
        Assert.Equal([Harness.Group, Harness.Ops], host.Telegram.Messages.Select(kept => kept.ChatId));
        Assert.All(host.Telegram.Messages, kept => Assert.Equal(
            "Paid with [redacted] by [redacted]\n#A-1 https://panel.example/a/1", kept.Text));
        Assert.Equal((NotificationDeliveryStatus.Skipped, DeliveryPlan.AudienceNotSupported), (customer.Status, customer.Reason));
        Assert.Equal((NotificationDeliveryStatus.RetryLater, FailureReasons.NotConfigured), (unconfigured.Status, unconfigured.Reason));
    }

    [Fact]
    public async Task Test_message_reaches_the_first_chat_on_its_route_only()
    {
        var host = new Harness();

        var reply = await host.Plugin.HandleAsync(PostTest, CancellationToken.None);
        var other = await host.Plugin.HandleAsync(PostTest with { Method = PluginRouteMethod.Get }, CancellationToken.None);
        var unconfigured = await new Harness(token: null).Plugin.HandleAsync(PostTest, CancellationToken.None);
        var noChat = await new Harness(chats: "").Plugin.HandleAsync(PostTest, CancellationToken.None);

        Assert.Equal(200, reply.Status);
        Assert.Equal("Telegram accepted message 1 for chat ***7890.", reply.Detail);
        Assert.Equal(Harness.Group, Assert.Single(host.Telegram.Messages).ChatId);
        Assert.Equal((404, "route_not_found"), (other.Status, other.Code));
        Assert.Equal((409, "not_configured"), (unconfigured.Status, unconfigured.Code));
        Assert.Equal((409, DeliveryPlan.NoRecipient), (noChat.Status, noChat.Code));
    }

    [Fact]
    public async Task Status_names_the_bot_or_says_the_token_was_refused()
    {
        var ok = await new Harness().Plugin.GetStatusAsync(CancellationToken.None);
        var refused = await new Harness(token: "7000000002:AAHanotherTokenTheStandInNeverIssued_01")
            .Plugin.GetStatusAsync(CancellationToken.None);

        Assert.Equal(new PluginStatusReport(PluginHealth.Ok, "Telegram accepted the bot token of @hostpanel_test_bot."), ok);
        Assert.Equal(new PluginStatusReport(PluginHealth.Error, "Telegram refused the bot token."), refused);
    }

    [Fact]
    public async Task A_rate_limited_send_is_sent_again_once_the_clock_passes_the_wait()
    {
        var host = new Harness(chats: Harness.Group);
        await host.Plugin.HandleAsync(PostTest, CancellationToken.None);

        // The stand-in allows one message a second to a chat, so this send is answered 429 first.
        var delivery = host.Plugin.DeliverAsync(Harness.Message(), CancellationToken.None);
        Assert.False(delivery.IsCompleted);
        host.Time.Advance(TimeSpan.FromSeconds(1));

        Assert.Equal(NotificationDeliveryStatus.Delivered, (await delivery).Status);
        Assert.Equal([1L, 2L], host.Telegram.Messages.Select(kept => kept.MessageId));
    }

    [Fact]
    public async Task A_wait_past_five_seconds_is_left_to_the_host()
    {
        var handler = new AnswerHandler(_ => AnswerHandler.RateLimited(30));

        var result = await new Harness(chats: Harness.Group, handler: handler).Plugin.DeliverAsync(Harness.Message(), CancellationToken.None);

        Assert.Equal(NotificationDeliveryResult.RetryLater(TimeSpan.FromSeconds(30), FailureReasons.RateLimited), result);
        Assert.Equal(1, handler.Calls);
    }

    [Fact]
    public async Task A_held_lock_or_an_unavailable_store_sends_nothing()
    {
        var locked = new Harness(chats: Harness.Group);
        await locked.Store.TryAddAsync(DeliveryKeys.Lock("evt-1", Harness.Group), "other worker", CancellationToken.None);
        var offline = new Harness(chats: Harness.Group, store: new FailingStore());

        var inProgress = await locked.Plugin.DeliverAsync(Harness.Message(), CancellationToken.None);
        var unavailable = await offline.Plugin.DeliverAsync(Harness.Message(), CancellationToken.None);

        Assert.Equal(NotificationDeliveryResult.RetryLater(null, FailureReasons.DeliveryInProgress), inProgress);
        Assert.Equal(NotificationDeliveryResult.RetryLater(null, FailureReasons.StoreUnavailable), unavailable);
        Assert.Empty(locked.Telegram.Messages);
        Assert.Empty(offline.Telegram.Messages);
    }

    [Fact]
    public async Task An_uncertain_send_is_not_sent_again_and_frees_its_lock()
    {
        var handler = new AnswerHandler(_ => throw new HttpRequestException("connection reset"));
        var host = new Harness(chats: Harness.Group, handler: handler);

        var result = await host.Plugin.DeliverAsync(Harness.Message(), CancellationToken.None);
        Assert.Equal(1, handler.Calls);
        await host.Plugin.DeliverAsync(Harness.Message(), CancellationToken.None);

        Assert.Equal(NotificationDeliveryResult.Failed(FailureReasons.OutcomeUnknown), result);
        Assert.Equal(2, handler.Calls);
    }
}
