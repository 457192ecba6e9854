/*
 * Supporting types for the main window. The sign-in dialog moves between a connecting screen, the
 * provider screen, a pending screen and failure text, and its shared `cts` field tells the load
 * handler whether a sign-in is running. Scene cards and the about window keep their state in small
 * handler objects whose fields the owner fills in. A paginator wrapper stamps page numbers and a
 * title, and a custom element draws screenplay preview pages. A throttled memory trimmer and plain
 * data classes for crash recovery and the title page finish the file.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace ValvoLor;

public partial class MainWindow
{
    private sealed partial class SignInDialog
    {
        /// <summary>
        /// Replaces the dialog contents with a waiting screen; Window_Loaded uses it when no
        /// sign-in provider is enabled yet. The skip button has IsCancel set, so Escape closes the
        /// window as well as a click.
        /// </summary>
        internal void ShowConnecting()
        {
            body.Children.Clear();
            foot.Children.Clear();
            body.Children.Add(Heading("Войдите в ValvoLor"));
            body.Children.Add(Paragraph("Подключаемся к accounts.example…", 10));
            body.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Height = 4,
                Margin = new Thickness(0, 26, 0, 0)
            });

            var skip = new Button
            {
                Content = owner.TranslateUi("Продолжить без входа"),
                Padding = new Thickness(14, 8, 14, 8),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                IsCancel = true
            };
            skip.SetResourceReference(Control.ForegroundProperty, "Muted");
            skip.Click += (_, _) => window.Close();
            foot.Children.Add(skip);
        }

        /// <summary>
        /// Shown while the browser sign-in runs. Cancel only trips the token; LogIn's
        /// OperationCanceledException handler then restores the provider screen. `cts?.` is needed
        /// because LogIn's finally may already have nulled the field.
        /// </summary>
        internal void ShowPending(string provider)
        {
            body.Children.Clear();
            foot.Children.Clear();
            body.Children.Add(Heading(owner.TranslateUi("Вход через") + " " + provider));
            body.Children.Add(Paragraph("Мы открыли страницу входа в браузере. Завершите вход там — ValvoLor подхватит его сам.", 10));
            body.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Height = 4,
                Margin = new Thickness(0, 26, 0, 0)
            });

            var cancel = new Button
            {
                Content = owner.TranslateUi("Отмена"),
                Height = 40,
                MinWidth = 120,
                BorderThickness = new Thickness(1)
            };
            cancel.SetResourceReference(Control.BorderBrushProperty, "Line");
            cancel.Click += (_, _) => cts?.Cancel();
            foot.Children.Add(cancel);

            // Before the window has loaded, the new children appear without the entrance
            // animation.
            if (window.IsLoaded)
                owner.AnimateChildrenIn(body, 0, 50, 4);
        }

        /// <summary>
        /// Render rebuilds the normal screen first, so the user can pick a provider again, and the
        /// error text is appended below it.
        /// </summary>
        internal void ShowFailure(string message)
        {
            Render();
            TextBlock error = owner.UiText(message, 12.5, false, false);
            error.TextWrapping = TextWrapping.Wrap;
            error.Margin = new Thickness(0, 14, 0, 0);
            error.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
            body.Children.Add(error);
        }

        /// <summary>
        /// Runs two awaited steps in a fixed order: provider sign-in, then server registration. If
        /// either step throws, nothing is saved. The five-minute timeout raises
        /// OperationCanceledException just like the cancel button or closing the window, so a
        /// timeout also just returns to the sign-in screen. Exceptions that match none of the catch
        /// clauses are not handled here.
        /// </summary>
        internal async void LogIn(string provider, Func<CancellationToken, Task<AccountInfo>> signIn)
        {
            // Шаг 1: входим через провайдера.
            cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            ShowPending(provider);
            try
            {
                // Every cancel source is wired into this one token: the cancel button,
                // Window_Closed and the timeout.
                var info = await signIn(cts.Token);

                // Шаг 2: регистрируемся на сервере — это связь между входом и лицензией.
                await CloudAccount.RegisterAsync(info, cts.Token);

                // Reached only after registration succeeded, so a saved account has always been
                // registered with the server.
                Account.Save(info);
                // The plan is applied before the status text is built, so Usage.IsPro in the
                // message already reflects the server plan.
                Usage.ApplyServerPlan(CloudAccount.CachedPro(info));
                // The avatar sync is started but not awaited, so login completion does not wait on
                // it.
                _ = owner.SyncAvatarAsync();
                owner.UpdateAccountButton();
                window.Activate();
                window.Close();
                owner.SetSaveState($"{owner.TranslateUi("Вы вошли как")} {info.Display}{(Usage.IsPro ? " · ValvoLor Pro" : "")}", true);
                owner.HookPlanRefresh();
                // The promo dialog appears only for promo members whose paid plan is not active
                // yet.
                if (CloudAccount.PromoMember && !Usage.IsPro)
                    owner.ShowModernDialog(
                        owner.TranslateUi("Вы среди первых") + " " + CloudAccount.PromoTotal,
                        owner.TranslateUi("Месяц ValvoLor Pro будет включён в ближайшее время. Программа подхватит его сама — перезапускать ничего не нужно."),
                        MessageBoxButton.OK, MessageBoxImage.Information, null, null);
            }
            catch (OperationCanceledException)
            {
                // Человек сам отменил — просто возвращаем экран входа.
                if (window.IsVisible) Render();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                ShowFailure(owner.TranslateUi("Не удалось открыть браузер. Проверьте, что в Windows выбран браузер по умолчанию."));
            }
            catch (HttpRequestException)
            {
                ShowFailure(owner.TranslateUi("Нет связи с сервером входа. Проверьте интернет и попробуйте ещё раз."));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or JsonException
                                              or CryptographicException or KeyNotFoundException)
            {
                // Only these data, state and crypto errors are logged; their raw message is shown
                // as the failure text.
                Diagnostics.Log(ex);
                ShowFailure(ex.Message);
            }
            finally
            {
                // Nulling the field matters: Window_Loaded checks `cts == null` to know that no
                // sign-in is in progress.
                cts?.Dispose();
                cts = null;
            }
        }

        /// <summary>
        /// Closing the dialog aborts a running sign-in; when none is running, `cts` is null and
        /// nothing happens.
        /// </summary>
        internal void Window_Closed(object sender, EventArgs e)
        {
            cts?.Cancel();
        }

        /// <summary>
        /// Has two paths. If a provider is already enabled, it renders at once and fetches promo
        /// data only when PromoLeft is negative. Otherwise it shows the connecting screen,
        /// refreshes the auth configuration, fetches promo data and then renders. After each await,
        /// it renders only if the window is still visible and no sign-in has started, so a pending
        /// screen is never overwritten.
        /// </summary>
        internal async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (AuthConfig.AnyEnabled)
            {
                Render();
                if (CloudAccount.PromoLeft < 0)
                {
                    await CloudAccount.FetchPromoAsync(CancellationToken.None);
                    // A second render happens only when the fetch reports promo places left;
                    // otherwise the first screen stays.
                    if (window.IsVisible && cts == null && CloudAccount.PromoLeft > 0)
                        Render();
                }
                return;
            }

            ShowConnecting();
            await owner.RefreshAuthConfigAsync();
            await CloudAccount.FetchPromoAsync(CancellationToken.None);
            if (window.IsVisible && cts == null)
                Render();
        }
    }

    /// <summary>
    /// One instance per scene card. The owner fills the three fields before any handler fires, and
    /// each action selects this card's scene before calling the owner's parameterless scene
    /// commands.
    /// </summary>
    private sealed class SceneCardMenu
    {
        public MainWindow owner = null!;
        public SceneData scene = null!;
        public ContextMenu menu = null!;

        internal void Card_Click(object sender, RoutedEventArgs e)
        {
            owner.SelectScene(scene);
        }

        internal void Card_OpenEditor(object sender, MouseButtonEventArgs e)
        {
            // Marking the double-click handled stops it from bubbling to parent elements after the
            // editor opens.
            e.Handled = true;
            owner.SelectScene(scene);
            owner.EditScene_Click(owner, new RoutedEventArgs());
        }

        /// <summary>
        /// The click handler selects the scene before running the action, so the action methods
        /// below need not select it themselves.
        /// </summary>
        internal void AddItem(string label, Action action)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) =>
            {
                owner.SelectScene(scene);
                action();
            };
            menu.Items.Add(item);
        }

        internal void EditScene()
        {
            owner.EditScene_Click(owner, new RoutedEventArgs());
        }

        /// <summary>
        /// The offsets passed to MoveScene are -1 for up and 1 for down.
        /// </summary>
        internal void MoveUp()
        {
            owner.MoveScene(-1);
        }

        internal void MoveDown()
        {
            owner.MoveScene(1);
        }

        internal void DuplicateScene()
        {
            owner.DuplicateScene_Click(owner, new RoutedEventArgs());
        }

        internal void DeleteScene()
        {
            owner.DeleteScene_Click(owner, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Holds the about window's controls and click counter so its event handlers can reach them;
    /// the creator sets every field before the window is shown.
    /// </summary>
    private sealed class AboutWindowState
    {
        public FontFamily mono = null!;
        public int candyClicks;
        public MainWindow owner = null!;
        public Grid root = null!;
        public Window window = null!;
        public TextBlock presents = null!;
        public TextBlock title = null!;
        public TextBlock subtitle = null!;
        public TextBlock based = null!;
        public DockPanel corners = null!;
        public StackPanel news = null!;

        /// <summary>
        /// Every text uses the mono font, centred and wrapped, in fixed black rather than a theme
        /// resource; `top` becomes only the top margin.
        /// </summary>
        internal TextBlock Text(string text, double size, bool bold = false, bool italic = false, double top = 0)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = mono,
                FontSize = size,
                Foreground = Brushes.Black,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, top, 0, 0)
            };
        }

        /// <summary>
        /// Fires on every fifth click: clicks one to four return early, the fifth runs the effect
        /// and resets the counter, so the next effect needs five more clicks.
        /// </summary>
        internal void Candy_MouseDown(object sender, MouseButtonEventArgs e)
        {
            candyClicks++;
            if (candyClicks < 5)
                return;

            candyClicks = 0;
            owner.BrownieRain(root, "Версия с хрустящей корочкой!",
                "Каждая версия ValvoLor названа в честь сладости: 1.x — Amaretti, 2.1 — Brownie. Сверху корочка, внутри мягко — как у хорошей сцены: чёткая форма и живое чувство.");
        }

        internal void Close_Click(object sender, RoutedEventArgs e)
        {
            window.Close();
        }

        /// <summary>
        /// The about window closes first, then the other window opens; the update button does the
        /// same.
        /// </summary>
        internal void WhatsNew_Click(object sender, RoutedEventArgs e)
        {
            window.Close();
            owner.ShowWhatsNew("");
        }

        internal void Update_Click(object sender, RoutedEventArgs e)
        {
            window.Close();
            owner.ShowUpdateWindow(owner._availableUpdate);
        }

        /// <summary>
        /// Staggers the entrance. Presents starts at 120 ms, title at 300, subtitle at 560 (the
        /// title adds 260 instead of 180), based at 740 and corners at 920. The news children then
        /// start at 1100 ms, with 60 and 6 passed on to AnimateChildrenIn.
        /// </summary>
        internal void Window_Loaded(object sender, RoutedEventArgs e)
        {
            int delay = 120;
            foreach (FrameworkElement element in new FrameworkElement[] { presents, title, subtitle, based, corners })
            {
                owner.AnimateIn(element, delay, false);
                delay += ReferenceEquals(element, title) ? 260 : 180;
            }
            owner.AnimateChildrenIn(news, delay, 60, 6);
        }
    }
}

/// <summary>
/// Snapshot of an open project for recovery. SavedAt defaults to the creation time in UTC, and
/// Project starts as an empty ProjectData rather than null.
/// </summary>
public sealed class RecoverySession
{
    public string? FilePath { get; set; }
    public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.UtcNow;
    public ProjectData Project { get; set; } = new();
}

/// <summary>
/// Нумерация страниц: каждая страница перерисовывается заново с номером и заголовком.
/// </summary>
public sealed class NumberedPaginator : DocumentPaginator
{
    private readonly DocumentPaginator _inner;
    private readonly string _title;
    /// <summary>
    /// Pages with an index below this are returned untouched, and numbering restarts at 1 from this
    /// index; with a skip of 1, index 1 is stamped "1".
    /// </summary>
    private readonly int _skip;

    public NumberedPaginator(DocumentPaginator inner, string title, int skip = 0)
    {
        _inner = inner;
        _title = title;
        _skip = skip;
    }

    /// <summary>
    /// Count, size and source all delegate to the inner paginator, so the wrapper changes only how
    /// each page looks.
    /// </summary>
    public override bool IsPageCountValid => _inner.IsPageCountValid;
    public override int PageCount => _inner.PageCount;
    public override Size PageSize { get => _inner.PageSize; set => _inner.PageSize = value; }
    public override IDocumentPaginatorSource Source => _inner.Source;

    /// <summary>
    /// Paints the inner page's visual through a VisualBrush at natural size, anchored top-left, and
    /// then adds a second visual with the stamp. It is drawn in 10-point grey at x = 72, 35 units
    /// above the bottom. A title over 55 characters becomes its first 55 plus an ellipsis. Missing
    /// pages and skipped pages are returned unchanged.
    /// </summary>
    public override DocumentPage GetPage(int pageNumber)
    {
        var source = _inner.GetPage(pageNumber);
        if (source == DocumentPage.Missing || pageNumber < _skip)
            return source;

        var host = new ContainerVisual();
        var body = new DrawingVisual();
        using (var dc = body.RenderOpen())
        {
            var brush = new VisualBrush(source.Visual)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            dc.DrawRectangle(brush, null, new Rect(new Point(), source.Size));
        }
        host.Children.Add(body);

        var chrome = new DrawingVisual();
        using (var dc = chrome.RenderOpen())
        {
            // Заголовок режется до 55 символов, чтобы штамп не уезжал за поля.
            dc.DrawText(new FormattedText(
                    (pageNumber + 1 - _skip) + "  ·  " + (_title.Length > 55 ? _title[..55] + "…" : _title),
                    CultureInfo.GetCultureInfo("ru-RU"), FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 10, Brushes.Gray, 1d),
                new Point(72, source.Size.Height - 35));
        }
        host.Children.Add(chrome);

        // The inner page's size, bleed box and content box are kept, so the wrapped page prints
        // with the same layout.
        return new DocumentPage(host, source.Size, source.BleedBox, source.ContentBox);
    }
}

/// <summary>
/// Холст страницы превью прямо на WPF-визуальных примитивах.
/// </summary>
internal sealed class ScreenplayPreviewPage : FrameworkElement
{
    private readonly WriterPage _page;
    private readonly int _pageNumber;
    private readonly double _widthPts;
    private readonly double _heightPts;
    private readonly FontFamily _fontFamily;

    /// <summary>
    /// Both brushes are shared by every instance and frozen in the static constructor, which makes
    /// them read-only.
    /// </summary>
    private static readonly Pen PaperBorderPen = new(new SolidColorBrush(Color.FromRgb(210, 207, 199)), 1d);
    private static readonly Brush PageNumberBrush = new SolidColorBrush(Color.FromRgb(74, 74, 80));

    static ScreenplayPreviewPage()
    {
        ((Freezable)PaperBorderPen.Brush!).Freeze();
        ((Freezable)PaperBorderPen).Freeze();
        ((Freezable)PageNumberBrush).Freeze();
    }

    /// <summary>
    /// Page size arrives in points and is converted once with ScreenplayLayout.Pixels, giving the
    /// element a fixed width and height.
    /// </summary>
    public ScreenplayPreviewPage(WriterPage page, int pageNumber, double widthPts, double heightPts,
        FontFamily fontFamily)
    {
        _page = page;
        _pageNumber = pageNumber;
        _widthPts = widthPts;
        _heightPts = heightPts;
        _fontFamily = fontFamily;
        Width = ScreenplayLayout.Pixels(widthPts);
        Height = ScreenplayLayout.Pixels(heightPts);
        Margin = new Thickness(10, 0, 10, 22);
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
    }

    /// <summary>
    /// Draws the paper, the page number and each run directly. If GetDpi throws or returns a
    /// non-positive or non-finite value, text is formatted with a DPI scale of 1.25.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double width = Width;
        double height = Height;

        double pixelsPerDip;
        try
        {
            pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        }
        catch
        {
            pixelsPerDip = 1.25;
        }

        if (pixelsPerDip <= 0 || !double.IsFinite(pixelsPerDip))
            pixelsPerDip = 1.25;

        dc.DrawRoundedRectangle(Brushes.White, PaperBorderPen,
            new Rect(0, 0, width, height), 3, 3);

        var regular = new Typeface(_fontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, FontStretches.Normal);
        var bold = new Typeface(_fontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, FontStretches.Normal);
        var italic = new Typeface(_fontFamily, System.Windows.FontStyles.Italic, System.Windows.FontWeights.Normal, FontStretches.Normal);
        var boldItalic = new Typeface(_fontFamily, System.Windows.FontStyles.Italic, System.Windows.FontWeights.Bold, FontStretches.Normal);  

        // Номер страницы — у правого поля; обложка не нумеруется.
        if (!_page.Cover && _pageNumber > 0)
        {
            string numberText = _pageNumber + ".";
            var numberFormatted = new FormattedText(numberText, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, regular,
                16, PageNumberBrush, pixelsPerDip);
            // Approximates right alignment by assuming 7.2 points per character from a 72-point
            // right margin. Page 12 gives "12.", three characters, so the number starts at width
            // minus 93.6 points.
            double numberLeft = ScreenplayLayout.Pixels(_widthPts - 72 - numberText.Length * 7.2);
            double numberTop = ScreenplayLayout.Pixels(36);
            dc.DrawText(numberFormatted, new Point(numberLeft, numberTop));
        }

        // Y is converted to pixels once per line, while x stays in points and is converted at each
        // draw, because run widths from WriterPagination.Measure are added to it.
        foreach (PrintLine pl in _page.Lines)
        {
            double x = pl.X;
            double y = ScreenplayLayout.Pixels(pl.Y);
            foreach (PrintRun run in pl.Runs)
            {
                if (!string.IsNullOrEmpty(run.Text))
                {
                    // Chooses one of the four typefaces built above from the run's bold and italic
                    // flags.
                    var typeface = run.Bold && run.Italic ? boldItalic
                        : run.Bold ? bold : run.Italic ? italic : regular;
                    // Body text is shaped with the current UI culture, while the page number uses
                    // the invariant culture.
                    var text = new FormattedText(run.Text, CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, typeface, 16, Brushes.Black, pixelsPerDip);
                    if (run.Underline) 
                        text.SetTextDecorations(System.Windows.TextDecorations.Underline);

                    dc.DrawText(text, new Point(ScreenplayLayout.Pixels(x), y));
                }
                // The advance is added for every run, including runs skipped for empty text.
                x += WriterPagination.Measure(new[] { run });
            }
        }
    }
}

/// <summary>
/// Frees process memory on request, with a throttle, and reports the working-set size.
/// </summary>
public static class MemoryCare
{
    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(nint process);

    private static long _lastTrim;

    /// <summary>Собирает мусор и отдаёт системе рабочий набор — не чаще раза в 20 секунд.</summary>
    public static void Trim()
    {
        // TickCount64 counts milliseconds from system start, and `_lastTrim` starts at 0. The
        // first call therefore runs once the system has been up 20 seconds, and later calls run
        // only 20 seconds after the previous one.
        long now = Environment.TickCount64;
        if (now - _lastTrim < 20_000)
            return;
        // The timestamp is stored before the work, so a trim that fails still counts toward the
        // throttle.
        _lastTrim = now;

        try
        {
            // CompactOnce applies to the next blocking full collection only; the runtime then
            // resets it to the default.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();

            using var process = Process.GetCurrentProcess();
            // The result of EmptyWorkingSet is ignored; the catch below covers the DLL or entry
            // point being unavailable.
            EmptyWorkingSet(process.Handle);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Не выгрузилось — ну значит останется в памяти. Ничего страшного.
        }
    }

    /// <summary>
    /// Refresh is required because Process caches its counters. The byte count becomes megabytes,
    /// so 104,857,600 bytes gives 100. InvalidOperationException gives 0.
    /// </summary>
    public static double WorkingSetMb()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            process.Refresh();
            return process.WorkingSet64 / 1024d / 1024d;
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }
}

/// <summary>
/// Title page fields for the project. Enabled defaults to false and every text field to an empty
/// string, never null.
/// </summary>
public sealed class TitlePageData
{
    public bool Enabled { get; set; }
    public string Subtitle { get; set; } = "";
    public string Author { get; set; } = "";
    public string BasedOn { get; set; } = "";
    public string Draft { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Copyright { get; set; } = "";
}
