using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
///     Validates and masks the chat identifiers Telegram uses.
/// </summary>
/// <remarks>
///     Validation is token-matching against what the Bot API documents, not "non-empty". A chat id that is neither a 64-bit integer nor a
///     <c>@channelusername</c> fails only when the API is called, and only with a number - so a plugin that stored it as entered would be
///     saving something that cannot possibly work, and reporting success in doing so.
///     Masking the other way. A number is not a credential, but one that identifies a private group is worth keeping out of logs and
///     command output - and the last four characters are enough to tell two entries apart.
/// </remarks>
public static class ChatIds
{
    private const int MinUsernameLength = 5;
    private const int MaxUsernameLength = 32;

    /// <summary>
    ///     The largest id a channel can carry without leaving the range every integer API can hold. A <c>-100</c> prefix puts a channel at
    ///     about 1e12, far under 2^53, so this bound rejects nothing real - and it is what stops a value too long to be one from being
    ///     accepted at all.
    /// </summary>
    private const long MaxAbsoluteId = 9_007_199_254_740_991;

    private const int VisibleTail = 4;

    public static bool IsChatId(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // The '@' is stripped before the username check. "@" alone leaves an empty name and fails
        // on length.
        return value[0] == '@' ? IsUsername(value.AsSpan(1)) : IsNumeric(value);
    }

    /// <summary>
    ///     Splits an operator-entered list. Spaces are accepted as a separator because that is how a paste usually arrives.
    /// </summary>
    public static bool TryParseList(string? text, out IReadOnlyList<string> chatIds)
    {
        chatIds = [];
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var parsed = new List<string>();
        // Commas and any whitespace all separate entries. "-100123, @name\n@other" gives three
        // entries.
        foreach (var part in text.Split([',', ' ', '\n', '\r', '\t'],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            if (!IsChatId(part))
            {
                // One bad entry rejects the whole list, and chatIds stays empty.
                return false;
            }

            // Duplicates are compared ignoring case, so "@Name" then "@name" keeps only the first,
            // as written.
            if (!parsed.Contains(part, StringComparer.OrdinalIgnoreCase))
            {
                parsed.Add(part);
            }
        }

        chatIds = parsed;
        return true;
    }

    /// <summary>
    ///     <c>***1234</c>, or <c>***</c> when the id is too short for a tail to tell entries apart.
    /// </summary>
    public static string Mask(string chatId)
    {
        ArgumentNullException.ThrowIfNull(chatId);

        // "-1001234567890" becomes "***7890". "1234" and shorter become plain "***".
        return chatId.Length <= VisibleTail ? "***" : "***" + chatId[^VisibleTail..];
    }

    private static bool IsNumeric(string value)
    {
        // "-" alone leaves no digits and is rejected. "-0" and "007" are rejected for the leading
        // zero.
        var digits = value[0] == '-' ? value.AsSpan(1) : value.AsSpan();

        // No leading zero and no empty string, since the minus sign has already been stripped above.
        if (digits.Length == 0 || digits[0] == '0' || digits.IndexOfAnyExceptInRange('0', '9') >= 0)
        {
            return false;
        }

        // TryParse fails on anything outside long, for example 20 digits. The bound then narrows
        // the range to ±(2^53 − 1).
        return long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var id)
               && id is >= -MaxAbsoluteId and <= MaxAbsoluteId;
    }

    private static bool IsUsername(ReadOnlySpan<char> name)
    {
        // The name after '@' must be 5 to 32 characters and start with a letter: "@abcde" passes,
        // "@1abcd" fails.
        if (name.Length is < MinUsernameLength or > MaxUsernameLength || !char.IsAsciiLetter(name[0]))
        {
            return false;
        }

        foreach (var c in name)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '_')
            {
                return false;
            }
        }

        return true;
    }
}
