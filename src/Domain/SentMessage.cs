namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
/// Le message que Telegram a accepté, identifié par son numéro.
/// </summary>
public sealed record SentMessage(long MessageId);
