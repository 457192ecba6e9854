/*
 * Builds the scene board, the plan-and-limits dialog, the free-tier checks for new projects and
 * exports, and the playback follow that highlights and scrolls the script editor in step with the
 * playhead. RenderBoard throws away and rebuilds every column from _project.Scenes on each call.
 * Card and column drop handlers hand the dragged scene id to MoveBoardCard. Playback follow has
 * two stages: BuildPlaybackSpans turns editor paragraphs into time spans scaled to 0..1, cached
 * per document and script revision, and FollowPlayback maps the playhead onto one span, places the
 * highlight and eases the scroll. InitializePlaybackFollow must run first to set the 33 ms timer
 * interval and the pause-on-interaction handlers.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ValvoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds four columns, one per phase value 0–3, each holding clickable, draggable scene cards
    /// with colour and description buttons and a right-click menu, then an add-scene button.
    /// </summary>
    void RenderBoard()
    {
        // Skips work while loading or before the panel exists. Every call clears and recreates all
        // cards, so no per-card state survives a render.
        if (BoardCards == null || _loading) return;
        BoardCards.Children.Clear();
        var filter = BoardSearch?.Text?.Trim() ?? "";
        var timings = Timings();
        for (int act = 0; act < 4; act++)
        {
            // For-loop variables are shared by every closure that captures them, so this copy is
            // needed. Without it, the handlers of every column would see act as 4 once the loop
            // ends.
            int actLocal = act;
            var actual = _project.Scenes.Where(s => s.Phase == actLocal).ToArray();
            // The filter matches case-insensitively against title, summary, number and status
            // joined by spaces. An empty filter keeps every scene of the phase.
            var visible = actual.Where(s => filter.Length == 0 || (s.Title + " " + s.Summary + " " + s.Number + " " + s.Status).Contains(filter, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Caps each column at 120 built cards so a large project stays responsive; the
            // overflow note further down reports what was hidden.
            var shown = visible.Take(120).ToArray();
            // The header counts and times all scenes of the phase, not just the filtered ones,
            // matching timings to scenes by id.
            var ids = actual.Select(s => s.Id).ToHashSet();
            var column = new StackPanel { Width = 266, Margin = new Thickness(0, 0, 18, 0) };
            Section(column, PhaseNames[act], $"{actual.Length} сцен · {RuntimeEstimate.Clock(timings.Where(t => ids.Contains(t.SceneId)).Sum(t => t.Seconds))}");
            foreach (var scene in shown)
            {
                var body = new StackPanel();
                body.Children.Add(new Border { Height = 4, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Background = BoardAccent(scene), CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 0, 13) });
                body.Children.Add(UiText(scene.Number + "  /  " + scene.Status.ToUpperInvariant(), 10, true, true));
                var sceneTitle = UiText(scene.Title, 17, false, true);
                sceneTitle.TextWrapping = TextWrapping.Wrap;
                sceneTitle.Margin = new Thickness(0, 10, 0, 10);
                body.Children.Add(sceneTitle);
                var summary = UiText(string.IsNullOrWhiteSpace(scene.Summary) ? TranslateUi("Добавьте краткое описание сцены.", false) : scene.Summary, 12, true, false);
                summary.TextWrapping = TextWrapping.Wrap;
                summary.MaxHeight = 68;
                body.Children.Add(summary);
                var cardFooter = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
                var editDescription = new Button
                {
                    Content = "✎",
                    ToolTip = TranslateUi("Изменить описание карточки", false),
                    Width = 29,
                    Height = 27,
                    Padding = new Thickness(0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                // Marks the button's Click event handled so it goes no further up the tree, then
                // opens the description editor for this card's scene.
                editDescription.Click += (_, e) =>
                {
                    e.Handled = true;
                    EditBoardCard(scene);
                };
                DockPanel.SetDock(editDescription, Dock.Right);
                cardFooter.Children.Add(editDescription);
                var colorSwatch = new Ellipse { Width = 14, Height = 14, StrokeThickness = 1.5 };
                // Swatches use full alpha 255 and the card border uses 102. When CardBrush yields
                // null (no custom colour), the ellipse stays unfilled with a themed muted outline.
                var swatch = CardBrush(scene.CardColor, 255);
                if (swatch != null) colorSwatch.Fill = swatch;
                else colorSwatch.SetResourceReference(Shape.StrokeProperty, "Muted");
                var colorButton = new Button
                {
                    Content = colorSwatch,
                    ToolTip = TranslateUi("Цвет карточки", false),
                    Width = 29,
                    Height = 27,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 6, 0)
                };
                colorButton.Click += (_, e) =>
                {
                    e.Handled = true;
                    ShowCardColorPicker(colorButton, scene);
                };
                DockPanel.SetDock(colorButton, Dock.Right);
                cardFooter.Children.Add(colorButton);
                cardFooter.Children.Add(UiText(scene.RuntimeLabel, 12, true, false));
                body.Children.Add(cardFooter);
                var card = new Border { Child = body, Padding = new Thickness(15), AllowDrop = true, Background = CardSurface(scene.CardColor), BorderBrush = CardBrush(scene.CardColor, 102) ?? ThemeBrush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 0, 12), Cursor = Cursors.Hand, ToolTip = "Нажмите, чтобы открыть. Перетащите на другую карточку, чтобы изменить порядок." };
                var cardMenu = new ContextMenu();
                var openScene = new MenuItem { Header = TranslateUi("Открыть сцену", false) };
                openScene.Click += (_, _) => { SelectScene(scene); };
                var editCardDescription = new MenuItem { Header = TranslateUi("Изменить описание карточки", false) };
                editCardDescription.Click += (_, _) => { EditBoardCard(scene); };
                cardMenu.Items.Add(openScene);
                cardMenu.Items.Add(editCardDescription);
                cardMenu.Items.Add(new Separator());
                AddColorMenuItems(cardMenu, scene);
                card.ContextMenu = cardMenu;
                // Press position and drag flag live per card in these closures. Each left-button
                // press resets them.
                var origin = new Point();
                var dragged = false;
                card.PreviewMouseLeftButtonDown += (_, e) => { origin = e.GetPosition(card); dragged = false; };
                card.PreviewMouseMove += (_, e) =>
                {
                    // A drag begins only while the left button is held, once per press, after the
                    // pointer moves at least 9 units from the press point. A (6,6) move is about
                    // 8.49 and does nothing; a (7,6) move is about 9.22 and starts the drag.
                    if (e.LeftButton != MouseButtonState.Pressed || dragged || (e.GetPosition(card) - origin).Length < 9) return;
                    dragged = true;
                    // The dragged flag stays true after DoDragDrop returns, so the following
                    // button release does not also open the scene.
                    DragDrop.DoDragDrop(card, new DataObject(SceneDragFormat, scene.Id), DragDropEffects.Move);
                };
                // A plain click without a drag since the last press opens the scene in the editor.
                card.MouseLeftButtonUp += (_, _) => { if (!dragged) SelectScene(scene); };
                // Handling DragOver on the card keeps the column's own DragOver from overriding
                // the effect.
                card.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(SceneDragFormat) ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
                card.Drop += (_, e) =>
                {
                    var draggedId = e.Data.GetData(SceneDragFormat) as string;
                    // The last argument says whether the drop landed in the lower half of the
                    // target card. On a card 100 units tall, Y = 60 passes true and Y = 30 passes
                    // false.
                    if (draggedId != null) MoveBoardCard(draggedId, scene, actLocal, e.GetPosition(card).Y > card.ActualHeight / 2);
                    // Marking the drop handled stops the enclosing column's Drop from moving the
                    // same scene a second time, with a null target.
                    e.Handled = true;
                };
                column.Children.Add(card);
            }

            if (shown.Length == 0 && filter.Length != 0) column.Children.Add(UiText(TranslateUi("Нет совпадений в этом акте", false), 12, true, false));
            // Shown only when the filter still leaves more than 120 matches.
            if (visible.Length > shown.Length) column.Children.Add(UiText($"Показаны первые {shown.Length} из {visible.Length}. Уточните поиск, чтобы найти нужную сцену.", 12, true, false));
            // Records the scene count before calling AddScene_Click. The new scene is moved into
            // this phase only if the count actually grew and a current scene is set, so a refused
            // add changes nothing.
            column.Children.Add(UiButton("+ Сцена в этом акте", () => { var count = _project.Scenes.Count; AddScene_Click(this, new()); if (_current != null && _project.Scenes.Count > count) { _current.Phase = actLocal; MarkDirty(); RefreshVisuals(); } }));
            // A transparent background, unlike a null one, makes the empty space of the column
            // hit-testable, so drops below the last card still land here, with a null target
            // scene.
            var dropColumn = new Border { Child = column, AllowDrop = true, Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(0, 0, 0, 30) };
            dropColumn.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(SceneDragFormat) ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
            dropColumn.Drop += (_, e) => { var draggedId = e.Data.GetData(SceneDragFormat) as string; if (draggedId != null) MoveBoardCard(draggedId, null, actLocal, true); e.Handled = true; };
            BoardCards.Children.Add(dropColumn);
        }

        AnimateChildrenIn(BoardCards, 18, 22, 8);
    }

    void Plan_Click(object sender, RoutedEventArgs e) => ShowPlanWindow();

    /// <summary>
    /// Returns true when another project may be created. Otherwise it shows the upgrade offer with
    /// the current active-project count and returns false.
    /// </summary>
    bool EnsureCanCreateProject(Window? owner = null)
    {
        if (Usage.CanCreateProject) return true;
        var body = $"В бесплатной версии можно вести до 3 сценариев одновременно — сейчас их {Usage.ActiveProjects}. " + "Чтобы начать новый, удалите ненужный проект в окне проектов (он уйдёт в Корзину).";
        OfferPro("Лимит бесплатной версии", body);
        return false;
    }

    /// <summary>
    /// Returns true while exports remain. Otherwise it shows the upgrade offer with the reset date
    /// in Russian day-month form and returns false.
    /// </summary>
    bool EnsureCanExport()
    {
        if (Usage.CanExport) return true;
        var title = "Лимит экспорта";
        var body = $"В этом месяце использованы все 10 экспортов бесплатной версии. " + $"Счётчик обнулится {Usage.NextReset.ToString("d MMMM", Ru)}. " + "Сценарий по-прежнему можно писать, сохранять и смотреть в предпросмотре.";
        OfferPro(title, body);
        return false;
    }

    #region Usage helpers

    /// <summary>
    /// Records one export against the usage counter and notes the workday activity as an export.
    /// </summary>
    void CountExport()
    {
        Usage.CountExport();
        NoteWorkday("export");
    }

    /// <summary>
    /// Gives the project a 32-character hexadecimal id ("N" format, no hyphens) when it has none,
    /// so it is registered under a stable id.
    /// </summary>
    void RegisterNewProject()
    {
        if (string.IsNullOrWhiteSpace(_project.ProjectId)) _project.ProjectId = Guid.NewGuid().ToString("N");
        Usage.RegisterProject(_project.ProjectId);
    }

    /// <summary>
    /// Shows the free-tier limit as a literal 3 in the text; the export line below likewise shows a
    /// literal 10.
    /// </summary>
    string ProjectsLine() => Usage.IsPro
        ? TranslateUi("ValvoLor Pro · без ограничений", false)
        : $"{TranslateUi("Сценариев", false)}: {Usage.ActiveProjects} {TranslateUi("из", false)} 3";

    string ExportsLine() => Usage.IsPro
        ? TranslateUi("Экспорт без ограничений", false)
        : $"{TranslateUi("Экспортов в этом месяце", false)}: {Usage.ExportsThisMonth} {TranslateUi("из", false)} 10";
    #endregion

    /// <summary>
    /// Assembles a scrollable modal window: plan badge and title, usage cards for projects and
    /// monthly exports, the upgrade card, and a program-integrity block.
    /// </summary>
    void ShowPlanWindow()
    {
        var window = NewToolWindow("Тариф и лимиты", 660, 640);
        var list = new StackPanel { Margin = new Thickness(32, 26, 32, 24) };
        var panel = new UsagePanel { owner = this, list = list };
        var badge = UiText(Usage.IsPro ? "ValvoLor Pro" : TranslateUi("Бесплатная версия", false), 13, false, true);
        badge.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        list.Children.Add(badge);
        var title = UiText("Тариф и лимиты", 24, false, true);
        title.FontFamily = new("Segoe UI Variable Display, Segoe UI");
        title.Margin = new Thickness(0, 6, 0, 0);
        list.Children.Add(title);
        var note = UiText("Писать, сохранять, смотреть предпросмотр, вести таймлайн и статистику можно без ограничений. Ограничены только число сценариев и экспорт.", 13, true, false);
        note.TextWrapping = TextWrapping.Wrap;
        note.LineHeight = 20;
        note.Margin = new Thickness(0, 8, 0, 18);
        list.Children.Add(note);
        list.Children.Add(panel.UsageCard(TranslateUi("Сценарии", false), Usage.ActiveProjects, 3, TranslateUi("Считаются сценарии, созданные в ValvoLor, пока их файл существует. Удалили проект — место освободилось. Открывать любые файлы можно без ограничений.", false)));
        list.Children.Add(panel.UsageCard(TranslateUi("Экспорт в этом месяце", false), Usage.ExportsThisMonth, 10, $"{TranslateUi("Один сохранённый файл или набор «Все 9 форматов» — один экспорт. Печать тоже считается. Счётчик обнулится", false)} {Usage.NextReset.ToString("d MMMM", Ru)}."));
        list.Children.Add(BuildProCard(window));
        var protection = new StackPanel();
        protection.Children.Add(UiText("Защита программы", 14.5, false, true));
        // Maps the integrity state to a message and a theme resource key. Any state other than Ok
        // or Modified falls into the muted, hash-only message.
        var (trustText, trustRole) = Integrity.State switch
        {
            IntegrityState.Ok => ("Подпись программы в порядке, файлы не изменены.", "Success"),
            IntegrityState.Modified => ("Файлы программы изменены после установки. Переустановите с valvolor.example, если не меняли их сами.", "Warning"),
            _ => ("Файлы программы не изменены после установки (мягкая проверка по хешу — без сертификата подписи).", "Muted"),
        };
        // Muted text uses the dimmed text style. Other roles take their foreground from the theme
        // resource named by the role.
        var trustLine = UiText(trustText, 12.5, trustRole == "Muted", false);
        trustLine.TextWrapping = TextWrapping.Wrap;
        trustLine.LineHeight = 19;
        trustLine.Margin = new Thickness(0, 6, 0, 8);
        if (trustRole != "Muted") trustLine.SetResourceReference(TextBlock.ForegroundProperty, trustRole);
        protection.Children.Add(trustLine);
        var honest = UiText("Счётчики лимитов хранятся в двух защищённых местах и привязаны к этому компьютеру: удаление или правка одного из них не сбрасывает лимит, а перевод даты назад не открывает новый месяц. Это честный учёт, а не защита от взлома — на своём компьютере его можно обойти.", 12, true, false);
        honest.TextWrapping = TextWrapping.Wrap;
        honest.LineHeight = 18;
        protection.Children.Add(honest);
        list.Children.Add(UiCard(protection, 18));
        window.Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Blocks until the dialog is closed.
        window.ShowDialog();
    }
    #region Playback follow

    void InitializePlaybackFollow()
    {
        // A 33 ms interval gives roughly 30 follow updates per second.
        _playbackTimer.Interval = TimeSpan.FromMilliseconds(33);
        // Scrolling or clicking in the editor during playback suspends auto-scroll for 2500 ms
        // from now. FollowPlayback compares the current tick count against this deadline.
        EditorScroll.PreviewMouseWheel += (_, _) => { if (_playbackTimer.IsEnabled) _playbackFollowPausedUntil = Environment.TickCount64 + 2500; };
        EditorScroll.PreviewMouseLeftButtonDown += (_, _) => { if (_playbackTimer.IsEnabled) _playbackFollowPausedUntil = Environment.TickCount64 + 2500; };
    }

    /// <summary>
    /// Walks the editor paragraphs in order and gives each timed action, dialogue or shot block a
    /// duration. It then rescales the cumulative spans so the whole scene runs from 0 to 1.
    /// </summary>
    void BuildPlaybackSpans()
    {
        _playbackSpans.Clear();
        // Clearing the last shown span and setting NaN positions forces the next FollowPlayback
        // call to reposition the highlight.
        _playbackShownSpan = null;
        _playbackShownTop = _playbackShownHeight = double.NaN;
        TimingPreferences timing = _project.Timing;
        // Rates are clamped to 60–300 and 60–360 words per minute. A non-finite pause falls back
        // to 0.7 s; a finite one is clamped to 0–5 s.
        var dialogueRate = Math.Clamp(timing.DialogueWordsPerMinute, 60, 300);
        var actionRate = Math.Clamp(timing.ActionWordsPerMinute, 60, 360);
        var cuePause = double.IsFinite(timing.PausePerCueSeconds) ? Math.Clamp(timing.PausePerCueSeconds, 0, 5) : 0.7;
        var offset = 0.0;
        Paragraph? character = null;
        foreach (var paragraph in ScriptEditor.Document.Blocks.OfType<Paragraph>())
        {
            var kind = GetKind(paragraph);
            // A character cue adds no time; it is remembered so the following dialogue span can
            // start at the cue.
            if (kind == BlockKind.Character)
            {
                character = paragraph;
                continue;
            }

            if (kind == BlockKind.Parenthetical)
            {
                // A parenthetical becomes the span start only when no cue is already pending.
                character ??= paragraph;
                continue;
            }

            // Any other block kind cancels a pending cue, so a later dialogue block starts at its
            // own paragraph.
            if (kind is not (BlockKind.Action or BlockKind.Dialogue or BlockKind.Shot))
            {
                character = null;
                continue;
            }

            var words = ScreenplayRules.WordCount(new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text);
            // Example: 30 dialogue words at 150 wpm with a 0.7 s pause give 12 + 0.7 = 12.7 s. 45
            // action words at 180 wpm give 15 s. Empty dialogue gets no cue pause.
            var seconds = kind == BlockKind.Dialogue
                ? (words > 0 ? words * 60 / dialogueRate + cuePause : 0)
                : words * 60 / actionRate;
            // Dialogue spans start at the pending cue or parenthetical so the highlight covers it;
            // action and shot spans cover only their own paragraph.
            var first = kind == BlockKind.Dialogue ? character ?? paragraph : paragraph;
            character = null;
            // Paragraphs with zero time get no span, but they still clear the pending cue.
            if (seconds <= 0) continue;
            _playbackSpans.Add(new(first, paragraph, offset, offset + seconds));
            offset += seconds;
        }
        // With no timed text the list is left empty, and FollowPlayback then hides the highlight.
        if (offset <= 0)
        {
            _playbackSpans.Clear();
            return;
        }

        // Divides by the total so spans of 0–12 and 12–27 s become 0–0.444 and 0.444–1.
        for (int index = 0; index < _playbackSpans.Count; index++)
        {
            var span = _playbackSpans[index];
            _playbackSpans[index] = span with { Start = span.Start / offset, End = span.End / offset };
        }
    }

    void FollowPlayback()
    {
        // Runs only in the editor view with a current scene and an existing highlight element.
        if (_current == null || _view != "Editor" || PlaybackHighlight == null) return;
        var timings = Timings();
        // Timings are looked up by the scene's position in the project. A position without a
        // timing hides the highlight.
        var i = _project.Scenes.IndexOf(_current);
        if (i < 0 || i >= timings.Count)
        {
            HidePlaybackHighlight();
            return;
        }

        var timing = timings[i];
        // Rebuilds spans only when the editor document instance or the script revision changed
        // since the last build.
        if (!ReferenceEquals(_playbackSpanDocument, ScriptEditor.Document) || _playbackSpanRevision != _scriptRevision)
        {
            BuildPlaybackSpans();
            _playbackSpanDocument = ScriptEditor.Document;
            _playbackSpanRevision = _scriptRevision;
        }
        if (_playbackSpans.Count == 0)
        {
            HidePlaybackHighlight();
            return;
        }
        // Progress through the scene, clamped to 0..1. A scene starting at 60 s and lasting 30 s,
        // with the playhead at 75 s, gives 0.5.
        var progress = timing.Seconds > 0 ? Math.Clamp((_playheadSeconds - timing.Start) / timing.Seconds, 0, 1) : 0;
        // Defaults to the last span so a progress of exactly 1 still has a target. Otherwise the
        // first span whose end exceeds the progress wins, so 0.5 picks the 0.444–1 span.
        var current = _playbackSpans[^1];
        foreach (var span in _playbackSpans)
        {
            if (progress >= span.End) continue;
            current = span;
            break;
        }

        // Fraction through that span: (0.5 − 0.444) / 0.556 ≈ 0.1. A zero-length span gives 0.
        var spanProgress = current.End > current.Start ? Math.Clamp((progress - current.Start) / (current.End - current.Start), 0, 1) : 0;
        // If the paragraph bounds cannot be measured, the highlight is left as it was for this
        // tick.
        if (!TryParagraphBounds(current.First, current.Last, out var top, out var height, out _)) return;

        var margin = ScriptEditor.Margin;
        // Lets the highlight reach 18 units into the editor's side margins, keeping at least 4
        // units of inset.
        PlaybackHighlight.Margin = new Thickness(Math.Max(4, margin.Left - 18), 0, Math.Max(4, margin.Right - 18), 0);
        // Motion is animated only when the highlight is already visible and system menu animation
        // is on; otherwise it jumps.
        var animateMotion = _playbackHighlightVisible && SystemParameters.MenuAnimation;
        // Repositions only when the span changed or its top or height moved by more than half a
        // unit, so running animations are not restarted on every tick.
        if (!ReferenceEquals(current, _playbackShownSpan) || Math.Abs(top - _playbackShownTop) > 0.5 || Math.Abs(height - _playbackShownHeight) > 0.5)
        {
            _playbackShownSpan = current;
            _playbackShownTop = top;
            _playbackShownHeight = height;
            // The band sits 6 units above the text and is 12 units taller than it, leaving 6 units
            // of padding on each side.
            Glide(PlaybackHighlightShift, TranslateTransform.YProperty, top - 6, 240, animateMotion);
            if (animateMotion)
                PlaybackHighlight.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation { To = height + 12, Duration = TimeSpan.FromMilliseconds(240), EasingFunction = GlideEase });
            else
            {
                // A running height animation would override a local value, so it is removed before
                // the height is set directly.
                PlaybackHighlight.BeginAnimation(FrameworkElement.HeightProperty, null);
                PlaybackHighlight.Height = height + 12;
            }
        }
        PlaybackProgressScale.ScaleX = spanProgress;
        ShowPlaybackHighlight();

        var now = Environment.TickCount64;
        // Milliseconds since the previous tick, clamped to 1–120, or 33 on the first call. This
        // keeps the easing steady after stalls.
        double elapsed = _lastPlaybackFollowTick == 0 ? 33 : Math.Clamp(now - _lastPlaybackFollowTick, 1, 120);
        _lastPlaybackFollowTick = now;
        // The highlight above has already moved, so during a user pause only the auto-scroll
        // stops.
        if (now < _playbackFollowPausedUntil || EditorScroll.ViewportHeight <= 0) return;

        // The reading point lies spanProgress of the way down the span, converted into
        // scroll-viewer coordinates.
        var line = EditorPaper.TranslatePoint(new Point(0, top + height * spanProgress), EditorScroll);
        // Chooses the offset that puts the reading point at the PlaybackReadingLine fraction of
        // the viewport height, clamped to the scrollable range.
        var target = Math.Clamp(EditorScroll.VerticalOffset + line.Y - EditorScroll.ViewportHeight * PlaybackReadingLine, 0, EditorScroll.ScrollableHeight);
        var distance = target - EditorScroll.VerticalOffset;
        // Stops within half a unit of the target. Otherwise a normal tick of 33 ms covers 1 −
        // e^(−33/160) ≈ 19% of the remaining distance.
        if (Math.Abs(distance) < 0.5) return;
        // A long manual jump to the audio is shown immediately; normal speech glides every frame.
        var next = Math.Abs(distance) > EditorScroll.ViewportHeight * 1.5 || !SystemParameters.MenuAnimation
            ? target
            : EditorScroll.VerticalOffset + distance * (1 - Math.Exp(-elapsed / 160));
        // Marks the scroll as programmatic for the length of the call; the finally block clears
        // the flag even if scrolling throws.
        _isTypewriterScrolling = true;
        try { EditorScroll.ScrollToVerticalOffset(next); }
        finally { _isTypewriterScrolling = false; }
    }
    #endregion
}
