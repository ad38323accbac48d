using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Telegram.Infrastructure.Dtos;

/// <summary>
///     The envelope Telegram wraps every answer in. <see cref="Ok" /> says which half of <see cref="Result" /> and the error fields mean
///     anything.
/// </summary>
/// <remarks>
///     The two answers that mean <em>the request may have got through, so do not send it again</em> - a bad gateway checked in front of the API
///     and a transport that gave out mid-answer - arrive here as anything but this envelope: a CDN or a proxy still talks in JSON, it just
///     says something else. So an answer that does not read as the envelope at all is itself a fact, and the caller treats it as one.
/// </remarks>
internal sealed class TelegramResponseWire<T> where T : class
{
    /// <summary>
    /// Missing "ok" reads as false, so an object without it never counts as a success.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("result")]
    public T? Result { get; set; }

    [JsonPropertyName("error_code")]
    public int? ErrorCode { get; set; }

    [JsonPropertyName("parameters")]
    public TelegramResponseParametersWire? Parameters { get; set; }
}

internal sealed class TelegramResponseParametersWire
{
    [JsonPropertyName("retry_after")]
    public int? RetryAfter { get; set; }

    /// <summary>
    /// Only whether this is present is passed on, never the id itself.
    /// </summary>
    [JsonPropertyName("migrate_to_chat_id")]
    public long? MigrateToChatId { get; set; }
}

internal sealed class TelegramMessageWire
{
    /// <summary>
    /// Nullable so a missing message_id can be told apart from 0 and rejected.
    /// </summary>
    [JsonPropertyName("message_id")]
    public long? MessageId { get; set; }
}

internal sealed class TelegramUserWire
{
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("is_bot")]
    public bool? IsBot { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }
}
