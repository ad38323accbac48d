namespace Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;

/// <summary>
/// L'issue de l'envoi d'un message à un chat.
/// </summary>
public enum DeliveryOutcome
{
    Delivered,
    RetryLater,
    Failed,
}
