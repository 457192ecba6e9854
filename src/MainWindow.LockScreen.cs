/*
 * Manages the project's edit lock, the password lock screen, auto-locking, saving before the
 * system suspends, the update banner and the tip-of-the-day index. For the edit lock, SetEditLock
 * records undo history, flips the project flag and calls ApplyEditLock to show or hide the banner,
 * while BlockedByEditLock is the guard that edit actions ask. LockScreen disables the root grid's
 * children, remembering each one's previous enabled state in _lockedElements, and adds a password
 * overlay; UnlockScreen must undo exactly that from the same list. WatchPowerAndSession hooks the
 * static system events once and starts the idle timer, and both the timer and the session handler
 * call LockScreen.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace ValvoLor;

public partial class MainWindow
{
    /// <summary>
    /// The banner is attached to whichever Grid hosts BreakToast. If BreakToast is missing or its
    /// parent is not a Grid, only SetCollabReadOnly runs and no banner is shown.
    /// </summary>
    void ApplyEditLock()
    {
        bool locked = _project.EditLocked;
        SetCollabReadOnly();
        if (BreakToast?.Parent is not Grid grid) return;
        // The banner is built on the first call and reused; later calls only switch its
        // visibility.
        if (_readOnlyBanner is null)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var lockIcon = new TextBlock { Text = "\uE72E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            lockIcon.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            sp.Children.Add(lockIcon);
            sp.Children.Add(UiText(TranslateUi("Только чтение — правки запрещены"), 12.5, false, true));
            var unlock = new Button { Content = TranslateUi("Разрешить"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(12, 0, 0, 0), Height = 26, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = Cursors.Hand };
            unlock.SetResourceReference(Button.ForegroundProperty, "Accent");
            // Goes through SetEditLock rather than clearing the flag directly, so a protected
            // project still asks for its password.
            unlock.Click += (_, _) => SetEditLock(false);
            sp.Children.Add(unlock);
            _readOnlyBanner = new Border { Child = sp, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(14, 6, 8, 6), CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1) };
            _readOnlyBanner.SetResourceReference(Border.BackgroundProperty, "Surface");
            _readOnlyBanner.SetResourceReference(Border.BorderBrushProperty, "Line");
            grid.Children.Add(_readOnlyBanner);
        }
        _readOnlyBanner.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        // Before the window has loaded, only the visibility is set and no entrance animation runs.
        if (locked && IsLoaded) AnimateIn(_readOnlyBanner);
    }

    /// <summary>
    /// Edit actions call this and stop when it returns true. It returns false only when neither the
    /// project edit lock nor the collaboration read-only state applies.
    /// </summary>
    bool BlockedByEditLock()
    {
        if (!_project.EditLocked)
        {
            // When only the collaboration read-only state blocks the edit, the collaboration pill
            // pulses instead of the banner, if it exists and menu animations are on.
            if (!CollabSceneReadOnly) return false;
            if (_collabPill is not null && SystemParameters.MenuAnimation)
                _collabPill.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.3, 1, TimeSpan.FromMilliseconds(380)));
            return true;
        }
        // The opacity pulse from 0.3 to 1 over 380 ms shows the user why the edit was refused.
        if (_readOnlyBanner is not null && SystemParameters.MenuAnimation)
            _readOnlyBanner.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.3, 1, TimeSpan.FromMilliseconds(380)));
        return true;
    }
    void SetWatermark(string text)
    {
        // Null becomes empty, and line breaks become spaces before trimming. For example,
        // "Draft\r\nCopy " becomes "Draft  Copy", with two spaces.
        text = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (text.Length > 80) text = text[..80];
        // An unchanged value returns before RecordHistory, so it adds no undo step and does not
        // mark the project dirty.
        if (text == _project.Watermark) return;
        // The current state is captured and recorded before the change, so undo can bring back the
        // previous watermark.
        CaptureCurrent();
        RecordHistory();
        _project.Watermark = text;
        MarkDirty();
    }
    void LockScreen()
    {
        // This does nothing if the screen is already locked, if the project has no password, or if
        // the window content is not a Border around a Grid.
        if (_screenLocked || !IsEncrypted || Content is not Border { Child: Grid root }) return;
        CaptureCurrent();
        PauseTimeline();
        CloseHeadingHints();
        HideBreakToast();
        _previewWindow?.Close();
        // Enumerates a copied list, so windows closing during the loop do not change the
        // collection being walked.
        foreach (var window in OwnedWindows.OfType<Window>().ToList()) window.Close();
        _screenLocked = true;
        _lockedElements.Clear();
        // Every child except the title bar is disabled. Its earlier IsEnabled value is stored so
        // UnlockScreen can restore it, which means a child that was already disabled stays
        // disabled.
        foreach (UIElement child in root.Children)
            if (child != TitleBarPanel) { _lockedElements.Add((child, child.IsEnabled)); child.IsEnabled = false; }
        // ProjectTitle is recorded and disabled on its own. Hidden, unlike Collapsed, keeps its
        // layout space, so the header does not shift.
        _lockedElements.Add((ProjectTitle, ProjectTitle.IsEnabled));
        ProjectTitle.IsEnabled = false;
        ProjectTitle.Visibility = Visibility.Hidden;
        HeaderScenePill.Visibility = Visibility.Hidden;
        var overlay = new Grid();
        overlay.SetResourceReference(Panel.BackgroundProperty, "AppBackground");
        // The overlay starts at row 1 and spans the remaining rows, so row 0 stays uncovered. With
        // three rows it is row 1 with a span of 2, and Math.Max keeps the span at least 1 when the
        // grid has no row or column definitions.
        Grid.SetRow(overlay, 1);
        Grid.SetRowSpan(overlay, Math.Max(1, root.RowDefinitions.Count - 1));
        Grid.SetColumnSpan(overlay, Math.Max(1, root.ColumnDefinitions.Count));
        // A Z-index of 1000 places the overlay above the other children, including the update
        // banner at 950.
        Panel.SetZIndex(overlay, 1000);
        var card = new StackPanel { Width = 360, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var lockIcon = new TextBlock { Text = "\uE72E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 34, HorizontalAlignment = HorizontalAlignment.Center };
        lockIcon.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        card.Children.Add(lockIcon);
        var title = UiText(TranslateUi("Сценарий заблокирован"), 22, false, true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 14, 0, 4);
        card.Children.Add(title);
        var subtitle = UiText(TranslateUi("Введите пароль сценария, чтобы продолжить."), 13, muted: true);
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        subtitle.TextAlignment = TextAlignment.Center;
        subtitle.TextWrapping = TextWrapping.Wrap;
        card.Children.Add(subtitle);
        var box = new PasswordBox { Height = 42, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 20, 0, 8) };
        var shake = new TranslateTransform();
        box.RenderTransform = shake;
        card.Children.Add(box);
        var error = UiText("", 12);
        error.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        error.HorizontalAlignment = HorizontalAlignment.Center;
        card.Children.Add(error);
        // IsDefault lets Enter in the password box press this button.
        var button = new Button { Content = TranslateUi("Открыть"), Style = (Style)FindResource("PrimaryButton"), Height = 42, Margin = new Thickness(0, 10, 0, 0), IsDefault = true };
        card.Children.Add(button);
        overlay.Children.Add(card);
        // The password box, error text and shake transform are handed to the UnlockAttempt object
        // that handles the button click.
        button.Click += new UnlockAttempt { owner = this, error = error, box = box, shake = shake }.OnUnlockClick;
        _lockOverlay = overlay;
        root.Children.Add(overlay);
        if (SystemParameters.MenuAnimation) overlay.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        // Focus is set at Input priority after the overlay is added, so the password box is
        // already in the visual tree.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => box.Focus());
    }

    // The lock screen opens with the project password, so it exists only for a protected project.
    bool IsEncrypted => _project.PrivateModeEnabled && !string.IsNullOrEmpty(_privatePassword);

    void LockScreenOrExplain()
    {
        // Without a password there is nothing to unlock with. The dialog offers to open the
        // protection window instead, on the Yes answer.
        if (IsEncrypted) { LockScreen(); return; }
        if (ShowModernDialog("Блокировка экрана", "Блокировка доступна после защиты паролем: экран открывается паролем сценария.",
                MessageBoxButton.YesNo, MessageBoxImage.Information, "Защитить паролем…", "Понятно") == MessageBoxResult.Yes)
            ShowProtectionWindow();
    }

    void LockScreen_Click(object sender, RoutedEventArgs e) => LockScreenOrExplain();

    // Read-only on/off; a protected project lifts it only with its password.
    void SetEditLock(bool locked)
    {
        // Repeating the current state is a no-op. Locking never asks for a password, but unlocking
        // a protected project needs CheckPassword to pass, otherwise nothing changes.
        if (locked == _project.EditLocked) return;
        if (!locked && IsEncrypted && !CheckPassword("Разрешить правки")) return;
        // History is captured before the flag changes, so undo can restore the earlier lock state.
        CaptureCurrent();
        RecordHistory();
        _project.EditLocked = locked;
        MarkDirty();
        ApplyEditLock();
    }

    void UnlockScreen()
    {
        // This returns unless LockScreen actually installed an overlay, so an unpaired call
        // changes nothing.
        if (!_screenLocked || _lockOverlay is null || Content is not Border { Child: Grid root }) return;
        root.Children.Remove(_lockOverlay);
        _lockOverlay = null;
        // Restores each element to the enabled state it had before locking, then empties the list
        // so the next lock starts fresh.
        foreach (var (element, wasEnabled) in _lockedElements) element.IsEnabled = wasEnabled;
        _lockedElements.Clear();
        ProjectTitle.Visibility = Visibility.Visible;
        HeaderScenePill.Visibility = Visibility.Visible;
        _screenLocked = false;
        _unlockFailures = 0;
        // Resets the idle clock. Otherwise the auto-lock timer would still see the old idle time
        // and lock again on its next tick.
        _lastInputTick = Environment.TickCount64;
        if (_view == "Editor") ScriptEditor.Focus();
    }

    void WatchPowerAndSession()
    {
        // The flag makes sure the handlers and timer are set up only once, however often this is
        // called.
        if (_watchingPower) return;
        _watchingPower = true;
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // SystemEvents are static events, so the handlers are removed when the window closes to
        // stop them holding on to it.
        Closed += (_, _) => Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        // Auto-lock of a protected script: after the chosen minutes without input, and with Windows (Win+L).
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
        Closed += (_, _) => Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
        // Any key press or mouse move in the window counts as input and restarts the idle period.
        PreviewKeyDown += (_, _) => _lastInputTick = Environment.TickCount64;
        PreviewMouseMove += (_, _) => _lastInputTick = Environment.TickCount64;
        _autoLockTimer.Tick += (_, _) =>
        {
            // Zero minutes turns the idle lock off. For 5 minutes the limit is 300,000 ms, and the
            // 60_000L literal keeps the multiplication in long arithmetic. Repeated ticks are
            // harmless because LockScreen ignores an already locked or unprotected project.
            if (_settings.AutoLockMinutes > 0 && Environment.TickCount64 - _lastInputTick >= _settings.AutoLockMinutes * 60_000L) LockScreen();
        };
        _autoLockTimer.Start();
    }

    void OnSessionSwitch(object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // SystemEvents can raise this off the UI thread, so LockScreen is queued on the
        // dispatcher. It locks with Windows only when auto-lock minutes are above zero.
        if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock && _settings.AutoLockMinutes > 0) Dispatcher.BeginInvoke(LockScreen);
    }

    void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode != Microsoft.Win32.PowerModes.Suspend) return;
        // The save runs synchronously at Send priority, so the handler waits for it before the
        // system sleeps, but for at most 6 seconds. A timeout or cancellation is logged, not
        // thrown.
        try { Dispatcher.Invoke(() => SaveBeforeSuspend("sleep"), System.Windows.Threading.DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromSeconds(6)); }
        catch (Exception ex) when (ex is TimeoutException or TaskCanceledException or OperationCanceledException) { Diagnostics.Log(ex); }
    }

    public void SaveBeforeSuspend(string reason)
    {
        // Nothing is saved while a fatal shutdown, load, close or other save is in progress.
        if (_fatalShutdown || _loading || _closing || _saving) return;
        // Settings are saved for any reason except "sleep".
        if (reason != "sleep")
        {
            try { _settings.Save(); } catch (Exception ex) { Diagnostics.Log(ex); }
        }
        try
        {
            CaptureCurrent();
            RecordHistory();
            // The project is captured first, so the dirty check reflects the latest edits.
            if (!_dirty) return;
            // A normal save happens only when auto-save is on, the file still exists, and its
            // write time matches the stored stamp, so it has not changed on disk since. A private
            // project also needs its password, and private mode must match the .valvolorx
            // extension, so a private project is never saved to a plain file or the reverse.
            if (_settings.AutoSave && _filePath is not null && File.Exists(_filePath)
                && (_fileStamp is null || File.GetLastWriteTimeUtc(_filePath) == _fileStamp.Value)
                && (!_project.PrivateModeEnabled || !string.IsNullOrEmpty(_privatePassword))
                && _project.PrivateModeEnabled == _filePath.EndsWith(".valvolorx", StringComparison.OrdinalIgnoreCase)
                && SaveProject(false, true))
            { SetSaveState(reason == "sleep" ? "Сохранено перед сном" : "Сохранено перед выключением"); return; }
            // When the normal save is skipped, a private project gets no recovery snapshot; other
            // projects fall through to one.
            if (_project.PrivateModeEnabled) return;
            var data = ProjectStorage.Serialize(_project);
            // The generation counter is bumped and the snapshot written under the same lock, so
            // they stay paired with respect to other holders of _recoveryLock.
            lock (_recoveryLock) { Interlocked.Increment(ref _recoveryGeneration); WriteRecoverySnapshot(data); }
            _lastRecoverySignature = data;
        }
        catch (Exception ex) { Diagnostics.Log(ex); }
    }

    /// <summary>
    /// The brush is frozen so it becomes immutable. Alpha is out of 255, so 217 is about 85%
    /// opacity and 166 about 65%.
    /// </summary>
    static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b, byte a = 255)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    bool ShouldShowUpdateBanner(UpdateManifest manifest)
    {
        // No banner is shown while one is already up, in fullscreen editing or in typewriter mode.
        if (_updateBanner is not null || _editorFullscreen || _settings.Typewriter) return false;
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        // The stored key is "version|yyyy-MM-dd", so a given version's banner appears at most once
        // per local day.
        return _settings.UpdateBannerShown != manifest.Version + "|" + today;
    }

    void ShowUpdateBanner(UpdateManifest manifest)
    {
        if (!ShouldShowUpdateBanner(manifest)) return;
        if (Content is not Border { Child: Grid grid }) return;
        // The key is saved before the card is built, so the banner counts as shown today even if
        // it is dismissed at once.
        _settings.UpdateBannerShown = manifest.Version + "|" + DateTime.Now.ToString("yyyy-MM-dd");
        _settings.Save();
        var white = Brushes.White;
        var muted = Frozen(255, 255, 255, 217);
        var faint = Frozen(255, 255, 255, 166);
        var display = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI");
        var panel = new StackPanel();
        var header = new DockPanel { LastChildFill = true };
        var close = new Button
        {
            Content = "\uE711",
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 11,
            Width = 28, Height = 28,
            Padding = new Thickness(0),
            Foreground = muted,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = TranslateUi("Позже")
        };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var glyph = new Border
        {
            Width = 34, Height = 34,
            CornerRadius = new CornerRadius(9),
            Background = Frozen(255, 255, 255, 38),
            Margin = new Thickness(0, 0, 12, 0)
        };
        glyph.Child = new TextBlock
        {
            Text = "\uE896",
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 15,
            Foreground = white,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(glyph, Dock.Left);
        header.Children.Add(glyph);
        header.Children.Add(new TextBlock { Text = TranslateUi("Вышло обновление"), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = muted, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(header);
        panel.Children.Add(new TextBlock { Text = "ValvoLor " + manifest.Version, FontFamily = display, FontSize = 32, FontWeight = FontWeights.SemiBold, Foreground = white, Margin = new Thickness(0, 14, 0, 0) });
        // The size in bytes is divided by 1,048,576 and rounded to whole megabytes, so 15,728,640
        // bytes shows as 15. A zero size or an empty date leaves that part out.
        var sub = TranslateUi("Сейчас у вас") + ' ' + UpdateService.CurrentVersion.ToString(3)
                  + (manifest.Size > 0 ? " · " + ((double)manifest.Size / 1_048_576).ToString("0") + ' ' + TranslateUi("МБ") : "")
                  + (manifest.Date.Length > 0 ? " · " + manifest.Date : "");
        panel.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = faint, Margin = new Thickness(1, 2, 0, 0) });
        var notes = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        // At most three notes are listed, and the notes panel is added only if there is at least
        // one.
        foreach (string item in manifest.Notes.Take(3))
        {
            var noteRow = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
            var dot = new Border { Width = 5, Height = 5, CornerRadius = new CornerRadius(2.5), Background = white, Margin = new Thickness(1, 7, 10, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(dot, Dock.Left);
            noteRow.Children.Add(dot);
            noteRow.Children.Add(new TextBlock { Text = item, FontSize = 13, Foreground = muted, TextWrapping = TextWrapping.Wrap, LineHeight = 19 });
            notes.Children.Add(noteRow);
        }
        if (notes.Children.Count > 0) panel.Children.Add(notes);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        var primary = new Button
        {
            Content = TranslateUi("Обновить сейчас"),
            Height = 38,
            Padding = new Thickness(18, 0, 18, 0),
            FontWeight = FontWeights.SemiBold,
            Background = white,
            Foreground = Frozen(63, 62, 184),
            BorderThickness = new Thickness(0)
        };
        var later = new Button
        {
            Content = TranslateUi("Позже"),
            Height = 38,
            Padding = new Thickness(16, 0, 16, 0),
            Margin = new Thickness(8, 0, 0, 0),
            Background = Brushes.Transparent,
            Foreground = white,
            BorderBrush = Frozen(255, 255, 255, 89),
            BorderThickness = new Thickness(1)
        };
        actions.Children.Add(primary);
        actions.Children.Add(later);
        panel.Children.Add(actions);
        var gradient = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Color.FromRgb(0x72, 0x70, 0xf0),
            System.Windows.Media.Color.FromRgb(0x45, 0x44, 0xc2),
            new Point(0, 0), new Point(0.4, 1));
        gradient.Freeze();
        // The card starts invisible and 26 px lower. The animations at the end fade it in over 260
        // ms and slide it up over 380 ms.
        var card = new Border
        {
            Width = 380,
            CornerRadius = new CornerRadius(16),
            Background = gradient,
            Padding = new Thickness(22, 18, 16, 20),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 24, 24),
            Child = panel,
            Opacity = 0,
            RenderTransform = new TranslateTransform(0, 26),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Direction = 270, Opacity = 0.32, Color = System.Windows.Media.Color.FromRgb(0x18, 0x16, 0x55) }
        };
        // Spanning every row and column lets the bottom-right alignment use the whole window. A
        // Z-index of 950 keeps it under the lock overlay.
        Grid.SetRowSpan(card, Math.Max(1, grid.RowDefinitions.Count));
        Grid.SetColumnSpan(card, Math.Max(1, grid.ColumnDefinitions.Count));
        Panel.SetZIndex(card, 950);
        grid.Children.Add(card);
        _updateBanner = card;
        LocalizeUi(card);
        // Every button dismisses the banner; only the primary button then opens the update window
        // with the same manifest.
        primary.Click += (_, _) => { HideUpdateBanner(); ShowUpdateWindow(manifest); };
        later.Click += (_, _) => HideUpdateBanner();
        close.Click += (_, _) => HideUpdateBanner();
        var eased = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        card.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
        ((TranslateTransform)card.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(380)) { EasingFunction = eased });
    }

    void HideUpdateBanner()
    {
        // The field is cleared before the fade, so ShouldShowUpdateBanner allows a new banner at
        // once and a second hide call does nothing.
        var card = _updateBanner;
        _updateBanner = null;
        if (card is null) return;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        // The card is removed from its panel only when the fade finishes, so the exit animation
        // can play.
        fade.Completed += (_, _) => { if (card.Parent is Panel p) p.Children.Remove(card); };
        card.BeginAnimation(OpacityProperty, fade);
        if (card.RenderTransform is TranslateTransform trans)
            trans.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(18, TimeSpan.FromMilliseconds(180)));
    }

    static string Today => DateTime.Today.ToString("yyyy-MM-dd");
    /// <summary>
    /// From one day to the next within a year the index advances by one, wrapping at Tips.Length.
    /// The Year * 7 term shifts the starting point each year.
    /// </summary>
    static int TipOfTheDay() => (DateTime.Today.DayOfYear + DateTime.Today.Year * 7) % Tips.Length;
}
