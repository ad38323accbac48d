using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Telegram.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Telegram.Domain;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Telegram.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Telegram.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Telegram.Infrastructure;

/// <summary>
///     The one place that knows how to talk to the Bot API. It works with what it is given and answers with a typed value, leaving it to the
///     caller to decide what an answer means.
/// </summary>
/// <remarks>
///     That split is what keeps the whole integration testable. This class reads the answer and reports an outcome, and moving it so that it
///     did anything else would push the policy back down into the code that can least afford to be wrong about it.
/// </remarks>
internal sealed partial class TelegramApiClient : ITelegramApi
{
    /// <summary>
    /// Operation labels carried by every TelegramApiException raised here, so a failure names which
    /// call it came from.
    /// </summary>
    private const string SendOperation = "send message";
    private const string GetMeOperation = "read bot";
    private const string JsonMediaType = "application/json";

    private readonly HttpClient _http;
    private readonly PluginHttp _pluginHttp;
    private readonly TelegramClientOptions _options;
    private readonly TimeProvider _time;

    public TelegramApiClient(HttpClient http, PluginHttp pluginHttp, TelegramClientOptions options, TimeProvider time)
    {
        _http = http;
        _pluginHttp = pluginHttp;
        _options = options;
        _time = time;
    }

    public async Task<SentMessage> SendMessageAsync(string chatId, string text, CancellationToken ct)
    {
        var uri = TelegramEndpoint.Method(_options.BotToken, TelegramEndpoint.SendMessage);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = SendMessageBody(chatId, text) };

        var answer = await SendAsync<TelegramMessageWire>(request, uri, SendOperation, ct);
        // A 2xx answer whose result has no message_id is unreadable. The status is given as 200
        // because only a success status gets this far.
        var messageId = answer.MessageId
                        ?? throw new TelegramApiException(SendOperation, TelegramFailureKind.UnreadableAnswer,
                            (int)HttpStatusCode.OK);
        return new SentMessage(messageId);
    }

    public async Task<BotIdentity> GetMeAsync(CancellationToken ct)
    {
        var uri = TelegramEndpoint.Method(_options.BotToken, TelegramEndpoint.GetMe);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);

        var answer = await SendAsync<TelegramUserWire>(request, uri, GetMeOperation, ct);
        var id = answer.Id
                 ?? throw new TelegramApiException(GetMeOperation, TelegramFailureKind.UnreadableAnswer,
                     (int)HttpStatusCode.OK);
        // A result without is_bot reads as false, so an unclear answer never shows up as a bot.
        return new BotIdentity(id, answer.Username, answer.IsBot ?? false);
    }

    private static ByteArrayContent SendMessageBody(string chatId, string text)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // A numeric id goes out as a number, which is what Telegram's own examples do and what a private chat needs.
            // A public channel is named by its username instead, and Telegram accepts that in the same field.
            if (long.TryParse(chatId, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var id))
            {
                // For example, "-1001234567890" goes out as the JSON number -1001234567890, while
                // "@name" stays a string.
                writer.WriteNumber("chat_id", id);
            }
            else
            {
                writer.WriteString("chat_id", chatId);
            }

            writer.WriteString("text", text);
            // The preview would pull an arbitrary page out of whatever a template or a link contributed, which is a surprise a
            // notification has no business springing - and on a filtered network it would mean an outbound fetch the message
            // did not ask for, for no reason at all.
            writer.WriteStartObject("link_preview_options");
            writer.WriteBoolean("is_disabled", true);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // The writer's using block has ended here, which flushes it. Reading the stream any
        // earlier would miss bytes still held in the writer's buffer.
        return new ByteArrayContent(stream.ToArray())
        {
            Headers = { ContentType = new MediaTypeHeaderValue(JsonMediaType) { CharSet = "utf-8" } }
        };
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, Uri address, string operation, CancellationToken ct) where T : class
    {
        HttpResponseMessage response;
        byte[] answer;
        try
        {
            // Only transport failures and HttpClient's timeout become Uncertain. A cancellation of ct
            // is not caught and reaches the caller unchanged.
            response = await _http.SendAsync(request, ct);
        }
        catch (TaskCanceledException reason) when (reason.InnerException is TimeoutException)
        {
            throw Uncertain(operation, address, reason);
        }
        catch (HttpRequestException reason)
        {
            throw Uncertain(operation, address, reason);
        }

        // From here on the response is disposed on every path, including each throw below.
        using (response)
        {
            try
            {
                answer = await response.Content.ReadAsByteArrayAsync(ct);
            }
            catch (HttpRequestException reason)
            {
                throw Uncertain(operation, address, reason);
            }

            // The limit applies to the bytes already read. An oversized body is unreadable
            // whatever its status, even a success.
            if (answer.Length > TelegramEndpoint.MaxAnswerBytes)
            {
                throw new TelegramApiException(operation, TelegramFailureKind.UnreadableAnswer, (int)response.StatusCode);
            }

            // Null means the body was not JSON of this shape, for example an HTML error page from
            // a proxy.
            var envelope = Envelope<T>(answer);

            // This is a refusal only when both signals agree: an error status and an envelope with
            // ok false. It carries Telegram's error code, the Retry-After header and whether a
            // migrate id was given.
            if (!response.IsSuccessStatusCode && envelope is { Ok: false })
            {
                throw new TelegramApiException(operation, KindOf(response.StatusCode), (int)response.StatusCode,
                    envelope.ErrorCode, RetryAfterOf(response), envelope.Parameters?.MigrateToChatId is not null);
            }

            if (!response.IsSuccessStatusCode)
            {
                // Telegram could not be reached at all: a CDN or a proxy answered instead, or the answer was cut off. The request
                // may have got through, so it is not something to retry - and it is not the same as a refusal either.
                throw new TelegramApiException(operation, TelegramFailureKind.UnreadableAnswer,
                    (int)response.StatusCode);
            }

            // A success status does not make the answer good. A missing envelope, ok false or a
            // null result are all unreadable.
            if (envelope is null || !envelope.Ok || envelope.Result is null)
            {
                throw new TelegramApiException(operation, TelegramFailureKind.UnreadableAnswer,
                    (int)response.StatusCode);
            }

            return envelope.Result;
        }
    }

    private static TelegramResponseWire<T>? Envelope<T>(byte[] answer) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<TelegramResponseWire<T>>(answer);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Delta wins over date. A date already past gives zero rather than a negative wait: 10:00:05
    /// read at 10:00:07 is zero. No header gives null.
    /// </summary>
    private TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var retry = response.Headers.RetryAfter;
        if (retry?.Delta is { } delta)
        {
            return delta;
        }

        if (retry?.Date is { } date)
        {
            var wait = date - _time.GetUtcNow();
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }

        return null;
    }

    /// <summary>
    /// 429 maps to RateLimited and every other 4xx to Refused. 5xx, 3xx and anything else map to
    /// Uncertain.
    /// </summary>
    private static TelegramFailureKind KindOf(HttpStatusCode status)
    {
        if ((int)status >= 400 && (int)status < 500)
        {
            return status == HttpStatusCode.TooManyRequests
                ? TelegramFailureKind.RateLimited
                : TelegramFailureKind.Refused;
        }

        return TelegramFailureKind.Uncertain;
    }
}
