// Left out of the build (see the README): copies of MainWindow members from MainWindow.EventEditor.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    // Another version's message-URL router; clicked message URLs open through
    // OpenMessageUrlAsync in MainWindow.LinksAndMicCheck.cs.
    /// <summary>
    /// Event and thread references open in the app. Channel links open the channel when it
    /// qualifies. Every other URL goes through the origin and confirmation checks below before it
    /// is opened.
    /// </summary>
    internal Task OpenMessageUrlAsync(Uri uri) => Safe(async () =>
    {
        // /channels/:server/:channel is a shareable reference and the app routes
        // it; opening it must do the same.
        if (extractEventFromUrl(uri) is not null || extractThreadFromUrl(uri) is not null)
        {
            await OpenActivityReferenceAsync(uri, () => true);
            return;
        }
        int? channelId = channelIdFromMessageUrl(uri, Url(_settings.Server), IsHome, _allChannels);
        // A link to a channel that cannot be opened here produces a warning instead of falling
        // through to external opening.
        if (channelId is int channel && !CanOpenTextChannelLink(channel))
        {
            Notice(Cydario.Core.Localization.T("所属社区会话无法在主页聊天中打开，请通过服务器邀请加入后打开。"), NoticeKind.Warning);
            return;
        }
        if (channelId is int targetChannel)
        {
            await OpenTextChannelLinkAsync(targetChannel);
            return;
        }
        string value = uri.AbsoluteUri;
        // Avatar, API, web and attachment URLs on the service count as exempt and skip
        // confirmation, unless one of the origin checks below applies.
        bool externalExempt = value.StartsWith(_settings.Server + "/avatars/", StringComparison.OrdinalIgnoreCase) ||
            ApiPath(value) is not null || value.StartsWith(_settings.Server + "/web/", StringComparison.OrdinalIgnoreCase) || value.StartsWith(_settings.Server + "/attachments/", StringComparison.OrdinalIgnoreCase);
        bool hasReference = MessageReferencePattern.ReferenceCarrierPath.IsMatch(uri.AbsolutePath);
        bool loopbackBridge = isLocalhostBridgeUrl(_settings.Server, value, isAcknowledgedLocalFallback(), acceptAcknowledgedLocalHttp())
            is { Accepted: true };
        // Checks are needed for any URL off the service. An on-service URL also needs them when it
        // is not exempt and is not HTTPS, carries a reference path, or is an accepted loopback
        // bridge.
        if (!uri.AbsoluteUri.StartsWith(_settings.Server + "/", StringComparison.OrdinalIgnoreCase) || (!externalExempt && (uri.Scheme != Uri.UriSchemeHttps || hasReference || loopbackBridge)))
        {
            // An on-service URL with a reference path is navigated inside the shell and is not
            // opened externally.
            if (uri.AbsoluteUri.StartsWith(_settings.Server + "/", StringComparison.OrdinalIgnoreCase) && hasReference)
            {
                // A service-origin URL carrying our own route space is a
                // product reference; treat it as internal navigation.
                Shell.Source = new Uri(_settings.Server + uri.PathAndQuery + uri.Fragment);
                return;
            }
            if (MessageUrlOpening.ExactPluginInstaller(_settings.Server, uri))
            {
                // Only this service's plug-in deployment package is exempt;
                // every sibling `/web*` target remains an ordinary external URL.
            }
            else
            {
                string reasonCode = MessageUrlOpening.ExternalConfirmationReasonCode(uri, loopbackBridge, _settings.Server);
                // Unknown reason codes fall back to UnrecognizedLink.
                ExternalLinkReason reason = reasonCode switch
                {
                    "external_loopback" => ExternalLinkReason.LoopbackBridge,
                    "external_static_site" => ExternalLinkReason.StaticCommunitySite,
                    _ => ExternalLinkReason.UnrecognizedLink,
                };
                // If the user declines the confirmation, nothing is opened.
                if (!await ConfirmExternalLinkAsync(uri, reason))
                {
                    return;
                }
            }
        }
        // Reached only for exempt URLs, the plug-in installer, or links the user confirmed.
        ExternalLinks.Open(uri);
    }, false, null);

    /// <summary>
    /// The generation counters and the focused element are captured before any work, so later
    /// checks can tell whether the user has switched channels or reloaded in the meantime.
    /// </summary>
    private void RestoreDiscussionOrigin(DiscussionOrigin origin, bool restoreFocus)
    {
        int generation = _drawerGeneration;
        int load = _loadGeneration;
        AsyncOperation restore = BeginMessageViewportRestore();
        IInputElement? fallbackFocus = Keyboard.FocusedElement;
        void restoreNow()
        {
            // If the anchored message is no longer loaded, a fetch for it starts in the background
            // without being awaited, while the drawer still closes at once.
            if (origin.Anchor.MessageId is int id && LoadedMessageById(id) is null)
            {
                _ = LoadReferencedChannelMessageAsync(origin.Channel, id, CaptureMessageViewport() with { MessageId = null, AtLatest = false }, load);
            }
            DrawerPanel.Visibility = Visibility.Collapsed;
            // A stale pass completes the restore operation only if it is still the current one, so
            // it never ends a newer restore.
            if (OperationInvalidated(generation, load))
            {
                if (restore.IsCurrent)
                {
                    restore.Complete();
                }
                return;
            }
            // The opener is tried only when focus sits on a visible element or has left the
            // element that held it before. If the opener refuses focus, that earlier element gets
            // focus back.
            if (restoreFocus && (Keyboard.FocusedElement is UIElement focus && focus.IsVisible || fallbackFocus is DependencyObject dependency && !IsFocusWithin(dependency)) &&
                !origin.Opener.Focus() && fallbackFocus is UIElement fallback)
            {
                fallback.Focus();
            }
            ApplyMessageViewportAnchor(origin.Anchor);
            // The second stage runs after the anchor has been laid out. It re-checks for
            // invalidation and then hands over to the async history restore, which completes the
            // operation from then on.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (OperationInvalidated(generation, load))
                {
                    if (restore.IsCurrent)
                    {
                        restore.Complete();
                    }
                    return;
                }
                _ = RestoreDiscussionOriginAfterHistoryAsync(origin, restoreFocus, generation, load, restore);
            });
        }
        restoreNow();
    }
    // The other version's cover preview and cover draft (Saved/Replacement/Cleared); the built ones in MainWindow.EventEditor.cs go
    // through CoverStatusScope and CoverEditorScope (MainWindow.Events.cs) and the built EventCoverDraft (Image/Dirty/Remove).
    /// <summary>
    /// The file node is deep-cloned because a JsonNode can have only one parent, and the caller's
    /// tree stays untouched.
    /// </summary>
    private static FrameworkElement EventCoverPreview(JsonNode? file, double height)
    {
        Grid root = new() { Height = height, Margin = new Thickness(0, 6, 0, 10), Background = UiKit.Brush("#232428"), ClipToBounds = true };
        RemoteImage image = new() { File = file?.DeepClone(), Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
        TextBlock status = UiKit.Text("", 12, "#949BA4", false);
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.VerticalAlignment = VerticalAlignment.Center;
        root.Children.Add(image);
        root.Children.Add(status);
        void updateStatus()
        {
            // The discard lets the switch expression run the assignment in each arm. The status
            // text is hidden only once the image state is Loaded.
            _ = image.Sizing switch
            {
                MessageImageSizing.Loading => status.Text = Cydario.Core.Localization.T("正在加载图片…"),
                MessageImageSizing.Failed => status.Text = Cydario.Core.Localization.T("图片加载失败"),
                MessageImageSizing.Unavailable => status.Text = Cydario.Core.Localization.T("当前无法加载图片"),
                _ => status.Text = ""
            };
            status.Visibility = image.Sizing == MessageImageSizing.Loaded ? Visibility.Collapsed : Visibility.Visible;
        }
        // The status is re-evaluated on every preview state change, and once right away for the
        // initial state.
        image.PreviewStateChanged += (_, _) => updateStatus();
        updateStatus();
        AutomationProperties.SetName(root, Cydario.Core.Localization.T("活动封面"));
        return root;
    }
    /// <summary>
    /// The draft holds a cover change that has not been sent: Saved is what is shown, Replacement
    /// is a pending local image, and Cleared is a pending removal. Nothing here calls the server.
    /// The current delegate is the editor's liveness check.
    /// </summary>
    private EventCoverDraft CreateEventCoverDraft(JsonNode? file, Func<bool> current)
    {
        StackPanel panel = new();
        UiKit.Label(panel, Cydario.Core.Localization.T("活动封面"));
        Grid preview = new() { Height = 140 };
        panel.Children.Add(preview);
        TextBlock status = UiKit.Text(Cydario.Core.Localization.T("选图仅保存在此草稿，保存活动时才会上传。"), 12, "#949BA4", false);
        panel.Children.Add(status);
        EventCoverDraft? draft = null;
        // Resets the draft to a server cover and drops any pending replacement or removal. It is
        // used for the initial value and for the revert button, which passes the original file
        // again.
        void accept(JsonNode? value)
        {
            draft!.Saved = value?.DeepClone();
            draft.Cleared = false;
            draft.Replacement = null;
            preview.Children.Clear();
            preview.Children.Add(EventCoverPreview(draft.Saved, 140));
            status.Text = Cydario.Core.Localization.T("选图不会保存到草稿文件。");
        }
        // The draft is assigned before the first call to accept, because accept dereferences it.
        draft = new EventCoverDraft { View = panel, Accept = accept };
        accept(file);
        WrapPanel actions = new(); panel.Children.Add(actions);
        EventButton(actions, Cydario.Core.Localization.T("选择封面…"), async () =>
        {
            // The liveness check is repeated after each await (picker, decode and crop), so a
            // closed or switched editor's draft is never changed.
            if (!await ChooseImageAsync() || !current())
            {
                return;
            }
            byte[] bytes = File.ReadAllBytes(_selectedImagePath!);
            BitmapSource original = await DecodeDesktopImageAsync(bytes, current, default);
            BitmapSource? cropped = await CropEventCoverAsync(original, this, current);
            if (cropped is null || !current())
            {
                return;
            }
            // The placeholder node is marked uploadPending, and its size is capped at the
            // wide-banner dimensions. A crop wider than the banner is recorded at the banner's
            // pixel width.
            System.Text.Json.Nodes.JsonObject image = new()
            {
                ["uploadPending"] = true,
                ["width"] = Math.Min(ImageCropSize.WideBanner.PixelWidth, cropped.PixelWidth),
                ["height"] = Math.Min(ImageCropSize.WideBanner.PixelHeight, cropped.PixelHeight)
            };
            draft.Saved = image; draft.Replacement = image; draft.Cleared = false;
            // The preview gets null because the pending image has no server file yet.
            preview.Children.Clear(); preview.Children.Add(EventCoverPreview(null, 140));
            status.Text = Cydario.Core.Localization.T("裁切后的本地封面尚未保存；保存活动时会上传。");
        }, false);
        EventButton(actions, Cydario.Core.Localization.T("移除封面"), () =>
        {
            // Removal is only recorded here. The server cover stays until the event is saved, and
            // revert restores it in the draft.
            draft.Cleared = true; draft.Replacement = null;
            preview.Children.Clear(); preview.Children.Add(EventCoverPreview(null, 140));
            status.Text = Cydario.Core.Localization.T("保存活动后将移除封面。撤销前不会改动服务器。");
            return Task.CompletedTask;
        }, false);
        EventButton(actions, Cydario.Core.Localization.T("撤销封面更改"), () =>
        {
            accept(file); return Task.CompletedTask;
        }, false);
        return draft;
    }
}
