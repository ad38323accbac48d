using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Telegram.Domain;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Telegram.Infrastructure;
using Renrelia.Hostpanel.Plugins.Telegram.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Telegram.Application;

/// <summary>
/// Le plugin Telegram : un canal de notification, une page du hub
/// d'intégrations et son essai.
/// </summary>
/// <remarks>
/// Les dépendances rentrent ici par le conteneur de l'hôte : le
/// constructeur n'instancie rien qui appartienne à l'hôte.
/// </remarks>
public sealed class TelegramNotificationPlugin : IPluginEndpoints, IPluginStatus, INotificationChannelPlugin
{
    /// <summary>
    /// L'espace de configuration de ce plugin.
    /// </summary>
    public const string PluginId = "telegram";

    /// <summary>
    /// La route de l'envoi d'essai.
    /// </summary>
    public const string TestRoute = "/test";

    private readonly TelegramSettingsReader _settings;
    private readonly IPluginStore _store;
    private readonly ILogger<TelegramNotificationPlugin> _logger;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    /// <summary>
    /// Le constructeur public, que l'hôte appelle.
    /// </summary>
    public TelegramNotificationPlugin(
        IConfiguration configuration,
        ILogger<TelegramNotificationPlugin> logger,
        IHttpClientFactory httpClientFactory,
        IPluginStore store)
        : this(
            configuration,
            logger,
            httpClientFactory.CreateClient(PluginId),
            TimeProvider.System,
            store)
    {
    }

    /// <remarks>
    /// Le constructeur des tests, qui fournit les doublures.
    /// </remarks>
    internal TelegramNotificationPlugin(
        IConfiguration configuration,
        ILogger<TelegramNotificationPlugin> logger,
        HttpClient httpClient,
        TimeProvider time,
        IPluginStore store)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(store);

        // Settings are read again on each delivery, status and test call, so configuration changes
        // apply to the next call without rebuilding the plugin.
        _settings = new TelegramSettingsReader(configuration);
        _logger = logger;
        _http = httpClient;
        // One clock is handed to PluginHttp, the API client and the notifier, so a test double
        // controls every wait.
        _time = time;
        _store = store;
    }

    /// <inheritdoc />
    public async Task<NotificationDeliveryResult> DeliverAsync(
        NotificationMessage message,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);

        TelegramNotifier notifier;
        // Only InvalidOperationException is read as missing configuration, and any other exception
        // from reading settings propagates to the host.
        try
        {
            // The options are not needed here because the notifier already holds them.
            notifier = CreateNotifier(out _);
        }
        catch (InvalidOperationException reason)
        {
            // Le plugin dit en journal pourquoi rien n'a pu partir.
            _logger.LogWarning(
                "Telegram sent nothing for event {EventId}: {Reason}", message.EventId, reason.Message);

            // Un report et non un échec : l'envoi part dès que la
            // configuration est complète.
            return NotificationDeliveryResult.RetryLater(
                null,
                FailureReasons.NotConfigured);
        }

        // The store is handed in on each call rather than held by the notifier.
        return await notifier.DeliverAsync(message, _store, ct);
    }

    /// <inheritdoc />
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Area, method and route must all match, and every other call gets 404 route_not_found.
        if (call.Area == PluginArea.Action && call.Method == PluginRouteMethod.Post && call.Route == TestRoute)
        {
            TelegramNotifier notifier;
            NotificationOptions options;
            try
            {
                notifier = CreateNotifier(out options);
            }
            catch (InvalidOperationException invalid)
            {
                // 409 : l'essai attend une configuration complète.
                return PluginReply.Problem(409, "not_configured", invalid.Message);
            }

            // The test goes to the first operator chat. With no operator chat the endpoint
            // receives null.
            var endpoint = new TelegramTestMessageEndpoint(notifier, options.OperatorChatIds.FirstOrDefault());
            return await endpoint.HandleAsync(call, ct);
        }

        return PluginReply.Problem(404, "route_not_found");
    }

    /// <inheritdoc />
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        TelegramApiClient client;
        try
        {
            // Only the client settings are read, so the status can be Ok with no operator chat
            // configured.
            client = CreateClient();
        }
        catch (InvalidOperationException invalid)
        {
            return new PluginStatusReport(PluginHealth.Error, invalid.Message);
        }

        try
        {
            var identity = await client.GetMeAsync(ct);
            // A token that authenticates but does not belong to a bot reports Degraded, not Error.
            if (!identity.IsBot)
            {
                return new PluginStatusReport(
                    PluginHealth.Degraded,
                    "The token does not belong to a bot.");
            }

            // Le @nom n'est cité que s'il forme un identifiant de chat
            // valide.
            var username = identity.Username;
            return new PluginStatusReport(
                PluginHealth.Ok,
                username is not null && ChatIds.IsChatId("@" + username)
                    ? $"Telegram accepted the bot token of @{username}."
                    : "Telegram accepted the bot token.");
        }
        catch (TelegramApiException failure) when (failure.Kind == TelegramFailureKind.Refused)
        {
            // This filtered catch must stay ahead of the general one. A refusal gets a fixed text,
            // while other failures show the exception message, which holds only operation, kind,
            // status and error code.
            return new PluginStatusReport(PluginHealth.Error, "Telegram refused the bot token.");
        }
        catch (TelegramApiException failure)
        {
            return new PluginStatusReport(PluginHealth.Error, failure.Message);
        }
    }

    /// <summary>
    /// Le client du jeton actuel, pour l'état.
    /// </summary>
    private TelegramApiClient CreateClient()
        => new(_http, new PluginHttp(_time), _settings.ReadClient(), _time);

    /// <summary>
    /// L'émetteur et les options d'un envoi depuis le jeton et les
    /// destinataires actuels.
    /// </summary>
    private TelegramNotifier CreateNotifier(out NotificationOptions options)
    {
        // The secrets come from the same settings read as the client, so the text redacted is the
        // token actually used.
        var clientOptions = _settings.ReadClient();
        options = _settings.ReadNotifications();
        return new TelegramNotifier(
            new TelegramApiClient(_http, new PluginHttp(_time), clientOptions, _time),
            options,
            MessageSafety.SecretsOf(clientOptions.BotToken),
            _time,
            _logger);
    }
}
