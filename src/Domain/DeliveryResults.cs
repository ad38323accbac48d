using Hostpanel.Sdk.Plugins.Notifications;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
/// Réduit les bilans des chats en résultat de livraison de l'hôte.
/// </summary>
public static class DeliveryResults
{
    /// <summary>
    /// Raison posée quand un chat a échoué sans que l'API n'en dise
    /// plus. Filet de dernier recours.
    /// </summary>
    private const string UnspecifiedFailure = "failed";

    /// <summary>
    /// Combine les bilans : sans bilan, rien n'est envoyé ; un report
    /// l'emporte, puis le premier échec, sinon le message est livré.
    /// </summary>
    /// <remarks>
    /// Un report de tour l'emporte sur un échec : la livraison est
    /// rejouée, avec la plus longue attente réclamée.
    /// </remarks>
    public static NotificationDeliveryResult Combine(IReadOnlyList<DeliveryReport> reports)
    {
        ArgumentNullException.ThrowIfNull(reports);

        // No report means no chat was addressed, so the result is a skip and not a delivery.
        if (reports.Count == 0)
        {
            return NotificationDeliveryResult.Skipped(DeliveryPlan.NoRecipient);
        }

        var retries = reports.Where(r => r.Outcome == DeliveryOutcome.RetryLater).ToList();
        if (retries.Count > 0)
        {
            // Max skips null waits and gives null only when no report asked for one: waits of 2 s
            // and 5 s give 5 s. The reason comes from the first retrying report only.
            return NotificationDeliveryResult.RetryLater(
                retries.Max(r => r.RetryAfter),
                retries[0].Reason);
        }

        // Only the first failure's reason is reported, and later failed chats add nothing to the
        // result.
        var failure = reports.FirstOrDefault(r => r.Outcome == DeliveryOutcome.Failed);
        return failure is null
            ? NotificationDeliveryResult.Delivered()
            : NotificationDeliveryResult.Failed(failure.Reason ?? UnspecifiedFailure);
    }
}
