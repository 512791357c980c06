namespace Cydario.Desktop;

/// <summary>
/// The read state of the channels: the channels the user marked unread, a version per channel
/// that every read moves on, and a count of read requests still on their way to the server. A
/// caller that captures a version or the revision before an await can tell afterwards whether a
/// newer read or a new snapshot came in between.
/// </summary>
internal sealed class ReadStateCoordinator
{
    private readonly HashSet<int> _manual = [];
    private readonly Dictionary<int, long> _versions = [];
    private int _pending;

    public long Revision { get; private set; }

    public bool HasPendingIntent => _pending > 0;

    public IReadOnlySet<int> ManualChannels => _manual;

    public bool IsManual(int channelId) => _manual.Contains(channelId);

    /// <summary>
    /// A channel the user marked unread is not marked read on its own, only by an explicit read.
    /// </summary>
    public bool IsSuppressed(int channelId) => _manual.Contains(channelId);

    public long Version(int channelId) => _versions.GetValueOrDefault(channelId);

    /// <summary>
    /// Takes the server's list of manually unread channels in place of the local one.
    /// </summary>
    public void Restore(IEnumerable<int> channelIds)
    {
        _manual.Clear();
        _manual.UnionWith(channelIds.Where(id => id > 0));
        Revision++;
    }

    public void BeginIntent()
    {
        _pending++;
        Revision++;
    }

    public void EndIntent() => _pending--;

    public void MarkRead(int channelId)
    {
        _manual.Remove(channelId);
        _versions[channelId] = Version(channelId) + 1;
        Revision++;
    }
}
