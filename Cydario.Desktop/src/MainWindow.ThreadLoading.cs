/*
 * Loads a thread's replies from the server one page at a time, merges them into `_threadMessages`
 * and keeps the reader's place on screen. `LoadThreadAsync` is the entry point and runs against
 * the single `_threadReadScope`. It tags every request with `scope.Version` so that only the
 * newest request may apply rows or clear `Loading`. It builds each page through
 * `BuildThreadJumpPage` and then applies it through `ApplyThreadMessageItems`. That method, and
 * the media-layout hook, anchor on a visible message with `CaptureThreadViewport` and move it back
 * with `RestoreThreadViewport`. `ViewportIntent` is bumped on every re-layout or focus, which
 * cancels any restore that is still pending.
 */
using Cydario.Core;
using Microsoft.Win32;
using SIPSorceryMedia.Abstractions;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task LoadThreadAsync(bool older, int? targetMessageId = null, Func<bool>? requestCurrent = null, Func<Task>? retryJump = null, ThreadJumpPage? prepared = null)
    {
        var scope = _threadReadScope;
        if (scope == null) return;
        // A scope that is no longer current is retired rather than only skipped, so it takes no
        // further reads.
        if (!scope.Current())
        {
            RetireThreadRead(scope);
            return;
        }
        if (scope.RootDeleted || requestCurrent?.Invoke() == false) return;
        if (!HasThreadReader)
        {
            UpdateThreadReadUi(scope);
            return;
        }
        var mode = older ? "older" : targetMessageId is null ? "latest" : "target";
        // A second "older" request, or a repeat of the same latest or target request, is dropped
        // while a read is in flight. A different target still starts a new request and supersedes
        // the old one through the version bump.
        if (scope.Loading && (older || scope.Mode == mode && scope.Target == targetMessageId)) return;
        scope.Target = targetMessageId;
        var version = ++scope.Version;
        scope.Loading = true;
        scope.Mode = mode;
        scope.Error = "";
        UpdateThreadReadUi(scope);
        // The read's `Revision` is taken before the query. `Reconcile` can then judge the returned
        // rows against message changes seen since that point.
        using var read = _messageChanges.BeginRead();
        var input = new JsonObject
        {
            ["cursor"] = older ? _threadCursor?.DeepClone() : null
        };
        if (scope.Private) input["channelId"] = scope.Channel;
        else { input["parentMessageId"] = scope.Root; input["direction"] = "older"; input["limit"] = 30; }
        // A target jump is never paged from a cursor. The server is asked for the page that
        // contains the target.
        if (targetMessageId is not null)
        {
            input.Remove("cursor");
            input["targetMessageId"] = targetMessageId.Value;
        }
        try
        {
            var jumpPage = prepared;
            if (jumpPage is null)
            {
                var result = await scope.Query(scope.Private ? "messages.get" : "messages.getThread", input);
                // `Current()` fails once a newer request has raised `Version` during the await.
                // That request owns the UI, so this result is thrown away.
                if (!Current()) { RetireThreadRead(scope); return; }
                if (requestCurrent?.Invoke() == false) return;
                jumpPage = BuildThreadJumpPage(result, scope.Channel, scope.Root, read.Revision, !older);
            }
            if (!Current()) { RetireThreadRead(scope); return; }
            if (requestCurrent?.Invoke() == false) return;
            var rows = jumpPage.Messages;
            // A page that comes back without the requested id is reported as a deleted or
            // unreachable message, with a retry for the same target.
            if (targetMessageId is { } requested && !rows.Any(message => message.Id == requested))
            {
                scope.Error = Localization.T("原消息已删除或无法访问");
                scope.RetryRead = () => LoadThreadAsync(false, requested);
                return;
            }
            // On "older" the new page is put first and the existing rows come after it, so
            // `Last()` keeps the existing instance of any duplicate id. For example, id 42 in both
            // lists keeps the item already on screen. Any other load replaces the list completely.
            // Rows are ordered by `createdAt`, with ties broken by id.
            var merged = (older ? rows.Concat(_threadMessages) : rows)
                .GroupBy(m => m.Id).Select(g => g.Last()).OrderBy(m => m.Data["createdAt"].Long()).ThenBy(m => m.Id).ToList();
            ApplyThreadMessageItems(scope, merged, older);
            _threadCursor = jumpPage.Cursor;
            // Marks the view as cut off from the live end. This happens after paging older, or
            // after a jump whose page reports newer replies, so new replies are not simply
            // appended.
            _threadHistoryDetached = older || (targetMessageId is not null && jumpPage.HasNewer);
            if (!older && targetMessageId is null)
            {
                _threadNewReplyIds.Clear();
                UpdateThreadNewReplies();
            }
            // A successful read clears a denial from an earlier failure. Reply access comes back
            // without a directory check only when the server lacks the `threadDirectory` feature.
            var readDenied = scope.ReadDenied;
            scope.ReadDenied = false;
            if (scope.Private)
                SetThreadReplyAccess(scope.Root, !IsPrivateDiscussionEditBlocked(scope.Channel));
            else if (readDenied && !SupportsServerFeature("threadDirectory"))
                SetThreadReplyAccess(scope.Root, true);
            if (scope.SlowModeHint is { } hint) UpdateSlowModeHint(hint, scope.Channel, scope.Current(), scope.Root);
            if (scope.EnsureControls != null) await scope.EnsureControls(Current);
            if (Current() && targetMessageId is { } target) FocusThreadJumpTarget(scope, target);
        }
        catch (Exception e)
        {
            if (!Current()) { RetireThreadRead(scope); return; }
            if (requestCurrent?.Invoke() == false) return;
            // A missing parent on a public thread means the root itself is gone, and that case is
            // handled apart from ordinary load errors.
            if (!scope.Private && e is RpcException { Code: "NOT_FOUND", Message: "Parent message not found" })
            {
                HandleOpenThreadRootDeletion(scope.Channel, scope.Root);
                return;
            }
            if (targetMessageId is not null && e is RpcException { Code: "NOT_FOUND" } and { Message: "Target reply not found" or "Target message not found" })
            {
                scope.Error = Localization.T("原消息已删除或无法访问");
                scope.RetryRead = () => LoadThreadAsync(false, targetMessageId);
                return;
            }
            // A public thread that is denied is emptied and its reply box is locked. It still
            // falls through to the generic error and retry below. A private one revokes the whole
            // channel instead.
            if (e is RpcException { Code: "FORBIDDEN" or "UNAUTHORIZED" or "NOT_FOUND" })
            {
                if (scope.Private)
                {
                    RevokeMessageChannel(scope.Channel);
                    return;
                }
                else
                {
                    scope.ReadDenied = true;
                    _threadMessages.Clear();
                    _threadCursor = null;
                    SetThreadReplyAccess(scope.Root, false);
                    if (scope.SlowModeHint is { } hint) UpdateSlowModeHint(hint, scope.Channel, false);
                }
            }
            scope.Error = Localization.T("回复暂时无法加载，请重试。");
            scope.RetryRead = retryJump ?? (() => LoadThreadAsync(older, targetMessageId));
            AppLog.Write("thread-page-read", e.GetType().Name);
        }
        finally
        {
            // Only the request that still owns `Version` ends the loading state. A superseded
            // request leaves the spinner to its successor.
            if (version == scope.Version)
            {
                scope.Loading = false;
                UpdateThreadReadUi(scope);
            }
        }
        bool Current() => version == scope.Version;
    }
    private ThreadJumpPage BuildThreadJumpPage(JsonNode? result, int channel, int root, long revision, bool includeNew)
    {
        // Every row must be an object with a positive id, the expected `channelId` and
        // `parentMessageId == root`, and ids must be unique. Any violation rejects the whole page.
        if (result?["messages"] is not JsonArray rows || rows.Any(row =>
            row is not JsonObject || row["id"].Int() <= 0 || row["channelId"].Int() != channel || row["parentMessageId"].Int() != root)
            || rows.Select(row => row["id"].Int()).Distinct().Count() != rows.Count)
            throw new InvalidOperationException(Localization.T("服务器返回的回复列表无效。"));
        var messages = _messageChanges.Reconcile(channel, revision, rows, root, includeNew).Select(MakeMessage).ToList();
        // A missing `hasNewer` counts as true, so the thread stays detached unless the server says
        // otherwise.
        return new(messages, result?["nextCursor"]?.DeepClone(), result?["hasNewer"].Bool(true) ?? true);
    }
    void ApplyThreadMessageItems(ThreadReadScope scope, IReadOnlyList<MessageItem> rows, bool preserveViewport)
    {
        // Raising the intent cancels any queued media restore, because the layout it measured is
        // about to change.
        scope.ViewportIntent++;
        var viewport = preserveViewport
            ? CaptureThreadViewport(scope, rows.Select(message => message.Id).ToHashSet())
            : null;
        ApplyMessageItems(_threadMessages, rows);
        if (viewport is not null) RestoreThreadViewport(scope, viewport);
    }
    private ThreadViewport? CaptureThreadViewport(ThreadReadScope scope, HashSet<int>? retainedIds = null)
    {
        if (!scope.Current() || scope.MessageList is not { } itemsControl || ((DrawerContent.Content as DockPanel)?.Children.OfType<ScrollViewer>().FirstOrDefault() ?? DrawerContent.Content as ScrollViewer) is not { } scroll
            || !scroll.IsAncestorOf(itemsControl)) return null;
        foreach (var message in _threadMessages)
        {
            if (retainedIds is not null && !retainedIds.Contains(message.Id)) continue;
            if (itemsControl.ItemContainerGenerator.ContainerFromItem(message) is not FrameworkElement container || !scroll.IsAncestorOf(container)) continue;
            var top = container.TransformToAncestor(scroll).Transform(new Point()).Y;
            // Takes the first message whose container overlaps the viewport, meaning its bottom is
            // below 0 and its top is above the viewport height. It records that top in scroll
            // coordinates together with the current offset.
            if (top + container.ActualHeight <= 0 || top >= scroll.ViewportHeight) continue;
            return new(scroll, message.Id, top, scroll.VerticalOffset);
        }
        return null;
    }
    void RestoreThreadViewport(ThreadReadScope scope, ThreadViewport viewport, bool onlyIfUnmoved = false)
    {
        var scroll = viewport.Scroll;
        if (!scope.Current() || scope.MessageList is not { } itemsControl || !scroll.IsAncestorOf(itemsControl)) return;
        // A deferred media restore gives way if the user has scrolled 0.5 px or more since the
        // capture.
        if (onlyIfUnmoved && Math.Abs(scroll.VerticalOffset - viewport.Offset) >= .5) return;
        // Forces a measure so that containers for newly inserted rows have real heights before the
        // anchor is measured.
        if (!onlyIfUnmoved) scroll.UpdateLayout();
        var message = _threadMessages.FirstOrDefault(message => message.Id == viewport.MessageId);
        if (!scope.Current() || message is null
            || itemsControl.ItemContainerGenerator.ContainerFromItem(message) is not FrameworkElement container
            || !scroll.IsAncestorOf(container)) return;
        var currentTop = container.TransformToAncestor(scroll).Transform(new Point()).Y;
        var offset = scroll.VerticalOffset;
        // Shifts the offset by however far the anchor moved. For example, an anchor captured at
        // top 100 that now sits at 700 with offset 0 gives a target of 600, clamped to the
        // scrollable range.
        var target = Math.Clamp(offset + currentTop - viewport.Top, 0, scroll.ScrollableHeight);
        if (Math.Abs(target - offset) < .5) return;
        scroll.ScrollToVerticalOffset(target);
    }
    void PreserveThreadMediaReadingPosition(FrameworkElement media)
    {
        var scope = _threadReadScope;
        // Only one media restore is queued per scope. A denied thread, or media outside this
        // scope's panel, is ignored.
        if (scope is null || scope.ReadDenied || scope.MediaLayoutQueued
            || !scope.Current() || !scope.Panel.IsAncestorOf(media)
            || CaptureThreadViewport(scope) is not { } viewport) return;
        scope.MediaLayoutQueued = true;
        var intent = scope.ViewportIntent;
        // `Loaded` priority runs after the media's layout pass, so the restore sees the new
        // heights.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            scope.MediaLayoutQueued = false;
            if (intent == scope.ViewportIntent) RestoreThreadViewport(scope, viewport, true);
        });
    }
    private bool FocusThreadJumpTarget(ThreadReadScope scope, int target)
    {
        if (!scope.Current() || scope.ReadDenied || scope.MessageList is not { } itemsControl) return false;
        // A message whose `SpoilerCurrent` is null counts as focusable. One that returns false is
        // skipped as not current.
        var message = _threadMessages.FirstOrDefault(message => message.Id == target
            && (message.SpoilerCurrent?.Invoke() ?? true));
        if (message is null) return false;
        // Builds any missing container so that `ContainerFromItem` can find the target.
        itemsControl.UpdateLayout();
        if (!scope.Current() || itemsControl.ItemContainerGenerator.ContainerFromItem(message)
            is not FrameworkElement container) return false;
        // Cancels pending media restores so they cannot scroll back away from the focused target.
        scope.ViewportIntent++;
        // Containers are not focusable by default, so `Focus()` would have no effect without this.
        container.Focusable = true;
        container.BringIntoView();
        container.Focus();
        return true;
    }
}
