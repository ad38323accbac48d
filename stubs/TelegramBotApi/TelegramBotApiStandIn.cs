// Stands in for Telegram's Bot API, which this machine cannot reach: one bot, its token and its chats, answered in process.
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelegramBotApi;

/// <summary>
/// A message the stand-in's bot accepted.
/// </summary>
public sealed record StandInMessage(string ChatId, long MessageId, string Text);

/// <summary>
/// Answers <c>/bot&lt;token&gt;/getMe</c> and <c>/bot&lt;token&gt;/sendMessage</c> the Bot API way, with Telegram's documented limits:
/// one message a second to a chat, twenty a minute to a group.
/// </summary>
public sealed class TelegramBotApiStandIn : HttpMessageHandler
{
    private const int MaxTextLength = 4096;
    private const int GroupLimit = 20;
    private static readonly TimeSpan ChatInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan GroupWindow = TimeSpan.FromMinutes(1);

    private readonly TimeProvider _time;
    private readonly string _token;
    private readonly string _username;
    private readonly HashSet<string> _chats;
    private readonly List<StandInMessage> _messages = [];
    private readonly Dictionary<string, List<DateTimeOffset>> _sends = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    public TelegramBotApiStandIn(TimeProvider time, string token, string username, IEnumerable<string> chats)
    {
        _time = time;
        _token = token;
        _username = username;
        _chats = new HashSet<string>(chats, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every message kept so far, in the order it was accepted.
    /// </summary>
    public IReadOnlyList<StandInMessage> Messages
    {
        get
        {
            lock (_gate)
            {
                return [.. _messages];
            }
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        var slash = path.LastIndexOf('/');
        if (!path.StartsWith("/bot", StringComparison.Ordinal) || slash < 4 || path[4..slash] != _token)
        {
            return Refuse(HttpStatusCode.Unauthorized, "Unauthorized");
        }

        return path[(slash + 1)..] switch
        {
            "getMe" => Accept(new
            {
                id = long.Parse(_token[.._token.IndexOf(':')], CultureInfo.InvariantCulture),
                is_bot = true,
                first_name = _username,
                username = _username,
            }),
            "sendMessage" when request.Content is not null => Send(await request.Content.ReadAsStringAsync(ct)),
            "sendMessage" => Refuse(HttpStatusCode.BadRequest, "Bad Request: message text is empty"),
            _ => Refuse(HttpStatusCode.NotFound, "Not Found"),
        };
    }

    private HttpResponseMessage Send(string json)
    {
        string? chat;
        string? text;
        try
        {
            using var body = JsonDocument.Parse(json);
            var root = body.RootElement;
            chat = root.TryGetProperty("chat_id", out var id)
                ? id.ValueKind == JsonValueKind.Number ? id.GetRawText() : id.GetString()
                : null;
            text = root.TryGetProperty("text", out var value) ? value.GetString() : null;
        }
        catch (Exception reason) when (reason is JsonException or InvalidOperationException)
        {
            return Refuse(HttpStatusCode.BadRequest, "Bad Request: can't parse JSON");
        }

        if (chat is null || !_chats.Contains(chat))
        {
            return Refuse(HttpStatusCode.BadRequest, "Bad Request: chat not found");
        }

        if (string.IsNullOrEmpty(text))
        {
            return Refuse(HttpStatusCode.BadRequest, "Bad Request: message text is empty");
        }

        if (text.Length > MaxTextLength)
        {
            return Refuse(HttpStatusCode.BadRequest, "Bad Request: message is too long");
        }

        lock (_gate)
        {
            var now = _time.GetUtcNow();
            if (!_sends.TryGetValue(chat, out var sends))
            {
                _sends[chat] = sends = [];
            }

            sends.RemoveAll(sent => now - sent >= GroupWindow);
            var wait = TimeSpan.Zero;
            if (sends.Count > 0 && now - sends[^1] < ChatInterval)
            {
                wait = ChatInterval - (now - sends[^1]);
            }

            if (chat.StartsWith('-') && sends.Count >= GroupLimit)
            {
                wait = TimeSpan.FromTicks(Math.Max(wait.Ticks, (GroupWindow - (now - sends[0])).Ticks));
            }

            if (wait > TimeSpan.Zero)
            {
                var seconds = (int)Math.Ceiling(wait.TotalSeconds);
                var refusal = Refuse(
                    HttpStatusCode.TooManyRequests,
                    $"Too Many Requests: retry after {seconds}",
                    new { retry_after = seconds });
                refusal.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(seconds));
                return refusal;
            }

            sends.Add(now);
            var message = new StandInMessage(chat, _messages.Count(kept => string.Equals(kept.ChatId, chat, StringComparison.OrdinalIgnoreCase)) + 1, text);
            _messages.Add(message);
            return Accept(new { message_id = message.MessageId, date = now.ToUnixTimeSeconds(), text });
        }
    }

    private static HttpResponseMessage Accept(object result)
        => new(HttpStatusCode.OK) { Content = JsonContent.Create(new { ok = true, result }) };

    private static HttpResponseMessage Refuse(HttpStatusCode status, string description, object? parameters = null)
        => new(status)
        {
            Content = JsonContent.Create(new { ok = false, error_code = (int)status, description, parameters }),
        };
}
