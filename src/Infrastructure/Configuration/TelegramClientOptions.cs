using Renrelia.Hostpanel.Plugins.Telegram.Domain;

namespace Renrelia.Hostpanel.Plugins.Telegram.Infrastructure.Configuration;

/// <summary>
///     Everything needed to talk to Bot API.
/// </summary>
public sealed class TelegramClientOptions
{
    /// <summary>
    /// Nothing is checked here. TelegramSettingsReader.ReadClient checks the token's shape before
    /// building one.
    /// </summary>
    public TelegramClientOptions(string botToken) => BotToken = botToken;

    /// <summary>
    ///     The full token as BotFather issued it: the bot id, a colon, and the secret - it is the one thing that opens the bot's chats,
    ///     so it travels this code like a password and is never written into an exception or the log.
    /// </summary>
    public string BotToken { get; }
}
