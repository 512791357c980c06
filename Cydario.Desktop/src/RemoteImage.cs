/*
 * Shows a remote picture either for an owner (a user or community avatar or banner, chosen by
 * OwnerId, OwnerKind and ImageSlot) or, when OwnerId is 0, for a file described by a JSON node.
 * Any property change drops the old picture and queues one coalesced dispatcher refresh. A shared
 * static timer polls every loaded instance to see whether it lies inside its clipping ancestors,
 * and each exit, hide or unload bumps a request counter so that results still in flight are
 * treated as stale. Inline attachments register with their workspace window, which can retire,
 * resume or renew their source, and they report a Loading, Ready or Unavailable state. GIF files
 * can be swapped for an animated stream, subject to a static cap across all instances, and the
 * still poster is put back when the animation is released.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cydario.Core;
using XamlAnimatedGif;

namespace Cydario.Desktop;

public sealed partial class RemoteImage : Image
{
    /// <summary>
    /// All four public properties share the Changed callback, so changing any of them discards the
    /// current picture and restarts loading.
    /// </summary>
    public static readonly DependencyProperty FileProperty = DependencyProperty.Register(
        nameof(File), typeof(JsonNode), typeof(RemoteImage), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty OwnerIdProperty = DependencyProperty.Register(
        nameof(OwnerId), typeof(int), typeof(RemoteImage), new PropertyMetadata(0, Changed));

    public static readonly DependencyProperty OwnerKindProperty = DependencyProperty.Register(
        nameof(OwnerKind), typeof(string), typeof(RemoteImage), new PropertyMetadata("user", Changed));

    public static readonly DependencyProperty ImageSlotProperty = DependencyProperty.Register(
        nameof(ImageSlot), typeof(string), typeof(RemoteImage), new PropertyMetadata("avatar", Changed));

    /// <summary>
    /// Generation counter for loads. Every refresh request, unload, hide, viewport exit or retire
    /// increments it, and async work compares its captured value against it to detect that newer
    /// state has replaced it.
    /// </summary>
    private int _request;
    /// <summary>
    /// Set while one dispatcher callback is pending, so repeated ScheduleRefresh calls run Refresh
    /// only once.
    /// </summary>
    private bool _scheduled;
    /// <summary>
    /// Static set of loaded instances polled by ViewportTimer. The timer is stopped whenever the
    /// set becomes empty.
    /// </summary>
    private static readonly HashSet<RemoteImage> ViewportImages = [];
    private static readonly DispatcherTimer ViewportTimer = CreateViewportTimer();
    private bool _inViewport;
    private string? _shownOwner;
    /// <summary>
    /// MediaStore session generation in force when the file bitmap was last assigned. Changed keeps
    /// the current bitmap only if this still matches the current session.
    /// </summary>
    private int _shownSession = -1;
    private Uri? _shownOwnerUri;
    private MainWindow? _attachmentWorkspace;
    /// <summary>
    /// Marks one specific attachment object as unavailable. It is dropped as soon as a different
    /// DataContext is bound, whereas _attachmentSuspended stays set until ResumeAttachmentSource
    /// clears it.
    /// </summary>
    private AttachmentItem? _unavailableAttachment;
    private bool _attachmentSuspended;
    private static readonly DependencyPropertyKey IsPreviewFailedPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsPreviewFailed),
            typeof(bool),
            typeof(RemoteImage),
            new PropertyMetadata(false));
    public static readonly DependencyProperty IsPreviewFailedProperty =
        IsPreviewFailedPropertyKey.DependencyProperty;

    internal enum PlainPreviewState { Loading, Ready, Unavailable }
    internal PlainPreviewState PreviewState { get; private set; } =
        PlainPreviewState.Unavailable;
    public event EventHandler? PreviewStateChanged;
    public bool IsPreviewFailed => (bool)GetValue(IsPreviewFailedProperty);
    /// <summary>
    /// Applies only to file images (OwnerId 0). IsPreviewFailed is written on every call, but
    /// PreviewStateChanged fires only when the state actually differs.
    /// </summary>
    private void SetPlainPreviewState(PlainPreviewState state)
    {
        if (OwnerId != 0) return;
        SetValue(IsPreviewFailedPropertyKey,
            state == PlainPreviewState.Unavailable);
        if (PreviewState == state) return;
        PreviewState = state;
        PreviewStateChanged?.Invoke(this, EventArgs.Empty);
    }
    public JsonNode? File { get => (JsonNode?)GetValue(FileProperty); set => SetValue(FileProperty, value); }
    public int OwnerId
    {
        get => (int)GetValue(OwnerIdProperty);
        set => SetValue(OwnerIdProperty, value);
    }
    public string OwnerKind
    {
        get => (string)GetValue(OwnerKindProperty);
        set => SetValue(OwnerKindProperty, value);
    }
    public string ImageSlot
    {
        get => (string)GetValue(ImageSlotProperty);
        set => SetValue(ImageSlotProperty, value);
    }
    /// <summary>
    /// Re-evaluates playback every 250 ms while an animation stream is held. PrepareAnimationAsync
    /// starts it and ReleaseAnimation stops it.
    /// </summary>
    private readonly DispatcherTimer _animationTimer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };

    public RemoteImage()
    {
        InitializeAnimation();
        // Tracking is registered first, then the viewport check runs immediately, so _inViewport
        // is already correct when the refresh runs.
        Loaded += (_, _) =>
        {
            UpdateAttachmentTracking();
            ViewportImages.Add(this);
            ViewportTimer.Start();
            CheckViewport(null, EventArgs.Empty);
            ScheduleRefresh();
        };
        Unloaded += (_, _) =>
        {
            _attachmentWorkspace?.TrackInlineAttachmentImage(this, false);
            _attachmentWorkspace = null;
            ViewportImages.Remove(this);
            if (ViewportImages.Count == 0) ViewportTimer.Stop();
            _inViewport = false;
            _request++;
            ReleaseAnimation();
        };
        DataContextChanged += (_, _) =>
        {
            // The unavailable marker belongs to one attachment object, so rebinding to another
            // item lets that item load normally.
            if (_unavailableAttachment is not null
                && !ReferenceEquals(_unavailableAttachment, DataContext))
                _unavailableAttachment = null;
            if (IsLoaded) UpdateAttachmentTracking();
            ScheduleRefresh();
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) ScheduleRefresh();
            else _request++;
        };
    }

    /// <summary>
    /// Registers the image with the workspace that owns it, but only for inline attachments. If the
    /// workspace is unchanged (including both being null) nothing happens; otherwise the old
    /// workspace is unregistered before the new one is registered.
    /// </summary>
    private void UpdateAttachmentTracking()
    {
        var workspace = IsInlineAttachment ? MainWindow.FindWorkspaceOwner(this) : null;
        if (ReferenceEquals(workspace, _attachmentWorkspace)) return;
        _attachmentWorkspace?.TrackInlineAttachmentImage(this, false);
        _attachmentWorkspace = workspace;
        workspace?.TrackInlineAttachmentImage(this, true);
    }

    private static DispatcherTimer CreateViewportTimer()
    {
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(160)
        };
        timer.Tick += (_, _) =>
        {
            foreach (var image in ViewportImages.ToArray()) image.CheckViewport(null, EventArgs.Empty);
        };
        return timer;
    }
    /// <summary>
    /// The combination of OwnerId 0, a MaxHeight of exactly 340 and an AttachmentItem context
    /// identifies the inline attachment layout. MeasureOverride and OnPropertyChanged rely on the
    /// same MaxHeight test.
    /// </summary>
    private bool IsInlineAttachment => OwnerId == 0
        && MaxHeight == 340
        && DataContext is AttachmentItem;

    /// <summary>
    /// Ignored unless the attachment is the one currently bound. Passing true marks it unavailable
    /// until the DataContext changes; passing false suspends it until ResumeAttachmentSource.
    /// Either way, pending loads become stale and the picture is cleared with the state shown as
    /// Loading.
    /// </summary>
    internal void RetireAttachmentSource(AttachmentItem attachment,
        bool unavailable)
    {
        if (!ReferenceEquals(attachment, DataContext)) return;
        if (unavailable) _unavailableAttachment = attachment;
        else _attachmentSuspended = true;
        _request++;
        ReleaseAnimation();
        Source = null;
        SetPlainPreviewState(PlainPreviewState.Loading);
    }

    internal void ResumeAttachmentSource()
    {
        if (!_attachmentSuspended) return;
        _attachmentSuspended = false;
        ScheduleRefresh();
    }

    /// <summary>
    /// Images that are not inline attachments are always allowed. An inline attachment additionally
    /// needs to be neither suspended nor marked unavailable, RevealCurrent must be absent or return
    /// true, and the owning workspace must grant view access for the source channel. If no
    /// workspace is found, the result is false.
    /// </summary>
    private bool MayDisplayAttachment()
    {
        if (!IsInlineAttachment || DataContext is not AttachmentItem attachment)
            return true;
        return !_attachmentSuspended
            && !ReferenceEquals(_unavailableAttachment, attachment)
            && (attachment.RevealCurrent?.Invoke() ?? true)
            && MainWindow.FindWorkspaceOwner(this)
                ?.CanViewAttachmentSource(attachment,
                    attachment.SourceChannelId) == true;
    }

    /// <summary>
    /// Runs only for a failed preview that is on screen and permitted. If the attachment has an
    /// access token, the workspace renews it first, and a failed renewal leaves the state
    /// Unavailable. Without a token, the method just schedules a refresh.
    /// </summary>
    internal async Task RetryAttachmentImageAsync()
    {
        if (!IsPreviewFailed || !InViewport() || !MayDisplayAttachment()) return;
        if (DataContext is not AttachmentItem attachment
            || _attachmentWorkspace is not { } workspace) return;

        var session = MediaStore.SessionGeneration;
        var request = ++_request;
        SetPlainPreviewState(PlainPreviewState.Loading);
        // Becomes false once the image unloads or hides, the session changes, a different item is
        // bound, or display is no longer allowed. The workspace receives it so it can abandon
        // stale renewals.
        bool Current() => IsLoaded && IsVisible && session == MediaStore.SessionGeneration
            && ReferenceEquals(attachment, DataContext)
            && MayDisplayAttachment();
        try
        {
            if (Json.Str(attachment.Data["_accessToken"], "").Length > 0
                && !await workspace.RenewAttachmentAsync(attachment, Current))
            {
                if (Current() && request == _request)
                    SetPlainPreviewState(PlainPreviewState.Unavailable);
                return;
            }
            if (Current()) ScheduleRefresh();
        }
        catch
        {
            // A failure only reports Unavailable if no newer request exists and nothing is
            // displayed, so a picture that is already visible stays as it is.
            if (Current() && request == _request && Source is null)
                SetPlainPreviewState(PlainPreviewState.Unavailable);
        }
    }

    /// <summary>
    /// Reserves the attachment's final box before its bitmap arrives. For example, with 800 width
    /// available, unbounded height and a 1000x500 original: width 500, height 340, ratio min(0.5,
    /// 0.68) = 0.5, giving 500x250. With no known size it uses 500 x min(340, 281.25).
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        if (OwnerId == 0 && File is not null
            && MaxHeight == 340 && Source is null)
        {
            var width = Math.Min(500,
                double.IsFinite(available.Width) ? available.Width : 500);
            if (MediaStore.AttachmentSize(File) is not { } original)
                return new Size(width, Math.Min(340, width * 9 / 16));
            var height = double.IsFinite(available.Height)
                ? Math.Min(340, available.Height) : 340;
            var ratio = Math.Min(width / original.Width, height / original.Height);
            return new Size(original.Width * ratio, original.Height * ratio);
        }
        return base.MeasureOverride(available);
    }

    /// <summary>
    /// Prefers the loaded bitmap's ratio and falls back to the stored attachment aspect, which may
    /// be null.
    /// </summary>
    internal double? LayoutAspectRatio =>
        Source is { Width: > 0, Height: > 0 }
            ? Source.Width / Source.Height
            : MediaStore.AttachmentAspect(File);
    /// <summary>
    /// The image counts as visible only if its layout slot, transformed into each clipping ancestor
    /// or ScrollContentPresenter, overlaps that ancestor's rendered size. The slot is widened to at
    /// least 1x1 first so that an element with zero size is still tested.
    /// </summary>
    private bool InViewport()
    {
        if (!IsLoaded || !IsVisible || VisualTreeHelper.GetParent(this) is not Visual parentVisual)
            return false;
        var slot = LayoutInformation.GetLayoutSlot(this);
        slot.Width = Math.Max(1, slot.Width);
        slot.Height = Math.Max(1, slot.Height);
        DependencyObject? ancestor = parentVisual;
        while (ancestor is not null)
        {
            if (ancestor is FrameworkElement clip
                && (clip.ClipToBounds || ancestor is ScrollContentPresenter))
            {
                // When the parent itself is the clip, the slot is already in its coordinates and
                // needs no transform.
                var bounds = ReferenceEquals(parentVisual, clip)
                    ? slot : parentVisual.TransformToAncestor(clip).TransformBounds(slot);
                if (!bounds.IntersectsWith(new(clip.RenderSize))) return false;
            }
            ancestor = VisualTreeHelper.GetParent(ancestor);
        }
        return true;
    }

    /// <summary>
    /// Only for the inline attachment layout. It stores the real bitmap size, then compares the old
    /// and new aspect ratios with 16:9 as the default. For example, going from 1.778 to a 1000x500
    /// bitmap (2.0) differs by more than .001, so the workspace is asked to keep the reading
    /// position.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!ReferenceEquals(e.Property, SourceProperty) || OwnerId != 0 || MaxHeight != 340)
            return;
        var oldRatio = e.OldValue is ImageSource { Width: > 0, Height: > 0 } oldSource
            ? oldSource.Width / oldSource.Height
            : MediaStore.AttachmentAspect(File) ?? 16.0 / 9;
        if (e.NewValue is ImageSource { Width: > 0, Height: > 0 } bitmap)
            MediaStore.RememberAttachmentSize(File, bitmap.Width, bitmap.Height);
        if (Math.Abs(oldRatio - (LayoutAspectRatio ?? 16.0 / 9)) > .001)
            MainWindow.FindWorkspaceOwner(this)?.PreserveMediaReadingPosition(this);
    }

    private void CheckViewport(object? sender, EventArgs e)
    {
        var visible = InViewport();
        // Acts only on transitions, so a steady state does not re-trigger loading on each timer
        // tick.
        if (visible == _inViewport) return;
        _inViewport = visible;
        if (visible) ScheduleRefresh();
        else { _request++; ReleaseAnimation(); }
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var image = (RemoteImage)d;
        image.ReleaseAnimation();
        // Changes to owner properties clear the picture at once. A cleared File on an owner image
        // also forgets _shownOwnerUri so the next refresh does not treat it as already shown.
        if (!ReferenceEquals(e.Property, FileProperty)) image.Source = null;
        if (ReferenceEquals(e.Property, FileProperty)
            && image.OwnerId > 0
            && e.OldValue is not null && e.NewValue is null)
        {
            image.Source = null;
            image._shownOwnerUri = null;
        }
        if (ReferenceEquals(e.Property, FileProperty) && image.OwnerId == 0)
        {
            var uri = MediaStore.FileUri(image.File);
            var session = MediaStore.SessionGeneration;
            // Keeps the visible bitmap when the new node describes the same attachment in the same
            // session: same positive id, same name and same private flag, with an access token on
            // both. The defaults -1 and -2 ensure that missing ids never compare equal.
            var preserveVisible = image.MaxHeight == 340 && image.Source is not null
                && image._shownSession == session
                && e.OldValue is JsonObject oldAttachment
                && e.NewValue is JsonObject newAttachment
                && Json.Int(oldAttachment["id"], -1) > 0
                && Json.Int(oldAttachment["id"], -1) == Json.Int(newAttachment["id"], -2)
                && Json.Str(oldAttachment["name"]) == Json.Str(newAttachment["name"])
                && Json.Bool(oldAttachment["_privateAttachment"])
                    == Json.Bool(newAttachment["_privateAttachment"])
                && Json.Str(oldAttachment["_accessToken"]).Length > 0
                && Json.Str(newAttachment["_accessToken"]).Length > 0
                && image.IsInlineAttachment && image.MayDisplayAttachment();
            // The memory bitmap at width 640 is assigned synchronously. Inline attachments get it
            // only once they are loaded and allowed to display.
            if (!preserveVisible)
                image.Source = uri is not null
                    && (!image.IsInlineAttachment || image.IsLoaded && image.MayDisplayAttachment())
                    ? MediaStore.MemoryBitmap(uri, 640) : null;
            image._shownSession = session;
            image._shownOwner = $"{session}:{Json.Str(image.File?["name"])}";
            // The state is reported only while display is allowed, so a retired attachment keeps
            // showing Loading.
            if (image.MayDisplayAttachment())
                image.SetPlainPreviewState(uri is null
                    ? PlainPreviewState.Unavailable
                    : image.Source is null
                        ? PlainPreviewState.Loading
                        : PlainPreviewState.Ready);
        }
        image.ScheduleRefresh();
    }
    /// <summary>
    /// Always increments _request, even when no callback is queued, so any work in flight becomes
    /// stale. When the image is unloaded or hidden, Loaded or IsVisibleChanged calls this again
    /// later.
    /// </summary>
    private void ScheduleRefresh()
    {
        ++_request;
        if (_scheduled || !IsLoaded || !IsVisible) return;
        _scheduled = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _scheduled = false;
            Refresh();
        });
    }

    private async void Refresh()
    {
        // Taking a fresh number here also invalidates any earlier Refresh still awaiting.
        int request = ++_request;
        if (!InViewport()) return;
        int session = MediaStore.SessionGeneration;
        // A result is applied only if no newer request, no session change and the image is still
        // in view.
        bool Current() => request == _request && session == MediaStore.SessionGeneration && InViewport();
        JsonNode? preferred = File;
        // The session generation prefixes the key, so previews and shown images never carry over
        // between sessions.
        string owner = session + (OwnerId > 0
            ? $":{OwnerKind}:{OwnerId}:{ImageSlot}"
            : ":" + Json.Str(preferred?["name"]));
        if (_shownOwner != owner)
        {
            Source = OwnerId == 0 && MediaStore.FileUri(preferred) is { } sourceUri
                ? MediaStore.MemoryBitmap(sourceUri, 640) : null;
            _shownOwner = owner;
        }
        double width = Width;
        // Small explicit widths under 100 decode at 96 px; anything else, including an unset width
        // (NaN), uses 640 px.
        int pixels = width is > 0 and < 100 ? 96 : 640;
        if (OwnerId > 0)
        {
            var preview = MediaStore.Preview(owner, pixels);
            if (preview is not null) Source = preview;
        }
        try
        {
            JsonNode? file;
            var versions = OwnerId > 0 ? MediaStore.Versions : null;
            if (versions is null)
            {
                var preferredUri = MediaStore.FileUri(preferred);
                var loaded = preferredUri is null ? null : await MediaStore.BitmapAsync(preferredUri, pixels);
                if (!Current()) return;
                bool wasEmpty = Source is null;
                Source = loaded;
                if (MayDisplayAttachment()) SetPlainPreviewState(loaded is null ? PlainPreviewState.Unavailable : PlainPreviewState.Ready);
                if (wasEmpty && loaded is not null) UiMotion.Reveal(this);
                await PrepareAnimationAsync(preferred, Current);
                return;
            }
            // Version resolution is started before the cache read so both proceed concurrently.
            var pending = versions.ResolveAsync(OwnerKind, OwnerId, ImageSlot, preferred);
            BitmapSource? cached = null;
            try
            {
                var uri = MediaStore.FileUri(preferred);
                cached = uri is null ? null : await MediaStore.CachedBitmapAsync(uri, pixels);
                // The cached bitmap only fills an empty slot, so it never replaces a preview
                // already shown.
                if (cached is not null && Current() && Source is null)
                {
                    Source = cached;
                    MediaStore.RememberPreview(owner, pixels, cached);
                }
            }
            catch (Exception ex) { AppLog.Write("image-cache", ex.GetType().Name); }
            try { file = await pending; }
            catch { if (Current() && Source is not null) return; file = preferred; }
            if (!Current()) return;
            // A null resolution means the owner has no image, so the preview for this key is also
            // cleared.
            if (file is null) { ReleaseAnimation(); Source = null;
                MediaStore.RememberPreview(owner, pixels, null); return; }
            // The resolved file has the same name as the preferred one, so the cached bitmap is
            // reused without another download.
            if (cached is not null && Json.Str(file["name"]) == Json.Str(preferred?["name"]))
            {
                Source = cached;
                MediaStore.RememberPreview(owner, pixels, cached);
                await PrepareAnimationAsync(file, Current);
                return;
            }
            var fileUri = MediaStore.FileUri(file);
            var fetched = fileUri is null ? null : await MediaStore.BitmapAsync(fileUri, pixels);
            // A failed fetch leaves the current picture in place rather than blanking it.
            if (!Current() || fetched is null) return;
            Source = fetched;
            MediaStore.RememberPreview(owner, pixels, fetched);
            await PrepareAnimationAsync(file, Current);
        }
        catch (Exception ex) { AppLog.Write("image", ex.GetType().Name); if (Current() && Source is null && MayDisplayAttachment()) SetPlainPreviewState(PlainPreviewState.Unavailable); }
    }

    /// <summary>
    /// Private attachment URIs are rejected, and so is any URI for which
    /// ImageDownloadCache.Identity throws UnauthorizedAccessException. Other exceptions propagate
    /// to the caller.
    /// </summary>
    private static bool CanUseOwnerUri(Uri? uri)
    {
        if (uri is null || ImageDownloadCache.IsPrivateAttachment(uri)) return false;
        try
        {
            ImageDownloadCache.Identity(uri);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The animation is released first, because ReleaseAnimation restores the poster into Source
    /// and would otherwise overwrite the new bitmap.
    /// </summary>
    private void SetOwnerSource(Uri uri, BitmapSource bitmap)
    {
        ReleaseAnimation();
        _shownOwnerUri = uri; Source = bitmap;
    }

    /// <summary>
    /// Cache failures are logged by exception type name only and turned into null.
    /// </summary>
    private static async Task<BitmapSource?> ReadCachedOwnerAsync(Uri uri, int width)
    {
        try { return await MediaStore.CachedBitmapAsync(uri, width); }
        catch (Exception ex) { AppLog.Write("image-cache", ex.GetType().Name); return null; }
    }

    private MemoryStream? _animationStream;
    private ImageSource? _animationPoster;
    private long _animationAppeared;
    /// <summary>
    /// True while this instance is counted in the static _activeAnimations total, so the count is
    /// decremented exactly once.
    /// </summary>
    private bool _animationSlot;
    private static int _activeAnimations;
    private int _animationGeneration;
    private Window? _animationWindow;

    /// <summary>
    /// AutoStart is off, so playback is driven only by UpdateAnimationPlayback, and animation
    /// errors fall back to the poster. Hover or focus without a stream schedules a refresh, because
    /// PrepareAnimationAsync animates owner avatars only while they are hovered or focused.
    /// </summary>
    private void InitializeAnimation()
    {
        Loaded += (_, _) =>
        {
            _animationWindow = Window.GetWindow(this);
            if (_animationWindow is not null)
                _animationWindow.StateChanged += AnimationWindowStateChanged;
        };
        Unloaded += (_, _) =>
        {
            if (_animationWindow is not null)
                _animationWindow.StateChanged -= AnimationWindowStateChanged;
            _animationWindow = null;
        };
        AnimationBehavior.SetAutoStart(this, false);
        AnimationBehavior.SetCacheFramesInMemory(this, false);
        AnimationBehavior.SetRepeatBehavior(this, RepeatBehavior.Forever);
        AnimationBehavior.AddErrorHandler(this, (_, _) => ReleaseAnimation());
        _animationTimer.Tick += (_, _) => UpdateAnimationPlayback();
        MouseEnter += (_, _) => { if (_animationStream is null) ScheduleRefresh(); else UpdateAnimationPlayback(); };
        MouseLeave += (_, _) => UpdateAnimationPlayback();
        GotKeyboardFocus += (_, _) => { if (_animationStream is null) ScheduleRefresh(); else UpdateAnimationPlayback(); };
        LostKeyboardFocus += (_, _) => UpdateAnimationPlayback();
    }

    /// <summary>
    /// Minimizing the window releases the animation; any other state change schedules a refresh.
    /// </summary>
    private void AnimationWindowStateChanged(object? sender, EventArgs args)
    {
        if (_animationWindow?.WindowState == WindowState.Minimized)
            ReleaseAnimation();
        else ScheduleRefresh();
    }

    /// <summary>
    /// Owner images other than banners animate only while hovered or focused. The GIF test uses
    /// originalName, falling back to name. After the download, the generation check discards the
    /// result if a release or newer call happened in the meantime.
    /// </summary>
    private async Task PrepareAnimationAsync(JsonNode file, Func<bool> current)
    {
        if (file is null || !UiMotion.Enabled) return;
        if (OwnerId > 0 && ImageSlot != "banner" && !IsMouseOver
            && !IsKeyboardFocusWithin) return;
        if (!Json.Str(file["originalName"], Json.Str(file["name"])).EndsWith(".gif",
                StringComparison.OrdinalIgnoreCase)
            || MediaStore.FileUri(file) is not { } uri) return;
        var generation = ++_animationGeneration;
        var bytes = await MediaStore.ImageBytesAsync(uri);
        if (generation != _animationGeneration || !current()
            || !UiMotion.Enabled || bytes.Length < 10 || bytes.Length > 16 * 1024 * 1024
            || !(bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8)
                 || bytes.AsSpan(0, 6).SequenceEqual("GIF87a"u8))) return;
        // The GIF header stores the logical screen size little-endian. For example, bytes 0x40 and
        // 0x01 give 64 + 256 = 320.
        var width = bytes[6] | bytes[7] << 8;
        var height = bytes[8] | bytes[9] << 8;
        // Caps the pixel count per animation and the number of animations running across all
        // instances.
        if (width == 0 || height == 0 || (long)width * height > 2_097_152 || _activeAnimations >= 8) return;
        ReleaseAnimation();
        // Because the release happens first, Source at this point is the still bitmap, which is
        // restored later.
        _animationPoster = Source;
        _animationStream = new MemoryStream(bytes, false);
        _animationSlot = true;
        ++_activeAnimations;
        _animationAppeared = Environment.TickCount64;
        AnimationBehavior.SetSourceStream(this, _animationStream);
        _animationTimer.Start();
    }

    private void UpdateAnimationPlayback()
    {
        if (_animationStream is null) return;
        if (!InViewport() || Window.GetWindow(this)?.WindowState == WindowState.Minimized
            || !UiMotion.Enabled) { ReleaseAnimation(); return; }
        // Attachments (OwnerId 0 or less) always play. Owner images play while hovered or focused,
        // and banners also for the first 5000 ms after appearing. Anything else releases the
        // stream rather than pausing it.
        var allowed = OwnerId <= 0 || IsMouseOver || IsKeyboardFocusWithin
            || ImageSlot == "banner" && Environment.TickCount64 - _animationAppeared < 5_000;
        if (!allowed) { ReleaseAnimation(); return; }
        // The animator may not exist yet, in which case the next timer tick tries again.
        var player = AnimationBehavior.GetAnimator(this);
        if (player is not null)
        {
            if (allowed && player.IsPaused) player.Play();
            else if (!allowed && !player.IsPaused) player.Pause();
        }
    }

    /// <summary>
    /// Safe to call repeatedly. Bumping the generation cancels a PrepareAnimationAsync still
    /// awaiting its download, the poster goes back into Source, and the shared count is only
    /// decremented if this instance held a slot.
    /// </summary>
    private void ReleaseAnimation()
    {
        ++_animationGeneration;
        _animationTimer.Stop();
        if (_animationStream is not null)
        {
            AnimationBehavior.SetSourceStream(this, null);
            _animationStream.Dispose(); _animationStream = null;
            Source = _animationPoster;
        }
        _animationPoster = null;
        if (_animationSlot) { _animationSlot = false; --_activeAnimations; }
    }
}
