using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
///     The keys a delivery uses, derived from identifiers - never from message text.
/// </summary>
/// <remarks>
///     Text is the thing a template is free to change between two sends of the same event, so a key built from it would let the same event
///     slip through once per edit. The event id and the recipient are what stay true.
///     Hashed rather than sanitised, so an <c>@username</c> never reaches a cache key as it is, and a 40-hex key stays short.
/// </remarks>
public static class DeliveryKeys
{
    /// <summary>
    /// 40 hex characters are the first 20 of SHA-256's 32 bytes.
    /// </summary>
    private const int HashLength = 40;

    /// <summary>
    ///     Idempotency key.
    /// </summary>
    /// <remarks>
    ///     Written only once Telegram has accepted a message.
    /// </remarks>
    public static string Done(string eventId, string recipient) => "done:" + Hash(eventId, recipient);

    /// <summary>
    ///     Concurrency key - written before the API call, so a second worker of the same event backs off instead of sending again.
    /// </summary>
    public static string Lock(string eventId, string recipient) => "lock:" + Hash(eventId, recipient);

    private static string Hash(string eventId, string recipient)
    {
        // The newline keeps ("a", "bc") and ("ab", "c") apart, as long as neither part holds one.
        // The same pair always gives the same key.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(eventId + '\n' + recipient));
        // Lowercased so a key always has one spelling. Done and Lock share this hash and differ
        // only by prefix.
        return Convert.ToHexString(bytes).ToLowerInvariant()[..HashLength];
    }
}
