using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ValvoLor;

/// <summary>
/// The avatar picture as square frames. The picture is decoded and turned upright by its
/// EXIF orientation. A square is cut along the chosen position (<see cref="AvatarCrop"/>)
/// and scaled to the requested size.
///
/// An animated GIF keeps its frames, each with its own delay, and plays forever. Every other
/// picture has a single frame.
///
/// Rendering runs on a dedicated STA background thread. Results are cached per revision,
/// size and crop.
/// </summary>
public sealed class AvatarFrames
{
    // Animations with more frames than this play a strided selection.
    public const int MaxFrames = 240;
    public System.Windows.Media.Imaging.BitmapSource[] Frames { get; }
    /// <summary>Show time of every frame, in playback order.</summary>
    public System.TimeSpan[] Delays { get; }
    /// <summary>True when there is more than one frame.</summary>
    public bool Animated => Frames.Length > 1;
    public System.Windows.Media.Animation.ObjectAnimationUsingKeyFrames Animation { get; }

    private AvatarFrames(System.Windows.Media.Imaging.BitmapSource[] frames, System.TimeSpan[] delays)
    {
        Frames = frames;
        Delays = delays;
        if (frames.Length <= 1) return;
        var animation = new System.Windows.Media.Animation.ObjectAnimationUsingKeyFrames { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
        var moment = System.TimeSpan.Zero;
        for (var i = 0; i < frames.Length; i++)
        {
            animation.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteObjectKeyFrame(frames[i], System.Windows.Media.Animation.KeyTime.FromTimeSpan(moment)));
            moment += delays[i];
        }
        animation.Duration = moment;
        animation.Freeze();
        Animation = animation;
    }

    private static readonly Dictionary<(int Rev, int Px, string Crop), Task<AvatarFrames?>> Cache = new();
    private static readonly object Gate = new();

