/*
 * Handles message editing input, recomputes date separators and grouping across the main and
 * thread message lists, asks the user to consent to remote control, keeps custom statuses with
 * expiry, opens and closes direct conversations, and keeps the open discussion's title, sidebar
 * row and menus in step. Custom statuses live in the cached user JSON in `_users`, and every view
 * that shows one reads it back from there. Most async paths first capture a snapshot of the
 * session, account generation and server, and sometimes modal, channel and load versions. After
 * each await they check that snapshot again and drop any result that has gone stale.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cydario.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Cydario.Desktop;

public partial class MainWindow
{
  /// <summary>
  /// Only a plain Enter saves. Enter with any modifier, and every other key, is left to the
  /// TextBox.
  /// </summary>
  private async void MessageEditor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
  {
    if (sender is not TextBox { DataContext: MessageItem item }) return;
    if (e.Key != System.Windows.Input.Key.Enter ||
        System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) return;
    // Handled is set before the await because routing of the key event is over once the handler
    // first yields. Without it the Enter would also reach the editor.
    e.Handled = true;
    await SaveMessageEditAsync(item);
  }
  private void CopyMessageEdit_Click(object sender, RoutedEventArgs e)
  {
    var item = MessageFrom(sender);
    // Copying works only while the message is in edit mode and its entry still passes
    // MessageEntryCurrent.
    if (item is not { Editing: true } || !MessageEntryCurrent(item)) return;
    try
    {
      // Clipboard access can fail while another process holds the clipboard. That failure becomes
      // a notice instead of an unhandled exception.
      ClipboardText.Copy(item.EditText, System.Windows.Clipboard.SetText);
      Notice(Localization.T("当前编辑文字已复制。"), NoticeKind.Success);
    }
    catch (Exception)
    {
      Notice(Localization.T("复制失败，请选中文字后手动复制。"));
    }
  }
  private async void SaveMessageEdit_Click(object sender, RoutedEventArgs e)
  {
    var item = MessageFrom(sender);
    if (item is not null) await SaveMessageEditAsync(item);
  }
  private void CancelMessageEdit_Click(object sender, RoutedEventArgs e)
  {
    var item = MessageFrom(sender);
    if (item is not null)
      CancelMessageEdit(item, sender as System.Windows.FrameworkElement);
  }
  private void MessageEdit_Click(object sender, RoutedEventArgs e)
  {
    var item = MessageFrom(sender);
    if (item is not null)
      BeginMessageEdit(item, MessageEditorRow(sender as System.Windows.FrameworkElement, item));
  }
  private void OpenThreadComposerActions(Button button, ThreadReadScope scope)
  {
    // No menu while replies are disallowed or a reply is still sending.
    if (!scope.Current() || !_threadReplyAllowed || scope.ReplySending) return;
    var menu = new ContextMenu
    {
      PlacementTarget = button,
      Placement = System.Windows.Controls.Primitives.PlacementMode.Top
    };
    if (scope.ChooseAttachments is { } choose)
      AddMenu(menu, Localization.T("选择发送的附件"), async () => await Safe(choose));
    if (CanCreatePoll(scope.Channel)) AddMenu(menu, Localization.T("创建投票"),
      () =>
      {
        // Checked again at click time, because the menu can stay open while the thread or the
        // reply permission changes.
        if (scope.Current() && _threadReplyAllowed)
        {
          // Private discussions pass no root, so the poll targets only the channel.
          OpenPollComposer(scope.Private ? null : scope.Root, scope.Channel);
        }
      });
    // The discussion's management items, when the scope offers them.
    scope.PopulateManagement?.Invoke(menu);
    button.ContextMenu = menu;
    menu.IsOpen = true;
  }
  private void RefreshMessageGroups()
  {
    ApplyMessageGrouping(_vm.Messages);
    ApplyMessageGrouping(_threadMessages);
  }
  /// <summary>
  /// Walks the messages in display order and compares each one with the one before it, so the input
  /// order decides the result.
  /// </summary>
  private static void ApplyMessageGrouping(IEnumerable<MessageItem> messages)
  {
    MessageItem? previous = null;
    foreach (var item in messages)
    {
      var day = System.DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(item.Data["createdAt"]));
      // For the first item previousDay equals day, which keeps the arithmetic below valid.
      // ShowDate is forced true by the null check anyway.
      var previousDay = previous is null
        ? day
        : System.DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(previous.Data["createdAt"]));
      var plugin = Json.Str(item.Data["pluginId"]);
      var previousPlugin = previous is null ? null : Json.Str(previous.Data["pluginId"]);
      // When either message carries a pluginId, they share an author only if both carry the same
      // non-empty pluginId, so a plugin message never groups with a user message. Otherwise both
      // need the same positive UserId.
      var sameAuthor = plugin.Length > 0 || (previousPlugin ?? "").Length > 0
        ? plugin.Length > 0 && plugin == previousPlugin
        : item.UserId > 0 && previous?.UserId == item.UserId;
      item.ShowDate = previous is null || day.LocalDateTime.Date != previousDay.LocalDateTime.Date;
      // Example: same author, channel and parent, no replies, createdAt 1,000,000 then 1,240,000
      // ms gives a 4 minute gap, so the second message is grouped. At 1,300,000 the gap is exactly
      // 5 minutes and fails the strict comparison. A later message with an earlier timestamp is
      // never grouped.
      item.Grouped = previous is not null && sameAuthor && !previous.HasReply && !item.HasReply && !item.ShowDate
                     && Json.Int(previous.Data["channelId"]) == Json.Int(item.Data["channelId"])
                     && Json.Int(previous.Data["parentMessageId"]) == Json.Int(item.Data["parentMessageId"])
                     && day >= previousDay && day - previousDay < System.TimeSpan.FromMinutes(5);
      previous = item;
    }
  }
  /// <summary>
  /// Returns false at once when another modal is busy or the request is already stale. Otherwise
  /// the task resolves exactly once, through Deny, Allow, the modal closing or the timeout.
  /// </summary>
  private Task<bool> ShowControlConsentAsync(
    string requester, Func<bool> current, TimeSpan? timeout = null)
  {
    if (_modalBusy || !current()) return Task.FromResult(false);
    var panel = OpenModal(Localization.T("远程控制请求"), 480, false);
    var host = _modalHost!;
    UiKit.Heading(panel, requester, Localization.T("对方请求控制你的电脑。"));
    UiKit.Label(panel, Localization.T("允许后对方可以操作你的鼠标和键盘，你可以随时收回。"));
    UiKit.Label(panel, Localization.T("只允许本次请求；关闭面板或请求失效将自动拒绝。"));
    // Continuations run asynchronously so that awaiting code does not run inline inside the button
    // callback or the modal-closed hook.
    var complete = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    // TickCount64 is monotonic, so changes to the wall clock cannot stretch or shorten the
    // deadline. The default is 30 seconds.
    var expires = Environment.TickCount64 + (long)(timeout ?? TimeSpan.FromSeconds(30)).TotalMilliseconds;
    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
    var deny = UiKit.Button(panel, Localization.T("拒绝"), () =>
    {
      complete.TrySetResult(false); CloseModal(); return Task.CompletedTask;
    }, false);
    UiKit.Button(panel, Localization.T("允许本次控制"), () =>
    {
      complete.TrySetResult(true); CloseModal(); return Task.CompletedTask;
    }, false);
    // The closed hook resolves false. If Allow has already set true, this TrySetResult does
    // nothing, so the earlier answer stands.
    _modalClosed = () =>
    {
      timer.Stop();
      complete.TrySetResult(false);
    };
    // Polls every 100 ms and closes the modal when the deadline passes, the host leaves the visual
    // tree or the request stops being current.
    timer.Tick += (_, _) =>
    {
      if (Environment.TickCount64 < expires && host.Parent is not null && current())
        return;
      timer.Stop();
      CloseModal();
    };
    timer.Start();
    // Focus moves to Deny at Input priority, after the panel is laid out, and only if the host is
    // still attached. A stray Enter then refuses the request.
    Dispatcher.BeginInvoke(() => { if (host.Parent is not null) deny.Focus(); }, DispatcherPriority.Input);
    return complete.Task;
  }
  /// <summary>
  /// Unix milliseconds in UTC, the same unit as the expiresAt values stored in custom statuses.
  /// </summary>
  private static long StatusNow => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  /// <summary>
  /// Returns an empty string when the user is unknown or CustomStatusValue.Read gives no value for
  /// this moment.
  /// </summary>
  private string UserCustomStatus(int id, long? now = null)
  {
    var raw = _users.GetValueOrDefault(id)?["customStatus"];
    return CustomStatusValue.Read(raw, now ?? StatusNow)?.Display ?? "";
  }
  /// <summary>
  /// Finds the earliest expiry still in the future across all cached users, or 0 when none exists.
  /// Statuses without an expiry map to 0 and are dropped by the filter. Example: expiries {0,
  /// now-5, now+60000, now+900000} give now+60000.
  /// </summary>
  private void ScheduleCustomStatusExpiry()
  {
    var now = StatusNow;
    _nextCustomStatusExpiry = _users.Values
      .Select(u => CustomStatusValue.Read(u["customStatus"], now)?.ExpiresAt ?? 0)
      .Where(t => t > now).DefaultIfEmpty().Min();
    RefreshProfileCustomStatus();
  }
  private void TickCustomStatus(long? timestamp = null)
  {
    var now = timestamp ?? StatusNow;
    // Cheap early exit: nothing is scanned until the scheduled expiry has been reached.
    if (_nextCustomStatusExpiry == 0 || now < _nextCustomStatusExpiry) return;
    // Clears every status whose numeric expiresAt is at or before now. Expiries that are missing
    // or non-numeric are left in place.
    foreach (var user in _users.Values)
      if (user["customStatus"] is JsonObject { } status &&
          status["expiresAt"] is JsonValue expiry && expiry.TryGetValue<long>(out var at) && at <= now)
        user["customStatus"] = null;
    RefreshMembers();
    // The next expiry is looked up again once these are cleared.
    ScheduleCustomStatusExpiry();
  }
  private void RefreshProfileCustomStatus()
  {
    if (_profileCustomStatusText is null) return;
    _profileCustomStatusText.Text = UserCustomStatus(_profileCustomStatusUser);
    _profileCustomStatusText.Visibility = string.IsNullOrEmpty(_profileCustomStatusText.Text)
      ? Visibility.Collapsed : Visibility.Visible;
  }
  /// <summary>
  /// Only the most recently added profile text is tracked. The Unloaded handler clears the field
  /// only while it still points at this element, so a newer profile's reference survives.
  /// </summary>
  private void AddProfileCustomStatus(StackPanel panel, int id)
  {
    _profileCustomStatusUser = id;
    var text = UiKit.Text(UserCustomStatus(id), 14, "#F2F3F5");
    text.Margin = new System.Windows.Thickness(0, 4, 0, 12);
    _profileCustomStatusText = text;
    panel.Children.Add(text);
    RefreshProfileCustomStatus();
    text.Unloaded += (_, _) => { if (ReferenceEquals(_profileCustomStatusText, text)) _profileCustomStatusText = null; };
  }
  private async Task SaveCustomStatusAsync(JsonObject? status, Func<JsonObject?, Task<JsonNode>>? offlineMutation = null)
  {
    if (!SupportsServerFeature("customStatus"))
      throw new InvalidOperationException(Localization.T("当前服务器尚不支持自定义状态，请更新服务器后再试。"));
    // Connection, identity, context and generation are all captured before the await, so
    // StillCurrent can notice a switch made while the call was in flight.
    var connection = _server;
    var ownId = _ownId;
    var previous = _users.GetValueOrDefault(ownId);
    var context = CaptureSurfaceContext();
    var generation = _cloudAccountGeneration;
    // The offline path does not need a connection. Only the server mutation path requires one.
    if (offlineMutation is null && connection?.Connected != true)
      throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
    var server = _settings.Server;
    try
    {
      // The offline mutation gets a deep clone, so the caller's status object is never handed over
      // or modified.
      var returned = offlineMutation is not null
        ? await offlineMutation(status?.DeepClone().AsObject())
        : await connection!.MutateAsync("users.setCustomStatus", new { customStatus = status });
      if (!StillCurrent()) return;
      // The acknowledgement must be an object with a customStatus key whose value is null or an
      // object. Anything else is reported as unconfirmed.
      if (returned is not JsonObject ack || !ack.ContainsKey("customStatus") ||
          ack["customStatus"] is not (null or JsonObject))
        throw new InvalidOperationException(Localization.T("服务器未确认状态，请重试。"));
      // Writes to the cached user only when the same JsonObject instance is still stored. If that
      // record was replaced during the await, the newer record wins.
      if (previous is { } cached && cached == _users.GetValueOrDefault(ownId))
        cached["customStatus"] = ack["customStatus"]?.DeepClone();
      RefreshMembers();
      ScheduleCustomStatusExpiry();
    }
    catch (Exception) when (!StillCurrent()) { }

    bool StillCurrent() =>
      context.SameSession(this) && generation == _cloudAccountGeneration && server == _settings.Server;
  }
  private void ShowCustomStatusEditor(
    Func<JsonObject?, Task<JsonNode>>? mutation = null)
  {
    var panel = OpenModal(Localization.T("自定义状态"), 460, false);
    var host = _modalHost!;
    var context = CaptureSurfaceContext();
    var generation = _cloudAccountGeneration;
    var server = _settings.Server;
    var modal = _modalOpenVersion;
    var retired = false;
    var pending = false;
    // On servers without the feature, the modal still opens but shows only an explanation.
    if (!SupportsServerFeature("customStatus"))
    {
      panel.Children.Add(UiKit.Text(
        Localization.T("当前服务器尚不支持自定义状态，请更新服务器后再试。"), 14, "#F2F3F5"));
      return;
    }
    var current = CustomStatusValue.Read(_users.GetValueOrDefault(_ownId)?["customStatus"], StatusNow);
    var emoji = UiKit.Input(panel, Localization.T("表情（可选）"), current?.Emoji ?? "", 32);
    var status = UiKit.Input(panel, Localization.T("今天想说些什么？"), current?.Text ?? "", 128);
    System.Windows.Automation.AutomationProperties.SetName(emoji, Localization.T("状态表情"));
    System.Windows.Automation.AutomationProperties.SetName(status, Localization.T("状态内容"));
    UiKit.Label(panel, Localization.T("何时清除"));
    var expiry = new ComboBox { Margin = new Thickness(0, 0, 0, 12), MinHeight = 36 };
    System.Windows.Automation.AutomationProperties.SetName(expiry, Localization.T("何时清除状态"));
    // "Keep existing expiry" is offered only when the current status has one. As item 0 it becomes
    // the default, and otherwise the default is no automatic clearing.
    if (current?.ExpiresAt is not null)
      expiry.Items.Add(new StatusExpiryChoice(Localization.T("保留现有期限"), null, true));
    foreach (var item in new[]
    {
      new StatusExpiryChoice(Localization.T("不自动清除"), null, false),
      new StatusExpiryChoice(Localization.T("15 分钟后"), 15 * 60_000L),
      new StatusExpiryChoice(Localization.T("1 小时后"), 60 * 60_000L),
      new StatusExpiryChoice(Localization.T("4 小时后"), 4 * 60 * 60_000L),
      new StatusExpiryChoice(Localization.T("24 小时后"), 24 * 60 * 60_000L)
    }) expiry.Items.Add(item);
    expiry.SelectedIndex = 0;
    panel.Children.Add(expiry);
    var error = UiKit.Text("", 13, "#F2A6A6");
    panel.Children.Add(error);
    var actions = new StackPanel
    {
      Orientation = System.Windows.Controls.Orientation.Horizontal,
      HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
      Margin = new System.Windows.Thickness(0, 12, 0, 0)
    };
    panel.Children.Add(actions);
    var clear = new System.Windows.Controls.Button
    {
      Content = Localization.T("清除状态"), Padding = new System.Windows.Thickness(14, 8, 14, 8),
      Margin = new System.Windows.Thickness(0, 0, 8, 0)
    };
    var save = new System.Windows.Controls.Button
    {
      Content = Localization.T("保存"), Padding = new System.Windows.Thickness(14, 8, 14, 8),
      Style = (Style)FindResource("PrimaryButton")
    };
    actions.Children.Add(clear);
    actions.Children.Add(save);
    // Clearing submits a null body. It goes through the same guards as saving, but skips
    // validation.
    clear.Click += (_, _) => _ = Submit(null);
    save.Click += async (_, _) =>
    {
      var text = status.Text.Trim();
      // The 128-character limit is checked after trimming and matches the input's maximum length.
      if (text.Length is 0 or > 128)
      {
        error.Text = Localization.T("请输入自定义状态（128 个字符以内）。"); return;
      }
      var chosen = expiry.SelectedItem as StatusExpiryChoice;
      // Example: "1 hour" gives expiresAt = StatusNow + 3,600,000. Keeping the expiry copies
      // current.ExpiresAt, and "never" sends null. The current status hash is sent only when one
      // is known.
      var body = new JsonObject
      {
        ["text"] = text,
        ["emojiName"] = emoji.Text.Trim().Length == 0 ? null : emoji.Text.Trim(),
        ["expiresAt"] = chosen is null
          ? null : chosen.Keep ? current?.ExpiresAt
          : chosen.Duration is { } duration ? StatusNow + duration : null,
        ["current"] = current?.Hash is null ? null :
          new JsonObject { ["clientStatusHash"] = current.Hash }
      };
      await Submit(body);
    };
    // Retirement is sticky. Once a snapshot value has differed, the editor stays retired even if
    // that value changes back.
    bool StillCurrent()
    {
      if (!context.SameSession(this) || generation != _cloudAccountGeneration || server != _settings.Server)
        retired = true;
      return !retired;
    }
    // Both buttons wait while a save runs, as long as the account it started under is current.
    void SetBusy(bool busy, long started)
    {
      if (started == _cloudAccountGeneration) clear.IsEnabled = save.IsEnabled = !busy;
    }
    async Task Submit(JsonObject? body)
    {
      // Ignores double clicks while a save is pending. Also ignores clicks after this modal has
      // been replaced, detected by a different host or open version.
      if (retired || pending || _modalHost != host || _modalOpenVersion != modal || !StillCurrent()) return;
      pending = true; error.Text = ""; SetBusy(true, generation);
      try
      {
        if (mutation is not null)
        {
          // The injected mutation receives a body rebuilt through CustomStatusValue.Read, so it
          // only ever sees text, emoji and expiry.
          if (body is null) await mutation(null);
          else if (CustomStatusValue.Read(body, StatusNow) is { } next)
            await mutation(new JsonObject
            {
              ["text"] = next.Text,
              ["emojiName"] = next.Emoji,
              ["expiresAt"] = next.ExpiresAt
            });
          CloseModal();
        }
        else { await SaveCustomStatusAsync(body); CloseModal(); }
      }
      catch (Exception exception) { error.Text = Localization.F("状态保存失败：{0}", UserError.Format(exception)); }
      finally { pending = false; SetBusy(false, generation); }
    }
  }
  /// <summary>
  /// The connection is captured once, so the close delegate keeps using it even if `_server`
  /// changes later. With no connection, the delegate throws.
  /// </summary>
  private DirectConversationApi DirectConversations()
  {
    var connection = _server;
    return new DirectConversationApi(
      (member, current) => OpenDmAsync(member, current),
      channel => connection?.MutateAsync("dms.close", new { channelId = channel }) ??
                 throw new System.InvalidOperationException(Localization.T("尚未连接服务器。")),
      () => RefreshSocialAsync(), () => ShowFriendsAsync());
  }
  /// <summary>
  /// Uses a wide snapshot that includes the modal, search drawer, channel and load generation, so
  /// any navigation retires the action. Retirement is sticky.
  /// </summary>
  private Func<bool> DirectEntryCurrent()
  {
    var context = CaptureSurfaceContext(); var account = _cloudAccountGeneration;
    var server = _settings.Server; var modal = _modalOpenVersion;
    var drawer = _messageSearchDrawerOpenVersion;
    var channel = _channelId; var load = _loadGeneration; var retired = false;
    return () =>
    {
      if (!context.SameSession(this) || account != _cloudAccountGeneration || server != _settings.Server ||
          modal != _modalOpenVersion || drawer != _messageSearchDrawerOpenVersion ||
          channel != _channelId || load != _loadGeneration) retired = true;
      return !retired;
    };
  }
  /// <summary>
  /// A narrower snapshot covering only session, account and server, for work that should survive
  /// navigation within the same session.
  /// </summary>
  private Func<bool> DirectRowsSessionCurrent()
  {
    var context = CaptureSurfaceContext(); var account = _cloudAccountGeneration;
    var server = _settings.Server; var retired = false;
    return () =>
    {
      if (!context.SameSession(this) || account != _cloudAccountGeneration ||
          server != _settings.Server) retired = true;
      return !retired;
    };
  }
  /// <summary>
  /// Combines its own snapshot with the caller's predicate and passes the result to Open, so the
  /// open can stop midway once stale.
  /// </summary>
  private async Task OpenDirectConversationAsync(int id, Func<bool>? stillCurrent = null,
    DirectConversationApi? api = null)
  {
    var current = DirectEntryCurrent();
    bool Active() => current() && (stillCurrent?.Invoke() ?? true);
    if (!Active()) return;
    api ??= DirectConversations();
    try { await api.Open(new(id, UserName(id), "", "", false), Active); }
    catch (Exception) when (!Active()) { }
  }
  private async Task CloseDirectConversationAsync(SocialPerson person,
    Func<bool>? stillCurrent = null, DirectConversationApi? api = null)
  {
    var current = DirectEntryCurrent();
    bool Active() => current() && (stillCurrent?.Invoke() ?? true);
    if (!Active()) return;
    api ??= DirectConversations();
    // The key includes identity, token, connection, generations, channel and navigation state. A
    // close started in a different session or view therefore never blocks this one.
    var key = new DmCloseRequest(_ownId, _token, _server, _cloudAccountGeneration, _settings.Server,
      person.ChannelId, _socialNavigationGeneration, _loadGeneration);
    // Drops a second close of the same conversation while the first is still in flight. finally
    // frees the key whatever the outcome.
    if (!_dmClosePending.Add(key)) return;
    try
    {
      await api.Close(person.ChannelId);
      if (!Active()) return;
      // If the ended DM owns this pane, leave that room; otherwise refresh the list.
      if (_channelId == person.ChannelId)
        await api.Home();
      else
        await api.Refresh();
    }
    catch (Exception) when (!Active()) { }
    finally { _dmClosePending.Remove(key); }
  }
  /// <summary>
  /// The reply prompt and the editor's accessible name are updated only when the scope has both.
  /// </summary>
  private void SetDiscussionTitle(ThreadReadScope scope, string title)
  {
    if (!scope.Current()) return;
    DrawerTitle.Text = title;
    if (scope.ReplyPrompt is { } prompt && scope.ReplyEditor is { } editor)
    {
      prompt.Text = title;
      System.Windows.Automation.AutomationProperties.SetName(
        editor, Localization.F("回复「{0}」", title));
    }
  }
  private void RefreshOpenDiscussionTitle(JsonNode? message)
  {
    // Only the exact open root/channel can be renamed, and only from a string
    // content field.
    if (_threadReadScope is not { Private: false, RootDeleted: false, ReadDenied: false } scope ||
        !scope.Current() || Json.Int(message?["channelId"]) != scope.Channel ||
        Json.Int(message?["id"]) != scope.Root || message?["content"] is not JsonValue content ||
        !content.TryGetValue<string>(out _)) return;
    // Forum channels produce their sidebar title differently, so the flag comes from the loaded
    // channel list.
    var isForum = _vm.Channels.Any(row => row.Id == scope.Channel && row.IsForum);
    var title = DiscussionSidebarTitle(message, isForum);
    SetDiscussionTitle(scope, title);
    // Only messages with a positive userId update the parent preview. The preview is replaced only
    // when merging the attachment update actually changes its data, and `_threadEntryParent` is
    // kept pointing at the new item.
    if (Json.Int(message?["userId"]) > 0 && scope.ParentPreview is ContentControl
        {
          Content: MessageItem liveMessage
        } parent)
    {
      var merged = MessageChangeJournal.MergeAttachmentUpdate(liveMessage.Data, message!);
      if (!JsonNode.DeepEquals(liveMessage.Data, merged))
      {
        var updatedPreview = ReplaceLiveMessage(liveMessage, merged);
        parent.Content = updatedPreview;
        _threadEntryParent = new(updatedPreview);
      }
    }
    // The sidebar row is renamed only when the open row matches both root and channel. The cached
    // row array for that channel is rebuilt with the renamed entry.
    if (_openPublicDiscussionRow is { } row && row.Id == scope.Root && row.Parent == scope.Channel)
    {
      var renamed = new DiscussionSidebarItem(scope.Channel, scope.Root, title, false);
      _openPublicDiscussionRow = renamed;
      if (_publicDiscussionRows.TryGetValue(scope.Channel, out var rows))
        _publicDiscussionRows[scope.Channel] = rows.Select(r => r.Id == scope.Root ? renamed : r).ToArray();
      RefreshDiscussionSidebar();
    }
  }
  /// <summary>
  /// The menu is built fresh on each click, so it always reflects the current scope. The private
  /// entry opens the private discussions of the discussion's parent channel.
  /// </summary>
  private void ThreadManagement_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not Button { } button
        || _threadReadScope is not { ReadDenied: false, RootDeleted: false } scope
        || !scope.Current()) return;
    var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
    AddMenu(menu, Localization.T("返回最新消息"), () => _ = LoadThreadAsync(false));
    if (scope.Private) AddMenu(menu, Localization.T("私密讨论串"), async () => await Safe(() => scope.Current() ? ShowPrivateDiscussionsAsync(scope.ParentChannel) : Task.CompletedTask));
    scope.PopulateManagement?.Invoke(menu);
    button.ContextMenu = menu; menu.IsOpen = true;
  }
}
