/*
 * Drives the main window's voice-channel activity launcher, its community settings overlay, and
 * its dialogs for creating, joining or inviting to a server. A launch flows through
 * OpenServerActivityAsync, then ActivityVoiceChannel, then OpenActivityLauncher, then
 * ShowActivityLauncher, which builds its cards with ActivityCard and the artwork helpers and wires
 * them to tactics and game callbacks. Async steps first snapshot shared state such as _voice,
 * _communityId, _channelId, MediaStore.SessionGeneration or a captured surface context. After each
 * await they recheck it and drop results that belong to an earlier session. Server mutations go
 * through AdminFormApi objects, and a successful create or join refreshes the structure before
 * selecting the new community.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cydario.Core;
using Cydario.Core.Media;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

namespace Cydario.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Produces a data URI for a member's avatar, or null when there is no image file. The
        /// session generation is captured first and compared after every await, so a session change
        /// mid-load raises OperationCanceledException instead of returning an avatar from the old
        /// session. Raw bytes are embedded when their format is recognised and they fit in 2097152
        /// bytes (2 MiB), except GIFs while ReduceMotion is set. Anything else is loaded at size 96
        /// and re-encoded as PNG.
        /// </summary>
        private async Task<string> ActivityAvatarAsync(int userId, CancellationToken token)
        {
            var generation = MediaStore.SessionGeneration;
            // An unknown user id yields a null current value, which is used as is when no version
            // resolver exists.
            var current = _users.GetValueOrDefault(userId)?["avatar"];
            JsonNode avatar = MediaStore.Versions is null
                ? current
                : await MediaStore.Versions.ResolveAsync("user", userId, "avatar", current).WaitAsync(token);
            token.ThrowIfCancellationRequested();
            if (generation != MediaStore.SessionGeneration)
                throw new OperationCanceledException();
            var uri = MediaStore.FileUri(avatar);
            if (uri is null) return null;
            var bytes = await MediaStore.ImageBytesAsync(uri).WaitAsync(token);
            token.ThrowIfCancellationRequested();
            if (generation != MediaStore.SessionGeneration)
                throw new OperationCanceledException();
            // Example: a 3 MB JPEG, an unrecognised format (kind null) or a GIF with ReduceMotion
            // on all skip the direct embed and take the PNG fallback below.
            var kind = ActivityAvatarMime(bytes);
            if (kind is not null && bytes.Length <= 2097152
                && (kind != "image/gif" || !MediaStore.ReduceMotion))
                return $"data:{kind};base64,{Convert.ToBase64String(bytes)}";
            var bitmap = await MediaStore.BitmapAsync(uri, 96).WaitAsync(token);
            if (bitmap is null) return null;
            token.ThrowIfCancellationRequested();
            if (generation != MediaStore.SessionGeneration)
                throw new OperationCanceledException();
            using var stream = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            // Only one frame is added, so an animated source always ends up as a static PNG.
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
            // The re-encoded PNG gets the same 2 MiB cap; above it the avatar is dropped and null
            // is returned.
            return stream.Length <= 2097152
                ? $"data:image/png;base64,{Convert.ToBase64String(stream.ToArray())}"
                : null;
        }

        /// <summary>
        /// Identifies the image format from its leading signature bytes alone, never from a URI or
        /// extension. It returns null for anything unrecognised, including arrays too short for a
        /// signature, because StartsWith on a shorter span simply fails.
        /// </summary>
        private static string ActivityAvatarMime(byte[] bytes)
        {
            var head = bytes.AsSpan();
            if (head.StartsWith(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 })) return "image/png";
            if (head.StartsWith(new byte[] { 0xff, 0xd8, 0xff })) return "image/jpeg";
            if (head.StartsWith("GIF87a"u8) || head.StartsWith("GIF89a"u8)) return "image/gif";
            // WebP needs at least 12 bytes, with "RIFF" at offsets 0–3 and "WEBP" at 8–11; the
            // chunk size in bytes 4–7 is not checked.
            return head.Length >= 12 && head[..4].SequenceEqual("RIFF"u8) && head[8..12].SequenceEqual("WEBP"u8)
                ? "image/webp"
                : null;
        }

        /// <summary>
        /// Returns the channel of the voice session only if it is a voice channel of the currently
        /// selected community. A null session, a channel id of zero or less, or a channel from
        /// another community all give null. _voice is read once so the lambda compares against one
        /// stable snapshot.
        /// </summary>
        private ChannelItem ActivityVoiceChannel()
        {
            var voice = _voice;
            return voice is null || voice.ChannelId <= 0 ? null : _vm.Channels.FirstOrDefault(channel =>
                channel.Id == voice.ChannelId && channel.IsVoice && channel.CommunityId == _communityId);
        }

        /// <summary>
        /// Brings the voice channel into view, selecting it only when it is not already current and
        /// shown, and then opens the launcher. Voice session, community and channel are snapshotted
        /// before SelectChannelAsync is awaited, and the launcher opens only if all three are
        /// unchanged afterwards. A member who switched server or left voice during selection
        /// therefore gets no launcher.
        /// </summary>
        private async Task OpenServerActivityAsync()
        {
            var voice = _voice;
            var community = _communityId;
            var channel = ActivityVoiceChannel();
            if (channel is null) return;
            if (_channelId != channel.Id || !ChannelContent.IsVisible)
                await SelectChannelAsync(channel, null, true);
            if (ReferenceEquals(_voice, voice) && _communityId == community && _channelId == channel.Id)
                OpenActivityLauncher();
        }

        /// <summary>
        /// Opens the launcher for the current voice channel: the tactics card opens the board,
        /// the game cards open the chosen game. Both check the voice session and connection
        /// themselves when they run.
        /// </summary>
        private void OpenActivityLauncher()
        {
            if (_voice is null || _server is null) return;
            ShowActivityLauncher(_voice.ChannelId, OpenTacticsAsync, OpenGameAsync);
        }

        /// <summary>
        /// Builds the activity modal for the given channel and does nothing unless that channel is
        /// the selected one. _activityLauncherChannel records which channel has the launcher open,
        /// and the _modalClosed handler resets both that field and itself when the modal closes.
        /// </summary>
        private void ShowActivityLauncher(int channel, Func<Task> launchTactics, Func<string, Task> launchGame = null)
        {
            if (channel != _channelId) return;
            var panel = OpenModal(T("频道活动"), 620);
            _activityLauncherChannel = channel;
            _modalClosed = () =>
            {
                _activityLauncherChannel = 0;
                _modalClosed = null;
            };
            var voiceChannel = _vm.Channels.FirstOrDefault(item => item.Id == channel)?.Name ?? _vm.VoiceChannelName;
            var current = UiKit.Text(F("当前频道 · {0}", voiceChannel), 13, "#F2F3F5", true);
            current.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(current);
            var instruction = UiKit.Text(T("选一个活动，和频道里的朋友一起玩。"), 13, "#F2F3F5");
            instruction.Margin = new Thickness(0, 0, 0, 16);
            panel.Children.Add(instruction);
            // The tactics detail line switches to the resume label only when a board exists and
            // belongs to this same channel.
            var tacticsActive = _tactics is not null && _tacticsChannel == channel;
            var tactics = ActivityCard("tactics", T("战术板"), T("一起画路线、放置标记，讨论下一步。"),
                tacticsActive ? T("继续战术板") : T("多人协作"), CreateTacticsArtwork(), true);
            tactics.Margin = new Thickness(0, 0, 0, 12);
            // Each card has two entry points. The UiKit.Actions entry runs the launch and then
            // reopens the launcher, while a click closes the modal first and then launches.
            UiKit.Actions.Add(tactics, async () => { await launchTactics(); OpenActivityLauncher(); });
            // A local async void function lets the synchronous click handler start the launch
            // without awaiting it.
            tactics.Click += (_, _) => { CloseModal(); async void Open() => await Safe(launchTactics, false); Open(); };
            // The two-column grid fills row by row, with tactics and doudizhu on the first row and
            // xiangqi and holdem on the second; the 6-unit inner margins leave a 12-unit gutter.
            var pair = new UniformGrid { Columns = 2 };
            tactics.Margin = new Thickness(0, 0, 6, 12);
            pair.Children.Add(tactics);
            var doudizhu = ActivityCard("doudizhu", T("斗地主"), T("三人组局，轮流叫分与出牌。"),
                T("3 人 · 可观战"), CreateGameArtwork(false), true);
            doudizhu.Margin = new Thickness(6, 0, 0, 12);
            pair.Children.Add(doudizhu);
            var chess = ActivityCard("xiangqi", T("象棋"), T("楚河汉界，两人对弈。"),
                T("2 人 · 可观战"), CreateGameArtwork(true), true);
            chess.Margin = new Thickness(0, 0, 6, 0);
            pair.Children.Add(chess);
            var holdem = ActivityCard("holdem", T("德州扑克"), T("公共牌、边池与摊牌，和朋友一起玩。"),
                T("2–6 人 · 可观战"), CreateHoldemArtwork(), true);
            holdem.Margin = new Thickness(6, 0, 0, 0);
            pair.Children.Add(holdem);
            panel.Children.Add(pair);
            (Button Button, string Game)[] games = [(doudizhu, "doudizhu"), (chess, "xiangqi"), (holdem, "holdem")];
            foreach (var item in games)
            {
                var button = item.Button;
                var game = item.Game;
                UiKit.Actions.Add(button, async () => { await launchGame(game); OpenActivityLauncher(); });
                button.Click += async (_, _) => { CloseModal(); await Safe(() => launchGame(game), false); };
            }
            // Once the panel loads, focus goes to the tactics card if it is enabled, otherwise to
            // doudizhu when enabled, otherwise to xiangqi.
            panel.Loaded += (_, _) =>
            {
                if (tactics.IsEnabled) tactics.Focus();
                else (doudizhu.IsEnabled ? doudizhu : chess).Focus();
            };
        }

        /// <summary>
        /// Draws the hold'em card art at a fixed height of 126: a rounded table outline with five
        /// spade cards centred over it.
        /// </summary>
        private static FrameworkElement CreateHoldemArtwork()
        {
            var grid = new Grid { Height = 126, Background = UiKit.Brush("#1E1F22"), ClipToBounds = true };
            grid.Children.Add(new Border
            {
                Margin = new Thickness(12, 16, 12, 16),
                CornerRadius = new CornerRadius(48),
                BorderThickness = new Thickness(2),
                BorderBrush = UiKit.Brush("#42454C"),
                Background = UiKit.Brush("#2B2D31"),
            });
            var cards = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            foreach (var label in new[] { "10♠", "J♠", "Q♠", "K♠", "A♠" })
            {
                cards.Children.Add(new Border
                {
                    Width = 37, Height = 55, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(2), Background = Brushes.WhiteSmoke,
                    Child = new TextBlock { Text = label, Foreground = UiKit.Brush("#222B3B"), FontSize = 13, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                });
            }
            grid.Children.Add(cards);
            return grid;
        }

        /// <summary>
        /// Builds one activity card as a button whose content is the artwork above the title,
        /// detail and description. The id goes into Tag and the accessible name is the title and
        /// detail joined by " · ". Background and border use resource references, so they follow
        /// later changes to those resources. An unavailable card is disabled but still shows its
        /// tooltip.
        /// </summary>
        private Button ActivityCard(string id, string title, string description, string detail, FrameworkElement artwork, bool available)
        {
            var body = new StackPanel();
            body.Children.Add(new Border { Child = artwork, ClipToBounds = true, CornerRadius = new CornerRadius(8, 8, 0, 0) });
            var text = new StackPanel { Margin = new Thickness(14, 11, 14, 14) };
            text.Children.Add(UiKit.Text(title, 17, "#F2F3F5", true));
            var meta = UiKit.Text(detail, 12, "#B5BAC1");
            meta.Margin = new Thickness(0, 3, 0, 0);
            text.Children.Add(meta);
            var descriptionText = UiKit.Text(description, 13, "#F2F3F5");
            descriptionText.Margin = new Thickness(0, 7, 0, 0);
            text.Children.Add(descriptionText);
            body.Children.Add(text);
            var button = new Button { Content = body, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, BorderThickness = new Thickness(1), Tag = id, IsEnabled = available };
            button.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
            button.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
            AutomationProperties.SetName(button, title + " · " + detail);
            if (!available)
            {
                button.ToolTip = T("活动正在开发，暂时无法开始。");
                ToolTipService.SetShowOnDisabled(button, true);
            }
            return button;
        }

        /// <summary>
        /// Draws the tactics card art: a map photo from the app folder, added only if the file
        /// exists, under a vector overlay of a route with an arrowhead, two waypoint dots, two
        /// triangles and a circle.
        /// </summary>
        private static FrameworkElement CreateTacticsArtwork()
        {
            var grid = new Grid { Height = 126, Background = UiKit.Brush("#1E1F22"), ClipToBounds = true };
            var map = Path.Combine(AppContext.BaseDirectory, "tactics-board", "maps", "archipelago.jpg");
            if (File.Exists(map))
                grid.Children.Add(new Image { Source = new BitmapImage(new Uri(map)), Stretch = Stretch.UniformToFill, Opacity = 0.62 });
            var drawing = new DrawingGroup();
            var pen = new Pen(Brushes.White, 2.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            using (var context = drawing.Open())
            {
                context.DrawGeometry(null, pen, Geometry.Parse("M35,83 L130,40 L231,61 M220,48 L231,61 L215,66"));
                foreach (var point in new[] { new Point(35, 83), new Point(130, 40) })
                    context.DrawEllipse(Brushes.White, null, point, 4, 4);
                context.DrawGeometry(Brushes.White, null, Geometry.Parse("M315,25 L326,65 L304,65 Z M384,72 L395,112 L373,112 Z"));
                context.DrawEllipse(null, new Pen(Brushes.White, 1.5), new Point(320, 73), 18, 18);
            }
            // Freezing makes the drawing read-only, so WPF can use it without tracking changes.
            drawing.Freeze();
            grid.Children.Add(new Image { Source = new DrawingImage(drawing), Stretch = Stretch.Uniform, Margin = new Thickness(30, 16, 30, 16) });
            return grid;
        }

        /// <summary>
        /// Draws the art shared by the xiangqi and doudizhu cards: for chess, a faint board grid
        /// plus two round pieces; otherwise, two tilted playing cards.
        /// </summary>
        private static FrameworkElement CreateGameArtwork(bool chess)
        {
            var grid = new Grid { Height = 104, Background = UiKit.Brush("#383A40"), ClipToBounds = true };
            if (chess)
            {
                var board = new DrawingGroup();
                using (var context = board.Open())
                {
                    var pen = new Pen(UiKit.Brush("#42454C"), 1);
                    for (var column = 0; column < 9; column++)
                        context.DrawLine(pen, new Point(column * 24, 0), new Point(column * 24, 96));
                    for (var row = 0; row < 5; row++)
                        context.DrawLine(pen, new Point(0, row * 24), new Point(192, row * 24));
                }
                grid.Children.Add(new Image { Source = new DrawingImage(board), Stretch = Stretch.UniformToFill, Opacity = .55 });
            }
            var cards = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Pieces tilt −8° and +8°, and cards −12° and +10°, each rotated about its own centre
            // because RenderTransformOrigin is 0.5, 0.5.
            foreach (var (text, angle) in chess ? new[] { ("帥", -8.0), ("將", 8.0) } : new[] { ("A♠", -12.0), ("K♥", 10.0) })
            {
                var label = UiKit.Text(text, chess ? 27 : 24, "#F2F3F5", true);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.VerticalAlignment = VerticalAlignment.Center;
                cards.Children.Add(new Border
                {
                    Width = chess ? 60 : 49, Height = chess ? 60 : 70,
                    CornerRadius = new CornerRadius(chess ? 30 : 6),
                    Background = UiKit.Brush("#111214"), BorderBrush = UiKit.Brush("#949BA4"), BorderThickness = new Thickness(1),
                    Margin = new Thickness(4, 0, 4, 0),
                    RenderTransformOrigin = new Point(.5, .5),
                    RenderTransform = new RotateTransform(angle),
                    Child = label,
                });
            }
            grid.Children.Add(cards);
            return grid;
        }

        private void CommunitySettings_Click(object sender, RoutedEventArgs e) => ShowCommunitySettings();

        /// <summary>
        /// Opens the community settings overlay on the requested page. The title is translated on
        /// entry so it matches the translated navigation titles. Nothing opens while a confirmation
        /// surface from another scope or drawer generation is showing, while no community is
        /// selected, or while MayLeaveSettings refuses to leave an already open settings page.
        /// </summary>
        private void ShowCommunitySettings(string page = "概览")
        {
            const string overview = "概览";
            page = T(page);
            var confirmation = _confirmationSurface.Value;
            if (confirmation is not null && (!confirmation.SameScope(this) || confirmation.DrawerGeneration != _drawerGeneration))
                return;
            if (_communityId == 0) { Notice(T("请先选择服务器。")); return; }
            if (SettingsOverlay.Visibility == Visibility.Visible && !MayLeaveSettings()) return;
            BindCommunitySettingsContext();
            SettingsOverlay.Visibility = Visibility.Visible;
            SettingsHeading.Text = _vm.CommunityName;
            SettingsNavigation.Children.Clear();
            // The first three pages are always listed. The rest are appended in a fixed order,
            // each only when the member holds the matching permission; for example, the
            // MANAGE_INVITES community permission adds invite management.
            List<string> pages = [T(overview), T("成员"), T("社区身份组")];
            if (ManageCommunity || Can("MANAGE_CHANNELS") || Can("MANAGE_CATEGORIES")) pages.Add(T("频道与分类"));
            if (CanModerateCommunity) pages.Add(T("服务器封禁名单"));
            if (CanReadCommunityAudit) pages.Add(T("服务器操作记录"));
            if (CommunityPermission("MANAGE_INVITES")) pages.Add(T("邀请管理"));
            if (Can("MANAGE_ROLES")) pages.Add(T("平台身份组"));
            if (Can("MANAGE_EMOJIS")) pages.Add(T("自定义表情"));
            if (Can("MANAGE_SETTINGS")) pages.Add(T("平台管理"));
            // Every navigation button checks MayLeaveSettings before rendering its page, and the
            // button whose title equals the requested page starts highlighted.
            foreach (var title in pages) UiKit.Button(SettingsNavigation, title, async () =>
            {
                if (!MayLeaveSettings()) return;
                await RenderCommunitySettingsAsync(title);
            }, title == page);
            // The first render is started through Safe rather than awaited, so this method returns
            // before the page finishes rendering.
            Safe(() => RenderCommunitySettingsAsync(page));
        }

        /// <summary>
        /// Lists visible categories from the bootstrap snapshot as id and name choices, or an empty
        /// list before bootstrap exists. Sorting is by position, then by id. A missing or
        /// non-integer key becomes null, which the default comparer places before any number, so
        /// positions [2, none, 0] order as none, 0, 2.
        /// </summary>
        private List<Choice> Categories()
        {
            var bootstrap = _bootstrap;
            var categories = bootstrap is null ? null : Json.Arr(bootstrap["categories"])
                .Where(IsVisibleCategory)
                .OrderBy(c => c["position"] is JsonValue position && position.TryGetValue(out int value) ? value : (int?)null)
                .ThenBy(c => c["id"] is JsonValue id && id.TryGetValue(out int value) ? value : (int?)null)
                .Select(c => new Choice(Json.Int(c["id"]), Json.Str(c["name"]))).ToList();
            return categories ?? new List<Choice>();
        }

        /// <summary>
        /// A category is listed when it belongs to the community that is open.
        /// </summary>
        private bool IsVisibleCategory(JsonNode? category) =>
            category is not null && Json.Int(category["communityId"]) == _communityId;

        /// <summary>
        /// Wraps the server connection captured now into an AdminFormApi that sends mutations to
        /// that connection and refreshes through RefreshStructureAsync. With no connection, the
        /// mutation delegate throws InvalidOperationException when it is called, not when it is
        /// created.
        /// </summary>
        private MainWindow.AdminFormApi AdministrationApi()
        {
            var connection = _server;
            return new AdminFormApi(
                (route, value) => connection?.MutateAsync(route, value) ?? throw new InvalidOperationException(T("尚未连接服务器。")),
                RefreshStructureAsync);
        }

        /// <summary>
        /// Hides the settings overlay and offers three routes: create a server, join one, or create
        /// a temporary invite for the current community without joining it.
        /// </summary>
        private void ShowNewCommunity()
        {
            SettingsOverlay.Visibility = Visibility.Collapsed;
            var panel = OpenModal(T("你的朋友，你的服务器"), 460);
            Option(panel, "plus", T("创建服务器"), ShowCreateCommunity);
            Option(panel, "invite", T("加入服务器"), ShowJoinCommunity);
            Option(panel, "friends", T("邀请好友（不加入服务器）"), () =>
            {
                var f = OpenModal(T("邀请好友"), 460);
                f.Children.Add(UiKit.Text(T("为当前（第一）服务器创建邀请码。它不会把你加入该服务器。"), 14, "#B5BAC1"));
                var uses = new ComboBox { Margin = new Thickness(0, 8, 0, 0) };
                uses.Items.Add(new ComboBoxItem { Content = T("5 次"), Tag = 5 });
                uses.Items.Add(new ComboBoxItem { Content = T("10 次"), Tag = 10 });
                uses.SelectedIndex = 0;
                f.Children.Add(uses);
                var day = new ComboBox { Margin = new Thickness(0, 8, 0, 0) };
                day.Items.Add(new ComboBoxItem { Content = T("1 天"), Tag = 1 });
                day.Items.Add(new ComboBoxItem { Content = T("7 天"), Tag = 7 });
                day.SelectedIndex = 0;
                f.Children.Add(day);
                UiKit.Button(f, T("创建邀请码"), async () =>
                {
                    var api = InvitationApi();
                    // Each choice carries its number in Tag; with nothing selected, the fallbacks
                    // are 5 uses and 1 day.
                    var maxUses = (uses.SelectedItem as ComboBoxItem)?.Tag as int? ?? 5;
                    var days = (day.SelectedItem as ComboBoxItem)?.Tag as int? ?? 1;
                    // The expiry is now plus the chosen days, in milliseconds.
                    var response = await api.Mutate("invites.add", new { communityId = _communityId, maxUses, expiresAt = DateTimeOffset.UtcNow.AddDays(days).ToUnixTimeMilliseconds(), temporary = true });
                    var copied = Json.Str(response?["code"]);
                    Clipboard.SetText(copied);
                    CloseModal();
                    Notice(T("邀请码已创建") + " · " + copied);
                });
            });
        }

        private void ShowCreateCommunity() => ShowCreateCommunity(null);

        /// <summary>
        /// Opens the create dialog, with api defaulting to AdministrationApi. The surface context
        /// captured at opening is checked before and after the request, so a click or response that
        /// arrives after the session changed does nothing.
        /// </summary>
        private void ShowCreateCommunity(AdminFormApi api)
        {
            api ??= AdministrationApi();
            var panel = OpenModal(T("创建服务器"), 460);
            var context = CaptureSurfaceContext();
            panel.Children.Add(UiKit.Text(T("给这段新的相聚取个名字。"), 14, "#B5BAC1"));
            var name = UiKit.Input(panel, T("服务器名称"), "", 40, false);
            var description = UiKit.Input(panel, T("介绍"), "", 240, true);
            UiKit.Button(panel, T("创建服务器"), async () =>
            {
                if (!context.IsCurrent()) return;
                var input = new ServerNameInput(name.Text, description.Text);
                // ServerNameInput validates both fields; on failure its message is shown and no
                // request is sent.
                if (!input.IsOk) { Notice(input.Message); return; }
                var created = await api.Mutate("communities.create",
                    new { name = input.Name, description = input.Description, accent = "rose" });
                if (!context.IsCurrent()) return;
                CloseModal();
                // Selection waits for the structure refresh, using the id of the create response.
                Safe(async () => { await RefreshStructureAsync(); CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.Id == Json.Int(created?["id"])); });
            }, true);
        }

        private void ShowJoinCommunity() => ShowJoinCommunity(null);

        /// <summary>
        /// Opens the join dialog, with api defaulting to InvitationApi. externalCurrent lets the
        /// caller discard the result, and preserveWorkspace keeps the current community selected
        /// after joining.
        /// </summary>
        private void ShowJoinCommunity(AdminFormApi api, string initialCode = "", Func<bool> externalCurrent = null, bool preserveWorkspace = false)
        {
            api ??= InvitationApi();
            var panel = OpenModal(T("加入服务器"), 460);
            var context = CaptureSurfaceContext();
            var invite = UiKit.Input(panel, T("邀请码或邀请链接"), initialCode, 500, false);
            var acceptTemporary = TemporaryInviteGate(panel, () => context.IsCurrent());
            UiKit.Button(panel, T("加入服务器"), async () =>
            {
                const string code = "(?:[A-Za-z0-9]{8,32}|[A-Za-z0-9]{8}-[A-Za-z0-9]{8}-[A-Za-z0-9]{8}-[A-Za-z0-9]{8})";
                var raw = Uri.TryCreate(invite.Text.Trim(), UriKind.Absolute, out var link) && InviteLink.HasIntent(link) ? ExtractInvite(invite.Text) : invite.Text.Trim();
                var match = Regex.Match(raw, "^(?:(?:https?://|cydario://)(?:[^/?#]+/)+join/)?(" + code + ")(?:[/?].*)?$");
                if (!match.Success) { Notice(T("请粘贴有效的邀请链接，或输入 8 到 32 位邀请码。")); return; }
                var normalized = match.Groups[1].Value;
                // Only the dashed form exceeds 32 characters (4 × 8 + 3 dashes = 35), so length
                // alone marks a temporary invite.
                var temporary = normalized.Length > 32;
                // A temporary invite is sent only after the confirmation gate built for this panel
                // has been accepted.
                if (temporary && !await acceptTemporary(normalized)) { Notice(T("继续加入前请确认加入时限和临时昵称规则。")); return; }
                var response = await api.Mutate("communities.join", new { code = normalized });
                // If the caller's state is no longer current, the response is ignored and the
                // modal is left open.
                if (externalCurrent is not null && !externalCurrent()) return;
                if (context.IsCurrent()) CloseModal();
                Safe(async () =>
                {
                    await RefreshStructureAsync();
                    // The join reply is a bare community id or an object carrying communityId;
                    // without one it gives 0, and nothing is then selected.
                    var next = response is JsonValue ? Json.Int(response) : Json.Int(response?["communityId"]);
                    if (!preserveWorkspace && next != 0) CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.Id == next);
                });
            }, true);
        }
    }
}