    /// <param name="px">square side in device pixels, clamped to 16–512</param>
    public static Task<AvatarFrames?> GetAsync(byte[] data, AvatarCrop crop, int rev, int px)
    {
        px = System.Math.Clamp(px, 16, 512);
        var key = (rev, px, crop.ToString());
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var task)) return task;
            // Entries of any other revision are dropped.
            foreach (var stale in Cache.Keys.Where(k => k.Rev != rev).ToList()) Cache.Remove(stale);
            var created = RunOnSta(() => Build(data, crop, px));
            Cache[key] = created;
            return created;
        }
    }

    /// <summary>The picture if it is already decoded, otherwise null; never blocks.</summary>
    public static AvatarFrames? Ready(AvatarCrop crop, int rev, int px)
    {
        px = System.Math.Clamp(px, 16, 512);
        lock (Gate)
            return Cache.TryGetValue((rev, px, crop.ToString()), out var task) && task.IsCompletedSuccessfully ? task.Result : null;
    }

    private static Task<AvatarFrames?> RunOnSta(System.Func<AvatarFrames?> work)
    {
        var done = new TaskCompletionSource<AvatarFrames?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() => { try { done.SetResult(work()); } catch (System.Exception e) when (e is System.NotSupportedException or System.IO.FileFormatException or System.IO.IOException or System.ArgumentException or System.InvalidOperationException or System.OverflowException or System.UnauthorizedAccessException) { Diagnostics.Log(e); done.SetResult(null); } catch (System.Exception e) { done.SetException(e); } }) { IsBackground = true, Name = "ValvoLor avatar" };
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static AvatarFrames? Build(byte[] data, AvatarCrop crop, int px)
    {
        if (AvatarFile.Mime(data) == "image/gif" && AvatarFile.GifFrames(data) > 1) return BuildGif(data, crop, px);

        var image = Decode(data);
        if (image == null) return null;
        var square = Cut(image, image.PixelWidth, image.PixelHeight, crop, px);
        return new AvatarFrames(new[] { square }, new[] { System.TimeSpan.Zero });
    }

    public static System.Windows.Media.Imaging.BitmapSource? Decode(byte[] data)
    {
        using var stream = new MemoryStream(data, false);
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat | System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0) return null;
        System.Windows.Media.Imaging.BitmapSource image = decoder.Frames[0];
        var meta = image.Metadata as System.Windows.Media.Imaging.BitmapMetadata;
        if (meta != null && meta.ContainsQuery("System.Photo.Orientation") && meta.GetQuery("System.Photo.Orientation") is ushort tag && tag is 3 or 6 or 8)
            image = new System.Windows.Media.Imaging.TransformedBitmap(image, new System.Windows.Media.RotateTransform(tag == 6 ? 90 : tag == 3 ? 180 : 270));
        image = new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Cuts the square chosen by <see cref="AvatarCrop.Square"/> out of the source and renders
    /// it at px by px.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource Cut(System.Windows.Media.ImageSource source, double width, double height, AvatarCrop crop, int px)
    {
        var (ox, oy, sw) = crop.Square(width, height);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var scale = px / sw;
            dc.PushTransform(new System.Windows.Media.MatrixTransform(scale, 0, 0, scale, -ox * scale, -oy * scale));
            dc.DrawImage(source, new Rect(0, 0, width, height));
            dc.Pop();
        }
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(visual, System.Windows.Media.BitmapScalingMode.HighQuality);
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(px, px, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    /// <summary>
    /// Reads a metadata query. The result is null when the query is missing, has another
    /// type, or the reader throws.
    /// </summary>
    private static T? Query<T>(System.Windows.Media.Imaging.BitmapMetadata? meta, string query) where T : struct
    {
        try { return meta != null && meta.ContainsQuery(query) && meta.GetQuery(query) is T value ? value : null; }
        catch (System.Exception e) when (e is System.NotSupportedException or System.ArgumentException or System.InvalidOperationException) { return null; }
    }

    /// <summary>
    /// An animated GIF. Every frame is composited on the logical screen, and the disposal
    /// method of the previous frame is honoured. A file with more frames than
    /// <see cref="MaxFrames"/> keeps every stride-th frame plus the last one. A skipped frame
    /// adds its delay to the next kept one.
    /// </summary>
    private static AvatarFrames? BuildGif(byte[] data, AvatarCrop crop, int px)
    {
        var stream = new MemoryStream(data, false);
        try
        {
            var decoder = new System.Windows.Media.Imaging.GifBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            var (width, height) = AvatarFile.GifSize(data);
            if (width <= 0 || height <= 0 || decoder.Frames.Count == 0) return null;
            var stride = System.Math.Max(1, (int)System.Math.Ceiling(decoder.Frames.Count / (double)MaxFrames));
            var frames = new List<System.Windows.Media.Imaging.BitmapSource>();
            var delays = new List<System.TimeSpan>();
            var full = new Rect(0, 0, width, height);
            System.Windows.Media.Imaging.RenderTargetBitmap? canvas = null;
            System.Windows.Media.Imaging.RenderTargetBitmap? restore = null;
            var moment = System.TimeSpan.Zero;
            var previousDisposal = 0;
            var previousRect = Rect.Empty;
            void DrawBackground(System.Windows.Media.DrawingContext dc)
            {
                if (previousDisposal == 2 && canvas != null && !previousRect.IsEmpty)
                {
                    dc.PushClip(new System.Windows.Media.CombinedGeometry(System.Windows.Media.GeometryCombineMode.Exclude, new System.Windows.Media.RectangleGeometry(full), new System.Windows.Media.RectangleGeometry(previousRect)));
                    dc.DrawImage(canvas, full);
                    dc.Pop();
                }
                else
                {
                    var background = previousDisposal == 3 ? restore : canvas;
                    if (background != null) dc.DrawImage(background, full);
                }
            }
            for (var i = 0; i < decoder.Frames.Count; i++)
            {
                var frame = decoder.Frames[i];
                var metadata = frame.Metadata as System.Windows.Media.Imaging.BitmapMetadata;
                var left = (double?)Query<ushort>(metadata, "/imgdesc/Left") ?? 0;
                var top = (double?)Query<ushort>(metadata, "/imgdesc/Top") ?? 0;
                var w = (double?)Query<ushort>(metadata, "/imgdesc/Width") ?? frame.PixelWidth;
                var h = (double?)Query<ushort>(metadata, "/imgdesc/Height") ?? frame.PixelHeight;
                // Units of 10 ms; a delay below 2 is played as 10.
                var delay = Query<ushort>(metadata, "/grctlext/Delay") is > 1 and var hundredths ? hundredths : (ushort)10;
                var disposal = Query<byte>(metadata, "/grctlext/Disposal") ?? 0;
                var bounds = new Rect(left, top, w, h);
                if (disposal == 3)
                {
                    // The screen before this frame is drawn is what this frame's disposal restores.
                    var snapshot = new System.Windows.Media.DrawingVisual();
                    using (var dc = snapshot.RenderOpen()) DrawBackground(dc);
                    var before = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    before.Render(snapshot);
                    before.Freeze();
                    restore = before;
                }
                var visual = new System.Windows.Media.DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    DrawBackground(dc);
                    dc.DrawImage(frame, bounds);
                }
                var screen = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                screen.Render(visual);
                screen.Freeze();
                canvas = screen;
                previousDisposal = disposal;
                previousRect = bounds;
                moment += System.TimeSpan.FromMilliseconds((delay <= 1 ? 10 : delay) * 10.0);
                if (i % stride != 0 && i != decoder.Frames.Count - 1) continue;
                frames.Add(Cut(canvas, width, height, crop, px));
                delays.Add(moment);
                moment = System.TimeSpan.Zero;
            }
            return frames.Count == 0 ? null : new AvatarFrames(frames.ToArray(), delays.ToArray());
        }
        finally { stream?.Dispose(); }
    }
}
