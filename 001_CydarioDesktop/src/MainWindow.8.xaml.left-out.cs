// Left out of the build (see the README): MainWindow members from MainWindow.8.xaml.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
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
          ? null : chosen.PreserveExisting ? current?.ExpiresAt
          : chosen.DurationMs is { } duration ? StatusNow + duration : null,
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
      catch (Exception exception) { error.Text = Localization.F("状态保存失败：{0}", exception.Message); }
      finally { pending = false; SetBusy(false, generation); }
    }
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
    button.ContextMenu = menu;
    menu.IsOpen = true;
  }
}
