// Left out of the build (see the README): copies of MainWindow members from MainWindow.RolesAndImages.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private static void AddColorPresets(Panel panel, TextBox input)
    {
        string[] colors = { "#99AAB5", "#FFFFFF", "#1ABC9C", "#2ECC71", "#3498DB", "#5865F2", "#9B59B6", "#E91E63", "#F1C40F", "#E67E22", "#E74C3C", "#95A5A6", "#11806A", "#1F8B4C", "#206694", "#71368A" };
        WrapPanel palette = new() { Margin = new Thickness(0, 4, 0, 12) };
        foreach (string color in colors)
        {
            Button swatch = new() { Width = 30, MinWidth = 0, Height = 30, Padding = new Thickness(0), Margin = new Thickness(0, 0, 6, 6), Background = (Brush)new BrushConverter().ConvertFromString(color), ToolTip = color };
            AutomationProperties.SetName(swatch, Localization.T("颜色") + " " + color);
            swatch.Click += (_, _) => input.Text = color;
            // The white border marks the swatch that matches the text, ignoring case. Only a
            // swatch that was white goes back to the theme border, so other borders are left as
            // they are.
            void MarkSelected() { if (input.Text.Equals(color, StringComparison.OrdinalIgnoreCase)) swatch.BorderBrush = Brushes.White; else if (swatch.BorderBrush == Brushes.White) swatch.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "ControlBorder"); }
            input.TextChanged += (_, _) => MarkSelected();
            MarkSelected();
            palette.Children.Add(swatch);
        }
        panel.Children.Add(palette);
        SaturationPalette graphicPalette = new() { Height = 130, MinWidth = 180, MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
        Slider hue = new() { Minimum = 0, Maximum = 360, SmallChange = 1, LargeChange = 15, MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 12) };
        AutomationProperties.SetName(graphicPalette, Localization.T("颜色")); AutomationProperties.SetName(hue, Localization.T("色相"));
        bool syncing = false;
        // The alpha byte is masked off, so 0xFF3498DB is written as #3498DB.
        void SliderChanged() { if (!syncing) input.Text = $"#{graphicPalette.ColorArgb & 0xFFFFFF:X6}"; }
        // The syncing flag stops the palette and slider handlers from writing back into the text
        // box while it is the source of the change. Any parsed alpha is replaced by full opacity.
        // Hue is folded into 0 to 360, so -30 becomes 330. Text that is empty or does not parse
        // resets the hue to 0.
        void SyncFromInput() { syncing = true; if (!string.IsNullOrWhiteSpace(input.Text) && ColorSettings.TryParse(input.Text.Trim(), out int argb)) { graphicPalette.ColorArgb = unchecked((int)0xFF000000) | argb & 0xFFFFFF; hue.Value = (graphicPalette.Hue + 360) % 360; } else { graphicPalette.Hue = 0; hue.Value = 0; } syncing = false; }
        graphicPalette.Selected += SliderChanged;
        hue.ValueChanged += (_, _) => { if (!syncing) graphicPalette.Hue = hue.Value; };
        input.TextChanged += (_, _) => SyncFromInput();
        SyncFromInput();
        panel.Children.Add(graphicPalette); panel.Children.Add(hue);
    }
    private void EditScopedRoleRank(int communityId, JsonNode data, JsonNode role)
    {
        StackPanel page = BeginSettingsPage(Localization.T("社区身份组"));
        UiKit.Heading(page, Localization.T("调整等级") + " · " + Json.Str(role["name"],""), Localization.T("数值越大，等级越高。成员的身份组从左到右按等级递减显示；同等级按创建顺序倒序排列。"));
        TextBox position = UiKit.Input(page, Localization.T("身份组层级"), Json.Int(role["position"], 0).ToString(), 7);
        // A rank must be a whole number from 1 to 1000000 and strictly below the user's own top
        // position. For example, with ownPosition 5 the allowed ranks are 1 to 4. The whole role
        // is cloned so the update resends its other fields unchanged, with only position replaced.
        UiKit.Button(page, Localization.T("保存更改"), async () => { if (!int.TryParse(position.Text, out int rank) || rank < 1 || rank > 1000000 || rank >= Json.Int(data["ownPosition"], 0)) throw new ArgumentException(Localization.T("身份组层级必须低于你自己的最高身份组。")); JsonObject mutation = (JsonObject)role.DeepClone(); mutation["communityId"] = communityId; mutation["roleId"] = Json.Int(role["id"], 0); mutation["position"] = rank; await _server.MutateAsync("communities.roles.update", mutation); await RefreshStructureAsync(); if (_communityId == communityId) await RenderCommunitySettingsAsync(Localization.T("社区身份组")); }, true);
        UiKit.Button(page, Localization.T("取消"), async () => { if (_communityId == communityId) await RenderCommunitySettingsAsync(Localization.T("社区身份组")); }, false);
    }
    private void ShowCommunityDirectory(string searchText = "")
    {
        StackPanel modal = OpenModal(Localization.T("发现服务器"), 780);
        UiKit.Label(modal, Localization.T("搜索公开服务器的名称或介绍。私有服务器仍需邀请加入。"));
        TextBox query = UiKit.Input(modal, Localization.T("搜索服务器"), searchText, 80);
        StackPanel results = new();
        // The modal host and connection are captured so a late reply can tell that the modal was
        // replaced or the server changed, and then be dropped. queryRevision rises with each new
        // search so older replies lose.
        Border currentHost = _modalHost; Cydario.Core.ServerConnection connection = _server; int? cursor = null; bool busy = false, pendingSearch = false; int queryRevision = 0; Button more = null;
        UiKit.Button(modal, Localization.T("搜索"), async () => await Load(false, ++queryRevision), true);
        // Enter is swallowed so it does not reach default buttons. Searching happens through the
        // button or the debounce.
        query.KeyDown += (_, e) => { if (e.Key == Key.Enter) e.Handled = true; };
        modal.Children.Add(results);
        more = UiKit.Button(modal, Localization.T("加载更多"), () => Load(true, queryRevision), false); more.IsEnabled = false;
        DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
        // A search runs 300 ms after the last keystroke, and only if typing happened and the modal
        // host is still tagged "settings-search". pendingSearch is cleared either way.
        debounce.Tick += async (_, _) => { debounce.Stop(); if (pendingSearch && string.Equals(_modalHost?.Tag as string, "settings-search", StringComparison.Ordinal)) await Load(false, ++queryRevision); pendingSearch = false; };
        query.Unloaded += (_, _) => debounce.Stop();
        query.TextChanged += (_, _) => { if (!string.Equals(_modalHost?.Tag as string, "settings-search", StringComparison.Ordinal)) return; pendingSearch = true; debounce.Stop(); debounce.Start(); };
        Safe(async () => await Load(false, ++queryRevision));
        async Task Load(bool append = false, int revision = 0)
        {
            // Only one load runs at a time, and a busy call returns without queueing. A fresh load
            // clears the cursor and the rows. An append keeps both and continues from the cursor.
            if (busy || results != null && results.Tag as string == "settings-search") return; busy = true; if (!append) { cursor = null; results.Children.Clear(); more.IsEnabled = false; }
            if (!append) results.Children.Add(UiKit.Text(Localization.T("正在搜索…"), 14, "#F2F3F5"));
            try
            {
            if (_server == null) throw new InvalidOperationException(Localization.T("未连接服务器"));
            JsonNode data = await _server.QueryAsync("communities.directory", new { q = query.Text.Trim(), pageSize = 20, cursor });
            // A reply for a closed modal or a different connection is ignored. Line 79 also drops
            // replies from an older query revision. Revision 0 skips that check.
            if (_modalHost != currentHost || _server != connection) return;
            if (revision != 0 && (revision != queryRevision || results.Tag as string == "settings-search")) return;
            if (!append) results.Children.Clear();
            JsonArray items = data["items"] as JsonArray; int shown = 0;
            foreach (JsonNode item in items ?? []) { if (item == null) continue; shown++; Border row = CommunitySearchRow(item); results.Children.Add(row); }
            // A missing nextCursor ends paging, and the "load more" button is then disabled.
            JsonNode next = data["nextCursor"]; cursor = next == null ? null : Json.Int(next, 0);
            if (shown == 0) results.Children.Add(UiKit.Text(string.IsNullOrWhiteSpace(query.Text) ? Localization.T("暂时没有可加入的公开服务器。") : Localization.T("没有找到匹配的公开服务器。"), 14, "#F2F3F5"));
            more.IsEnabled = cursor != null;
            }
            catch (InvalidOperationException) { if (_modalHost != currentHost || _server != connection || revision != queryRevision) return; }
            catch (Exception error) { if (_modalHost != currentHost || _server != connection || revision != queryRevision) return; if (!append) { results.Children.Clear(); results.Children.Add(UiKit.Text(Localization.T("加载失败") + "：" + error.Message, 14, "#F2F3F5")); more.IsEnabled = false; } }
            finally { busy = false; }
        }
    }
}
