/*
 * Builds the closures that the conversation, thread and discussion views use to decide whether a
 * delayed action still applies to what is on screen. Most of them combine a check supplied by the
 * caller with window state such as `_users`, `_conversations`, `_threadReadScope`,
 * `_drawerGeneration` and the per-parent request dictionaries. Async continuations call these
 * checks again before they touch the UI. Public discussion sidebar refreshes are debounced: each
 * call stores a fresh owner object per parent, and only the latest one runs.
 */
using System.Text.Json.Nodes;
using System.Windows;
using Cydario.Core;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
#pragma warning disable CS0219, CS8073

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The checks run each time the predicate is called, not once when it is built. A null
    /// `stillCurrent` counts as true. The predicate fails for the own user, for ids no longer in
    /// `_users`, and for blocked users.
    /// </summary>
    Func<bool> UserActionCurrent(int id, Func<bool> current, Func<bool>? stillCurrent) =>
        () => current() && (stillCurrent?.Invoke() ?? true) && id != _ownId && _users.ContainsKey(id) && !IsBlocked(id);

    (Func<bool> HasConversation, Func<bool> Current) SocialPersonChecks(SocialPerson person, Func<bool> current, Func<bool>? stillCurrent)
    {
        // A `ChannelId` of 0 or less never matches. Group people match only rows whose kind is
        // "group". Other relations need a row that is not a group and whose `userId` matches too.
        bool HasConversation() => person.ChannelId > 0 && _conversations.Any(c => c is not null && Json.Int(c["channelId"], 0) == person.ChannelId &&
            (person.Relation == "group"
                ? Json.Str(c["kind"], "") == "group"
                : Json.Str(c["kind"], "") != "group" && Json.Int(c["userId"], 0) == person.UserId));
        bool Current() => current() && (stillCurrent?.Invoke() ?? true);
        return (HasConversation, Current);
    }

    (Action ReloadThread, Action ShowDiscussions) ThreadScopeActions(ThreadReadScope scope)
    {
        // Both actions are async lambdas wrapped in `Safe`. They check the scope only when they
        // fire, so an action from a scope that is no longer current does nothing.
        Action reloadThread = async () => await Safe(() => scope.Current() ? LoadThreadAsync(false, null, null, null, null) : Task.CompletedTask);
        Action showDiscussions = async () => await Safe(() => scope.Current() ? ShowPrivateDiscussionsAsync(scope.Channel) : Task.CompletedTask);
        return (reloadThread, showDiscussions);
    }


    (RoutedEventHandler OpenActions, RoutedEventHandler InsertEmoji) ThreadReplyActionHandlers(WpfButton actions, ThreadReadScope scope, WpfTextBox draft)
    {
        // This check runs before the picker opens and is also passed into it. A draft that becomes
        // read-only, or a send that starts while the picker is open, therefore blocks the insert.
        bool ThreadReplyContextCurrent() => scope.Current() && _threadReplyAllowed && !draft.IsReadOnly && !scope.ReplySending;
        RoutedEventHandler openActions = (_, _) => OpenThreadComposerActions(actions, scope);
        RoutedEventHandler insertEmoji = (_, _) =>
        {
            if (ThreadReplyContextCurrent())
                ShowEmojiPicker(null, null, draft, _threadReplySend, ThreadReplyContextCurrent);
        };
        return (openActions, insertEmoji);
    }

    /// <summary>
    /// A row matches only if it has the channel's id and its `privateDiscussion` is a JSON object.
    /// </summary>
    Func<JsonNode, bool> PrivateDiscussionRowMatch(ChannelItem channel) =>
        row => Json.Int(row["id"], 0) == channel.Id && row["privateDiscussion"] is JsonObject;

    /// <summary>
    /// The request is compared by reference with the latest one stored for the parent. A newer
    /// request replaces it, so responses to earlier requests are discarded.
    /// </summary>
    Func<bool> DiscussionSidebarRequestCurrent(SurfaceContext session, int parentId, object request) =>
        () => session.SameScope(this) && TextDiscussionParent(parentId) != null && _discussionSidebarRequests.GetValueOrDefault(parentId) == request;

    List<DiscussionSidebarItem> DiscussionSidebarItems(int parentId, IEnumerable<JsonObject> messages)
    {
        // Messages from other channels, replies (`parentMessageId` > 0) and ids of 0 or less are
        // dropped. `seen` keeps only the first message with each id, in input order.
        HashSet<int> seen = new();
        return messages
            .Where(message => Json.Int(message["channelId"], 0) == parentId && Json.Int(message["parentMessageId"], 0) <= 0 &&
                Json.Int(message["id"], 0) > 0 && seen.Add(Json.Int(message["id"], 0)))
            .Select(message => new DiscussionSidebarItem(parentId, Json.Int(message["id"], 0), DiscussionSidebarTitle(message, false), false))
            .ToList();
    }

    void QueuePublicDiscussionSidebarRefresh(int parentId)
    {
        // Each call replaces the stored owner. For calls at 0s and 1s, the first check at 2s
        // fails, and a single refresh runs at 3s.
        object owner = new();
        _discussionSidebarRefreshes[parentId] = owner;
        _ = Safe(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            if (_discussionSidebarRefreshes.GetValueOrDefault(parentId) != owner) return;
            // The entry is removed before the refresh, so a call made during the refresh queues a
            // new one.
            _discussionSidebarRefreshes.Remove(parentId);
            await RefreshPublicDiscussionRowsAsync(parentId);
        });
    }

    (Func<bool> DrawerCurrent, Func<bool> DiscussionCurrent) PrivateDiscussionThreadChecks(ThreadReadScope scope, int generation,
        SurfaceContext session, ChannelItem parent, ChannelItem child)
    {
        // The drawer must still hold this exact scope object, the same generation and thread mode.
        // The discussion check also needs a scope that is not retired, the same session, the
        // parent channel still selected, and a child that can still be shown.
        bool DrawerCurrent() => ReferenceEquals(_threadReadScope, scope) && generation == _drawerGeneration && _drawerMode == "thread";
        bool DiscussionCurrent() => DrawerCurrent() && !scope.Retired && session.SameScope(this) && _channelId == parent.Id &&
            CanShowPrivateDiscussion(child);
        return (DrawerCurrent, DiscussionCurrent);
    }
}
