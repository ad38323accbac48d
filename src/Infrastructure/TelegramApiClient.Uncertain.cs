using Renrelia.Hostpanel.Plugins.Telegram.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Telegram.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Telegram.Infrastructure;

internal sealed partial class TelegramApiClient
{
    /// <summary>
    /// No answer came, or it broke off, so the request may have got through. Neither the address, which holds the token, nor the
    /// transport's message is carried into the exception.
    /// </summary>
    private static TelegramApiException Uncertain(string operation, Uri address, Exception reason)
        => new(operation, TelegramFailureKind.Uncertain);
}
