namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
///     The shape a bot token is issued in.
/// </summary>
/// <remarks>
///     Two things are true of every one and worth knowing before the network is involved. The id before the colon is digits with no leading
///     zero - BotFather never issues one - and the secret has a length band Telegram keeps issuing inside. Both ends of the band are
///     checked: a token too short is the same mistake as one too long, and a check that named only one of them reports a wrong token as a
///     right one.
/// </remarks>
public static class BotTokens
{
    private const int MinIdDigits = 1;
    private const int MaxIdDigits = 19;           // a signed 64-bit id, which is what getMe reports
    private const int MinSecretLength = 30;
    private const int MaxSecretLength = 64;

    /// <summary>
    ///     Whether <paramref name="value" /> <em>is</em> a bot token as Telegram issues one - the id, a colon, and the secret - and nothing
    ///     else has been wrapped around it by the person who pasted it in.
    /// </summary>
    /// <remarks>
    ///     A token arrives by being copied out of a message, and whatever surrounds it in that message comes along - most often the
    ///     backticks or code formatting it was shown in. A token wrapped in them is not the token at all, and the API refuses it as not
    ///     found, with nothing to tell the operator what is wrong. Checking the shape here is what makes that paste an answer instead of a
    ///     symptom.
    /// </remarks>
    public static bool IsBotToken(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        var separator = value.IndexOf(':', StringComparison.Ordinal);
        // The separator index is the id's length. -1 (no colon) and 0 (empty id) both fail here.
        // So does an id longer than 19 digits.
        if (separator < MinIdDigits || separator > MaxIdDigits)
        {
            return false;
        }

        var id = value.AsSpan(0, separator);
        var secret = value.AsSpan(separator + 1);

        // The check above guarantees at least one digit, so id[0] exists.
        if (id[0] == '0' || id.IndexOfAnyExceptInRange('0', '9') >= 0)
        {
            return false;
        }

        // The length counts everything after the first colon. A second colon lands in the secret
        // and fails the alphabet check below.
        if (secret.Length is < MinSecretLength or > MaxSecretLength)
        {
            return false;
        }

        // Base64url - the alphabet these are issued in. Nothing outside it can be a separator somebody forgot they typed.
        foreach (var character in secret)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_')
            {
                return false;
            }
        }

        return true;
    }
}
