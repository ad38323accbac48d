using Renrelia.Hostpanel.Plugins.Telegram.Domain;
using Microsoft.Extensions.Configuration;

namespace Renrelia.Hostpanel.Plugins.Telegram.Infrastructure.Configuration;

/// <summary>
///     Reads this plugin's settings. Kept on its own so the rules about what a value has to be are not re-done, or done differently, by every
///     call site that wants one.
/// </summary>
public sealed class TelegramSettingsReader
{
    /// <summary>
    /// Every key is read as "integration:telegram:&lt;key&gt;", for example
    /// integration:telegram:bot_token. ':' is the configuration section separator.
    /// </summary>
    private const string PluginId = "telegram";

    private readonly IConfiguration _configuration;

    public TelegramSettingsReader(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _configuration = configuration;
    }

    /// <summary>
    ///     Read what the client needs to talk to the API, so a malformed token is caught here rather than as an error from the API on the
    ///     first send.
    /// </summary>
    /// <exception cref="InvalidOperationException">The token is missing or is not shaped like a bot token.</exception>
    public TelegramClientOptions ReadClient()
    {
        // The token is trimmed before the shape check. Whitespace around a paste is accepted, but
        // backticks still fail.
        var token = Read(TelegramConfigKeys.BotToken);
        if (token is null)
        {
            throw Invalid("The bot token is missing.");
        }

        if (!BotTokens.IsBotToken(token))
        {
            throw Invalid("The bot token is not the bot id, a colon and the secret, as BotFather gives it.");
        }

        return new TelegramClientOptions(token);
    }

    /// <summary>
    ///     The token as it is stored, if any - for the few places that only need to know whether there is one, and must not be handed a
    ///     half-read set of options by accident.
    /// </summary>
    public string? ReadBotToken() => Read(TelegramConfigKeys.BotToken);

    public NotificationOptions ReadNotifications()
    {
        // A missing or blank list parses as empty, not as an error. DeliveryPlan then skips the
        // event with no_recipient.
        if (!ChatIds.TryParseList(Read(TelegramConfigKeys.OperatorChatIds), out var chatIds))
        {
            throw Invalid("An operator chat id is not a number such as -1001234567890 or a public @username.");
        }

        // Read untrimmed so the template's own leading and trailing whitespace survives. An
        // all-blank value is still null.
        var template = ReadRaw(TelegramConfigKeys.OperatorTemplate);

        return new NotificationOptions(chatIds, template);
    }

    private static InvalidOperationException Invalid(string message)
    {
        return new InvalidOperationException("Telegram: " + message);
    }

    /// <summary>
    ///     A setting is most often something the operator typed and therefore carries the whitespace they came with, so it is trimmed; a
    ///     template is read back exactly as it was saved and left alone, since what they validate is what it renders.
    /// </summary>
    private string? Read(string key)
    {
        var value = _configuration["integration:" + PluginId + ":" + key];
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private string? ReadRaw(string key)
    {
        var value = _configuration["integration:" + PluginId + ":" + key];
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
