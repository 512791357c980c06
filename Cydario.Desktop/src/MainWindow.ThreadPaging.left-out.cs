// Left out of the build (see the README): copies of MainWindow members from MainWindow.ThreadPaging.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{

    private async void Reaction_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ReactionItem r) return;
        await Safe(async () => await _server!.MutateAsync("messages.toggleReaction", new { messageId = r.MessageId, emoji = r.Emoji })!);
    }

    private async Task OpenInspectModeAsync(int communityId, int? channelId = null, JsonNode? cursor = null)
    {
        // Inspect mode is refused during voice; the user must leave voice first.
        if (_voice != null)
        {
            Notice(Localization.T("你正在语音中。请先离开语音，再进入巡查模式。"));
            return;
        }

        // The cursor is cloned because a JsonNode can have only one parent, and the same node is
        // reused by the "earlier records" button.
        var body = new JsonObject { ["communityId"] = communityId, ["cursor"] = cursor?.DeepClone() };
        if (channelId.HasValue) body["channelId"] = channelId.Value;
        var result = await _server!.QueryAsync("communities.inspect", body);
        _inspectionActive = true;
        SettingsBody.Children.Clear();
        UiKit.Heading(SettingsBody, result?["community"] is { } community ? Json.Str(community["name"]) : Localization.T("服务器巡查"), Localization.T("管理员巡查模式 · 当前操作已记录"));
        UiKit.Button(SettingsBody, Localization.T("退出巡查"), () => { SyncCurrentCommunity(); Nav("communities"); return Task.CompletedTask; });
        if (_vm.Communities.FirstOrDefault(c => c.Ref == communityId)?.IsMember == false)
            UiKit.Button(SettingsBody, Localization.T("正式加入此服务器"), async () => { await _server.MutateAsync("communities.join", new { communityId }); Nav("communities"); }, true);
        SettingsBody.Children.Add(UiKit.Text(Localization.T("成员：") + string.Join("、", (result == null ? null : Json.Arr(result["memberIds"]).Select(v => UserName(Json.Int(v)))) ?? []), 12, "#B5BAC1"));
        // Only channels of type 0 get a button; a missing type defaults to 99 and is skipped.
        foreach (var c in (result == null ? null : Json.Arr(result["channels"]).Where(c => Json.Int(c["type"], 99) == 0)) ?? [])
            UiKit.Button(SettingsBody, "# " + Json.Str(c["name"]), () => OpenInspectModeAsync(communityId, Json.Int(c["ref"])));
        foreach (var m in (result == null ? null : Json.Arr(result["messages"]).Where(m => m != null)) ?? [])
        {
            var p = new StackPanel();
            p.Children.Add(UiKit.Text(UserName(Json.Int(m["userId"])), 12, "#5865F2"));
            p.Children.Add(new RichMessage { Html = Json.Str(m["content"]) });
            SettingsBody.Children.Add(UiKit.Card(p));
        }
        var next = result?["nextCursor"];
        if (next != null) UiKit.Button(SettingsBody, Localization.T("查看更早的记录"), () => OpenInspectModeAsync(communityId, channelId, next));
    }
    private async Task RefreshGroupMentionChoicesAsync()
    {
        if (_groupMentionLoading || _server?.Connected != true || _channelId <= 0) return;
        var channelId = _channelId;
        var server = _server;
        _groupMentionLoading = true;
        try
        {
            var data = await server.QueryAsync("messages.getMentionTargets", new { channelId });
            // The reply is discarded if the connection or the selected channel changed while
            // waiting, so choices always belong to the current channel.
            if (data == null || server != _server || channelId != _channelId) return;
            _groupMentionChoices = Json.Arr(data["roles"]).OfType<JsonObject>()
                .Select(role => new MentionChoice(Json.Int(role["id"]), Json.Str(role["name"]), "role")).ToArray();
            if (Json.Bool(data["everyone"]))
                _groupMentionChoices = [new MentionChoice(0, "everyone", "everyone"), new MentionChoice(0, "here", "here"), .. _groupMentionChoices];
        }
        catch
        {
            // Choices are cleared only when the user is still on the same channel; otherwise they
            // are left alone.
            if (channelId == _channelId) _groupMentionChoices = [];
        }
        finally
        {
            // The finally block stamps the channel and load time even after a failure, so a failed
            // load is not retried on every keystroke.
            _groupMentionChannel = channelId;
            _groupMentionLoadedAt = Environment.TickCount64;
            _groupMentionLoading = false;
            RefreshMentionSuggestions();
        }
    }
}
