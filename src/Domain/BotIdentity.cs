namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
///     What Telegram says a token belongs to, read with <c>getMe</c>.
/// </summary>
/// <remarks>
///     This is what turns "there is a token" into "there is a <em>bot</em>, with this id and this name". The name is shown back to an
///     administrator rather than kept.
/// </remarks>
public sealed record BotIdentity(long Id, string? Username, bool IsBot);
