/*
 * Wires the script editor's commands, snapshot-based undo and redo, scene duplicate and merge,
 * character insertion, search and replace, FDX export and the recent-files menu. Every edit path
 * follows the same order: CaptureCurrent copies the editor into the project, RecordHistory
 * serializes the project into a history snapshot, the model is changed, and a second RecordHistory
 * stores the result. Undo and redo restore a serialized snapshot through LoadProject while the
 * _historyRestore flag is set. The _loading flag is raised around scene list changes, and
 * RunSearch and SearchText_TextChanged return early while it is set. Word counts and scene timings
 * are cached per scene id and invalidated wherever blocks change.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ValvoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Connects the debounce timers and the editor's command preview hook. Each timer tick stops
    /// its timer first, so the work runs once per burst of restarts rather than repeating.
    /// </summary>
    private void InitializeFeatures()
    {
        _pageTimer.Tick += (_, _) => { _pageTimer.Stop(); UpdateStats(); };
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); RunSearch(); };
        _recoveryTimer.Interval = TimeSpan.FromSeconds(_settings.RecoverySeconds);
        // A preview handler runs before the rich text box executes a command. Setting Handled on
        // the listed formatting commands blocks them, so those formats never enter the document.
        CommandManager.AddPreviewExecutedHandler(ScriptEditor, (_, e) =>
        {
            if (e.Command == EditingCommands.ToggleBullets || e.Command == EditingCommands.ToggleNumbering ||
                e.Command == EditingCommands.IncreaseIndentation || e.Command == EditingCommands.DecreaseIndentation ||
                e.Command == EditingCommands.AlignLeft || e.Command == EditingCommands.AlignRight ||
                e.Command == EditingCommands.AlignCenter || e.Command == EditingCommands.AlignJustify ||
                e.Command == EditingCommands.IncreaseFontSize || e.Command == EditingCommands.DecreaseFontSize ||
                e.Command == EditingCommands.ToggleSubscript || e.Command == EditingCommands.ToggleSuperscript)
            {
                e.Handled = true;
                return;
            }
            // Bold, italic, underline and plain paragraph breaks are snapshotted before the
            // command changes the text, so undo returns to the text as it was before the change. A
            // break issued through _smartEnterCommand is skipped here.
            if (e.Command == EditingCommands.ToggleBold || e.Command == EditingCommands.ToggleItalic ||
                e.Command == EditingCommands.ToggleUnderline ||
                (e.Command == EditingCommands.EnterParagraphBreak && !_smartEnterCommand))
            {
                CaptureCurrent();
                RecordHistory();
            }
            // Undo and Redo are sent to the project-wide history instead of the editor's own undo
            // stack, and marked handled so the built-in undo does not also run.
            if (e.Command == ApplicationCommands.Undo)
            {
                UndoProject_Click(this, new RoutedEventArgs()); e.Handled = true;
            }
            if (e.Command == ApplicationCommands.Redo)
            {
                RedoProject_Click(this, new RoutedEventArgs()); e.Handled = true;
            }
        });
    }
    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        WindowsIntegration.Apply(this);
        WindowsIntegration.FitMaximizedToWorkArea(this);
    }
    /// <summary>
    /// Reads a paragraph's block kind from its Tag. Without a tag, it infers the kind from layout:
    /// thresholds are scaled by the paragraph's line height relative to the base line height. A
    /// null paragraph counts as Action.
    /// </summary>
    private static BlockKind GetKind(Paragraph? p)
    {
        if (p == null) return BlockKind.Action;
        if (p.Tag is BlockKind kind) return kind;
        double screenScale = double.IsNaN(p.LineHeight) || p.LineHeight <= 0
            ? 1
            : p.LineHeight / ScreenplayLayout.Pixels(ScreenplayLayout.LinePoints);
        // Order matters because the margin tests overlap. With a scale of 1.5, a left margin of
        // 200 fails the Character test (190 × 1.5 = 285) but passes the Parenthetical test (130 ×
        // 1.5 = 195).
        if (p.TextAlignment == TextAlignment.Center) return BlockKind.Character;
        if (p.Margin.Left >= 190 * screenScale) return BlockKind.Character;
        if (p.TextAlignment == TextAlignment.Right) return BlockKind.Transition;
        if (p.Margin.Left >= 130 * screenScale) return BlockKind.Parenthetical;
        if (p.Margin.Left >= 95 * screenScale) return BlockKind.Dialogue;
        if (p.Margin.Top >= 4 * screenScale && p.KeepWithNext) return BlockKind.Heading;
        return BlockKind.Action;
    }
    /// <summary>
    /// Stores a snapshot only when one is pending and no load or restore is in progress. This is
    /// why the paired calls around an edit do not record the same state twice.
    /// </summary>
    private void RecordHistory()
    {
        if (_loading || _historyRestore || !_snapshotPending) return;
        try
        {
            var sw = Stopwatch.StartNew();
            var state = ProjectStorage.Serialize(_project);
            sw.Stop();
            // The stats timer interval grows with serialization cost and is clamped to 1.2–6 s. A
            // 50 ms serialize gives 1200 + 1500 = 2700 ms; a 200 ms serialize gives 7200 ms, which
            // is clamped to 6000 ms.
            _statsTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(1200 + sw.Elapsed.TotalMilliseconds * 30, 1200, 6000));
            _safeSnapshot = state;
            _history.Record(state);
            _snapshotPending = false;
            // A project is dirty when its serialized form differs from the signature recorded at
            // the last save.
            _dirty = state != _savedSignature;
            if (!_dirty) SetSaveState(_filePath == null ? "Новый проект" : "Сохранено");
            UpdateHistoryButtons();
        }
        catch (InvalidDataException ex)
        {
            SetSaveState("Не удалось создать копию");
            SaveState.ToolTip = ex.Message;
            Diagnostics.Log(ex);
        }
    }
    private void UpdateHistoryButtons()
    {
        // Undo stays enabled for a dirty project, because UndoProject_Click records the current
        // state before stepping back.
        UndoMenuItem.IsEnabled = _history.CanUndo || _dirty;
        RedoMenuItem.IsEnabled = _history.CanRedo;
    }
    /// <summary>
    /// Pending editor changes are captured and recorded first, so undo steps back from the true
    /// current state and not from an older snapshot.
    /// </summary>
    private void UndoProject_Click(object? sender, RoutedEventArgs? e)
    {
        _statsTimer.Stop();
        CaptureCurrent();
        RecordHistory();
        var state = _history.Undo();
        if (state != null) RestoreHistory(state);
    }
    private void RedoProject_Click(object? sender, RoutedEventArgs? e)
    {
        _statsTimer.Stop();
        CaptureCurrent();
        RecordHistory();
        var state = _history.Redo();
        if (state != null) RestoreHistory(state);
    }
    /// <summary>
    /// Reloads the project from a snapshot. It then puts back the values a reload should not
    /// change: saved signature, file stamp, view, selected scene and caret offset.
    /// </summary>
    private void RestoreHistory(string state)
    {
        var signature = _savedSignature;
        var view = _view;
        var sceneId = _current?.Id;
        // The caret is saved as a symbol offset from the document start, because TextPointers from
        // the old document are not valid after the reload.
        var cursor = ScriptEditor.Document.ContentStart.GetOffsetToPosition(ScriptEditor.CaretPosition);
        var fileStamp = _fileStamp;
        _historyRestore = true;
        try
        {
            LoadProject(ProjectStorage.Deserialize(state), _filePath, true);
            _savedSignature = signature;
            _fileStamp = fileStamp;
            var scene = _project.Scenes.FirstOrDefault(s => s.Id == sceneId);
            if (scene != null)
            {
                _loading = true;
                SceneList.SelectedItem = scene;
                _current = scene;
                LoadCurrentDocument(false);
                _loading = false;
            }
            var start = ScriptEditor.Document.ContentStart;
            // The saved offset is clamped to the new document's length, since the restored scene
            // may be shorter than the one before.
            var position = start.GetPositionAtOffset(Math.Clamp(cursor,
                0, start.GetOffsetToPosition(ScriptEditor.Document.ContentEnd)));
            if (position != null) ScriptEditor.CaretPosition = position.GetInsertionPosition(LogicalDirection.Forward);
            _dirty = state != _savedSignature;
            _safeSnapshot = state;
            SetSaveState(_dirty ? "Есть изменения" : _filePath == null ? "Новый проект" : "Сохранено");
            Navigate(view);
            RefreshVisuals();
            UpdateHistoryButtons();
            if (view == "Editor") ScriptEditor.Focus();
        }
        finally { _historyRestore = false; _loading = false; }
    }
    private void UpdateWordStats()
    {
        if (WordStatus == null) return;
        // Cache entries for scenes that no longer exist are dropped first. Counts are then
        // computed only for scenes missing from the cache.
        var ids = _project.Scenes.Select(scene => scene.Id).ToHashSet();
        foreach (var id in _wordCounts.Keys.Where(id => !ids.Contains(id)).ToArray()) _wordCounts.Remove(id);
        foreach (var scene in _project.Scenes)
            if (!_wordCounts.ContainsKey(scene.Id))
                _wordCounts[scene.Id] = scene.Blocks.Sum(b => ScreenplayRules.WordCount(ScreenplayRules.Text(b)));
        var words = _wordCounts.Values.Sum();
        // The percentage is capped at 100, and a word goal of 0 is treated as 1. For example, 2500
        // words against a goal of 1000 shows 100%.
        WordStatus.Text = $"{words} слов  ·  цель {_settings.WordGoal} ({Math.Min(100, words * 100 / Math.Max(1, _settings.WordGoal))}%)";
    }
    private void EditorArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Quick block buttons hide below 740 px or in fullscreen; formatting buttons hide below
        // 620 px.
        if (QuickBlockButtons != null)
            QuickBlockButtons.Visibility = e.NewSize.Width < 740 || _editorFullscreen
                ? Visibility.Collapsed
                : Visibility.Visible;
        if (FormattingButtons != null)
            FormattingButtons.Visibility = e.NewSize.Width < 620
                ? Visibility.Collapsed
                : Visibility.Visible;
        if (_settings.AutoFitEditor && IsLoaded && e.WidthChanged) QueueEditorFit();
    }
    private void SceneList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its ListBoxItem and selects it, so the context menu
        // acts on the scene under the pointer. Elements that are not Visual, such as text runs,
        // are climbed through the logical tree instead.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            if (d is ListBoxItem item) { item.IsSelected = true; break; }
        }
    }
    private void DuplicateScene_Click(object sender, RoutedEventArgs e)
    {
        // Duplication is refused when there is no selected scene or the project already holds 2000
        // scenes.
        if (_current == null || _project.Scenes.Count >= 2000) return;
        CaptureCurrent();
        RecordHistory();
        var copy = ProjectStorage.Duplicate(_current);
        // With locked scene numbers, the copy receives a number derived from the original's number
        // instead of a renumbered position.
        if (_project.SceneNumbersLocked) copy.Number = LockedInsertedNumber(_current.Number);
        int index = _project.Scenes.IndexOf(_current);
        if (index < 0) return;
        _loading = true;
        try
        {
            // The insert runs through WithUnfilteredScenes, so the copy lands right after the
            // original in the full list even when the scene list is filtered.
            WithUnfilteredScenes(() =>
            {
                _project.Scenes.Insert(index + 1, copy);
                Renumber();
                _current = copy;
                SceneList.SelectedItem = copy;
            });
        }
        finally { _loading = false; }
        LoadCurrentDocument(true);
        MarkDirty(true);
        RefreshVisuals();
        UpdateStats();
        RecordHistory();
    }
    /// <summary>
    /// Appends the next scene into the current one and moves its comments, dialogue proposals and
    /// relations over before removing it. Nothing changes if the current scene is last or the
    /// combined minutes exceed 240; for example, 100 + 150 = 250 is refused.
    /// </summary>
    private void MergeScene_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        int index = _project.Scenes.IndexOf(_current);
        if (index + 1 >= _project.Scenes.Count) { Info("Это последняя сцена."); return; }
        var next = _project.Scenes[index + 1];
        if (_current.Minutes + next.Minutes > 240) { Info("Общая длительность не должна превышать 240 минут."); return; }
        CaptureCurrent();
        RecordHistory();
        var involvedTimings = Timings().Where(t => t.SceneId == _current.Id || t.SceneId == next.Id).ToArray();
        double target = involvedTimings.Sum(t => t.Seconds);
        // When either scene has a manual timing, the summed seconds become the merged scene's
        // runtime override, limited to 240 × 60 = 14400 seconds.
        if (involvedTimings.Any(t => t.Manual) && target > 240 * 60)
        {
            Info("Общая длительность не должна превышать 240 минут.");
            return;
        }
        if (involvedTimings.Any(t => t.Manual))
            _current.RuntimeOverrideSeconds = target;
        _current.Blocks.AddRange(next.Blocks);
        _wordCounts.Remove(_current.Id); _sceneTimingCache.Invalidate(_current.Id);
        foreach (var comment in _project.WriterComments.Where(c => c.SceneId == next.Id)) comment.SceneId = _current.Id;
        foreach (var comment in _project.DialogueProposals.Where(c => c.SceneId == next.Id)) comment.SceneId = _current.Id;
        foreach (var relation in _project.Relations)
        {
            if (relation.FromSceneId == next.Id) relation.FromSceneId = _current.Id;
            if (relation.ToSceneId == next.Id) relation.ToSceneId = _current.Id;
        }
        _current.Minutes += next.Minutes;
        // Notes are joined with a blank line, and empty notes are skipped, so no stray separators
        // appear.
        _current.Notes = string.Join("\n\n", new[] { _current.Notes, next.Notes }.Where(s => s.Length > 0));
        _loading = true;
        try
        {
            WithUnfilteredScenes(() =>
            {
                _project.Scenes.Remove(next);
                Renumber();
                SceneList.SelectedItem = _current;
            });
        }
        finally { _loading = false; }
        LoadCurrentDocument(true);
        MarkDirty(true);
        RefreshVisuals();
        UpdateStats();
        RecordHistory();
    }
    /// <summary>
    /// Rebuilds the character menu. The trailing add item finds the new character by a rise in the
    /// count and inserts the last one in the list; a cancelled dialog leaves the count unchanged,
    /// so nothing is inserted.
    /// </summary>
    private void RefreshCharacterInsertion()
    {
        InsertCharacterMenu.Items.Clear();
        foreach (var character in _project.Characters)
        {
            var item = new MenuItem { Header = character.Name };
            item.Click += (_, _) => InsertCharacter(character);
            InsertCharacterMenu.Items.Add(item);
        }
        var add = new MenuItem { Header = "+ Новый персонаж…", FontWeight = FontWeights.SemiBold };
        add.Click += (_, _) =>
        {
            int before = _project.Characters.Count;
            AddCharacter_Click(this, new RoutedEventArgs());
            if (_project.Characters.Count > before)
                InsertCharacter(_project.Characters[^1]);
        };
        InsertCharacterMenu.Items.Add(add);
        InsertCharacterMenu.IsEnabled = true;
    }
    private void InsertCharacter(CharacterData character)
    {
        Navigate("Editor");
        CaptureCurrent();
        RecordHistory();
        var current = ScriptEditor.CaretPosition.Paragraph;
        var block = MakeParagraph(BlockData.TextBlock(BlockKind.Character, character.Name.ToUpperInvariant()), _zoom);
        // A blank current paragraph is replaced by the character line instead of leaving an empty
        // line above it.
        if (current != null && string.IsNullOrWhiteSpace(new TextRange(current.ContentStart, current.ContentEnd).Text))
        {
            ScriptEditor.Document.Blocks.InsertBefore(current, block);
            ScriptEditor.Document.Blocks.Remove(current);
        }
        else if (current != null)
        {
            ScriptEditor.Document.Blocks.InsertAfter(current, block);
        }
        else
        {
            ScriptEditor.Document.Blocks.Add(block);
        }
        // An empty Dialogue paragraph follows the name, and the caret moves into it so typing
        // continues as dialogue.
        var next = MakeParagraph(BlockData.TextBlock(BlockKind.Dialogue, ""), _zoom);
        ScriptEditor.Document.Blocks.InsertAfter(block, next);
        ScriptEditor.CaretPosition = next.ContentStart;
        _editorChanged = true;
        MarkDirty(true);
        SyncBlockType(false);
        ScriptEditor.Focus();
    }
    private void SearchText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        // Each keystroke clears old results and restarts the timer, so the search runs once typing
        // pauses.
        if (SearchResults != null) SearchResults.ItemsSource = null;
        _searchTimer.Stop();
        _searchTimer.Start();
    }
    private void SearchOptions_Click(object sender, RoutedEventArgs e) => RunSearch();
    private void RunSearch_Click(object sender, RoutedEventArgs e) => RunSearch();
    private void RunSearch()
    {
        if (_loading || SearchText == null) return;
        try
        {
            CaptureCurrent();
            // Results are capped at 1000. A count of exactly 1000 is shown as a limit message,
            // since more matches may exist.
            var results = ScriptSearch.Find(_project, SearchText.Text, CaseSensitive.IsChecked == true,
                WholeWord.IsChecked == true, 1000);
            SearchResults.ItemsSource = results;
            SearchSummary.Text = results.Count == 1000 ? "Показаны первые 1000 совпадений" : "Совпадений: " + results.Count;
            if (results.Count > 0) SearchResults.SelectedIndex = 0;
        }
        catch (RegexMatchTimeoutException) { SearchSummary.Text = "Уточните поисковую фразу"; }
    }
    /// <summary>
    /// Converts a character offset within a paragraph's plain text into a TextPointer, skipping
    /// element tags and counting each LineBreak as one character. For "ab", a break, then "cd",
    /// offset 3 uses 2 characters in "ab", 1 at the break, and lands before "c". Offsets past the
    /// end return ContentEnd.
    /// </summary>
    private static TextPointer AtTextOffset(Paragraph paragraph, int offset)
    {
        TextPointer position = paragraph.ContentStart;
        while (position.CompareTo(paragraph.ContentEnd) < 0)
        {
            if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                int available = position.GetTextRunLength(LogicalDirection.Forward);
                if (offset <= available) return position.GetPositionAtOffset(offset);
                offset -= available;
                position = position.GetPositionAtOffset(available);
                continue;
            }
            if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementStart &&
                position.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
            {
                if (offset == 0) return position;
                offset--;
            }
            position = position.GetNextContextPosition(LogicalDirection.Forward) ?? paragraph.ContentEnd;
        }
        return paragraph.ContentEnd;
    }
    private void SearchResults_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSearchResult_Click(sender, e);
    private void OpenSearchResult_Click(object sender, RoutedEventArgs e)
    {
        if (SearchResults.SelectedItem is not SearchHit hit) return;
        var scene = _project.Scenes.FirstOrDefault(s => s.Id == hit.SceneId);
        if (scene == null) return;
        SelectScene(scene);
        // The hit's block index is matched against the editor's paragraphs after SelectScene loads
        // the scene.
        var paragraph = ScriptEditor.Document.Blocks.OfType<Paragraph>().ElementAtOrDefault(hit.BlockIndex);
        if (paragraph == null) return;
        ScriptEditor.Selection.Select(AtTextOffset(paragraph, hit.Start), AtTextOffset(paragraph, hit.Start + hit.Length));
        paragraph.BringIntoView();
        ScriptEditor.Focus();
    }
    private void ReplaceOne_Click(object sender, RoutedEventArgs e)
    {
        if (SearchResults.SelectedItem is not SearchHit hit) return;
        CaptureCurrent();
        RecordHistory();
        var scene = _project.Scenes.FirstOrDefault(s => s.Id == hit.SceneId);
        // A hit whose scene or block no longer exists is stale, so the search is run again instead
        // of replacing.
        if (scene == null || hit.BlockIndex >= scene.Blocks.Count) { RunSearch(); return; }
        try { ScriptSearch.ReplaceOne(_project, hit, ReplaceText.Text); }
        catch (InvalidDataException ex) { Info(ex.Message); return; }
        if (scene == _current) LoadCurrentDocument(false);
        // The replaced scene's cached word count and timing are cleared so stats are recomputed
        // from the new text.
        _wordCounts.Remove(scene.Id); _sceneTimingCache.Invalidate(scene.Id); MarkDirty(true);
        RecordHistory(); RunSearch();
    }
    private void ReplaceAll_Click(object sender, RoutedEventArgs e)
    {
        // An empty search phrase does nothing. When no match is replaced, the method returns
        // before marking the project dirty or recording a second snapshot.
        if (SearchText.Text.Length == 0) return;
        CaptureCurrent();
        RecordHistory();
        try
        {
            var count = ScriptSearch.ReplaceAll(_project, SearchText.Text, ReplaceText.Text,
                CaseSensitive.IsChecked == true, WholeWord.IsChecked == true);
            if (count == 0) return;
            // Replacements may touch any scene, so the whole word-count cache and all timings
            // (null) are invalidated.
            LoadCurrentDocument(false); _wordCounts.Clear(); _sceneTimingCache.Invalidate(null); MarkDirty(true);
            RecordHistory(); RunSearch();
            SearchSummary.Text = "Заменено: " + count + " · Ctrl+Z — отменить";
        }
        catch (RegexMatchTimeoutException) { Info("Поиск занял слишком много времени. Уточните фразу."); }
        catch (InvalidDataException ex) { Info(ex.Message); }
    }
    private void ImportText_Click(object? sender, RoutedEventArgs e) => Import(false);
    private void ImportFdx_Click(object? sender, RoutedEventArgs e) => Import(true);
    private void Import(bool fdx)
    {
        OpenExchange(true);
    }
    private void ExportFdx_Click(object sender, RoutedEventArgs e)
    {
        CaptureCurrent();
        if (!EnsureCanExport()) return;
        // The default file name is built from the cleaned project title.
        var dialog = new SaveFileDialog { Filter = "Final Draft (*.fdx)|*.fdx", DefaultExt = ".fdx", FileName = CleanName(_project.Title) + ".fdx" };
        if (dialog.ShowDialog(this) != true) return;
        try { ExportService.Write(dialog.FileName, _project); CountExport(); }
        catch (Exception ex) { Diagnostics.Log(ex); Info("Экспорт не выполнен:\n" + ex.Message); }
    }
    private void RefreshRecentFiles()
    {
        RecentFilesMenu.Items.Clear();
        // Only paths that still exist are listed, and the menu is disabled when none remain.
        foreach (string path in _settings.RecentFiles.Where(File.Exists))
        {
            var item = new MenuItem { Header = Path.GetFileNameWithoutExtension(path), ToolTip = path };
            item.Click += (_, _) =>
            {
                try
                {
                    // The project is read before the leave confirmation, so an unreadable file
                    // fails without asking about unsaved changes. A cancellation ends silently.
                    ProjectData project = ReadProject(path);
                    if (!ConfirmLeave()) return;
                    DeleteRecovery();
                    LoadProject(project, path, false);
                    _settings.Remember(path);
                    RefreshRecentFiles();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    Diagnostics.Log(ex);
                    Info("Не удалось открыть проект:\n" + ex.Message);
                }
            };
            RecentFilesMenu.Items.Add(item);
        }
        RecentFilesMenu.IsEnabled = RecentFilesMenu.Items.Count > 0;
    }
}
