/*
 * RemoteImage is a WPF Image that tracks whether it is actually on screen and queues refreshes
 * only while it is loaded and visible. Each loaded instance joins a static set that one shared 160
 * ms background timer polls through CheckViewport, which acts only when the on-screen state flips.
 * Every dependency property change runs through Changed, which clears or sets Source and then
 * calls ScheduleRefresh. ScheduleRefresh merges repeated calls into one dispatcher callback to
 * Refresh. Leaving the viewport, hiding and unloading all bump _request and release any running
 * animation.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cydario.Core;

namespace Cydario.Desktop;

public sealed partial class RemoteImage : Image
{
    /// <summary>
    /// Incremented on every schedule, hide, unload and viewport exit, so each of these paths
    /// changes it.
    /// </summary>
    private int _request;
    /// <summary>
    /// True while a Refresh callback is queued, so repeated ScheduleRefresh calls merge into one.
    /// </summary>
    private bool _scheduled;
    /// <summary>
    /// Last result of InViewport, so that CheckViewport reacts only to transitions.
    /// </summary>
    private bool _inViewport;
    private string? _shownOwner;

    /// <summary>
    /// All four properties share the Changed callback, so any of them resets the shown image.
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
    /// Static set of loaded instances, so one timer polls all of them instead of one timer per
    /// image.
    /// </summary>
    private static readonly HashSet<RemoteImage> ViewportImages = [];
    private static readonly DispatcherTimer ViewportTimer = CreateViewportTimer();

    private static DispatcherTimer CreateViewportTimer()
    {
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(160) };
        timer.Tick += (_, _) =>
        {
            // Iterates a copy so the set can change during a tick without breaking the
            // enumeration.
            foreach (var image in ViewportImages.ToArray()) image.CheckViewport(null, EventArgs.Empty);
        };
        return timer;
    }

    private readonly DispatcherTimer _animationTimer = new(DispatcherPriority.Background)
    { Interval = TimeSpan.FromMilliseconds(250) };

    public RemoteImage()
    {
        InitializeAnimation();
        Loaded += (_, _) =>
        {
            ViewportImages.Add(this);
            ViewportTimer.Start();
            // Checks at once instead of waiting up to one timer interval for the first tick.
            CheckViewport(null, EventArgs.Empty);
            ScheduleRefresh();
        };
        Unloaded += (_, _) =>
        {
            ViewportImages.Remove(this);
            // The shared timer stops once the last image unloads and restarts on the next Loaded.
            if (ViewportImages.Count == 0) ViewportTimer.Stop();
            _inViewport = false;
            _request++;
            ReleaseAnimation();
        };
        IsVisibleChanged += (_, _) =>
        {
            // Hiding only bumps the counter; showing again goes through ScheduleRefresh.
            if (IsVisible) ScheduleRefresh();
            else _request++;
        };
    }

    protected override Size MeasureOverride(Size available)
    {
        // Placeholder case: an image with no owner whose file is set, whose MaxHeight is exactly
        // 340 and whose Source has not arrived yet.
        if (OwnerId == 0 && File is not null && MaxHeight == 340 && Source is null)
        {
            // Reserve the image's final slot before the download finishes.
            // An unsourced Image otherwise measures as zero, then grows when decode completes.
            double width = Math.Min(500,
                double.IsFinite(available.Width) ? available.Width : 500);
            // Example: an available width of 800 gives 500 by 281.25, an infinite width also gives
            // 500, and a width of 320 gives 320 by 180.
            return new Size(width, Math.Min(340,
                width * 9 / 16));
        }
        return base.MeasureOverride(available);
    }

    private bool InViewport()
    {
        // Unloaded, hidden or parentless images count as off screen.
        if (!IsLoaded || !IsVisible || VisualTreeHelper.GetParent(this) is not Visual parent) return false;
        var slot = LayoutInformation.GetLayoutSlot(this);
        // A zero-size slot is widened to 1 so an unmeasured image still intersects when its
        // position lies inside a clip.
        slot.Width = Math.Max(1, slot.Width);
        slot.Height = Math.Max(1, slot.Height);
        // Every clipping ancestor is tested, meaning those with ClipToBounds and any
        // ScrollContentPresenter; the image is visible only if its slot meets the render rectangle
        // of each of them.
        for (DependencyObject? node = parent; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is not FrameworkElement clip || (!clip.ClipToBounds && clip is not ScrollContentPresenter)) continue;
            // The slot is in the parent's coordinates, so it is transformed into each clipper's
            // space unless the clipper is the parent itself.
            Rect bounds = ReferenceEquals(parent, clip) ? slot : parent.TransformToAncestor(clip).TransformBounds(slot);
            if (!bounds.IntersectsWith(new Rect(clip.RenderSize))) return false;
        }
        return true;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // On a 340-high image, any Source change other than a swap between two bitmaps of
        // identical pixel size asks MainWindow to preserve the reading position.
        if (ReferenceEquals(e.Property, SourceProperty) && MaxHeight == 340
            && !(e.OldValue is BitmapSource oldImage && e.NewValue is BitmapSource newImage
                && oldImage.PixelWidth == newImage.PixelWidth && oldImage.PixelHeight == newImage.PixelHeight)
            && Window.GetWindow(this) is MainWindow window) window.PreserveMediaReadingPosition(this);
    }

    private void CheckViewport(object? sender, EventArgs e)
    {
        bool visible = InViewport();
        if (visible == _inViewport) return;
        _inViewport = visible;
        if (visible) ScheduleRefresh();
        else
        {
            _request++;
            ReleaseAnimation();
        }
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A File change on an image with OwnerId 0 sets Source synchronously, or sets it to null
        // when no URI results; changes to any other property clear Source.
        var image = (RemoteImage)d;
        image.ReleaseAnimation();
        if (!ReferenceEquals(e.Property, FileProperty)) image.Source = null;
        if (ReferenceEquals(e.Property, FileProperty) && image.OwnerId == 0)
        {
            var uri = MediaStore.FileUri(image.File);
            image.Source = uri is null ? null : MediaStore.MemoryBitmap(uri, 640);
        }
        image.ScheduleRefresh();
    }

    private void ScheduleRefresh()
    {
        // The counter is bumped even when a callback is already queued or the image is not shown;
        // the Loaded and IsVisibleChanged handlers call this again later.
        _request++;
        if (_scheduled || !IsLoaded || !IsVisible) return;
        _scheduled = true;
        // _scheduled is cleared before Refresh runs, so Refresh can schedule again.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => { _scheduled = false; Refresh(); });
    }

    public JsonNode? File
    {
        get => (JsonNode?)GetValue(FileProperty);
        set => SetValue(FileProperty, value);
    }

    public int OwnerId
    {
        get => (int)GetValue(OwnerIdProperty);
        set => SetValue(OwnerIdProperty, value);
    }

    public string? OwnerKind
    {
        get => (string?)GetValue(OwnerKindProperty);
        set => SetValue(OwnerKindProperty, value);
    }

    public string? ImageSlot
    {
        get => (string?)GetValue(ImageSlotProperty);
        set => SetValue(ImageSlotProperty, value);
    }
}
