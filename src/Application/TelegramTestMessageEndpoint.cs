using Hostpanel.Sdk.Plugins.Endpoints;
using Renrelia.Hostpanel.Plugins.Telegram.Domain;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Telegram.Application;

/// <summary>
/// L'envoi d'essai de la page d'intégrations, au premier chat des
/// opérateurs.
/// </summary>
public sealed class TelegramTestMessageEndpoint : IPluginEndpoints
{
    /// <summary>
    /// L'événement que nomment les journaux de l'essai.
    /// </summary>
    private const string TestEventId = "test";

    private const string TestText = "Hostpanel test message: Telegram notifications reach this chat.";

    private readonly TelegramNotifier _notifier;
    private readonly string? _chatId;

    /// <summary>
    /// L'essai d'un émetteur vers un chat, nul quand aucun n'est
    /// configuré.
    /// </summary>
    public TelegramTestMessageEndpoint(TelegramNotifier notifier, string? chatId)
    {
        ArgumentNullException.ThrowIfNull(notifier);

        _notifier = notifier;
        _chatId = chatId;
    }

    /// <inheritdoc />
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        if (_chatId is null)
        {
            return PluginReply.Problem(409, DeliveryPlan.NoRecipient, "No operator chat is configured.");
        }

        // The test text is cleaned and retried like a delivery.
        var report = await _notifier.SendAsync(TestEventId, _chatId, TestText, ct);
        return report switch
        {
            { Outcome: DeliveryOutcome.Delivered } => PluginReply.Ok(
                $"Telegram accepted message {report.MessageId} for chat {ChatIds.Mask(_chatId)}."),
            { Outcome: DeliveryOutcome.RetryLater } => PluginReply.Problem(503, report.Reason ?? FailureReasons.RateLimited),
            _ => PluginReply.Problem(502, report.Reason ?? FailureReasons.Refused),
        };
    }
}
