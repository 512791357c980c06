// Left out of the build (see the README): copies of MainWindow members from MainWindow.20.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using Cydario.Core;
using Cydario.Control.Windows;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Web;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{

    /// <summary>
    /// Recounts unread event notifications for the badge. A fetch whose unread state is unknown
    /// throws TimeoutException. A result that arrives after the surface, connection, token, account
    /// or community changed is dropped. With a supplied EventApi the method only proceeds while an
    /// invalidation hook is installed.
    /// </summary>
    private async Task RefreshScheduledEventBadgeAsync(EventApi? supplied = null)
    {
        if (supplied is null && !SupportsServerFeature("scheduledEvents")) return;
        var invalidated = _invalidateScheduledEvents;
        if (invalidated is null && supplied is not null) return;
        var api = supplied ?? ScheduledApi();
        var scope = CaptureSurfaceContext();
        var connection = _server;
        var token = _token;
        var account = _ownId;
        var community = _communityId;
        var (notifications, unreadKnown) = await FetchMergedUnreadAsync("event",
            () => F("update={0}", _eventReadRevision));
        if (!unreadKnown) throw new TimeoutException();
        if (!scope() || !ReferenceEquals(_server, connection) || _token != token
            || current_account() != account || !community_current()) return;
        // Only notifications whose resourceId is above `_scheduledEventReadMark` count. For
        // example, with a mark of 40 and ids 38, 41 and 45, the badge shows 2.
        _scheduledEventUnread = notifications.OfType<JsonObject>()
            .Count(item => Int(item["resourceId"]) > _scheduledEventReadMark);
        _scheduledBadgeCommunity = community;
        _scheduledBadgeAccount = account;
        // The generation bump and the stored community and account let RefreshScheduledEventEntry
        // tell whether the count belongs to the current workspace.
        _eventBadgeGeneration++;
        RefreshScheduledEventEntry();
        if (invalidated is null) _invalidateScheduledEvents = invalidated;
        // With a supplied API, or a captured community below 1, the community test always passes.
        bool community_current() => supplied is not null || community < 1 || _communityId == community;
        long current_account() => supplied is null ? _ownId : 0;
    }
}
