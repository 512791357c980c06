/*
 * Part of the small working replacement for XamlAnimatedGif (not the real library): plays one
 * decoded GIF on an Image. Frames are composed onto a canvas the size of the GIF's logical screen:
 * a frame's opaque pixels are drawn at its /imgdesc offset, and before the next frame its disposal
 * (/grctlext/Disposal) clears its area (2) or restores what was under it (3). A delay of 0 or 1
 * hundredth plays as 100 ms, as browsers do. With a repeat count the animation stops on the last
 * frame after that many runs; Forever loops.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace XamlAnimatedGif;

public sealed class Animator
{
    private sealed record Frame(BitmapSource Bitmap, int Left, int Top, TimeSpan Delay, int Disposal)
    {
        public int[]? Pixels;
    }

    private readonly Image _image;
    private readonly Frame[] _frames;
    private readonly int _width, _height;
    private readonly WriteableBitmap _canvas;
    private readonly int[] _pixels;
    private readonly bool _cacheFrames;
    private readonly DispatcherTimer _timer;
    private readonly int? _runs;
    private int _index = -1, _completedRuns;
    private int[]? _saved;

    internal Animator(Image image, Stream stream, RepeatBehavior repeat, bool cacheFrames)
    {
        _image = image;
        _cacheFrames = cacheFrames;
        var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        if (decoder.Frames.Count == 0) throw new FileFormatException("The GIF has no frames.");
        _frames = decoder.Frames.Select(ReadFrame).ToArray();
        _width = Query<ushort>(decoder.Metadata as BitmapMetadata, "/logscrdesc/Width") is > 0 and var width ? width : _frames[0].Bitmap.PixelWidth;
        _height = Query<ushort>(decoder.Metadata as BitmapMetadata, "/logscrdesc/Height") is > 0 and var height ? height : _frames[0].Bitmap.PixelHeight;
        _canvas = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Pbgra32, null);
        _pixels = new int[_width * _height];
        _runs = repeat.HasCount ? Math.Max(1, (int)repeat.Count) : null;
        _timer = new DispatcherTimer(DispatcherPriority.Render, image.Dispatcher);
        _timer.Tick += (_, _) => Advance();
        IsPaused = true;
        Advance();
        _timer.Stop();
    }

    public bool IsPaused { get; private set; }

    public void Play()
    {
        if (!IsPaused) return;
        IsPaused = false;
        _timer.Interval = _frames[Math.Max(0, _index)].Delay;
        _timer.Start();
    }

    public void Pause()
    {
        IsPaused = true;
        _timer.Stop();
    }

    internal void Stop() => Pause();

    private static Frame ReadFrame(BitmapFrame frame)
    {
        var metadata = frame.Metadata as BitmapMetadata;
        var delay = Query<ushort>(metadata, "/grctlext/Delay");
        return new Frame(frame, Query<ushort>(metadata, "/imgdesc/Left"), Query<ushort>(metadata, "/imgdesc/Top"),
            TimeSpan.FromMilliseconds(delay <= 1 ? 100 : delay * 10), Query<byte>(metadata, "/grctlext/Disposal"));
    }

    private static T Query<T>(BitmapMetadata? metadata, string query) where T : struct
    {
        try { return metadata?.GetQuery(query) is T value ? value : default; }
        catch (Exception error) when (error is NotSupportedException or InvalidOperationException or ArgumentException) { return default; }
    }

    private void Advance()
    {
        if (_index >= 0) ApplyDisposal(_frames[_index]);
        var next = _index + 1;
        if (next >= _frames.Length)
        {
            _completedRuns++;
            if (_runs is { } runs && _completedRuns >= runs) { Pause(); return; }
            next = 0;
            Array.Clear(_pixels);
        }
        _index = next;
        var frame = _frames[_index];
        if (frame.Disposal == 3) _saved = (int[])_pixels.Clone();
        Draw(frame);
        _canvas.WritePixels(new Int32Rect(0, 0, _width, _height), _pixels, _width * 4, 0);
        if (!ReferenceEquals(_image.Source, _canvas)) _image.Source = _canvas;
        _timer.Interval = frame.Delay;
    }

    private void Draw(Frame frame)
    {
        var width = frame.Bitmap.PixelWidth;
        var height = frame.Bitmap.PixelHeight;
        var pixels = frame.Pixels;
        if (pixels is null)
        {
            pixels = new int[width * height];
            new FormatConvertedBitmap(frame.Bitmap, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, width * 4, 0);
            if (_cacheFrames) frame.Pixels = pixels;
        }
        // GIF pixels are either fully transparent or opaque, so Bgra32 equals its premultiplied form.
        for (var y = 0; y < height && frame.Top + y < _height; y++)
            for (var x = 0; x < width && frame.Left + x < _width; x++)
            {
                var pixel = pixels[y * width + x];
                if ((pixel >>> 24) != 0) _pixels[(frame.Top + y) * _width + frame.Left + x] = pixel;
            }
    }

    private void ApplyDisposal(Frame frame)
    {
        if (frame.Disposal == 2)
        {
            for (var y = frame.Top; y < Math.Min(_height, frame.Top + frame.Bitmap.PixelHeight); y++)
                Array.Clear(_pixels, y * _width + frame.Left, Math.Max(0, Math.Min(_width - frame.Left, frame.Bitmap.PixelWidth)));
        }
        else if (frame.Disposal == 3 && _saved is not null)
        {
            Array.Copy(_saved, _pixels, _pixels.Length);
            _saved = null;
        }
    }
}
