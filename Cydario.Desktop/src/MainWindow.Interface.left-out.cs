// Left out of the build (see the README): copies of MainWindow members from MainWindow.Interface.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private static System.Windows.FrameworkElement CreateHoldemArtwork()
    {
        var table = new Grid { Height = 126, Background = UiKit.Brush("#1E1F22"), ClipToBounds = true };
        table.Children.Add(new Border { Margin = new Thickness(12, 16, 12, 16), CornerRadius = new CornerRadius(48), BorderThickness = new Thickness(2), BorderBrush = UiKit.Brush("#42454C"), Background = UiKit.Brush("#2B2D31") });
        var cards = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        foreach (var rank in new[] { "10♠", "J♠", "Q♠", "K♠", "A♠" })
        {
            cards.Children.Add(new Border
            {
                Width = 37, Height = 55, CornerRadius = new CornerRadius(4), Margin = new Thickness(2),
                Background = System.Windows.Media.Brushes.WhiteSmoke,
                Child = new System.Windows.Controls.TextBlock { Text = rank, Foreground = UiKit.Brush("#222B3B"), FontSize = 13, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            });
        }
        table.Children.Add(cards);
        return table;
    }

    private System.Windows.Controls.Button ActivityCard(string id, string title, string description, string detail, System.Windows.FrameworkElement artwork, bool available)
    {
        var stack = new StackPanel();
        stack.Children.Add(new Border { Child = artwork, ClipToBounds = true, CornerRadius = new CornerRadius(8, 8, 0, 0) });
        var info = new StackPanel { Margin = new Thickness(14, 11, 14, 14) };
        var header = new DockPanel();
        var chip = UiKit.Text(detail, 11, "#B5BAC1", false);
        chip.Margin = new Thickness(10, 3, 0, 0);
        DockPanel.SetDock(chip, System.Windows.Controls.Dock.Right);
        header.Children.Add(chip);
        header.Children.Add(UiKit.Text(title, 16, "#F2F3F5", true));
        info.Children.Add(header);
        var body = UiKit.Text(description, 12, "#B5BAC1", false);
        body.Margin = new Thickness(0, 6, 0, 0);
        info.Children.Add(body);
        stack.Children.Add(info);
        var button = new Button
        {
            Content = stack, Padding = new Thickness(0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Background = UiKit.Brush("#2B2D31"), BorderBrush = UiKit.Brush("#42454C"), BorderThickness = new Thickness(1), Tag = id,
            IsEnabled = available
        };
        AutomationProperties.SetName(button, title + " · " + detail);
        if (!available)
        {
            button.ToolTip = Localization.T("活动正在开发，暂时无法开始。");
            ToolTipService.SetShowOnDisabled(button, true);
        }
        return button;
    }

    private static System.Windows.FrameworkElement CreateTacticsArtwork()
    {
        var grid = new Grid { Height = 126, Background = UiKit.Brush("#1E1F22"), ClipToBounds = true };
        var map = System.IO.Path.Combine(AppContext.BaseDirectory, "tactics-board", "maps", "archipelago.jpg");
        if (System.IO.File.Exists(map))
        {
            grid.Children.Add(new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(map)),
                Opacity = .62, Stretch = System.Windows.Media.Stretch.UniformToFill
            });
        }
        var drawing = new System.Windows.Media.DrawingGroup();
        var pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 2.5) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round };
        using (var context = drawing.Open())
        {
            context.DrawGeometry(null, pen, System.Windows.Media.Geometry.Parse("M35,83 L130,40 L231,61 M220,48 L231,61 L215,66"));
            foreach (var point in new[] { new System.Windows.Point(35, 83), new System.Windows.Point(130, 40) })
            {
                context.DrawEllipse(System.Windows.Media.Brushes.White, null, point, 4, 4);
            }
            context.DrawGeometry(System.Windows.Media.Brushes.White, null, System.Windows.Media.Geometry.Parse("M315,25 L326,65 L304,65 Z M384,72 L395,112 L373,112 Z"));
            context.DrawEllipse(null, new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 1.5), new System.Windows.Point(320, 73), 18, 18);
        }
        drawing.Freeze();
        grid.Children.Add(new Image { Source = new System.Windows.Media.DrawingImage(drawing), Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(30, 16, 30, 16) });
        return grid;
    }

    private static System.Windows.FrameworkElement CreateGameArtwork(bool chess)
    {
        var table = new Grid { Height = 104, Background = UiKit.Brush("#383A40"), ClipToBounds = true };
        if (chess)
        {
            var grid = new System.Windows.Media.DrawingGroup();
            using (var context = grid.Open())
            {
                var pen = new System.Windows.Media.Pen(UiKit.Brush("#42454C"), 1);
                for (var i = 0; i < 9; i++) context.DrawLine(pen, new System.Windows.Point(i * 24, 0), new System.Windows.Point(i * 24, 96));
                for (var i = 0; i < 5; i++) context.DrawLine(pen, new System.Windows.Point(0, i * 24), new System.Windows.Point(192, i * 24));
            }
            table.Children.Add(new Image { Source = new System.Windows.Media.DrawingImage(grid), Stretch = System.Windows.Media.Stretch.UniformToFill, Opacity = .55 });
        }
        var center = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var pieces = chess ? new[] { ("帥", -8.0), ("將", 8.0) } : new[] { ("A♠", -12.0), ("K♥", 10.0) };
        foreach (var (glyph, angle) in pieces)
        {
            var label = UiKit.Text(glyph, chess ? 27 : 24, "#F2F3F5", true);
            label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            var piece = new Border
            {
                Width = chess ? 60 : 49,
                Height = chess ? 60 : 70,
                CornerRadius = new CornerRadius(chess ? 30 : 6),
                Background = UiKit.Brush("#111214"),
                BorderBrush = UiKit.Brush("#949BA4"),
                BorderThickness = new Thickness(1),
                Child = label,
                Margin = new Thickness(4, 0, 4, 0),
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new System.Windows.Media.RotateTransform(angle)
            };
            center.Children.Add(piece);
        }
        table.Children.Add(center);
        return table;
    }

    private void CommunitySettings_Click(object sender, RoutedEventArgs e) => ShowCommunitySettings();

    private void ShowCommunitySettings(string page = "概览")
    {
        page = Localization.T(page);
        if (_communityId == 0) { Notice(Localization.T("请先选择服务器。")); return; }
        SettingsOverlay.Visibility = Visibility.Visible;
        SettingsHeading.Text = _vm.CommunityName;
        SettingsNavigation.Children.Clear();
        var pages = new List<string> { Localization.T("概览"), Localization.T("成员"), Localization.T("社区身份组") };
        if (ManageCommunity || Can("MANAGE_CHANNELS")) pages.Add(Localization.T("频道与分类"));
        if (CommunityPermission("MANAGE_INVITES")) pages.Add(Localization.T("邀请管理"));
        if (Can("MANAGE_ROLES")) pages.Add(Localization.T("平台身份组"));
        if (Can("MANAGE_EMOJIS")) pages.Add(Localization.T("自定义表情"));
        if (Can("MANAGE_SETTINGS")) pages.Add(Localization.T("平台管理"));
        foreach (var title in pages)
        {
            UiKit.Button(SettingsNavigation, title, () => RenderCommunitySettingsAsync(title), title == page);
        }
        Safe(() => RenderCommunitySettingsAsync(page));
    }

    private System.Collections.Generic.List<Choice> Categories() =>
        _bootstrap?["categories"] is JsonNode categories
            ? Cydario.Core.Json.Arr(categories).Where(c => Cydario.Core.Json.Int(c["communityId"], 0) == _communityId).OrderBy(c => Cydario.Core.Json.Int(c["position"], 0)).Select(c => new Choice(Cydario.Core.Json.Int(c["id"], 0), Cydario.Core.Json.Str(c["name"], ""))).ToList()
            : new List<Choice>();

    private void ShowNewCommunity()
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
        var panel = OpenModal(Localization.T("你的朋友，你的服务器"), 460);
        Chooser(panel, "plus", Localization.T("创建服务器"), ShowCreateCommunity);
        Chooser(panel, "invite", Localization.T("加入服务器"), ShowJoinCommunity);
        Chooser(panel, "friends", Localization.T("邀请好友（不加入服务器）"), async () =>
        {
            var invite = await _server!.MutateAsync("friendInvite.create");
            var code = Cydario.Core.Json.Str(invite["code"]);
            if (WpfClipboard.SetFriendInvite(code, out var exception))
            {
                string expires;
                try
                {
                    expires = DateTimeOffset.Parse(Cydario.Core.Json.Str(invite["expiresAt"])).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
                }
                catch (Exception error)
                {
                    Notice(Localization.Format(Localization.T("好友邀请码已创建，但过期时间不可读取：{0}"), error.Message));
                    return;
                }
                Notice(Localization.Format(Localization.T("好友邀请码已复制：{0} · {1} 前有效"), code, expires));
                return;
            }
            var localized = Localization.Apply(
                exception.InnerException is { Message: not null and not "" } diagnostic
                    ? $"{exception.Message}\n{diagnostic.Message}"
                    : exception.Message);
            Notice(Localization.Format(Localization.T("好友邀请码已创建，但无法写入剪贴板：{0}"), localized));
        });
    }

    private void ShowCreateCommunity()
    {
        var panel = OpenModal(Localization.T("创建服务器"), 460);
        panel.Children.Add(UiKit.Text(Localization.T("给这段新的相聚取个名字。"), 14, "#B5BAC1", false));
        var name = UiKit.Input(panel, Localization.T("服务器名称"), "", 40, false);
        var description = UiKit.Input(panel, Localization.T("介绍"), "", 240, true);
        UiKit.Button(panel, Localization.T("创建服务器"), async () =>
        {
            ServerInvite invite;
            try
            {
                invite = await _server!.MutateAsync<ServerInvite>("community.create", new { name = name.Text.Trim(), description = description.Text.Trim(), visibility = "INVITE_ONLY", memberApproval = false });
            }
            catch (CydarioClientError exception) when (exception.Retryable)
            {
                Notice(Localization.Format(Localization.T("创建服务器时网络连接失败：{0}"), exception.Message));
                return;
            }
            string code;
            bool copied;
            try
            {
                code = System.Text.Json.JsonSerializer.SerializeToNode(invite)?["code"]?.GetValue<string>() ?? "";
                copied = WpfClipboard.SetInvite(code);
            }
            catch (Exception exception)
            {
                Notice(Localization.Format(Localization.T("服务器已创建，但无法自动复制邀请链接：{0}"), exception.Message));
                return;
            }
            CloseModal();
            await RefreshCommunitiesAsync();
            Notice(Localization.Format(copied ? Localization.T("服务器已创建，邀请链接已复制：{0}") : Localization.T("服务器已创建；邀请链接不会被静默丢弃：{0}"), code));
        }, true);
    }

    private void ShowJoinCommunity()
    {
        var panel = OpenModal(Localization.T("加入服务器"), 460);
        var input = UiKit.Input(panel, Localization.T("邀请码或邀请链接"), "", 500, false);
        UiKit.Button(panel, Localization.T("加入服务器"), async () =>
        {
            var resolved = await _server!.QueryAsync("invites.resolve", new { code = input.Text.Trim() });
            if (InviteStatusClassifier.IsTerminal(InviteStatusClassifier.Status(resolved)))
            {
                throw new InviteStatusException(InviteStatusClassifier.Status(resolved) ?? InviteStatus.Unavailable,
                    Cydario.Core.Json.Str(resolved["verificationError"], ""), InviteCommunityName(resolved));
            }
            var community = await _server!.MutateAsync<CommunityDto>("invites.join", new { code = input.Text.Trim() });
            CloseModal();
            await RefreshCommunitiesAsync();
            var communities = _bootstrap?["communities"] is JsonNode item ? Cydario.Core.Json.Arr(item) : new JsonArray();
            var index = communities.FirstOrDefault(node => Cydario.Core.Json.Int(node["id"], 0) == community.Id);
            if (index is not null)
            {
                SwitchCommunity(_server!, _bootstrap!, _vm.CommunityName, _vm.CommunityAvatarUrl,
                    communities, index, community, selected: false);
            }
            else
            {
                await ReloadAsync();
            }
            Notice(Localization.T("已加入服务器。"));
        }, true);
    }
}
