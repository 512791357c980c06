/*
 * Validates a forward of one message to one to five distinct destinations, then sends to each
 * through a caller-supplied delegate and records success or failure per attempt. Each attempt
 * keeps one client message id for its whole life, so running the batch again resends only the
 * attempts that have not yet succeeded, under the same ids.
 */
namespace Cydario.Core;

/// <summary>Immutable explicit target identity; null parent is top-level.</summary>
public readonly record struct ForwardDestination(int ChannelId, int? ParentMessageId = null);

public sealed class ForwardAttempt(ForwardDestination destination)
{
    public ForwardDestination Destination { get; } = destination;
    public int ChannelId => Destination.ChannelId;
    public int? ParentMessageId => Destination.ParentMessageId;
    /// <summary>
    /// Generated once per attempt, so every retry to this destination sends the same id.
    /// </summary>
    public string ClientMessageId { get; } = Guid.NewGuid().ToString();
    public bool Succeeded { get; internal set; }
    public Exception? Failure { get; internal set; }
}

/// <summary>
/// A snapshot of the selected destinations and source message. The caller owns
/// the exclusive send gate. Each attempt keeps its stable retryable key.
/// </summary>
public sealed class MessageForwardBatch
{
    public int SourceMessageId { get; }
    public string Note { get; }
    public IReadOnlyList<ForwardAttempt> Attempts { get; }
    public bool Running { private set; get; }

    public MessageForwardBatch(int sourceMessageId, IEnumerable<int> targets, string note)
        : this(sourceMessageId, targets.Select(id => new ForwardDestination(id)), note) { }

    public MessageForwardBatch(int sourceMessageId,
        IEnumerable<ForwardDestination> targets, string note)
    {
        // Record struct equality collapses repeats: channels 3, 3 and 7 give two attempts, while a
        // thread in channel 3 stays separate from channel 3 top level.
        var distinct = targets.Distinct().ToArray();
        // The pattern on the nullable parent matches only non-null values, so a null parent
        // passes.
        if (sourceMessageId <= 0 || distinct.Length is < 1 or > 5 ||
            distinct.Any(id => id.ChannelId <= 0 || id.ParentMessageId is <= 0))
            throw new ArgumentException(Localization.T("请选择 1 至 5 个转发目标。"));
        // The limit counts UTF-16 code units.
        if (note.Length > 1000)
            throw new ArgumentException(Localization.T("转发附言最多 1000 个字符。"));
        SourceMessageId = sourceMessageId;
        Note = note;
        Attempts = distinct.Select(id => new ForwardAttempt(id)).ToArray();
    }

    public async Task RunAsync(Func<ForwardAttempt, Task> send, Func<bool>? current = null)
    {
        // A second call while one is running returns at once without sending.
        if (Running) return;
        Running = true;
        try
        {
            foreach (var attempt in Attempts.Where(a => !a.Succeeded))
            {
                // Checked before each send; false stops the loop and leaves the remaining attempts
                // unsent for a later run.
                if (current?.Invoke() == false) break;
                try
                {
                    // A cancellation ends the run only when current reports false; otherwise it is
                    // stored as the attempt's failure, like any other exception, and the next
                    // destination is tried.
                    await send(attempt);
                    attempt.Succeeded = true;
                    attempt.Failure = null;
                }
                catch (OperationCanceledException) when (current?.Invoke() == false)
                { break; }
                catch (Exception ex) { attempt.Failure = ex; }
            }
        }
        finally { Running = false; }
    }
}
