using System.Text;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
/// Nettoie un message avant son envoi et son jet (plugins.dev.md chapitres
/// 13.2 et 10.5).
/// </summary>
/// <remarks>
/// Par construction : chaque message que le plugin formule passe par
/// d'ici, nul ne peut oublier le nettoyage. La couper après le
/// nettoyage, pas avant, garantit qu'un secret ne soit jamais coupé en
/// deux devant l'aiguille qui le cherche.
/// </remarks>
public static class MessageSafety
{
    /// <summary>
    /// La limite de <c>sendMessage</c> : un texte plus long rejette
    /// l'envoi.
    /// </summary>
    public const int MaxBodyLength = 4096;

    /// <summary>
    /// Remplace un élément enregistré, identifiable en exploitation.
    /// </summary>
    public const string Redacted = "[redacted]";

    /// <summary>
    /// La longueur en dessous de laquelle un secret n'est pas effacé.
    /// </summary>
    private const int MinSecretLength = 8;

    /// <summary>
    /// Le bas d'une séquence de chiffres qu'un numéro de carte occupe.
    /// </summary>
    private const int MinCardDigits = 13;

    /// <summary>
    /// Le haut : une séquence plus longue est un identifiant, pas un
    /// numéro de carte.
    /// </summary>
    private const int MaxCardDigits = 19;

    /// <summary>
    /// Efface les secrets de la configuration et les numéros de carte.
    /// </summary>
    public static string Clean(string body, IEnumerable<string> secrets)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(secrets);

        var text = body;
        foreach (var secret in secrets)
        {
            // Null entries and values under eight characters are skipped, so a short or empty
            // secret never blanks ordinary text. Matching is ordinal, so case must match exactly.
            if (secret is not null && secret.Length >= MinSecretLength)
            {
                // Each replacement works on the text the previous one left, so list order matters,
                // and SecretsOf puts the whole token first.
                text = text.Replace(secret, Redacted, StringComparison.Ordinal);
            }
        }

        // La carte vient après les secrets : un secret qui contient des
        // chiffres est effacé entier avant la recherche des cartes.
        text = DigitRun.Replace(text, match => IsCardNumber(match.Value) ? Redacted : match.Value);

        // Cleaning can lengthen the text, since an eight-character secret becomes ten characters,
        // so the cut must come last. Length counts UTF-16 units: when the 4096th is a high
        // surrogate, only 4095 are kept.
        return Cut(text);
    }

    /// <summary>
    /// Les secrets contenus dans un jeton d'API.
    /// </summary>
    /// <remarks>
    /// Le jeton entier et sa partie après les deux-points sont effacés
    /// l'un et l'autre.
    /// </remarks>
    public static IReadOnlyList<string> SecretsOf(string? botToken)
    {
        if (string.IsNullOrEmpty(botToken))
        {
            return [];
        }

        var separator = botToken.IndexOf(':', StringComparison.Ordinal);
        // The whole token comes before its tail. Replacing the tail first would leave the part
        // before the colon next to "[redacted]". For "A:B" the list is "A:B", then "B".
        return separator < 0
            ? [botToken]
            : [botToken, botToken[(separator + 1)..]];
    }

    /// <summary>
    /// Coupe le corps s'il dépasse la limite de l'API.
    /// </summary>
    /// <remarks>
    /// Sans cette coupe, Telegram rejetterait l'envoi. Une paire de
    /// substitution n'est pas coupée en deux.
    /// </remarks>
    private static string Cut(string text)
        => text.Length <= MaxBodyLength
            ? text
            : text[..(char.IsHighSurrogate(text[MaxBodyLength - 1])
                ? MaxBodyLength - 1
                : MaxBodyLength)];

    /// <summary>
    /// Thirteen to nineteen digits, with at most one space or hyphen between two digits. The
    /// lookarounds leave a longer digit run untouched as a whole rather than matching part of it.
    /// Past 200 ms the match throws RegexMatchTimeoutException out of Clean.
    /// </summary>
    private static readonly Regex DigitRun = new(
        "(?<![0-9])[0-9](?:[ -]?[0-9]){12,18}(?![0-9])",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// Treize à dix-neuf chiffres dont la somme de contrôle de Luhn
    /// tombe juste.
    /// </summary>
    private static bool IsCardNumber(string run)
    {
        var digits = new StringBuilder(run.Length);
        foreach (var c in run)
        {
            if (char.IsAsciiDigit(c))
            {
                digits.Append(c);
            }
        }

        var count = digits.Length;
        // Separators are dropped first, so the count covers digits only.
        if (count is < MinCardDigits or > MaxCardDigits)
        {
            return false;
        }

        // L'algorithme de Luhn : en partant de la droite, un chiffre sur
        // deux compte double, retiré de neuf s'il dépasse neuf.
        var sum = 0;
        var doubled = false;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var digit = digits[i] - '0';
            if (doubled)
            {
                // A doubled 7 gives 14, which counts as 5.
                digit *= 2;
                if (digit > 9)
                {
                    digit -= 9;
                }
            }

            sum += digit;
            doubled = !doubled;
        }

        return sum % 10 == 0;
    }
}
