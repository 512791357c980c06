/*
 * Edits one channel's permission overrides for a chosen target kind and target. It also flips the
 * channel's sync with its category after a confirmation. LoadTargets fills the target list for the
 * current kind, and selecting a target rebuilds one three-way selector per permission option from
 * the loaded data. SaveAsync and ResetAsync send the target payload through MutateAsync, then
 * reload, rebuild and render only if the editor is still current. The sync toggle opens a
 * confirmation modal and disables the editor panel until that modal closes; the confirmation then
 * commits the flip once, refreshes, and reopens the permissions view.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json.Nodes; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using Cydario.Core;
namespace Cydario.Desktop; public partial class MainWindow
{
  private sealed partial class ChannelPermissionEditor
  {
    internal void Select()
    {
      // Both the rows and the key-to-selector map are cleared first, so stale selectors never
      // reach SaveAsync; with no target selected the editor stays empty.
      checks.Children.Clear();
      selectedChecks.Clear();
      if (targets.SelectedItem is not Choice target)
      {
        return;
      }
      string property = TargetProperty();
      // Any property other than everyone, userId or communityRoleId is read from rolePermissions.
      string source = property switch
      {
        "everyone" => "everyonePermissions",
        "userId" => "userPermissions",
        "communityRoleId" => "communityRolePermissions",
        _ => "rolePermissions"
      };
      foreach ((string key, string label) in options)
      {
        // For everyone, any entry with the permission key matches; otherwise the entry's id under
        // the target property must also equal the target id. Null entries compare as null and
        // never match.
        JsonNode? ov = data is null ? null : Json.Arr(data[source]).FirstOrDefault(p =>
          (property == "everyone" || (p is null ? (int?)null : Json.Int(p[property], 0)) == target.Id) &&
          (p is null ? null : Json.Str(p["permission"], "")) == key);
        // No override shows inherit; an override with allow true shows allow, any other shows
        // deny. SaveAsync reads this order back by index.
        ComboBox ctl = UiKit.Select(checks, label,
          new[] { Localization.T("继承"), Localization.T("允许"), Localization.T("拒绝") },
          ov is null ? Localization.T("继承") : Json.Bool(ov["allow"], false) ? Localization.T("允许") : Localization.T("拒绝"));
        // Selectors are read-only while the channel is synced with its category, but stay editable
        // when no data is loaded.
        ctl.IsEnabled = data is null || !Json.Bool(data["permissionsSynced"], false);
        selectedChecks[key] = ctl;
      }
    }

    internal void LoadTargets()
    {
      if (TargetProperty() == "everyone")
      {
        // Everyone has a single pseudo-target with id 0; TargetPayload sends true instead of this
        // id.
        targets.ItemsSource = new[] { new Choice(0, "@everyone") };
      }
      else if (TargetProperty() == "userId")
      {
        targets.ItemsSource = fbm._vm.Members.Select(m => new Choice(m.Id, m.Name)).ToList();
      }
      else
      {
        // Community roles come from the loaded channel data, while plain roles come from the
        // window bootstrap.
        JsonNode? roles = TargetProperty() == "communityRoleId" ? data?["communityRoles"] : fbm._bootstrap?["roles"];
        targets.ItemsSource = Json.Arr(roles).Select(r => new Choice(Json.Int(r["id"], 0), Json.Str(r["name"], ""))).ToList();
      }
      targets.SelectedIndex = 0;
    }

    internal void OnTargetKindChanged(object sender, SelectionChangedEventArgs e)
    {
      LoadTargets();
    }

    internal void OnTargetChanged(object sender, SelectionChangedEventArgs e)
    {
      Select();
    }

    internal JsonObject TargetPayload()
    {
      if (targets.SelectedItem is not Choice target)
      {
        throw new ArgumentException(Localization.T("请选择成员或身份组。"));
      }
      var payload = new JsonObject { ["channelId"] = channel.Id };
      string property = TargetProperty();
      // The target property names the key, so user 42 gives {channelId, userId: 42}, while
      // everyone gives {channelId, everyone: true}.
      payload[property] = TargetProperty() == "everyone" ? JsonValue.Create(true) : JsonValue.Create(target.Id);
      return payload;
    }

    internal async Task SaveAsync()
    {
      JsonObject payload = TargetPayload();
      // Every option is sent: index 0 (inherit) becomes allow null, 1 becomes true, and 2 becomes
      // false.
      payload["overrides"] = Json.Node(selectedChecks.Select(p => new
      {
        permission = p.Key, allow = p.Value.SelectedIndex != 0 ? p.Value.SelectedIndex == 1 : (bool?)null
      }).ToArray());
      await MutateAsync("channels.updatePermissions", payload, AfterSaveAsync);
    }

    internal async Task AfterSaveAsync()
    {
      JsonNode next = await LoadDataAsync();
      // A reload that finishes after the editor was replaced or closed is dropped, so a stale
      // editor never overwrites the view.
      if (!IsCurrent())
      {
        return;
      }
      // Data is stored before Select, because Select reads it to rebuild the selectors that Render
      // then shows.
      data = next;
      Select();
      Render();
      fbm.Notice(Localization.T("频道权限已保存。"), NoticeKind.Success);
    }

    internal async Task ResetAsync()
    {
      await MutateAsync("channels.deletePermissions", TargetPayload(), AfterResetAsync);
    }

    internal async Task AfterResetAsync()
    {
      JsonNode next = await LoadDataAsync();
      if (!IsCurrent())
      {
        return;
      }
      data = next;
      Select();
      Render();
      fbm.Notice(Localization.T("已删除该对象的频道权限覆盖。"), NoticeKind.Success);
    }
  }

  private sealed class ChannelSyncToggle
  {
    public bool synced;
    public string label = "";
    public int categoryId;
    public ChannelPermissionEditor editor = null!;

    internal Task ConfirmAsync()
    {
      if (!editor.IsCurrent() || editor.writing)
      {
        return Task.CompletedTask;
      }
      // The message follows the current state: unsyncing keeps the current permissions, while
      // syncing lets the category template replace the overrides.
      string message = synced ? Localization.T("保留当前权限，此频道以后独立管理。") : Localization.T("分类模板将替换此频道的权限覆盖。");
      var confirmation = new ChannelSyncConfirmation { toggle = this, committed = false };
      editor.fbm.ConfirmAction(label, message, confirmation.CommitAsync, true, true, true);
      // The panel stays disabled while the modal is open, and the close callback set next
      // re-enables it.
      editor.panel.IsEnabled = false;
      editor.fbm._modalClosed = () => editor.panel.IsEnabled = true;
      return Task.CompletedTask;
    }
  }

  private sealed class ChannelSyncConfirmation
  {
    public bool committed;
    public ChannelSyncToggle toggle = null!;

    internal async Task CommitAsync()
    {
      ChannelPermissionEditor editor = toggle.editor;
      if (!editor.IsCurrent() || editor.writing)
      {
        return;
      }
      // Without a supplied mutate delegate, the user needs channel-permission or community
      // management rights; otherwise the confirmation does nothing.
      if (editor.mutate is null && !editor.fbm.Can("MANAGE_CHANNEL_PERMISSIONS") && !editor.fbm.ManageCommunity)
      {
        return;
      }
      // The flag is set only after MutateAsync completes, so a repeated CommitAsync on the same
      // confirmation never sends the sync twice.
      if (!committed)
      {
        // Sends the opposite of the state the toggle was built with, along with the category id it
        // saw.
        await editor.MutateAsync("channels.syncPermissions", new JsonObject
        {
          ["channelId"] = editor.channel.Id,
          ["synced"] = !toggle.synced,
          ["expectedCategoryId"] = toggle.categoryId
        }, null);
        committed = true;
      }
      // The structure is refreshed only on the default path, when no mutate delegate was supplied.
      if (editor.IsCurrent() && editor.mutate is null)
      {
        await editor.fbm.RefreshStructureAsync();
      }
      if (editor.IsCurrent())
      {
        // Reopens the permissions view with the same query and mutate delegate to show the new
        // sync state.
        await editor.fbm.ShowChannelPermissionsAsync(editor.channel, editor.query, editor.mutate);
      }
    }
  }

  private sealed class PermissionTarget
  {
    public string property = "";
    public Choice target = null!;
  }

  private sealed class PermissionOverrideFilter
  {
    public string key = "";
    public PermissionTarget scope = null!;

    internal bool Matches(JsonNode? p)
    {
      // This applies the same target and key test as the lookup in Select, with everyone matching
      // any target.
      if (scope.property != "everyone" && (p is null ? (int?)null : Json.Int(p[scope.property], 0)) != scope.target.Id)
      {
        return false;
      }
      return (p is null ? null : Json.Str(p["permission"], "")) == key;
    }
  }
}
