/*
 * The tone of a transient notice, which decides how it is shown. Neutral is the default.
 */
namespace Cydario.Core;

public enum NoticeKind
{
    Neutral,
    Info,
    Success,
    Warning,
    Error
}
