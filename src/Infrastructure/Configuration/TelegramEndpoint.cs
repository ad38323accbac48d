namespace Renrelia.Hostpanel.Plugins.Telegram.Infrastructure.Configuration;

/// <summary>
///     Where the Bot API is, and how long an answer is allowed to take.
/// </summary>
public static class TelegramEndpoint
{
    /// <summary>
    ///     The hosted Bot API. Telegram has no sandbox of its own - a test bot is just a token like any other, pointed at the same address.
    /// </summary>
    public static readonly Uri BaseAddress = new("https://api.telegram.org/");

    /// <summary>
    ///     Long enough for a send that is already assembled, short enough that a send behind it is not left waiting on one.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    ///     The answer to a send is one small object - the message that was created - and to the identity check it is one fixed-shape record.
    ///     Nothing this plugin reads is bigger than a few hundred bytes, so an answer past this is a misconfigured proxy or an error page,
    ///     not a large response, and it is refused.
    /// </summary>
    public const int MaxAnswerBytes = 64 * 1024;

    public const string SendMessage = "sendMessage";
    public const string GetMe = "getMe";

    /// <summary>
    ///     Where one method of this bot is. The token is part of the path by design: there is nothing to put it behind a header, and the
    ///     address itself is the credential - which is why a log line prints the method and never this.
    /// </summary>
    public static Uri Method(string botToken, string method) => new(BaseAddress, $"/bot{botToken}/{method}");
}
