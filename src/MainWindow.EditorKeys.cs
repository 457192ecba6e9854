/*
 * Handles keyboard and paste input for the screenplay editor, the smart-format and character-sync
 * commands, and switching between views and inspector tabs with entry animations.
 * ScriptEditor_PreviewKeyDown sees keys before the editor does, in a fixed order. It applies the
 * edit lock first, then heading keys, then Alt+Up/Down paragraph moves, then Tab kind cycling,
 * then smart Enter, which picks the next paragraph's kind through ScreenplayRules.Next. Changes go
 * through MarkDirty, which bumps revision counters, clears per-scene caches and restarts the live
 * and stats timers. Navigate shows one panel by view name, re-renders it after CaptureCurrent, and
 * animates only when the view actually changes.
 */
using System;
using System.Linq;

namespace ValvoLor;

public partial class MainWindow
{
    /// <summary>
    /// Runs in the preview phase, so setting e.Handled stops the editor's own handling. Branches
    /// that return without setting it leave the key to the editor.
    /// </summary>
    private void ScriptEditor_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        // While read-only, typing and editing keys are swallowed only when neither Alt nor Control
        // is held, so shortcuts such as Ctrl+C still reach the editor. Shift alone still counts as
        // typing, so Shift+letter is blocked too.
        if (ScriptEditor.IsReadOnly && (modifiers & (System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Control)) == 0)
        {
            var modifyingKey = e.Key is System.Windows.Input.Key.Back or System.Windows.Input.Key.Delete or System.Windows.Input.Key.Enter or System.Windows.Input.Key.Tab or System.Windows.Input.Key.Space;
            if (modifyingKey || IsTypingKey(e.Key))
            {
                BlockedByEditLock();
                e.Handled = true;
                return;
            }
        }
        // Heading keys get the first chance after the lock check; if HandleHeadingKeys reports
        // true, none of the later branches run.
        if (HandleHeadingKeys(e)) { e.Handled = true; return; }
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so the arrow
        // must be read from SystemKey. Up moves the paragraph by -1 and Down by +1.
        if (modifiers == System.Windows.Input.ModifierKeys.Alt && e.Key == System.Windows.Input.Key.System && (e.SystemKey == System.Windows.Input.Key.Up || e.SystemKey == System.Windows.Input.Key.Down))
        {
            MoveCurrentParagraph(e.SystemKey == System.Windows.Input.Key.Up ? -1 : 1);
            e.Handled = true;
            return;
        }
        // Any other combination (Ctrl, Alt, Ctrl+Shift and so on) is left to the editor; only
        // unmodified and Shift-only keys go further.
        if (modifiers is not (System.Windows.Input.ModifierKeys.None or System.Windows.Input.ModifierKeys.Shift)) return;
        var paragraph = ScriptEditor.CaretPosition.Paragraph;
        if (paragraph is null) return;
        var kind = GetKind(paragraph);
        if (e.Key == System.Windows.Input.Key.Tab)
        {
            e.Handled = true;
            var backwards = modifiers == System.Windows.Input.ModifierKeys.Shift;
            var types = Enum.GetValues<BlockKind>();
            // Cycles through BlockKind in declaration order and wraps at both ends. Going
            // backwards adds Length-1 instead of subtracting 1, so the modulo never sees a
            // negative value. With 6 kinds and kind 0, Shift+Tab gives (0+5)%6 = 5, and Tab from 5
            // gives 0. (int)kind is used as the position in the values array, which holds while
            // the values run 0,1,2… in order.
            var next = types[((int)kind + (backwards ? types.Length - 1 : 1)) % types.Length];
            ApplyType(next);
            return;
        }
        // Smart Enter runs only with no modifiers and the setting on. Shift+Enter, or Enter with
        // the setting off, gets the editor's default break. Handled is set first, and the catch
        // below clears it again.
        if (e.Key == System.Windows.Input.Key.Enter && modifiers == System.Windows.Input.ModifierKeys.None && _settings.SmartEnter)
        {
            e.Handled = true;
            try
            {
                // currentText is the whole paragraph without line breaks. selectionText is what
                // follows the selection end within the paragraph; if it is blank, Enter was
                // pressed at the tail.
                var currentText = new System.Windows.Documents.TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Replace("\r", "").Replace("\n", "").Trim();
                var selectionText = new System.Windows.Documents.TextRange(ScriptEditor.Selection.End, paragraph.ContentEnd).Text.Trim();

                // В скобочной ремарке клавиша Enter завершает формат:
                // сам элемент остаётся «(женщине)», а следующий блок создаётся обычным Action.
                if (kind == BlockKind.Parenthetical)
                {
                    // Strips surrounding parentheses and spaces, so "( )" becomes empty and
                    // "(quietly)" becomes "quietly".
                    var parentheticalText = currentText.Trim('(', ')', ' ');
                    // Enter in an empty parenthetical makes no new paragraph. The same paragraph
                    // is cleared and restyled: Dialogue if the block before it is dialogue,
                    // character or parenthetical, otherwise Action.
                    if (parentheticalText.Length is 0)
                    {
                        // The flag is held true while the paragraph is rewritten. It is then
                        // restored to its earlier value rather than set to false, so a caller that
                        // had already raised it keeps it.
                        var previousAutoFormatting = _autoFormatting;
                        _autoFormatting = true;
                        try
                        {
                            paragraph.Inlines.Clear();
                            paragraph.Inlines.Add(new System.Windows.Documents.Run(""));
                            var nextKind = paragraph.PreviousBlock is System.Windows.Documents.Paragraph previousParagraph
                                && GetKind(previousParagraph) is BlockKind.Dialogue or BlockKind.Character or BlockKind.Parenthetical
                                    ? BlockKind.Dialogue
                                    : BlockKind.Action;
                            StyleParagraph(paragraph, nextKind, _zoom);
                            // GetInsertionPosition can return null, in which case the caret falls
                            // back to ContentStart.
                            ScriptEditor.CaretPosition = paragraph.ContentStart.GetInsertionPosition(System.Windows.Documents.LogicalDirection.Forward) ?? paragraph.ContentStart;
                        }
                        finally
                        {
                            _autoFormatting = previousAutoFormatting;
                        }
                        // This early return skips the paragraph break and QueueHeadingHints of the
                        // normal path, and closes the hints instead.
                        _editorChanged = true;
                        MarkDirty();
                        SyncBlockType(false);
                        CloseHeadingHints();
                        return;
                    }
                    // A non-empty parenthetical is rewritten in its bracketed form and the caret
                    // is moved to its end. Clearing selectionText makes tail true, so the next
                    // block is chosen as for an end-of-line Enter wherever the caret was.
                    FormatParagraphAsParenthetical(paragraph, parentheticalText, false);
                    ScriptEditor.CaretPosition = paragraph.ContentEnd;
                    selectionText = "";
                }

                // tail and empty are the two inputs, with kind, that ScreenplayRules.Next uses to
                // choose the new paragraph's kind.
                var tail = string.IsNullOrWhiteSpace(selectionText);
                var empty = string.IsNullOrWhiteSpace(currentText);

                // An empty paragraph of any kind but Action is restyled as Action in place, with
                // no break. An empty Action goes to the else branch and splits normally.
                if (empty && kind is not BlockKind.Action)
                {
                    // Пустая строка мягко возвращает абзац к действию,
                    // как в профессиональном редакторе сценариев.
                    StyleParagraph(paragraph, BlockKind.Action, _zoom);
                    ScriptEditor.CaretPosition = paragraph.ContentStart.GetInsertionPosition(System.Windows.Documents.LogicalDirection.Forward) ?? paragraph.ContentStart;
                }
                else
                {
                    // On a heading, a scene still carrying one of the three placeholder titles
                    // gets a title derived from the heading text. A result of 2 characters or
                    // fewer is ignored. Otherwise the scene pill, the inspector and the scene list
                    // are refreshed to show it.
                    if (kind == BlockKind.Heading && _current is not null)
                    {
                        var header = new System.Windows.Documents.TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim();
                        if (_current.Title is "Новая сцена" or "Первая сцена" or "Без названия")
                        {
                            var derivedTitle = SmartScriptEngine.SuggestDerivedSceneTitle(header);
                            if (derivedTitle is { Length: > 2 })
                            {
                                _current.Title = derivedTitle;
                                if (HeaderScenePill is not null) HeaderScenePill.Text = $"Сцена {_current.Number} · {_current.Title}";
                                UpdateInspector();
                                SceneList.Items.Refresh();
                            }
                        }
                    }
                    // On a character line the speaker name is looked up case-insensitively, so
                    // "ANNA" matches an existing "Anna". A name not yet in the project and longer
                    // than one character is added with only its first letter capitalised, so
                    // "ANNA" becomes "Anna".
                    if (kind == BlockKind.Character && _current is not null)
                    {
                        var sceneCharacter = new System.Windows.Documents.TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim();
                        var speaker = WriterAnalysis.SpeakerName(sceneCharacter);
                        if (speaker.Length > 1 && !_project.Characters.Any(c => c.Name.Equals(speaker, StringComparison.OrdinalIgnoreCase)))
                        {
                            var name = char.ToUpperInvariant(speaker[0]) + speaker[1..].ToLowerInvariant();
                            _project.Characters.Add(new CharacterData { Name = name, Role = "Персонаж", Description = $"Введён в сцене {_current.Number}." });
                            RenderCharacters();
                        }
                    }
                    // _smartEnterCommand is true only while the editor's own paragraph-break
                    // command runs, and finally resets it even if the command throws. Afterwards
                    // the caret sits in the new paragraph, which is read on the next line.
                    _smartEnterCommand = true;
                    try { System.Windows.Documents.EditingCommands.EnterParagraphBreak.Execute(null, ScriptEditor); }
                    finally { _smartEnterCommand = false; }
                    var newParagraph = ScriptEditor.CaretPosition.Paragraph;
                    // The original paragraph is normalised for its kind only when Enter was
                    // pressed at its end; a mid-paragraph split leaves it as it is.
                    if (tail) NormalizeScreenplayParagraph(paragraph, kind);
                    if (newParagraph is not null)
                        StyleParagraph(newParagraph, ScreenplayRules.Next(kind, tail, empty), _zoom);
                }

                // Bookkeeping shared by the in-place restyle and the split paths: flag the editor
                // change, mark the script dirty, resync the block-type control and queue heading
                // hints.
                _editorChanged = true;
                MarkDirty();
                SyncBlockType(false);
                QueueHeadingHints();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _smartEnterCommand = false;
                Diagnostics.Log(ex);
                SetSaveState("Enter не выполнен", false);
                SaveState.ToolTip = ex.Message;
                e.Handled = false;
            }
        }
    }

    private void ScriptEditor_Pasting(object sender, System.Windows.DataObjectPastingEventArgs e)
    {
        // Only Unicode text is accepted; data without it, such as images or files, is refused.
        if (!e.SourceDataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText))
        {
            e.CancelCommand();
            return;
        }
        var text = e.SourceDataObject.GetData(System.Windows.DataFormats.UnicodeText) as string ?? "";
        // Pastes over 1,000,000 characters are cancelled with a hint to split them or use TXT
        // import.
        if (text.Length > 1_000_000)
        {
            e.CancelCommand();
            Info("Вставляйте текст частями до 1 млн символов или используйте импорт TXT.");
            return;
        }
        // Replacing the data object with a plain-text-only one drops any rich formatting from the
        // source, so the editor inserts bare text.
        e.DataObject = new System.Windows.DataObject(System.Windows.DataFormats.UnicodeText, text);
        e.FormatToApply = System.Windows.DataFormats.UnicodeText;
    }
    private void Bold_Click(object sender, System.Windows.RoutedEventArgs e) => System.Windows.Documents.EditingCommands.ToggleBold.Execute(null, ScriptEditor);
    private void Italic_Click(object sender, System.Windows.RoutedEventArgs e) => System.Windows.Documents.EditingCommands.ToggleItalic.Execute(null, ScriptEditor);
    private void Underline_Click(object sender, System.Windows.RoutedEventArgs e) => System.Windows.Documents.EditingCommands.ToggleUnderline.Execute(null, ScriptEditor);

    private void SmartFormatScene_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // CaptureCurrent writes the editor's text into the scene before the engine reads it, and
        // RecordHistory runs before the engine changes anything. LoadCurrentDocument(true) then
        // reloads the editor from the reformatted scene.
        if (_current is null || BlockedByEditLock()) return;
        CaptureCurrent();
        RecordHistory();
        var (changed, characters) = SmartScriptEngine.SmartFormatScene(_current, _project);
        LoadCurrentDocument(true);
        MarkDirty();
        RefreshVisuals();
        if (_inspectorTab == 1 && RightPanel.Visibility == System.Windows.Visibility.Visible) RenderSmartDiagnostics();
        // With both counts zero a generic message is shown; otherwise 3 blocks and 1 new character
        // read "Автоформат: 3 бл., +1 гер.".
        var message = changed == 0 && characters == 0
            ? "Сцена отформатирована"
            : $"Автоформат: {changed} бл., +{characters} гер.";
        SetSaveState(message, true);
    }

    private void SyncCharacters_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // History is recorded even when nothing ends up being added; the project is marked dirty
        // only when added > 0.
        CaptureCurrent();
        RecordHistory();
        var added = SmartScriptEngine.SyncMissingCharacters(_project);
        if (added > 0)
        {
            MarkDirty();
            RenderCharacters();
            // Diagnostics are re-rendered only when the smart tab (1) is the one showing and the
            // right panel is visible.
            if (_inspectorTab == 1 && RightPanel.Visibility == System.Windows.Visibility.Visible) RenderSmartDiagnostics();
            SetSaveState($"Добавлено героев: {added}", true);
            Info($"Из реплик сценария добавлено новых персонажей: {added}.");
        }
        else
        {
            Info("Все говорящие персонажи из текста уже добавлены в раздел «Герои».");
        }
    }

    private void ToggleSmartAdvisor_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // This only ever opens the panel: if it is hidden, the setting is turned on, saved and
        // laid out again. It then always ends on the smart tab.
        if (!_settings.ShowSceneCards || RightPanel.Visibility is not System.Windows.Visibility.Visible)
        {
            _settings.ShowSceneCards = true;
            _settings.Save();
            ApplyResponsiveLayout();
            AnimateIn(RightPanel);
        }
        ShowInspectorTab(1);
    }

    private void ToggleInspector_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _settings.ShowSceneCards = !_settings.ShowSceneCards; _settings.Save(); ApplyResponsiveLayout();
        // ApplyResponsiveLayout decides the panel's real visibility, so the entry animation runs
        // only if the panel is visible after layout.
        if (_settings.ShowSceneCards && RightPanel.Visibility is System.Windows.Visibility.Visible) AnimateIn(RightPanel);
        if (_settings.AutoFitEditor) QueueEditorFit();
    }
    private void ToolbarTypewriter_Click(object sender, System.Windows.RoutedEventArgs e) => ApplyTypewriterMode(!_settings.Typewriter, true);
    /// <summary>
    /// The clicked element's Tag names the view; an element without a Tag goes to "Editor".
    /// </summary>
    private void Navigate_Click(object sender, System.Windows.RoutedEventArgs e) { if (sender is System.Windows.FrameworkElement element) Navigate(element.Tag?.ToString() ?? "Editor"); }

    private void Navigate(string view)
    {
        if (_editorFullscreen && view != "Editor") SetEditorFullscreen(false);
        // Re-selecting the current view makes transitionReady false. The panel is still
        // re-rendered, but animations, the stats scroll reset and the indicator animation are
        // skipped.
        bool transitionReady = _view != view;
        if (view != "Editor")
        {
            CloseHeadingHints();
            PauseTimeline();
            RestoreChromeFromFocus();
        }
        _view = view;
        // A known view name leaves exactly one panel visible; an unknown name collapses all of
        // them, the editor included.
        EditorPanel.Visibility = view == "Editor" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        BoardPanel.Visibility = view == "Board" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        CharactersPanel.Visibility = view == "Characters" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        NotesPanel.Visibility = view == "Notes" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SearchPanel.Visibility = view == "Search" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        MaterialsPanel.Visibility = view == "Materials" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        StatsPanel.Visibility = view == "Stats" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        StoryboardPanel.Visibility = view == "Storyboard" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AIPanel.Visibility = view == "AI" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        var buttons = NavButtons();
        // The button whose Tag matches the view gets the indicator and accent styling.
        // SetResourceReference keeps the colour tied to the theme resource, so it follows theme
        // changes.
        var activeButton = buttons.FirstOrDefault(b => b.Tag?.ToString() == view);
        MoveRailIndicator(activeButton, transitionReady);
        foreach (var button in buttons)
        {
            var active = button.Tag?.ToString() == view;
            button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, active ? "Accent" : "PrimaryText");
            button.FontWeight = active ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
        }
        // These views call CaptureCurrent before rendering so they read the editor's latest text.
        // Characters does not capture, and Notes does neither.
        if (view == "Storyboard") { CaptureCurrent(); RenderStoryboard(); }
        if (view == "AI") { CaptureCurrent(); RenderAIAnalysis(); }
        if (view == "Board") { CaptureCurrent(); RenderBoard(); }
        if (view == "Characters") RenderCharacters();
        if (view == "Stats")
        {
            // The stats intro flag and the scroll reset to the top happen only on entering Stats,
            // not on re-selecting it.
            if (transitionReady)
            {
                _statsIntroPending = true;
                StatsScroll?.ScrollToVerticalOffset(0);
            }
            CaptureCurrent();
            RenderStatistics();
        }
        if (view == "Search") { CaptureCurrent(); RunSearch(); SearchText.Focus(); }
        if (view == "Materials") { CaptureCurrent(); RenderMaterials(); }
        if (view == "Editor")
        {
            QueueTypewriterLayout(false);
            if (transitionReady) AnimatePaperTransition();
        }
        if (transitionReady)
        {
            // The editor has no entry here; it uses AnimatePaperTransition above, and AnimateIn
            // ignores EditorPanel anyway. Other panels animate with a bitmap cache.
            System.Windows.FrameworkElement? panel = view switch
            {
                "Board" => BoardPanel, "Characters" => CharactersPanel, "Notes" => NotesPanel, "Search" => SearchPanel,
                "Materials" => MaterialsPanel, "Stats" => StatsPanel, "Storyboard" => StoryboardPanel, "AI" => AIPanel, _ => null
            };
            if (panel is not null) AnimateIn(panel, 0, true);
        }
    }

    /// <summary>
    /// Fades the element in from 0 to 1 and slides it up from 12 px to 0. It stays hidden and
    /// offset until delayMs, reaches full opacity linearly by delayMs+260, and the eased slide ends
    /// at delayMs+380. With delayMs 60 it is invisible until 60 ms, opaque at 320 ms and settled at
    /// 440 ms.
    /// </summary>
    private void AnimateIn(System.Windows.FrameworkElement element, int delayMs = 0, bool cache = false)
    {
        // Not started during restore/load: WPF timeline clock does not reliably
        // advance before Loaded, which can leave a panel permanently invisible.
        if (!IsLoaded || !System.Windows.SystemParameters.MenuAnimation || ReferenceEquals(element, EditorPanel)) return;
        var ease = new System.Windows.Media.Animation.QuinticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        // A frozen transform or one of another type cannot carry this animation, so a new
        // TranslateTransform replaces it, and any other RenderTransform is lost.
        if (element.RenderTransform is not System.Windows.Media.TranslateTransform transform || transform.IsFrozen)
        {
            transform = new System.Windows.Media.TranslateTransform();
            element.RenderTransform = transform;
        }
        // Base values are set to the resting state, so an element whose animation is skipped still
        // shows in place. HoldEnd keeps the final key frames, 1 and 0, once the animations end.
        transform.Y = 0;
        element.Opacity = 1;
        var start = System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delayMs));
        var hold = System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delayMs + 260));
        var end = System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delayMs + 380));
        var opacity = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd };
        opacity.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
        opacity.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(0, start));
        opacity.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1, hold));
        var anim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd };
        anim.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(12, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(12, start));
        anim.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0, end, ease));
        // The bitmap cache lasts only for the slide and is removed when the Y animation completes.
        if (cache)
        {
            element.CacheMode = new System.Windows.Media.BitmapCache();
            anim.Completed += (_, _) => element.CacheMode = null;
        }
        element.BeginAnimation(System.Windows.UIElement.OpacityProperty, opacity);
        transform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, anim);
    }
    /// <summary>
    /// Child i starts at startDelay + i*stepMs, and only FrameworkElement children are counted.
    /// With the defaults the 14th child (index 13) starts at 260 ms; the 15th and later appear
    /// without animation.
    /// </summary>
    private void AnimateChildrenIn(System.Windows.Controls.Panel panel, int startDelay = 0, int stepMs = 20, int maxAnimated = 14)
    {
        if (!IsLoaded || !System.Windows.SystemParameters.MenuAnimation) return;
        int index = 0;
        foreach (var child in panel.Children.OfType<System.Windows.FrameworkElement>())
            { if (index < maxAnimated) AnimateIn(child, startDelay + index * stepMs); index++; }
    }
    private void SceneCardsTab_Click(object sender, System.Windows.RoutedEventArgs e) => ShowInspectorTab(0);
    private void SceneSmartTab_Click(object sender, System.Windows.RoutedEventArgs e) => ShowInspectorTab(1);
    private void SceneNotesTab_Click(object sender, System.Windows.RoutedEventArgs e) => ShowInspectorTab(2);
    private void ShowSceneNotes(bool notes) => ShowInspectorTab(notes ? 2 : 0);
    /// <summary>
    /// Tab indexes are 0 for cards, 1 for smart diagnostics and 2 for notes. SceneSmartContainer
    /// and the tab buttons are null-checked before use.
    /// </summary>
    private void ShowInspectorTab(int tab)
    {
        _inspectorTab = tab;
        SceneCardsScroll.Visibility = tab == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (SceneSmartContainer is not null) SceneSmartContainer.Visibility = tab == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SceneNotesContainer.Visibility = tab == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        foreach (var (button, index) in new[] { (SceneCardsTab, 0), (SceneSmartTab, 1), (SceneNotesTab, 2) })
            if (button is not null)
            {
                button.Background = System.Windows.Media.Brushes.Transparent;
                button.Foreground = ThemeBrush(index == tab ? "PrimaryText" : "Muted");
                button.FontWeight = index == tab ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
            }
        MoveInspectorTabIndicator(true);
        if (tab == 1)
        {
            // The intro flag is set before rendering so the diagnostic rows stagger in.
            _smartIntroPending = true;
            RenderSmartDiagnostics();
            if (SceneSmartContainer is not null) AnimateIn(SceneSmartContainer);
        }
        else if (tab == 0) AnimateIn(SceneCardsScroll);
        else if (tab == 2) AnimateIn(SceneNotesContainer);
    }

    private void RenderSmartDiagnostics()
    {
        // Skipped while loading or when the list control is absent. CaptureCurrent runs first so
        // the analysis sees the editor's current text.
        if (SmartDiagnosticsList is null || _loading) return;
        CaptureCurrent();
        SmartDiagnosticsList.Children.Clear();
        foreach (var item in SmartScriptEngine.AnalyzeSceneAndProject(_project, _current))
        {
            var stack = new System.Windows.Controls.StackPanel();
            // Severity strings map to a label and accent brush; any unrecognised value falls back
            // to the tip label and Muted brush.
            var severityLabel = item.Severity switch
            {
                "Warn" => "ВНИМАНИЕ", "Action" => "ДЕЙСТВИЕ", "Good" => "ОТЛИЧНО", _ => "СОВЕТ"
            };
            var accent = item.Severity switch
            {
                "Warn" => ThemeBrush("Warning"), "Action" => ThemeBrush("Accent"), "Good" => ThemeBrush("Success"), _ => ThemeBrush("Muted")
            };
            stack.Children.Add(new System.Windows.Controls.TextBlock { Text = severityLabel, FontSize = 9.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = accent, Margin = new System.Windows.Thickness(0, 0, 0, 3) });
            stack.Children.Add(UiText(item.Title, 12.5, false, true));
            var detail = UiText(item.Detail, 11.5, true, false);
            detail.Margin = new System.Windows.Thickness(0, 3, 0, 0);
            stack.Children.Add(detail);
            // Only "Action" items get the button, and it runs the same path as the sync-characters
            // command.
            if (item.Severity == "Action")
            {
                var addCharacters = UiButton("+ Добавить героев в проект", () => SyncCharacters_Click(this, new System.Windows.RoutedEventArgs()), false);
                addCharacters.FontSize = 11;
                addCharacters.Padding = new System.Windows.Thickness(8, 4, 8, 4);
                addCharacters.Margin = new System.Windows.Thickness(0, 8, 0, 0);
                stack.Children.Add(addCharacters);
            }
            var accentRail = new System.Windows.Controls.Border
            {
                Width = 3, CornerRadius = new System.Windows.CornerRadius(1.5),
                Background = accent, Margin = new System.Windows.Thickness(0, 2, 10, 2)
            };
            var rowLayout = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(accentRail, System.Windows.Controls.Dock.Left);
            rowLayout.Children.Add(accentRail);
            rowLayout.Children.Add(stack);
            var row = new System.Windows.Controls.Border
            {
                Child = rowLayout,
                Background = ThemeBrush("SurfaceAlt"), BorderBrush = ThemeBrush("Line"), BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(11), Padding = new System.Windows.Thickness(10, 10, 12, 10), Margin = new System.Windows.Thickness(0, 0, 0, 8),
                Cursor = item.BlockIndex is not null ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow
            };
            // Rows carrying a block index are clickable. The index counts only Paragraph blocks,
            // and an out-of-range index moves nothing because ElementAtOrDefault returns null.
            if (item.BlockIndex is not null)
            {
                var targetBlock = item.BlockIndex.Value;
                row.ToolTip = "Нажмите, чтобы перейти к этому абзацу в сцене";
                row.MouseLeftButtonUp += (_, _) =>
                {
                    Navigate("Editor");
                    var paragraph = ScriptEditor.Document.Blocks.OfType<System.Windows.Documents.Paragraph>().ElementAtOrDefault(targetBlock);
                    if (paragraph is not null)
                    {
                        ScriptEditor.CaretPosition = paragraph.ContentStart;
                        paragraph.BringIntoView();
                        ScriptEditor.Focus();
                    }
                };
            }
            SmartDiagnosticsList.Children.Add(row);
        }
        // The stagger uses 30 ms steps for at most 8 rows. Clearing the flag keeps later refreshes
        // from animating again.
        if (_smartIntroPending)
        {
            _smartIntroPending = false;
            AnimateChildrenIn(SmartDiagnosticsList, 0, 30, 8);
        }
    }
    /// <summary>
    /// Note edits mark the project dirty with affectsScript false, so script revisions and caches
    /// are left alone.
    /// </summary>
    private void ProjectNotes_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (_loading) return; _project.Notes = ProjectNotes.Text; MarkDirty(false); }
    private void SceneNotes_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (_loading || _current is null) return; _current.Notes = SceneNotes.Text; MarkDirty(false); }

    private void MarkDirty(bool affectsScript = true)
    {
        // Calls during loading are ignored entirely, so document loads do not count as edits.
        if (_loading) return;
        var wasDirty = _dirty;
        _dirty = true;
        _snapshotPending = true;
        _revision++;
        // _revision counts every change. Script changes also bump _scriptRevision, set
        // _timingRevision to -1, drop the current scene's timing cache entry and word count, and
        // schedule a preview. Stop followed by Start restarts the timer's interval on each edit.
        if (affectsScript)
        {
            _scriptRevision++;
            _timingRevision = -1;
            _sceneTimingCache.Invalidate(_current?.Id);
            _liveTimer.Stop(); _liveTimer.Start();
            if (_current is not null) _wordCounts.Remove(_current.Id);
            SchedulePreview();
        }
        // The history buttons and the "Есть изменения" state are updated only on the first change
        // after a clean state.
        if (!wasDirty) { UpdateHistoryButtons(); SetSaveState("Есть изменения", false); }
        _statsTimer.Stop(); _statsTimer.Start();
    }
}
