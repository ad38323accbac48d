namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
/// Attend les reprises d'un envoi, à la durée que prescrit le plugin.
/// </summary>
/// <remarks>
/// Des reprises sans attente recevraient le même 429, et une attente
/// sans borne retiendrait l'envoi : l'échelle double à partir d'une
/// seconde et s'arrête à cinq.
/// </remarks>
public static class RetryDelays
{
    /// <summary>
    /// L'envoi en cours puis deux reprises : passé, le chat attend une
    /// relecture de l'hôte.
    /// </summary>
    public const int MaxSendAttempts = 3;

    /// <summary>
    /// La première attente de l'échelle : ce que marque le
    /// <c>plugins.dev.md</c> chapitre 18.
    /// </summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// L'attente la plus longue de l'échelle.
    /// </summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// L'attente de la reprise n°<paramref name="retry"/>, à partir du
    /// <c>retry_after</c> constaté par l'échec, qui l'emporte quand il
    /// est plus long.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> quand Telegram réclame un délai plus long
    /// que l'échelle accepte : l'échec est rapporté, l'hôte retient la
    /// livraison et la rejouera.
    /// </returns>
    public static TimeSpan? Before(int retry, TimeSpan? retryAfter)
    {
        // Retries count from one, and the first retry waits InitialDelay.
        ArgumentOutOfRangeException.ThrowIfLessThan(retry, 1);

        // Une attente réclamée au-delà de l'échelle est laissée à l'hôte.
        if (retryAfter > MaxDelay)
        {
            // A requested wait of exactly five seconds still passes. A null wait never compares
            // greater and falls through.
            return null;
        }

        // La puissance est bornée avant d'être appliquée, sans quoi une
        // reprise lointaine déborderait la représentation.
        var doublings = Math.Min(retry - 1, 16);
        // Retry 1 waits 1 s, retry 2 waits 2 s, retry 3 waits 4 s, and retry 4 and later wait 5 s.
        // Sixteen doublings of one second in ticks still fit a long. A requested 3 s on retry 1
        // gives 3 s.
        var delay = TimeSpan.FromTicks(
            Math.Min(InitialDelay.Ticks << doublings, MaxDelay.Ticks));

        return retryAfter is { } required && required > delay ? required : delay;
    }
}
