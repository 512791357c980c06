/*
 * Loads pages of replies for the open thread drawer and opens attachment previews.
 * LoadThreadPageAsync asks the server for up to 30 replies, drops the result if the drawer
 * generation changed during the await, and reconciles it with tracked message changes under a read
 * lease. It then rebuilds _threadMessages sorted by creation time and stores the returned cursor
 * for the next older page.
 */
using System.Buffers;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WF = System.Windows.Forms;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using HtmlAgilityPack;
using Microsoft.Win32;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{


    private async Task LoadThreadPageAsync(bool older)
    {
        if (_threadId == 0 || _server == null) return;
        // Captured before the await so a reply landing after the drawer changed is ignored.
        var drawerGeneration = _drawerGeneration;
        using var changeLease = _messageChanges.BeginRead();
        var threadId = _threadId;
        var threadChannelId = _threadChannelId;
        // A non-older load sends a null cursor and so fetches the first page.
        var data = await _server.QueryAsync("messages.getThread", new JsonObject
        {
            ["parentMessageId"] = threadId, ["direction"] = "older",
            ["cursor"] = older ? _threadCursor?.DeepClone() : null, ["limit"] = 30
        });
        if (drawerGeneration != _drawerGeneration) return;
        _threadHistoryDetached = older;
        var messages = _messageChanges.Reconcile(threadChannelId, changeLease.Revision, (data == null ? null : Json.Arr(data["messages"]).Where(n => n != null).Select(n => n!)) ?? [], threadId, !older)
            .Select(MakeMessage).ToList();
        IEnumerable<MessageItem> incoming;
        if (older)
        {
            var olderPage = messages;
            // The older page goes first, so for a duplicate id the existing copy is the one Last
            // keeps.
            incoming = [.. olderPage, .. _threadMessages];
        }
        else incoming = messages;
        var sorted = incoming.GroupBy(m => m.Id).Select(g => g.Last()).OrderBy(m => Json.Long(m.Data["createdAt"])).ThenBy(m => m.Id).ToList();
        _threadMessages.Clear();
        foreach (var m in sorted) _threadMessages.Add(m);
        _threadCursor = data?["nextCursor"]?.DeepClone();
    }

    private async void Attachment_Click(object sender, RoutedEventArgs e)
    {
        // Tag is checked first, with DataContext as the fallback.
        var attachment = (sender as FrameworkElement)?.Tag as AttachmentItem ?? (sender as FrameworkElement)?.DataContext as AttachmentItem;
        if (attachment == null) return;
        await Safe(() => PreviewAttachmentAsync(attachment));
    }
}
