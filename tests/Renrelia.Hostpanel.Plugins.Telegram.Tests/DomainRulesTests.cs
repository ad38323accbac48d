using Hostpanel.Sdk.Plugins.Notifications;
using Renrelia.Hostpanel.Plugins.Telegram.Domain;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Telegram.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Telegram.Tests;

public sealed class DomainRulesTests
{
    [Theory]
    [InlineData(Harness.Token, true)]
    [InlineData("`" + Harness.Token + "`", false)]
    [InlineData("0700000001:AAHtestTokenForTheStandInOnly_0123456789", false)]
    [InlineData("7000000001AAHtestTokenForTheStandInOnly_0123456789", false)]
    [InlineData("70000000011234567890:AAHtestTokenForTheStandInOnly_0123456", false)]
    [InlineData("7000000001:AAHtooShortForASecret_0123456", false)]
    [InlineData("7000000001:AAHtestTokenForTheStandInOnly_0123456789AAHtestTokenForTheStandIn", false)]
    [InlineData("7000000001:AAHtestTokenForTheStandIn:Only_0123456789", false)]
    public void IsBotToken_takes_the_issued_shape_only(string value, bool expected)
        => Assert.Equal(expected, BotTokens.IsBotToken(value));

    [Theory]
    [InlineData("-1001234567890", true)]
    [InlineData("@abcde", true)]
    [InlineData("@abcd", false)]
    [InlineData("@1abcd", false)]
    [InlineData("007", false)]
    [InlineData("-", false)]
    [InlineData("9007199254740992", false)]
    public void IsChatId_takes_a_bounded_number_or_a_username(string value, bool expected)
        => Assert.Equal(expected, ChatIds.IsChatId(value));

    [Fact]
    public void Chat_lists_split_dedupe_and_mask()
    {
        Assert.True(ChatIds.TryParseList("-100123, @Named\n@named\t42", out var chats));
        Assert.Equal(["-100123", "@Named", "42"], chats);
        Assert.False(ChatIds.TryParseList("-100123, nope", out var rejected));
        Assert.Empty(rejected);
        Assert.Equal(("***0123", "***"), (ChatIds.Mask("-100123"), ChatIds.Mask("1234")));
    }

    [Fact]
    public void Clean_redacts_secrets_and_card_numbers_then_cuts()
    {
        var secrets = MessageSafety.SecretsOf(Harness.Token);
        var cleaned = MessageSafety.Clean(
            $"{Harness.Token} / {Harness.Token[11..]} / 4111-1111-1111-1111 / 4111 1111 1111 1112 / 41111111111111111111",
            secrets);
        var surrogate = MessageSafety.Clean(new string('a', MessageSafety.MaxBodyLength - 1) + "\U0001F600b", []);

        Assert.Equal(
            "[redacted] / [redacted] / [redacted] / 4111 1111 1111 1112 / 41111111111111111111", cleaned);
        Assert.Equal(new string('a', MessageSafety.MaxBodyLength - 1), surrogate);
        Assert.Equal(MessageSafety.MaxBodyLength, MessageSafety.Clean(new string('a', 5000), []).Length);
    }

    [Theory]
    [InlineData(null, "hi", null, null, "hi")]
    [InlineData("  ", "hi", "A-1", "https://l", "hi\nhttps://l")]
    [InlineData("{number}: {text} {name}", "{link}", "A-1", "https://l", "A-1: {link} {name}")]
    [InlineData("{number}", "hi", null, null, "hi")]
    public void Render_fills_the_three_tokens_once(string? template, string text, string? number, string? link, string expected)
        => Assert.Equal(expected, MessageTemplate.Render(template, MessageTemplate.DefaultOperator, text, number, link));

    [Theory]
    [InlineData(1, null, 1.0)]
    [InlineData(3, null, 4.0)]
    [InlineData(9, null, 5.0)]
    [InlineData(1, 3.0, 3.0)]
    [InlineData(1, 5.0, 5.0)]
    [InlineData(1, 5.5, null)]
    public void Before_doubles_up_to_five_seconds_and_gives_up_past_them(int retry, double? retryAfter, double? expected)
        => Assert.Equal(
            expected is { } seconds ? TimeSpan.FromSeconds(seconds) : null,
            RetryDelays.Before(retry, retryAfter is { } after ? TimeSpan.FromSeconds(after) : null));

    [Fact]
    public void Reasons_follow_the_failure()
    {
        Assert.Equal(
            ["rate_limited", "outcome_unknown", "unreadable_answer", "chat_migrated", "telegram_403", "refused"],
            new[]
            {
                new TelegramApiException("op", TelegramFailureKind.RateLimited, 429, 429),
                new TelegramApiException("op", TelegramFailureKind.Uncertain),
                new TelegramApiException("op", TelegramFailureKind.UnreadableAnswer, 502),
                new TelegramApiException("op", TelegramFailureKind.Refused, 400, 400, chatMigrated: true),
                new TelegramApiException("op", TelegramFailureKind.Refused, 403, 403),
                new TelegramApiException("op", TelegramFailureKind.Refused, 404),
            }.Select(FailureReasons.Of));
    }

    [Fact]
    public void Combine_puts_a_retry_before_a_failure_before_delivery()
    {
        var delivered = new DeliveryReport(DeliveryOutcome.Delivered);
        var failed = new DeliveryReport(DeliveryOutcome.Failed, Reason: "telegram_403");
        var retries = new[]
        {
            new DeliveryReport(DeliveryOutcome.RetryLater, TimeSpan.FromSeconds(2), "rate_limited"),
            new DeliveryReport(DeliveryOutcome.RetryLater, TimeSpan.FromSeconds(5), "delivery_in_progress"),
        };

        Assert.Equal(NotificationDeliveryResult.Skipped("no_recipient"), DeliveryResults.Combine([]));
        Assert.Equal(NotificationDeliveryResult.Delivered(), DeliveryResults.Combine([delivered, delivered]));
        Assert.Equal(NotificationDeliveryResult.Failed("telegram_403"), DeliveryResults.Combine([delivered, failed]));
        Assert.Equal(
            NotificationDeliveryResult.RetryLater(TimeSpan.FromSeconds(5), "rate_limited"),
            DeliveryResults.Combine([failed, .. retries]));
    }

    [Fact]
    public void Settings_trim_the_token_keep_the_template_and_refuse_bad_values()
    {
        static TelegramSettingsReader Reader(string? token, string? chats = null, string? template = null)
            => new(Harness.Settings(token, chats, template));

        var options = Reader($"  {Harness.Token}\n", " ", " {text} ").ReadNotifications();

        Assert.Equal(Harness.Token, Reader($"  {Harness.Token}\n").ReadClient().BotToken);
        Assert.Equal((0, " {text} "), (options.OperatorChatIds.Count, options.OperatorTemplate));
        Assert.Throws<InvalidOperationException>(() => Reader(null).ReadClient());
        Assert.Throws<InvalidOperationException>(() => Reader("`" + Harness.Token + "`").ReadClient());
        Assert.Throws<InvalidOperationException>(() => Reader(Harness.Token, "-100123, nope").ReadNotifications());
    }
}
