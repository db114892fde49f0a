namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Urgency level of a desktop notification.
/// </summary>
public enum NotifyUrgency
{
    /// <summary>
    /// The numbers are meant to be sent as the notification urgency byte, so they must stay 0 to 2.
    /// </summary>
    Low = 0,
    Normal = 1,
    Critical = 2,
}
