// Left out of the build (see the README): copies of MainWindow members from MainWindow.TimelineHistory.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Result is the shared in-flight fetch, and Cursor is the cursor it was requested with;
    /// MatchingOlderMessagePage returns the record only while channel, generation and cursor still
    /// match.
    /// </summary>
    private sealed record OlderMessagePage(
        int Channel,
        int Generation,
        JsonNode Cursor,
        Task<JsonNode?> Result);

    /// <summary>
    /// id is a channel id when channel is true and a community id otherwise. Clicks save and
    /// publish the shared settings only after the origin recorded here is rechecked.
    /// </summary>
    private void AddNotificationMenu(System.Windows.Controls.ContextMenu menu, int id,
        bool channel, Func<bool>? stillCurrent = null)
    {
        // Origin must be sampled at menu construction. Server/channel/account
        // and every live modal/drawer version are revalidated before the UI-origin
        // Client cache or persistent save-and-publish completion runs.
        SurfaceContext origin = CaptureSurfaceContext();
        long generation = _cloudAccountGeneration;
        string server = _settings.Server;
        string key = MessageNotifications.Key(_settings, _ownId, id, channel);
        // An explicit override wins. A muted channel without one shows "none" as checked.
        MessageNotificationMode? current = _settings.NotificationOverrides.TryGetValue(key, out MessageNotificationMode saved)
            ? saved : null;
        if (current is null && channel && _settings.MutedChannels.Contains(id))
            current = MessageNotificationMode.None;
        var item = new System.Windows.Controls.MenuItem { Header = Localization.T("消息通知") };
        // A null mode means inherit or default, and choosing it removes the override instead of
        // storing a value.
        foreach (var (title, mode) in new[]
        {
            (channel ? Localization.T("继承服务器通知设置") : Localization.T("默认（所有消息）"), (MessageNotificationMode?)null),
            (Localization.T("所有消息"), MessageNotificationMode.All),
            (Localization.T("仅提及和回复我"), MessageNotificationMode.Mentions),
            (Localization.T("不提醒"), MessageNotificationMode.None)
        })
        {
            var child = new System.Windows.Controls.MenuItem
                {
                    Header = title, IsCheckable = true, IsChecked = current == mode
                };
            child.Click += async (_, _) =>
            {
                // The caller's extra check is passed along, or false when none was given.
                if (!StillCurrent(origin, generation, server,
                    stillCurrent?.Invoke() ?? false)) return;
                if (mode is null) _settings.NotificationOverrides.Remove(key);
                else _settings.NotificationOverrides[key] = mode.Value;
                await PublishNotificationSettingsAsync(_settings, (_ownId, _settings.Server));
            };
            item.Items.Add(child);
        }
        menu.Items.Add(item);
        // The mute submenu gets the same origin guard, wrapped as its own callback.
        AddNotificationMuteMenu(menu, id, channel, stillCurrent: () => StillCurrent(
            origin, generation, server, stillCurrent?.Invoke() ?? false));
        // Only community menus get the two group-mention toggles.
        if (!channel) foreach (bool everyone in new[] { true, false })
        {
            GroupMentionSuppression suppression = _settings.GroupMentionSuppressions.GetValueOrDefault(key) ?? new(false, false);
            var suppress = new System.Windows.Controls.MenuItem
            {
                Header = everyone ? Localization.T("屏蔽 @everyone 和 @here 提醒") : Localization.T("屏蔽身份组提及提醒"),
                IsCheckable = true,
                IsChecked = everyone ? suppression.Everyone : suppression.Roles
            };
            suppress.Click += async (_, _) =>
            {
                if (!StillCurrent(origin, generation, server,
                    stillCurrent?.Invoke() ?? false)) return;
                // The value is read again at click time, so toggling flips the current setting
                // rather than the one shown when the menu was built.
                GroupMentionSuppression value = _settings.GroupMentionSuppressions.GetValueOrDefault(key) ?? new(false, false);
                GroupMentionSuppression next = everyone ? value with { Everyone = !value.Everyone } : value with { Roles = !value.Roles };
                // When neither suppression remains, the entry is removed instead of storing an
                // all-off value.
                if (!next.SuppressesEveryone && !next.SuppressesRoles) _settings.GroupMentionSuppressions.Remove(key);
                else _settings.GroupMentionSuppressions[key] = next;
                await PublishNotificationSettingsAsync(_settings, (_ownId, _settings.Server));
            };
            item.Items.Add(suppress);
        }
    }
}
