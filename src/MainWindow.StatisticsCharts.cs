/*
 * Builds the statistics page's charts: a per-scene duration curve with clickable points, a
 * four-act ring with a legend, and a saved-words progress graph. RenderStatisticsCharts sums
 * timings per scene and derives act totals, then adds a two-column grid of cards to StatsContent,
 * while RenderStatisticsActivity adds its own card. Graphs are drawn only from SizeChanged
 * handlers, because layout depends on ActualWidth. The entry animation is a clip rectangle whose
 * width is ActualWidth times a captured reveal fraction; the resize handler and the StatAnimate
 * callback share that fraction and the clip. The ring is instead cleared and redrawn on every
 * animation tick with the current progress.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace ValvoLor;

public partial class MainWindow
{
    private void RenderStatisticsCharts(IReadOnlyList<SceneTiming> timings)
    {
        // Adds up all timings that share a scene id, so a scene timed in several pieces gets one
        // total.
        var secondsByScene = timings.GroupBy(timing => timing.SceneId).ToDictionary(group => group.Key, group => group.Sum(timing => timing.Seconds));
        // Scenes keep project order, and Index is later the x position; a scene with no timing
        // gets 0 seconds from GetValueOrDefault.
        var points = _project.Scenes.Select((scene, index) => new StatisticScenePoint(scene, index, secondsByScene.GetValueOrDefault(scene.Id))).ToArray();
        // With no scenes, nothing is added to the page, neither the duration card nor the act
        // card.
        if (points.Length == 0) return;
        var durationStack = new StackPanel();
        // OrderByDescending is stable, so when durations tie, the earliest scene is reported as
        // the longest.
        var longest = points.OrderByDescending(point => point.Seconds).First();
        durationStack.Children.Add(StatisticsTitle("Хронометраж по сценам", $"{points.Length} сцен · самая длинная — {longest.Scene.Number} ({RuntimeEstimate.Clock(longest.Seconds)}). Нажмите на точку, чтобы открыть сцену."));
        // reveal is the fraction (0..1) of the chart width left visible by the clip; both handlers
        // below read it.
        var chart = new Canvas { Height = 210, ClipToBounds = true, Margin = new Thickness(0, 4, 0, 0) }; var reveal = 0.0; var clip = new RectangleGeometry(); chart.Clip = clip;
        // Redrawing on resize re-applies the clip from the current reveal, so a resize in the
        // middle of the animation does not uncover the whole chart.
        chart.SizeChanged += (_, _) => { DrawSceneDurationGraph(chart, points); clip.Rect = new Rect(0, 0, chart.ActualWidth * reveal, chart.ActualHeight); };
        // Each tick widens the clip: at progress 0.5 on a 600 px wide chart, the first 300 px are
        // visible.
        StatAnimate(1100, NextStagger(80), progress => { reveal = progress; clip.Rect = new Rect(0, 0, chart.ActualWidth * reveal, chart.ActualHeight); });
        durationStack.Children.Add(chart);
        var durationCard = StatisticsSectionCard(durationStack);
        var phaseSeconds = new double[4]; var phaseCounts = new int[4];
        // Out-of-range phases are folded into the edge acts, so phase 5 counts as act 3 and phase
        // -1 as act 0.
        foreach (var point in points) { var phase = Math.Clamp(point.Scene.Phase, 0, 3); phaseSeconds[phase] += point.Seconds; phaseCounts[phase]++; }
        var timed = phaseSeconds.Sum() > 0;
        // When no scene has any seconds, the ring and legend fall back to scene counts per act, so
        // the proportions still show.
        var values = timed ? phaseSeconds : phaseCounts.Select(count => (double)count).ToArray();
        var total = values.Sum(); var colors = ActColorKeys.Select(ThemeBrush).ToArray();
        var actStack = new StackPanel();
        actStack.Children.Add(StatisticsTitle(timed ? "Акты по времени" : "Сцены по актам", timed ? "Баланс четырёх частей истории." : "Время появится после добавления текста."));
        var ring = new Canvas { Width = 168, Height = 168, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 14) };
        // The ring is cleared before each redraw; otherwise every tick would stack a new set of
        // arcs on the old ones.
        StatAnimate(1000, NextStagger(80), progress => { ring.Children.Clear(); DrawActRing(ring, values, colors, timed ? RuntimeEstimate.Clock(phaseSeconds.Sum()) : phaseCounts.Sum().ToString(), timed ? "всего" : "сцен", progress); });
        actStack.Children.Add(ring);
        for (var index = 0; index < 4; index++)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Percentages are rounded to whole numbers, so three equal acts show 33% each and the
            // total can differ from 100; with total 0, every act shows 0%.
            var percent = UiText((total > 0 ? values[index] / total * 100 : 0).ToString("0") + "%", 12, true, true); DockPanel.SetDock(percent, System.Windows.Controls.Dock.Right); row.Children.Add(percent);
            var swatch = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center }; swatch.SetResourceReference(Border.BackgroundProperty, ActColorKeys[index]); DockPanel.SetDock(swatch, System.Windows.Controls.Dock.Left); row.Children.Add(swatch);
            var caption = UiText(PhaseNames[index] + " · " + (timed ? RuntimeEstimate.Clock(phaseSeconds[index]) : phaseCounts[index] + " сц."), 12, false, false);
            // One trimmed line keeps a long caption in the narrow right column from making the row
            // taller.
            caption.TextTrimming = TextTrimming.CharacterEllipsis; caption.TextWrapping = TextWrapping.NoWrap;
            row.Children.Add(caption);
            actStack.Children.Add(row);
        }
        var actCard = StatisticsSectionCard(actStack);
        var grid = new Grid();
        // Columns split 2:1 between the duration card and the act card; both cards start in row 0.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(durationCard);
        Grid.SetColumn(actCard, 1);
        grid.Children.Add(actCard);
        // The pair object gets the grid and both cards and is notified on load and on each resize
        // of the grid.
        var pair = new CardPairLayout { grid = grid, left = durationCard, right = actCard };
        grid.SizeChanged += pair.OnSizeChanged;
        grid.Loaded += pair.OnLoaded;
        StatsContent.Children.Add(grid);
    }

    /// <summary>
    /// Vertical gradient of the theme colour (SlateBlue if the key is missing), going from topAlpha
    /// at the top to fully transparent at the bottom; it is frozen before it is returned.
    /// </summary>
    private LinearGradientBrush AreaFill(string key, byte topAlpha)
    {
        var color = ThemeColor(key, Colors.SlateBlue);
        var brush = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(0, 1) };
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(topAlpha, color.R, color.G, color.B), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1));
        brush.Freeze(); return brush;
    }

    private void DrawSceneDurationGraph(Canvas canvas, StatisticScenePoint[] data)
    {
        // The early return comes before Clear, so a canvas narrower than 100 px keeps whatever it
        // last drew.
        var width = canvas.ActualWidth; if (width < 100 || data.Length == 0) return;
        canvas.Children.Clear(); const double left = 46, top = 10, bottom = 24;
        // Margins: 46 px on the left for axis labels, 12 px on the right, and 10 px top and 24 px
        // bottom for scene labels. The fixed Height of 210 gives a plot height of 176.
        var plotWidth = Math.Max(1, width - left - 12); var plotHeight = Math.Max(1, canvas.Height - top - bottom);
        // Max(1, …) prevents a zero divisor when every scene has 0 seconds, and the 8% headroom
        // keeps the peak below the top edge: a 300 s maximum becomes 324.
        var maxValue = Math.Max(1, data.Max(point => point.Seconds)) * 1.08;
        var grid = ThemeBrush("Line"); var muted = ThemeBrush("Muted"); var acc = ThemeBrush("Accent");
        for (var grade = 0; grade <= 3; grade++)
        {
            var y = top + plotHeight * grade / 3.0;
            canvas.Children.Add(new Line { X1 = left, X2 = left + plotWidth, Y1 = y, Y2 = y, Stroke = grid, StrokeThickness = 1, StrokeDashArray = grade == 3 ? null : [3, 4] });
            // Four grid lines, from top to bottom, are labelled max, 2/3, 1/3 and 0 of maxValue;
            // only the bottom baseline is solid.
            var label = new TextBlock { Text = RuntimeEstimate.Clock(maxValue * (3 - grade) / 3), FontSize = 10, Foreground = muted };
            canvas.Children.Add(label); Canvas.SetLeft(label, 0); Canvas.SetTop(label, y - 7);
        }
        // Aims for about one point per 18 px and at least 15 points. With a width of 600 px (33.3
        // points) and 200 scenes, the stride is ceil(6.0) = 6, which gives 34 buckets.
        var maximumPoints = Math.Max(15, width / 18); var stride = Math.Max(1, (int)Math.Ceiling(data.Length / maximumPoints));
        // Each bucket adds its shortest and longest scene, so peaks and dips survive sampling.
        // First and last scenes are appended so the curve spans the full width, DistinctBy drops
        // the duplicates a one-scene bucket produces, and sorting restores scene order.
        var sampled = data.Chunk(stride).SelectMany(bucket => new[] { bucket.MinBy(point => point.Seconds), bucket.MaxBy(point => point.Seconds) }).Append(data[0]).Append(data[^1])
            .DistinctBy(point => point.Index).OrderBy(point => point.Index).ToArray();
        // X comes from the scene's real Index and not its sampled position, so skipped scenes
        // still take up their share of the width; a single scene sits at the left edge.
        var points = sampled.Select(point => new System.Windows.Point(left + point.Index / (double)Math.Max(1, data.Length - 1) * plotWidth,
            top + plotHeight * (1 - point.Seconds / maxValue))).ToArray();
        // X and TimeY repeat the point mapping so that labels and dots line up with the curve.
        double X(StatisticScenePoint point) => left + point.Index / (double)Math.Max(1, data.Length - 1) * plotWidth;
        double TimeY(double seconds) => top + plotHeight * (1 - seconds / maxValue);
        // Catmull-Rom spline (cardinal tension) instead of straight segments: the
        // pacing curve reads as one continuous signal of the pace instead of a
        // jagged polyline connecting individual scenes.
        PathFigure Curve()
        {
            // With a single point, the loop adds no segments, and the figure is just its start
            // point.
            var curve = new PathFigure { StartPoint = points[0] };
            const double tension = 0.18;
            for (var index = 0; index < points.Length - 1; index++)
            {
                // At either end, the missing neighbour is replaced by the point itself, which
                // flattens the tangent there.
                var before = points[Math.Max(0, index - 1)]; var a = points[index]; var b = points[index + 1]; var after = points[Math.Min(points.Length - 1, index + 2)];
                // Control points must stay inside the plot: Catmull-Rom overshoots its range around steep peaks.
                var control1 = new System.Windows.Point(a.X + (b.X - before.X) * tension, Math.Clamp(a.Y + (b.Y - before.Y) * tension, top, top + plotHeight));
                var control2 = new System.Windows.Point(b.X - (after.X - a.X) * tension, Math.Clamp(b.Y - (after.Y - a.Y) * tension, top, top + plotHeight));
                curve.Segments.Add(new BezierSegment(control1, control2, b, true));
            }
            return curve;
        }
        // The fill figure follows the curve, drops to the baseline at the last point and returns
        // to the first point. Its extra edges are unstroked, and Curve is called again below for
        // the open stroke line.
        var fill = Curve(); fill.Segments.Add(new LineSegment(new System.Windows.Point(points[^1].X, top + plotHeight), false)); fill.Segments.Add(new LineSegment(new System.Windows.Point(points[0].X, top + plotHeight), false)); fill.IsClosed = true; fill.IsFilled = true;
        var fillGeometry = new PathGeometry(); fillGeometry.Figures.Add(fill); fillGeometry.Freeze();
        var line = Curve(); var geometry = new PathGeometry(); geometry.Figures.Add(line); geometry.Freeze();
        // Added before the stroke so the line draws on top; the fill is denser in the dark theme
        // (alpha 85 against 58).
        canvas.Children.Add(new Path { Data = fillGeometry, Fill = AreaFill("Accent", _settings.DarkTheme ? (byte)85 : (byte)58) });
        canvas.Children.Add(new Path { Data = geometry, Stroke = acc, StrokeThickness = 2.4, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        // Allows about one label per 85 px, with at least two slots. At 600 px (7.06 slots) and 40
        // scenes, the stride is 6, giving labels at 0, 6, …, 36 plus the last scene, 39.
        var labelStride = Math.Max(1, (int)Math.Ceiling(data.Length / Math.Max(2.0, width / 85)));
        foreach (var point in data.Where((_, index) => index % labelStride == 0 || index == data.Length - 1))
        {
            var label = new TextBlock { Text = point.Scene.Number, Foreground = muted, FontSize = 10, Width = 48, TextAlignment = System.Windows.TextAlignment.Center };
            // The label is 48 px wide and centred on the point. The clamp keeps it clear of the
            // axis labels (28 px) and the right edge, and the earlier 100 px guard keeps the
            // clamp's maximum above its minimum.
            canvas.Children.Add(label); Canvas.SetLeft(label, Math.Clamp(X(point) - 24, 28, width - 48)); Canvas.SetTop(label, top + plotHeight + 6);
        }
        var surface = ThemeBrush("Surface");
        // Dots are drawn only for sampled scenes, so on a dense chart some scenes have no dot to
        // click.
        foreach (var point in sampled)
        {
            // Point size 4→3 at 60+ scenes: the sampled chart only shows ~a point per 18px, so smaller dots stop the graph looking noisy.
            var r = data.Length > 60 ? 3.0 : 4.0;
            // Each dot gets its own ScaleTransform centred on the dot, so hover scaling grows it
            // in place.
            var dot = new Ellipse { Width = r * 2, Height = r * 2, Fill = surface, Stroke = acc, StrokeThickness = 2, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = $"Сцена {point.Scene.Number}: {point.Scene.Title}\n{RuntimeEstimate.Clock(point.Seconds)} · открыть в редакторе", RenderTransformOrigin = new System.Windows.Point(0.5, 0.5), RenderTransform = new ScaleTransform() };
            // Hover gently enlarges the dot.
            dot.MouseEnter += (_, _) => dot.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 1.4, TimeSpan.FromMilliseconds(130)));
            dot.MouseLeave += (_, _) => dot.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.4, 1, TimeSpan.FromMilliseconds(160)));
            // Selects the scene first, then switches to the editor and focuses it.
            dot.MouseLeftButtonUp += (_, _) => { SelectScene(point.Scene); Navigate("Editor"); ScriptEditor.Focus(); };
            canvas.Children.Add(dot); Canvas.SetLeft(dot, X(point) - r); Canvas.SetTop(dot, TimeY(point.Seconds) - r);
        }
    }

    /// <summary>
    /// from and to are fractions of a full turn, starting at 12 o'clock and running clockwise. Both
    /// are clamped (from stays at or below to), and slivers under 0.0005 are skipped.
    /// </summary>
    private static void DrawRingArc(Canvas canvas, double cx, double cy, double radius, double thickness, double from, double to, Brush stroke, bool round = false)
    {
        System.Windows.Point At(double angle) => new(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle));
        to = Math.Clamp(to, 0, 1); from = Math.Clamp(from, 0, to); if (to - from <= .0005) return;
        // A near-full span is drawn as an Ellipse, because an ArcSegment whose end equals its
        // start draws nothing.
        if (to - from >= .9995) { var full = new Ellipse { Width = radius * 2, Height = radius * 2, Stroke = stroke, StrokeThickness = thickness }; Canvas.SetLeft(full, cx - radius); Canvas.SetTop(full, cy - radius); canvas.Children.Add(full); return; }
        var angleFrom = -Math.PI / 2 + from * Math.PI * 2; var angleTo = -Math.PI / 2 + to * Math.PI * 2;
        var figure = new PathFigure { StartPoint = At(angleFrom), IsClosed = false };
        // IsLargeArc is set when the span exceeds half a turn. For example, from 0.25 to 0.75 runs
        // from angle 0 to π, which is not large.
        figure.Segments.Add(new ArcSegment { Point = At(angleTo), Size = new System.Windows.Size(radius, radius), IsLargeArc = angleTo - angleFrom > Math.PI, SweepDirection = SweepDirection.Clockwise });
        var geometry = new PathGeometry(); geometry.Figures.Add(figure);
        var cap = round ? PenLineCap.Round : PenLineCap.Flat;
        canvas.Children.Add(new Path { Data = geometry, Stroke = stroke, StrokeThickness = thickness, StrokeStartLineCap = cap, StrokeEndLineCap = cap });
    }

    // progress (0..1) trims the arcs from the 12 o'clock start, so the percentage ring can fill as it animates on entry.
    private void DrawActRing(Canvas canvas, double[] values, Brush[] colors, string center, string subtitle, double progress = 1.0)
    {
        var size = canvas.Width; double cx = size / 2, cy = size / 2; const double thickness = 16;
        // On the 168 px canvas, cx = 84 and the radius is 84 − 8 − 2 = 74, so the 16 px stroke
        // ends 2 px inside the canvas edge.
        var radius = size / 2 - thickness / 2 - 2;
        DrawRingArc(canvas, cx, cy, radius, thickness, 0, 1, ThemeBrush("SurfaceSubtle"));
        var total = values.Sum(); double from = 0;
        if (total > 0)
        {
            // The gap trims each side of an arc only when two or more acts are non-zero. With
            // values 60 and 40, the arcs run from 0.006 to 0.594 and from 0.606 to 0.994, and a
            // single act stays a full ring.
            var gap = values.Count(value => value > 0) > 1 ? .006 : 0;
            for (var index = 0; index < values.Length; index++)
            {
                if (values[index] <= 0) continue;
                // Scaling by progress makes all arcs together cover exactly the progress fraction;
                // an arc no longer than twice the gap clamps to zero length and is skipped.
                var to = values[index] / total * progress;
                DrawRingArc(canvas, cx, cy, radius, thickness, from + gap, from + to - gap, colors[index]); from += to;
            }
        }
        // The centre text reaches full opacity at progress ≈ 0.71, before the arcs finish.
        var centerText = new TextBlock { Text = center, FontSize = 20, FontWeight = FontWeights.SemiBold, TextAlignment = System.Windows.TextAlignment.Center, Width = size, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI"), Opacity = Math.Clamp(progress * 1.4, 0, 1) };
        centerText.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        Canvas.SetTop(centerText, cy - 18); canvas.Children.Add(centerText);
        var subtitleText = new TextBlock { Text = subtitle, FontSize = 11, Width = size, TextAlignment = System.Windows.TextAlignment.Center };
        subtitleText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        Canvas.SetTop(subtitleText, cy + 9); canvas.Children.Add(subtitleText);
    }

    private void RenderStatisticsActivity()
    {
        // Keeps only the last 14 entries, in the order Read returns them; private mode passes null
        // in place of the file path.
        var history = ActivityHistory.Read(_project.PrivateModeEnabled ? null : _filePath).TakeLast(14).ToArray();
        var graphStack = new StackPanel();
        // With no history, only a card with a hint is added, and no graph.
        if (history.Length == 0)
        {
            graphStack.Children.Add(StatisticsTitle("Прогресс написания", "График появится после первого сохранения проекта (Ctrl+S). Считаются только сохранённые слова."));
            StatsContent.Children.Add(StatisticsSectionCard(graphStack)); return;
        }
        // The change over the shown entries is last minus first; a single entry gives 0 and leaves
        // out the period suffix. From 1200 to 950 words, the title shows "−250".
        var totalDelta = history.Length > 1 ? history[^1].Words - history[0].Words : 0;
        graphStack.Children.Add(StatisticsTitle("Прогресс написания", $"{history.Length} дн. с сохранениями · сейчас {history[^1].Words:N0} слов" + (history.Length > 1 ? $" · {(totalDelta >= 0 ? "+" : "−")}{Math.Abs(totalDelta):N0} за период" : "")));
        var graph = new Canvas { Height = 150, ClipToBounds = true };
        // The progress curve draws progressively on entry too (clipped growth).
        double reveal = 0; var clip = new RectangleGeometry(); graph.Clip = clip;
        // Same draw-on-resize and clip-reveal pattern as the duration chart, with its own reveal
        // and clip.
        graph.SizeChanged += (_, _) => { DrawActivityGraph(graph, history); clip.Rect = new Rect(0, 0, graph.ActualWidth * reveal, graph.ActualHeight); };
        StatAnimate(1000, NextStagger(80), progress => { reveal = progress; clip.Rect = new Rect(0, 0, graph.ActualWidth * reveal, graph.ActualHeight); });
        graphStack.Children.Add(graph);
        StatsContent.Children.Add(StatisticsSectionCard(graphStack));
    }
}
