// Left out of the build (see the README): copies of MainWindow members from MainWindow.SettingsPageBuilder.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{

    private async Task RenderPlatformAsync(Panel panel)
    {
        UiKit.Heading(panel, Localization.T("平台管理"), Localization.T("这些设置作用于整个平台，包括所有服务器。"));
        var platform = await _server!.QueryAsync("others.getSettings");
        // Falls back to the built-in name only when the whole settings query returned nothing. A
        // present object without a name gives Json.Str's default instead.
        var name = UiKit.Input(panel, Localization.T("平台名称"), platform is null ? "Cydario" : Json.Str(platform["name"]), 24);
        var description = UiKit.Input(panel, Localization.T("平台介绍"), Json.Str(platform?["description"]), 128, multiline: true);
        var flags = new Dictionary<string, CheckBox>();
        foreach (var (key, text) in new[] { ("allowNewUsers", Localization.T("允许新用户注册")), ("directMessagesEnabled", Localization.T("允许私信")), ("enableSearch", Localization.T("启用消息搜索")), ("showWelcomeDialog", Localization.T("显示欢迎信息")), ("enablePlugins", Localization.T("启用服务器插件")) })
            flags[key] = UiKit.Toggle(panel, text, Json.Bool(platform?[key]));
        UiKit.Button(panel, Localization.T("保存平台设置"), async () =>
        {
            var payload = new Dictionary<string, object?> { ["name"] = name.Text.Trim(), ["description"] = description.Text.Trim() };
            // Every toggle is sent on save, unchanged ones included, so the payload always carries
            // all five flags.
            foreach (var pair in flags) payload[pair.Key] = pair.Value.IsChecked == true;
            await _server.MutateAsync("others.updateSettings", payload);
            ToastSuccess("平台设置已保存");
        }, primary: true);
        UiKit.Button(panel, Localization.T("服务器巡查"), RunServerSurveyAsync, primary: false);
        UiKit.Button(panel, Localization.T("查看巡查与管理记录"), async () =>
        {
            var records = Json.Arr(await _server.QueryAsync("others.latestModerationActions",
                new Dictionary<string, object?> { ["limit"] = 30 }));
            var list = new StackPanel();
            // The dialog opens before rows are added. Rows appended afterwards still appear
            // because list is the ScrollViewer's live content.
            Dialog("巡查记录", new ScrollViewer
            {
                Width = 620,
                MaxHeight = 540,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = list
            });
            if (records.Count == 0)
                list.Children.Add(new TextBlock
                {
                    Text = "暂无巡查记录",
                    Foreground = Theme("TextMutedBrush")
                });
            foreach (var record in records)
            {
                var user = Json.Obj(record?["actor"]);
                list.Children.Add(new Border
                {
                    Padding = new Thickness(12),
                    Background = Theme("SurfaceContainerBrush"),
                    CornerRadius = new CornerRadius(14),
                    Child = new TextBlock
                    {
                        Text = string.Concat(
                            Sql(record?["created_at"]), "  ",
                            FallbackText(Json.Str(user?["displayname"]), "系统"), "：",
                            Json.Str(record?["message"]) is { Length: > 0 } message ? message : Json.Str(record?["action_type"]),
                            "\n目标：", Json.Str(record?["target_type"], "-"), " #", Json.Int(record?["target_id"]),
                            " · 处理：", Json.Str(record?["result"])),
                        Foreground = Theme("TextBrush"), TextWrapping = TextWrapping.Wrap
                    }
                });
            }
        }, primary: false);
    }
}
