/*
 * Edits one channel's permission overrides for a chosen target kind and target. It also flips the
 * channel's sync with its category after a confirmation. LoadTargets fills the target list for the
 * current kind, and selecting a target rebuilds one three-way selector per permission option from
 * the loaded data. SaveAsync and ResetAsync send the target payload through MutateAsync, then
 * reload, rebuild and render only if the editor is still current. The sync toggle opens a
 * confirmation modal and disables the editor panel until that modal closes; the confirmation then
 * commits the flip once, refreshes, and reopens the permissions view.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json.Nodes; using System.Threading.Tasks; using System.Diagnostics; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using System.Windows; using System.Windows.Controls; using Cydario.Core;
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
        targets.ItemsSource = window._vm.Members.Select(m => new Choice(m.Id, m.Name)).ToList();
      }
      else
      {
        // Community roles come from the loaded channel data, while plain roles come from the
        // window bootstrap.
        JsonNode? roles = TargetProperty() == "communityRoleId" ? data?["communityRoles"] : window._bootstrap?["roles"];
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
      window.Notice(Localization.T("频道权限已保存。"), NoticeKind.Success);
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
      window.Notice(Localization.T("已删除该对象的频道权限覆盖。"), NoticeKind.Success);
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
      editor.window.ConfirmAction(label, message, confirmation.CommitAsync, true, true, true);
      // The panel stays disabled while the modal is open, and the close callback set next
      // re-enables it.
      editor.panel.IsEnabled = false;
      editor.window._modalClosed = () => editor.panel.IsEnabled = true;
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
      if (editor.mutate is null && !editor.window.Can("MANAGE_CHANNEL_PERMISSIONS") && !editor.window.ManageCommunity)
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
        await editor.window.RefreshStructureAsync();
      }
      if (editor.IsCurrent())
      {
        // Reopens the permissions view with the same query and mutate delegate to show the new
        // sync state.
        await editor.window.ShowChannelPermissionsAsync(editor.channel, editor.query, editor.mutate);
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

  /// <summary>
  /// Opens the drawer "频道权限 · name" over the channel's permission overrides; query and mutate,
  /// when supplied, replace channels.getPermissions and the server mutations. The work is the
  /// state machine ShowChannelPermissionsStateMachine below.
  /// </summary>
  private Task ShowChannelPermissionsAsync(ChannelItem channel, Func<Task<JsonNode>>? query = null, Func<string, JsonObject, Task>? mutate = null)
  {
    var machine = new ShowChannelPermissionsStateMachine { _window = this, channel = channel, query = query, mutate = mutate, _builder = AsyncTaskMethodBuilder.Create(), _state = -1 };
    machine._builder.Start(ref machine);
    return machine._builder.Task;
  }

  /// <summary>
  /// The permission keys a channel override can set, the ones BasePermissionLabel names.
  /// </summary>
  private string[] EditableChannelPermissionKeys() => new[] { "VIEW_CHANNEL", "SEND_MESSAGES", "JOIN", "SPEAK", "SHARE_SCREEN", "WEBCAM" };

  private sealed partial class ChannelPermissionEditor
  {
    public MainWindow window = null!;
    public Func<Task<JsonNode>>? query;
    public ChannelItem channel = null!;
    public Func<string, JsonObject, Task>? mutate;
    public StackPanel panel = null!;
    public int generation;
    public ServerConnection? connection;
    public int account;
    public int community;
    public bool writing;
    public JsonNode? data;
    public StackPanel syncPanel = null!;
    public ComboBox kind = null!;
    public ComboBox targets = null!;
    public StackPanel checks = null!;
    public (string key, string label)[] options = null!;
    public Dictionary<string, ComboBox> selectedChecks = null!;

    /// <summary>
    /// The drawer, connection, account and community the editor was opened under are still the
    /// window's.
    /// </summary>
    internal bool IsCurrent() => generation == window._drawerGeneration && ReferenceEquals(connection, window._server) && account == window._ownId && community == window._communityId;

    internal async Task<JsonNode> LoadDataAsync() => query is not null ? await query() : (await connection!.QueryAsync("channels.getPermissions", new { channelId = channel.Id }))!;

    internal Task RetryAsync() => window.ShowChannelPermissionsAsync(channel, query, mutate);

    /// <summary>
    /// Sends one write, through mutate when supplied, one at a time, and runs after only while the
    /// editor is still current.
    /// </summary>
    internal async Task MutateAsync(string name, JsonObject payload, Func<Task>? after)
    {
      if (!IsCurrent() || writing)
      {
        return;
      }
      writing = true;
      try
      {
        if (mutate is not null)
        {
          await mutate(name, payload);
        }
        else
        {
          await connection!.MutateAsync(name, payload);
        }
      }
      finally
      {
        writing = false;
      }
      if (after is not null && IsCurrent())
      {
        await after();
      }
    }

    internal string TargetProperty()
    {
      // The kind is matched against the labels the selector was filled with; any other item
      // maps to "roleId".
      if ((string)kind.SelectedItem == "@everyone")
      {
        return "everyone";
      }
      if ((string)kind.SelectedItem == Localization.T("成员"))
      {
        return "userId";
      }
      if ((string)kind.SelectedItem == Localization.T("社区身份组"))
      {
        return "communityRoleId";
      }
      return "roleId";
    }

    /// <summary>
    /// Fills the sync panel: a channel in a category shows whether it follows the category and a
    /// button that flips it after a confirmation.
    /// </summary>
    internal void Render()
    {
      syncPanel.Children.Clear();
      // Channels outside a category have nothing to sync with, so the panel stays empty.
      if (data?["categoryId"] == null)
      {
        return;
      }
      var toggle = new ChannelSyncToggle { editor = this, synced = Json.Bool(data["permissionsSynced"], false), categoryId = Json.Int(data["categoryId"], 0) };
      UiKit.Label(syncPanel, toggle.synced ? Localization.T("与分类同步") : Localization.T("独立权限"));
      toggle.label = toggle.synced ? Localization.T("使用独立权限") : Localization.T("同步分类权限（替换当前覆盖）");
      UiKit.Button(syncPanel, toggle.label, toggle.ConfirmAsync, false);
    }
  }

  /// <summary>
  /// Loads a channel's permission data into a new drawer and builds the editor for choosing
  /// targets and per-key values.
  /// </summary>
  [StructLayout(LayoutKind.Auto)]
  private struct ShowChannelPermissionsStateMachine : IAsyncStateMachine
  {
    /// <summary>
    /// Step marker: 0 means waiting on the load, -2 means finished.
    /// </summary>
    public int _state;

    public AsyncTaskMethodBuilder _builder;

    public MainWindow _window;

    public Func<Task<JsonNode>> query;

    public ChannelItem channel;

    public Func<string, JsonObject, Task> mutate;

    private ChannelPermissionEditor closure;

    private TaskAwaiter<JsonNode> pendingAwaiter;

    void IAsyncStateMachine.MoveNext()
    {
      int state = _state;
      MainWindow mainWindow = _window;
      try
      {
        do
        {
          // A fresh start opens the drawer with the channel name in its title and
          // captures the drawer generation, connection, account and community for
          // the later check.
          if (state != 0)
          {
            closure = new ChannelPermissionEditor();
            closure.window = _window;
            closure.query = query;
            closure.channel = channel;
            closure.mutate = mutate;
            closure.panel = mainWindow.OpenDrawer(Localization.T("频道权限 · ") + closure.channel.Name, "details");
            closure.generation = mainWindow._drawerGeneration;
            closure.connection = mainWindow._server;
            closure.account = mainWindow._ownId;
            closure.community = mainWindow._communityId;
            closure.writing = false;
          }
          try
          {
            TaskAwaiter<JsonNode> awaiter;
            if (state != 0)
            {
              // LoadDataAsync performs the load, either through the query delegate or
              // through channels.getPermissions.
              awaiter = closure.LoadDataAsync().GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                _state = state = 0;
                pendingAwaiter = awaiter;
                _builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = pendingAwaiter;
              pendingAwaiter = default(TaskAwaiter<JsonNode>);
              _state = state = -1;
            }
            closure.data = awaiter.GetResult();
          }
          catch (Exception ex)
          {
            // A failed load shows the formatted error and a retry button only if
            // IsCurrent still passes; either way the routine stops without throwing.
            if (closure.IsCurrent())
            {
              UiKit.Label(closure.panel, UserError.Format(ex));
              UiKit.Button(closure.panel, Localization.T("重试"), closure.RetryAsync);
            }
            break;
          }
          // After a successful load, a failed IsCurrent stops the routine before anything
          // further is added to the panel.
          if (!closure.IsCurrent())
          {
            break;
          }
          closure.panel.Children.Add(UiKit.Text(Localization.T("每项权限可选择允许、拒绝或继承。继承会删除该项覆盖，按社区基础权限与身份组规则计算。私密频道仍需要明确授权。"), 12.0, "#B5BAC1", bold: false));
          closure.syncPanel = new StackPanel();
          closure.panel.Children.Add(closure.syncPanel);
          // Render fills syncPanel, which is added to the panel just before this call.
          closure.Render();
          // The data fields choose the target kinds. Migrated data gives three
          // entries starting with "@everyone"; unmigrated data with a communityRoles
          // array gives four; otherwise, including null data, only two entries
          // without "@everyone" are offered.
          bool hasCommunityRoles = closure.data?["communityRoles"] is JsonArray;
          bool migrated = closure.data != null && Json.Bool(closure.data["legacyRolesMigrated"]);
          string[] kinds = (migrated ? new string[3]
          {
            "@everyone",
            Localization.T("社区身份组"),
            Localization.T("成员")
          } : (hasCommunityRoles ? new string[4]
          {
            "@everyone",
            Localization.T("社区身份组"),
            Localization.T("旧平台身份组"),
            Localization.T("成员")
          } : new string[2]
          {
            Localization.T("旧平台身份组"),
            Localization.T("成员")
          }));
          // The first entry of whichever list applies is preselected.
          closure.kind = UiKit.Select(closure.panel, Localization.T("权限对象"), kinds, kinds[0]);
          closure.targets = new ComboBox();
          closure.panel.Children.Add(closure.targets);
          closure.checks = new StackPanel();
          closure.panel.Children.Add(closure.checks);
          // Each editable key is paired with its label once, and the pairs are kept
          // for LoadTargets and the handlers to use.
          closure.options = (from key in mainWindow.EditableChannelPermissionKeys()
                   select (key, BasePermissionLabel(key))).ToArray();
          // Filled elsewhere with one ComboBox per permission key.
          closure.selectedChecks = new Dictionary<string, ComboBox>();
          // Both selection handlers are attached before LoadTargets runs, so every later
          // change of kind or target goes through OnTargetKindChanged and OnTargetChanged.
          closure.kind.SelectionChanged += closure.OnTargetKindChanged;
          closure.targets.SelectionChanged += closure.OnTargetChanged;
          closure.LoadTargets();
          // Missing data counts as unsynced. The save and reset buttons appear only
          // in that case, so synced channels get a read-only view.
          bool unsynced = closure.data == null || !Json.Bool(closure.data["permissionsSynced"]);
          if (unsynced)
          {
            UiKit.Button(closure.panel, Localization.T("保存权限"), closure.SaveAsync, primary: true);
            UiKit.Button(closure.panel, Localization.T("删除覆盖并恢复继承"), closure.ResetAsync);
          }
        }
        while (false);
      }
      catch (Exception exception)
      {
        _state = -2;
        closure = null;
        _builder.SetException(exception);
        return;
      }
      _state = -2;
      closure = null;
      _builder.SetResult();
    }

    [DebuggerHidden]
    void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
    {
      _builder.SetStateMachine(stateMachine);
    }
  }
}
