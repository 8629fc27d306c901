/*
 * Three values: Disabled = 0, Toast = 1, Reminder = 2; each unassigned member follows the alias
 * before it, so every other name collapses onto these.
 */
namespace WeltaVio.Core.Models;

public enum NotificationMode
{
    Disabled,
    Off = Disabled, None = Disabled,
    Toast,
    Banner = Toast, Minor = Toast, Prompt = Toast, Windows = Toast, WeltaVio = Toast,
    AllPriority = Toast, Errors = Toast,
    Reminder,
    Persist = Reminder, Audible = Reminder, ToastAndSound = Reminder, Persistent = Reminder,
    Action = Reminder, Critical = Reminder
}
