using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Telegram.Domain.Exceptions;

/// <summary>
/// L'échec d'un appel à l'API Telegram.
/// </summary>
public sealed class TelegramApiException : Exception
{
    /// <summary>
    /// L'échec d'un appel à l'API Telegram.
    /// </summary>
    public TelegramApiException(
        string operation,
        TelegramFailureKind kind,
        int? httpStatus = null,
        int? errorCode = null,
        TimeSpan? retryAfter = null,
        bool chatMigrated = false)
        : base(Describe(operation, kind, httpStatus, errorCode))
    {
        Operation = operation;
        // Only RateLimited is retryable. An Uncertain call may already have delivered, so
        // repeating it could send twice.
        Kind = kind;
        HttpStatus = httpStatus;
        ErrorCode = errorCode;
        RetryAfter = retryAfter;
        ChatMigrated = chatMigrated;
    }

    /// <summary>
    /// L'opération en cause (<c>getMe</c>, <c>sendMessage</c>).
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// La nature de l'échec.
    /// </summary>
    public TelegramFailureKind Kind { get; }

    /// <summary>
    /// Le code HTTP, absent quand aucune réponse n'est parvenue.
    /// </summary>
    public int? HttpStatus { get; }

    /// <summary>
    /// Le <c>error_code</c> enveloppé par Telegram.
    /// </summary>
    public int? ErrorCode { get; }

    /// <summary>
    /// L'attente réclamée par Telegram, si l'appel en a réclamé une.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// Vrai quand Telegram a répondu que le chat a changé d'identifiant.
    /// </summary>
    public bool ChatMigrated { get; }

    /// <summary>
    /// Vrai quand un nouvel essai a une chance d'aboutir sans changer
    /// l'appel.
    /// </summary>
    public bool IsRetryable => Kind == TelegramFailureKind.RateLimited;

    private static string Describe(string operation, TelegramFailureKind kind, int? httpStatus, int? errorCode)
    {
        // The message carries only operation, kind, status and error code, never the request text,
        // for example "Telegram sendMessage failed (RateLimited, HTTP 429, Telegram error 429)."
        // With no answer it reads "no answer", and the error part is left out.
        var answer = httpStatus is null ? "no answer" : $"HTTP {httpStatus}";
        var telegram = errorCode is null ? string.Empty : $", Telegram error {errorCode}";
        return $"Telegram {operation} failed ({kind}, {answer}{telegram}).";
    }
}
