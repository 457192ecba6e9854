/*
 * Handles scene and character management in the main window: it rebuilds the scene list, scene
 * cards, character cards and the interactive timeline, and runs the add, edit, move, duplicate and
 * delete commands. Each command validates its input first, then calls CaptureCurrent and
 * RecordHistory before changing _project. Changes to list selection are wrapped in _loading and
 * WithUnfilteredScenes. MarkDirty and RefreshVisuals run last. RefreshVisuals clears the word
 * counts, the timing cache and the revision counters so that statistics and the timeline are
 * recomputed. The timeline then rebuilds its canvas only when the timing revision or the per-scene
 * layout signature has changed.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;

namespace ValvoLor;

public partial class MainWindow
{
    /// <summary>
    /// Central re-render after any project change. Derived caches are cleared before anything is
    /// drawn, so every render below reads fresh word counts and timings rather than values from
    /// before the change.
    /// </summary>
    private void RefreshVisuals()
    {
        _wordCounts.Clear();
        _sceneTimingCache.Invalidate(null);
        // Both revision counters are reset here. RenderInteractiveTimeline later compares them,
        // together with the layout signature, to decide whether to rebuild the canvas or only move
        // the highlight and playhead.
        _timingRevision = -1;
        _timelineRenderRevision = -1;
        // Renumbering must happen before the list refresh so the list shows numbers that match the
        // new scene order.
        Renumber();
        SceneList.Items.Refresh();
        // Обновление результатов без повторного ввода фильтра: новая сцена сразу
        // должна появиться там, куда подходит текущий запрос.
        if (!string.IsNullOrEmpty(SceneFilterBox?.Text))
        {
            ApplySceneFilter();
        }
        // ListBox notifies SelectionChanged synchronously when ItemsSource changes.
        // The grid contains an editable card for _current; replacing it during refresh
        // would re-enter RefreshVisuals before _current is initialized.
        _refreshingSceneCards = true;
        try
        {
            // ItemsSource is reassigned and refreshed, then the selection is set back to _current
            // so the card for the open scene stays highlighted after the rebuild.
            SceneCards.ItemsSource = _project.Scenes;
            SceneCards.Items.Refresh();
            SceneCards.SelectedItem = _current;
        }
        finally
        {
            _refreshingSceneCards = false;
        }
        UpdateBookmarkButtonState();
        RenderCharacters();
        // Only the view currently on screen is re-rendered. Other views are presumably drawn when
        // they are opened.
        if (_view == "Board") RenderBoard();
        if (_view == "Materials") RenderMaterials();
        if (_view == "Stats") RenderStatistics();
        // Smart diagnostics are recomputed only when inspector tab 1 is selected and the right
        // panel is visible.
        if (_inspectorTab == 1 && RightPanel.Visibility == Visibility.Visible) RenderSmartDiagnostics();
        RenderTimeline();
        RefreshCharacterInsertion();
        UpdateStats();
        RefreshLiveTiming();
    }

    /// <summary>
    /// Builds one clickable scene card. It has a 5 px stripe coloured by phase, a header with the
    /// title and the runtime, and the summary or a placeholder. With board set, the card gets a
    /// fixed 256 px width, a taller summary clip (74 px instead of 38) and a phase-name line.
    /// </summary>
    private Button CreateSceneCard(SceneData scene, bool board)
    {
        bool current = scene == _current;
        var button = new Button
        {
            Background = ThemeBrush("Surface"),
            BorderThickness = new Thickness(1),
            BorderBrush = current ? ThemeBrush("Accent") : ThemeBrush("Line"),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, board ? 14 : 0, 12),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ToolTip = "Открыть сцену. Двойной щелчок — изменить карточку."
        };
        if (board) { button.Width = 256; button.MinHeight = 150; }
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new Border { Background = HexBrush(StripeColors[scene.Phase]), CornerRadius = new CornerRadius(3) });
        var body = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(body, 1); grid.Children.Add(body);
        var head = new DockPanel();
        var runtime = new TextBlock { Text = scene.RuntimeLabel, Foreground = ThemeBrush("Muted"), FontSize = 12, Margin = new Thickness(8, 0, 0, 0) };
        // The runtime is added before the title because a DockPanel's last child fills the
        // remaining space. The title therefore takes what is left and trims with an ellipsis,
        // while the runtime stays fully visible on the right.
        DockPanel.SetDock(runtime, Dock.Right);
        head.Children.Add(runtime);
        head.Children.Add(new TextBlock { Text = (scene.Bookmarked ? "★ " : "") + scene.Number + "  " + scene.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        body.Children.Add(head);
        body.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(scene.Summary) ? "Добавьте описание сцены…" : scene.Summary, TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrush("Muted"), FontSize = 12, Margin = new Thickness(0, 8, 0, 0), MaxHeight = board ? 74 : 38 });
        if (board) body.Children.Add(new TextBlock { Text = PhaseNames[scene.Phase], Foreground = HexBrush("#8052E5"), FontSize = 11, Margin = new Thickness(0, 14, 0, 0) });
        button.Content = grid;
        button.Click += (_, _) => SelectScene(scene);
        // A double click selects the scene first, because EditScene_Click always works on
        // _current.
        button.MouseDoubleClick += (_, _) => { SelectScene(scene); EditScene_Click(this, new RoutedEventArgs()); };
        var menu = new ContextMenu();
        // Each context-menu item selects its scene before running its action. Edit, move,
        // duplicate and delete all act on _current, so without this they would affect whichever
        // scene was open before.
        void item(string title, Action action) { var i = new MenuItem { Header = title }; i.Click += (_, _) => { SelectScene(scene); action(); }; menu.Items.Add(i); }
        item("Изменить", () => EditScene_Click(this, new RoutedEventArgs()));
        item("Переместить выше", () => MoveScene(-1));
        item("Переместить ниже", () => MoveScene(1));
        item("Дублировать", () => DuplicateScene_Click(this, new RoutedEventArgs()));
        item("Удалить", () => DeleteScene_Click(this, new RoutedEventArgs()));
        button.ContextMenu = menu;
        return button;
    }

    /// <summary>
    /// Clicking the scene that is already current only switches to the editor view. Any other scene
    /// is selected through SceneList. In both cases keyboard focus returns to the script editor.
    /// </summary>
    private void SelectScene(SceneData scene)
    {
        // Restore logical focus to the active editor.
        if (scene == _current) Navigate("Editor");
        else SceneList.SelectedItem = scene;
        ScriptEditor.Focus();
    }

    /// <summary>
    /// Rebuilds both character panels from scratch on every call. CharacterCards gets a full card
    /// for every character, and the sidebar gets compact buttons for at most the first two. The
    /// avatar shows the upper-cased first letter of the name, or "?" for an empty name.
    /// </summary>
    private void RenderCharacters()
    {
        SidebarCharacters.Children.Clear();
        CharacterCards.Children.Clear();
        foreach (var character in _project.Characters)
        {
            var grid = new StackPanel { Margin = new Thickness(15) };
            var row = new DockPanel();
            var avatar = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = ThemeBrush("Pressed"), Margin = new Thickness(0, 0, 12, 0) };
            avatar.Child = new TextBlock { Text = character.Name.Length > 0 ? character.Name.Substring(0, 1).ToUpperInvariant() : "?", Foreground = ThemeBrush("Accent"), FontWeight = FontWeights.Bold, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(avatar, Dock.Left); row.Children.Add(avatar);
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = character.Name, FontSize = 17, FontWeight = FontWeights.SemiBold });
            names.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(character.Role) ? "Персонаж" : character.Role, Foreground = ThemeBrush("Accent"), FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
            row.Children.Add(names);
            grid.Children.Add(row);
            if (!string.IsNullOrWhiteSpace(character.Description))
                grid.Children.Add(new TextBlock { Text = character.Description, TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrush("Muted"), Margin = new Thickness(0, 8, 0, 0) });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 11, 0, 0) };
            var reply = new Button { Content = "+ Реплика в сцену", Margin = new Thickness(0, 0, 6, 0) };
            reply.Click += (_, _) => InsertCharacter(character);
            var edit = new Button { Content = "Изменить", Margin = new Thickness(0, 0, 6, 0) };
            edit.Click += (_, _) => EditCharacter(character);
            var remove = new Button { Content = "Удалить", Foreground = HexBrush("#B83D4B") };
            remove.Click += (_, _) =>
            {
                // Removing a character needs confirmation. It removes only the character entry
                // from the project and does not touch the script blocks, as the dialog text says.
                if (ShowModernDialog("Удалить персонажа", "Удалить персонажа «" + character.Name + "»? Текст сценария останется.",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, "Удалить", "Отмена") != MessageBoxResult.Yes) return;
                // The current document is captured and a history entry recorded before removal so
                // that undo can restore the character. The panels are then redrawn.
                CaptureCurrent(); RecordHistory(); _project.Characters.Remove(character); MarkDirty(true); RenderCharacters();
            };
            buttons.Children.Add(reply); buttons.Children.Add(edit); buttons.Children.Add(remove); grid.Children.Add(buttons);
            CharacterCards.Children.Add(new Border { Background = ThemeBrush("Surface"), BorderBrush = ThemeBrush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 0, 10), Child = grid });
        }
        // The entrance animation runs only when the Characters view is on screen.
        if (_view == "Characters") AnimateChildrenIn(CharacterCards, 0, 18, 12);
        // Take(2) limits the sidebar to the first two characters. A project with fewer characters
        // simply gets fewer buttons.
        foreach (var character in _project.Characters.Take(2))
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            var avatar = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = ThemeBrush("Pressed") };
            avatar.Child = new TextBlock { Text = character.Name.Length > 0 ? character.Name.Substring(0, 1).ToUpperInvariant() : "?", Foreground = ThemeBrush("Accent"), FontWeight = FontWeights.SemiBold, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(avatar);
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = character.Name, FontWeight = FontWeights.SemiBold, FontSize = 12.5 });
            names.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(character.Role) ? "Персонаж" : character.Role, Foreground = ThemeBrush("Muted"), FontSize = 11, Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(names, 1); content.Children.Add(names);
            var button = new Button { Content = content, Padding = new Thickness(4), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            button.Click += (_, _) => EditCharacter(character);
            SidebarCharacters.Children.Add(button);
        }
        RefreshCharacterInsertion();
    }

    /// <summary>
    /// Resizes are ignored while a timeline render is in progress or the timeline is hidden.
    /// Otherwise the rebuild is queued rather than done synchronously inside the size event.
    /// </summary>
    private void TimelineScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_renderingTimeline || !_settings.ShowTimeline) return;
        QueueTimelineLayout();
    }

    private void RenderTimeline()
    {
        RenderInteractiveTimeline();
    }

    // The timeline: a ruler (the top 18 px are the scrub strip), a card per scene as wide as its time (TimelineMap),
    // a handle on each card's right edge that sets the time by hand, the playhead. Rebuilt only when the layout changed.
    private void RenderInteractiveTimeline()
    {
        // Re-entrant calls, an active resize drag and a hidden timeline all skip rendering. A
        // rebuild in the middle of a drag would replace the Thumb being dragged.
        if (_renderingTimeline || _timelineResizing || !_settings.ShowTimeline) return;
        var timings = Timings();
        // Before the first layout pass ViewportWidth is 0, so the control's ActualWidth is used
        // instead.
        var viewport = TimelineScroll.ViewportWidth > 0 ? TimelineScroll.ViewportWidth : TimelineScroll.ActualWidth;
        var layout = new TimelineLayout { owner = this, newMap = new TimelineMap(timings, viewport, _timelineZoom) };
        // The signature joins one string per scene. If both it and the timing revision match the
        // last build, the existing cards are kept and only the selection highlight and playhead
        // are updated.
        var signature = string.Join("|", timings.Select(layout.SceneSignature));
        if (_timelineRenderRevision == _timingRevision && signature == _lastTimelineLayoutSig)
        {
            HighlightTimelineSelection();
            UpdateTimelinePlayhead();
            return;
        }
        // The flag is cleared in finally so that an exception during the rebuild cannot leave the
        // timeline permanently blocked from rendering.
        _renderingTimeline = true;
        try
        {
            var map = _timelineMap = layout.newMap;
            _timelineRenderRevision = _timingRevision;
            _lastTimelineLayoutSig = signature;
            TimelineCanvas.Children.Clear();
            _timelineCards.Clear();
            // Clearing the canvas removes the old drop indicator, so the reference is dropped too.
            // Timeline_DragOver will create a new one.
            _dropIndicator = null;
            TimelineCanvas.Width = map.Width;
            // When the canvas has no explicit height (NaN), cards are 44 px tall. Otherwise they
            // take the canvas height minus 32 px.
            var cardHeight = double.IsNaN(TimelineCanvas.Height) ? 44 : TimelineCanvas.Height - 32;
            var muted = ThemeBrush("Muted");
            layout.raw = 80 / map.Scale;
            // raw is the number of seconds spanned by 80 px; at a scale of 2 px per second it is
            // 40. The first candidate step that ReachesRaw accepts becomes the tick spacing, and
            // 7200 seconds is used when none is accepted.
            var step = new double[] { 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600 }.FirstOrDefault(layout.ReachesRaw, 7200);
            // Ticks run from 0 up to and including the total. Each tick is a 5 px mark at y 13
            // with its clock label just above it at y 1.
            for (var t = 0.0; t <= map.Total; t += step)
            {
                PlaceOnTimeline(new System.Windows.Shapes.Line { Y2 = 5, Stroke = muted, StrokeThickness = 1 }, map.XAt(t), 13);
                PlaceOnTimeline(new TextBlock { Text = RuntimeEstimate.Clock(t), FontSize = 10, Foreground = muted }, map.XAt(t) + 3, 1);
            }
            // Scenes, timings and map slots are indexed in parallel by i, so Timings() and
            // TimelineMap must list scenes in _project.Scenes order.
            for (var i = 0; i < timings.Count; i++)
            {
                var scene = _project.Scenes[i];
                var slot = map.Slots[i];
                var block = new TimelineSceneBlock { layout = layout, scene = scene, time = timings[i], width = slot.Width };
                // The card is 4 px narrower than its slot and placed at slot.X + 2, which leaves a
                // 2 px gap on each side. A minimum width of 14 keeps very short scenes clickable.
                block.grid = new Grid { Width = Math.Max(14, slot.Width - 4), Height = cardHeight, ClipToBounds = true };
                var name = new TextBlock { Text = scene.Number + "  " + scene.Title, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(7, 5, 7, 0) };
                name.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
                block.grid.Children.Add(name);
                // The "≈ " prefix marks an estimated time. Manually set times are shown without
                // it.
                block.grid.Children.Add(new TextBlock { Text = (timings[i].Manual ? "" : "≈ ") + RuntimeEstimate.Clock(timings[i].Seconds), FontSize = 10.5, Foreground = muted, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(7, 0, 7, 5) });
                var menu = new ContextMenu();
                var manual = new MenuItem { Header = "Задать время вручную…" };
                manual.Click += block.ManualTiming_Click;
                var auto = new MenuItem { Header = "Время по тексту" };
                auto.Click += block.AutoTiming_Click;
                menu.Items.Add(manual);
                menu.Items.Add(auto);
                block.button = new Button
                {
                    Content = block.grid, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Left, Focusable = false,
                    ContextMenu = menu, Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = $"{scene.Number}. {scene.Title}\n{RuntimeEstimate.Clock(timings[i].Start)} – {RuntimeEstimate.Clock(timings[i].End)}",
                };
                block.button.PreviewMouseLeftButtonDown += block.Button_PreviewMouseLeftButtonDown;
                block.button.MouseMove += block.Button_MouseMove;
                block.button.Click += block.Button_Click;
                block.button.MouseDoubleClick += block.Button_MouseDoubleClick;
                // Cards are registered by scene Id so later code can find a scene's card without
                // rebuilding the timeline.
                _timelineCards[scene.Id] = block.button;
                PlaceOnTimeline(block.button, slot.X + 2, 22);
                // An invisible 6 px Thumb straddles the card's right edge at slot.X + Width - 5.
                // TimelineResize receives the map scale captured at build time, so a drag works
                // with the scale this layout was drawn at.
                var handle = new Thumb { Width = 6, Height = cardHeight, Opacity = 0, Cursor = System.Windows.Input.Cursors.SizeWE, ToolTip = "Потяните, чтобы задать время сцены" };
                var resize = new TimelineResize { block = block, scale = map.Scale };
                handle.DragStarted += resize.Thumb_DragStarted;
                handle.DragDelta += resize.Thumb_DragDelta;
                handle.DragCompleted += resize.Thumb_DragCompleted;
                PlaceOnTimeline(handle, slot.X + slot.Width - 5, 22);
            }
            // The playhead is recreated on every rebuild and placed at 0; UpdateTimelinePlayhead
            // moves it afterwards. Z-index 10 keeps it above the cards, and turning off hit
            // testing lets clicks pass through to them.
            _playheadLine = new System.Windows.Shapes.Line { Y2 = cardHeight + 26, StrokeThickness = 2, IsHitTestVisible = false };
            _playheadTriangle = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, IsHitTestVisible = false };
            _playheadLine.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Accent");
            _playheadTriangle.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Accent");
            foreach (var mark in new UIElement[] { _playheadLine, _playheadTriangle })
            {
                PlaceOnTimeline(mark, 0, 0);
                Panel.SetZIndex(mark, 10);
            }
            TimelineDuration.Text = TranslateUi("Всего") + " · " + RuntimeEstimate.Clock(map.Total);
            HighlightTimelineSelection();
            UpdateTimelinePlayhead();
            // The intro animation plays once, and only after the window has loaded; until then the
            // pending flag stays set.
            if (_timelineIntroPending && IsLoaded)
            {
                _timelineIntroPending = false;
                AnimateChildrenIn(TimelineCanvas, 0, 12, 40);
            }
        }
        finally { _renderingTimeline = false; }
    }

    // Dragging a scene (from the list or the timeline) over the timeline: a line where it would land.
    private void Timeline_DragOver(object sender, DragEventArgs e)
    {
        // The event is always marked handled. A drop is refused when there is no map or no slots,
        // or when the data is not a dragged scene.
        e.Handled = true;
        if (_timelineMap is not { Slots.Count: > 0 } map || !e.Data.GetDataPresent(SceneDragFormat)) { e.Effects = DragDropEffects.None; return; }
        e.Effects = DragDropEffects.Move;
        var index = map.InsertionAt(e.GetPosition(TimelineCanvas).X);
        // An insertion index equal to the slot count means the end of the timeline. The line is
        // then drawn at the right edge of the last slot instead of at a slot's left edge.
        var x = index < map.Slots.Count ? map.Slots[index].X : map.Slots[^1].X + map.Slots[^1].Width;
        // The indicator is created once per drag and afterwards only moved. ClearDropIndicator and
        // a rebuild of the canvas remove it.
        if (_dropIndicator is null)
        {
            _dropIndicator = new System.Windows.Shapes.Line { Y1 = 18, Y2 = TimelineCanvas.ActualHeight - 4, StrokeThickness = 3, IsHitTestVisible = false };
            _dropIndicator.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Accent");
            PlaceOnTimeline(_dropIndicator, x, 0);
        }
        Canvas.SetLeft(_dropIndicator, x);
    }

    private void Timeline_Drop(object sender, DragEventArgs e)
    {
        ClearDropIndicator();
        if (_timelineMap is null || e.Data.GetData(SceneDragFormat) is not string id) return;
        var index = _timelineMap.InsertionAt(e.GetPosition(TimelineCanvas).X);
        // When the dragged scene sits before the insertion point, taking it out shifts later
        // positions down by one. For example, scene 1 dropped at insertion point 4 ends up at
        // index 3.
        if (_project.Scenes.ToList().FindIndex(s => s.Id == id) < index) index--;
        MoveTimelineScene(id, index);
        e.Handled = true;
    }

    /// <summary>
    /// Timeline zoom is multiplicative, so one zoom in followed by one zoom out returns to the same
    /// scale. Editor zoom, by contrast, moves in additive steps of 0.1.
    /// </summary>
    private void TimelineZoomIn_Click(object sender, RoutedEventArgs e) =>
        ZoomTimeline(1.5);
    private void TimelineZoomOut_Click(object sender, RoutedEventArgs e) =>
        ZoomTimeline(1.0 / 1.5);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetManualZoom(_zoom + .1);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetManualZoom(_zoom - .1);
    private void UpdateZoomStatus()
    {
        // Shows the editor zoom as a rounded percentage; 0.45 displays as "45%".
        if (ZoomStatus != null) ZoomStatus.Text = Math.Round(_zoom * 100) + "%";
    }

    private void SetZoom(double zoom)
    {
        // The zoom is clamped to 0.45–1.5, so a request for 2.0 becomes 1.5. A change under 0.0001
        // counts as no change: the setting is saved and the status and geometry refreshed without
        // restyling any paragraphs.
        double next = Math.Clamp(zoom, .45, 1.5);
        if (Math.Abs(next - _zoom) < .0001)
        {
            _settings.EditorZoom = _zoom;
            UpdateZoomStatus();
            ApplyEditorGeometry();
            return;
        }
        _zoom = next;
        // The previous _loading value is restored rather than reset to false, so a caller that was
        // already loading keeps its state. The flag stays set while the font size changes and
        // every paragraph is restyled.
        bool oldLoading = _loading;
        _loading = true;
        try
        {
            ScriptEditor.Document.FontSize = ScreenplayLayout.Pixels(ScreenplayLayout.FontPoints) * _zoom;
            _settings.EditorZoom = _zoom;
            foreach (var paragraph in ScriptEditor.Document.Blocks.OfType<Paragraph>()) StyleParagraph(paragraph, GetKind(paragraph), _zoom);
        }
        finally { _loading = oldLoading; }
        UpdateZoomStatus();
        ApplyEditorGeometry();
    }

    private void UpdateStats()
    {
        // WPF can transiently query editor controls while _current is not set:
        // TabControl.SelectedIndex reads the current view during XAML load, and
        // ListBox selection can be synchronized before Render initializes _current.
        // Keep this statistics entry point dormant until a real scene is loaded.
        if (_current == null) return;
        UpdateWordStats();
        int words = _wordCounts.Values.Sum();
        // Pages are estimated at 200 words each, rounded up, with a minimum of one. 0 words gives
        // 1 page and 401 words gives 3.
        int pages = Math.Max(1, (int)Math.Ceiling(words / 200.0));
        PageStatus.Text = "Сцена " + _current.Number + " · ~" + pages + " стр.";
        PageStatus.ToolTip = "Оценка по объёму текста. Точная вёрстка — в предпросмотре.";
        PaperNumber.Text = _current.Number + ".";
        if (HeaderScenePill != null) HeaderScenePill.Text = "Сцена " + _current.Number + " · " + _current.Title;
        // The project runtime is the sum of every scene's timing, whether estimated or manual.
        ProjectStats.Text = _project.Scenes.Count + " сцен · ≈ " + RuntimeEstimate.Clock(Timings().Sum(t => t.Seconds));
        UpdateFullscreenDockStatus();
    }

    private void AddScene_Click(object sender, RoutedEventArgs e)
    {
        // The project is capped at 2000 scenes, and the check happens before any history entry is
        // recorded.
        if (_project.Scenes.Count >= 2000) { Info("Достигнут предел: 2000 сцен."); return; }
        CaptureCurrent(); RecordHistory();
        // A new scene inherits the current scene's phase, or phase 0 when nothing is open. It
        // starts with an empty heading block and an empty action block.
        var scene = new SceneData { Phase = _current?.Phase ?? 0 };
        scene.Blocks = new List<BlockData> { BlockData.TextBlock(BlockKind.Heading, ""), BlockData.TextBlock(BlockKind.Action, "") };
        if (_project.SceneNumbersLocked) scene.Number = NextLockedNumber();
        _loading = true;
        // The scene is added with the filter lifted and _loading set, so the selection change made
        // here does not go through the normal scene-switch path. _current is then assigned and
        // loaded explicitly.
        try { WithUnfilteredScenes(() => { _project.Scenes.Add(scene); Renumber(); SceneList.SelectedItem = scene; }); }
        finally { _loading = false; }
        _current = scene; LoadCurrentDocument(true); MarkDirty(true); RefreshVisuals();
        ScriptEditor.CaretPosition = ScriptEditor.Document.ContentStart;
        ScriptEditor.Focus();
        // Даже пустая новая сцена начинается заглавным словом — меню
        // появляется по обещанию из раздела «Что нового», без escape-скана.
        QueueHeadingHints();
    }

    // Locked numbering (shooting script): a new scene takes the highest number + 1, as StudioImport.AppendScenes does.
    private string NextLockedNumber() =>
        (_project.Scenes.Select(s => int.TryParse(s.Number, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString("00");

    // Locked numbering: a scene inserted after 12 becomes 12A, then 12B, … (the first letter not yet taken).
    private string LockedInsertedNumber(string after)
    {
        // The stem is the leading digits of the number, so "12B" gives "12". A number with no
        // leading digits is used whole as its own stem.
        var stem = string.Concat(after.TakeWhile(char.IsDigit));
        if (stem.Length == 0) stem = after;
        var used = _project.Scenes.Select(s => s.Number).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Letters are tried from A to Z, ignoring case against existing numbers. With 12A and 12B
        // taken, the result is 12C. Once all 26 are taken, the next whole locked number is
        // returned instead.
        for (var letter = 'A'; letter <= 'Z'; letter++)
            if (!used.Contains(stem + letter)) return stem + letter;
        return NextLockedNumber();
    }

    /// <summary>
    /// Fields are read by position: 0 is the title, 2 the minutes (1–240) and 3 the act (1–4).
    /// Field 1 is not checked. The act maps to phase 0–3. On failure the out values may be left as
    /// TryParse set them.
    /// </summary>
    private bool ValidateSceneInput(string[] input, out int minutes, out int phase)
    {
        phase = 0; minutes = 2;
        if (string.IsNullOrWhiteSpace(input[0])) { Info("Укажите название сцены."); return false; }
        if (!int.TryParse(input[2], out minutes) || minutes < 1 || minutes > 240) { Info("Длительность: целое число от 1 до 240 минут."); return false; }
        if (!int.TryParse(input[3], out int act) || act < 1 || act > 4) { Info("Выберите акт."); return false; }
        phase = act - 1; return true;
    }

    private void EditScene_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // The runtime field is pre-filled with 0 when the scene has no override, which matches the
        // "0 = по тексту" convention in the prompt.
        var input = EditFields("Параметры сцены",
            new[] { "Название", "Краткое описание", "Длительность, секунд · 0 = по тексту", "Акт: 1, 2, 3 или 4 — эпилог" },
            new[] { _current.Title, _current.Summary, _current.RuntimeOverrideSeconds.GetValueOrDefault().ToString(), (_current.Phase + 1).ToString() });
        if (input == null) return;
        // The time accepts a comma as the decimal separator and is parsed with the invariant
        // culture. Infinite values and NaN are rejected, and the range is 0 to 240 × 60 = 14400
        // seconds.
        if (string.IsNullOrWhiteSpace(input[0]) ||
            !double.TryParse(input[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double runtime) ||
            !double.IsFinite(runtime) || runtime < 0 || runtime > 240 * 60)
        { Info("Введите название и время от 0 до 14400 секунд."); return; }
        if (!int.TryParse(input[3], out int act) || act < 1 || act > 4) { Info("Акт: 1, 2 или 3. Цифра 4 — эпилог."); return; }
        // All validation finishes before CaptureCurrent and RecordHistory, so cancelled or invalid
        // input leaves no undo entry. The title is trimmed but the summary is stored as typed.
        CaptureCurrent(); RecordHistory();
        _current.Title = input[0].Trim(); _current.Summary = input[1];
        // A positive time becomes a manual override. Zero clears the override to null so the scene
        // goes back to estimated timing.
        _current.RuntimeOverrideSeconds = runtime > 0 ? runtime : null;
        // A zero runtime means the scene now relies on estimated timing.  If the
        // project was previously in Manual mode, every pixel-space timeline entry
        // would otherwise keep rendering its stale manual width as well as the new
        // automatic duration.  Resetting the mode here gives both editor views a
        // meaningful timing basis immediately after the dialog is saved.
        if (runtime == 0) _project.Timing.Automatic = true;
        _current.Phase = act - 1;
        MarkDirty(true); RefreshVisuals();
    }

    private void DeleteScene_Click(object sender, RoutedEventArgs e)
    {
        // Deletion is refused with no scene open, when it would leave the project empty, or when
        // CollabCanDelete objects. Only then is the user asked to confirm.
        if (_current == null) return;
        if (_project.Scenes.Count <= 1) { Info("В проекте должна остаться хотя бы одна сцена."); return; }
        if (!CollabCanDelete(_current)) return;
        if (ShowModernDialog("Удаление сцены", "Удалить сцену «" + _current.Title + "» вместе с текстом?",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, "Удалить", "Отмена") != MessageBoxResult.Yes) return;
        CaptureCurrent(); RecordHistory();
        var removed = _current; int index = _project.Scenes.IndexOf(removed);
        if (index < 0) return;
        // The timeline is paused before the scene list changes under it.
        PauseTimeline();
        _loading = true;
        // Remembered scroll and caret positions for the removed Id are dropped. The new current
        // scene is the one that moved into the deleted index, or the new last scene: deleting
        // index 4 of 5 selects index 3.
        try { WithUnfilteredScenes(() => { _project.Scenes.RemoveAt(index); Renumber(); _sceneScroll.Remove(removed.Id); _sceneCaret.Remove(removed.Id); _current = _project.Scenes[Math.Min(index, _project.Scenes.Count - 1)]; SceneList.SelectedItem = _current; }); }
        finally { _loading = false; }
        LoadCurrentDocument(true); MarkDirty(true); RefreshVisuals(); UpdateStats();
    }

    /// <summary>
    /// The button's Tag carries the direction as text, such as "-1" or "1". A tag that does not
    /// parse is ignored.
    /// </summary>
    private void MoveScene_Click(object sender, RoutedEventArgs e) { if (sender is FrameworkElement f && int.TryParse(f.Tag?.ToString(), out int d)) MoveScene(d); }
    private void MoveScene(int direction)
    {
        if (_current == null) return;
        int index = _project.Scenes.IndexOf(_current), target = index + direction;
        // Moving past either end does nothing and records no history.
        if (target < 0 || target >= _project.Scenes.Count) return;
        CaptureCurrent(); RecordHistory();
        _loading = true;
        // Move shifts the scene inside the list, and Renumber then rewrites the numbers to match
        // the new order.
        try { WithUnfilteredScenes(() => { _project.Scenes.Move(index, target); Renumber(); SceneList.SelectedItem = _current; }); }
        finally { _loading = false; }
        MarkDirty(true); RefreshVisuals(); UpdateStats();
    }

    private void AddCharacter_Click(object sender, RoutedEventArgs e)
    {
        var input = EditFields("Новый персонаж", new[] { "Имя", "Роль", "Описание" }, new[] { "", "", "" });
        if (input == null) return;
        if (string.IsNullOrWhiteSpace(input[0])) { Info("Укажите имя персонажа."); return; }
        CaptureCurrent(); RecordHistory();
        // Names must be unique, compared after trimming and ignoring case. Role and description
        // are stored untrimmed.
        if (_project.Characters.Any(c => c.Name.Equals(input[0].Trim(), StringComparison.OrdinalIgnoreCase))) { Info("Персонаж с таким именем уже существует."); return; }
        _project.Characters.Add(new CharacterData { Name = input[0].Trim(), Role = input[1], Description = input[2] });
        MarkDirty(true); RenderCharacters(); RefreshCharacterInsertion();
    }
    private void EditCharacter(CharacterData character)
    {
        var input = EditFields("Персонаж", new[] { "Имя", "Роль", "Описание" }, new[] { character.Name, character.Role, character.Description });
        if (input == null) return;
        if (string.IsNullOrWhiteSpace(input[0])) { Info("Укажите имя персонажа."); return; }
        CaptureCurrent(); RecordHistory();
        // The rename goes through ScreenplayRules, which can reject the new name with an
        // InvalidDataException. Its message is shown and role and description are left unchanged.
        try { ScreenplayRules.RenameCharacter(_project, character, input[0]); }
        catch (InvalidDataException ex) { Info(ex.Message); return; }
        // The current document is reloaded after the rename, and the character panels and
        // insertion list are redrawn.
        character.Role = input[1]; character.Description = input[2]; LoadCurrentDocument(false); MarkDirty(true); RenderCharacters(); RefreshCharacterInsertion();
    }
    private void RenameProject_Click(object sender, RoutedEventArgs e)
    {
        var input = EditFields("Название проекта", new[] { "Название" }, new[] { _project.Title });
        // A cancelled dialog or a blank title changes nothing and shows no message.
        if (input == null || string.IsNullOrWhiteSpace(input[0])) return;
        CaptureCurrent(); RecordHistory();
        // The trimmed title is written to the project and to both places it is displayed, the
        // title bar button and the sidebar.
        _project.Title = input[0].Trim(); ProjectTitle.Content = _project.Title; SidebarTitle.Text = _project.Title; MarkDirty(true);
    }
}
