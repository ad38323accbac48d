namespace Renrelia.Hostpanel.Plugins.Telegram.Infrastructure.Configuration;

/// <summary>
///     The keys this plugin reads under its own namespace.
/// </summary>
/// <remarks>
///     One of these is a secret and the rest are not. Keeping the names here, and nowhere else, is what stops reading one back being a
///     second guess about where it lives.
/// </remarks>
public static class TelegramConfigKeys
{
    /// <summary>
    ///     The token from BotFather. Everything else depends on it.
    /// </summary>
    public const string BotToken = "bot_token";

    /// <summary>
    ///     Who an operator event is for, as a list of chat identifiers.
    /// </summary>
    public const string OperatorChatIds = "operator_chat_ids";

    /// <summary>
    ///     The operator-facing copy. Blank falls back to the built-in rendering.
    /// </summary>
    public const string OperatorTemplate = "operator_template";

    /// <summary>
    ///     Every key here, so a caller erases a value by name without knowing which of them are secrets - erasing one that was never set is a
    ///     no-op, and asking again is harmless.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [BotToken, OperatorChatIds, OperatorTemplate];
}
