// Stands in for the Hostpanel plugin SDK: the members the Telegram plugin calls, and no more.
namespace Hostpanel.Sdk.Plugins.Notifications;

/// <summary>
/// A plugin that carries the host's notifications to a channel.
/// </summary>
public interface INotificationChannelPlugin
{
    Task<NotificationDeliveryResult> DeliverAsync(NotificationMessage message, CancellationToken ct);
}

/// <summary>
/// One notification: the host's rendered text, and the account number and link it is about.
/// </summary>
public sealed record NotificationMessage(
    string EventId,
    NotificationAudience Audience,
    string Text,
    string? Number = null,
    string? Link = null);

public enum NotificationAudience
{
    Recipient,
    Customer,
}

public enum NotificationDeliveryStatus
{
    Delivered,
    Skipped,
    RetryLater,
    Failed,
}

/// <summary>
/// What became of a notification: the host replays a RetryLater, after RetryAfter when given.
/// </summary>
public sealed record NotificationDeliveryResult(NotificationDeliveryStatus Status, TimeSpan? RetryAfter, string? Reason)
{
    public static NotificationDeliveryResult Delivered() => new(NotificationDeliveryStatus.Delivered, null, null);

    public static NotificationDeliveryResult Skipped(string reason) => new(NotificationDeliveryStatus.Skipped, null, reason);

    public static NotificationDeliveryResult RetryLater(TimeSpan? retryAfter, string? reason)
        => new(NotificationDeliveryStatus.RetryLater, retryAfter, reason);

    public static NotificationDeliveryResult Failed(string reason) => new(NotificationDeliveryStatus.Failed, null, reason);
}
