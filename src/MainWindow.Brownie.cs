/*
 * Adds playful and editing touches to the main window. BakeBrownie shows a modal dialog with a
 * three-second progress bar. If the bar fills before the dialog closes, BrownieRain covers
 * ShellGrid with falling brownie shapes built by Brownie and a message card, then removes the
 * overlay after about five and a half seconds. InitializeEditorTouches turns a typed straight
 * double quote into an opening or closing guillemet. MoveCurrentParagraph swaps the caret's
 * paragraph with its neighbour and keeps the caret's place, and the two click handlers open the
 * exchange view in import or export mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ValvoLor;

public partial class MainWindow {
    private void BrownieRain(Grid host, string title, string text) {
        // The "brownie" tag marks the overlay, so a call made while one is still on screen does
        // nothing instead of stacking a second layer.
        if (host.Children.OfType<Canvas>().Any(c => Equals(c.Tag, "brownie"))) return;
        var layer = new Canvas { IsHitTestVisible = false, ClipToBounds = true, Tag = "brownie" };
        // The layer spans every row and column (at least one of each) and sits at z-index 999, so
        // it covers the whole host. Hit testing is off, so clicks still reach the controls beneath
        // it.
        Grid.SetRowSpan(layer, Math.Max(1, host.RowDefinitions.Count));
        Grid.SetColumnSpan(layer, Math.Max(1, host.ColumnDefinitions.Count));
        Panel.SetZIndex(layer, 999);
        host.Children.Add(layer);
        // The floors of 240 keep positions usable before layout has given the host a real size.
        double width = Math.Max(240, host.ActualWidth), height = Math.Max(240, host.ActualHeight);
        var rng = new Random();
        // One piece falls per 26 pixels of width, clamped to 24–48; a width of 1000 gives 38. With
        // the system's menu animation setting off, no pieces fall but the card still appears.
        int count = SystemParameters.MenuAnimation ? (int)Math.Clamp(width / 26, 24, 48) : 0;
        for (int i = 0; i < count; i++) {
            // Pieces are 24 to 41 pixels wide.
            double size = 24 + rng.Next(18);
            var piece = Brownie(rng, size);
            double angle = rng.Next(-40, 40);
            var rot = new RotateTransform(angle);
            piece.RenderTransformOrigin = new Point(.5, .5); piece.RenderTransform = rot;
            // The left position keeps the whole piece inside the width.
            Canvas.SetLeft(piece, rng.NextDouble() * (width - size)); Canvas.SetTop(piece, -60);
            layer.Children.Add(piece);
            var duration = TimeSpan.FromMilliseconds(1700 + rng.Next(1600)); var delay = TimeSpan.FromMilliseconds(rng.Next(1400));
            // The animation's From value overrides the -60 set above: each piece starts 60 to 179
            // pixels above the top and falls to 40 below the bottom. It speeds up quadratically
            // over 1.7–3.3 seconds, after a delay of up to 1.4 seconds.
            var fall = new DoubleAnimation(-60 - rng.Next(120), height + 40, duration) { BeginTime = delay,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            Timeline.SetDesiredFrameRate(fall, 60);
            piece.BeginAnimation(Canvas.TopProperty, fall);
            // Each piece spins up to about 200 degrees either way, on the same delay and duration
            // as its fall.
            rot.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(angle, angle + rng.Next(-200, 200), duration) { BeginTime = delay });
        }
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = TranslateUi(title), FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
            FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = TranslateUi(text), FontSize = 13.5, LineHeight = 20, Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromArgb(238, 255, 255, 255)) });
        // The card is at most 400 wide and always 40 narrower than the area. It is centred
        // horizontally, with its top at 32% of the height.
        double cardW = Math.Min(400, width - 40);
        var card = new Border { Width = cardW, Padding = new Thickness(24, 20, 24, 22), CornerRadius = new CornerRadius(18),
            Child = body, Background = BrownieCard,
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Direction = 270, Opacity = .30 },
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = new ScaleTransform(.85, .85), Opacity = 0 };
        UseTextFont(card);
        Canvas.SetLeft(card, (width - cardW) / 2); Canvas.SetTop(card, height * 0.32);
        layer.Children.Add(card);
        var pop = TimeSpan.FromMilliseconds(380);
        // After 300 ms the card grows from 85% to full size with a slight overshoot while fading
        // in.
        var popIn = new DoubleAnimation(1, pop) { BeginTime = TimeSpan.FromMilliseconds(300), EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .4 } };
        var scale = (ScaleTransform)card.RenderTransform;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, popIn); scale.BeginAnimation(ScaleTransform.ScaleYProperty, popIn);
        card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)) { BeginTime = TimeSpan.FromMilliseconds(300) });
        // The timer fires once: its tick stops it, then fades the whole layer over 400 ms before
        // tearing it down. Removing the layer frees the tag check, so a later call can start a new
        // rain.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5.5) };
        timer.Tick += (_, _) => { timer.Stop();
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400)); fade.Completed += (_, _) => {
                // Passing null detaches each piece's running Top animation before the pieces are
                // cleared.
                foreach (UIElement piece in layer.Children) piece.BeginAnimation(Canvas.TopProperty, null);
                layer.Children.Clear(); host.Children.Remove(layer); };
            layer.BeginAnimation(UIElement.OpacityProperty, fade); };
        timer.Start();
    }

    /// <summary>
    /// Matches any entry of BrownieWords anywhere in the query, ignoring case; an empty list never
    /// matches.
    /// </summary>
    private static bool IsBrownieQuery(string query) => BrownieWords.Any(w => query.Contains(w, StringComparison.OrdinalIgnoreCase));

    // One falling piece: the crumb, a crust on top and a few nuts.
    private static FrameworkElement Brownie(Random rng, double size) {
        // A piece is 80% as tall as it is wide. The crust covers the top 24%, and both corner
        // radii scale with size.
        var piece = new Grid { Width = size, Height = size * .8 };
        piece.Children.Add(new Border { CornerRadius = new CornerRadius(size * .14), Background = BrownieBody });
        piece.Children.Add(new Border { Height = size * .24, VerticalAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(size * .14, size * .14, 0, 0), Background = BrownieCrust });
        var nuts = new Canvas();
        for (int i = 0; i < 3; i++) {
            var nut = new System.Windows.Shapes.Ellipse { Width = size * .14, Height = size * .1, Fill = BrownieNut };
            // Nuts land in the left 80% of the width, 30% to 70% of size from the top, which is
            // the lower part of the shorter piece.
            Canvas.SetLeft(nut, rng.NextDouble() * size * .8); Canvas.SetTop(nut, size * (.3 + rng.NextDouble() * .4));
            nuts.Children.Add(nut);
        }
        piece.Children.Add(nuts);
        return piece;
    }

    private void BakeBrownie() {
        var dialog = NewToolWindow("Брауни", 420, 250); dialog.ResizeMode = ResizeMode.NoResize;
        var body = new StackPanel { Margin = new Thickness(30, 26, 30, 24) };
        var big = UiText(TranslateUi("Печём брауни…"), 20, bold: true); body.Children.Add(big);
        var note = UiText(TranslateUi("180 °C, без сахарной пудры. Сценарий подождёт."), 13, muted: true); note.Margin = new Thickness(0,6,0,18); body.Children.Add(note);
        var bar = new ProgressBar { Height = 10, Maximum = 1 }; body.Children.Add(bar);
        var time = UiText("0:03", 12, muted: true); time.Margin = new Thickness(0, 8, 0, 0); body.Children.Add(time);
        dialog.Content = body;
        // Progress comes from elapsed wall-clock time, not tick counts, so late ticks don't
        // stretch the three seconds.
        var started = DateTime.Now;
        var tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        tick.Tick += (_, _) => {
            double progress = Math.Min(1, (DateTime.Now - started).TotalSeconds / 3.0);
            // Countdown example: at progress 0.5, ceiling(3 − 1.5) = 2 shows "0:02"; it reaches
            // "0:00" when full.
            bar.Value = progress; time.Text = "0:0" + Math.Max(0, (int)Math.Ceiling(3 - progress * 3));
            if (progress >= 1) { tick.Stop(); dialog.Close(); } };
        // Closing early also stops the timer. Rain only follows when the bar actually reached 1.
        dialog.Closed += (_, _) => { tick.Stop();
            if (bar.Value >= 1 && ShellGrid is not null) BrownieRain(ShellGrid, "Брауни готов!",
                "Сверху хрустящая корочка, внутри мягко — как у хорошей сцены. Можно писать дальше: третий акт сам себя не допишет."); };
        // The timer starts on Loaded, so the three seconds count from when the dialog appears;
        // ShowDialog blocks until it closes.
        dialog.Loaded += (_, _) => tick.Start(); dialog.ShowDialog();
    }

    private void InitializeEditorTouches() {
        ScriptEditor.PreviewTextInput += (_, e) => {
            // Only a single straight double quote is replaced, and only when input is unhandled,
            // auto-format is on, no load is running and nothing is selected.
            if (e.Handled || e.Text != "\"" || !_settings.AutoFormat || _loading || !ScriptEditor.Selection.IsEmpty) return;
            var p = ScriptEditor.CaretPosition?.Paragraph; if (p is null) return;
            // At the start of a paragraph the previous character counts as a space.
            string before = new TextRange(p.ContentStart, ScriptEditor.CaretPosition).Text; char prev = before.Length > 0 ? before[^1] : ' ';
            // A quote after whitespace, a bracket, a slash, a hyphen, a dash or an opening
            // guillemet opens; anything else closes, so after a letter it becomes the closing
            // mark.
            bool open = char.IsWhiteSpace(prev) || prev is '(' or '/' or '-' or '«' or '[' or '–' or '—';
            ScriptEditor.Selection.Text = open ? "«" : "»";
            // Moving the caret past the inserted mark and marking the event handled keeps the
            // straight quote from also being typed.
            ScriptEditor.CaretPosition = ScriptEditor.Selection.End;
            e.Handled = true;
        };
    }

    private void MoveCurrentParagraph(int direction) {
        if (_loading || _current is null || BlockedByEditLock()) return;
        var para = ScriptEditor.CaretPosition?.Paragraph;
        // Only top-level paragraphs whose parent is the FlowDocument move; paragraphs inside lists
        // or tables stay put.
        if (para?.Parent is not FlowDocument document) return;
        var other = direction < 0 ? para.PreviousBlock : para.NextBlock;
        if (other is null) return;
        PauseTimeline();
        // State is captured and history recorded before the blocks change.
        CloseHeadingHints(); CaptureCurrent(); RecordHistory();
        // The caret's offset within the paragraph is kept so it lands at the same spot after the
        // move. If that offset no longer resolves, the caret goes to the paragraph's end.
        int offset = para.ContentStart.GetOffsetToPosition(ScriptEditor.CaretPosition);
        var blocks = ScriptEditor.Document.Blocks;
        // _autoFormatting stays raised while the blocks are removed and reinserted. The finally
        // restores its earlier value even if a step throws.
        bool wasFormatting = _autoFormatting; _autoFormatting = true;
        try {
            blocks.Remove(para);
            if (direction < 0) blocks.InsertBefore(other, para);
            else blocks.InsertAfter(other, para);
            ScriptEditor.CaretPosition = para.ContentStart.GetPositionAtOffset(Math.Max(0, offset)) ?? para.ContentEnd;
        } finally {
            _autoFormatting = wasFormatting;
        }
        _editorChanged = true; MarkDirty();
        SyncBlockType(); QueueBlockMarginTag(GetKind(para)); QueueTypewriterLayout(false); ScriptEditor.Focus();
    }

    /// <summary>
    /// Both buttons share OpenExchange and differ only in the importMode flag.
    /// </summary>
    private void ImportCenter_Click(object sender, RoutedEventArgs e) => OpenExchange(importMode: true);
    private void Export_Click(object sender, RoutedEventArgs e) => OpenExchange(importMode: false);
}
