using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
/// La composition du message d'un opérateur : un gabarit choisi par
/// l'exploitant où se glissent le texte rendu, le numéro du compte et
/// le lien du compte.
/// </summary>
public static class MessageTemplate
{
    /// <summary>
    /// La place où se lit le texte rendu du message.
    /// </summary>
    public const string TextToken = "{text}";

    /// <summary>
    /// La place où se lit le numéro du compte.
    /// </summary>
    public const string NumberToken = "{number}";

    /// <summary>
    /// La place où se lit le lien qui ouvre le compte.
    /// </summary>
    public const string LinkToken = "{link}";

    /// <summary>
    /// Le texte, un retour à la ligne, puis le lien du compte : la
    /// composition d'avant le gabarit, et celle du gabarit vide.
    /// </summary>
    public const string DefaultOperator = $"{TextToken}\n{LinkToken}";

    /// <summary>
    /// Compose le message d'un opérateur selon son gabarit, le gabarit
    /// écrit, à défaut le gabarit par défaut du plugin (qui reste la
    /// composition d'avant le gabarit, identique octet pour octet).
    /// </summary>
    public static string Render(string? template, string fallback, string text, string? number, string? link)
    {
        // With the default template and no link, "{text}\n{link}" becomes "text\n", and Trim drops
        // the newline, leaving the text alone. Trim also strips leading and trailing blanks of the
        // text itself. A null number or link becomes empty.
        ArgumentNullException.ThrowIfNull(fallback);
        ArgumentNullException.ThrowIfNull(text);

        // Un gabarit vide ou blanc se lit comme son absence.
        var effective = string.IsNullOrWhiteSpace(template) ? fallback : template;

        // La substitution lit le gabarit d'origine et ne rebalaie pas la
        // valeur insérée : un texte qui nomme une étiquette reste du
        // texte.
        var composed = Token.Replace(effective, match => ValueOf(match.Value, text, number, link)).Trim();

        // Un gabarit qui ne rend que des blancs laisse partir le texte
        // rendu seul : un opérateur ne reçoit jamais rien de moins.
        return composed.Length == 0 ? text : composed;
    }

    /// <summary>
    /// La valeur qu'une étiquette glisse au message.
    /// </summary>
    private static string ValueOf(string token, string text, string? number, string? link) => token switch
    {
        TextToken => text,
        NumberToken => number ?? string.Empty,
        LinkToken => link ?? string.Empty,
        _ => throw new InvalidOperationException("The pattern matched a token the template does not define."),
    };

    /// <summary>
    /// Only these three names are tokens, so other braced text such as "{name}" stays literal. This
    /// pattern and the switch in ValueOf must list the same names, or ValueOf throws. A match past
    /// 100 ms throws.
    /// </summary>
    private static readonly Regex Token = new(
        "\\{(?:text|number|link)\\}",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
}
