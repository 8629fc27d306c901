namespace WeltaVio.Core.Models;

/// <summary>
/// Disabled turns alerts off; Toast and Reminder are the two delivery styles.
/// </summary>
public enum NotificationMode
{
    Disabled,
    Toast,
    Reminder
}
