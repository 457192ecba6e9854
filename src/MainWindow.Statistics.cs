/*
 * Builds the visual pieces of the statistics page: metric cards, section cards, two-card rows,
 * inline bars, chips, a segmented composition bar with a legend, and a scene list that jumps to a
 * scene when picked. Every growing number, bar fill and segment reveal goes through StatAnimate,
 * which queues a callback in _statAnimations and runs one shared DispatcherTimer against the
 * shared _statClock. StepStatisticsAnimations advances each callback with a cubic ease-out and
 * removes it once it reaches 1. It finishes all of them at once when the view is no longer "Stats"
 * or the window is closing. FinishStatisticsAnimations flushes the queue straight to the final
 * state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ValvoLor;

public partial class MainWindow
{
    // === Статистика: метрики и секции в выверенном макете ===

    private Border StatisticsMetricCard(double value, Func<double, string> format, string label, string detail, string colorKey, string glyph)
    {
        // The card stacks three parts: a head row with a tinted icon badge and a caption, then a
        // large animated number, then a one-line hint.
        var body = new StackPanel();
        var head = new DockPanel();
        var iconBadge = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(9),
            Margin = new Thickness(0, 0, 10, 0)
        };
        // A theme brush that is not a SolidColorBrush falls back to gray, so the badge always gets
        // a tint.
        var color = (ThemeBrush(colorKey) as SolidColorBrush)?.Color ?? Colors.Gray;
        // The badge reuses the accent colour at low alpha: 51/255 (about 20%) in the dark theme
        // and 34/255 (about 13%) in the light one. The brush is computed once, so it does not
        // follow a later theme swap the way the resource-referenced icon does.
        iconBadge.Background = new SolidColorBrush(Color.FromArgb(_settings.DarkTheme ? (byte)51 : (byte)34, color.R, color.G, color.B));
        var icon = new TextBlock
        {
            Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, colorKey);
        iconBadge.Child = icon;
        DockPanel.SetDock(iconBadge, Dock.Left);
        head.Children.Add(iconBadge);
        var caption = UiText(label, 12.5, true, true);
        caption.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        caption.TextWrapping = TextWrapping.NoWrap;
        head.Children.Add(caption);
        body.Children.Add(head);
        var number = new TextBlock
        {
            FontSize = 28, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4),
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI")
        };
        number.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        // The number counts up from zero. For value 1200, a progress of 0.5 shows format(600).
        // When animation is off, StatAnimate calls this once with 1, so the exact value appears
        // immediately.
        StatAnimate(850, NextStagger(45), p => number.Text = format(value * p));
        body.Children.Add(number);
        var hint = UiText(detail, 11.5, true, false);
        hint.TextTrimming = TextTrimming.CharacterEllipsis;
        hint.TextWrapping = TextWrapping.NoWrap;
        body.Children.Add(hint);

        // The fixed 220 width and the right and bottom margins of 12 let several cards line up
        // with even gaps.
        var card = UiCard(body, 18);
        card.Width = 220;
        card.Margin = new Thickness(0, 0, 12, 12);
        AttachHoverLift(card);
        return card;
    }

    private void AttachHoverLift(Border card)
    {
        // Each card gets its own TranslateTransform, which replaces any RenderTransform the card
        // had.
        var lift = new System.Windows.Media.TranslateTransform();
        card.RenderTransform = lift;
        card.MouseEnter += (_, _) =>
        {
            card.SetResourceReference(Border.BorderBrushProperty, "AccentLine");
            // The border colour changes on every hover, but the 2-pixel lift runs only when the
            // system menu-animation setting is on.
            if (SystemParameters.MenuAnimation)
                lift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation
                {
                    To = -2, Duration = TimeSpan.FromMilliseconds(160),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
        };
        // Leaving reverses both the border and the lift, taking 220 ms instead of 160 ms.
        card.MouseLeave += (_, _) =>
        {
            card.SetResourceReference(Border.BorderBrushProperty, "Line");
            if (SystemParameters.MenuAnimation)
                lift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation
                {
                    To = 0, Duration = TimeSpan.FromMilliseconds(220),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
        };
    }

    /// <summary>Подпись раздела — приглушённый UPPERCASE.</summary>
    private TextBlock StatisticsKicker(string text)
    {
        // Invariant upper-casing keeps the kicker text the same regardless of the current culture.
        var kicker = UiText(text.ToUpperInvariant(), 10.5, true, true);
        kicker.Margin = new Thickness(2, 14, 0, 10);
        return kicker;
    }

    /// <summary>Заголовок карточки: сильный до 16px, поясняющая подсказка серым.</summary>
    private StackPanel StatisticsTitle(string title, string hint)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        stack.Children.Add(UiText(title, 16, false, true));
        // With an empty or whitespace hint, only the title is added and no gray subtitle appears.
        if (!string.IsNullOrWhiteSpace(hint))
        {
            var subtitle = UiText(hint, 11.5, true, false);
            subtitle.Margin = new Thickness(0, 3, 0, 0);
            stack.Children.Add(subtitle);
        }
        return stack;
    }

    /// <summary>Секция в общей карточке: заголовок, поясняющая строка и содержимое.</summary>
    private Border StatisticsSectionCard(string title, string? hint, UIElement body)
    {
        var inner = new StackPanel();
        // A null hint becomes "", so StatisticsTitle skips the subtitle.
        inner.Children.Add(StatisticsTitle(title, hint ?? ""));
        inner.Children.Add(body);
        return StatisticsSectionCard(inner);
    }

    /// <summary>Карточка просто оборачивает содержимое.</summary>
    private Border StatisticsSectionCard(UIElement body)
    {
        // The margin and corner radius are set after UiCard returns, so they override whatever
        // UiCard applied.
        var card = UiCard(body, 20);
        card.Margin = new Thickness(0, 0, 0, 14);
        card.CornerRadius = new CornerRadius(16);
        return card;
    }

    /// <summary>Две равные карточки рядом, в одну колонку на узкой ширине.</summary>
    private Grid StatisticsTwoColumns(Border left, Border right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Two auto-height rows are defined, but both cards are placed only by column here, so each
        // starts in row 0.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        // CardPairLayout holds the grid and both cards. Its handlers run on Loaded and on every
        // SizeChanged of the grid.
        var pair = new CardPairLayout { grid = grid, left = left, right = right };
        grid.SizeChanged += pair.OnSizeChanged;
        grid.Loaded += pair.OnLoaded;
        return grid;
    }

    /// <summary>Строка-счётчик с мягкой полоской под текстом.</summary>
    private UIElement StatisticsInlineBar(string title, string value, double fraction, string colorKey = "Accent", string? detail = null)
    {
        var block = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var head = new DockPanel();
        // The value is docked right and added before the label, so the label fills the remaining
        // width and trims with an ellipsis when space runs out.
        var number = UiText(value, 12, true, true);
        number.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(number, Dock.Right);
        head.Children.Add(number);
        var label = UiText(title, 13, false, true);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.TextWrapping = TextWrapping.NoWrap;
        head.Children.Add(label);
        block.Children.Add(head);
        block.Children.Add(StatisticsBarTrack(fraction, colorKey));
        if (!string.IsNullOrWhiteSpace(detail))
        {
            var hint = UiText(detail, 11, true, false);
            hint.Margin = new Thickness(0, 5, 0, 0);
            block.Children.Add(hint);
        }
        return block;
    }

    /// <summary>Мягкая полоска со спокойной заливкой, которая выезжает слева при появлении.</summary>
    private FrameworkElement StatisticsBarTrack(double fraction, string colorKey = "Accent", double height = 7)
    {
        // NaN or infinite fractions become 0, and others are clamped. For example, 1.3 becomes 1
        // and -0.2 becomes 0.
        fraction = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0;
        var track = new Grid { Height = height, Margin = new Thickness(0, 7, 0, 0) };
        var background = new Border { CornerRadius = new CornerRadius(height / 2) };
        background.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtle");
        track.Children.Add(background);
        // The fill is scaled horizontally around its left-middle origin, so it grows from the left
        // edge across a full-width track.
        var scale = new ScaleTransform(fraction, 1);
        var fill = new Border { CornerRadius = new CornerRadius(height / 2), RenderTransformOrigin = new System.Windows.Point(0, 0.5), RenderTransform = scale };
        fill.SetResourceReference(Border.BackgroundProperty, colorKey);
        track.Children.Add(fill);
        // With nothing to show, the fill is collapsed and no animation is queued.
        if (fraction <= 0)
        {
            fill.Visibility = System.Windows.Visibility.Collapsed;
            return track;
        }
        // ScaleX follows fraction times progress but never drops below 0.0001. For fraction 0.6,
        // the fill reaches 60% of the track width.
        StatAnimate(750, NextStagger(28), p => scale.ScaleX = Math.Max(0.0001, fraction * p));
        return track;
    }

    private Border StatisticsChip(string text)
    {
        var chip = new Border
        {
            Child = UiText(text, 11.5, true, true),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6)
        };
        chip.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtle");
        return chip;
    }

    /// <summary>Состав текста: сегментированная полоска с анимацией появления + легенда.</summary>
    private UIElement StatisticsComposition(ScriptStatistics stats)
    {
        var panel = new StackPanel();
        // Both arrays are indexed by the block kind's integer value, so their order must match
        // that enum, with one entry per kind.
        var kinds = new[] { "Заголовки", "Действие", "Персонажи", "Диалог", "Ремарки", "Переходы", "Кадры" };
        var colors = new[] { "ChartPink", "Accent", "ChartAmber", "ChartTeal", "Warning", "Muted", "Success" };
        panel.Children.Add(StatisticsTitle("Состав текста", "Сколько непустых блоков каждого типа в сценарии."));

        // Only kinds with a positive count take part, and they are ordered by kind so the segments
        // and the legend share one order.
        var present = stats.Blocks.Where(b => b.Value > 0).OrderBy(b => (int)b.Key).ToArray();
        // Math.Max(1, …) keeps the legend division away from zero. Because an empty set returns
        // just below, total is in practice the real sum.
        var total = Math.Max(1, present.Sum(b => b.Value));
        if (present.Length == 0)
        {
            panel.Children.Add(UiText("Текст пока пуст.", 12, true, false));
            return panel;
        }

        // сегментированная полоска далее скругляется одной формой, а не по сегментам
        var bar = new Grid { Height = 14, Margin = new Thickness(0, 2, 0, 14), ClipToBounds = true };
        var clip = new RectangleGeometry { RadiusX = 7, RadiusY = 7 };
        bar.Clip = clip;
        var reveal = 0.0;
        // reveal keeps the latest progress, so a resize re-clips at the current point. This also
        // matters when StatAnimate applies 1 before layout, while ActualWidth is still 0.
        bar.SizeChanged += (_, _) => clip.Rect = new Rect(0, 0, bar.ActualWidth * reveal, bar.ActualHeight);
        foreach (var pair in present)
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pair.Value, GridUnitType.Star) });
        for (var i = 0; i < present.Length; i++)
        {
            var segment = new Border
            {
                Margin = new Thickness(i == 0 ? 0 : 1.5, 0, 0, 0),
                ToolTip = $"{kinds[(int)present[i].Key]}: {present[i].Value:N0}"
            };
            segment.SetResourceReference(Border.BackgroundProperty, colors[(int)present[i].Key]);
            Grid.SetColumn(segment, i);
            bar.Children.Add(segment);
        }
        // The clip widens from 0 to the full bar width, uncovering the segments in order.
        StatAnimate(900, NextStagger(60), p =>
        {
            reveal = p;
            clip.Rect = new Rect(0, 0, bar.ActualWidth * p, bar.ActualHeight);
        });
        panel.Children.Add(bar);

        var legend = new WrapPanel();
        foreach (var pair in present)
        {
            var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 8) };
            var dot = new Border
            {
                Width = 9, Height = 9, CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            dot.SetResourceReference(Border.BackgroundProperty, colors[(int)pair.Key]);
            item.Children.Add(dot);
            // The percentage is rounded to a whole number. For example, 30 of 40 blocks shows
            // "(75%)", so rounded shares may not add up to exactly 100.
            item.Children.Add(UiText($"{kinds[(int)pair.Key]} · {pair.Value:N0} ({pair.Value * 100.0 / total:0}%)", 12, true, false));
            legend.Children.Add(item);
        }
        panel.Children.Add(legend);
        return panel;
    }

    /// <summary>Спокойная отметка «всё хорошо».</summary>
    private UIElement StatisticsAllGood()
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var icon = new TextBlock
        {
            Text = "\uE73E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14, Margin = new Thickness(0, 1, 8, 0)
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Success");
        row.Children.Add(icon);
        row.Children.Add(UiText("Во всех сценах заполнены заголовки, локации, время суток и основной текст.", 12.5, true, false));
        return row;
    }

    private FrameworkElement StatisticsProgress(double value)
    {
        // This only forwards to StatisticsBarTrack with the default accent colour and height.
        return StatisticsBarTrack(value);
    }

    private void StatisticsBar(string title, string detail, double value)
    {
        // The row is added directly to StatsContent rather than returned, so calls appear in the
        // order they are made.
        StatsContent.Children.Add(StatisticsInlineBar(title, detail, value));
    }

    private ListBox StatisticsList(IEnumerable<StatisticsRow> values)
    {
        // The rows are materialised once, so the count used for the height and the ItemsSource
        // come from the same pass.
        var rows = values.ToArray();
        var list = new ListBox
        {
            ItemsSource = rows,
            Height = Math.Min(340, Math.Max(80, rows.Length * 66)),
            Margin = new Thickness(0, 0, 0, 4),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
        // Recycling virtualization together with content scrolling keeps long lists cheap. The
        // horizontal scrollbar is disabled so that long lines trim instead of widening the list.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(list, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // The item template is built in code: one StackPanel with three TextBlocks bound to Title,
        // Detail and Extra. Title is larger and semi-bold, and the other two are muted and
        // smaller.
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(MarginProperty, new Thickness(4, 2, 4, 2));
        foreach (var prop in new[] { "Title", "Detail", "Extra" })
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(prop));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            text.SetValue(TextBlock.FontSizeProperty, prop == "Title" ? 13.0 : 11.5);
            text.SetValue(TextBlock.FontWeightProperty, prop == "Title" ? FontWeights.SemiBold : FontWeights.Normal);
            text.SetResourceReference(TextBlock.ForegroundProperty, prop == "Title" ? "PrimaryText" : "Muted");
            text.SetValue(MarginProperty, new Thickness(0, prop == "Title" ? 0 : 2, 0, 0));
            stack.AppendChild(text);
        }
        list.ItemTemplate = new DataTemplate { VisualTree = stack };
        list.SelectionChanged += (_, _) =>
        {
            // Selecting a row opens its scene only when the row carries a SceneId that still
            // matches a scene in the project. Otherwise the selection does nothing.
            if (list.SelectedItem is StatisticsRow { SceneId: string id } &&
                _project.Scenes.FirstOrDefault(s => s.Id == id) is { } scene)
                SelectScene(scene);
        };
        return list;
    }

    // === Общий запуск анимации статистики (появление плавное, повтор — мгновенный) ===

    private void StatAnimate(int durationMs, int delayMs, Action<double> apply)
    {
        // When animation is disabled, the window is not loaded, or system animations are off, the
        // final state is applied at once and nothing is queued.
        if (!_statAnimate || !IsLoaded || !SystemParameters.MenuAnimation)
        {
            apply(1);
            return;
        }
        // The start state is applied immediately, so the element does not flash its final look
        // before the first tick.
        apply(0);
        if (_statTimer == null)
        {
            // One timer, created lazily at Render priority with a 15 ms interval, drives every
            // queued statistics animation.
            _statTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
            { Interval = TimeSpan.FromMilliseconds(15) };
            _statTimer.Tick += (_, _) => StepStatisticsAnimations();
        }
        if (!_statTimer.IsEnabled)
        {
            // The clock restarts only while the timer is idle. All queued Start times are measured
            // on this clock, so restarting it while animations run would shift them.
            _statClock.Restart();
            _statTimer.Start();
        }
        // Start includes the delay, and Duration is at least 1 ms, so the progress division never
        // divides by zero.
        _statAnimations.Add(new StatAnimation
        {
            Start = _statClock.Elapsed.TotalMilliseconds + delayMs,
            Duration = Math.Max(1, durationMs),
            Apply = apply
        });
    }

    /// <summary>Один общий таймер шага анимации: плавный выезд с кубическим замедлением.</summary>
    private void StepStatisticsAnimations()
    {
        var now = _statClock.Elapsed.TotalMilliseconds;
        // По уходу со страницы статистики все оставшиеся штрихи сразу доходят до конца.
        var finishNow = _view != "Stats" || _closing;
        // Iterating backwards lets RemoveAt drop finished entries without skipping the next one.
        for (var i = _statAnimations.Count - 1; i >= 0; i--)
        {
            var anim = _statAnimations[i];
            // Raw progress is elapsed time over duration. It is forced to 1 when the page is left
            // or the window closes.
            var raw = finishNow ? 1 : (now - anim.Start) / anim.Duration;
            if (raw < 0) continue; // задержка ещё не истекла
            try
            {
                if (raw >= 1)
                {
                    // The entry is removed before its final Apply, so it leaves the queue even if
                    // that call throws.
                    _statAnimations.RemoveAt(i);
                    anim.Apply(1);
                }
                else
                {
                    // Cubic ease-out: raw 0.5 gives 1 − 0.5³ = 0.875, so most of the movement
                    // happens early.
                    var eased = 1 - Math.Pow(1 - raw, 3);
                    anim.Apply(eased);
                }
            }
            catch (InvalidOperationException)
            {
                _statAnimations.Remove(anim); // элемент уже вывели со страницы
            }
        }
        // The timer stops once the queue is empty. The next StatAnimate call restarts both the
        // clock and the timer.
        if (_statAnimations.Count == 0) _statTimer?.Stop();
    }

    private void FinishStatisticsAnimations()
    {
        // The queue is copied and cleared before any callback runs, so every pending animation is
        // applied to 1 exactly once. An InvalidOperationException from one callback does not stop
        // the rest.
        var pending = _statAnimations.ToArray();
        _statAnimations.Clear();
        _statTimer?.Stop();
        foreach (var anim in pending)
            try { anim.Apply(1); }
            catch (InvalidOperationException) { }
    }

    /// <summary>
    /// This uses the same solid-brush lookup as the metric-card badge but returns the caller's
    /// fallback instead of gray.
    /// </summary>
    private System.Windows.Media.Color ThemeColor(string key, System.Windows.Media.Color fallback) =>
        (ThemeBrush(key) as SolidColorBrush)?.Color ?? fallback;
}
