using System.Globalization;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
/// Les raisons de livraison posées sur un message, stables et selon le
/// <c>plugins.dev.md</c> chapitre 22.1.
/// </summary>
public static class FailureReasons
{
    /// <summary>
    /// Telegram limite le débit des envois.
    /// </summary>
    public const string RateLimited = "rate_limited";

    /// <summary>
    /// Réponse injoignable ou non lisible : l'envoi a pu partir, nul ne
    /// sait s'il est parvenu.
    /// </summary>
    public const string OutcomeUnknown = "outcome_unknown";

    /// <summary>
    /// Telegram a répondu mais le corps n'a pas pu être relu.
    /// </summary>
    public const string UnreadableAnswer = "unreadable_answer";

    /// <summary>
    /// Telegram a refusé sans que l'erreur en donne le motif exact.
    /// </summary>
    public const string Refused = "refused";

    /// <summary>
    /// Le chat a changé d'identifiant.
    /// </summary>
    public const string ChatMigrated = "chat_migrated";

    /// <summary>
    /// Un envoi est déjà en cours pour cet événement et ce chat : un
    /// émetteur concurrent n'envoie pas une deuxième fois.
    /// </summary>
    public const string DeliveryInProgress = "delivery_in_progress";

    /// <summary>
    /// Le plugin n'est pas configuré : nul message n'a pu partir, et
    /// l'hôte doit pouvoir le redire quand la configuration arrive.
    /// </summary>
    public const string NotConfigured = "not_configured";

    /// <summary>
    /// La table où se déposent les comptes du plugin est indisponible :
    /// l'envoi n'a pas eu lieu, l'hôte doit pouvoir le rejouer.
    /// </summary>
    public const string StoreUnavailable = "store_unavailable";

    /// <summary>
    /// Le préfixe d'un refus dont Telegram a donné le code d'erreur.
    /// </summary>
    private const string RefusalPrefix = "telegram_";

    /// <summary>
    /// La raison d'un échec selon sa nature.
    /// </summary>
    public static string Of(TelegramApiException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // The migration arm must stay before the plain Refused arm, or a migrated chat would be
        // reported by its error code. A refusal with error code 400 gives "telegram_400", and
        // InvariantCulture keeps the digits plain whatever the thread culture. A kind added to the
        // enum without an arm here throws instead of getting a reason.
        return failure.Kind switch
        {
            TelegramFailureKind.RateLimited => RateLimited,
            TelegramFailureKind.Uncertain => OutcomeUnknown,
            TelegramFailureKind.UnreadableAnswer => UnreadableAnswer,
            TelegramFailureKind.Refused when failure.ChatMigrated => ChatMigrated,
            TelegramFailureKind.Refused => failure.ErrorCode is int code
                ? RefusalPrefix + code.ToString(CultureInfo.InvariantCulture)
                : Refused,
            _ => throw new ArgumentOutOfRangeException(
                nameof(failure),
                failure.Kind,
                "Unknown failure kind."),
        };
    }
}
