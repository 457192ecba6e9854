/*
 * Switches the editor between scenes, saves what was typed back into scene data, and keeps the
 * block type controls in step with the paragraph under the caret. When a scene is picked in the
 * list, its edits are captured into `_current` and its caret and scroll positions are saved by id.
 * Only then does `_current` change and `LoadCurrentDocument` rebuild the editor, so the order of
 * these steps matters. Text and selection handlers restyle and auto-format paragraphs. The flags
 * `_loading`, `_autoFormatting` and `_updatingType` keep these handlers from acting on changes the
 * code makes itself.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ValvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the editor document from `_current` while `_loading` is true, so the TextChanged
        /// and SelectionChanged handlers ignore the replacement. Afterwards `_loading` goes back to
        /// its earlier value rather than false, so a caller that had already set it keeps it set.
        /// </summary>
        private void LoadCurrentDocument(bool animatePaper = true)
        {
            if (_current == null) return;
            var oldLoading = _loading;
            _loading = true;
            ScriptEditor.Document = MakeDocument(new[] { _current }, false);
            ApplyRevisionPaper();
            SceneNotes.Text = _current.Notes;
            SceneNotesTitle.Text = _current.Title;
            PaperNumber.Text = _current.Number + ".";
            UpdateBookmarkButtonState();
            if (HeaderScenePill != null) HeaderScenePill.Text = "Сцена " + _current.Number + " · " + _current.Title;
            // The default caret goes to the first Action paragraph, or to the document start if
            // there is none. A saved caret offset for this scene then overrides it.
            ScriptEditor.CaretPosition = ScriptEditor.Document.Blocks.OfType<Paragraph>().FirstOrDefault(p => GetKind(p) == BlockKind.Action)?.ContentStart ?? ScriptEditor.Document.ContentStart;
            if (_sceneCaret.TryGetValue(_current.Id, out var savedCaret))
            {
                var pointer = ScriptEditor.Document.ContentStart;
                // The saved offset is clamped to the current document length. For example, a saved
                // 500 on a document now 300 symbols long becomes 300. `GetInsertionPosition` moves
                // it to a valid caret spot, and a null result falls back to the document start.
                ScriptEditor.CaretPosition = pointer.GetPositionAtOffset(Math.Clamp(savedCaret, 0, pointer.GetOffsetToPosition(ScriptEditor.Document.ContentEnd)))?.GetInsertionPosition(LogicalDirection.Forward) ?? pointer;
            }
            // The scene id is captured so the deferred scroll can tell whether another scene was
            // loaded, or the window began closing, before it ran. A scene never scrolled before
            // gets offset 0.
            var loadedSceneId = _current.Id;
            var savedOffset = _sceneScroll.GetValueOrDefault(loadedSceneId);
            // The scroll is queued at Loaded priority because the new document has not been laid
            // out yet, so an immediate offset could not be applied to its final height.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (_closing || _current?.Id != loadedSceneId) return;
                EditorScroll.ScrollToVerticalOffset(savedOffset);
            });
            // The change flag is cleared so `CaptureCurrent` won't write an unedited document
            // back. The paragraph count becomes the baseline that TextChanged compares against to
            // detect splits and merges.
            _editorChanged = false;
            _previousParagraphCount = ScriptEditor.Document.Blocks.Count;
            _loading = oldLoading;
            ApplyEditorGeometry();
            ResetFocusOverlayCache();
            // `force` makes the controls refresh even when the caret's kind equals the last synced
            // kind from the previous scene.
            SyncBlockType(force:true);
            if (animatePaper) AnimatePaperTransition();
            CollabSceneOpened();
            if (_inspectorTab == 1 && RightPanel.Visibility == Visibility.Visible) RenderSmartDiagnostics();
            QueueTypewriterLayout(centerCaret: true);
        }

        /// <summary>
        /// With no current scene, the button shows as not bookmarked.
        /// </summary>
        private void UpdateBookmarkButtonState()
        {
            if (ToolbarBookmarkButton == null) return;
            var bookmarked = _current?.Bookmarked == true;
            ToolbarBookmarkButton.Content = bookmarked ? "★" : "☆";
            ToolbarBookmarkButton.Foreground = ThemeBrush(bookmarked ? "Accent" : "Muted");
        }

        /// <summary>
        /// The dock status and opacity calls always run. The animation is skipped before the window
        /// is loaded, when system menu animation is off, or without `EditorPaper`. The paper fades
        /// from .68 and rises 5 units over 260 ms. `FillBehavior.Stop` lets opacity 1 and offset 0
        /// take over once it ends.
        /// </summary>
        private void AnimatePaperTransition()
        {
            UpdateFullscreenDockStatus();
            RestoreFullscreenDockOpacity();
            if (!IsLoaded || !SystemParameters.MenuAnimation || EditorPaper == null) return;
            var ease = new SineEase { EasingMode = EasingMode.EaseOut };
            // An existing TranslateTransform is reused and its Y reset, so repeated calls don't
            // pile up transforms.
            var transform = EditorPaper.RenderTransform as TranslateTransform ?? new TranslateTransform();
            transform.Y = 0;
            EditorPaper.RenderTransform = transform;
            EditorPaper.BeginAnimation(OpacityProperty, new DoubleAnimation { From = .68, To = 1, Duration = TimeSpan.FromMilliseconds(260), EasingFunction = ease, FillBehavior = FillBehavior.Stop });
            transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation { From = 5, To = 0, Duration = TimeSpan.FromMilliseconds(260), EasingFunction = ease, FillBehavior = FillBehavior.Stop });
        }

        /// <summary>
        /// Writes the editor's paragraphs back into `_current.Blocks`, but only after a real edit
        /// outside loading. An emptied scene still keeps one empty Action block. The word count is
        /// recomputed from the captured blocks. The scene's timing cache entry and both revision
        /// markers are reset along with the new text.
        /// </summary>
        private void CaptureCurrent()
        {
            if (_current == null || _loading || !_editorChanged) return;
            _current.Blocks = ScriptEditor.Document.Blocks.OfType<Paragraph>().Select(p => new BlockData { Kind = GetKind(p), Runs = CaptureRuns(p.Inlines).ToList() }).ToList();
            if (_current.Blocks.Count == 0) _current.Blocks.Add(BlockData.TextBlock(BlockKind.Action, ""));
            _wordCounts[_current.Id] = _current.Blocks.Sum(b => ScreenplayRules.WordCount(ScreenplayRules.Text(b)));
            _sceneTimingCache.Invalidate(_current.Id);
            _timingRevision = -1;
            _timelineRenderRevision = -1;
            _editorChanged = false;
        }

        /// <summary>
        /// Flattens the inline tree into a list of runs. A null Bold, Italic or Underline means the
        /// property had no local value. A LineBreak becomes a "\n" run with no formatting. Inlines
        /// that are neither Run, LineBreak nor Span are skipped.
        /// </summary>
        private static IEnumerable<RunData> CaptureRuns(InlineCollection inlines)
        {
            foreach (Inline inline in inlines)
            {
                if (inline is Run run)
                    yield return new RunData { Text = run.Text, Bold = run.ReadLocalValue(Run.FontWeightProperty) == DependencyProperty.UnsetValue ? null : run.FontWeight == FontWeights.Bold, Italic = run.ReadLocalValue(Run.FontStyleProperty) == DependencyProperty.UnsetValue ? null : run.FontStyle == FontStyles.Italic, Underline = run.ReadLocalValue(Inline.TextDecorationsProperty) == DependencyProperty.UnsetValue ? null : (run.TextDecorations?.Any(x => x.Location == TextDecorationLocation.Underline) ?? false) };
                else if (inline is LineBreak)
                    yield return new RunData { Text = "\n" };
                else if (inline is Span span)
                {
                    // A span's own formatting fills only the child properties that are still null,
                    // so a value set deeper in the tree wins. For example, a run locally set to
                    // Normal weight inside a bold span stays `Bold = false`.
                    foreach (var child in CaptureRuns(span.Inlines))
                    {
                        child.Bold ??= span.ReadLocalValue(Span.FontWeightProperty) == DependencyProperty.UnsetValue ? null : span.FontWeight == FontWeights.Bold;
                        child.Italic ??= span.ReadLocalValue(Span.FontStyleProperty) == DependencyProperty.UnsetValue ? null : span.FontStyle == FontStyles.Italic;
                        child.Underline ??= span.ReadLocalValue(Inline.TextDecorationsProperty) == DependencyProperty.UnsetValue ? null : (span.TextDecorations?.Any(x => x.Location == TextDecorationLocation.Underline) ?? false);
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// Ignored while loading, when the selection is not a scene, or when the current scene is
        /// reselected. Capture and history run while `_current` still points at the old scene. The
        /// caret offset and scroll offset are stored under the old scene's id before it is
        /// replaced.
        /// </summary>
        private void SceneList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || SceneList.SelectedItem is not SceneData scene || scene == _current) return;
            CaptureCurrent(); RecordHistory();
            if (_current != null)
            {
                _sceneCaret[_current.Id] = ScriptEditor.Document.ContentStart.GetOffsetToPosition(ScriptEditor.CaretPosition);
                _sceneScroll[_current.Id] = EditorScroll.VerticalOffset;
            }
            _current = scene;
            // `_refreshingSceneCards` is held true only while SceneCards is synced, so its own
            // selection handler can tell this change came from here.
            _refreshingSceneCards = true;
            SceneCards.SelectedItem = scene;
            _refreshingSceneCards = false;
            LoadCurrentDocument();
            Navigate("Editor"); RenderTimeline(); UpdateStats(); RefreshLiveTiming(); CloseHeadingHints();
        }

        private void SceneFilterBox_TextChanged(object sender, TextChangedEventArgs e) { ApplySceneFilter(); }

        /// <summary>
        /// A blank or whitespace filter removes the view filter, touching it only when one is set.
        /// Otherwise a scene stays visible if its number, title or summary contains the text,
        /// ignoring case; "кух" keeps a title "ИНТ. КУХНЯ". Items that are not `SceneData` are
        /// hidden.
        /// </summary>
        private void ApplySceneFilter()
        {
            if (SceneList?.ItemsSource == null) return;
            var filter = SceneFilterBox?.Text?.Trim() ?? "";
            var view = CollectionViewSource.GetDefaultView(SceneList.ItemsSource);
            if (view == null) return;
            if (string.IsNullOrEmpty(filter)) { if (view.Filter != null) view.Filter = null; return; }
            view.Filter = item => item is SceneData s && (s.Number.Contains(filter, StringComparison.OrdinalIgnoreCase) || s.Title.Contains(filter, StringComparison.OrdinalIgnoreCase) || s.Summary.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }

        private void ScriptEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // `_autoFormatting` blocks re-entry, because restyling and auto-format below change
            // the document and raise this event again. The `finally` clears it even if formatting
            // throws.
            if (_loading || _current == null || _autoFormatting) return;
            PauseTimeline();
            _editorChanged = true;
            NoteWritingActivity();
            NoteCollabTyping();

            _autoFormatting = true;
            try
            {
                var currentCount = ScriptEditor.Document.Blocks.Count;
                var changed = ScriptEditor.CaretPosition?.Paragraph;
                if (changed != null)
                {
                    // WPF may leave a split/extracted paragraph without our paragraph metadata.
                    if (changed.Tag is not BlockKind) StyleParagraph(changed, BlockKind.Action, _zoom);
                    // A changed paragraph count means Enter, a merge or a paste split blocks. Only
                    // the caret paragraph's direct neighbours are checked for a missing
                    // `BlockKind` tag.
                    if (currentCount != _previousParagraphCount)
                    {
                        if (changed.PreviousBlock is Paragraph previous && previous.Tag is not BlockKind)
                            StyleParagraph(previous, BlockKind.Action, _zoom);
                        if (changed.NextBlock is Paragraph next && next.Tag is not BlockKind)
                            StyleParagraph(next, BlockKind.Action, _zoom);
                    }
                }
                // The baseline is updated on every edit so the next comparison only sees the
                // latest change.
                _previousParagraphCount = currentCount;
                if (_settings.AutoFormat) TryAutoFormatCurrentParagraph();
            }
            finally { _autoFormatting = false; }
            MarkDirty();
            QueueHeadingHints();
            QueueTypewriterLayout(centerCaret: true);
        }

        /// <summary>
        /// Only paragraphs up to 256 symbols long and of kind Action, Character or Dialogue are
        /// considered. Action or Dialogue can be restyled to a detected kind, and then the method
        /// stops. Character text gets no detection, and nothing further happens for it.
        /// </summary>
        private void TryAutoFormatCurrentParagraph()
        {
            var paragraph = ScriptEditor.CaretPosition.Paragraph;
            if (paragraph == null || paragraph.ContentStart.GetOffsetToPosition(paragraph.ContentEnd) > 256) return;

            var currentKind = GetKind(paragraph);
            if (currentKind != BlockKind.Action && currentKind != BlockKind.Character && currentKind != BlockKind.Dialogue) return;

            var text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim();
            if (text.Length == 0) return;

            if (currentKind == BlockKind.Action || currentKind == BlockKind.Dialogue)
            {
                var detectedKind = SmartScriptEngine.DetectSmartKind(text, _project, currentKind);
                if (detectedKind.HasValue && detectedKind.Value != currentKind)
                {
                    StyleParagraph(paragraph, detectedKind.Value, _zoom);
                    SyncBlockType(force:false);
                    return;
                }
            }

            // A scene title is derived from action text only while the title is one of the three
            // placeholder names. A suggestion must be longer than two characters. Once renamed,
            // the scene is no longer matched here.
            if (currentKind == BlockKind.Action && _current is { } current && current.Title is "Новая сцена" or "Первая сцена" or "Без названия")
            {
                var derivedTitle = SmartScriptEngine.SuggestDerivedSceneTitle(text);
                if (derivedTitle is { Length: > 2 })
                {
                    _current.Title = derivedTitle;
                    if (HeaderScenePill != null) HeaderScenePill.Text = "Сцена " + _current.Number + " · " + _current.Title;
                    UpdateInspector();
                    SceneList.Items.Refresh();
                }
            }
        }

        /// <summary>
        /// Parentheticals are rewrapped. Heading, Character, Transition and Shot are uppercased run
        /// by run, which keeps their formatting. Every other kind is left untouched.
        /// </summary>
        private void NormalizeScreenplayParagraph(Paragraph paragraph, BlockKind kind)
        {
            void Upper(InlineCollection inlines)
            {
                foreach (Inline inline in inlines)
                {
                    if (inline is Run run)
                    {
                        var upper = run.Text.ToUpperInvariant();
                        // Text is reassigned only when the case actually differs, so runs already
                        // in upper case are not rewritten.
                        if (upper != run.Text) run.Text = upper;
                    }
                    else if (inline is Span span)
                    {
                        Upper(span.Inlines);
                    }
                }
            }

            if (kind == BlockKind.Parenthetical)
            {
                var visibleText = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text
                    .Replace("\r", "").Replace("\n", "").Trim();
                // Line breaks are dropped, and all leading and trailing parentheses and spaces are
                // stripped. For "(смеётся" the content is "смеётся" and the wrapped form
                // "(смеётся)" differs, so the paragraph is reformatted. "((тихо))" becomes
                // "(тихо)".
                var content = visibleText.Trim(new[] { '(', ')', ' ' });
                var wrapped = "(" + content + ")";
                if (visibleText != wrapped) FormatParagraphAsParenthetical(paragraph, content);
                return;
            }
            if (kind != BlockKind.Heading && kind != BlockKind.Character && kind != BlockKind.Transition && kind != BlockKind.Shot)
            {
                return;
            }

            Upper(paragraph.Inlines);
        }

        private void ScriptEditor_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!_loading)
            {
                SyncBlockType(force:false);
                QueueHeadingHints();
                QueueTypewriterLayout(centerCaret: true);
                QueueBlockMarginTag(GetKind(ScriptEditor.CaretPosition?.Paragraph));
            }
        }

        /// <summary>
        /// Mirrors the caret paragraph's kind into the type ComboBox, the fullscreen button and the
        /// hint badge. It does nothing when the kind is unchanged, unless forced. `_updatingType`
        /// keeps the ComboBox change from calling `ApplyType` back. Items are matched by Tag text
        /// equal to the enum name; with no match, the selection stays as it was.
        /// </summary>
        private void SyncBlockType(bool force = false)
        {
            if (BlockType == null || ScriptEditor == null) return;
            var kind = GetKind(ScriptEditor.CaretPosition?.Paragraph);
            if (!force && _lastSyncedBlockKind == kind) return;
            _lastSyncedBlockKind = kind;
            _updatingType = true;
            foreach (ComboBoxItem item in BlockType.Items)
                if (item.Tag?.ToString() == kind.ToString()) { BlockType.SelectedItem = item; break; }
            _updatingType = false;
            if (FullscreenBlockButton != null)
                FullscreenBlockButton.Content = kind switch
                {
                    BlockKind.Heading => "Место действия",
                    BlockKind.Character => "Персонаж",
                    BlockKind.Dialogue => "Диалог",
                    BlockKind.Parenthetical => "Ремарка",
                    BlockKind.Transition => "Переход",
                    BlockKind.Shot => "План / кадр",
                    _ => "Действие"
                };
            if (CurrentBlockBadge != null) CurrentBlockBadge.Text = kind switch
            {
                BlockKind.Heading => "Место действия · Enter — действие",
                BlockKind.Character => "Персонаж · Enter — диалог · Ctrl+Space — список",
                BlockKind.Dialogue => "Диалог · ( — ремарка · Enter — действие",
                BlockKind.Parenthetical => "Ремарка · Enter — продолжить диалог",
                BlockKind.Transition => "Переход · Enter — действие",
                BlockKind.Shot => "Кадр / план · Enter — действие",
                _ => "Действие · Tab — сменить тип · Ctrl+1..7"
            };
            QueueBlockMarginTag(kind);
        }

        private void BlockType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // `_updatingType` is the guard that breaks the loop with `SyncBlockType`.
            if (_loading || _updatingType || ScriptEditor == null) return;
            if (BlockType.SelectedItem is ComboBoxItem item && Enum.TryParse<BlockKind>(item.Tag?.ToString(), out var kind)) ApplyType(kind);
        }

        private void SetType_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && Enum.TryParse<BlockKind>(element.Tag?.ToString(), out var kind)) ApplyType(kind);
        }

        /// <summary>
        /// Capture and history run before any restyling, so the recorded history holds the state
        /// before the change.
        /// </summary>
        private void ApplyType(BlockKind kind)
        {
            if (BlockedByEditLock()) return;
            Navigate("Editor");
            CaptureCurrent(); RecordHistory();

            var selectionStart = ScriptEditor.Selection.Start;
            var selectionEnd = ScriptEditor.Selection.End;
            // A paragraph is chosen when the selection starts at or before its end and either it
            // holds the caret (empty selection) or the selection ends after its start. A selection
            // from mid-paragraph 2 to exactly the start of paragraph 4 picks 2 and 3, not 4.
            var selectedParagraphs = ScriptEditor.Document.Blocks.OfType<Paragraph>()
                .Where(p => selectionStart.CompareTo(p.ContentEnd) <= 0 &&
                            (ScriptEditor.Selection.IsEmpty
                                ? ReferenceEquals(p, selectionStart.Paragraph)
                                : selectionEnd.CompareTo(p.ContentStart) > 0))
                .ToArray();
            // The fallbacks are the caret paragraph, then the document's last paragraph, then
            // nothing at all.
            if (selectedParagraphs.Length == 0 && ScriptEditor.CaretPosition.Paragraph is { } caretParagraph)
                selectedParagraphs = new[] { caretParagraph };
            else if (selectedParagraphs.Length == 0)
                selectedParagraphs = ScriptEditor.Document.Blocks.OfType<Paragraph>().LastOrDefault() is { } lastPlaceholder ? new[] { lastPlaceholder } : Array.Empty<Paragraph>();

            if (kind == BlockKind.Parenthetical && selectedParagraphs.Length == 1)
            {
                var paragraph = selectedParagraphs[0];
                var currentKind = GetKind(paragraph);
                var visibleText = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text
                    .Replace("\r", "").Replace("\n", "").Trim();
                // With only a caret, a non-empty Action or Character paragraph, or a Dialogue that
                // is longer than 45 characters or ends in . ! ? : or …, gets a new empty
                // parenthetical inserted after it. Otherwise the paragraph itself is converted.
                // Dialogue "Я ухожу." gets a new paragraph; "тихо" becomes "(тихо)".
                var isRemarkPlaceholder = visibleText.Length > 0 && ScriptEditor.Selection.IsEmpty &&
                    ((currentKind is BlockKind.Action or BlockKind.Character)
                     || (currentKind is BlockKind.Action or BlockKind.Dialogue && (visibleText.Length > 45 ||
                        (visibleText[^1] is '.' or '!' or '?' or ':' or '…'))));
                if (isRemarkPlaceholder)
                {
                    var emptyParenthetical = new Paragraph();
                    ScriptEditor.Document.Blocks.InsertAfter(paragraph, emptyParenthetical);
                    FormatParagraphAsParenthetical(emptyParenthetical, "");
                }
                else
                {
                    FormatParagraphAsParenthetical(paragraph, visibleText);
                }
            }
            else
            {
                // The previous `_autoFormatting` value is saved and restored.
                // BeginChange/EndChange group all paragraph edits into one change block.
                var oldAutoFormatting = _autoFormatting;
                _autoFormatting = true;
                ScriptEditor.BeginChange();
                try
                {
                    foreach (var paragraph in selectedParagraphs)
                    {
                        // Leaving Parenthetical replaces the content with one plain run without
                        // its parentheses, so inline formatting inside it is lost.
                        if (GetKind(paragraph) == BlockKind.Parenthetical && kind != BlockKind.Parenthetical)
                        {
                            var plain = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text
                                .Replace("\r", "").Replace("\n", "").Trim().Trim('(', ')', ' ');
                            paragraph.Inlines.Clear();
                            paragraph.Inlines.Add(new Run(plain));
                        }
                        StyleParagraph(paragraph, kind, _zoom);
                        // Normalization comes after styling and uses the new kind, so headings and
                        // characters are uppercased right away.
                        NormalizeScreenplayParagraph(paragraph, kind);
                    }
                }
                finally
                {
                    ScriptEditor.EndChange();
                    _autoFormatting = oldAutoFormatting;
                }
            }
            // The flag is set so the next `CaptureCurrent` saves the new block kinds.
            _editorChanged = true;
            MarkDirty();
            SyncBlockType(force:false);
            ScriptEditor.Focus();
            Keyboard.Focus(ScriptEditor);
            // Focus is set again after pending input-priority work, but only if the editor view is
            // still the active one.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (_view == "Editor") { ScriptEditor.Focus(); Keyboard.Focus(ScriptEditor); }
            });
            QueueHeadingHints();
        }
    }
}
