/*
 * Builds the composer's pending-attachment cards, previews received attachments, copies text and
 * keeps drafts and preferences in step with the account's cloud copy. Previews go through
 * CacheAttachmentAsync, which downloads into a per-account preview folder through a temporary file
 * with a 256 MiB cap. Every async step re-checks that the attachment and the visible surface are
 * still current before it touches the UI. Cloud sync keeps its state in window fields: pending
 * drafts, known draft and preference versions, snapshots, conflicts and in-flight fields.
 * BindCloudAccount must run when the account changes, so that those fields are reset and a
 * generation counter stops renders begun for the old account. Drafts reach disk through a debounce
 * timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Cydario.Core;
using Path = System.IO.Path;

namespace Cydario.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds every pending-file card from _attachmentPaths on each call, so any change to
        /// the list or to the sending state needs another call. Each card reads the spoiler set and
        /// upload state afresh. The draft is remembered at the end, so the attachment list is kept
        /// together with the text.
        /// </summary>
        private void RenderPendingAttachments()
        {
            // Clearing first keeps the panel free of duplicates, because cards are never updated
            // in place.
            PendingFiles.Children.Clear();
            foreach (var path in _attachmentPaths)
            {
                var stack = new StackPanel { Width = 170 };
                // A readable thumbnail wins, and only a file without one is tested as video. A
                // file that is neither gets no preview button, only the spoiler box, the name and
                // the remove button.
                if (ReadAttachmentThumbnail(path) is { } thumbnail)
                {
                    var preview = new Button
                    {
                        Content = new Image { Source = thumbnail, Height = 90, Stretch = Stretch.Uniform },
                        Padding = new Thickness(0), ToolTip = Localization.T("附件预览")
                    };
                    // The lambda captures this iteration's path, so each button opens its own
                    // file.
                    preview.Click += (_, _) => ShowLocalAttachmentPreview(path);
                    stack.Children.Add(preview);
                }
                else if (IsVideoPath(path))
                {
                    var preview = new Button
                    {
                        Content = new VoiceIcon { Kind = "play", Width = 28, Height = 28 },
                        Height = 90, ToolTip = Localization.T("播放视频")
                    };
                    preview.Click += (_, _) => ShowLocalAttachmentPreview(path);
                    stack.Children.Add(preview);
                }
                var row = new DockPanel();
                // The box starts from membership in _spoilerAttachmentPaths. It is disabled while
                // a send is running, so marks can't change during that send.
                var spoiler = new CheckBox { Content = Localization.T("标记为剧透"), IsChecked = _spoilerAttachmentPaths.Contains(path), Margin = new Thickness(0, 5, 0, 5), IsEnabled = !_sending };
                // Each toggle updates the set and saves the draft at once, so the mark is kept
                // even if no full render follows.
                spoiler.Checked += (_, _) => { _spoilerAttachmentPaths.Add(path); RememberComposerDraft(); };
                spoiler.Unchecked += (_, _) => { _spoilerAttachmentPaths.Remove(path); RememberComposerDraft(); };
                stack.Children.Add(spoiler);
                var name = UiKit.Text(Path.GetFileName(path), 12, "#F2F3F5", false);
                // Long names are cut with an ellipsis to fit the 170-pixel card, and the tooltip
                // keeps the full name readable.
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                name.ToolTip = Path.GetFileName(path);
                var remove = new Button { Content = "×", Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(8, 0, 0, 0), ToolTip = Localization.T("移除附件") };
                // Removal drops the path and its upload entry, which is keyed by the current
                // channel, parent 0 and the path. It then re-renders, and the re-render also saves
                // the draft again.
                remove.Click += (_, _) =>
                {
                    _attachmentPaths.Remove(path);
                    _attachmentUploads.Remove((_channelId, 0, path));
                    RenderPendingAttachments();
                };
                // Dock is set before the name is added, so the button takes the right edge and the
                // name, as the last child, fills the rest.
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                row.Children.Add(name);
                stack.Children.Add(row);
                // Upload state for this path is added below the name row before the stack is
                // wrapped in a card.
                RenderAttachmentUpload(stack, path);
                PendingFiles.Children.Add(UiKit.Card(stack, new Thickness(0, 4, 6, 4)));
            }
            // With no paths the strip collapses. AttachmentsText is hidden in both cases because
            // the cards take its place.
            PendingFiles.Visibility = _attachmentPaths.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            AttachmentsText.Visibility = Visibility.Collapsed;
            RememberComposerDraft();
        }
        /// <summary>
        /// The attachment comes from Tag or, failing that, from DataContext. A sender with neither
        /// is ignored.
        /// </summary>
        private async void PreviewAttachment_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not AttachmentItem attachment)
            {
                if ((sender as FrameworkElement)?.DataContext is not AttachmentItem dataContextAttachment) return;
                attachment = dataContextAttachment;
            }
            // The preview runs inside Safe with a label for the action, because this handler is
            // async void and has no caller to await it.
            await Safe(Localization.T("预览附件"), () => PreviewAttachmentAsync(attachment));
        }
        /// <summary>
        /// Chooses one of three surfaces: a spoiler cover, an image lightbox, or a modal for video,
        /// audio and other files. All of them stop early when the source can't be viewed or the
        /// reveal check returns false.
        /// </summary>
        private async Task PreviewAttachmentAsync(AttachmentItem attachment)
        {
            if (!CanViewAttachmentSource(attachment, attachment.SourceChannelId) || attachment.RevealCurrent?.Invoke() == false) return;
            // A hidden spoiler shows only a cover button. Clicking it reveals the attachment,
            // closes the cover and picks the attachment again, which leads back to the normal
            // preview.
            if (attachment.IsSpoilerHidden)
            {
                var spoiler = new Button { Content = Localization.T("剧透附件 · 点击查看"), Padding = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var close = OpenMediaSurface(spoiler, null, attachment);
                spoiler.Click += (_, _) =>
                {
                    attachment.Reveal();
                    close();
                    _ = Safe(Localization.T("预览附件"), () => PreviewAttachmentAsync(attachment));
                };
                return;
            }
            // When no file URI can be made, the preview ends without showing anything.
            var original = MediaStore.FileUri(attachment.Data);
            if (original == null) return;
            if (attachment.IsImage)
            {
                // The image is first decoded at 640 pixels straight from the original URI, so
                // something shows at once. The cached copy replaces it at 2560 pixels once it has
                // been downloaded.
                var image = new Image { Source = MediaStore.MemoryBitmap(original, 640), Stretch = Stretch.Uniform, Margin = new Thickness(36) };
                var imageCancellation = new CancellationTokenSource();
                var imageToken = imageCancellation.Token;
                // Closing the lightbox cancels the token, which ends the download and any later UI
                // update from LoadImage.
                var close = OpenMediaSurface(image, () => imageCancellation.Cancel(), attachment, null, true);
                // The surface context is captured right after opening, so a surface that later
                // replaces this one makes its IsCurrent false.
                var imageContext = CaptureSurfaceContext();
                var recovery = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
                recovery.Children.Add(new TextBlock { Text = Localization.T("图片加载失败，可以下载后查看。"), Foreground = Brushes.White });
                // The recovery panel sits collapsed in the lightbox and is only shown after a
                // failed load.
                MediaLightbox.Children.Add(recovery);
                var imageLoading = false;
                // fresh is false on the first load and true from the retry button. A fresh load
                // makes CacheAttachmentAsync write to a new retry-session file instead of reusing
                // the cached name.
                async Task LoadImage(bool fresh)
                {
                    // The flag drops retry clicks that arrive while a load is still running.
                    if (imageLoading) return;
                    imageLoading = true;
                    recovery.Visibility = Visibility.Collapsed;
                    try
                    {
                        var path = await CacheAttachmentAsync(attachment, imageToken, fresh);
                        // After the await the lightbox may have been closed or replaced; in either
                        // case it is left untouched.
                        if (imageToken.IsCancellationRequested || !imageContext.IsCurrent()) return;
                        // An attachment that is no longer current closes the lightbox instead of
                        // showing old content.
                        if (!attachment.IsCurrent())
                        {
                            close();
                            return;
                        }
                        image.Source = MediaStore.MemoryBitmap(MediaStore.FileUri(path), 2560);
                    }
                    catch (Exception)
                    {
                        // Failures after cancellation or replacement are dropped. Any other
                        // failure clears the image and shows the retry panel.
                        if (imageToken.IsCancellationRequested || !imageContext.IsCurrent()) return;
                        image.Source = null;
                        recovery.Visibility = Visibility.Visible;
                        image.Tag = null;
                    }
                    finally { imageLoading = false; }
                }
                // The retry button always asks for a fresh copy, so a damaged cached file is not
                // served again.
                UiKit.Button(recovery, Localization.T("重试"), () => LoadImage(true), false);
                await LoadImage(false);
                return;
            }
            // Non-image previews use a modal 960 wide. host is kept so later checks can tell
            // whether that modal is still shown.
            var panel = OpenModal(Localization.T("附件预览"), 960, false);
            var host = _modalHost;
            var sourceChannel = attachment.SourceChannelId;
            // These two fields record the open preview. They are cleared when the channel changes
            // or the modal closes, but on close only if they still point at this channel.
            _attachmentPreviewChannel = sourceChannel;
            _attachmentPreview = attachment;
            var cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            var context = CaptureSurfaceContext();
            // Polls every 250 ms for a channel switch. Leaving the source channel clears the
            // preview fields and cancels the download, while the modal itself stays open.
            var watcher = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            watcher.Tick += (_, _) =>
            {
                if (_channelId != sourceChannel)
                {
                    _attachmentPreviewChannel = 0;
                    _attachmentPreview = null;
                    cancellation.Cancel();
                }
            };
            watcher.Start();
            // The close hook stops the poller and cancels the download. It clears the preview
            // fields only if no other preview has taken them over.
            _modalClosed = () =>
            {
                watcher.Stop();
                cancellation.Cancel();
                if (_attachmentPreviewChannel == sourceChannel) { _attachmentPreviewChannel = 0; _attachmentPreview = null; }
            };
            UiKit.Heading(panel, Json.Str(attachment.Data["originalName"]), attachment.Size);
            var download = new Button { Content = Localization.T("下载文件"), Tag = attachment, Margin = new Thickness(0, 12, 0, 12) };
            download.Click += Download_Click;
            panel.Children.Add(download);
            var mime = Json.Str(attachment.Data["mimeType"]);
            var extension = Path.GetExtension(Json.Str(attachment.Data["originalName"])).ToLowerInvariant();
            // Audio is recognised by an audio/ MIME type or by one of seven extensions. For
            // example, song.FLAC with type application/octet-stream counts as audio because the
            // extension is lower-cased first.
            var audio = mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) || extension is ".mp3" or ".m4a" or ".aac" or ".wav" or ".ogg" or ".opus" or ".flac";
            // A file that is neither video nor audio gets only the heading, the download button
            // and a note.
            if (!attachment.IsVideo && !audio)
            {
                panel.Children.Add(UiKit.Text(Localization.T("此文件不支持内置预览，下载后即可打开。"), 13, "#B5BAC1", false));
                return;
            }
            var status = UiKit.Text("", 12, "#B5BAC1", false);
            panel.Children.Add(status);
            Button? retry = null;
            var loading = false;
            // Load serves both the first attempt and the retry button. The loading flag drops
            // overlapping calls, and the retry button stays disabled until a run ends.
            async Task Load()
            {
                if (loading) return;
                loading = true; status.Text = Localization.T("文件加载中");
                if (retry != null) retry.IsEnabled = false;
                try
                {
                    var path = await CacheAttachmentAsync(attachment, token);
                    if (token.IsCancellationRequested || !context.IsCurrent()) return;
                    // The token covers channel switches and modal close, and host visibility
                    // covers the modal being hidden by other means. In either case nothing is
                    // added.
                    if (host.IsVisible != true || !attachment.IsCurrent()) return;
                    status.Text = "";
                    var uri = MediaStore.FileUri(path);
                    if (attachment.IsVideo)
                    {
                        // The video plays from the cached file as soon as it loads, and the player
                        // is then stored in host.Tag.
                        var player = new MediaElement { Source = uri, LoadedBehavior = MediaState.Play, UnloadedBehavior = MediaState.Close, MaxHeight = 540 };
                        panel.Children.Add(player);
                        host.Tag = player;
                        return;
                    }
                    // With Manual loading, playback starts only when Play is called. Stop on
                    // unload ends playback when the element leaves the tree.
                    var audioPlayer = new MediaElement { Source = uri, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop, Height = 36 };
                    // The combo box works as a play/pause switch: index 0 plays and index 1
                    // pauses. The player's Tag records whether the switch paused it, so index 0
                    // only resumes a paused player.
                    var audioStatus = new ComboBox { ItemsSource = new[] { Localization.T("播放中"), Localization.T("已暂停") }, SelectedIndex = 0, IsEnabled = false };
                    audioStatus.Tag = audioPlayer;
                    audioStatus.SelectionChanged += (_, _) =>
                    {
                        if (audioStatus.Tag is not MediaElement active) return;
                        if (audioStatus.SelectedIndex == 0 && (bool)active.Tag) { active.Play(); active.Tag = false; return; }
                        // Pausing is only allowed while the position is before a known duration,
                        // so choosing pause at the end does nothing.
                        if (audioStatus.SelectedIndex == 1 && active.NaturalDuration.HasTimeSpan && active.Position < active.NaturalDuration.TimeSpan)
                        { active.Pause(); active.Tag = true; }
                    };
                    // At the end the player rewinds, marks itself as not paused, and the switch
                    // shows the paused entry and is disabled.
                    audioPlayer.MediaEnded += (_, _) => { audioPlayer.Position = TimeSpan.Zero; audioPlayer.Tag = false; audioStatus.SelectedIndex = 1; audioStatus.IsEnabled = false; };
                    // Playback starts once the player is in the tree, and the switch is then enabled.
                    audioPlayer.Loaded += (_, _) => { audioPlayer.Tag = false; audioPlayer.Play(); audioStatus.IsEnabled = true; };
                    panel.Children.Add(audioPlayer); panel.Children.Add(audioStatus);
                    host.Tag = audioPlayer;
                }
                catch (Exception error)
                {
                    // Errors after cancellation or replacement stay silent. Other errors are shown
                    // only while the modal is open and the attachment is current.
                    if (token.IsCancellationRequested || !context.IsCurrent()) return;
                    if (host.IsVisible == true && attachment.IsCurrent())
                    { status.Text = UserError.Format(error); if (retry != null) retry.IsEnabled = true; }
                }
                finally { loading = false; }
                // After any run that leaves the modal open and the attachment current, retry is
                // enabled again, even after a successful load.
                if (retry != null && host.IsVisible == true && attachment.IsCurrent()) retry.IsEnabled = true;
            }
            // retry is assigned before the first Load, so Load can disable it during the first
            // attempt too.
            retry = UiKit.Button(panel, Localization.T("重试"), Load, false);
            await Load();
        }
        /// <summary>
        /// Downloads an attachment into the per-account preview folder and returns its local path.
        /// It throws OperationCanceledException when the token fires or the preview stops being
        /// current, and IOException for size limits or a body of the wrong length.
        /// </summary>
        internal async Task<string> CacheAttachmentAsync(AttachmentItem attachment, CancellationToken cancellation = default, bool fresh = false)
        {
            // The access and reveal checks run before any disk or network work.
            if (cancellation.IsCancellationRequested ||
                !CanViewAttachmentSource(attachment, attachment.SourceChannelId) || attachment.RevealCurrent?.Invoke() == false) throw new OperationCanceledException();
            if (attachment.IsSpoilerHidden) throw new InvalidOperationException(Localization.T("请先显示剧透附件。"));
            var attachmentSize = Json.Long(attachment.Data["size"], -1);
            // A size of -1 means the size field is missing. Only a known size above 256 MiB
            // (268,435,456 bytes) is refused here; the streaming loop also covers unknown sizes.
            if (attachmentSize > 256L * 1024 * 1024) throw new IOException(Localization.T("文件较大，请下载后播放。"));
            // The folder name is the first 16 hex characters of the SHA-256 of the server, a colon
            // and the own id, which keeps each account's cached files apart.
            var account = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_settings.Server + ":" + _ownId))).AsSpan(0, 16);
            var directory = Path.Combine(Settings.DataDirectory, "preview", account.ToString());
            Directory.CreateDirectory(directory);
            var id = Json.Int(attachment.Data["id"]);
            var name = Path.GetFileNameWithoutExtension(Json.Str(attachment.Data["name"]));
            var extension = Path.GetExtension(Json.Str(attachment.Data["originalName"]));
            var privateAccess = Json.Bool(attachment.Data["_privateAttachment"]);
            var retryAccess = fresh && !privateAccess;
            // Normal previews use a stable name built from the id, the stored name without its
            // extension and the original extension. For example, id 42, name photo.png and
            // original cat.jpg give 42-photo.jpg. Private attachments and fresh retries get a
            // one-off GUID name, which ReleasePrivatePreview accepts for deletion.
            var path = Path.Combine(directory, privateAccess || retryAccess
                ? (privateAccess ? "private-session-" : "retry-session-") + Guid.NewGuid().ToString("N") + extension
                : id + "-" + name + extension);
            var previewContext = CaptureSurfaceContext();
            // Current means both the attachment and the surface captured here. It is checked after
            // renewal and for every chunk read.
            bool IsPreviewCurrent() => attachment.IsCurrent() && previewContext.IsCurrent();
            var cached = new FileInfo(path);
            // A cached file is reused only when the expected size is known and matches exactly.
            // With an unknown size the file is always downloaded again.
            if (attachmentSize >= 0 && cached.Exists && cached.Length == attachmentSize)
            {
                // Without an access token the cached copy is returned as it is. With a token, the
                // cache is used only if renewal succeeds and the file still has the right size;
                // otherwise the method falls through to a new download.
                if (Json.Str(attachment.Data["_accessToken"]).Length == 0) return path;
                if (await RenewAttachmentAsync(attachment, IsPreviewCurrent, cancellation))
                {
                    if (!IsPreviewCurrent()) throw new OperationCanceledException();
                    cached.Refresh();
                    if (cached.Exists && cached.Length == attachmentSize) return path;
                }
            }
            // Each download gets its own client with a five-minute timeout. The client and the
            // response are disposed when the method returns.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            using var response = await RequestAttachmentAsync(http, attachment, IsPreviewCurrent, cancellation);
            // The download size is worked out from the attachment and the response, so the limit
            // can also be applied when the stored size is missing.
            var expected = GetAttachmentDownloadSize(attachment, response);
            if (expected.HasValue && expected.Value > 256L * 1024 * 1024) throw new IOException(Localization.T("文件超过预览大小限制，请下载后打开。"));
            // Data goes to a unique temporary file next to the target, such as 42-photo.jpg.<32
            // hex>.tmp, so a half-written download never takes the cached name.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var stream = await response.Content.ReadAsStreamAsync(cancellation))
                {
                    await using (var output = File.Create(temporary))
                    {
                        // Data is read in 64 KiB chunks. Before each write the loop checks
                        // currency, the 256 MiB cap and any overshoot of the expected size.
                        var buffer = new byte[65536];
                        long received = 0; int read;
                        while ((read = await stream.ReadAsync(buffer, cancellation)) > 0)
                        {
                            if (!IsPreviewCurrent()) throw new OperationCanceledException();
                            received += read;
                            if (received > 256L * 1024 * 1024)
                                throw new IOException(Localization.T("文件超过预览大小限制，请下载后打开。"));
                            if (expected.HasValue && received > expected.Value)
                                throw new IOException(Localization.T("附件下载不完整，请重试。"));
                            await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                        }
                        // A short body, for example 900 of 1,000 expected bytes, is refused just
                        // like an overlong one.
                        if (expected.HasValue && received != expected.Value)
                            throw new IOException(Localization.T("附件下载不完整，请重试。"));
                    }
                    // The move comes after the output stream is disposed, so the file is complete
                    // and closed. Overwrite replaces an older copy with the same name.
                    if (!IsPreviewCurrent()) throw new OperationCanceledException();
                    File.Move(temporary, path, true);
                    return path;
                }
            }
            finally
            {
                // Cleanup runs on every path. After a successful move the temporary name no longer
                // exists, and a failed delete is only logged.
                try { File.Delete(temporary); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { AppLog.Write("attachment-preview-cleanup", error.GetType().Name); }
            }
        }
        /// <summary>
        /// Deletes a one-off preview file only if its name is private-session- or retry-session-
        /// followed by a 32-digit GUID and its full path lies under the preview folder. Stable
        /// cache names such as 42-photo.jpg are never deleted here.
        /// </summary>
        internal static void ReleasePrivatePreview(string? path)
        {
            if (path == null) return;
            var name = Path.GetFileNameWithoutExtension(path);
            var prefix = name.StartsWith("private-session-", StringComparison.Ordinal) ? "private-session-"
                : name.StartsWith("retry-session-", StringComparison.Ordinal) ? "retry-session-" : null;
            if (prefix == null || !Guid.TryParseExact(name[prefix.Length..], "N", out _)) return;
            // The trailing separator stops a sibling folder whose name merely starts with preview
            // from passing the prefix test.
            var root = Path.GetFullPath(Path.Combine(Settings.DataDirectory, "preview")) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
            // Delete failures of these two kinds are swallowed without logging.
            try { File.Delete(path); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Copies text through ClipboardText, using the system clipboard setter unless a writer is
        /// passed. A failure is shown as a warning and logged with the exception type name only,
        /// never with the text.
        /// </summary>
        private void CopyPlainText(string text, Action<string>? writer = null)
        {
            try { ClipboardText.Copy(text, writer ?? System.Windows.Clipboard.SetText); }
            catch (InvalidOperationException error)
            {
                Notice(UserError.Format(error), NoticeKind.Warning);
                AppLog.Write("clipboard", error.InnerException?.GetType().Name ?? error.GetType().Name);
            }
        }
        /// <summary>
        /// A save counts as running exactly while an owner object is set.
        /// </summary>
        private bool _cloudSaving => _cloudSaveOwner != null;
        /// <summary>
        /// Each save gets a new owner. Starting another save replaces it, so the first save's
        /// completion can't clear the newer one.
        /// </summary>
        private object BeginCloudSave()
        {
            var owner = new object();
            _cloudSaveOwner = owner;
            return owner;
        }
        /// <summary>
        /// Only the current owner can end the save; a stale owner is ignored.
        /// </summary>
        private void CompleteCloudSave(object owner)
        {
            if (ReferenceEquals(_cloudSaveOwner, owner)) _cloudSaveOwner = null;
        }
        /// <summary>
        /// Switches the cloud state to the signed-in account. Drafts are first written to the
        /// previous account's file, then the generation is raised so that renders started for the
        /// old account stop, and every version, snapshot, conflict and in-flight map is emptied.
        /// </summary>
        private void BindCloudAccount()
        {
            WriteCloudDrafts();
            _cloudAccountGeneration++;
            _cloudSaveOwner = null;
            _notificationMutes = [];
            _nextNotificationMuteExpiry = 0;
            _oversizedLocalDrafts.Clear();
            _cloudReady = false;
            _cloudDraftVersions.Clear();
            _cloudPreferenceVersions.Clear();
            _cloudPreferenceBaseline.Clear();
            _cloudPreferenceSnapshots.Clear();
            _cloudPreferenceConflicts.Clear();
            _cloudPreferenceInFlight.Clear();
            _cloudDraftSnapshots.Clear();
            var account = ServiceEndpoints.AccountOrigin(_settings.Server) + ":" + _ownId;
            // Local channel drafts are swapped per account: the old account's set is stored, the
            // new account's set is restored or started empty, and the plain text map is rebuilt.
            // Forum titles and tags are cleared along with the old drafts.
            if (_settings.DraftAccount.Length > 0 && _settings.DraftAccount != account)
            {
                _settings.AccountDrafts[_settings.DraftAccount] = new(_settings.ChannelDrafts);
                _settings.ChannelDrafts = _settings.AccountDrafts.TryGetValue(account, out var saved) ? new(saved) : [];
                _settings.Drafts = _settings.ChannelDrafts.ToDictionary(pair => pair.Key, pair => pair.Value.Text);
                _forumTitles.Clear(); _forumSelectedTags.Clear();
            }
            _settings.DraftAccount = account;
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account)));
            // The file name is the full 64-hex SHA-256 of the origin, a colon and the user id.
            _cloudFile = Path.Combine(Settings.DataDirectory, "cloud-drafts", hash + ".json");
            try
            {
                // A file over 8 MiB (8,388,608 bytes) is not read and the queue starts empty. A
                // failed read or parse also starts empty and is logged.
                _cloudPending = File.Exists(_cloudFile) && new FileInfo(_cloudFile).Length <= 8 * 1024 * 1024
                    ? CloudDraftStorage.Read(File.ReadAllText(_cloudFile)) : [];
            }
            catch (Exception error)
            {
                _cloudPending = [];
                AppLog.Write("cloud-drafts-read", error.Message);
            }
        }
        /// <summary>
        /// Debounces disk writes. Each call restarts a 750 ms timer, so a burst of edits leads to
        /// one write 750 ms after the last edit.
        /// </summary>
        private void PersistCloudDrafts()
        {
            if (_cloudPersistTimer == null)
            {
                _cloudPersistTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
                _cloudPersistTimer.Tick += (_, _) => WriteCloudDrafts();
            }
            _cloudPersistTimer.Stop();
            _cloudPersistTimer.Start();
        }
        /// <summary>
        /// Writes at once and stops any pending debounce. The text goes to a .tmp file that then
        /// replaces the real file, so an interrupted write leaves the previous file whole. Before
        /// BindCloudAccount has set a file this does nothing.
        /// </summary>
        private void WriteCloudDrafts()
        {
            _cloudPersistTimer?.Stop();
            if (_cloudFile == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_cloudFile)!);
                File.WriteAllText(_cloudFile + ".tmp", _cloudPending.ToJsonString());
                File.Move(_cloudFile + ".tmp", _cloudFile, true);
            }
            catch (Exception error) { AppLog.Write("cloud-drafts-save", error.Message); }
        }
        /// <summary>
        /// Queues one channel or reply draft under the key channel:parent; for example, channel 12
        /// with no parent gives 12:0. Nothing is queued before sync is ready or for a channel id of
        /// 0 or less.
        /// </summary>
        private void QueueCloudDraft(int channelId, string text, string title = "", int parentId = 0, IEnumerable<ComposerMention>? mentions = null)
        {
            if (!_cloudReady || channelId <= 0) return;
            var key = channelId + ":" + parentId;
            // Whitespace-only text is stored as empty content instead of being rendered to HTML.
            var content = string.IsNullOrWhiteSpace(text) ? "" : ComposeHtml(text, mentions);
            // Nothing changes when the pending entry already has this content and title, or when
            // there is no pending entry and the last known cloud snapshot matches.
            if (_cloudPending[key] is JsonObject pending && Json.Str(pending["content"]) == content &&
                Json.Str(pending["title"]) == title) return;
            if (!_cloudPending.ContainsKey(key) && _cloudDraftSnapshots.TryGetValue(key, out var known) &&
                Json.Str(known!["content"]) == content && Json.Str(known!["title"]) == title) return;
            var candidate = new JsonObject
            {
                ["channelId"] = channelId,
                ["parentMessageId"] = parentId,
                ["content"] = content,
                ["title"] = title,
                ["expectedRevision"] = _cloudPending[key]?["expectedRevision"]?.DeepClone()
                    ?? JsonValue.Create(_cloudDraftVersions.GetValueOrDefault(key)),
                ["blocked"] = _cloudPending[key]?["blocked"]?.DeepClone()
            };
            // A draft that TrySet refuses is dropped from the queue and remembered as oversized. A
            // later draft that is accepted removes that mark.
            if (!CloudDraftStorage.TrySet(_cloudPending, key, candidate))
            {
                _cloudPending.Remove(key);
                _oversizedLocalDrafts.Add(key);
            }
            else _oversizedLocalDrafts.Remove(key);
            PersistCloudDrafts();
        }
        /// <summary>
        /// Collects the current preference values in the form sent for cloud comparison. An empty
        /// translation language is sent as system.
        /// </summary>
        private Dictionary<string, JsonNode?> CurrentCloudPreferences()
        {
            var preferences = new Dictionary<string, JsonNode?>
            {
                ["language"] = JsonValue.Create(_settings.Language),
                ["translationLanguage"] = JsonValue.Create(_settings.TranslationLanguage.Length == 0 ? "system" : _settings.TranslationLanguage),
                ["theme"] = JsonValue.Create(_settings.Theme),
                ["notifications"] = JsonValue.Create(_settings.DefaultNotificationMode.ToString().ToLowerInvariant()),
                ["soundEffects"] = JsonValue.Create(_settings.InterfaceSounds)
            };
            // Mutes are included only once a version for them is known.
            if (_cloudPreferenceVersions.ContainsKey("notificationMutes"))
                preferences["notificationMutes"] = _notificationMutes.DeepClone();
            return preferences;
        }
    }
}
