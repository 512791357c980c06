// Left out of the build (see the README): MainWindow members from MainWindow.EmojiPickerSurfaces.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Builds the page from scratch on every call, and every successful write calls it again. The
    /// generation counter and the pageCurrent delegate let handlers that outlive a render notice it
    /// is stale.
    /// </summary>
    async Task RenderEmojiManagementAsync(Panel panel, ManagementApi? api = null)
    {
        api ??= ManagementClient();
        // Each render bumps the shared counter, and the handlers below compare their captured
        // value with it, so a handler from an earlier render does nothing.
        var generation = ++_emojiManagementGeneration;
        // pageCurrent is checked after each await, so a result that arrives after the user has
        // left this page is dropped.
        var pageCurrent = TrackManagementPage(panel, "MANAGE_EMOJIS");
        panel.Children.Clear();
        UiKit.Heading(panel, Localization.T("自定义表情"), Localization.T("把你们喜欢的图片做成聊天表情。"));
        if (!ManagementAllowed(panel, "MANAGE_EMOJIS")) return;
        var loading = UiKit.Text(Localization.T("正在加载表情…"), 13, "#F2F3F5");
        panel.Children.Add(loading);
        JsonNode? response;
        try
        {
            response = await api.Query("emojis.getAll", null);
            if (!pageCurrent()) return;
            // Permission is checked again after the await because it can change while the query is
            // in flight.
            if (!ManagementAllowed(panel, "MANAGE_EMOJIS")) return;
            // A non-array reply is turned into an exception so it takes the same error-and-retry
            // path as a failed request.
            if (response is not JsonArray) throw new ArgumentException(Localization.T("表情列表暂不可用，请重试。"));
        }
        catch (Exception ex)
        {
            if (pageCurrent())
            {
                panel.Children.Remove(loading);
                ShowManagementReadError(panel, ex);
                UiKit.Button(panel, Localization.T("重试"), () => RenderEmojiManagementAsync(panel,
                    api: null), false);
            }
            return;
        }
        panel.Children.Remove(loading);
        // A separate copy is cached so the picker's server emoji list and the nodes this page
        // reads stay independent.
        _bootstrap["emojis"] = response.DeepClone();
        UiKit.Button(panel, Localization.T("上传表情图片"), async () =>
        {
            // Ignores the click if a newer render happened, the panel was cleared, or another page
            // is showing.
            if (generation != _emojiManagementGeneration || panel.Children.Count == 0 || !pageCurrent()) return;
            var dialog = new OpenFileDialog { Title = Localization.T("上传表情图片"), Filter = Localization.T("图片") + "|*.png;*.jpg;*.jpeg;*.gif" };
            if (dialog.ShowDialog(this) != true) return;
            var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            if (Path.GetExtension(dialog.FileName).ToLowerInvariant() == ".webp") extension = ".png";
            // .png maps to image/png and .gif to image/gif; every other extension, including .jpg
            // and .jpeg, is sent as image/jpeg.
            var contentType = extension == ".png" ? "image/png" : extension == ".gif" ? "image/gif" : "image/jpeg";
            var form = new MultipartFormDataContent();
            // The emoji name comes from the file name with underscores turned into spaces, so
            // "party_cat.png" becomes "party cat".
            form.Add(new StringContent(JsonSerializer.Serialize(new { name = Path.GetFileNameWithoutExtension(dialog.FileName).Replace("_", " ") })), "payload");
            // The file bytes go through the resize helper with the extension and content type, and
            // the part's file name is "emoji" plus the extension.
            form.Add(new ByteArrayContent(Converters.ResizeManagementUploadIfNeeded(await File.ReadAllBytesAsync(dialog.FileName), extension, contentType, 128, 512)), "image", "emoji" + extension);
            await api.Multipart(_settings.MainUrl + "/api/emojis", form);
            // Re-renders without awaiting, so the new emoji shows up from a fresh server list.
            _ = RenderEmojiManagementAsync(panel, api);
        }, true);
        UiKit.Button(panel, Localization.T("刷新"), () => RenderEmojiManagementAsync(panel, api), false);
        var list = new StackPanel { }; panel.Children.Add(list);
        // The empty label is always added and is only toggled once the loop has filled the list.
        var empty = UiKit.Text(Localization.T("还没有自定义表情。可以上传图片添加。"), 13, "#949BA4"); empty.Margin = new(0, 16, 0, 0); panel.Children.Add(empty);
        foreach (var emoji in Json.Arr(response).OfType<JsonObject>())
        {
            var card = new StackPanel { };
            card.Children.Add(EmojiManagementPreview(emoji["file"]));
            var name = UiKit.Input(card, Localization.T("表情名称"), Json.Str(emoji["name"]));
            var border = UiKit.Card(card);
            list.Children.Add(border);
            // Per-card flag shared by save and delete, so only one write per card runs at a time.
            var writing = false;
            UiKit.Button(card, Localization.T("保存名称"), async () =>
            {
                // border.Parent being null means this card is no longer in the visual tree.
                if (writing || generation != _emojiManagementGeneration || list.Children.Count == 0 || border.Parent is null || !pageCurrent()) return;
                writing = true;
                try
                {
                    await api.Write("emojis.updateName", new { id = Json.Int(emoji["id"]), name = name.Text });
                    // The re-render clears the panel and rebuilds every card, including this one
                    // with its new name.
                    if (pageCurrent()) _ = RenderEmojiManagementAsync(panel, api);
                }
                finally { if (pageCurrent()) writing = false; }
            }, false);
            UiKit.Button(card, Localization.T("删除表情"), async () =>
            {
                if (writing || generation != _emojiManagementGeneration || list.Children.Count == 0 || border.Parent is null || !pageCurrent()) return;
                // The prompt uses the name loaded from the server, not whatever is currently typed
                // in the name box.
                if (!Confirm(string.Format(Localization.T("确定删除表情“{0}”？修改立即同步。"), Json.Str(emoji["name"]))))
                    return;
                writing = true;
                try
                {
                    await api.Write("emojis.delete", new { id = Json.Int(emoji["id"]) });
                    if (pageCurrent()) _ = RenderEmojiManagementAsync(panel, api);
                }
                finally { if (pageCurrent()) writing = false; }
            }, false);
        }
        empty.Visibility = list.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Runs after all inputs exist so the community settings inputs created in this render are
        // included.
        RememberCommunitySettingsInputs();
    }
}
