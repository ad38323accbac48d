using Hostpanel.Sdk.Plugins.Notifications;

namespace Renrelia.Hostpanel.Plugins.Telegram.Domain;

/// <summary>
///     Why one event ends up at zero, one or several recipients.
/// </summary>
/// <remarks>
///     The skip reasons are part of the contract, not just a log line: a plugin setup that shows where a notification went needs to be able
///     to group on them, and a stable string is the only thing a label table can key off.
/// </remarks>
public sealed record DeliveryPlan(IReadOnlyList<string> ChatIds, string? SkipReason)
{
    /// <summary>
    ///     An operator event that names no chat has nowhere to go, and saying so quietly is the point - an unset recipient is a gap that
    ///     fills itself the day one is given, and saying so loudly would only train the log to be ignored.
    /// </summary>
    public const string NoRecipient = "no_recipient";

    /// <summary>
    ///     Not ours to deliver.
    /// </summary>
    public const string AudienceNotSupported = "audience_not_supported";

    /// <summary>
    ///     Resolve where <paramref name="message" /> should go under <paramref name="options" />.
    /// </summary>
    public static DeliveryPlan Of(NotificationMessage message, NotificationOptions options)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(options);

        // Any audience other than Recipient is skipped before the chat list is looked at.
        if (message.Audience is not NotificationAudience.Recipient)
        {
            return Skip(AudienceNotSupported);
        }

        // The configured list is used as is, in its order, already deduplicated when it came from
        // ReadNotifications.
        return options.OperatorChatIds.Count > 0
            ? new DeliveryPlan(options.OperatorChatIds, null)
            : Skip(NoRecipient);
    }

    /// <summary>
    /// A skip always has an empty list and a reason. A plan with chats always has a null reason.
    /// </summary>
    private static DeliveryPlan Skip(string reason) => new([], reason);
}
