/*
 * Rebuilds the "Statistics" tab from a StatisticsResult, filling StatsContent from top to bottom
 * with a hero card, metric tiles, charts, structure breakdowns, voice and location bars, scene
 * check lists and a note on timing assumptions. DrawStatistics is the single entry point: it
 * clears the panel, resets the stagger counter used for entrance delays, and either animates the
 * new children in or restores the previous scroll position. StatisticsHero and
 * StatisticsHeroFigure build the top card and share the _statStagger delay counter through
 * NextStagger, so each animated element starts slightly after the one before it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ValvoLor;

public partial class MainWindow
{
    // ---- отрисовка вкладки «Статистика» ----

    private void DrawStatistics(StatisticsResult result, bool animate = true)
    {
        // Если на вкладке уже была статистика — это обновление. Оно перестраивает
        // всю вкладку, и без аккуратности это читается как резкое дёрганье.
        FinishStatisticsAnimations();
        // Records for this rebuild whether animation is wanted, and restarts the stagger delays
        // from zero so a repeated redraw does not inherit delays that accumulated earlier.
        _statAnimate = animate;
        _statStagger = 0;
        // The offset is read before Children.Clear, which empties the scrolled content; it is
        // restored only on the non-animated path at the end of the method.
        var scroll = StatsScrollOffset();
        StatsContent.Children.Clear();
        var d = result.Data;
        var scenes = d.Scenes;
        double total = d.Seconds;
        // Guarded so a script with no body words shows 0% instead of dividing by zero; for
        // example, 1200 dialogue words out of 3000 body words gives 0.4, which the tile shows as
        // 40%.
        double ratio = d.BodyWords == 0 ? 0 : (double)d.DialogueWords / d.BodyWords;
        // Status values are compared as exact strings, so only scenes whose status is exactly
        // "Готово" count as done.
        int doneScenes = scenes.Count(s => s.Status == "Готово");

        StatsContent.Children.Add(StatisticsHero(result, total));

        var tiles = new WrapPanel { Margin = new Thickness(0, 0, -12, 2) };
        tiles.Children.Add(StatisticsMetricCard(scenes.Count, v => Math.Round(v).ToString("N0"), "Сцены",
            $"{doneScenes} готовы · {scenes.Count(s => s.Status == "На правку")} на правку",
            "Accent", "\uE8A9"));
        tiles.Children.Add(StatisticsMetricCard(d.Speakers.Count, v => Math.Round(v).ToString("N0"), "Герои с репликами",
            $"{d.DialogueTurns:N0} реплик в тексте", "ChartTeal", "\uE716"));
        tiles.Children.Add(StatisticsMetricCard(ratio * 100, v => v.ToString("0") + "%", "Доля диалогов",
            $"{d.DialogueWords:N0} из {d.BodyWords:N0} слов", "ChartAmber", "\uE8BD"));
        // With 3 done scenes out of 12 this gives 25; an empty project yields 0 rather than NaN.
        tiles.Children.Add(StatisticsMetricCard(scenes.Count == 0 ? 0 : doneScenes * 100.0 / scenes.Count,
            v => v.ToString("0") + "%", "Готовность",
            $"{scenes.Count - doneScenes} сцен ещё в работе", "Success", "\uE73E"));
        // Dividing by Math.Max(1, count) makes an empty project show an average of 0 seconds
        // instead of a division by zero.
        tiles.Children.Add(StatisticsMetricCard(total / Math.Max(1, scenes.Count), v => RuntimeEstimate.Clock(v),
            "Средняя сцена", $"медиана {RuntimeEstimate.Clock(d.MedianSeconds)}", "ChartPink", "\uE916"));
        tiles.Children.Add(StatisticsMetricCard(d.Locations.Count, v => Math.Round(v).ToString("N0"), "Локации",
            $"{d.Characters:N0} символов в тексте", "Warning", "\uE707"));
        StatsContent.Children.Add(tiles);

        // Each rebuild creates a new layout helper holding this window and the new tile panel, and
        // hooks it to both the tiles' first load and later size changes of the whole content
        // panel.
        var tilesLayout = new StatsTilesLayout { owner = this, tiles = tiles };
        tiles.Loaded += tilesLayout.OnLoaded;
        StatsContent.SizeChanged += tilesLayout.OnStatsContentSizeChanged;

        StatsContent.Children.Add(StatisticsKicker("Графики и динамика"));
        RenderStatisticsCharts(result.Times);
        RenderStatisticsActivity();

        StatsContent.Children.Add(StatisticsKicker("Структура"));

        // акты
        var acts = new StackPanel();
        acts.Children.Add(StatisticsTitle("Акты", "Сцены, слова и экранное время по частям истории."));
        // Acts are indexed by position in ActColorKeys; scene Phase must match that index, and
        // PhaseNames must have at least as many entries.
        for (int act = 0; act < ActColorKeys.Length; act++)
        {
            var inAct = scenes.Where(s => s.Phase == act).ToArray();
            double actSeconds = inAct.Sum(s => s.Seconds);
            // Each bar's length is the act's share of total screen time, so the bars across all
            // acts add up to at most the full width.
            acts.Children.Add(StatisticsInlineBar(PhaseNames[act],
                $"{inAct.Length} сц. · {RuntimeEstimate.Clock(actSeconds)}", actSeconds / Math.Max(1, total), ActColorKeys[act],
                $"{inAct.Sum(s => s.Words):N0} слов"));
        }
        // The empty check is needed because Max throws on an empty sequence.
        var longest = UiText($"Самая длинная сцена — {RuntimeEstimate.Clock(scenes.Count == 0 ? 0 : scenes.Max(s => s.Seconds))}. {scenes.Count(s => s.BodyWords == 0)} сцен без действия и диалогов.",
            11.5, muted: true);
        longest.Margin = new Thickness(0, 6, 0, 0);
        acts.Children.Add(longest);

        // готовность + время суток
        var status = new StackPanel();
        status.Children.Add(StatisticsTitle("Готовность", "Черновики, правка и завершённые сцены."));
        // Each pair is a status label and a theme brush key; scenes whose status matches none of
        // these labels appear in no row.
        string[][] statusRows = [["Черновик", "Muted"], ["На правку", "Warning"], ["Готово", "Success"]];
        foreach (var row in statusRows)
        {
            var inStatus = scenes.Where(s => s.Status == row[0]).ToArray();
            status.Children.Add(StatisticsInlineBar(
                row[0], $"{inStatus.Length} сц. · {RuntimeEstimate.Clock(inStatus.Sum(s => s.Seconds))}",
                (double)inStatus.Length / Math.Max(1, scenes.Count), row[1]));
        }
        status.Children.Add(new Border { Height = 10 });
        status.Children.Add(StatisticsTitle("Время суток", ""));
        // Scenes with an empty time are pooled under one placeholder key; only the five most
        // frequent groups are shown, and because OrderByDescending is stable, tied groups keep
        // their first-appearance order.
        foreach (var g in scenes.GroupBy(s => s.Time.Length > 0 ? s.Time : "НЕ УКАЗАНО").OrderByDescending(g => g.Count()).Take(5))
            status.Children.Add(StatisticsInlineBar(g.Key, $"{g.Count()} сц.", (double)g.Count() / Math.Max(1, scenes.Count), "ChartTeal"));
        StatsContent.Children.Add(StatisticsTwoColumns(StatisticsSectionCard(acts), StatisticsSectionCard(status)));

        // голоса и локации
        var voices = new StackPanel();
        voices.Children.Add(StatisticsTitle("Голоса персонажей", "Доля слов в диалогах и количество реплик."));
        if (d.Speakers.Count == 0) voices.Children.Add(UiText("В сценарии пока нет диалогов с указанным персонажем.", 12, muted: true));
        else
        {
            // Bar length is relative to the most talkative speaker, while the label is a share of
            // all dialogue words; a speaker with 250 words, when the top has 500 and the dialogue
            // totals 2000, gets a half-length bar labelled 13%.
            int top = Math.Max(1, d.Speakers.Max(s => s.Words));
            foreach (var s in d.Speakers.OrderByDescending(s => s.Words).Take(8))
                voices.Children.Add(StatisticsInlineBar(s.Name, $"{s.Words * 100.0 / Math.Max(1, d.DialogueWords):0}%",
                    (double)s.Words / top, "Accent", $"{s.Words:N0} слов · {s.Cues:N0} реплик · {s.Scenes} сц."));
            // Only the first eight speakers get bars; the note gives the count of the rest.
            if (d.Speakers.Count > 8)
            {
                var more = UiText($"и ещё {d.Speakers.Count - 8} персонажей — полный список в CSV.", 11.5, muted: true);
                more.Margin = new Thickness(0, 4, 0, 0);
                voices.Children.Add(more);
            }
        }
        var locations = new StackPanel();
        locations.Children.Add(StatisticsTitle("Локации", "Где проходит история и сколько времени там."));
        if (d.Locations.Count == 0) locations.Children.Add(UiText("Локации появятся после заполнения заголовков сцен.", 12, muted: true));
        else
        {
            // Both maxima are floored at 1; when no location has more than one second, the bars
            // fall back to scene counts, so zero-time locations still show differing lengths.
            double maxSeconds = Math.Max(1, d.Locations.Max(l => l.Seconds));
            int maxScenes = Math.Max(1, d.Locations.Max(l => l.Scenes));
            foreach (var l in d.Locations.OrderByDescending(l => l.Seconds).ThenByDescending(l => l.Scenes).Take(7))
                locations.Children.Add(StatisticsInlineBar(l.Name, RuntimeEstimate.Clock(l.Seconds),
                    maxSeconds > 1 ? l.Seconds / maxSeconds : (double)l.Scenes / maxScenes, "ChartTeal", $"{l.Scenes} сц."));
        }
        // Groups scenes by their Setting value and shows the four most common as chips with
        // counts.
        var settings = scenes.GroupBy(s => s.Setting).OrderByDescending(g => g.Count()).Take(4).ToArray();
        if (settings.Length > 0)
        {
            var chips = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var g in settings) chips.Children.Add(StatisticsChip($"{g.Key} · {g.Count()}"));
            locations.Children.Add(chips);
        }
        StatsContent.Children.Add(StatisticsTwoColumns(StatisticsSectionCard(voices), StatisticsSectionCard(locations)));
        StatsContent.Children.Add(StatisticsSectionCard(StatisticsComposition(d)));

        // сцены, которые надо доделать
        StatsContent.Children.Add(StatisticsKicker("Проверка"));
        // A scene counts as needing attention when its Issues collection is non-empty; the same
        // test filters the list rows, so the header count and the number of rows match.
        int incomplete = scenes.Count(s => s.Issues.Count > 0);
        var attention = incomplete > 0
            ? StatisticsList(scenes.Where(s => s.Issues.Count > 0).Select(s => new StatisticsRow(s.Number + ". " + s.Title, s.Warning, s.Duration, s.Id)))
            : StatisticsAllGood();
        StatsContent.Children.Add(StatisticsSectionCard(incomplete > 0 ? $"Требуют внимания · {incomplete}" : "Проверка сцен",
            "Заголовки, локации, время суток и основной текст. Это проверка заполнения, а не оценка истории.", attention));
        // Each row carries the scene Id alongside its text, tying the clicked row back to a scene.
        StatsContent.Children.Add(StatisticsSectionCard("Все сцены", "Нажмите на строку, чтобы открыть сцену.",
            StatisticsList(scenes.Select(s => new StatisticsRow(s.Number + ". " + s.Title, s.Detail, s.Duration + " · " + (s.Place.Length > 0 ? s.Place : "Локация не указана"), s.Id)))));

        // The note quotes the project's current timing parameters, the same values the estimate is
        // described as using.
        var basis = UiText($"Оценка времени: диалог {_project.Timing.DialogueWordsPerMinute} слов/мин, действие {_project.Timing.ActionWordsPerMinute} слов/мин, пауза {_project.Timing.PausePerCueSeconds:0.0} с на реплику. Фактическое время зависит от исполнения и монтажа.", 11, muted: true);
        basis.Margin = new Thickness(2, 4, 0, 24);
        StatsContent.Children.Add(basis);
        // Localization runs only after every child has been added, so it covers the whole rebuilt
        // tab.
        LocalizeUi(StatsContent);
        // On the animated path the scroll position is not restored; otherwise restoration is
        // deferred to Loaded priority so that layout of the new children has run and the saved
        // offset falls inside the new extent.
        if (animate) AnimateChildrenIn(StatsContent, 0, 45, 10);
        else if (scroll > 0) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => RestoreStatsScroll(scroll));
    }

    /// <summary>
    /// Returns 0 when StatsScroll is null, which also skips restoration because only offsets above
    /// 0 are restored.
    /// </summary>
    private double StatsScrollOffset() => StatsScroll?.VerticalOffset ?? 0;
    private void RestoreStatsScroll(double offset) => StatsScroll?.ScrollToVerticalOffset(offset);

    // ---- анимации и стартовый экран статистики ----

    // очередь появления карточек: каждая встаёт с лёгкой задержкой, как в галерее.
    private int NextStagger(int step = 55) => _statStagger = Math.Min(900, _statStagger + step);

    /// <summary>
    /// Builds a two-column card: the project title and three animated figures on the left, and a
    /// word-goal ring with its label on the right.
    /// </summary>
    private Border StatisticsHero(StatisticsResult result, double total)
    {
        var d = result.Data;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var kicker = UiText("ПРОЕКТ", 10.5, bold: true); kicker.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        left.Children.Add(kicker);
        var title = UiText(_project.Title, 24, bold: true);
        title.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
        title.TextWrapping = TextWrapping.Wrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Margin = new Thickness(0, 4, 0, 18);
        left.Children.Add(title);
        var figures = new WrapPanel();
        figures.Children.Add(StatisticsHeroFigure(total, v => RuntimeEstimate.Clock(v), "экранное время"));
        figures.Children.Add(StatisticsHeroFigure(result.Pages, v => Math.Round(v).ToString("N0"), "страниц PDF"));
        figures.Children.Add(StatisticsHeroFigure(d.Words, v => Math.Round(v).ToString("N0"), "слов"));
        left.Children.Add(figures);
        grid.Children.Add(left);

        // кольцо выполнения цели
        double goal = (double)d.Words / Math.Max(1, _settings.WordGoal);
        var ringBox = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 6, 0) };
        var ring = new Canvas { Width = 128, Height = 128 };
        var pct = new TextBlock { FontSize = 24, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, Width = 128, FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI") };
        pct.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        var cap = new TextBlock { Text = "цели", FontSize = 11, TextAlignment = TextAlignment.Center, Width = 128 };
        cap.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        // The callback rebuilds the ring from scratch for each progress value p, drawing a full
        // background track and then a foreground arc scaled by p.
        StatAnimate(1100, NextStagger(120), p =>
        {
            ring.Children.Clear();
            DrawRingArc(ring, 64, 64, 54, 10, 0, 1, ThemeBrush("SurfaceSubtle"));
            // The arc is clamped to a full circle, while the text is not: a goal of 2.5 draws a
            // complete arc in the Success colour but reads 250%, and the text is capped at 999%.
            double frac = Math.Clamp(goal, 0, 1) * p;
            // Very small fractions are skipped rather than drawn as a sliver.
            if (frac > 0.002) DrawRingArc(ring, 64, 64, 54, 10, 0, frac, ThemeBrush(goal >= 1 ? "Success" : "Accent"), true);
            pct.Text = Math.Min(999, goal * 100 * p).ToString("0") + "%";
            // The two text blocks are re-added each time because Clear above removed them from the
            // canvas.
            Canvas.SetTop(pct, 40); ring.Children.Add(pct);
            Canvas.SetTop(cap, 72); ring.Children.Add(cap);
        });
        ringBox.Children.Add(ring);
        var goalLabel = UiText($"{d.Words:N0} / {_settings.WordGoal:N0} слов", 11.5, muted: true);
        goalLabel.HorizontalAlignment = HorizontalAlignment.Center;
        goalLabel.TextAlignment = TextAlignment.Center;
        goalLabel.Margin = new Thickness(0, 8, 0, 0);
        ringBox.Children.Add(goalLabel);
        Grid.SetColumn(ringBox, 1);
        grid.Children.Add(ringBox);
        // В узком окне кольцо переносится под цифры.
        grid.SizeChanged += (_, e) =>
        {
            // Below 560 pixels of card width the ring moves to row 0 column 0's next row,
            // left-aligned under the figures; wider cards put it back in the right column.
            bool narrow = e.NewSize.Width < 560;
            Grid.SetColumn(ringBox, narrow ? 0 : 1);
            Grid.SetRow(ringBox, narrow ? 1 : 0);
            ringBox.Margin = narrow ? new Thickness(0, 20, 0, 0) : new Thickness(24, 0, 6, 0);
            ringBox.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        };

        var hero = UiCard(grid, 26);
        hero.Margin = new Thickness(0, 0, 0, 14); hero.CornerRadius = new CornerRadius(18);
        // The fallbacks apply when the theme resource is missing or is not a solid colour brush.
        var accent = (ThemeBrush("Accent") as SolidColorBrush)?.Color ?? Colors.SlateBlue;
        var surface = (ThemeBrush("Surface") as SolidColorBrush)?.Color ?? Colors.White;
        var wash = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        wash.GradientStops.Add(new GradientStop(surface, 0)); wash.GradientStops.Add(new GradientStop(surface, 0.45));
        // The gradient stays flat surface colour for the first 45% and fades into a translucent
        // accent tint, stronger in the dark theme (alpha 48 versus 28).
        wash.GradientStops.Add(new GradientStop(Color.FromArgb(_settings.DarkTheme ? (byte)48 : (byte)28, accent.R, accent.G, accent.B), 1));
        // Freezing makes the brush unmodifiable once it is assigned to the card.
        wash.Freeze();
        hero.Background = wash;
        return hero;
    }

    /// <summary>
    /// Builds one large number with a caption; the number counts up to its value as the animation
    /// progresses.
    /// </summary>
    private UIElement StatisticsHeroFigure(double value, Func<double, string> format, string label)
    {
        var box = new StackPanel { Margin = new Thickness(0, 0, 34, 4) };
        var number = new TextBlock { FontSize = 30, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI") };
        number.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        // The text shows format(value * p), so the figure rises from 0 to the final value; each
        // figure claims a further 70 on the shared stagger counter.
        StatAnimate(900, NextStagger(70), p => number.Text = format(value * p));
        box.Children.Add(number);
        var caption = UiText(label, 12, muted: true);
        caption.Margin = new Thickness(1, 0, 0, 0);
        box.Children.Add(caption);
        return box;
    }
}
