/*
 * Runs the editor's typewriter focus mode and the window's statistics, export and print commands.
 * ApplyTypewriterMode switches the mode, styles its buttons, fades the focus overlay in or out and
 * queues a layout pass. QueueTypewriterLayout merges requests into one Render-priority callback
 * that runs UpdateTypewriterOverlay. That method measures the caret, may set a scroll target for
 * TypewriterScrollTick to glide toward, and places the shades, current-line band, paragraph bar
 * and HUD label, skipping sub-pixel changes through cached values. The export and print paths call
 * CaptureCurrent before they read _project.
 */
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;

namespace ValvoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Can be called before the window is loaded: the animations and focus session then wait, and
    /// only the checked states, overlay visibility and geometry are applied.
    /// </summary>
    private void ApplyTypewriterMode(bool enabled, bool saveSetting = true)
    {
        _settings.Typewriter = enabled;
        TypewriterMenuItem.IsChecked = enabled;
        if (FullscreenTypewriterMenuItem is not null) FullscreenTypewriterMenuItem.IsChecked = enabled;
        if (ToolbarTypewriterButton is not null) {
            ToolbarTypewriterButton.Background = enabled ? ThemeBrush("Pressed") : Brushes.Transparent;
            ToolbarTypewriterButton.Foreground = ThemeBrush(enabled ? "Accent" : "PrimaryText");
            ToolbarTypewriterButton.FontWeight = enabled ? FontWeights.SemiBold : FontWeights.Normal;
        }
        if (FullscreenFocusQuickBtn is not null) {
            FullscreenFocusQuickBtn.Background = enabled ? ThemeBrush("Pressed") : Brushes.Transparent;
            FullscreenFocusQuickBtn.Foreground = ThemeBrush(enabled ? "Accent" : "PrimaryText");
        }
        UpdateTypewriterSoundButtonState();
        ResetFocusOverlayCache();
        if (enabled)
        {
            // Passing null removes any running opacity animation, for example an unfinished
            // fade-out, so the local value of 1 set next takes effect.
            TypewriterFocusOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            TypewriterFocusOverlay.Opacity = 1;
            TypewriterFocusOverlay.Visibility = Visibility.Visible;
            // The fade-in uses FillBehavior.Stop, so when it ends opacity falls back to the local
            // value of 1 set above.
            if (IsLoaded && SystemParameters.MenuAnimation)
                TypewriterFocusOverlay.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation
                    {
                        From = 0, To = 1,
                        Duration = TimeSpan.FromMilliseconds(360),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        FillBehavior = FillBehavior.Stop
                    });
            if (IsLoaded) StartFocusSession();
        }
        else
        {
            // NaN in _targetTypewriterScroll means no glide is pending, and TypewriterScrollTick
            // stops when it sees it.
            _typewriterScrollTimer.Stop();
            _targetTypewriterScroll = double.NaN;
            StopFocusSession();
            if (IsLoaded && SystemParameters.MenuAnimation && TypewriterFocusOverlay.Visibility == Visibility.Visible)
            {
                var fade = new DoubleAnimation
                {
                    From = 1, To = 0,
                    Duration = TimeSpan.FromMilliseconds(240),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                    FillBehavior = FillBehavior.Stop
                };
                // The mode may be turned back on during the 240 ms fade. Checking the setting
                // again keeps a re-enabled overlay from being collapsed when the old fade ends.
                fade.Completed += (_, _) => { if (!_settings.Typewriter) TypewriterFocusOverlay.Visibility = Visibility.Collapsed; };
                TypewriterFocusOverlay.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            else TypewriterFocusOverlay.Visibility = Visibility.Collapsed;
        }
        // Geometry is applied before the centering pass is queued, so the caret is measured
        // against the layout for the new mode.
        ApplyEditorGeometry();
        if (saveSetting) _settings.Save();
        if (enabled) QueueTypewriterLayout(true);
        QueueBlockMarginTag(GetKind(ScriptEditor.CaretPosition?.Paragraph));
    }
    /// <summary>
    /// Eases EditorScroll toward _targetTypewriterScroll, one step per timer tick, and stops the
    /// timer once the target is reached.
    /// </summary>
    private void TypewriterScrollTick(object sender, EventArgs e)
    {
        // Leaving the mode or the editor view, or clearing the target, ends the glide without
        // moving the view.
        if (!_settings.Typewriter || !IsLoaded || _view != "Editor" || double.IsNaN(_targetTypewriterScroll))
        {
            _typewriterScrollTimer.Stop();
            return;
        }

        double current = EditorScroll.VerticalOffset;
        double remaining = _targetTypewriterScroll - current;
        // Within 0.75 px the exponential approach would keep creeping, so the view snaps to the
        // target and the glide ends.
        if (Math.Abs(remaining) <= 0.75)
        {
            // The flag is raised only for the scroll call, and finally lowers it even if the call
            // throws.
            _isTypewriterScrolling = true;
            try { EditorScroll.ScrollToVerticalOffset(_targetTypewriterScroll); }
            finally { _isTypewriterScrolling = false; }
            _targetTypewriterScroll = double.NaN;
            _typewriterScrollTimer.Stop();
            _lastGlideTick = 0;
            UpdateTypewriterOverlay(false);
            return;
        }

        long now = Environment.TickCount64;
        // The first tick assumes 16 ms. Later gaps are clamped to 1–64 ms, so a stalled frame
        // cannot overshoot in a single step.
        double deltaMs = _lastGlideTick == 0 ? 16 : Math.Clamp(now - _lastGlideTick, 1, 64);
        _lastGlideTick = now;
        const double timeConstantMs = 70.0;
        // Frame-rate independent smoothing: with 100 px remaining and 16 ms elapsed, 1 −
        // e^(−16/70) ≈ 0.204, so the view moves about 20 px. A 64 ms gap moves it about 60 px.
        double next = current + remaining * (1.0 - Math.Exp(-deltaMs / timeConstantMs));
        _isTypewriterScrolling = true;
        try { EditorScroll.ScrollToVerticalOffset(next); }
        finally { _isTypewriterScrolling = false; }
        UpdateTypewriterOverlay(false);
    }
    /// <summary>
    /// Any number of calls before the callback runs produce one overlay update. Centering is
    /// requested if any of the calls asked for it.
    /// </summary>
    private void QueueTypewriterLayout(bool centerCaret)
    {
        if (!_settings.Typewriter || !IsLoaded || _view != "Editor" || _current is null) return;
        _typewriterNeedsCenter |= centerCaret;
        if (_typewriterQueued) return;
        _typewriterQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            // The pending flag is cleared before the update runs, so a request made during the
            // update schedules a fresh pass.
            _typewriterQueued = false;
            bool center = _typewriterNeedsCenter;
            _typewriterNeedsCenter = false;
            UpdateTypewriterOverlay(center);
        });
    }
    /// <summary>
    /// Positions the overlay from the caret's on-screen rectangle. When centerCaret is set and the
    /// caret has moved, it first scrolls or glides so the caret line sits near the upper middle of
    /// the viewport.
    /// </summary>
    private void UpdateTypewriterOverlay(bool centerCaret)
    {
        // Overlays shorter than 20 px are skipped, since the bands would have no room.
        if (!_settings.Typewriter || !IsLoaded || _view != "Editor" || TypewriterFocusOverlay.ActualHeight < 20 ||
            ScriptEditor.CaretPosition is null) return;
        // TranslatePoint and the character-rect calls can throw InvalidOperationException, for
        // example when elements are detached. The update is then dropped for this pass.
        try
        {
            // At the end of content the forward rectangle can be empty, so the backward side of
            // the caret is tried next.
            Rect caret = ScriptEditor.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
            if (caret.IsEmpty) caret = ScriptEditor.CaretPosition.GetCharacterRect(LogicalDirection.Backward);
            if (caret.IsEmpty) return;

            Point local = ScriptEditor.TranslatePoint(new Point(caret.X, caret.Y), TypewriterFocusOverlay);
            Point paper = EditorPaper.TranslatePoint(new Point(0, 0), TypewriterFocusOverlay);
            // Caret Y relative to the paper's top, so scrolling alone does not change it.
            double caretDocY = Math.Round(local.Y - paper.Y);
            // Movement under 4 px counts as no movement, so small layout jitter does not trigger
            // recentering.
            bool caretMoved = double.IsNaN(_lastCaretDocY) || Math.Abs(caretDocY - _lastCaretDocY) >= 4.0;
            if (centerCaret && caretMoved && EditorScroll.ViewportHeight > 0)
            {
                _lastCaretDocY = caretDocY;
                Point inScroller = ScriptEditor.TranslatePoint(new Point(caret.X, caret.Y), EditorScroll);
                const double lineFocusRatio = 0.44;
                // Example: a 600 px viewport puts the focus line at 264 px from its top.
                double target = EditorScroll.ViewportHeight * lineFocusRatio;
                // A zero-height or NaN caret rectangle falls back to 20 px scaled by zoom.
                double caretHeight = double.IsFinite(caret.Height) && caret.Height > 4 ? caret.Height : 20 * _zoom;
                // Example: offset 1000, caret at 500 px in the viewport and height 20 give 1000 +
                // 500 + 10 − 264 = 1246, clamped to 0..ScrollableHeight.
                double desired = Math.Clamp(
                    EditorScroll.VerticalOffset + inScroller.Y + caretHeight * 0.5 - target,
                    0,
                    EditorScroll.ScrollableHeight);
                // Corrections of 2.5 px or less are ignored to avoid constant tiny scrolls.
                if (Math.Abs(desired - EditorScroll.VerticalOffset) > 2.5)
                {
                    // Distances under 340 px glide when system animations are on. Longer ones, or
                    // any distance with animations off, jump at once.
                    if (SystemParameters.MenuAnimation && Math.Abs(desired - EditorScroll.VerticalOffset) < 340)
                    {
                        _targetTypewriterScroll = desired;
                        // A glide that is already running keeps its tick timestamp and simply
                        // heads for the new target.
                        if (!_typewriterScrollTimer.IsEnabled)
                        {
                            _lastGlideTick = 0;
                            _typewriterScrollTimer.Start();
                        }
                    }
                    else
                    {
                        _typewriterScrollTimer.Stop();
                        _targetTypewriterScroll = double.NaN;
                        _isTypewriterScrolling = true;
                        try { EditorScroll.ScrollToVerticalOffset(desired); }
                        finally { _isTypewriterScrolling = false; }
                        // Positions are read again after the jump, so the bands below are placed
                        // from post-scroll values.
                        local = ScriptEditor.TranslatePoint(new Point(caret.X, caret.Y), TypewriterFocusOverlay);
                        paper = EditorPaper.TranslatePoint(new Point(0, 0), TypewriterFocusOverlay);
                    }
                }
            }
            else if (double.IsNaN(_lastCaretDocY))
                _lastCaretDocY = caretDocY;
            double overlayHeight = TypewriterFocusOverlay.ActualHeight;
            double overlayWidth = TypewriterFocusOverlay.ActualWidth;
            // The active area is the paper inset by 1 px on each side and clamped to the overlay.
            // Right and bottom cannot fall below left and top.
            double activeLeft = Math.Round(Math.Clamp(paper.X + 1, 0, overlayWidth));
            double activeRight = Math.Round(Math.Clamp(paper.X + EditorPaper.ActualWidth - 1, activeLeft, overlayWidth));
            double activeWidth = Math.Max(0, activeRight - activeLeft);
            double activeTop = Math.Round(Math.Clamp(paper.Y + 1, 0, overlayHeight));
            double activeBottom = Math.Round(Math.Clamp(paper.Y + EditorPaper.ActualHeight - 1, activeTop, overlayHeight));
            double caretH = double.IsFinite(caret.Height) && caret.Height > 4 ? caret.Height : 20 * _zoom;
            double caretCenter = local.Y + caretH * 0.5;
            double lineH = Math.Max(caretH, ScreenplayLayout.Pixels(ScreenplayLayout.LinePoints) * _zoom);
            // Half-height of the focus band. Example: line height 20 at zoom 1 gives 10 + max(7,
            // 9) = 19. It is never below 15.
            double focusHalf = Math.Ceiling(Math.Max(15, lineH * 0.5 + Math.Max(7, 9 * _zoom)));
            // The band is clamped into the paper area, so near the page edges it shrinks rather
            // than spilling outside.
            double focusTop = Math.Floor(Math.Clamp(caretCenter - focusHalf, activeTop, activeBottom));
            double focusBottom = Math.Ceiling(Math.Clamp(caretCenter + focusHalf, focusTop, activeBottom));
            double focusHeight = Math.Max(0, focusBottom - focusTop);
            double topShadeHeight = Math.Max(0, focusTop - activeTop);
            double bottomShadeHeight = Math.Max(0, activeBottom - focusBottom);

            // Element properties are written only when a value changes by at least 1 px, so
            // repeated calls during a glide cause no layout work while the geometry holds still.
            if (Math.Abs(activeLeft - _cachedPaperLeft) >= 1.0 || Math.Abs(activeWidth - _cachedPaperWidth) >= 1.0)
            {
                _cachedPaperLeft = activeLeft;
                _cachedPaperWidth = activeWidth;
                TypewriterShadeTop.Width = activeWidth;
                Canvas.SetLeft(TypewriterShadeTop, activeLeft);
                TypewriterShadeBottom.Width = activeWidth;
                Canvas.SetLeft(TypewriterShadeBottom, activeLeft);
                TypewriterCurrentLine.Width = activeWidth;
                Canvas.SetLeft(TypewriterCurrentLine, activeLeft);
            }
            if (Math.Abs(activeTop - _cachedPaperTop) >= 1.0 || Math.Abs(topShadeHeight - _cachedTopHeight) >= 1.0)
            {
                _cachedPaperTop = activeTop;
                _cachedTopHeight = topShadeHeight;
                TypewriterShadeTop.Height = topShadeHeight;
                Canvas.SetTop(TypewriterShadeTop, activeTop);
                // A shade thinner than half a pixel is collapsed, not drawn as a hairline.
                Visibility topShadeVisibility = topShadeHeight > 0.5 ? Visibility.Visible : Visibility.Collapsed;
                if (TypewriterShadeTop.Visibility != topShadeVisibility) TypewriterShadeTop.Visibility = topShadeVisibility;
            }
            if (Math.Abs(focusBottom - _cachedBotTop) >= 1.0 || Math.Abs(bottomShadeHeight - _cachedBotHeight) >= 1.0)
            {
                _cachedBotTop = focusBottom;
                _cachedBotHeight = bottomShadeHeight;
                TypewriterShadeBottom.Height = bottomShadeHeight;
                Canvas.SetTop(TypewriterShadeBottom, focusBottom);
                Visibility bottomShadeVisibility = bottomShadeHeight > 0.5 ? Visibility.Visible : Visibility.Collapsed;
                if (TypewriterShadeBottom.Visibility != bottomShadeVisibility) TypewriterShadeBottom.Visibility = bottomShadeVisibility;
            }
            // The current-line band is shown only when it is at least 8 px tall and the paper is
            // wider than 40 px.
            Visibility currentLineVisibility = focusHeight >= 8 && activeWidth > 40
                ? Visibility.Visible : Visibility.Collapsed;
            if (TypewriterCurrentLine.Visibility != currentLineVisibility) TypewriterCurrentLine.Visibility = currentLineVisibility;
            if (currentLineVisibility == Visibility.Visible)
            {
                if (Math.Abs(focusTop - _cachedLineTop) >= 1.0 || Math.Abs(focusHeight - _cachedLineHeight) >= 1.0)
                {
                    _cachedLineTop = focusTop;
                    _cachedLineHeight = focusHeight;
                    TypewriterCurrentLine.Height = focusHeight;
                    Canvas.SetTop(TypewriterCurrentLine, focusTop);
                }
            }
            Paragraph caretParagraph = ScriptEditor.CaretPosition?.Paragraph;
            if (TypewriterParagraphBar is not null && caretParagraph is not null && currentLineVisibility == Visibility.Visible)
            {
                // Paragraph start and end rectangles are measured again only when the paragraph,
                // script revision, zoom or editor width changes.
                if (!ReferenceEquals(caretParagraph, _focusParaRef) ||
                    _focusParaRevision != _scriptRevision ||
                    _focusParaZoom != _zoom ||
                    _focusParaWidth != ScriptEditor.ActualWidth)
                {
                    _focusParaStart = caretParagraph.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                    _focusParaEnd = caretParagraph.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
                    _focusParaRef = caretParagraph;
                    _focusParaRevision = _scriptRevision;
                    _focusParaZoom = _zoom;
                    _focusParaWidth = ScriptEditor.ActualWidth;
                }
                Rect rStart = _focusParaStart;
                Rect rEnd = _focusParaEnd;
                // The bar marks only paragraphs spanning more than about 1.45 caret lines. With a
                // 20 px caret, the paragraph must be over 29 px tall.
                if (!rStart.IsEmpty && !rEnd.IsEmpty && rEnd.Bottom - rStart.Top > caretH * 1.45)
                {
                    const double padY = 2.0;
                    Point startPoint = ScriptEditor.TranslatePoint(new Point(0, rStart.Top), TypewriterFocusOverlay);
                    Point endPoint = ScriptEditor.TranslatePoint(new Point(0, rEnd.Bottom), TypewriterFocusOverlay);
                    double top = Math.Round(Math.Clamp(startPoint.Y - padY, activeTop, activeBottom));
                    double bottom = Math.Round(Math.Clamp(endPoint.Y + padY, top, activeBottom));
                    double height = Math.Max(0, bottom - top);
                    if (height >= 12)
                    {
                        // The bar sits inside the paper's left edge, max(8, 28 × zoom) px in: 28
                        // px at zoom 1, and 8 px at zoom 0.25.
                        double left = Math.Round(activeLeft + Math.Max(8, 28 * _zoom));
                        if (TypewriterParagraphBar.Visibility != Visibility.Visible) TypewriterParagraphBar.Visibility = Visibility.Visible;
                        if (Math.Abs(left - _cachedParaLeft) >= 1.0 || Math.Abs(top - _cachedParaTop) >= 1.0 || Math.Abs(height - _cachedParaHeight) >= 1.0)
                        {
                            _cachedParaLeft = left;
                            _cachedParaTop = top;
                            _cachedParaHeight = height;
                            TypewriterParagraphBar.Height = height;
                            Canvas.SetLeft(TypewriterParagraphBar, left);
                            Canvas.SetTop(TypewriterParagraphBar, top);
                        }
                    }
                    else if (TypewriterParagraphBar.Visibility != Visibility.Collapsed) TypewriterParagraphBar.Visibility = Visibility.Collapsed;
                }
                else if (TypewriterParagraphBar.Visibility != Visibility.Collapsed) TypewriterParagraphBar.Visibility = Visibility.Collapsed;
            }
            if (TypewriterHudDetail is not null)
            {
                // A localized label for the caret paragraph's block kind. Any kind not listed
                // falls back to the last label.
                string detail = GetKind(caretParagraph) switch
                {
                    BlockKind.Heading => "Место действия",
                    BlockKind.Character => "Персонаж",
                    BlockKind.Dialogue => "Диалог",
                    BlockKind.Parenthetical => "Ремарка",
                    BlockKind.Transition => "Переход",
                    BlockKind.Shot => "План / кадр",
                    _ => "Действие"
                };
                string newHud = " · " + detail;
                // Ordinal comparison skips reassigning unchanged text on every pass.
                if (!string.Equals(_cachedHudText, newHud, StringComparison.Ordinal))
                {
                    _cachedHudText = newHud;
                    TypewriterHudDetail.Text = newHud;
                }
            }
        }
        catch (InvalidOperationException) { }
    }
    /// <summary>
    /// Saves the project's statistics as CSV. A byte-order mark is prepended so spreadsheet
    /// programs read the text as UTF-8.
    /// </summary>
    private void ExportStats_Click(object sender, RoutedEventArgs e)
    {
        CaptureCurrent();
        var dialog = new SaveFileDialog { Filter = "Таблица CSV (*.csv)|*.csv", DefaultExt = ".csv", FileName = CleanName(_project.Title) + "_statistics.csv" };
        if (dialog.ShowDialog(this) != true) return;
        RunSafely("Статистика", () => ProjectStorage.AtomicWrite(dialog.FileName, "\uFEFF" + WriterAnalysis.Csv(_project), false));
    }
    /// <summary>
    /// The filter is built from the extension: ".pdf" becomes "PDF (*.pdf)|*.pdf", since [1..]
    /// drops the dot.
    /// </summary>
    private void ExportOne(string extension, Window owner)
    {
        if (!EnsureCanExport()) return;
        var dialog = new SaveFileDialog { Filter = $"{extension[1..].ToUpperInvariant()} (*{extension})|*{extension}", DefaultExt = extension, AddExtension = true, FileName = CleanName(_project.Title) + extension };
        if (dialog.ShowDialog(owner) != true) return;
        // The editor is captured inside RunSafely, after the dialog closes, so the export holds
        // the text as it stands at that moment.
        RunSafely("Экспорт", () => { CaptureCurrent(); ExportService.Write(dialog.FileName, _project); CountExport(); Info("Экспорт сохранён:\n" + dialog.FileName); });
    }
    private void ExportAll(Window owner)
    {
        if (!EnsureCanExport()) return;
        var dialog = new OpenFolderDialog { Title = "Куда сохранить набор из 9 форматов?" };
        if (dialog.ShowDialog(owner) != true) return;
        RunSafely("Экспорт всех форматов", () =>
        {
            CaptureCurrent();
            // A serialize/deserialize round trip gives a separate copy, so every format is written
            // from the same project state.
            var snapshot = ProjectStorage.Deserialize(ProjectStorage.Serialize(_project));
            // A timestamp plus four hex characters of a new GUID keeps two exports made in the
            // same second from sharing a folder.
            string folder = Path.Combine(dialog.FolderName, CleanName(_project.Title) + "_export_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..4]);
            Directory.CreateDirectory(folder);
            // If any format fails, the partial folder is deleted and the exception is rethrown for
            // RunSafely to report.
            try
            {
                foreach (string extension in ExportExtensions)
                    ExportService.Write(Path.Combine(folder, CleanName(snapshot.Title) + extension), snapshot);
            }
            catch { Directory.Delete(folder, true); throw; }
            CountExport();
            Info("Сохранено 9 форматов:\n" + folder);
        });
    }
    /// <summary>
    /// Builds a printable document from the pagination layout. Coordinates are layout units turned
    /// into WPF pixels through ScreenplayLayout.Pixels.
    /// </summary>
    private FixedDocument FixedPrintDocument()
    {
        CaptureCurrent();
        var layout = WriterPagination.Layout(_project);
        var doc = new FixedDocument();
        int screenplayPage = 0;
        foreach (var page in layout.Pages)
        {
            var fixedPage = new FixedPage { Width = ScreenplayLayout.Pixels(layout.Width), Height = ScreenplayLayout.Pixels(layout.Height), Background = Brushes.White };
            // Cover pages are neither numbered nor counted, so the first script page after the
            // cover is "1.".
            if (!page.Cover)
            {
                screenplayPage++;
                string number = screenplayPage + ".";
                // The number is right-aligned by estimating 7.2 units per character. "12." is 3
                // characters, so x = width − 72 − 21.6.
                Text(number, layout.Width - 72 - number.Length * 7.2, 36, false, false, false);
            }
            foreach (var line in page.Lines)
            {
                double x = line.X;
                foreach (var run in line.Runs)
                {
                    Text(run.Text, x, line.Y, run.Bold, run.Italic, run.Underline);
                    // Runs of one line are laid end to end, each starting where the measured width
                    // of the previous one ends.
                    x += WriterPagination.Measure([run]);
                }
            }
            // Local function closes over fixedPage, so each label lands on the page currently
            // being built.
            void Text(string value, double x, double y, bool bold, bool italic, bool underline)
            {
                var label = new TextBlock { Text = value, FontFamily = new FontFamily(ScreenplayLayout.FontFamily), FontSize = ScreenplayLayout.Pixels(ScreenplayLayout.FontPoints), LineHeight = ScreenplayLayout.Pixels(WriterPagination.LineHeight), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = italic ? FontStyles.Italic : FontStyles.Normal, TextDecorations = underline ? TextDecorations.Underline : null, Foreground = Brushes.Black, Background = Brushes.Transparent };
                TextOptions.SetTextFormattingMode(label, TextFormattingMode.Display);
                // Measured against the page width with unlimited height before the label is
                // positioned and added.
                label.Measure(new Size(fixedPage.Width, double.PositiveInfinity));
                FixedPage.SetLeft(label, ScreenplayLayout.Pixels(x)); FixedPage.SetTop(label, ScreenplayLayout.Pixels(y)); fixedPage.Children.Add(label);
            }
            // PageContent takes its FixedPage through IAddChild, then joins the document's pages.
            var content = new PageContent(); ((System.Windows.Markup.IAddChild)content).AddChild(fixedPage); doc.Pages.Add(content);
        }
        return doc;
    }
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCanExport()) return;
        RunSafely("Печать", () =>
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            // The paper size follows the project setting. Failures while setting it are ignored,
            // and the printer's default size stays in place.
            try { if (dialog.PrintTicket is not null) dialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(_project.PaperSize == "Letter" ? System.Printing.PageMediaSizeName.NorthAmericaLetter : System.Printing.PageMediaSizeName.ISOA4); } catch { }
            // The document is built only after the user confirms the dialog, and the export
            // counter rises only then.
            if (dialog.ShowDialog() == true) { dialog.PrintDocument(FixedPrintDocument().DocumentPaginator, _project.Title); CountExport(); }
        });
    }
    /// <summary>
    /// Brushes are cached per hex string and frozen, which makes them read-only and usable from any
    /// thread. The same string always returns the same instance.
    /// </summary>
    private static Brush HexBrush(string hex)
    {
        if (BrushCache.TryGetValue(hex, out var cached)) return cached;
        var brush = (Brush)new BrushConverter().ConvertFromString(hex)!; brush.Freeze(); BrushCache[hex] = brush; return brush;
    }
}
