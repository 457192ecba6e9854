/*
 * Shows a borderless startup card on its own STA thread with its own dispatcher, so it keeps
 * animating while the main thread is busy. Start spins up the thread and briefly waits until the
 * window is shown or creation has failed. Close is later called from any thread: it marshals onto
 * the splash dispatcher, keeps the card up for a minimum time, then fades it out. Closing the
 * window shuts the dispatcher down, which is what WaitClosed polls for. Build assembles the whole
 * visual tree in code, and LoadLogo supplies the icon image.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValvoLor;

public sealed class StartupSplash
{
    /// <summary>
    /// Set by Run either after the window is shown or after creation fails, so Start never waits
    /// out its full timeout because of an exception.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new();
    private Window? _window;
    private Dispatcher? _dispatcher;
    private DateTime _shownAt;
    private static readonly TimeSpan MinimumTime = TimeSpan.FromMilliseconds(1100);

    public static StartupSplash Start(string version)
    {
        var splash = new StartupSplash();
        // A background thread does not keep the process alive, and WPF windows require an STA
        // thread.
        var thread = new Thread(() => splash.Run(version))
        {
            IsBackground = true,
            Name = "ValvoLor splash"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The wait is bounded. If it times out, the splash is returned anyway, and Close and
        // WaitClosed act on whatever fields Run has filled in by the time they are called.
        splash._ready.Wait(TimeSpan.FromSeconds(2));
        return splash;
    }

    private void Run(string version)
    {
        try
        {
            // Captured first so that Close and WaitClosed can reach this thread's dispatcher.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _window = Build(version);
            // Shutting down the dispatcher ends the Dispatcher.Run loop below, which lets the
            // thread finish.
            _window.Closed += (_, _) => _dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            _window.Show();
            // Close measures the minimum display time from this moment.
            _shownAt = DateTime.UtcNow;
        }
        catch (Exception exception)
        {
            Diagnostics.Log(exception);
            // A null window turns Close and WaitClosed into no-ops.
            _window = null;
            _ready.Set();
            return;
        }
        _ready.Set();
        // Blocks this thread in the message loop until the Closed handler starts the shutdown.
        Dispatcher.Run();
    }

    public void Close()
    {
        // The fields are copied to locals because they are written on the splash thread.
        var dispatcher = _dispatcher;
        var window = _window;
        if (dispatcher == null || window == null || dispatcher.HasShutdownStarted) return;
        // Returns at once. Because the lambda runs on the dispatcher, the await resumes there, so
        // the window is touched only on its own thread. For example, if the card has been visible
        // for 300 ms, it waits 800 ms and then fades for 240 ms.
        dispatcher.BeginInvoke(new Action(async () =>
        {
            var visible = DateTime.UtcNow - _shownAt;
            if (visible < MinimumTime) await Task.Delay(MinimumTime - visible);
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(240))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            // Closing the window triggers the Closed handler, which shuts down the dispatcher.
            fade.Completed += (_, _) => window.Close();
            window.BeginAnimation(UIElement.OpacityProperty, fade);
        }));
    }

    /// <summary>
    /// Polls every 15 ms until the dispatcher has finished shutting down or the limit passes,
    /// without reporting which happened. It returns immediately if the window was never created.
    /// </summary>
    public void WaitClosed(TimeSpan limit)
    {
        var window = _window;
        var dispatcher = _dispatcher;
        if (window == null || dispatcher == null) return;
        var deadline = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < deadline && !dispatcher.HasShutdownFinished) Thread.Sleep(15);
    }

    /// <summary>
    /// Returns null when the icon is missing or unreadable. An empty frame list makes First throw
    /// InvalidOperationException, which is also caught.
    /// </summary>
    internal static ImageSource? LoadLogo()
    {
        try
        {
            var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "ValvoLor.ico");
            if (!File.Exists(icon)) return null;

            // Берём крупнейший внутренний кадр: ico содержит и 16 px (строка заголовка
            // окна), и 256 px (Проводник). Масштабировать мелкий кадр до 64 px нельзя —
            // лого выходит пиксельным. WPF после этого сам снимает ресурс с файла.
            var decoder = BitmapDecoder.Create(new Uri(icon, UriKind.Absolute),
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
            // Freezing makes the frame read-only, so it can be used from threads other than the
            // one that decoded it.
            frame.Freeze();
            return frame;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException
            or FileFormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a frozen solid brush. The alpha comes last and defaults to opaque, while
    /// Color.FromArgb expects it first.
    /// </summary>
    private static SolidColorBrush Brush(byte r, byte g, byte b, byte a = 255)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    private static Window Build(string version)
    {
        var display = new FontFamily("Segoe UI Variable Display, Segoe UI");
        var text = new FontFamily("Segoe UI Variable Text, Segoe UI");
        var panel = new LinearGradientBrush(Color.FromRgb(0x77, 0x75, 0xF2), Color.FromRgb(0x47, 0x46, 0xC4),
            new Point(0, 0), new Point(.35, 1));
        panel.Freeze();

        var root = new Grid();

        // Декор: полупрозрачная сценарная страница в углу со строками сценария.
        var page = new Border
        {
            Width = 210, Height = 270, CornerRadius = new CornerRadius(14),
            Background = Brush(255, 255, 255, 22), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -40, -36, 0),
            RenderTransform = new RotateTransform(8)
        };
        // Each tuple gives a bar's width, its left indent and whether it is a speaker line.
        // Speaker lines are taller, brighter and followed by more spacing.
        var lines = new StackPanel { Margin = new Thickness(26, 34, 26, 0) };
        (double width, double left, bool speaker)[] scriptLines =
            { (96, 0, true), (150, 0, false), (126, 0, false), (64, 52, true), (110, 30, false), (70, 30, false) };
        foreach (var (width, left, speaker) in scriptLines)
            lines.Children.Add(new Border
            {
                Width = width, Height = speaker ? 11 : 8, CornerRadius = new CornerRadius(5),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(left, 0, 0, speaker ? 16 : 11),
                Background = Brush(255, 255, 255, (byte)(speaker ? 64 : 38))
            });
        page.Child = lines;
        root.Children.Add(page);

        var content = new Grid { Margin = new Thickness(40, 36, 40, 30) };
        // The star row gives the brand block the remaining height, and the auto row pins the
        // footer to the bottom.
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var logo = LoadLogo();
        if (logo != null)
        {
            brand.Children.Add(new Border
            {
                Width = 84, Height = 84, CornerRadius = new CornerRadius(20),
                Background = Brush(255, 255, 255, 30), Margin = new Thickness(0, 0, 22, 0),
                Child = new Image { Source = logo, Width = 68, Height = 68,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            });
            // The last child is the logo border just added, so the large icon frame is downscaled
            // to 68 px with high-quality filtering.
            RenderOptions.SetBitmapScalingMode(brand.Children[^1], BitmapScalingMode.HighQuality);
        }
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = "ValvoLor", FontFamily = display, FontSize = 44,
            FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
        words.Children.Add(new TextBlock { Text = "редактор сценариев", FontFamily = text, FontSize = 15,
            Foreground = Brush(255, 255, 255, 204), Margin = new Thickness(2, -2, 0, 0) });
        var bar = new Border
        {
            Background = Brush(255, 255, 255, 38), BorderBrush = Brush(255, 255, 255, 64),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11),
            Padding = new Thickness(10, 3, 10, 4), Margin = new Thickness(2, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = "Версия " + version, FontFamily = text, FontSize = 12.5,
                FontWeight = FontWeights.SemiBold, Foreground = Brushes.White }
        };
        words.Children.Add(bar);
        brand.Children.Add(words);
        content.Children.Add(brand);

        // Вместо звёздочек, меняющих раскладку на каждом кадре, движется самостоятельный маяк.
        var footer = new StackPanel();
        Grid.SetRow(footer, 1);
        var track = new Border
        {
            Height = 3, CornerRadius = new CornerRadius(1.5), Background = Brush(255, 255, 255, 42),
            ClipToBounds = true
        };
        // Starts the sweep bar one full width to the left, hidden by the track's ClipToBounds.
        var shift = new TranslateTransform(-120, 0);
        var sweep = new Border
        {
            Width = 120, Height = 3, CornerRadius = new CornerRadius(1.5), Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransform = shift
        };
        track.Child = sweep;
        footer.Children.Add(track);
        var by = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var developer = new TextBlock { Text = "SelvaRel", FontFamily = text, FontSize = 12,
            FontWeight = FontWeights.SemiBold, Foreground = Brush(255, 255, 255, 204) };
        DockPanel.SetDock(developer, Dock.Right);
        by.Children.Add(developer);
        by.Children.Add(new TextBlock { Text = "Загружаем рабочее место…", FontFamily = text, FontSize = 12,
            Foreground = Brush(255, 255, 255, 179) });
        footer.Children.Add(by);
        content.Children.Add(footer);

        root.Children.Add(content);

        // The 28 px margin leaves room inside the transparent, content-sized window for the drop
        // shadow.
        var card = new Border
        {
            Width = 560, Height = 320, CornerRadius = new CornerRadius(18),
            Background = panel, ClipToBounds = true, Child = root, Margin = new Thickness(28),
            Effect = new DropShadowEffect { BlurRadius = 36, ShadowDepth = 10, Direction = 270, Opacity = .35,
                Color = Color.FromRgb(0x14, 0x12, 0x50) }
        };
        // ClipToBounds clips only to a plain rectangle, so the rounded clip is added on Loaded,
        // once the actual size is known.
        card.Loaded += (_, _) => root.Clip = new RectangleGeometry(new Rect(0, 0, card.ActualWidth, card.ActualHeight),
            18, 18);

        // AllowsTransparency requires WindowStyle.None. The window starts invisible, and
        // ShowActivated false keeps it from taking focus.
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Title = "ValvoLor",
            Content = card,
            ShowActivated = false,
            Opacity = 0
        };
        window.Loaded += (_, _) =>
        {
            // The animation holds opacity at 1 after it ends, and Close later animates from there
            // down to 0.
            window.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
            var grow = new ScaleTransform(.97, .97);
            card.RenderTransformOrigin = new Point(.5, .5);
            card.RenderTransform = grow;
            var duration = TimeSpan.FromMilliseconds(320);
            var settle = new DoubleAnimation(1, duration)
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            // One animation drives both axes, so the card grows evenly from 0.97 to 1 around its
            // centre.
            grow.BeginAnimation(ScaleTransform.ScaleXProperty, settle);
            grow.BeginAnimation(ScaleTransform.ScaleYProperty, settle);
            // The track is about 480 px wide (560 minus 80 of margins), so the bar travels from
            // fully hidden on the left to beyond the right edge at 500, repeating every 1.3 s.
            var move = new DoubleAnimation(-120, 500, TimeSpan.FromMilliseconds(1300))
            { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            shift.BeginAnimation(TranslateTransform.XProperty, move);
        };
        return window;
    }
}
