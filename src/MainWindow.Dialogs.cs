/*
 * Holds the main window's dialog and writing-wellbeing code. It has a version-history browser that
 * loads a backup into the editor without touching the saved file, and themed modal dialogs
 * (message box, field editor with validation, unsaved-changes prompt) that all start from
 * NewToolWindow. It also writes and reads the crash-recovery file as a small JSON envelope around
 * serialized project text. Focus mode, break reminders and the per-minute workday log share the
 * keystroke tick counters and ProjectWordCount, which sums per-scene counts cached in _wordCounts.
 * InitializeFocusMode must run once to wire the timers and handlers. TranslateUi turns Russian UI
 * strings into Kazakh or English, first by exact label and then by word patterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WpfPoint = System.Windows.Point;
namespace ValvoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lists the backups of the saved project. Restoring loads a backup into the editor under the
    /// original path but leaves the file on disk alone until the user saves.
    /// </summary>
    private void History_Click(object sender, RoutedEventArgs e)
    {
        // An unsaved project has no path, so it has no backups to list.
        if (_filePath == null)
        {
            Info("Сначала сохраните проект через Ctrl+S.");
            return;
        }
        // Captured so the restore handler works against the path that was current when the dialog
        // opened.
        var original = _filePath;
        try
        {
            var backups = ProjectStorage.Backups(original);
            if (backups.Count == 0)
            {
                Info("История появится после повторного сохранения или создания контрольной версии.");
                return;
            }
            var dialog = NewToolWindow("История версий · ValvoLor", 620, 570);
            var content = new DockPanel { Margin = new Thickness(18) };
            var intro = UiText("Выберите сохранённую версию сценария. Исходный файл не изменится, пока вы не сохраните восстановленную версию.", 13, true); intro.TextWrapping = TextWrapping.Wrap;
            intro.Margin = new Thickness(0, 0, 0, 15);
            DockPanel.SetDock(intro, Dock.Top);
            content.Children.Add(intro);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 15, 0, 0) };
            var close = new Button { Content = "Закрыть", MinWidth = 96, Margin = new Thickness(0, 0, 10, 0) };
            var restore = new Button { Content = "Восстановить версию", MinWidth = 165, Style = (Style)FindResource("PrimaryButton") };
            buttons.Children.Add(close); buttons.Children.Add(restore);
            close.Click += (_, _) => dialog.Close();
            DockPanel.SetDock(buttons, Dock.Bottom);
            content.Children.Add(buttons);
            // Each item's Tag holds the backup path that the restore handler reads back. The label
            // combines the kind with the file's last write time.
            var list = new ListBox { Background = ThemeBrush("Surface"), BorderBrush = ThemeBrush("Line"), BorderThickness = new Thickness(1), Padding = new Thickness(8) }; foreach (var backup in backups) {
                var time = File.GetLastWriteTime(backup);
                // Files whose names start with "manual_", ignoring case, are shown as control
                // versions. Every other file is shown as automatic.
                var kind = Path.GetFileName(backup).StartsWith("manual_", StringComparison.OrdinalIgnoreCase) ? "Контрольная" : "Автоматическая";
                list.Items.Add(new ListBoxItem { Content = $"{kind} · {time:dd.MM.yyyy HH:mm:ss}", Tag = backup, ToolTip = backup, Padding = new Thickness(9) });
            }
            // Preselects the first entry so Restore works without an extra click.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            restore.Click += (_, _) =>
            {
                // With nothing selected, Restore does nothing.
                if (list.SelectedItem is not ListBoxItem { Tag: string backup }) return;
                try
                {
                    // The backup is read before ConfirmLeave, so a broken backup fails before the
                    // user is asked to save or discard. If the user cancels the prompt, nothing
                    // changes.
                    var data = ReadProject(backup); if (!ConfirmLeave()) return;
                    // Before the editor is replaced, the current project is kept as a control
                    // version. This is skipped for private-mode projects and for paths not ending
                    // in ".valvolor".
                    if (!_project.PrivateModeEnabled && original.EndsWith(".valvolor", StringComparison.OrdinalIgnoreCase)) ProjectStorage.CreateManualVersion(original, _project);
                    // Putting the old signature back after LoadProject keeps the restored content
                    // different from what is on disk. Together with MarkDirty(true), the user must
                    // press Ctrl+S to make the restore permanent.
                    var signature = _savedSignature; LoadProject(data, original, false); _savedSignature = signature; MarkDirty(true); SetSaveState("Восстановлена версия · Ctrl+S", true); dialog.Close();
                }
                catch (Exception ex) { Diagnostics.Log(ex); Info("Не удалось восстановить версию:\n" + ex.Message); }
            };
            content.Children.Add(list);
            dialog.Content = content;
            dialog.ShowDialog();
        }
        catch (Exception ex) { Diagnostics.Log(ex); Info("Не удалось открыть историю:\n" + ex.Message); }
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => SettingsWorkspace();

    // Checks a dialog's required/numeric fields and shows a friendly message
    // instead of letting a malformed value crash the save. Returns false on error.
    private bool ValidateDialogFields(string[] labels, string[] values, Window owner)
    {
        // Rules are chosen from the label text, so renaming a caller's label changes which check
        // applies.
        for (int i = 0; i < labels.Length; i++)
        {
            string? error = null;
            // Example: a "Длительность" label with "0" or "abc" fails, and "Цель" with "49" fails.
            // A label that starts with "Длительность" but contains "секунд" skips the minute range
            // check.
            if (labels[i] is "Название" or "Имя" && string.IsNullOrWhiteSpace(values[i])) error = "Заполните поле «" + labels[i] + "».";
            if (labels[i].StartsWith("Длительность") && !labels[i].Contains("секунд") &&
                (!int.TryParse(values[i], out int d) || d < 1 || d > 240)) error = "Длительность: от 1 до 240 минут.";
            if (labels[i].StartsWith("Цель") &&
                (!int.TryParse(values[i], out int g) || g < 50 || g > 100000)) error = "Цель: от 50 до 100 000 слов.";
            if (labels[i].StartsWith("Резервная") &&
                (!int.TryParse(values[i], out int s) || s < 10 || s > 300)) error = "Интервал: от 10 до 300 секунд.";
            // The first field with an error shows a message and stops the loop, so the later
            // fields are not checked.
            if (error != null) { ShowModernDialog("ValvoLor", error, icon: MessageBoxImage.Information); return false; }
        }
        return true;
    }

    // Themed replacement for MessageBox: the same buttons/results, optional own labels for Yes/OK (primary) and No (secondary).
    private MessageBoxResult ShowModernDialog(string title, string message, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.Information, string? primary = null, string? secondary = null)
    {
        // The starting result is what comes back when no button sets another value: OK for OK, No
        // for YesNo, and Cancel for the other button sets.
        var scope = new DialogScope
        {
            main = this,
            result = buttons switch { MessageBoxButton.OK => MessageBoxResult.OK, MessageBoxButton.YesNo => MessageBoxResult.No, _ => MessageBoxResult.Cancel },
            window = NewToolWindow(title, 500, 240),
            buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) }
        };
        // Width stays at 500 while height follows the content, so long messages grow the window
        // downward.
        scope.window.SizeToContent = SizeToContent.Height;
        scope.window.ResizeMode = ResizeMode.NoResize;
        // Warning, Error and Question each have their own glyph. Every other image value,
        // Information included, uses the last one.
        var glyph = new TextBlock
        {
            Text = icon switch { MessageBoxImage.Warning => "\uE7BA", MessageBoxImage.Error => "\uEA39", MessageBoxImage.Question => "\uE9CE", _ => "\uE946" },
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 24, Margin = new Thickness(0, 2, 16, 0)
        };
        // A resource reference keeps the colour in step with later theme switches. Warnings and
        // errors use Danger, and everything else uses Accent.
        glyph.SetResourceReference(TextBlock.ForegroundProperty, icon is MessageBoxImage.Warning or MessageBoxImage.Error ? "Danger" : "Accent");
        var body = new StackPanel();
        // The message is translated with allowComposed, so word-by-word substitution may apply to
        // it. The title gets only exact-label lookup.
        var heading = UiText(TranslateUi(title), 17, bold: true); heading.Margin = new Thickness(0, 0, 0, 8);
        body.Children.Add(heading);
        var text = UiText(TranslateUi(message, true), 13.5); text.LineHeight = 20;
        body.Children.Add(text);
        var top = new DockPanel();
        DockPanel.SetDock(glyph, Dock.Left);
        top.Children.Add(glyph); top.Children.Add(body);
        // Secondary buttons are added before the primary one, so the primary action sits at the
        // right end.
        switch (buttons)
        {
            case MessageBoxButton.OK:
                scope.AddButton(primary ?? "ОК", MessageBoxResult.OK, true, true); break;
            case MessageBoxButton.OKCancel:
                scope.AddButton(secondary ?? "Отмена", MessageBoxResult.Cancel, isCancel: true);
                scope.AddButton(primary ?? "ОК", MessageBoxResult.OK, true); break;
            case MessageBoxButton.YesNo:
                scope.AddButton(secondary ?? "Нет", MessageBoxResult.No, isCancel: true);
                scope.AddButton(primary ?? "Да", MessageBoxResult.Yes, true); break;
            // Covers YesNoCancel. The primary and secondary labels rename Yes and No, while Cancel
            // always keeps its own label.
            default:
                scope.AddButton("Отмена", MessageBoxResult.Cancel, isCancel: true);
                scope.AddButton(secondary ?? "Нет", MessageBoxResult.No);
                scope.AddButton(primary ?? "Да", MessageBoxResult.Yes, true); break;
        }
        var content = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        content.Children.Add(top); content.Children.Add(scope.buttons);
        scope.window.Content = content;
        // Blocks until the window closes, and only then is scope.result read.
        scope.window.ShowDialog();
        return scope.result;
    }

    private void Info(string message) => ShowModernDialog("ValvoLor", message, MessageBoxButton.OK, MessageBoxImage.Information);

    // Owner when the main window is up, centred on screen before that (startup hub, welcome); the studio frame in both cases.
    private void ApplyDialogOwner(Window window)
    {
        // WPF rejects an Owner that has not been shown yet. Before the main window loads, dialogs
        // are therefore unowned and centred on screen.
        if (IsLoaded) { window.Owner = this; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ApplyStudioWindowChrome(window);
    }

    private Window NewToolWindow(string title, double width, double height)
    {
        // The title is translated now, but theme and localization wait for Loaded. By then the
        // caller has assigned Content, which LocalizeUi can reach.
        var window = new Window { Title = TranslateUi(title), Width = width, Height = height, ShowInTaskbar = false };
        ApplyDialogOwner(window);
        window.Loaded += (_, _) => { ApplyToolWindowTheme(window); LocalizeUi(window); };
        return window;
    }

    // One text box per label; null when cancelled. Values are checked by ValidateDialogFields before the dialog closes.
    private string[]? EditFields(string title, string[] labels, string[] values)
    {
        // The values array is indexed alongside labels, so it must have at least as many entries
        // as labels.
        var window = NewToolWindow(title, 480, 200);
        window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        var boxes = new TextBox[labels.Length];
        for (int i = 0; i < labels.Length; i++)
        {
            var label = UiText(labels[i], 12.5, true); label.Margin = new Thickness(0, i == 0 ? 0 : 12, 0, 5);
            panel.Children.Add(label);
            boxes[i] = new TextBox { Text = values[i], Padding = new Thickness(8, 6, 8, 6), TextWrapping = TextWrapping.Wrap, MaxHeight = 160 };
            panel.Children.Add(boxes[i]);
        }
        // Stays null on Cancel or when the window is closed. It is set only after validation
        // passes.
        string[]? result = null;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) };
        var cancel = new Button { Content = "Отмена", MinWidth = 104, Height = 40, IsCancel = true };
        var ok = new Button { Content = "Готово", MinWidth = 104, Height = 40, Margin = new Thickness(8, 0, 0, 0), IsDefault = true, Style = (Style)FindResource("PrimaryButton") };
        ok.Click += (_, _) =>
        {
            var input = boxes.Select(b => b.Text).ToArray();
            // On invalid input the message is shown and the editor stays open with the user's text
            // intact.
            if (!ValidateDialogFields(labels, input, window)) return;
            // Setting DialogResult closes the modal window and lets ShowDialog return.
            result = input; window.DialogResult = true;
        };
        buttons.Children.Add(cancel); buttons.Children.Add(ok);
        panel.Children.Add(buttons);
        window.Content = panel;
        // The first box gets focus with its text selected, so typing replaces the old value.
        window.Loaded += (_, _) => { if (boxes.Length > 0) { boxes[0].Focus(); boxes[0].SelectAll(); } };
        window.ShowDialog();
        return result;
    }

    // Before replacing or closing the project: true when it is safe to go on.
    private bool ConfirmLeave()
    {
        // A clean project never prompts.
        if (!_dirty) return true;
        // Yes returns whatever SaveProject returns, No continues and discards the changes, and
        // Cancel or closing the dialog returns false.
        return ShowModernDialog("Несохранённые изменения", "Сохранить изменения в «" + _project.Title + "»?",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question, "Сохранить", "Не сохранять") switch
        {
            MessageBoxResult.Yes => SaveProject(),
            MessageBoxResult.No => true,
            _ => false
        };
    }

    internal static void OpenUrl(string url)
    {
        // UseShellExecute is needed on .NET for URLs and mailto links to open in their default
        // handler. Failures are only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Diagnostics.Log(ex); }
    }

    // A prepared e-mail to support: version, system and where the error log lies (the log itself is attached by the user).
    private void ReportBug()
    {
        // ToString(3) gives major.minor.build. EscapeDataString below keeps line breaks and
        // Cyrillic text intact inside the mailto query.
        var body = "Версия: ValvoLor " + UpdateService.CurrentVersion.ToString(3) + "\nСистема: " + Environment.OSVersion +
                   "\nЖурнал ошибок: " + Diagnostics.LogPath + "\n\nЧто произошло:\n";
        OpenUrl("mailto:" + Plans.SupportEmail + "?subject=" + Uri.EscapeDataString("ValvoLor: ошибка") + "&body=" + Uri.EscapeDataString(body));
    }

    // Crash recovery: if the app exits without leaving the editor — crash,
    // forced close, power loss, sleep — the current project is kept on disk and
    // restored on the next start.
    // The recovery file is JSON: a small metadata envelope plus the exact
    // serialized project. Older versions stored the project directly, which is
    // still accepted on read for a seamless upgrade.
    private RecoverySession ReadRecovery()
    {
        // The size cap is checked twice: on the file length before reading, and on the UTF-8 byte
        // count of the decoded text.
        var info = new FileInfo(_recoveryPath);
        if (info.Length > 83890176L) throw new InvalidDataException("Резервная копия слишком большая.");
        var text = File.ReadAllText(_recoveryPath, Encoding.UTF8);
        if (Encoding.UTF8.GetByteCount(text) > 83890176L) throw new InvalidDataException("Резервная копия слишком большая.");
        using var document = JsonDocument.Parse(text);
        // A root "Project" property marks the envelope format. Any other text is handed whole to
        // ProjectStorage.Deserialize as a bare project.
        if (document.RootElement.TryGetProperty("Project", out _))
        {
            var session = JsonSerializer.Deserialize<RecoverySession>(text, JsonOptions) ?? throw new InvalidDataException("Пустая резервная копия.");
            ProjectStorage.Validate(session.Project);
            // Envelope snapshots of private-mode projects are refused, in line with
            // EmergencyRecovery never writing them.
            if (session.Project.PrivateModeEnabled) throw new InvalidDataException("Незашифрованная копия защищённого проекта не восстанавливается.");
            // If the original file has since disappeared, the path is dropped and the restored
            // session has no file.
            if (!File.Exists(session.FilePath)) session.FilePath = null;
            return session;
        }
        return new RecoverySession { Project = ProjectStorage.Deserialize(text) };
    }

    /// <summary>
    /// The state argument is already serialized project JSON. It is wrapped and written in a single
    /// atomic step.
    /// </summary>
    private void WriteRecoverySnapshot(string state) =>
        ProjectStorage.AtomicWrite(_recoveryPath, RecoveryJson(_filePath, state));

    private static string RecoveryJson(string? filePath, string state)
    {
        // Path and timestamp go through the serializer so that quotes and backslashes are escaped
        // and a null path becomes JSON null. State is spliced in unchanged, so it must itself be
        // valid JSON. Example: a null path gives {"FilePath":null,"SavedAt":"…","Project":{…}}.
        var path = JsonSerializer.Serialize(filePath, (JsonSerializerOptions?)null);
        var savedAt = JsonSerializer.Serialize(DateTimeOffset.UtcNow, (JsonSerializerOptions?)null);
        return "{\"FilePath\":" + path + ",\"SavedAt\":" + savedAt + ",\"Project\":" + state + "}";
    }

    // An independent emergency writer: no normalization, settings, JSON options,
    // or line getter. It is used both by the app and by the global exit handler.
    public void EmergencyRecovery()
    {
        // Private-mode projects are never written to the unencrypted recovery file.
        if (_project.PrivateModeEnabled) return;
        // An empty snapshot writes nothing. Errors are logged and swallowed, because this runs
        // while the app is already failing.
        try { if (_safeSnapshot.Length > 0) WriteRecoverySnapshot(_safeSnapshot); }
        catch (Exception ex) { Diagnostics.Log(ex); }
    }

    public void BeginFatalShutdown()
    {
        // Setting _loading makes RecordWorkdayMinute return early, and stopping the timers keeps
        // further ticks from touching project state during shutdown.
        _fatalShutdown = true;
        _loading = true; _statsTimer.Stop(); _recoveryTimer.Stop(); _pageTimer.Stop(); _searchTimer.Stop();
    }

    // Open the local error log in the default text editor.
    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A placeholder file is created so the shell always has something to open.
            Directory.CreateDirectory(UserSettings.DataFolder);
            if (!File.Exists(Diagnostics.LogPath)) File.WriteAllText(Diagnostics.LogPath, "Ошибок пока не зарегистрировано.\n");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Diagnostics.LogPath) { UseShellExecute = true });
        }
        catch (Exception ex) { Info("Не удалось открыть журнал:\n" + ex.Message); }
    }

    private void InitializeFocusMode()
    {
        // Guards against attaching the timer and window handlers twice.
        if (_focusSessionInitialized) return;
        _focusSessionInitialized = true;
        _focusSessionTimer.Tick += (_, _) => UpdateFocusSession(false);
        _breakTimer.Tick += (_, _) => CheckBreak();
        _breakTimer.Start();
        _workdayTimer.Tick += (_, _) => RecordWorkdayMinute();
        _workdayTimer.Start();
        // Mouse moves matter only while the chrome is dimmed. The first move records a reference
        // point (the NaN sentinel is set by DimChromeForFocus), and the chrome comes back once the
        // pointer is more than 8 units from it, so small jitter is ignored.
        PreviewMouseMove += (_, e) =>
        {
            if (!_focusChromeDimmed) return;
            var p = e.GetPosition(this);
            if (double.IsNaN(_focusDimMousePoint.X)) { _focusDimMousePoint = p; return; }
            if ((p - _focusDimMousePoint).Length > 8) RestoreChromeFromFocus();
        };
        // Switching to another window always brings the chrome back.
        Deactivated += (_, _) => RestoreChromeFromFocus();
        // The menu is rebuilt on each opening, so its check marks follow the current goal.
        if (TypewriterFocusBadge is not null) TypewriterFocusBadge.ContextMenuOpening += (_, _) => BuildFocusMenu();
        if (TypewriterFocusBadge is not null && TypewriterFocusBadge.ContextMenu == null)
            TypewriterFocusBadge.ContextMenu = new ContextMenu(); // attach target for opening event
    }

    /// <summary>
    /// The same elements are dimmed and restored. Parts that are not present are skipped.
    /// </summary>
    private IEnumerable<FrameworkElement> FocusChromeElements()
    {
        if (TopCommandPanel is not null) yield return TopCommandPanel;
        if (FloatingEditorToolbar is not null) yield return FloatingEditorToolbar;
        if (WorkspaceRail is not null) yield return WorkspaceRail;
        if (RightPanel is not null) yield return RightPanel;
        if (TimelinePanel is not null) yield return TimelinePanel;
        if (TitleBarPanel is not null) yield return TitleBarPanel;
    }

    private void DimChromeForFocus()
    {
        // _focusLastKeyTick is updated before any early return, so UpdateFocusSession's idle check
        // sees every keystroke even when no dimming happens.
        var now = Environment.TickCount64;
        _focusLastKeyTick = now;
        _focusKeyTicks.Enqueue(now);
        // Keeps a sliding window of keystroke times. Entries older than FocusBurstWindowMs are
        // dropped, and dimming needs at least FocusBurstKeys keystrokes inside that window.
        while (_focusKeyTicks.Count > 0 && now - _focusKeyTicks.Peek() > FocusBurstWindowMs)
            _focusKeyTicks.Dequeue();
        if (_focusKeyTicks.Count < FocusBurstKeys) return;
        if (!_settings.Typewriter || _focusChromeDimmed || _editorFullscreen || _view != "Editor") return;
        // No dimming while the left button is down, for example during a mouse selection.
        if (Mouse.LeftButton == MouseButtonState.Pressed) return;
        _focusChromeDimmed = true;
        // NaN marks "no reference point yet" for the mouse-move handler.
        _focusDimMousePoint = new WpfPoint(double.NaN, double.NaN);
        foreach (var el in FocusChromeElements())
            FadeTo(el, FocusChromeDimmedOpacity, 620,
                new SineEase { EasingMode = EasingMode.EaseInOut });
    }

    private void RestoreChromeFromFocus()
    {
        // The burst queue is cleared even when nothing is dimmed, so the next dimming needs a
        // fresh burst.
        _focusKeyTicks.Clear();
        if (!_focusChromeDimmed) return;
        _focusChromeDimmed = false;
        // Fades back in 220 ms, faster than the 620 ms dim.
        foreach (var el in FocusChromeElements())
            FadeTo(el, 1.0, 220, new CubicEase { EasingMode = EasingMode.EaseOut });
    }

    private static void FadeTo(UIElement element, double to, int ms, IEasingFunction easing)
    {
        // When the system turns menu animations off, the value jumps directly. The running
        // animation is removed first, because it would otherwise override the local value.
        if (!System.Windows.SystemParameters.MenuAnimation)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = to;
            return;
        }
        var animation = new DoubleAnimation { To = to, Duration = TimeSpan.FromMilliseconds(ms), EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd };
        // At full opacity the animation is removed and a local 1 is set, so the element is no
        // longer held by an animation. Dimmed values stay held by HoldEnd.
        if (to >= 1) animation.Completed += (_, _) => { element.BeginAnimation(UIElement.OpacityProperty, null); element.Opacity = 1; };
        element.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    // Total words across all scenes (from the word-count cache).
    private int ProjectWordCount()
    {
        // Runs before the scenes are read.
        CaptureCurrent();
        var total = 0;
        foreach (var scene in _project.Scenes)
        {
            // A scene missing from the cache is counted once from its blocks and stored under its
            // Id.
            if (!_wordCounts.TryGetValue(scene.Id, out var n))
            {
                n = scene.Blocks.Sum(b => ScreenplayRules.WordCount(ScreenplayRules.Text(b)));
                _wordCounts[scene.Id] = n;
            }
            total += n;
        }
        return total;
    }

    private void StartFocusSession()
    {
        NoteWorkday("focus");
        // Active time starts at zero. Setting _focusLastKeyTick to 0 means "no key yet", which
        // UpdateFocusSession treats as idle, so no time accrues until the first keystroke.
        _focusSessionStart = _focusLastTick = DateTime.Now;
        _focusActiveSeconds = 0;
        _focusLastKeyTick = 0;
        // All session deltas are measured against this baseline.
        _focusSessionBaseWords = ProjectWordCount();
        _focusLastDelta = 0;
        _focusGoalReached = false;
        _focusSessionRunning = true;
        // Resets the colours that CelebrateFocusGoal switched to Success in an earlier session.
        if (FocusPulseDot is not null) FocusPulseDot.SetResourceReference(Border.BackgroundProperty, "Accent");
        if (FocusGoalBar is not null) FocusGoalBar.SetResourceReference(Border.BackgroundProperty, "Accent");
        UpdateFocusSession();
        _focusSessionTimer.Start();
        AnimateFocusHud(true);
    }

    private void StopFocusSession()
    {
        // The timer is stopped and the chrome restored even when no session is running.
        _focusSessionTimer.Stop();
        RestoreChromeFromFocus();
        if (!_focusSessionRunning) return;
        _focusSessionRunning = false;
        UpdateFocusSession(true);
        // Math.Round rounds halves to even: 90 seconds (1.5 min) gives 2, and 150 seconds (2.5
        // min) gives 2 as well.
        var minutes = (int)Math.Round(_focusActiveSeconds / 60);
        // A summary appears only if words changed or at least one rounded minute passed.
        if (_focusLastDelta != 0 || minutes > 0)
        {
            var sign = _focusLastDelta >= 0 ? "+" : "−";
            SetSaveState($"Сессия фокуса: {sign}{Math.Abs(_focusLastDelta):N0} {WordsLabel(Math.Abs(_focusLastDelta))} за {minutes} мин", true);
        }
    }

    private void UpdateFocusSession(bool final = false)
    {
        if (TypewriterSessionText is null) return;
        // Turning typewriter mode off stops the timer. The final update from StopFocusSession
        // still runs.
        if (!_settings.Typewriter && !final) { _focusSessionTimer.Stop(); return; }
        var now = DateTime.Now;
        // Clamped at zero so that a backward clock change cannot subtract time.
        var dt = Math.Max(0, (now - _focusLastTick).TotalSeconds);
        _focusLastTick = now;
        var idle = _focusLastKeyTick == 0 ? double.MaxValue : (Environment.TickCount64 - _focusLastKeyTick) / 1000.0;
        // Time counts only while the last key is recent. Each tick adds at most FocusIdleSeconds.
        if (idle < FocusIdleSeconds) _focusActiveSeconds += Math.Min(dt, FocusIdleSeconds);

        var words = ProjectWordCount();
        var delta = words - _focusSessionBaseWords;
        _focusLastDelta = delta;
        var minutes = (int)(_focusActiveSeconds / 60);
        var sign = delta >= 0 ? "+" : "−";
        var text = $"{sign}{Math.Abs(delta):N0} {WordsLabel(Math.Abs(delta))} · {minutes} мин";
        // The rate uses active minutes: a delta of 300 over 600 active seconds is 10 minutes,
        // shown as "30 сл/мин".
        if (minutes >= 3 && delta > 0) text += $" · {delta / Math.Max(1, _focusActiveSeconds / 60):0} сл/мин";
        // "пауза" appears only after at least one keystroke in the session.
        if (idle >= FocusIdleSeconds && _focusLastKeyTick != 0) text += " · пауза";
        // The text and brush are replaced only when the text actually changes.
        if (TypewriterSessionText.Text != text)
        {
            TypewriterSessionText.Text = text;
            TypewriterSessionText.Foreground = ThemeBrush(delta > 0 ? "Accent" : "Muted");
        }

        var goal = _settings.FocusGoalWords;
        if (FocusGoalScale is not null)
        {
            // Example: goal 500 with delta 250 gives 0.5. A negative delta gives 0, and the bar
            // never exceeds 1.
            var ratio = goal > 0 ? Math.Clamp(delta / (double)goal, 0, 1) : 0;
            Glide(FocusGoalScale, ScaleTransform.ScaleXProperty, ratio, 600, !final);
            if (FocusGoalTrack is not null) FocusGoalTrack.Visibility = goal > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (FocusGoalBar is not null) FocusGoalBar.Visibility = goal > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        if (TypewriterFocusBadge is not null)
            TypewriterFocusBadge.ToolTip = goal > 0
                ? $"Цель сессии: {goal:N0} {WordsLabel(goal)}. Правый щелчок — изменить цель."
                : "Цель сессии не задана. Правый щелчок — выбрать цель.";
        // Celebrates once per session, and never from the final update.
        if (!final && goal > 0 && !_focusGoalReached && delta >= goal)
        {
            _focusGoalReached = true;
            CelebrateFocusGoal(goal);
        }
    }

    private void CelebrateFocusGoal(int goal)
    {
        SetSaveState($"Цель сессии выполнена: {goal:N0} {WordsLabel(goal)}", true);
        if (FocusPulseDot is not null) FocusPulseDot.SetResourceReference(Border.BackgroundProperty, "Success");
        if (FocusGoalBar is not null) FocusGoalBar.SetResourceReference(Border.BackgroundProperty, "Success");
        // This replaces the badge's RenderTransform, which AnimateFocusHud also sets, so whichever
        // runs last owns it. FillBehavior.Stop returns the scale to 1 after the pulse.
        if (TypewriterFocusBadge is null || !System.Windows.SystemParameters.MenuAnimation) return;
        var transform = new ScaleTransform(1, 1);
        TypewriterFocusBadge.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
        TypewriterFocusBadge.RenderTransform = transform;
        var pulse = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1.08, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140)),
            new CubicEase { EasingMode = EasingMode.EaseOut }));
        pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520)),
            new ElasticEase { EasingMode = EasingMode.EaseOut, Oscillations = 1, Springiness = 5 }));
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
    }

    private void BuildFocusMenu()
    {
        // Runs on each menu opening, clearing and rebuilding the items.
        if (TypewriterFocusBadge?.ContextMenu is not ContextMenu menu) return;
        menu.Items.Clear();
        menu.Items.Add(new MenuItem { Header = "Цель сессии", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        // A leading 0 stands for "no goal".
        foreach (var choice in new[] { 0 }.Concat(FocusGoalChoices))
        {
            // Each handler gets its own copy of the loop value.
            var value = choice;
            var item = new MenuItem
            {
                Header = value == 0 ? "Без цели" : $"{value:N0} {WordsLabel(value)}",
                IsCheckable = true,
                IsChecked = _settings.FocusGoalWords == value
            };
            item.Click += (_, _) =>
            {
                _settings.FocusGoalWords = value;
                _settings.Save();
                // Recomputed against the current delta. A goal already met does not celebrate
                // later, and a higher goal can still be celebrated.
                _focusGoalReached = value > 0 && _focusLastDelta >= value;
                UpdateFocusSession();
                // Returns keyboard focus to the editor after a menu choice.
                ScriptEditor.Focus();
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var restart = new MenuItem { Header = "Начать сессию заново" };
        restart.Click += (_, _) => { StartFocusSession(); ScriptEditor.Focus(); };
        menu.Items.Add(restart);
        var meditation = new MenuItem { Header = "Передышка: минута дыхания", InputGestureText = "Ctrl+Shift+M" };
        meditation.Click += (_, _) => ShowMeditation(1);
        menu.Items.Add(meditation);
    }

    private static string WordsLabel(int n)
    {
        // Russian plural forms: 1 and 21 give "слово"; 2–4 and 22 give "слова"; 0, 5–20, 25 and
        // 111 give "слов". Callers pass non-negative numbers.
        var mod100 = n % 100;
        var mod10 = n % 10;
        if (mod100 is >= 11 and <= 14) return "слов";
        return mod10 == 1 ? "слово" : mod10 is >= 2 and <= 4 ? "слова" : "слов";
    }

    private void AnimateFocusHud(bool show)
    {
        if (TypewriterFocusBadge is null || !System.Windows.SystemParameters.MenuAnimation) return;
        // Show slides up from 14 units below with a slight BackEase overshoot. Hide slides down,
        // and its fade ends sooner.
        var transform = new TranslateTransform(0, show ? 14 : 0);
        TypewriterFocusBadge.RenderTransform = transform;
        var slide = new DoubleAnimation
        {
            From = show ? 14 : 0,
            To = show ? 0 : 14,
            Duration = TimeSpan.FromMilliseconds(show ? 380 : 200),
            EasingFunction = show ? new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 } as IEasingFunction : new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        transform.BeginAnimation(TranslateTransform.YProperty, slide);
        // FillBehavior.Stop returns opacity to its base value when the fade ends.
        TypewriterFocusBadge.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation { From = show ? 0 : 1, To = show ? 1 : 0, Duration = TimeSpan.FromMilliseconds(show ? 300 : 180), FillBehavior = FillBehavior.Stop });
    }

    // Every keystroke: writing time for the break reminder; a pause of 5 minutes is already a break.
    private void NoteWritingActivity()
    {
        var now = Environment.TickCount64;
        var gap = (now - _lastWritingTick) / 1000d;
        // A gap longer than BreakResetIdleSeconds counts as a break and resets the total. A
        // shorter gap adds at most FocusIdleSeconds, so a long pause short of a break counts only
        // as that cap.
        _activeWritingSeconds = gap > BreakResetIdleSeconds ? 0 : _activeWritingSeconds + Math.Min(gap, FocusIdleSeconds);
        _lastWritingTick = now;
    }

    // _breakTimer: after 50 minutes of writing, a quiet offer at the bottom of the sheet.
    private void CheckBreak()
    {
        var now = Environment.TickCount64;
        // Also resets while no keys are pressed, because the keystroke path alone would never
        // notice an idle stretch.
        if ((now - _lastWritingTick) / 1000d > BreakResetIdleSeconds) _activeWritingSeconds = 0;
        // The offer is held back when reminders are off, the screen is locked, the window is
        // inactive, or a snooze is still running.
        if (_settings.BreakReminders && !_screenLocked && IsActive && _activeWritingSeconds >= BreakAfterSeconds && now >= _breakSnoozedUntil)
            ShowBreakToast();
    }

    private void ShowBreakToast()
    {
        // Ticks while the toast is already visible do not rebuild it.
        if (BreakToast is null || BreakToast.Visibility == Visibility.Visible) return;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var text = UiText(TranslateUi("Вы пишете уже 50 минут. Минута дыхания?"), 13);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Margin = new Thickness(0, 0, 14, 0);
        row.Children.Add(text);
        row.Children.Add(UiButton(TranslateUi("Подышать"), () => ShowMeditation(1), true));
        // "Позже" snoozes the offer for ten minutes.
        row.Children.Add(UiButton(TranslateUi("Позже"), () => { _breakSnoozedUntil = Environment.TickCount64 + 10 * 60_000; HideBreakToast(); }));
        BreakToast.Child = row;
        BreakToast.Visibility = Visibility.Visible;
        if (BreakToastShift is not null && System.Windows.SystemParameters.MenuAnimation)
            BreakToastShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(40, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void HideBreakToast()
    {
        if (BreakToast is null || BreakToast.Visibility != Visibility.Visible) return;
        // With animations off, or without the shift transform, the toast simply collapses.
        if (BreakToastShift is null || !System.Windows.SystemParameters.MenuAnimation) { BreakToast.Visibility = Visibility.Collapsed; return; }
        var slide = new DoubleAnimation(0, 40, TimeSpan.FromMilliseconds(200));
        // Clearing the animation after the slide lets the next ShowBreakToast start from the base
        // offset.
        slide.Completed += (_, _) => { BreakToast.Visibility = Visibility.Collapsed; BreakToastShift.BeginAnimation(TranslateTransform.YProperty, null); };
        BreakToastShift.BeginAnimation(TranslateTransform.YProperty, slide);
    }

    // Today's workday record; on a new date the old day is saved and a new one started.
    private WorkDay TodayWorkday()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Compared as a local-time yyyy-MM-dd string. The previous day is saved before the new one
        // is loaded.
        if (_workday?.Date != today.ToString("yyyy-MM-dd"))
        {
            if (_workday != null) WorkdayLog.Save(_workday);
            _workday = WorkdayLog.Load(today);
        }
        return _workday;
    }

    // _workdayTimer, once a minute: was there writing, and how many words came or went (only numbers, never text).
    private void RecordWorkdayMinute()
    {
        // Skipped while a project loads or the window closes.
        if (_loading || _closing) return;
        var words = ProjectWordCount();
        // When a different project object appears, the baseline resets, so switching projects is
        // not logged as written or deleted words.
        if (!ReferenceEquals(_workBaselineProject, _project)) { _workBaselineProject = _project; _workBaselineWords = words; }
        var delta = words - _workBaselineWords;
        _workBaselineWords = words;
        // A minute counts as active if any keystroke happened in the last 60 seconds.
        var active = Environment.TickCount64 - _lastWritingTick < 60_000;
        // Quiet minutes with no word change leave no record.
        if (!active && delta == 0) return;
        var day = TodayWorkday();
        // The minute of the day runs from 0 to 1439.
        WorkdayLog.Record(day, (int)DateTime.Now.TimeOfDay.TotalMinutes, active, delta, _project.Title);
        WorkdayLog.Save(day);
    }

    // An event of the day for the report: "focus", "meditation", "export", "save".
    private void NoteWorkday(string kind)
    {
        // Saved right away, so a later crash does not lose the event.
        var day = TodayWorkday();
        WorkdayLog.Note(day, (int)DateTime.Now.TimeOfDay.TotalMinutes, kind);
        WorkdayLog.Save(day);
    }

    private void Meditation_Click(object sender, RoutedEventArgs e) => ShowMeditation();

    private void WorkdayReport_Click(object sender, RoutedEventArgs e) => ShowWorkdayReport();

    private string TranslateUi(string ru, bool allowComposed = false)
    {
        // Russian text and empty strings are returned unchanged. Any language other than "kk" gets
        // the English text.
        if (_settings.UiLanguage == "ru" || string.IsNullOrEmpty(ru)) return ru;
        if (Labels.TryGetValue(ru, out var labelTranslation))
            return _settings.UiLanguage == "kk" ? labelTranslation.Kk : labelTranslation.En;
        if (SocialLabels.TryGetValue(ru, out var socialTranslation))
            return _settings.UiLanguage == "kk" ? socialTranslation.Kk : socialTranslation.En;
        // Word substitution happens only when the caller allows it, the text is at most 240
        // characters, and it contains Cyrillic.
        if (!allowComposed || ru.Length > 240 || !HasCyrillic(ru)) return ru;
        var result = ru;
        // Words and WordPatterns are parallel arrays. IndexOf is a cheap filter before the regex,
        // and replacements apply in array order, so later entries see earlier changes.
        for (var i = 0; i < Words.Length; i++)
            if (result.IndexOf(Words[i].Ru, StringComparison.OrdinalIgnoreCase) >= 0)
                result = WordPatterns[i].Replace(result, _settings.UiLanguage == "kk" ? Words[i].Kk : Words[i].En);
        return result;
    }
}
