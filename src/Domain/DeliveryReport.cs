using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
/// Le résultat final de l'envoi d'un message à un chat.
/// </summary>
/// <remarks>
/// Un enregistrement et non une exception : un chat bloqué est une
/// issue normale de la livraison, l'orchestration reçoit un bilan, le
/// compte, pas chaque chat du bilan.
/// </remarks>
public sealed record DeliveryReport(
    DeliveryOutcome Outcome,
    TimeSpan? RetryAfter = null,
    string? Reason = null,
    long? MessageId = null);
