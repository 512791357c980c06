/*
 * Which messages raise a desktop notification. The values are stored as numbers in settings.json and
 * match the ids of the choices in the notification settings (0 all, 1 mentions and replies, 2 none).
 */
namespace Cydario.Core;

public enum MessageNotificationMode
{
    All,
    Mentions,
    None
}
