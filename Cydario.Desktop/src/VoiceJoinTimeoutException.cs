/*
 * A voice join that did not finish in time. Its message is already user text, so UserError shows
 * it as it is.
 */
namespace Cydario.Desktop;

internal sealed class VoiceJoinTimeoutException(string message) : TimeoutException(message);
