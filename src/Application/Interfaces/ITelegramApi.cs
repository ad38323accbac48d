using Renrelia.Hostpanel.Plugins.Telegram.Domain;

namespace Renrelia.Hostpanel.Plugins.Telegram.Application.Interfaces;

/// <summary>
/// Les appels de l'API Telegram dont le plugin a besoin.
/// </summary>
public interface ITelegramApi
{
    /// <summary>
    /// Envoie un texte à un chat.
    /// </summary>
    Task<SentMessage> SendMessageAsync(string chatId, string text, CancellationToken ct);

    /// <summary>
    /// Lit le compte auquel appartient le jeton.
    /// </summary>
    Task<BotIdentity> GetMeAsync(CancellationToken ct);
}
