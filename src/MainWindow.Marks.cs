/*
 * Runs the project chat window, the coloured marks that collaborators put on scene text, the
 * editor for a member's own title, and the statistics view. Chat data flows from PullChatAsync,
 * which fetches and decrypts new messages into the shared _chatLines cache, to
 * LoadProjectChatAsync, which adds bubbles only for lines the open window has not drawn yet; a
 * 3-second timer, the window's Loaded event and each successful send trigger that refresh. Marks
 * follow a local-first path: adding or removing edits the user's own list from MarksSync,
 * StoreMyMarks saves and repaints it at once, then pushes it in the background. MarksSyncAsync
 * pulls everyone's marks at most every 4 seconds, and PaintMarks turns each stored anchor into a
 * highlighted range through MarkAnchor.Locate and PointerAt. RenderStatistics computes figures off
 * the UI thread and drops any result that a newer request, an edit or a project switch has made
 * stale.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValvoLor;

public partial class MainWindow : Window
{
    void ShowProjectChat()
    {
        // A chat exists only in a shared project, so outside one the user gets a hint instead of a
        // window.
        if (!CollabActive) { Info(TranslateUi("Чат появляется в совместном проекте. Откройте доступ соавторам в Инструменты → Соавторство.")); return; }
        // Only one chat window exists at a time; the Closed handler below clears this field so the
        // next call builds a fresh window.
        if (_chatWindow is not null) { _chatWindow.Activate(); return; }
        var window = NewToolWindow(TranslateUi("Чат проекта") + " · " + _project.Title, 480, 640);
        _chatWindow = window;
        var list = new StackPanel { Margin = new Thickness(18, 14, 18, 8) };
        var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var note = UiText("Чат зашифрован ключом проекта, как и сцены: сервер SelvaRel его не читает. Видят только соавторы. Хранятся последние 1000 сообщений.", 11.5, true);
        note.Margin = new Thickness(18, 8, 18, 0);
        var input = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MaxHeight = 90, MinHeight = 36, Padding = new Thickness(10, 7, 10, 7),
            VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 1500 };
        var status = UiText("", 12, true);
        // Count of _chatLines already drawn in this window. The closures below share it through a
        // getter and a setter, so every refresh path appends only what is missing.
        int shown = 0;
        // Enter sends, Shift+Enter wraps - the same habit as every messenger.
        input.PreviewKeyDown += (_, key) =>
        {
            if (key.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                // Marking the key handled stops the TextBox from inserting the line break that
                // Enter would otherwise add.
                key.Handled = true;
                SendProjectChatAsync(input, status);
            }
        };
        var send = UiButton(TranslateUi("Отправить"), () => SendProjectChatAsync(input, status), true);
        send.Margin = new Thickness(8, 0, 0, 0);
        var row = new DockPanel { Margin = new Thickness(18, 6, 18, 6) };
        // The button is docked right and added before the input, so the input, as the last child,
        // takes all remaining width.
        DockPanel.SetDock(send, Dock.Right);
        row.Children.Add(send);
        row.Children.Add(input);
        var footer = new StackPanel();
        footer.Children.Add(row);
        var wrote = UiText("Enter — отправить, Shift+Enter — новая строка. К сообщению прикрепляется сцена, которую вы сейчас открыли.", 11.5, true);
        wrote.Margin = new Thickness(18, 0, 18, 4);
        footer.Children.Add(wrote);
        status.Margin = new Thickness(18, 0, 18, 10);
        footer.Children.Add(status);
        var root = new DockPanel();
        DockPanel.SetDock(note, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(note);
        root.Children.Add(footer);
        // Added last so the message list fills the space left between the note on top and the
        // footer below.
        root.Children.Add(scroll);
        window.Content = root;
        // Exposed so a successful send can refresh at once instead of waiting up to 3 seconds for
        // the next timer tick.
        _chatRefresh = () => LoadProjectChatAsync(scroll, list, status, () => shown, value => shown = value);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) => LoadProjectChatAsync(scroll, list, status, () => shown, value => shown = value);
        // The first load runs only once the window is loaded, and polling starts after it.
        window.Loaded += (_, _) => { LoadProjectChatAsync(scroll, list, status, () => shown, value => shown = value); input.Focus(); timer.Start(); };
        // Stopping the timer and clearing both fields keeps later sends from refreshing a list
        // that is no longer on screen.
        window.Closed += (_, _) => { timer.Stop(); _chatWindow = null; _chatRefresh = null; };
        window.Show();
    }

    private void ProjectChat_Click(object sender, RoutedEventArgs e) => ShowProjectChat();

    // The chat window's refresh: new messages of the room, then their bubbles; shown = lines already in this window.
    async void LoadProjectChatAsync(ScrollViewer scroll, StackPanel list, TextBlock status, Func<int> getShown, Action<int> setShown)
    {
        // A network failure is only reported in the status line; the method still goes on to draw
        // lines that were pulled earlier.
        try { await PullChatAsync(); status.Text = ""; }
        catch (Exception x) when (SocialNetworkError(x)) { status.Text = TranslateUi(SocialError(x)); }
        // The collaboration may have ended while the pull was awaited.
        if (!CollabActive) return;
        // With the chat on screen, every message counts as read.
        _chatUnread = 0;
        var shown = getShown();
        // PullChatAsync empties the cache when the room changes, so the cache can hold fewer lines
        // than are drawn; the list is then rebuilt. Example: 12 bubbles shown and 5 lines cached,
        // so the list is cleared and those 5 are drawn.
        if (shown > _chatLines.Count) { list.Children.Clear(); shown = 0; }     // another room since
        // Checked before new bubbles are added: only a reader within 24 pixels of the bottom is
        // carried to the new end, while someone reading older messages keeps their place.
        var atEnd = scroll.VerticalOffset >= scroll.ScrollableHeight - 24;
        // -1 when no member is flagged as the current user, so no line is treated as one's own.
        var meId = _collab.Members.FirstOrDefault(m => m.Me)?.Id ?? -1;
        while (shown < _chatLines.Count)
        {
            var line = _chatLines[shown];
            var mine = line.User == meId;
            var who = _collab.Members.FirstOrDefault(m => m.Id == line.User);
            var bubble = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(11, 7, 11, 7),
                MaxWidth = 340,
                Margin = new Thickness(0, 3, 0, 3),
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            // A resource reference, not a fixed brush, so the bubble follows theme changes.
            bubble.SetResourceReference(Border.BackgroundProperty, mine ? "AccentSoft" : "Surface");
            var stack = new StackPanel();
            if (!mine)
            {
                var nameText = UiText(MemberName(line.User), 11.5, bold: true);
                // The member's colour index wraps around the palette, so with 8 colours an index
                // of 9 gives entry 1; an unknown sender uses entry 0.
                nameText.Foreground = (Brush)new BrushConverter().ConvertFromString(CollabColors[(who?.Color ?? 0) % CollabColors.Length]);
                stack.Children.Add(nameText);
            }
            // A line whose payload failed to decrypt shows an italic placeholder instead of its
            // empty text.
            stack.Children.Add(line.Unreadable
                ? UiText(TranslateUi("Сообщение не удалось расшифровать."), 12.5, muted: true).Also(t => t.FontStyle = FontStyles.Italic)
                : UiText(line.Text, 13.5));
            if (line.Scene != null)
            {
                // The scene is matched by id; if it no longer exists in the project, the message
                // gets no link.
                var scene = _project.Scenes.FirstOrDefault(s => s.Id == line.Scene);
                if (scene != null)
                {
                    var chip = new TextBlock
                    {
                        Text = $"{TranslateUi("Сцена")} {scene.Number}",
                        FontSize = 11.5,
                        Cursor = Cursors.Hand,
                        TextDecorations = TextDecorations.Underline,
                        Margin = new Thickness(0, 2, 0, 0)
                    };
                    chip.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                    var target = scene;
                    chip.MouseLeftButtonUp += (_, _) =>
                    {
                        // Selection happens only if the scene list currently holds that scene.
                        if (SceneList.Items.Contains(target)) SceneList.SelectedItem = target;
                    };
                    stack.Children.Add(chip);
                }
            }
            stack.Children.Add(new TextBlock { Text = TimeText(line.At), FontSize = 10.5, Opacity = 0.6, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0), Foreground = ThemeBrush("PrimaryText") });
            bubble.Child = stack;
            list.Children.Add(bubble);
            shown++;
        }
        if (atEnd) scroll.ScrollToEnd();
        // The new count is written back so the next refresh starts after the last drawn line.
        setShown(shown);
    }

    async void SendProjectChatAsync(TextBox input, TextBlock status)
    {
        var text = input.Text.Trim();
        // Whitespace-only input is ignored, as is any send after the collaboration has ended.
        if (text.Length == 0 || !CollabActive) return;
        // Disabled during the request so the same text is not sent twice; the finally block turns
        // it back on whether or not the send succeeds.
        input.IsEnabled = false;
        try
        {
            // Null when no scene is open, so the message then carries no scene link.
            var version = _current?.Id;   // id открытой сейчас сцены — куда стрелка приведёт
            // Текст шифруется до отправки.
            await CollabClient.ChatSendAsync(_collab.Link.RoomId, ChatPayload.Seal(_collab.Link, text, version), CancellationToken.None);
            // The box is cleared only after a successful send, so a failed message stays there for
            // another try.
            input.Text = "";
            status.Text = "";
            _chatRefresh?.Invoke();
        }
        catch (Exception x) when (SocialNetworkError(x)) { status.Text = TranslateUi(SocialError(x)); }
        finally
        {
            input.IsEnabled = true;
            input.Focus();
        }
    }

    // New messages of the project chat, decrypted with the room key; one that does not open stays as unreadable.
    async Task PullChatAsync()
    {
        if (!CollabActive) return;
        var link = _collab!.Link;
        // A change of room resets the cache and the cursor so lines from two rooms never mix.
        if (_chatRoom != link.RoomId) { _chatRoom = link.RoomId; _chatLines.Clear(); _chatLastId = 0; }
        // Only messages after the cursor are requested.
        var reply = await CollabClient.ChatPullAsync(link.RoomId, _chatLastId, CancellationToken.None);
        // If another pull switched _chatRoom while this request was in flight, this reply belongs
        // to the old room and is dropped.
        if (_chatRoom != link.RoomId) return;
        // Ids not above the cursor are skipped, so a message already cached is not added twice.
        // The cursor follows each message as it is added.
        foreach (var m in reply.Messages.Where(m => m.Id > _chatLastId))
        {
            var payload = ChatPayload.Open(link, m.Data);
            // UTC times are shown in local time and other kinds are kept as they are. A payload
            // that does not open gives empty text, no scene and the Unreadable flag.
            _chatLines.Add(new ChatLine(m.Id, m.User, m.At.Kind == DateTimeKind.Utc ? m.At.ToLocalTime() : m.At, payload?.Text ?? "", payload?.Scene, payload == null));
            _chatLastId = m.Id;
        }
    }

    // "14:05" today, the date as well on other days.
    string TimeText(DateTime at) => at.ToString(at.Date == DateTime.Today ? "HH:mm" : "d MMM, HH:mm", Culture);

    // Все исключения сетевого слоя — одна рубрика, независимо от класса.
    static bool NetworkError(Exception x) => x is HttpRequestException or TimeoutException
        or TaskCanceledException or OperationCanceledException or JsonException;

    // Chat, friends and marks: the network or the server's refusal (CollabException, also from social.php).
    static bool SocialNetworkError(Exception x) => NetworkError(x) || x is CollabException;

    /// <summary>
    /// A server refusal shows its own message; every other network failure gets one generic
    /// connection notice. Callers pass the result through TranslateUi.
    /// </summary>
    static string SocialError(Exception x) => x is CollabException ? x.Message : "Нет связи с selvarel.kz. Проверьте интернет и попробуйте ещё раз.";

    // Имя участника для лога; goneWho, если участник уже выбыл из снимка.
    string MemberName(int userId, string goneWho = null)
    {
        // Looks the id up in the current session's members; without a match the caller's goneWho
        // is used, else a translated word plus the id, such as "#7" for user 7.
        if (_collab != null)
            foreach (var m in _collab.Members)
                if (m.Id == userId) return m.Name;
        return goneWho ?? (TranslateUi("участник") + " #" + userId);
    }

    /// <summary>Editor for the member's own title in the project - "the writer", "the editor"... Preset titles are translated.</summary>
    UIElement BuildTitleEditor(CollabSession session, TextBlock status, Action rerender)
    {
        // Null when the session has no member flagged as the current user, and the box then starts
        // empty.
        var mine = session.Members.FirstOrDefault(x => x.Me);
        var panel = new StackPanel();
        panel.Children.Add(UiText(TranslateUi("Ваша должность в проекте"), 14, false, true));
        var tip = UiText("Её видят все соавторы — в списке, в чате и в метках. Выберите из списка или впишите свою.", 12, true);
        tip.Margin = new Thickness(0, 4, 0, 8);
        panel.Children.Add(tip);
        // Editable, so a typed title is accepted as well as a preset.
        var combo = new ComboBox { IsEditable = true, Text = mine?.Title ?? "",
            Padding = new Thickness(8, 6, 8, 6) };
        foreach (var preset in ProjectTitles.Presets) combo.Items.Add(TranslateUi(preset));
        panel.Children.Add(combo);
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(UiButton(TranslateUi("Сохранить"), async () =>
        {
            try
            {
                var title = ProjectTitles.Clean(combo.Text);
                await CollabClient.TitleAsync(session.Link.RoomId, title, CancellationToken.None);
                // Resyncs before rerendering so the session's member list already carries the new
                // title.
                await CollabSyncAsync();
                status.Text = title.Length > 0 ? TranslateUi("Должность сохранена.") : TranslateUi("Должность убрана.");
                rerender();
            }
            catch (Exception ex) when (SocialNetworkError(ex)) { status.Text = TranslateUi(SocialError(ex)); }
        }, true));
        // Only empties the box; nothing is sent until Save is pressed.
        buttons.Children.Add(UiButton(TranslateUi("Убрать должность"), () => combo.Text = "", false));
        panel.Children.Add(buttons);
        return panel;
    }

    /// <summary>
    /// -1 without a session or without a member flagged as the current user.
    /// </summary>
    int MyCollabId => _collab?.Members.FirstOrDefault(x => x.Me)?.Id ?? -1;

    /// <summary>Paragraphs in document order.</summary>
    List<Paragraph> SceneParagraphs() => ScriptEditor.Document.Blocks.OfType<Paragraph>().ToList();

    /// <summary>
    /// Trailing line-break characters are trimmed so offsets count only the paragraph's visible
    /// characters.
    /// </summary>
    static string ParagraphText(Paragraph p) => new TextRange(p.ContentStart, p.ContentEnd).Text.TrimEnd('\r', '\n');

    /// <summary>Text position offset characters into a paragraph, counting text runs only. Null if the paragraph is shorter.</summary>
    private static TextPointer PointerAt(Paragraph p, int offset)
    {
        // Walks forward through the paragraph, stepping over element boundaries and consuming text
        // runs until the offset falls inside one.
        var pointer = p.ContentStart;
        int remaining = offset;
        while (pointer is not null && pointer.CompareTo(p.ContentEnd) < 0)
        {
            if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                string run = pointer.GetTextInRun(LogicalDirection.Forward);
                // Example: with runs "Hello" and "world", an offset of 7 uses up 5 in the first
                // run, leaving 2, and that lands two characters into "world".
                if (remaining <= run.Length) return pointer.GetPositionAtOffset(remaining);
                remaining -= run.Length;
                pointer = pointer.GetPositionAtOffset(run.Length);
            }
            else pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
        }
        // When the walk ends with nothing left to count, as with offset 0 in an empty paragraph,
        // the end of the paragraph is the answer; any remainder means the paragraph is too short.
        return remaining == 0 ? p.ContentEnd : null;
    }

    static Brush MarkBrush(int color)
    {
        // The colour index is clamped into the palette and its light shade used. Freezing makes
        // the brush unchangeable, so one instance can back many ranges.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(MarkPalette.Colors[MarkPalette.Clamp(color)].Light);
        brush.Freeze();
        return brush;
    }

    /// <summary>Paints every visible participant's marks as text backgrounds. Called after a scene opens and after synchronisation.</summary>
    void PaintMarks()
    {
        if (_current is null) return;
        // The previous flag value is restored in finally, so painting inside a load does not end
        // that load's flag early.
        bool was = _loading;
        _loading = true;
        try
        {
            // Clear backgrounds across the whole document.
            var document = ScriptEditor.Document;
            // Every background is cleared first so deleted or moved marks disappear. This also
            // runs outside a collaboration, which removes any highlights that are left over.
            new TextRange(document.ContentStart, document.ContentEnd).ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Transparent);
            if (!CollabActive) return;
            var paragraphs = SceneParagraphs();
            var texts = paragraphs.Select(ParagraphText).ToList();
            // Yields the marks of every user for the open scene.
            foreach (var (user, mark) in MarksSync.All(_collab.Link, _current.Id))
            {
                // Marks of people who are no longer members are not painted.
                if (!_collab.Members.Any(m => m.Id == user)) continue;
                // Null when the anchored text can no longer be found in the current paragraphs.
                var place = MarkAnchor.Locate(texts, mark);
                if (place is null) continue;
                var paragraph = paragraphs[place.Value.Block];
                var start = PointerAt(paragraph, place.Value.Start);
                var end = PointerAt(paragraph, place.Value.Start + place.Value.Length);
                // Skips a mark whose offsets run past its paragraph's text.
                if (start is null || end is null) continue;
                new TextRange(start, end).ApplyPropertyValue(TextElement.BackgroundProperty, MarkBrush(mark.Color));
            }
        }
        finally { _loading = was; }
    }

    /// <summary>Called from the scene-open path to paint the marks of everyone whose last change has arrived.</summary>
    void MarksSceneOpened()
    {
        if (!CollabActive) return;
        // Background priority delays painting until work already queued at higher priority has
        // run.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)PaintMarks);
    }

    async Task MarksSyncAsync()
    {
        // Skips the pull while another is running or within 4 seconds of the last successful one.
        // A failed pull does not set the timestamp, so the next call tries again.
        if (!CollabActive || _marksBusy || DateTime.Now - _marksLastPull < TimeSpan.FromSeconds(4)) return;
        _marksBusy = true;
        try
        {
            var session = _collab;
            // Returns the ids of the scenes whose marks changed, so a repaint is needed only when
            // the open scene is among them.
            var changed = await MarksSync.PullAsync(session.Link, session.Members.Select(m => m.Id).ToList(), MyCollabId, CancellationToken.None);
            _marksLastPull = DateTime.Now;
            if (changed.Count > 0)
            {
                MarkDirty(false);
                if (_current is not null && changed.Contains(_current.Id)) PaintMarks();
                _marksRefresh?.Invoke();
            }
        }
        catch (Exception ex) when (SocialNetworkError(ex)) { /* Offline keeps marks local until the next pull. */ }
        finally { _marksBusy = false; }
    }

    private void ScriptEditor_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (MarkColorMenu is null) return;
        bool available = CollabActive && _current is not null && !ScriptEditor.Selection.IsEmpty;
        // Both mark items are hidden outside a collaboration; colouring is also disabled without
        // an open scene or a selection.
        MarkColorMenu.Visibility = CollabActive ? Visibility.Visible : Visibility.Collapsed;
        MarkRemoveMenu.Visibility = CollabActive ? Visibility.Visible : Visibility.Collapsed;
        MarkColorMenu.IsEnabled = available;
        // The colour items are rebuilt each time the menu opens.
        MarkColorMenu.Items.Clear();
        for (int i = 0; i < MarkPalette.Colors.Length; i++)
        {
            // A copy per iteration, because the loop variable is shared by all iterations and
            // every click would otherwise see its final value.
            int color = i;
            var swatch = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(3), Background = MarkBrush(i),
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) };
            var item = new System.Windows.Controls.MenuItem { Header = TranslateUi(MarkPalette.Colors[i].Name), Icon = swatch };
            item.Click += (_, _) => AddMarkFromSelection(color);
            MarkColorMenu.Items.Add(item);
        }
    }

    private void MarkRemove_Click(object sender, RoutedEventArgs e)
    {
        if (!CollabActive || _current is null) return;
        var paragraphs = SceneParagraphs();
        var texts = paragraphs.Select(ParagraphText).ToList();
        var sel = ScriptEditor.Selection;
        // Only the user's own marks are loaded, so other people's marks can never be removed here.
        var mine = MarksSync.Get(_collab.Link, _current.Id, MyCollabId).ToList();
        // RemoveAll returns how many marks it dropped; zero means none of the user's marks is
        // under the selection, so a notice is shown and nothing is stored.
        if (mine.RemoveAll(m =>
        {
            var place = MarkAnchor.Locate(texts, m);
            if (place is null) return false;
            var paragraph = paragraphs[place.Value.Block];
            var start = PointerAt(paragraph, place.Value.Start);
            var end = PointerAt(paragraph, place.Value.Start + place.Value.Length);
            // A mark that cannot be located is kept rather than removed.
            if (start is null || end is null) return false;
            // An empty caret counts as touching a mark that ends exactly at it - the writer points at the mark, right-clicks and expects it removed.
            var p = sel.IsEmpty ? sel.Start : null;
            // A selection removes a mark only if the two overlap. Merely touching does not count:
            // a mark spanning 5 to 10 survives a selection from 10 to 12.
            if (!sel.IsEmpty) return sel.Start.CompareTo(end) < 0 && sel.End.CompareTo(start) > 0;
            // A caret counts when it lies anywhere from the mark's start to its end, boundaries
            // included.
            return p!.CompareTo(start) >= 0 && p.CompareTo(end) <= 0;
        }) == 0)
        { SetSaveState(TranslateUi("Здесь нет ваших цветных меток."), true); return; }
        StoreMyMarks(mine);
    }

    void AddMarkFromSelection(int color)
    {
        if (!CollabActive || _current is null || ScriptEditor.Selection.IsEmpty) return;
        // Null means the dialog was cancelled; an empty note is accepted.
        string note = AskMarkNote();
        if (note is null) return;
        var paragraphs = SceneParagraphs();
        var texts = paragraphs.Select(ParagraphText).ToList();
        var sel = ScriptEditor.Selection;
        var mine = MarksSync.Get(_collab.Link, _current.Id, MyCollabId).ToList();
        // The selection is clipped to each paragraph in turn, so a selection across three
        // paragraphs yields up to three marks.
        for (int i = 0; i < paragraphs.Count; i++)
        {
            var paragraph = paragraphs[i];
            var a = sel.Start.CompareTo(paragraph.ContentStart) > 0 ? sel.Start : paragraph.ContentStart;
            var b = sel.End.CompareTo(paragraph.ContentEnd) < 0 ? sel.End : paragraph.ContentEnd;
            if (a.CompareTo(b) >= 0) continue;
            // The start offset is the text length from the paragraph start to the clipped start.
            int index = new TextRange(paragraph.ContentStart, a).Text.Length;
            int length = new TextRange(a, b).Text.Length;
            // Each user keeps at most 400 marks per scene; pieces beyond that limit are not added.
            if (length > 0 && mine.Count < 400) mine.Add(MarkAnchor.Create(texts, i, index, length, color, note));
        }
        StoreMyMarks(mine);
    }

    void StoreMyMarks(List<MarkData> mine)
    {
        if (!CollabActive || _current is null) return;
        // Scene, session and user id are captured now, so the push targets them even if the user
        // opens another scene meanwhile.
        var scene = _current.Id;
        var session = _collab;
        int me = MyCollabId;
        // Stored locally and painted first, then pushed in the background; the discarded task
        // handles its own network errors.
        MarksSync.Set(session.Link, scene, me, mine);
        MarkDirty(false);
        PaintMarks();
        _marksRefresh?.Invoke();
        _ = PushMarksAsync(session, scene, me);
    }

    async Task PushMarksAsync(CollabSession session, string scene, int me)
    {
        // If the push fails, the marks stay stored locally and the status line says they have not
        // reached the co-authors yet.
        try { await MarksSync.PushAsync(session.Link, scene, me, CancellationToken.None); }
        catch (Exception ex) when (SocialNetworkError(ex))
        { SetSaveState(TranslateUi("Метки пока не ушли соавторам — нет связи. Они сохранены у вас."), true); }
    }

    string AskMarkNote()
    {
        var window = NewToolWindow(TranslateUi("Цветная метка"), 420, 250);
        window.ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(UiText(TranslateUi("Заметка к метке"), 16, false, true));
        var hint = UiText("Необязательно: объясните соавторам, что тут не так или что понравилось.", 12, true);
        hint.Margin = new Thickness(0, 4, 0, 10);
        panel.Children.Add(hint);
        var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70, MaxLength = MarkPalette.MaxNote, Padding = new Thickness(8, 6, 8, 6) };
        panel.Children.Add(box);
        // Stays null unless the confirm button sets it, so Cancel or closing the window returns
        // null.
        string result = null;
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        row.Children.Add(UiButton(TranslateUi("Отмена"), () => window.Close(), false));
        row.Children.Add(UiButton(TranslateUi("Выделить"), () => { result = box.Text; window.Close(); }, true));
        panel.Children.Add(row);
        window.Content = panel;
        window.Loaded += (_, _) => box.Focus();
        // Blocks until the dialog closes, which is why the result can be returned right after.
        window.ShowDialog();
        return result;
    }

    private void Marks_Click(object sender, RoutedEventArgs e)
    {
        ShowMarksWindow();
    }

    void ShowMarksWindow()
    {
        if (!CollabActive || _current is null)
        {
            Info(TranslateUi("Метки работают в совместном проекте. Выделите слова в сцене правой кнопкой мыши → «Выделить цветом»."));
            return;
        }
        var window = NewToolWindow(TranslateUi("Метки в сцене"), 520, 600);
        var list = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
        string sceneId = _current.Id;
        // One scope object holds the marks window's state and rendering.
        var marks = new MarksWindowScope { owner = this, window = window, list = list, sceneId = sceneId };
        marks.Render();
        window.Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Lets StoreMyMarks and MarksSyncAsync re-render the list while the window is open.
        _marksRefresh = marks.RefreshIfLoaded;
        window.Closed += marks.OnWindowClosed;
        window.Show();
    }

    async void RenderStatistics()
    {
        if (StatsContent is null || _project.Scenes.Count == 0 || _closing) return;
        // Each call takes a new request number; only the newest request may draw.
        var request = ++_statisticsRequest;
        try
        {
            CaptureCurrent();
            // Recomputes when there is no task yet, the script revision has changed, or another
            // project object is loaded.
            if (_statisticsTask is null || _statisticsRevision != _scriptRevision || !ReferenceEquals(_statisticsProject, _project))
            {
                // The waiting text appears only on an empty panel, so older numbers stay visible
                // during a recompute.
                if (StatsContent.Children.Count == 0)
                {
                    var wait = UiText("Считаем статистику…", 14, true);
                    wait.Margin = new Thickness(2, 8, 0, 0);
                    StatsContent.Children.Add(wait);
                }
                // A newer edit can start while an obsolete computation is still finishing. Applying old and new results in racing order could restore outdated numbers, so the snapshot is created only after every prior worker has stopped.
                if (_statisticsTask is { IsCompleted: false })
                {
                    try { await _statisticsTask; }
                    catch { /* The outdated result is discarded anyway. */ }
                }
                // After the wait, a newer request, closing the window or leaving the statistics
                // view makes this call stop.
                if (_closing || request != _statisticsRequest || _view != "Stats") return;

                // The snapshot is taken on the UI thread; the background task works only on that
                // snapshot.
                var snapshot = ScriptStatistics.Snapshot(_project);
                _statisticsRevision = _scriptRevision;
                _statisticsProject = _project;
                _statisticsTask = Task.Run(() =>
                {
                    var timing = RuntimeEstimate.Build(snapshot);
                    return new StatisticsResult(
                        ScriptStatistics.Build(snapshot, timing),
                        timing,
                        WriterPagination.Layout(snapshot).Pages.Count);
                });
            }

            var result = await _statisticsTask;
            // Everything is checked again after the await, because edits or newer requests may
            // have arrived meanwhile.
            if (_closing || request != _statisticsRequest || _view != "Stats" || _statisticsRevision != _scriptRevision ||
                !ReferenceEquals(_statisticsProject, _project))
                return;
            // The intro flag is used by one drawing and then cleared.
            bool intro = _statsIntroPending;
            _statsIntroPending = false;
            DrawStatistics(result, intro);
        }
        catch (Exception error)
        {
            // Clearing the task makes the next call recompute instead of awaiting the failed one
            // again.
            _statisticsTask = null;
            Diagnostics.Log(error);
            // The error and the retry button appear only for the newest request while the window
            // is still open.
            if (!_closing && request == _statisticsRequest)
            {
                StatsContent.Children.Clear();
                StatsContent.Children.Add(UiText("Не удалось рассчитать статистику: " + error.Message, 14, true));
                StatsContent.Children.Add(UiButton("Повторить", RenderStatistics, false));
            }
        }
    }
}
