using Hostpanel.Sdk.Plugins.Notifications;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Telegram.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Telegram.Domain;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Telegram.Application;

/// <summary>
/// Envoie les notifications aux chats des opérateurs, une fois par
/// événement et par chat.
/// </summary>
public sealed class TelegramNotifier
{
    private readonly ITelegramApi _api;
    private readonly NotificationOptions _options;
    private readonly IReadOnlyList<string> _secrets;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>
    /// L'émetteur d'un jeton et de ses destinataires.
    /// </summary>
    public TelegramNotifier(
        ITelegramApi api,
        NotificationOptions options,
        IReadOnlyList<string> secrets,
        TimeProvider time,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);

        _api = api;
        _options = options;
        _secrets = secrets;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Livre une notification à chaque chat de son plan.
    /// </summary>
    public async Task<NotificationDeliveryResult> DeliverAsync(
        NotificationMessage message,
        IPluginStore store,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(store);

        var plan = DeliveryPlan.Of(message, _options);
        if (plan.SkipReason is { } reason)
        {
            return NotificationDeliveryResult.Skipped(reason);
        }

        var text = MessageTemplate.Render(
            _options.OperatorTemplate, MessageTemplate.DefaultOperator, message.Text, message.Number, message.Link);

        // Chats are served in the plan's order, one after the other.
        var reports = new List<DeliveryReport>(plan.ChatIds.Count);
        foreach (var chatId in plan.ChatIds)
        {
            reports.Add(await DeliverToAsync(message.EventId, chatId, text, store, ct));
        }

        return DeliveryResults.Combine(reports);
    }

    /// <summary>
    /// Envoie un texte à un chat, nettoyé, avec les reprises que
    /// permet <see cref="RetryDelays"/>.
    /// </summary>
    public async Task<DeliveryReport> SendAsync(string eventId, string chatId, string text, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(eventId);
        ArgumentNullException.ThrowIfNull(chatId);
        ArgumentNullException.ThrowIfNull(text);

        var body = MessageSafety.Clean(text, _secrets);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var sent = await _api.SendMessageAsync(chatId, body, ct);
                return new DeliveryReport(DeliveryOutcome.Delivered, MessageId: sent.MessageId);
            }
            catch (TelegramApiException failure) when (failure.IsRetryable)
            {
                // The retry number is the attempt that just failed: the first retry waits InitialDelay.
                var delay = attempt < RetryDelays.MaxSendAttempts
                    ? RetryDelays.Before(attempt, failure.RetryAfter)
                    : null;
                if (delay is null)
                {
                    _logger.LogWarning(
                        "Telegram deferred event {EventId} for chat {ChatId}: {Reason}",
                        eventId, ChatIds.Mask(chatId), failure.Message);
                    return new DeliveryReport(DeliveryOutcome.RetryLater, failure.RetryAfter, FailureReasons.Of(failure));
                }

                _logger.LogInformation(
                    "Telegram retries event {EventId} for chat {ChatId} in {Delay}: {Reason}",
                    eventId, ChatIds.Mask(chatId), delay.Value, failure.Message);
                await Task.Delay(delay.Value, _time, ct);
            }
            catch (TelegramApiException failure)
            {
                // Not sent again: an Uncertain send may already have arrived.
                _logger.LogWarning(
                    "Telegram failed event {EventId} for chat {ChatId}: {Reason}",
                    eventId, ChatIds.Mask(chatId), failure.Message);
                return new DeliveryReport(DeliveryOutcome.Failed, Reason: FailureReasons.Of(failure));
            }
        }
    }

    /// <summary>
    /// La livraison à un chat, gardée par ses clés : rien n'est envoyé
    /// deux fois pour un même événement.
    /// </summary>
    private async Task<DeliveryReport> DeliverToAsync(
        string eventId,
        string chatId,
        string text,
        IPluginStore store,
        CancellationToken ct)
    {
        var done = DeliveryKeys.Done(eventId, chatId);
        var lockKey = DeliveryKeys.Lock(eventId, chatId);
        try
        {
            if (await store.GetAsync(done, ct) is not null)
            {
                return new DeliveryReport(DeliveryOutcome.Delivered);
            }

            if (!await store.TryAddAsync(lockKey, eventId, ct))
            {
                return new DeliveryReport(DeliveryOutcome.RetryLater, Reason: FailureReasons.DeliveryInProgress);
            }
        }
        catch (PluginStoreException failure)
        {
            _logger.LogWarning(
                "Telegram sent nothing for event {EventId} to chat {ChatId}: {Reason}",
                eventId, ChatIds.Mask(chatId), failure.Message);
            return new DeliveryReport(DeliveryOutcome.RetryLater, Reason: FailureReasons.StoreUnavailable);
        }

        try
        {
            var report = await SendAsync(eventId, chatId, text, ct);
            if (report.Outcome == DeliveryOutcome.Delivered)
            {
                await StoreQuietlyAsync(eventId, chatId, () => store.TryAddAsync(done, eventId, ct));
            }

            return report;
        }
        finally
        {
            // The lock goes on every path, a cancelled delivery included.
            await StoreQuietlyAsync(eventId, chatId, () => store.RemoveAsync(lockKey, CancellationToken.None));
        }
    }

    /// <summary>
    /// Une écriture de la table dont l'échec n'est que journalisé :
    /// une fois Telegram d'accord, le chat reste livré.
    /// </summary>
    private async Task StoreQuietlyAsync(string eventId, string chatId, Func<Task> write)
    {
        try
        {
            await write();
        }
        catch (PluginStoreException failure)
        {
            _logger.LogWarning(
                "Telegram could not record event {EventId} for chat {ChatId}: {Reason}",
                eventId, ChatIds.Mask(chatId), failure.Message);
        }
    }
}
