/*
 * Runs a server-side analysis of a scene or the whole script, switches the editor into and out of
 * a distraction-free full-screen layout, and builds card color swatches and a color picker popup.
 * RunAiAsync checks sign-in, plan, text size, server quota and consent in that order before any
 * text is sent. It then starts a one-second timer that refreshes an elapsed-time label, and stores
 * the returned result in the project that was analyzed. SetEditorFullscreen collapses grid rows
 * and columns and remembers the window state, while ApplyResponsiveLayout rebuilds panel widths
 * from window width and settings whenever full screen is off. The full-screen dock can be faded
 * and restored, and the color helpers turn palette keys into frozen brushes and tinted surfaces.
 */
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Net.Http;
using System.Numerics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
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
    /// True only during the pre-flight phase (usage check and consent dialog), before _aiRunning is
    /// set; together with _aiRunning it stops a second start while the first is still awaiting the
    /// server or the dialog.
    /// </summary>
    private bool _aiPending;

    private async Task RunAiAsync(AiKind kind)
    {
        // Either flag means a request is already in pre-flight or running, so a repeated call is
        // dropped rather than queued.
        if (_aiRunning != null || _aiPending) return;
        if (!Account.SignedIn) { ShowSignIn(false); return; }
        if (!Usage.IsPro)
        {
            OfferPro(TranslateUi("ИИ-анализ"), TranslateUi("ИИ-анализ входит в ValvoLor Pro: 20 разборов сценария в месяц."));
            return;
        }
        CaptureCurrent();
        // The project is captured in a local so a result that arrives after the user has switched
        // projects still goes to the project whose text was sent.
        var project = _project;
        // For scene analysis ids stays empty, and for whole-script kinds sceneId stays empty; only
        // AiText.Script fills ids through its out parameter.
        var ids = new List<string>();
        string sceneId = "";
        string text;
        // Only AiKind.Scene takes this branch; every other kind, Pitch included, sends the whole
        // script.
        if (kind == AiKind.Scene)
        {
            if (_current == null) return;
            if (!AiText.HasText(new List<SceneData> { _current }))
            {
                Info(TranslateUi("В этой сцене пока нет текста — ИИ нечего разбирать."));
                return;
            }
            text = AiText.Scene(_current);
            sceneId = _current.Id;
            // The limit is checked on the built text, and an oversized scene is refused rather
            // than truncated.
            if (text.Length > AiText.SceneMax)
            {
                Info(TranslateUi("Сцена слишком длинная для одного разбора. Разделите её или разберите весь сценарий."));
                return;
            }
        }
        else
        {
            if (!AiText.HasText(project.Scenes))
            {
                Info(TranslateUi("В сценарии пока нет текста — ИИ нечего разбирать."));
                return;
            }
            text = AiText.Script(project, out ids);
            if (text.Length > AiText.ScriptMax)
            {
                // Both counts are formatted with "N0" in Culture, so a hypothetical 412345 against
                // a limit of 400000 shows with group separators.
                Info(TranslateUi("Сценарий длиннее, чем ИИ может прочитать за раз:") + " "
                    + text.Length.ToString("N0", Culture) + " " + TranslateUi("знаков из") + " "
                    + AiText.ScriptMax.ToString("N0", Culture) + ".");
                return;
            }
        }

        // Set before the first await; the finally below clears it on every way out of this block,
        // including early returns, a declined dialog and exceptions.
        _aiPending = true;
        try
        {
            // Сначала проверим лимит на сервере.
            AiUsage usage;
            try
            {
                // The quota and provider come from the server before any text leaves the machine,
                // and they are kept in fields so the AI view can show them.
                _aiUsage = usage = await AiClient.UsageAsync();
                _aiLeft = usage.Left;
                _aiLimit = usage.Limit;
            }
            catch (AiException ex) { _aiError = TranslateUi(ex.Message) + (ex.Detail != null ? " (" + ex.Detail + ")" : ""); if (_view == "AI") RenderAIAnalysis(); return; }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException) { _aiError = TranslateUi("Нет связи с selvarel.kz. Проверьте интернет и попробуйте ещё раз."); if (_view == "AI") RenderAIAnalysis(); return; }
            // A server that is not ready, or a quota of zero or less, ends here with a message and
            // no request.
            if (!usage.Ready) { Info(TranslateUi("ИИ-анализ ещё не подключён на сервере. Попробуйте позже.")); return; }
            if (usage.Left <= 0) { Info(TranslateUi("В этом месяце разборы закончились. Новые появятся 1-го числа.")); return; }

            // Предупредительное согласие: текст уходит в другой сервис.
            if (_settings.AiConsentProvider != usage.Provider || project.PrivateModeEnabled)
            {
                string what = kind == AiKind.Scene ? TranslateUi("Текст этой сцены") : TranslateUi("Текст сценария");
                string ask = what + " " + TranslateUi("уйдёт на сервер SelvaRel и оттуда — в") + " " + usage.ProviderName
                    + (usage.Company.Length > 0 && usage.Company != usage.ProviderName ? " (" + usage.Company + ")" : "") + ". "
                    + TranslateUi("SelvaRel текст не хранит: на сутки остаётся только ответ ИИ, чтобы программа его забрала.")
                    + "\n\n" + (usage.Trains
                        ? TranslateUi("Важно: анализ идёт на бесплатном тарифе. На нём компания может использовать присланные тексты для обучения своих моделей. Не отправляйте то, что должно остаться в тайне.")
                        : TranslateUi("Компания не обучает свои модели на этих текстах."));
                if (project.PrivateModeEnabled) ask += "\n\n" + TranslateUi("Проект защищён паролем — поэтому спрашиваем каждый раз.");
                // Any answer other than Yes, including closing the dialog, cancels the run.
                if (ShowModernDialog(
                        "Отправить на ИИ-анализ?",
                        ask,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        "Отправить",
                        "Отмена") != MessageBoxResult.Yes) return;
                // Agreement is remembered per provider only for projects without private mode, so
                // a later change of provider asks again.
                if (!project.PrivateModeEnabled) { _settings.AiConsentProvider = usage.Provider; _settings.Save(); }
            }
        }
        finally { _aiPending = false; }

        // From here on _aiRunning is the busy flag; it is cleared in the finally at the end.
        _aiRunning = kind;
        _aiStarted = DateTime.Now;
        _aiError = null;
        _aiRunningLabel = kind == AiKind.Scene ? TranslateUi("ИИ читает сцену…")
            : kind == AiKind.Pitch ? TranslateUi("ИИ пишет логлайн и синопсис…")
            : TranslateUi("ИИ читает сценарий…");
        // The timer is created once and reused. Removing AiTick before adding it keeps exactly one
        // handler attached across repeated runs.
        if (_aiTick == null) _aiTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _aiTick.Tick -= AiTick;
        _aiTick.Tick += AiTick;
        _aiTick.Start();
        if (_view == "AI") RenderAIAnalysis();

        try
        {
            // The remaining-count callback is posted through the Dispatcher so _aiLeft is written
            // on the window's thread.
            var result = await AiClient.RunAsync(kind, text, _settings.UiLanguage, project.Title,
                left => Dispatcher.BeginInvoke(new Action(() => _aiLeft = left)));
            // Scene ids or the scene id are attached so the result can be linked back to the text
            // it covers.
            result.SceneIds = ids;
            result.SceneId = sceneId;
            // The newest result goes to index 0, and trimming from the end drops the oldest ones
            // until at most AiKeep remain.
            project.AiResults.Insert(0, result);
            while (project.AiResults.Count > AiKeep) project.AiResults.RemoveAt(project.AiResults.Count - 1);
            // The result is always stored in the analyzed project, but it is shown and marks the
            // window dirty only if that project is still open.
            if (project == _project)
            {
                _aiShown = result;
                MarkDirty(false);
                if (_view != "AI") SetSaveState(TranslateUi("ИИ-анализ готов — откройте раздел «ИИ-анализ»"), true);
            }
        }
        catch (AiException ex)
        {
            // The "limit" code zeroes the local count at once, and "pro_required" starts a plan
            // refresh whose task is deliberately not awaited.
            if (ex.Code == "limit") _aiLeft = 0;
            if (ex.Code == "pro_required") _ = RefreshPlanAsync(false);
            _aiError = TranslateUi(ex.Message) + (ex.Detail != null ? " (" + ex.Detail + ")" : "");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
        {
            _aiError = TranslateUi("Нет связи с selvarel.kz. Проверьте интернет и попробуйте ещё раз.");
        }
        finally
        {
            // These steps run whether the request succeeds or fails. _aiTick is non-null here
            // because it is created before the try.
            _aiRunning = null;
            _aiTick.Stop();
            if (_view == "AI") RenderAIAnalysis();
        }
    }

    /// <summary>
    /// Fires every second while a request runs, and updates the label only when the AI view has
    /// created it.
    /// </summary>
    private void AiTick(object sender, EventArgs e)
    {
        if (_aiElapsed != null) _aiElapsed.Text = AiElapsedText();
    }

    private void EditorFullscreen_Click(object sender, RoutedEventArgs e)
    {
        // A menu item has already toggled its own IsChecked, so its state is used; any other
        // sender flips the current mode.
        SetEditorFullscreen(sender is MenuItem ? EditorFullscreenMenuItem.IsChecked : !_editorFullscreen);
    }

    private void SetEditorFullscreen(bool enabled)
    {
        // Repeating the same state is a no-op, so the saved window state is not overwritten by a
        // second call.
        if (_editorFullscreen == enabled) return;

        // Полный режим имеет смысл только в редакторе.
        if (enabled && _view != "Editor") Navigate("Editor");

        var root = Content as Border;
        var grid = root?.Child as Grid;
        // The layout is expected to be a Border wrapping a Grid. If it is not, the method returns
        // before _editorFullscreen changes, so the mode stays as it was.
        if (grid == null || BodyGrid == null || EditorPanel == null) return;

        // Запоминаем состояние окна до полного экрана.
        if (enabled) _stateBeforeFullscreen = WindowState;

        _editorFullscreen = enabled;
        _fullscreenDockDimmed = false;
        EditorFullscreenMenuItem.IsChecked = enabled;
        // In full screen the sidebar gets 0 width. Otherwise it is compact below 1060 px; an
        // ActualWidth of 0 before the first layout gives the full SidebarWidth.
        grid.ColumnDefinitions[0].Width = new GridLength(enabled ? 0 : ActualWidth > 0 && ActualWidth < 1060 ? SidebarCompactWidth : SidebarWidth);
        // Rows 0 and 1 are fixed at 40 px, row 3 is sized to content and row 4 holds the status
        // bar; all four collapse to 0 in full screen.
        grid.RowDefinitions[0].Height = new GridLength(enabled ? 0 : 40);
        grid.RowDefinitions[1].Height = new GridLength(enabled ? 0 : 40);
        grid.RowDefinitions[3].Height = enabled ? new GridLength(0) : GridLength.Auto;
        grid.RowDefinitions[4].Height = new GridLength(enabled ? 0 : StatusBarHeight);
        // The editor's first row is zero in both modes; only the toolbar row in row 1 is toggled.
        EditorPanel.RowDefinitions[0].Height = new GridLength(0);
        EditorPanel.RowDefinitions[1].Height = new GridLength(enabled ? 0 : EditorToolbarHeight);

        if (enabled)
        {
            CloseHeadingHints();
            PauseTimeline();
            // The side columns are zeroed here, and on exit ApplyResponsiveLayout restores them
            // instead of this method.
            BodyGrid.ColumnDefinitions[0].Width = new GridLength(0);
            BodyGrid.ColumnDefinitions[2].Width = new GridLength(0);
            RightPanel.Visibility = Visibility.Collapsed;
            TimelinePanel.Visibility = Visibility.Collapsed;
            UpdateFullscreenDockStatus();
            if (FullscreenToolbar != null)
            {
                FullscreenToolbar.Visibility = Visibility.Visible;
                // Clearing any running opacity animation with null comes first, because an active
                // animation would override the local Opacity value.
                FullscreenToolbar.BeginAnimation(OpacityProperty, null);
                FullscreenToolbar.Opacity = 1;
                AnimateFullscreenDockIn();
            }
            AnimatePaperTransition();
            // Maximizing comes after the layout changes, so the resize is applied to the collapsed
            // layout.
            WindowState = WindowState.Maximized;
        }
        else
        {
            if (FullscreenToolbar != null)
            {
                FullscreenToolbar.BeginAnimation(OpacityProperty, null);
                FullscreenToolbar.Opacity = 1;
                FullscreenToolbar.Visibility = Visibility.Collapsed;
            }
            // После полного экрана — вернуть окно как было (в том числе максимизированным).
            WindowState = _stateBeforeFullscreen;
            ApplyResponsiveLayout();
            AnimatePaperTransition();
        }

        // Loaded priority defers this until after the layout pass that follows the state change.
        // Layout is applied again with the final size, and _closing skips the work if the window
        // is shutting down.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (_closing) return;
            if (!_editorFullscreen) ApplyResponsiveLayout();
            if (_settings.AutoFitEditor) QueueEditorFit();
            QueueTypewriterLayout(false);
            ScriptEditor.Focus();
        }));
    }

    // Panels by window width and settings (also after full screen): the sidebar narrows below 1060 px,
    // the inspector (ShowSceneCards) needs 1180 px, the timeline follows ShowTimeline. Full screen keeps its own layout.
    private void ApplyResponsiveLayout()
    {
        // Full screen keeps its own layout, and a missing Border/Grid root or BodyGrid leaves
        // everything unchanged.
        if (_editorFullscreen || Content is not Border { Child: Grid root } || BodyGrid == null) return;
        // Width is the fallback before the first layout, when ActualWidth is still 0.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        // For example, at 1100 px with ShowSceneCards on, the sidebar is full width (1100 ≥ 1060)
        // but the inspector stays hidden (1100 < 1180).
        var inspector = _settings.ShowSceneCards && width >= 1180;
        root.ColumnDefinitions[0].Width = new GridLength(width < 1060 ? SidebarCompactWidth : SidebarWidth);
        BodyGrid.ColumnDefinitions[0].Width = GridLength.Auto;
        BodyGrid.ColumnDefinitions[2].Width = new GridLength(inspector ? InspectorWidth : 0);
        RightPanel.Visibility = inspector ? Visibility.Visible : Visibility.Collapsed;
        TimelinePanel.Visibility = _settings.ShowTimeline ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only width affects this layout, so height-only resizes are ignored.
        if (e.WidthChanged) ApplyResponsiveLayout();
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        var maximized = WindowState == WindowState.Maximized;
        // The button glyph and tooltip follow the state, whether it was changed by the button, by
        // full screen or by the system.
        MaximizeButton.Content = maximized ? "❐" : "☐";
        MaximizeButton.ToolTip = TranslateUi(maximized ? "Восстановить" : "Развернуть");
    }

    private void AnimateFullscreenDockIn()
    {
        // With menu animations off nothing is animated, and the dock keeps the opacity of 1 that
        // the caller set.
        if (FullscreenToolbar == null || !SystemParameters.MenuAnimation) return;
        var ease = new SineEase { EasingMode = EasingMode.EaseOut };
        // An existing TranslateTransform is reused, with Y reset to 0 so the slide starts from a
        // known rest position.
        var translate = FullscreenToolbar.RenderTransform as TranslateTransform ?? new TranslateTransform();
        translate.Y = 0;
        FullscreenToolbar.RenderTransform = translate;
        // FillBehavior.Stop hands the property back to its local value when the animation ends
        // (Opacity 1, Y 0), so later direct assignments take effect.
        FullscreenToolbar.BeginAnimation(OpacityProperty, new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(280),
            EasingFunction = ease,
            FillBehavior = FillBehavior.Stop
        });
        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
        {
            From = -8,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(280),
            EasingFunction = ease,
            FillBehavior = FillBehavior.Stop
        });
    }

    private void DimFullscreenDockOnTyping()
    {
        // The dock is not dimmed outside full screen, while the pointer is over it, when it is
        // already dimmed, or while its tools menu is open.
        if (!_editorFullscreen || FullscreenToolbar == null || _fullscreenDockDimmed || FullscreenToolbar.IsMouseOver) return;
        if (FullscreenToolsMenu != null && FullscreenToolsMenu.IsOpen) return;
        // The flag is set before animating so repeated calls during typing do not restart the
        // fade.
        _fullscreenDockDimmed = true;
        if (SystemParameters.MenuAnimation)
        {
            // Without FillBehavior.Stop the 0.38 value is held after the animation ends, until
            // another opacity animation replaces it or BeginAnimation(null) in SetEditorFullscreen
            // clears it.
            FullscreenToolbar.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                To = 0.38,
                Duration = TimeSpan.FromMilliseconds(420),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
        }
        else FullscreenToolbar.Opacity = 0.38;
    }

    private void RestoreFullscreenDockOpacity()
    {
        // Acts only when the dock was dimmed, so hovering over an undimmed dock starts no
        // animation.
        if (FullscreenToolbar == null || !_fullscreenDockDimmed) return;
        _fullscreenDockDimmed = false;
        if (SystemParameters.MenuAnimation)
        {
            FullscreenToolbar.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut }
            });
        }
        else FullscreenToolbar.Opacity = 1;
    }

    private void UpdateFullscreenDockStatus()
    {
        if (_current != null && FullscreenScenePill != null)
        {
            // An empty or whitespace title falls back to a placeholder in the tooltip.
            string title = string.IsNullOrWhiteSpace(_current.Title) ? "Без названия" : _current.Title;
            FullscreenScenePill.Content = "Сцена " + _current.Number;
            FullscreenScenePill.ToolTip = $"Сцена {_current.Number} · {title} (нажмите для перехода к сцене, Ctrl+G)";
        }
        if (FullscreenFocusQuickBtn != null)
        {
            // The focus button looks pressed and uses the accent color while typewriter mode is
            // on.
            FullscreenFocusQuickBtn.Background = _settings.Typewriter ? ThemeBrush("Pressed") : Brushes.Transparent;
            FullscreenFocusQuickBtn.Foreground = ThemeBrush(_settings.Typewriter ? "Accent" : "PrimaryText");
        }
    }

    private void FullscreenToolbar_MouseEnter(object sender, MouseEventArgs e)
    {
        RestoreFullscreenDockOpacity();
    }

    private void FullscreenCycleBlock_Click(object sender, RoutedEventArgs e)
    {
        RestoreFullscreenDockOpacity();
        // The block type steps forward on each click, for example Dialogue to Parenthetical; Shot,
        // and any type not listed, wraps back to Heading.
        var current = GetKind(ScriptEditor.CaretPosition?.Paragraph);
        var next = current switch
        {
            BlockKind.Heading => BlockKind.Action,
            BlockKind.Action => BlockKind.Character,
            BlockKind.Character => BlockKind.Dialogue,
            BlockKind.Dialogue => BlockKind.Parenthetical,
            BlockKind.Parenthetical => BlockKind.Transition,
            BlockKind.Transition => BlockKind.Shot,
            _ => BlockKind.Heading
        };
        ApplyType(next);
    }

    private void FullscreenToolsButton_Click(object sender, RoutedEventArgs e)
    {
        RestoreFullscreenDockOpacity();
        // Check marks are refreshed from settings every time the menu opens, so they match the
        // current modes.
        FullscreenTypewriterMenuItem.IsChecked = _settings.Typewriter;
        if (FullscreenAutoCorrectMenuItem != null) FullscreenAutoCorrectMenuItem.IsChecked = _settings.AutoCorrect;
        if (sender is Button button && button.ContextMenu != null)
        {
            // Setting PlacementTarget makes the context menu open at the button on a left click.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
            if (SystemParameters.MenuAnimation)
            {
                button.ContextMenu.BeginAnimation(OpacityProperty, new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.Stop
                });
            }
        }
    }

    private void FullscreenTypewriter_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked has already been toggled by the click, so it carries the new mode.
        ApplyTypewriterMode(FullscreenTypewriterMenuItem.IsChecked, true);
    }

    private void ExitFullscreenMenu_Click(object sender, RoutedEventArgs e)
    {
        SetEditorFullscreen(false);
    }

    /// <summary>
    /// Returns the media color of a card palette key, or null when the key has no color.
    /// </summary>
    private static System.Windows.Media.Color? CardMediaColor(string key)
    {
        string hex = CardPalette.Hex(key);
        // An empty hex string marks a key with no color, which gives null instead of a parse.
        return hex.Length > 0 ? (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex) : null;
    }

    private static Brush CardBrush(string key, byte alpha = 255)
    {
        // Colorless keys return null, and callers such as BuildColorSwatches draw a struck-out
        // ring instead.
        if (CardMediaColor(key) is not System.Windows.Media.Color c) return null;
        var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        // The brush is frozen, which makes it read-only and lets it be shared.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Mixes a light card tint over the current surface.
    /// </summary>
    private Brush CardSurface(string key)
    {
        // White is the fallback when the theme surface is not a SolidColorBrush.
        var surface = (ThemeBrush("Surface") as SolidColorBrush)?.Color ?? Colors.White;
        // A colorless key returns the theme surface unchanged.
        if (CardMediaColor(key) is not System.Windows.Media.Color c) return ThemeBrush("Surface");
        // t is the share of the card color blended in. For example, surface red 255 and card red
        // 200 at t 0.10 give 255 + (200 − 255) × 0.10 = 249.5, which rounds to 250.
        double t = _settings.DarkTheme ? 0.17 : 0.10;
        byte M(byte a, byte b) => (byte)Math.Round(a + (b - a) * t);
        var brush = new SolidColorBrush(Color.FromRgb(M(surface.R, c.R), M(surface.G, c.G), M(surface.B, c.B)));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Builds clickable card color swatches; a key without a color is drawn as a struck-out ring.
    /// </summary>
    private WrapPanel BuildColorSwatches(string current, Action<string> pick, double size = 22)
    {
        var wrap = new WrapPanel();
        // Swatches are added in palette order, one button per entry.
        foreach (var (key, name, _) in CardPalette.Colors)
        {
            bool sel = key == current;
            var dot = new Grid { Width = size, Height = size };
            var brush = CardBrush(key);
            if (brush != null) dot.Children.Add(new Ellipse { Fill = brush });
            else
            {
                var outline = new Ellipse { StrokeThickness = 1.5 };
                outline.SetResourceReference(Shape.StrokeProperty, "Muted");
                dot.Children.Add(outline);
                var slash = new System.Windows.Shapes.Line
                {
                    X1 = size * 0.28, Y1 = size * 0.72, X2 = size * 0.72, Y2 = size * 0.28,
                    StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
                };
                slash.SetResourceReference(Shape.StrokeProperty, "Muted");
                dot.Children.Add(slash);
            }
            // A selected swatch has a 2 px border and 2 px padding, and an unselected one has no
            // border and 4 px padding. Both add 4 px on each side, so the dot keeps the same size
            // and position.
            var ring = new Border
            {
                Width = size + 8, Height = size + 8, CornerRadius = new CornerRadius((size + 8) / 2),
                BorderThickness = new Thickness(sel ? 2 : 0), Child = dot, Padding = new Thickness(sel ? 2 : 4)
            };
            ring.SetResourceReference(Border.BorderBrushProperty, "PrimaryText");
            var cell = new Button
            {
                Content = ring, ToolTip = TranslateUi(name), Padding = new Thickness(0),
                Margin = new Thickness(1), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand, Focusable = true
            };
            // The automation name uses the palette name as given, while the tooltip shows the
            // translated name.
            AutomationPropertiesName(cell, name);
            // Marking the click handled stops it from reaching handlers on enclosing elements
            // before the chosen key is passed to pick.
            cell.Click += (_, e) => { e.Handled = true; pick(key); };
            wrap.Children.Add(cell);
        }
        return wrap;
    }

    private static void AutomationPropertiesName(DependencyObject element, string name)
    {
        System.Windows.Automation.AutomationProperties.SetName(element, name);
    }

    private void ShowCardColorPicker(UIElement anchor, SceneData scene)
    {
        // StaysOpen false closes the popup when the user clicks outside it.
        var popup = new Popup
        {
            PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false,
            AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade, VerticalOffset = 6
        };
        var panel = new StackPanel();
        panel.Children.Add(UiText(TranslateUi("Цвет карточки"), 12, false, true));
        var sub = UiText(scene.Number + "  " + scene.Title, 11, true);
        sub.TextTrimming = TextTrimming.CharacterEllipsis;
        sub.MaxWidth = 200;
        sub.Margin = new Thickness(0, 2, 0, 8);
        panel.Children.Add(sub);
        var swatches = BuildColorSwatches(scene.CardColor, key =>
        {
            // The popup closes before the color is applied.
            popup.IsOpen = false;
            SetBoardColor(scene, key);
        });
        swatches.MaxWidth = 160;
        panel.Children.Add(swatches);
        var surface = new Border
        {
            Child = panel, Padding = new Thickness(12, 10, 12, 10), CornerRadius = new System.Windows.CornerRadius(12),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.18, Direction = 270 }
        };
        surface.SetResourceReference(Border.BackgroundProperty, "Surface");
        surface.SetResourceReference(Border.BorderBrushProperty, "Line");
        UseTextFont(surface);
        popup.Child = surface;
        // Focusing the first swatch when the popup opens lets the colors be chosen with the
        // keyboard.
        popup.Opened += (_, __) => swatches.Children.OfType<Button>().FirstOrDefault()?.Focus();
        popup.IsOpen = true;
    }
}
