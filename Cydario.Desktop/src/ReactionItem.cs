/*
 * Holds one emoji reaction's count, the people who reacted and an own-reaction flag for a message.
 */
namespace Cydario.Desktop;

public record ReactionItem(string Emoji, int Count, string People, bool Own, int MessageId);
