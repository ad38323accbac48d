/*
 * Checks how TelegramApiClient turns failed sends into TelegramApiException values with a failure
 * kind, codes and a retry wait. Each test feeds a scripted HTTP answer or thrown exception to
 * SendMessageAsync and reads the resulting exception.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Http;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Telegram.Infrastructure;
using Renrelia.Hostpanel.Plugins.Telegram.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Telegram.Tests;

public sealed class TelegramApiClientTests
{
    /// <summary>
    /// Builds a fresh client over a handler that replies through the given function, so every
    /// failing case also asserts that the bot token never appears in the exception text.
    /// </summary>
    private static async Task<TelegramApiException> FailureOf(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        // One FakeTimeProvider is shared by PluginHttp and the client, so both see the same clock.
        var time = new FakeTimeProvider();
        var client = new TelegramApiClient(
            new HttpClient(new AnswerHandler(answer)), new PluginHttp(time), new TelegramClientOptions(Harness.Token), time);
        var failure = await Assert.ThrowsAsync<TelegramApiException>(() => client.SendMessageAsync(Harness.Group, "hi", CancellationToken.None));
        Assert.DoesNotContain(Harness.Token, failure.ToString());
        return failure;
    }

    [Fact]
    public async Task Refusals_carry_their_kind_code_and_wait()
    {
        // A rate-limit answer with a 3-second wait must surface as code 429 and a RetryAfter of 3
        // seconds.
        var limited = await FailureOf(_ => AnswerHandler.RateLimited(3));
        // A 400 body carrying migrate_to_chat_id must set ChatMigrated.
        var refused = await FailureOf(_ => AnswerHandler.Json(
            HttpStatusCode.BadRequest, """{"ok":false,"error_code":400,"parameters":{"migrate_to_chat_id":-100987}}"""));

        Assert.Equal((TelegramFailureKind.RateLimited, 429, TimeSpan.FromSeconds(3)), (limited.Kind, limited.ErrorCode, limited.RetryAfter));
        Assert.Equal((TelegramFailureKind.Refused, 400, true), (refused.Kind, refused.ErrorCode, refused.ChatMigrated));
    }

    [Fact]
    public async Task Answers_that_are_not_the_envelope_are_unreadable()
    {
        var page = await FailureOf(_ => AnswerHandler.Json(HttpStatusCode.BadGateway, "<html>Bad gateway</html>"));
        // Padding with MaxAnswerBytes characters pushes the body past that limit, so even a 200
        // with ok true counts as unreadable.
        var oversized = await FailureOf(_ => AnswerHandler.Json(
            HttpStatusCode.OK, $$"""{"ok":true,"result":{"message_id":1},"pad":"{{new string('x', TelegramEndpoint.MaxAnswerBytes)}}"}"""));

        Assert.Equal((TelegramFailureKind.UnreadableAnswer, 502), (page.Kind, page.HttpStatus));
        Assert.Equal((TelegramFailureKind.UnreadableAnswer, 200), (oversized.Kind, oversized.HttpStatus));
    }

    [Fact]
    public async Task Transport_failures_and_timeouts_are_uncertain()
    {
        // No response ever arrives here, so HttpStatus is expected to be null.
        var reset = await FailureOf(request => throw new HttpRequestException($"reset on {request.RequestUri}"));
        var timeout = await FailureOf(_ => throw new TaskCanceledException("timed out", new TimeoutException()));

        Assert.Equal((TelegramFailureKind.Uncertain, null), (reset.Kind, reset.HttpStatus));
        Assert.Equal(TelegramFailureKind.Uncertain, timeout.Kind);
    }
}
