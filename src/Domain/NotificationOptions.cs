namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
/// Les destinataires d'une notification et la composition de leur
/// message.
/// </summary>
public sealed record NotificationOptions(
    IReadOnlyList<string> OperatorChatIds,
    string OperatorTemplate);
