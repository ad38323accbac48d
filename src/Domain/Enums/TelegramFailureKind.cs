namespace Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;

/// <summary>
/// La nature d'un échec de l'API Telegram.
/// </summary>
public enum TelegramFailureKind
{
    /// <summary>
    /// Telegram limite le débit : un nouvel essai, après l'attente, a une chance d'aboutir.
    /// </summary>
    RateLimited,

    /// <summary>
    /// Telegram a refusé l'appel.
    /// </summary>
    Refused,

    /// <summary>
    /// Nulle réponse de Telegram : l'envoi a pu partir.
    /// </summary>
    Uncertain,

    /// <summary>
    /// Une réponse est venue, mais elle n'a pas pu être relue.
    /// </summary>
    UnreadableAnswer,
}
