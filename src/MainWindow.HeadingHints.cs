/*
 * Draws a word-count area chart, builds small theme-bound UI pieces, caches per-scene timings, and
 * runs a caret-anchored suggestion popup for the script editor. InitializeStudio wires the timers
 * and events once. QueueHeadingHints restarts a debounce timer whose tick calls ShowHeadingHints,
 * which decides whether the caret's paragraph should get suggestions and fills the popup.
 * HandleHeadingKeys and the item mouse handlers both lead to AcceptHeadingHint, which rewrites the
 * paragraph. Shared flags such as _acceptingHint, _inspecting and _dismissedHeading stop edits
 * made by this code from re-triggering hints or inspector handlers.
 */
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ValvoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Points are spread evenly left to right, with height scaled to Words. If the canvas is
    /// narrower than 80 or there are no points, it returns before Clear, so the previous drawing
    /// stays.
    /// </summary>
    private void DrawActivityGraph(System.Windows.Controls.Canvas canvas, ActivityPoint[] points)
    {
        double width = canvas.ActualWidth;
        if (width < 80 || points.Length == 0) return;
        canvas.Children.Clear();
        const double left = 8, bottom = 24, top = 12;
        // An 8 px margin is kept on each side. Height comes from the canvas's set Height rather
        // than its ActualHeight.
        double usableWidth = Math.Max(1, width - left - 8), usableHeight = canvas.Height - top - bottom;
        // Max(1, …) keeps the divisor above zero when every day has zero words. The 1.08 factor
        // keeps the peak below the top edge: with a peak of 500, max is 540 and the peak sits
        // about 7% down the plot area.
        double max = Math.Max(1, points.Max(p => p.Words)) * 1.08;
        var stroke = ThemeBrush("Accent");
        // A single point is centred. Otherwise x = left + usableWidth·i/(n−1): with five points
        // and usableWidth 184, point 2 lands at 8 + 92 = 100.
        var coordinates = points.Select((p, i) => new Point(left + (points.Length == 1 ? usableWidth / 2 : usableWidth * i / (points.Length - 1)), top + usableHeight * (1 - p.Words / max))).ToArray();
        canvas.Children.Add(new Line{X1 = left, X2 = left + usableWidth, Y1 = top + usableHeight, Y2 = top + usableHeight, Stroke = ThemeBrush("Line"), StrokeThickness = 1});
        if (coordinates.Length > 1)
        {
            // The filled shape starts on the baseline under the first point, runs through every
            // point, then drops back to the baseline under the last one. Its segments are
            // unstroked, so only the polyline draws an outline.
            var figure = new PathFigure{StartPoint = new Point(coordinates[0].X, top + usableHeight), IsClosed = true, IsFilled = true};
            foreach (var p in coordinates) figure.Segments.Add(new LineSegment(p, false));
            figure.Segments.Add(new LineSegment(new Point(coordinates[^1].X, top + usableHeight), false));
            var fill = new PathGeometry(); fill.Figures.Add(figure); fill.Freeze();
            // Passes 80 as the fill argument in the dark theme and 52 otherwise.
            canvas.Children.Add(new System.Windows.Shapes.Path{Data = fill, Fill = AreaFill("ChartTeal", _settings.DarkTheme ? (byte)80 : (byte)52)});
            canvas.Children.Add(new Polyline{Points = new PointCollection(coordinates), Stroke = ThemeBrush("ChartTeal"), StrokeThickness = 2.4, StrokeLineJoin = PenLineJoin.Round});
        }
        var pointBrush = ThemeBrush("Surface");
        for (int i = 0; i < points.Length; i++)
        {
            var dot = new Ellipse{Width = 8, Height = 8, Fill = pointBrush, Stroke = ThemeBrush("ChartTeal"), StrokeThickness = 2, ToolTip = $"{points[i].Day:dd.MM.yyyy}: {points[i].Words:N0} слов"};
            Canvas.SetLeft(dot, coordinates[i].X - 4); Canvas.SetTop(dot, coordinates[i].Y - 4); canvas.Children.Add(dot);
            // Date labels go only on the first and last points unless there are seven points or
            // fewer, which keeps dense charts from overlapping labels.
            if (i == 0 || i == points.Length - 1 || points.Length <= 7)
            {
                var label = UiText(points[i].Day.ToString("dd.MM"), 10, true);
                // Shifting by 15 roughly centres the label under its dot. The clamp keeps it
                // inside the canvas even near the right edge.
                Canvas.SetLeft(label, Math.Clamp(coordinates[i].X - 15, 0, Math.Max(0, width - 35))); Canvas.SetTop(label, top + usableHeight + 6); canvas.Children.Add(label);
            }
        }
    }
    /// <summary>
    /// The foreground is a resource reference, so it follows theme changes without rebuilding the
    /// TextBlock.
    /// </summary>
    private TextBlock UiText(string text, double size = 13, bool muted = false, bool bold = false)
    {
        var label = new TextBlock{Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap};
        label.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
        label.SetResourceReference(TextBlock.ForegroundProperty, muted ? "Muted" : "PrimaryText");
        return label;
    }

    private Border UiCard(UIElement content, double padding = 20)
    {
        var border = new Border { Child = content, Padding = new Thickness(padding), CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 12) };
        border.SetResourceReference(Border.BackgroundProperty, "Surface"); border.SetResourceReference(Border.BorderBrushProperty, "Line");
        return border;
    }

    /// <summary>
    /// Clicks go through RunSafely with the button title, not straight to the action.
    /// </summary>
    private Button UiButton(string title, Action action, bool primary = false)
    {
        var button = new Button { Content = title, Margin = new Thickness(0, 0, 8, 0) };
        if (primary) button.Style = (Style)FindResource("PrimaryButton");
        button.Click += (_, _) => RunSafely(title, action);
        return button;
    }

    private void Section(Panel panel, string title, string? hint = null)
    {
        var heading = UiText(title, 22, bold: true);
        heading.Margin = new Thickness(0, 18, 0, 10); panel.Children.Add(heading);
        if (hint != null) { var note = UiText(hint, 12, true); note.Margin = new Thickness(0, 0, 0, 14); panel.Children.Add(note); }
    }
    /// <summary>
    /// Returns cached timings and rebuilds them only when the script revision moved, a different
    /// project object is loaded, or the scene count changed. CaptureCurrent runs first so the
    /// editor's text is in the model. On rebuild, each scene's RuntimeLabel is refreshed by index,
    /// with "≈ " marking estimated rather than manual times.
    /// </summary>
    private IReadOnlyList<SceneTiming> Timings()
    {
        CaptureCurrent();
        if (_timingRevision != _scriptRevision || !ReferenceEquals(_timingProject, _project) || _timings.Count != _project.Scenes.Count)
        {
            _timings = _sceneTimingCache.Build(_project);
            _timingRevision = _scriptRevision;
            _timingProject = _project;
            for (int i = 0; i < _timings.Count; i++) _project.Scenes[i].RuntimeLabel = (_timings[i].Manual ? "" : "≈ ") + RuntimeEstimate.Clock(_timings[i].Seconds);
        }
        return _timings;
    }

    private void InitializeStudio()
    {
        InspectorAct.ItemsSource = PhaseNames;
        _liveTimer.Tick += OnLiveTimerTick;
        // The hint timer stops itself on its first tick, so each queue produces at most one
        // ShowHeadingHints call.
        _hintTimer.Tick += (_, _) => { _hintTimer.Stop(); ShowHeadingHints(); };
        _headingChoices = new ListBox { BorderThickness = new Thickness(0), MaxHeight = 260, Focusable = false, MinWidth = 290 };
        _headingStage = UiText("", 10, true, true); _headingStage.Margin = new Thickness(12, 10, 12, 6);
        var content = new StackPanel { };
        content.Children.Add(_headingStage); content.Children.Add(_headingChoices);
        var footer = UiText("↑ ↓ выбрать · Tab / Enter вставить · Esc закрыть", 10, true); footer.Margin = new Thickness(12, 6, 12, 10);
        content.Children.Add(footer);
        var popupCard = UiCard(content, 4); popupCard.Margin = new Thickness(0);
        // The popup cannot take focus and stays open on outside clicks, so typing continues in the
        // editor. Relative placement makes the offsets set by PositionHeadingHints editor
        // coordinates.
        _headingPopup = new Popup { PlacementTarget = ScriptEditor, Placement = PlacementMode.Relative, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade, StaysOpen = true, Focusable = false, Child = popupCard };
        ScriptEditor.LostKeyboardFocus += (_, _) => CloseHeadingHints();
        Deactivated += (_, _) => CloseHeadingHints(); Closed += (_, _) => { _liveTimer.Stop(); _hintTimer.Stop(); CloseHeadingHints(); };
        // Only vertical scrolling moves the caret relative to the popup, so horizontal changes are
        // ignored.
        EditorScroll.ScrollChanged += (_, e) => { if (_headingPopup.IsOpen && e.VerticalChange != 0) PositionHeadingHints(); };
        Loaded += (_, _) => { ShowSceneNotes(false); RefreshLiveTiming(); ApplyTimelineExpansion(); };
    }

    /// <summary>
    /// Stop followed by Start restarts the interval, so hints appear only after a pause in calls.
    /// Nothing is queued while a hint is being inserted.
    /// </summary>
    private void QueueHeadingHints()
    {
        if (_loading || _acceptingHint || !_settings.HeadingSuggestions) return;
        _hintTimer.Stop(); _hintTimer.Start();
    }
    private void CloseHeadingHints() { _hintTimer.Stop(); if (_headingPopup != null) _headingPopup.IsOpen = false; }

    /// <summary>
    /// force, used by Ctrl+Space, skips the settings switch, the Esc dismissal and the checks that
    /// the paragraph is already complete or empty.
    /// </summary>
    private void ShowHeadingHints(bool force = false)
    {
        if (_headingPopup == null || _headingChoices == null || _current == null || _loading || _view != "Editor" || !ScriptEditor.IsKeyboardFocusWithin || (!_settings.HeadingSuggestions && !force)) { CloseHeadingHints(); return; }
        var paragraph = ScriptEditor.CaretPosition.Paragraph;
        // Paragraphs longer than 512 symbol offsets get no suggestions.
        if (paragraph == null || paragraph.ContentStart.GetOffsetToPosition(paragraph.ContentEnd) > 512) { CloseHeadingHints(); return; }
        string text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text;
        string key = text.TrimStart().ToUpperInvariant(); var currentKind = GetKind(paragraph);
        // An Action paragraph of at most 10 characters that starts with one of the listed
        // two-letter prefixes is treated as a heading being typed, so heading suggestions are
        // offered before the block is restyled.
        bool typingHeading = currentKind == BlockKind.Action && (key.StartsWith("ИН") || key.StartsWith("НА") || key.StartsWith("IN") || key.StartsWith("EX")) && key.Length <= 10;
        var targetKind = typingHeading ? BlockKind.Heading : currentKind;
        bool contentAccepts = targetKind is BlockKind.Heading or BlockKind.Character or BlockKind.Parenthetical or BlockKind.Transition or BlockKind.Shot;
        string caretTail = new TextRange(ScriptEditor.CaretPosition, paragraph.ContentEnd).Text.Trim();
        // Suggestions appear only with the caret at the end of the text. In a parenthetical, a
        // lone closing ")" after the caret still counts as the end.
        bool caretAtEnd = string.IsNullOrEmpty(caretTail) || targetKind == BlockKind.Parenthetical && caretTail == ")";
        if (!contentAccepts || !caretAtEnd || (!force && text == _dismissedHeading)) { CloseHeadingHints(); return; }
        if (targetKind == BlockKind.Heading)
        {
            var parts = HeadingAssist.Parts(text);
            // A heading whose time part is already a known time of day counts as finished, so the
            // popup stays closed unless forced.
            if (!force && (HeadingAssist.Times.Contains(parts.Time) || parts.Time is "MORNING" or "DAY" or "EVENING" or "NIGHT" or "DAWN" or "DUSK" or "LATER" or "CONTINUOUS"))
            { CloseHeadingHints(); return; }
        }
        else if (targetKind == BlockKind.Parenthetical)
        {
            // An empty "()" parenthetical gives nothing to complete.
            string inside = text.Trim('(', ')', ' ', '\t', '\r', '\n');
            if (!force && inside.Length == 0) { CloseHeadingHints(); return; }
        }
        else if (!force && string.IsNullOrWhiteSpace(text) && targetKind != BlockKind.Character) { CloseHeadingHints(); return; }
        var choices = SmartScriptEngine.SuggestForKind(targetKind, text, _project, _current);
        _headingChoices.Items.Clear();
        foreach (var choice in choices)
        {
            var lineText = new StackPanel();
            lineText.Children.Add(UiText(choice.Label, 13, bold: true));
            lineText.Children.Add(UiText(choice.Detail, 11, true));
            // The tag keeps the target kind with the suggestion so keyboard acceptance restyles
            // the paragraph as the same kind.
            var item = new ListBoxItem { Content = lineText, Tag = (choice, targetKind), Focusable = false };
            // Handling the preview event stops the click from moving the caret or focus before the
            // hint is inserted.
            item.PreviewMouseLeftButtonDown += (_, e) => { e.Handled = true; AcceptHeadingHint(choice, targetKind); };
            _headingChoices.Items.Add(item);
        }
        // The list is cleared before this check, so an empty result also leaves no stale items.
        if (choices.Count == 0) { CloseHeadingHints(); return; }
        _headingStage.Text = choices[0].Stage.ToUpperInvariant(); _headingChoices.SelectedIndex = 0;
        PositionHeadingHints(); bool wasOpen = _headingPopup.IsOpen; _headingPopup.IsOpen = true;
        // The entry animation runs only when the popup goes from closed to open, not on every
        // refresh while typing.
        if (!wasOpen && _headingPopup.Child is FrameworkElement popupCard) AnimateIn(popupCard, 0, false);
    }

    private void PositionHeadingHints()
    {
        if (_headingPopup == null) return;
        // An empty caret rectangle leaves the popup where it was.
        var rect = ScriptEditor.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
        if (rect.IsEmpty) return;
        // X is clamped between 0 and the editor width minus 300 so the roughly 290 px popup stays
        // inside. With a 700 px editor and the caret at 550, the offset is 400.
        _headingPopup.HorizontalOffset = Math.Max(0, Math.Min(rect.X, Math.Max(0, ScriptEditor.ActualWidth - 300)));
        _headingPopup.VerticalOffset = rect.Bottom + 8;
    }

    /// <summary>
    /// Returns true when the key was consumed.
    /// </summary>
    private bool HandleHeadingKeys(KeyEventArgs e)
    {
        if (!ScriptEditor.IsKeyboardFocusWithin) return false;
        // Ctrl+Space works even while the popup is closed and clears any earlier Esc dismissal.
        if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control)
        {
            var kind = GetKind(ScriptEditor.CaretPosition.Paragraph);
            if (kind is BlockKind.Heading or BlockKind.Character or BlockKind.Parenthetical or BlockKind.Transition or BlockKind.Shot)
            { _dismissedHeading = null; ShowHeadingHints(true); return true; }
        }
        if (_headingPopup?.IsOpen != true || _headingChoices == null) return false;
        if (e.Key == Key.Escape)
        {
            var paragraph = ScriptEditor.CaretPosition.Paragraph;
            // Remembers the paragraph text so ShowHeadingHints will not reopen for it until the
            // text changes.
            _dismissedHeading = paragraph == null ? null : new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text;
            CloseHeadingHints(); return true;
        }
        // Arrows, Tab and Enter with any modifier fall through to the editor.
        if (Keyboard.Modifiers != ModifierKeys.None) return false;
        if (e.Key is Key.Down or Key.Up)
        {
            // Moves the selection one step, stopping at the first and last items without wrapping.
            _headingChoices.SelectedIndex = Math.Clamp(_headingChoices.SelectedIndex + (e.Key == Key.Up ? -1 : 1), 0, _headingChoices.Items.Count - 1);
            _headingChoices.ScrollIntoView(_headingChoices.SelectedItem);
            return true;
        }
        if (e.Key is Key.Tab or Key.Enter && _headingChoices.SelectedItem is ListBoxItem item)
        {
            if (item.Tag is ValueTuple<HeadingSuggestion, BlockKind> typed) { AcceptHeadingHint(typed.Item1, typed.Item2); return true; }
            // An item tagged with a bare suggestion is accepted as a heading.
            if (item.Tag is HeadingSuggestion choice) { AcceptHeadingHint(choice); return true; }
        }
        return false;
    }

    private void AcceptHeadingHint(HeadingSuggestion choice, BlockKind targetKind = BlockKind.Heading)
    {
        var paragraph = ScriptEditor.CaretPosition.Paragraph;
        if (paragraph == null) return;
        // State is captured and history recorded before the rewrite so undo returns to the typed
        // text. _acceptingHint blocks QueueHeadingHints while the replacement fires text-change
        // events.
        CaptureCurrent(); RecordHistory(); _acceptingHint = true; CloseHeadingHints();
        try
        {
            // Grouping the clear and insert into one change block makes them a single edit.
            ScriptEditor.BeginChange();
            try
            {
                paragraph.Inlines.Clear(); paragraph.Inlines.Add(new Run(choice.Text));
                StyleParagraph(paragraph, targetKind, _zoom);
            }
            finally { ScriptEditor.EndChange(); }
            // Moves the caret to the last insertion position of the new text, or to ContentEnd if
            // none is found.
            ScriptEditor.CaretPosition = paragraph.ContentEnd.GetInsertionPosition(LogicalDirection.Backward) ?? paragraph.ContentEnd;
        }
        finally { _acceptingHint = false; }
        _editorChanged = true; MarkDirty(true); SyncBlockType(false); ScriptEditor.Focus();
        _dismissedHeading = null;
        // After a heading part other than time of day, hints are queued again so the next part is
        // offered. Choosing the time of day ends the heading.
        if (targetKind == BlockKind.Heading && choice.Stage != "Время суток") { QueueHeadingHints(); return; }
        if (targetKind == BlockKind.Heading && choice.Stage == "Время суток" && _current != null)
        {
            // Only placeholder titles are replaced by a title derived from the finished heading.
            if (_current.Title == "Новая сцена" || _current.Title == "Первая сцена" || _current.Title == "Без названия")
            {
                string? derived = SmartScriptEngine.SuggestDerivedSceneTitle(choice.Text);
                // Derived titles of two characters or fewer are ignored.
                if (derived != null && derived.Length > 2)
                {
                    _current.Title = derived;
                    if (HeaderScenePill != null) HeaderScenePill.Text = "Сцена " + _current.Number + " · " + _current.Title;
                    UpdateInspector();
                    SceneList.Items.Refresh();
                }
            }
        }
    }

    /// <summary>
    /// Fills the editor header, scene runtime line, inspector and project totals from the current
    /// scene's timing. If the scene has no timing entry, nothing changes.
    /// </summary>
    private void RefreshLiveTiming()
    {
        if (_current == null || _loading) return;
        var timings = Timings();
        var timing = timings.FirstOrDefault(t => t.SceneId == _current.Id);
        if (timing == null) return;
        EditorSceneTitle.Text = _current.Number + ". " + _current.Title;
        if (HeaderScenePill != null) HeaderScenePill.Text = "Сцена " + _current.Number + " · " + _current.Title;
        // The word count is summed over every block of the current scene.
        SceneRuntime.Text = (timing.Manual ? "" : "≈ ") + RuntimeEstimate.Clock(timing.Seconds) + "  ·  " + _current.Blocks.Sum(b => ScreenplayRules.WordCount(ScreenplayRules.Text(b))) + " слов  ·  " + _current.Status;
        InspectorRuntime.Text = (timing.Manual ? "" : "≈ ") + RuntimeEstimate.Clock(timing.Seconds);
        InspectorTimingHint.Text = timing.Manual ? "Задано вручную. По тексту ≈ " + RuntimeEstimate.Clock(timing.EstimatedSeconds) + "." : "Оценка по действию и диалогам. Обновляется при наборе.";
        ProjectStats.Text = $"{timings.Count} сцен · ≈ {RuntimeEstimate.Clock(timings.Sum(r => r.Seconds))}";
        UpdateInspector();
    }

    /// <summary>
    /// While _inspecting is set, the inspector change handlers ignore events caused by these
    /// programmatic updates. A field that holds keyboard focus is not overwritten, so text being
    /// typed there is kept.
    /// </summary>
    private void UpdateInspector()
    {
        if (_current == null || _inspecting) return;
        _inspecting = true;
        try
        {
            if (!InspectorTitle.IsKeyboardFocusWithin) InspectorTitle.Text = _current.Title;
            if (!InspectorSummary.IsKeyboardFocusWithin) InspectorSummary.Text = _current.Summary;
            InspectorAct.SelectedIndex = _current.Phase;
            // Any status other than the two named ones shows as index 0.
            InspectorStatus.SelectedIndex = _current.Status == "На правку" ? 1 : _current.Status == "Готово" ? 2 : 0;
            RenderInspectorColors();
        }
        finally { _inspecting = false; }
    }

    /// <summary>
    /// Title edits are written straight into the scene, and a blank title becomes the placeholder.
    /// Unlike choice changes, these edits record no history step.
    /// </summary>
    private void InspectorText_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading || _inspecting || _current == null) return;
        CaptureCurrent();
        if (sender == InspectorTitle)
        { _current.Title = string.IsNullOrWhiteSpace(InspectorTitle.Text) ? "Без названия" : InspectorTitle.Text; if (HeaderScenePill != null) HeaderScenePill.Text = "Сцена " + _current.Number + " · " + _current.Title; }
        else _current.Summary = InspectorSummary.Text;
        MarkDirty(true); SceneList.Items.Refresh();
    }

    private void InspectorChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _inspecting || _current == null) return;
        CaptureCurrent(); RecordHistory();
        // Phase is clamped to 0–3, so an empty selection (−1) stores 0.
        if (sender == InspectorAct) _current.Phase = Math.Clamp(InspectorAct.SelectedIndex, 0, 3);
        else _current.Status = InspectorStatus.SelectedIndex == 1 ? "На правку" : InspectorStatus.SelectedIndex == 2 ? "Готово" : "Черновик";
        MarkDirty(true); RefreshVisuals();
    }

    private void ManualTiming_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // The dialog starts with the scene's current duration, rounded and at least 1 second.
        var result = EditFields("Время сцены", new[]{"Длительность, секунд · 1–14400"}, new[]{Math.Max(1, Math.Round(Timings().First(t => t.SceneId == _current.Id).Seconds)).ToString()});
        if (result == null) return;
        // A comma is accepted as the decimal mark, so "90,5" parses as 90.5. Values outside
        // 1–14400 seconds or non-finite values are rejected with a message and nothing changes.
        if (!double.TryParse(result[0].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds) || !double.IsFinite(seconds) || seconds is < 1 or > 14400) { Info("Введите от 1 до 14400 секунд."); return; }
        CaptureCurrent(); RecordHistory(); _current.RuntimeOverrideSeconds = seconds; MarkDirty(true); RefreshVisuals();
    }

    /// <summary>
    /// Clears the scene's manual duration and switches the project's timing back to automatic.
    /// </summary>
    private void AutoTiming_Click(object sender, RoutedEventArgs e)
    { if (_current == null) return; CaptureCurrent(); RecordHistory(); _current.RuntimeOverrideSeconds = null; _project!.Timing.Automatic = true; MarkDirty(true); RefreshVisuals(); }

    private void SceneList_DragStart(object sender, MouseButtonEventArgs e)
    {
        // Records where the press began and which scene item is under it. The id is null when the
        // press is not on an item.
        _sceneDragOrigin = e.GetPosition(SceneList);
        _sceneDragId = (Ancestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as SceneData)?.Id;
    }
    private void SceneList_DragMove(object sender, MouseEventArgs e)
    {
        // A drag starts only after the pointer moves 8 px or more with the left button held.
        if (e.LeftButton != MouseButtonState.Pressed || _sceneDragId == null || (e.GetPosition(SceneList) - _sceneDragOrigin).Length < 8) return;
        // The id is cleared before DoDragDrop so one press starts at most one drag. Playback is
        // paused and hints are closed first.
        string id = _sceneDragId; _sceneDragId = null; PauseTimeline(); CloseHeadingHints();
        DragDrop.DoDragDrop(SceneList, new DataObject(SceneDragFormat, id), DragDropEffects.Move);
    }
    /// <summary>
    /// Only data in the scene drag format is accepted as a move.
    /// </summary>
    private void SceneList_DragOver(object sender, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(SceneDragFormat) ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; }

    // The nearest T up the tree; text runs are not visuals, so they climb the logical tree.
    private static T? Ancestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T) d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }
}
