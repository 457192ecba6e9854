/*
 * Wires the screenplay editor's writing behaviour: input filtering, automatic formatting of
 * parentheticals, dashes and upper-case blocks, word autocorrect, zoom and page geometry, and
 * typewriter key sounds. InitializeWriter attaches preview-phase handlers, which run before the
 * RichTextBox inserts anything, so setting Handled replaces the default insertion with the code's
 * own edit. Programmatic edits set _autoFormatting around themselves, and ApplyEditorGeometry uses
 * _sizingEditor to ignore the scroll events its own size changes raise. For sounds, the UI thread
 * writes a kind into _pendingSoundKind and signals _soundSignal. A background thread then plays
 * the matching pinned WAV buffer, and the Closed handler stops that thread and unpins the buffers.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ValvoLor;

public partial class MainWindow
{
    private void InitializeWriter()
    {
        _zoom = Math.Clamp(_settings.EditorZoom, .45, 1.5); // the zoom SetZoom keeps, back on the next start
        // Marking input handled here also keeps the later PreviewTextInput handlers from running,
        // because handlers attached with += skip events that are already handled.
        ScriptEditor.PreviewTextInput += (_, e) =>
        {
            if (ScriptEditor.IsReadOnly)
                e.Handled = true;
        };

        InitializeFocusMode();
        InitializeTypewriterSounds();
        TypewriterMenuItem.IsChecked = _settings.Typewriter;
        UpdateTypewriterSoundButtonState();
        if (AutoCorrectMenuItem != null)
            AutoCorrectMenuItem.IsChecked = _settings.AutoCorrect;

        ScriptEditor.FontFamily       = WriterFont;

        _typewriterScrollTimer.Tick += TypewriterScrollTick;

        ScriptEditor.PreviewMouseWheel += (_, e) =>
        {
            // Each wheel notch moves zoom by a fixed 0.05 whatever the Delta size, so one notch up
            // from 1.0 asks SetManualZoom for 1.05.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                SetManualZoom(_zoom + (e.Delta > 0 ? 0.05 : -0.05));
                e.Handled = true;
            }
            else if (_settings.Typewriter)
            {
                // Scrolling by hand cancels any pending smooth typewriter scroll, and NaN marks
                // "no target" so the tick does not pull the view back.
                _typewriterScrollTimer.Stop();
                _targetTypewriterScroll = double.NaN;
            }
        };

        EditorScroll.ScrollChanged += (_, e) =>
        {
            // Typewriter paddings in ApplyEditorGeometry depend on viewport height, so height
            // changes re-run it. _sizingEditor filters out the scroll events caused by that
            // method's own margin changes.
            if (!_sizingEditor && e.ViewportHeightChange != 0) ApplyEditorGeometry();
            if (!_sizingEditor && IsLoaded && _settings.AutoFitEditor && e.ViewportWidthChange != 0) QueueEditorFit();
            if (_settings.Typewriter && !_isTypewriterScrolling) QueueTypewriterLayout(false);
        };

        EditorScroll.SizeChanged += (_, _) =>
        {
            if (_settings.Typewriter) QueueTypewriterLayout(false);
        };

        ScriptEditor.PreviewKeyDown += (_, e) =>
        {
            // Shift is left out of the mask on purpose, so capital letters and shifted symbols
            // still count as plain typing.
            var noModifiers = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0;
            // When Alt is involved, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (_editorFullscreen && !_loading && ScriptEditor.IsKeyboardFocusWithin && noModifiers)
            {
                if (key == Key.Space || key == Key.Enter || key == Key.Return || key == Key.Back || IsTypingKey(key))
                    DimFullscreenDockOnTyping();
            }

            // Sounds are played at key-down so they keep pace with the keyboard. The timestamp
            // lets the text-input handler below skip a second sound for the same keystroke.
            if (_settings.Typewriter && !_loading && ScriptEditor.IsKeyboardFocusWithin && noModifiers)
            {
                if (key == Key.Space || key == Key.Enter || key == Key.Return || key == Key.Back || IsTypingKey(key))
                    DimChromeForFocus();

                if (key == Key.Space)
                {
                    _lastKeyDownSoundTick = Environment.TickCount64;
                    PlayTypewriterTap(1);
                }
                else if (key == Key.Enter || key == Key.Return)
                {
                    _lastKeyDownSoundTick = Environment.TickCount64;
                    PlayTypewriterTap(2);
                }
                else if (IsTypingKey(key))
                {
                    _lastKeyDownSoundTick = Environment.TickCount64;
                    PlayTypewriterTap(0);
                }
            }

            // Backspace в пустой ремарке «()» возвращает абзац к диалогу или действию.
            if (noModifiers && key == Key.Back && !_loading && ScriptEditor.Selection.IsEmpty
                && ScriptEditor.CaretPosition?.Paragraph is { } parenthetical && GetKind(parenthetical) == BlockKind.Parenthetical)
            {
                // Surrounding whitespace and every leading or trailing bracket are stripped, so "(
                // )" and "()" both give an empty inner text.
                var inner = new TextRange(parenthetical.ContentStart, parenthetical.ContentEnd).Text.Trim().Trim('(', ')', ' ');
                if (inner.Length == 0)
                {
                    // The previous flag value is restored afterwards, not forced to false, so a
                    // surrounding programmatic edit keeps its own flag.
                    var wasFormatting = _autoFormatting;
                    _autoFormatting = true;
                    try
                    {
                        parenthetical.Inlines.Clear();
                        parenthetical.Inlines.Add(new Run(""));
                        var prev = parenthetical.PreviousBlock as Paragraph;
                        // A parenthetical under a character, dialogue or another parenthetical
                        // becomes dialogue again. Anywhere else, or as the first block, it becomes
                        // action.
                        StyleParagraph(parenthetical, prev != null
                            && GetKind(prev) is BlockKind.Character or BlockKind.Dialogue or BlockKind.Parenthetical
                                ? BlockKind.Dialogue
                                : BlockKind.Action, _zoom);
                        ScriptEditor.CaretPosition = parenthetical.ContentStart;
                    }
                    finally
                    {
                        _autoFormatting = wasFormatting;
                    }
                    _editorChanged = true;
                    MarkDirty(true);
                    SyncBlockType(false);
                    CloseHeadingHints();
                    // Handling the key stops the RichTextBox from also deleting a character or
                    // merging with the previous paragraph.
                    e.Handled = true;
                    return;
                }

                // The case of one remaining letter just before the closing bracket, as in "(a)"
                // with the caret between "a" and ")". Backspace then rebuilds the paragraph as
                // "()" with the caret inside, instead of deleting the letter and leaving a broken
                // bracket pair.
                if (inner.Length == 1
                    && new TextRange(ScriptEditor.CaretPosition, parenthetical.ContentEnd).Text.Trim() == ")")
                {
                    FormatParagraphAsParenthetical(parenthetical, "", true);
                    _editorChanged = true;
                    MarkDirty(true);
                    CloseHeadingHints();
                    e.Handled = true;
                    return;
                }
            }

            // Autocorrect runs before the space or newline is inserted, because it only looks at
            // the word ending exactly at the caret. The key is not marked handled, so the space or
            // newline is still typed afterwards.
            if (noModifiers && (key == Key.Space || key == Key.Enter || key == Key.Return)
                && _settings.AutoCorrect && !_loading && ScriptEditor.Selection.IsEmpty)
                TryAutoCorrectBeforeCaret();
        };

        ScriptEditor.PreviewTextInput += (_, e) =>
        {
            // Covers text that arrives with no key-down sound in the last 35 ms, for example from
            // input methods. Control characters make no sound.
            if (e.Text.Length == 1 && !char.IsControl(e.Text[0])
                && Environment.TickCount64 - _lastKeyDownSoundTick > 35)
                PlayTypewriterTap(e.Text[0] == ' ' ? 1 : 0);
        };

        ScriptEditor.PreviewTextInput += (_, e) =>
        {
            var p = ScriptEditor.CaretPosition?.Paragraph;
            if (p == null)
                return;
            var kind = GetKind(p);

            if (_settings.AutoCorrect && !_loading && ScriptEditor.Selection.IsEmpty
                && e.Text.Length == 1 && e.Text[0] is '.' or ',' or ';' or ':' or '?' or ')' or '!')
            {
                TryAutoCorrectBeforeCaret();
                // The correction rewrites text around the caret, so the paragraph is read again.
                // The kind computed above is kept.
                p = ScriptEditor.CaretPosition.Paragraph ?? p;
            }

            if (e.Text == "(" && ScriptEditor.Selection.IsEmpty)
            {
                var fmtText = new TextRange(p.ContentStart, p.ContentEnd).Text;
                // Inside a parenthetical, "(" adds no second bracket. The paragraph is only
                // normalised back to one "(...)" with the caret before ")".
                if (kind == BlockKind.Parenthetical)
                {
                    FormatParagraphAsParenthetical(p);
                    e.Handled = true;
                    return;
                }

                // "(" typed into an empty action or dialogue line, with AutoFormat on, turns it
                // into an empty parenthetical "()" with the caret between the brackets.
                if ((kind == BlockKind.Action || kind == BlockKind.Dialogue)
                    && (_settings.AutoFormat && string.IsNullOrWhiteSpace(fmtText)))
                {
                    FormatParagraphAsParenthetical(p, "", true);
                    _editorChanged = true;
                    MarkDirty(true);
                    SyncBlockType(false);
                    e.Handled = true;
                    return;
                }
            }

            if (kind == BlockKind.Parenthetical && e.Text.Length > 0 && !char.IsControl(e.Text[0]))
            {
                // Закрывающая скобка уже стоит справа — просто перешагиваем её.
                if (e.Text == ")" && ScriptEditor.Selection.IsEmpty
                    && new TextRange(ScriptEditor.CaretPosition, p.ContentEnd).Text.StartsWith(')'))
                {
                    var step = ScriptEditor.CaretPosition.GetPositionAtOffset(1, LogicalDirection.Forward);
                    if (step != null)
                        ScriptEditor.CaretPosition = step;
                    e.Handled = true;
                    return;
                }

                // Line breaks are removed before checking the brackets, so a paragraph-end newline
                // in the range text cannot hide a trailing ")".
                var norm = new TextRange(p.ContentStart, p.ContentEnd).Text.Replace("\r", "").Replace("\n", "").Trim();
                var open = norm.StartsWith('(');
                var close = norm.EndsWith(')');

                // If either bracket is missing, the typed text is appended and the whole line is
                // re-wrapped. For example "abc)" plus "d" becomes "(abcd)".
                if (!open || !close)
                {
                    var inner = norm.Trim('(', ')', ' ') + e.Text;
                    FormatParagraphAsParenthetical(p, inner, true);
                    _editorChanged = true;
                    MarkDirty(true);
                    QueueHeadingHints();
                    e.Handled = true;
                    return;
                }

                if (ScriptEditor.Selection.IsEmpty)
                {
                    var before = new TextRange(p.ContentStart, ScriptEditor.CaretPosition).Text;
                    var after = new TextRange(ScriptEditor.CaretPosition, p.ContentEnd).Text;
                    // The caret lies outside the brackets. If nothing before it contains "(", the
                    // text goes in front of the inner part. Otherwise the caret is past ")" and
                    // the text goes at the end, so "(hi)" with the caret at the end plus "!"
                    // becomes "(hi!)".
                    if (!before.Contains('(') || !after.Contains(')'))
                    {
                        var inner = norm[1..^1];
                        var updated = !before.Contains('(') ? $"{e.Text}{inner}" : $"{inner}{e.Text}";
                        FormatParagraphAsParenthetical(p, updated, true);
                        _editorChanged = true;
                        MarkDirty(true);
                        QueueHeadingHints();
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Два дефиса подряд превращаются в тире.
            if (e.Text == "-" && _settings.AutoFormat && ScriptEditor.Selection.IsEmpty
                && ScriptEditor.CaretPosition.GetPositionAtOffset(-1, LogicalDirection.Backward) is { } tp
                && new TextRange(tp, ScriptEditor.CaretPosition).Text == "-")
            {
                // The earlier hyphen is selected and replaced, so the pair ends up as a single em
                // dash and the second hyphen is never inserted.
                ScriptEditor.Selection.Select(tp, ScriptEditor.CaretPosition);
                ScriptEditor.Selection.Text = "—";
                ScriptEditor.CaretPosition = ScriptEditor.Selection.End;
                e.Handled = true;
                return;
            }

            // Only heading, character, transition and shot blocks are forced to capitals. All
            // other kinds return and let the default insertion happen.
            switch (kind)
            {
                case BlockKind.Heading:
                case BlockKind.Character:
                case BlockKind.Transition:
                case BlockKind.Shot:
                    break;
                default:
                    return;
            }

            var upper = e.Text.ToUpperInvariant();
            // Text with no lower-case form, such as digits or punctuation, is left to the default
            // insertion.
            if (upper == e.Text)
                return;
            // With an empty selection, setting Selection.Text inserts at the caret. The caret is
            // then moved past the new text, because it does not move there by itself.
            ScriptEditor.Selection.Text = upper;
            ScriptEditor.CaretPosition = ScriptEditor.Selection.End;
            e.Handled = true;
        };

        InitializeEditorTouches();

        Closed += (_, _) =>
        {
            _typewriterScrollTimer.Stop();
            // The flag is set before signalling, so the worker wakes from WaitOne, sees the flag
            // and leaves its loop. Only after that are the pinned buffers released.
            _soundThreadStop = true;
            _soundSignal.Set();
            if (_tapHandle.IsAllocated)
                _tapHandle.Free();
            if (_spaceHandle.IsAllocated)
                _spaceHandle.Free();
            if (_returnHandle.IsAllocated)
                _returnHandle.Free();
        };

        Loaded += (_, _) =>
        {
            // These steps need a laid-out window, because fitting uses the viewport width and
            // typewriter layout uses the viewport height.
            ShowSceneNotes(false);
            UpdateZoomStatus();
            if (_settings.AutoFitEditor)
                QueueEditorFit();
            ApplyTypewriterMode(_settings.Typewriter, false);
        };
    }

    /// <summary>
    /// Replaces every inline of the paragraph with one Run holding "(inner)", so any inline
    /// formatting in it is lost. If overrideInner is null, the paragraph's current text is used.
    /// Line breaks, spaces and all outer brackets are stripped first, so "((note))" becomes
    /// "(note)". _autoFormatting is raised for the rebuild and then restored to its earlier value.
    /// </summary>
    private void FormatParagraphAsParenthetical(Paragraph p, string? overrideInner = null, bool moveCaretInside = true)
    {
        var prev = _autoFormatting;
        _autoFormatting = true;
        try
        {
            var innerRaw = overrideInner ?? new TextRange(p.ContentStart, p.ContentEnd).Text;
            var inner = innerRaw.Replace("\r", "").Replace("\n", "").Trim().Trim('(', ')', ' ');
            var lit = new Run("(" + inner + ")");
            p.Inlines.Clear();
            p.Inlines.Add(lit);
            StyleParagraph(p, BlockKind.Parenthetical, _zoom);
            if (moveCaretInside)
            {
                // One symbol back from the end of the run puts the caret just before the closing
                // bracket.
                var inside = lit.ContentEnd.GetPositionAtOffset(-1, LogicalDirection.Backward);
                if (inside != null)
                    ScriptEditor.CaretPosition = inside;
            }
        }
        finally
        {
            _autoFormatting = prev;
        }
    }

    private void AutoCorrectMenuItem_Click(object sender, RoutedEventArgs e)
        => SetAutoCorrect(AutoCorrectMenuItem.IsChecked);

    private void FullscreenAutoCorrect_Click(object sender, RoutedEventArgs e)
        => SetAutoCorrect(FullscreenAutoCorrectMenuItem.IsChecked);

    /// <summary>
    /// Keeps the main and fullscreen menu items in step whichever one was clicked, then saves the
    /// setting and shows a status message.
    /// </summary>
    private void SetAutoCorrect(bool enabled)
    {
        _settings.AutoCorrect = enabled;
        if (AutoCorrectMenuItem != null)
            AutoCorrectMenuItem.IsChecked = enabled;
        if (FullscreenAutoCorrectMenuItem != null)
            FullscreenAutoCorrectMenuItem.IsChecked = enabled;
        _settings.Save();
        SetSaveState(enabled ? "Автоисправление включено" : "Автоисправление выключено", pulse: true);
    }

    /// <summary>
    /// Finds the word that ends exactly at the caret and replaces it when AutoCorrectEngine offers
    /// a correction. Nothing happens if the caret follows a space or punctuation. The scan steps
    /// back over letters, and over a hyphen only when a letter comes before it, so with "see
    /// well-kown" before the caret the word is "well-kown". A trailing hyphen, as in "ab-", ends
    /// the word at once.
    /// </summary>
    private void TryAutoCorrectBeforeCaret()
    {
        if (!_settings.AutoCorrect || _loading || _autoFormatting || !ScriptEditor.Selection.IsEmpty)
            return;

        var caret = ScriptEditor.CaretPosition;
        var para = caret?.Paragraph;
        if (para == null)
            return;

        var beforeCaret = new TextRange(para.ContentStart, caret).Text;
        if (string.IsNullOrEmpty(beforeCaret))
            return;

        var wordEnd = beforeCaret.Length;
        var wordStart = wordEnd;
        while (wordStart > 0 && (char.IsLetter(beforeCaret[wordStart - 1])
                                 || (beforeCaret[wordStart - 1] == '-' && wordStart >= 2 && char.IsLetter(beforeCaret[wordStart - 2]))))
            wordStart--;
        if (wordStart >= wordEnd)
            return;

        var word = beforeCaret[wordStart..^0][..(wordEnd - wordStart)];
        if (word.Length < 1)
            return;

        var kind = GetKind(para);
        var capsBlock = kind is BlockKind.Heading or BlockKind.Character or BlockKind.Transition or BlockKind.Shot;
        var beforeWord = beforeCaret[..wordStart].TrimEnd();
        // The word starts a sentence in action and dialogue only. That is when nothing but spaces,
        // quotes, brackets or dashes come before it, or when the text before it ends in ".", "!",
        // "?" or "…".
        var startsSentence = kind is BlockKind.Action or BlockKind.Dialogue
                           && (beforeWord.Length == 0
                               || beforeWord.All(c => c is ' ' or '"' or '\'' or '(' or '-' or '«' or '—')
                               || beforeWord[^1] is '!' or '.' or '?' or '…');

        if (!AutoCorrectEngine.TryCorrectWord(word, startsSentence, capsBlock, out var corrected))
            return;

        // The start is found by counting characters, not TextPointer offsets, because offsets also
        // count element edges when the word is split across runs.
        var wordStartPos = FindBackwardTextPosition(caret, word.Length, para.ContentStart);
        if (wordStartPos == null)
            return;

        var replaceRange = new TextRange(wordStartPos, caret);
        // If the text found this way is not exactly the word, nothing is replaced, so a miscount
        // can never overwrite other text.
        if (!string.Equals(replaceRange.Text, word, StringComparison.Ordinal))
            return;

        _autoFormatting = true;
        try
        {
            replaceRange.Text = corrected;
            ScriptEditor.CaretPosition = replaceRange.End;
        }
        finally
        {
            // The guard at the top returns when _autoFormatting is already set, so setting it back
            // to false here restores the value it had on entry.
            _autoFormatting = false;
        }

        _editorChanged = true;
        MarkDirty(true);
        SetSaveState($"Автоисправление: «{word}» → «{corrected}»", true);
    }

    /// <summary>
    /// Walks backward from "from" and counts only text characters. Inside a text run it jumps back
    /// up to the run length at once, and it steps over element edges without counting them. For
    /// example, with charCount 3 and a split word "t|eh", it takes 2 from the "eh" run, crosses the
    /// run edge, then takes 1 from the run ending in "t". It returns null if "limit" is reached
    /// before all characters are counted.
    /// </summary>
    private static TextPointer? FindBackwardTextPosition(TextPointer from, int charCount, TextPointer limit)
    {
        var cursor = from;
        var remaining = charCount;
        while (remaining > 0 && cursor.CompareTo(limit) > 0)
        {
            if (cursor.GetPointerContext(LogicalDirection.Backward) == TextPointerContext.Text)
            {
                var runLength = cursor.GetTextRunLength(LogicalDirection.Backward);
                var take = Math.Min(remaining, runLength);
                var back = cursor.GetPositionAtOffset(-take, LogicalDirection.Forward);
                if (back == null)
                    return null;
                cursor = back;
                remaining -= take;
            }
            else
            {
                var next = cursor.GetNextContextPosition(LogicalDirection.Backward);
                if (next == null)
                    break;
                cursor = next;
            }
        }

        return remaining == 0 ? cursor : null;
    }

    /// <summary>
    /// Letters, digits, numpad digits and operators, the OEM punctuation range, Backspace, Tab and
    /// Delete all count as typing.
    /// </summary>
    private static bool IsTypingKey(Key key)
        => (key >= Key.A && key <= Key.Z)
           || (key >= Key.D0 && key <= Key.D9)
           || (key >= Key.NumPad0 && key <= Key.NumPad9)
           || (key >= Key.Oem1 && key <= Key.Oem102)
           || key == Key.Back || key == Key.Tab || key == Key.Delete
           || key == Key.Multiply || key == Key.Add
           || key == Key.Subtract || key == Key.Decimal || key == Key.Divide;

    private void ApplyEditorGeometry()
    {
        if (EditorScroll == null || ScriptEditor == null || _sizingEditor)
            return;

        _sizingEditor = true;
        try
        {
            // For example, Letter at zoom 0.9 gives a paper 734.4 wide with a minimum height of
            // 950.4. Any other paper size uses 793.7 by 1122.5.
            double paperWidth = _project.PaperSize == "Letter" ? 816.0 : 793.7;
            double paperHeight = _project.PaperSize == "Letter" ? 1056.0 : 1122.5;
            EditorPaper.Width = paperWidth * _zoom;
            EditorPaper.MinHeight = paperHeight * _zoom;
            var viewport = EditorScroll.ViewportHeight > 0 ? EditorScroll.ViewportHeight : EditorScroll.ActualHeight;
            // In typewriter mode the top and bottom padding let the current line sit near the
            // middle of the view even at the start or end of the script. With an 800-high viewport
            // at zoom 1, the top is max(48, 352 − 96) = 256 and the bottom is max(64, 416) = 416.
            var paperHostTopPadding = _settings.Typewriter ? Math.Max(48, viewport * 0.44 - 96.0 * _zoom) : 12.0;
            var paperHostBottomPadding = _settings.Typewriter ? Math.Max(64, viewport * 0.52) : 20.0;
            EditorPaperHost.Margin = new Thickness(18, paperHostTopPadding, 18, paperHostBottomPadding);
            ScriptEditor.Margin = new Thickness(144.0 * _zoom, 96.0 * _zoom, 96.0 * _zoom, 96.0 * _zoom);
            // The minimum height is the paper height less the 96 top and 96 bottom margins, so
            // Letter at zoom 1 gives 864, never below 120.
            ScriptEditor.MinHeight = Math.Max(120, (paperHeight - 192.0) * _zoom);
            ScriptEditor.Padding = new Thickness(0);
        }
        finally
        {
            _sizingEditor = false;
        }
    }

    private void FitEditor_Click(object sender, RoutedEventArgs e)
    {
        _settings.AutoFitEditor = true;
        var usableWidth = EditorScroll.ViewportWidth;
        if (usableWidth <= 0)
            return;
        var paperWidth = _project.PaperSize == "Letter" ? 816.0 : 793.7;
        // The 36 subtracted here is the 18 + 18 side margin that ApplyEditorGeometry gives the
        // paper host. For example, an 800-wide viewport with Letter gives 764 / 816 ≈ 0.936,
        // always clamped to between 0.75 and 1.0.
        var next = Math.Clamp((usableWidth - 36) / paperWidth, 0.75, 1.0);
        // Changes smaller than 0.002 only refresh the zoom status text, so repeated fits do not
        // re-zoom for rounding noise.
        if (Math.Abs(next - _zoom) > 0.002)
            SetZoom(next);
        else
            UpdateZoomStatus();
    }

    private void InitializeTypewriterSounds()
    {
        try
        {
            // The WAV files are pinned so their addresses stay fixed while PlaySound reads them
            // from memory asynchronously. If one of the listed exceptions occurs, it is logged and
            // the rest of setup is skipped, so the files after it stay unloaded and no worker
            // thread starts.
            var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds");
            (_tapBytes, _tapHandle) = Bin(Path.Combine(folder, "typewriter-key.wav"));
            (_spaceBytes, _spaceHandle) = Bin(Path.Combine(folder, "typewriter-space.wav"));
            (_returnBytes, _returnHandle) = Bin(Path.Combine(folder, "typewriter-return.wav"));
            (byte[], GCHandle) Bin(string path)
            {
                var data = File.ReadAllBytes(path);
                return (data, GCHandle.Alloc(data, GCHandleType.Pinned));
            }
            var soundWorker = new System.Threading.Thread(AudioWorkerLoop)
            {
                IsBackground = true,
                Priority = System.Threading.ThreadPriority.Highest,
                Name = "ValvoLor.TypewriterAudio"
            };
            // As a background thread, the worker cannot keep the process alive once the window
            // closes.
            soundWorker.Start();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                   InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Diagnostics.Log(ex);
        }
    }

    private void AudioWorkerLoop()
    {
        while (!_soundThreadStop)
        {
            _soundSignal.WaitOne();
            if (_soundThreadStop)
                break;
            // The kind is swapped for -1, so a wake-up with no new request plays nothing. If
            // several taps arrive before the thread wakes, only the latest kind is played.
            var kind = System.Threading.Interlocked.Exchange(ref _pendingSoundKind, -1);
            if (kind < 0)
                continue;
            try
            {
                var handle = kind switch
                {
                    2 => _returnHandle,
                    1 => _spaceHandle,
                    _ => _tapHandle
                };
                // An unallocated handle means that sound was never loaded, so that kind stays
                // silent. Playback errors are swallowed so the loop keeps running.
                if (handle.IsAllocated)
                    PlaySound(handle.AddrOfPinnedObject(), IntPtr.Zero, 7u); // SND_ASYNC | SND_NODEFAULT | SND_MEMORY
            }
            catch
            {
            }
        }
    }

    private void PlayTypewriterTap(int kind)
    {
        if (!_settings.Typewriter || !_settings.TypewriterSound || _loading)
            return;
        // Kind 0 is a key, 1 is space and 2 is return. A newer call overwrites an older kind that
        // has not been played yet.
        _pendingSoundKind = kind;
        _soundSignal.Set();
    }

    private void ToggleTypewriterSound_Click(object sender, RoutedEventArgs e)
    {
        _settings.TypewriterSound = !_settings.TypewriterSound;
        _settings.Save();
        UpdateTypewriterSoundButtonState();
        SetSaveState(_settings.TypewriterSound ? "Звук клавиш включён" : "Звук клавиш выключен", pulse: true);
        // Focus goes back to the editor so the button click does not interrupt typing.
        ScriptEditor.Focus();
    }

    private void UpdateTypewriterSoundButtonState()
    {
        if (TypewriterSoundBtn is { } b)
        {
            b.Content = _settings.TypewriterSound ? "Звук: Вкл" : "Звук: Выкл";
            b.Foreground = ThemeBrush(_settings.TypewriterSound ? "Accent" : "Muted");
        }
    }

    private void ResetFocusOverlayCache()
    {
        // NaN and -1 are chosen as values a measured position or size will not match, so the next
        // focus-overlay update treats every value as changed and redraws everything.
        _lastCaretDocY = double.NaN;
        _cachedPaperLeft = _cachedPaperWidth = _cachedPaperTop = -1;
        _cachedTopHeight = _cachedBotTop = _cachedBotHeight = -1;
        _cachedLineTop = _cachedLineHeight = -1;
        _cachedParaLeft = _cachedParaTop = _cachedParaHeight = -1;
        _cachedHudText = "";
    }

    private void TypewriterMode_Click(object sender, RoutedEventArgs e)
        => ApplyTypewriterMode(TypewriterMenuItem.IsChecked, true);
}
