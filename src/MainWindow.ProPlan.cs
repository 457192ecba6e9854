/*
 * Handles several editor features on the main window: the playback highlight fade, paragraph
 * geometry, scene navigation and board-card reordering, manual version snapshots, and the paid
 * plan. For the plan, it refreshes the state from the cloud account on a two-hour timer and on
 * window activation, shows an expiry banner at most once a day, and builds upsell dialogs and
 * cards. Shared fields such as _planBusy, _planChecked, _proBanner and _playbackHighlightVisible
 * tie these paths together. Every project edit follows the same order: CaptureCurrent,
 * RecordHistory, the change, MarkDirty, then RefreshVisuals. HookPlanRefresh must run before any
 * periodic checks happen, and it guards against being hooked twice.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ValvoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fades the highlight in over 200 ms when system menu animation is on, otherwise sets it at
    /// once. The visibility flag makes repeated calls do nothing until HidePlaybackHighlight clears
    /// it.
    /// </summary>
    void ShowPlaybackHighlight()
    {
        if (_playbackHighlightVisible || PlaybackHighlight is null) return;
        _playbackHighlightVisible = true;
        bool animate = SystemParameters.MenuAnimation;
        if (animate)
            PlaybackHighlight.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
        else
        {
            // The animation is removed first because an active or held animation overrides a local
            // Opacity value, so without this the assignment below would have no visible effect.
            PlaybackHighlight.BeginAnimation(OpacityProperty, null);
            PlaybackHighlight.Opacity = 1;
        }
        // In typewriter mode the focus overlay is faded out behind the highlight. With animation
        // off the duration is 0, so the overlay drops to 0 immediately.
        if (_settings.Typewriter && TypewriterFocusOverlay.Visibility == Visibility.Visible)
            TypewriterFocusOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(animate ? 200 : 0)));
    }

    void HidePlaybackHighlight()
    {
        // The follow timestamps reset even when the highlight is already hidden, so the next
        // playback starts following without a leftover pause.
        _lastPlaybackFollowTick = 0;
        _playbackFollowPausedUntil = 0;
        if (!_playbackHighlightVisible || PlaybackHighlight is null) return;
        _playbackHighlightVisible = false;
        // Clearing the cached span and setting NaN geometry forces a fresh measurement, because
        // NaN never compares equal to any measured value.
        _playbackShownSpan = null;
        _playbackShownTop = _playbackShownHeight = double.NaN;
        if (SystemParameters.MenuAnimation)
            PlaybackHighlight.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(260)));
        else
        {
            PlaybackHighlight.BeginAnimation(OpacityProperty, null);
            PlaybackHighlight.Opacity = 0;
        }
        // The fade back to 1 uses FillBehavior.Stop, so when it ends the overlay returns to its
        // base Opacity. With animation off, passing null removes the fade-out left by
        // ShowPlaybackHighlight.
        TypewriterFocusOverlay.BeginAnimation(OpacityProperty, SystemParameters.MenuAnimation
            ? new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(220), FillBehavior = FillBehavior.Stop }
            : null);
    }

    /// <summary>
    /// Measures the vertical span from the start of the first paragraph to the end of the last, in
    /// EditorPaper coordinates. It returns false when either caret rectangle is empty or a text
    /// pointer throws InvalidOperationException. If the first line's height is not finite or is 4
    /// or less, it falls back to 18 times the zoom (zoom 1.25 gives 22.5). The height is never
    /// smaller than that one line.
    /// </summary>
    bool TryParagraphBounds(Paragraph first, Paragraph last, out double top, out double height, out double firstLine)
    {
        top = height = firstLine = 0;
        try
        {
            Rect a = first.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            Rect b = last.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
            if (a.IsEmpty || b.IsEmpty) return false;
            // Only Y is used, so both points are translated from x = 0.
            Point p1 = ScriptEditor.TranslatePoint(new Point(0, a.Top), EditorPaper);
            Point p2 = ScriptEditor.TranslatePoint(new Point(0, b.Bottom), EditorPaper);
            firstLine = double.IsFinite(a.Height) && a.Height > 4 ? a.Height : 18 * _zoom;
            top = p1.Y;
            height = Math.Max(firstLine, p2.Y - p1.Y);
            return double.IsFinite(top) && double.IsFinite(height);
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Going past either end does nothing; there is no wrap-around. If _current is not in the list,
    /// IndexOf returns -1, so a step of +1 lands on the first scene.
    /// </summary>
    void NavigateToAdjacentScene(int step)
    {
        if (_current is null || _project.Scenes.Count == 0) return;
        int i = _project.Scenes.IndexOf(_current) + step;
        if (i < 0 || i >= _project.Scenes.Count) return;
        SelectScene(_project.Scenes[i]);
    }
    void GoToScene_Click(object s, RoutedEventArgs e)
    {
        var values = EditFields("Перейти к сцене", new[] { "Номер или название" }, new[] { _current?.Number ?? "1" });
        if (values is null) return;
        string query = values[0].Trim();
        if (query.Length == 0) return;
        // Matching order is: exact scene number (case-insensitive), then 1-based position, then
        // title substring. For example, "3" first matches a scene numbered "3", then the third
        // scene, then any title containing "3".
        var match = _project.Scenes.FirstOrDefault(sc => sc.Number.Equals(query, StringComparison.OrdinalIgnoreCase))
            ?? (int.TryParse(query, out int n) && n >= 1 && n <= _project.Scenes.Count ? _project.Scenes[n - 1] : null)
            ?? _project.Scenes.FirstOrDefault(sc => sc.Title.Contains(query, StringComparison.OrdinalIgnoreCase));
        if (match is null) { Info("Сцена не найдена. Укажите номер или часть названия."); return; }
        SelectScene(match);
    }

    void CreateManualVersion_Click(object s, RoutedEventArgs e)
    {
        // A version needs an existing file path to sit beside, so unsaved scripts are refused.
        if (_filePath is null) { Info("Сначала сохраните сценарий через Ctrl+S."); return; }
        // The extension check catches encrypted files even when the private-mode flag is off.
        // Either condition blocks a plain-text copy.
        if (_project.PrivateModeEnabled || _filePath.EndsWith(".valvolorx", StringComparison.OrdinalIgnoreCase)) { Info("Для зашифрованных проектов незашифрованные контрольные версии не создаются. Используйте защищённое сохранение."); return; }
        // Editor state is captured and recorded in history before writing, so the snapshot
        // includes unsaved typing.
        try { CaptureCurrent(); RecordHistory(); var path = ProjectStorage.CreateManualVersion(_filePath, _project); Info("Контрольная версия создана: " + Path.GetFileName(path) + "\nОна доступна в меню «История сохранений»."); }
        catch (Exception ex) { Diagnostics.Log(ex); Info("Не удалось сохранить версию:\n" + ex.Message); }
    }
    /// <summary>
    /// The board is rebuilt only when its cards exist and the board view is active. The handler can
    /// fire before the control is built or while another view is showing.
    /// </summary>
    void BoardSearch_TextChanged(object s, TextChangedEventArgs e) { if (BoardCards is not null && _view == "Board") RenderBoard(); }

    void EditBoardCard(SceneData scene)
    {
        var v = EditFields("Карточка сцены", new[] { "Краткое описание" }, new[] { scene.Summary });
        // A cancelled dialog or an unchanged summary returns before any history entry or dirty
        // mark.
        if (v is null || v[0] == scene.Summary) return;
        CaptureCurrent(); RecordHistory(); scene.Summary = v[0]; MarkDirty(true); RefreshVisuals();
    }
    /// <summary>
    /// Uses the card colour at full alpha, falling back to the theme accent when there is no card
    /// brush.
    /// </summary>
    Brush? BoardAccent(SceneData scene) => CardBrush(scene.CardColor, 255) ?? ThemeBrush("Accent");
    void MoveBoardCard(string draggedId, SceneData? target, int phase, bool insertAfter)
    {
        var scene = _project.Scenes.FirstOrDefault(s => s.Id == draggedId);
        if (scene is null || scene == target) return;
        // The destination is an index in the list after the dragged scene is removed. With no
        // target, the card goes right after the last other scene of the phase, or to the end when
        // that phase is empty. For example, in [A,B,C,D], dragging A into a phase whose last scene
        // is C gives 2, which produces [B,C,A,D].
        int from = _project.Scenes.IndexOf(scene), destination;
        // Subtracting 1 when the scene comes before the insertion point accounts for its own
        // removal. For example, in [A,B,C,D], dropping A before C gives 2+0-1=1, producing
        // [B,A,C,D]. Dropping D after B gives 1+1-0=2, producing [A,B,D,C].
        if (target is not null) destination = _project.Scenes.IndexOf(target) + (insertAfter ? 1 : 0) - (from < _project.Scenes.IndexOf(target) + (insertAfter ? 1 : 0) ? 1 : 0);
        else { var last = _project.Scenes.LastOrDefault(s => s.Phase == phase && s.Id != draggedId); destination = last is null ? _project.Scenes.Count - 1 : _project.Scenes.IndexOf(last) + (from > _project.Scenes.IndexOf(last) ? 1 : 0); }
        // Keeps the index valid for MoveScene, for example when inserting after the final scene.
        destination = Math.Clamp(destination, 0, _project.Scenes.Count - 1);
        // A drop that changes only the phase still proceeds even when the position is the same.
        if (from == destination && scene.Phase == phase) return;
        // _loading is raised for the move and restored to its previous value in finally, even if
        // the move throws. Re-selecting _current keeps the same scene selected after the reorder.
        CaptureCurrent(); RecordHistory(); bool wasLoading = _loading; _loading = true;
        try { WithUnfilteredScenes(() => { scene.Phase = phase; ScreenplayRules.MoveScene(_project, draggedId, destination); SceneList.SelectedItem = _current; }); }
        finally { _loading = wasLoading; }
        MarkDirty(true); RefreshVisuals();
    }
    /// <summary>
    /// Russian plural choice: a last digit of 1 (except 11) gives the singular form, and 2–4
    /// (except 12–14) gives the few form. Everything else gets the many form. Examples: 21 →
    /// "место", 22 → "места", 12 → "мест".
    /// </summary>
    static string Places(int n) => n % 10 == 1 && n % 100 != 11 ? "место" : n % 10 is >= 2 and <= 4 && n % 100 is < 10 or >= 20 ? "места" : "мест";
    static string Days(int n) => n % 10 == 1 && n % 100 != 11 ? "день" : n % 10 is >= 2 and <= 4 && n % 100 is < 10 or >= 20 ? "дня" : "дней";

    /// <summary>
    /// Unknown or empty language codes fall back to ru-RU.
    /// </summary>
    System.Globalization.CultureInfo UiCultureInfo() => System.Globalization.CultureInfo.GetCultureInfo(_settings.UiLanguage switch { "kk" => "kk-KZ", "en" => "en-US", _ => "ru-RU" });

    /// <summary>
    /// Returns a translated status line for the plan. Signed-out users are skipped unless this is
    /// the launch check. _planBusy blocks overlapping refreshes and is always cleared in finally.
    /// Storage errors while saving the plan are logged and reported instead of thrown.
    /// </summary>
    async Task<string> RefreshPlanAsync(bool manual, bool atLaunch = false)
    {
        if (!Account.SignedIn && !atLaunch)
            return TranslateUi("Войдите в аккаунт, чтобы проверить тариф.", false);
        if (_planBusy) return TranslateUi("Проверяем тариф…", false);
        _planBusy = true;
        try
        {
            CloudState state;
            try { state = await CloudAccount.RefreshAsync(System.Threading.CancellationToken.None); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            { Diagnostics.Log(ex); return TranslateUi("Не удалось сохранить тариф на этом компьютере.", false); }
            // The timestamp is set for every completed refresh, including offline ones, so the
            // 20-minute activation throttle counts them.
            _planChecked = DateTime.Now;
            // Avatar sync runs only after the server answered (Updated or Unchanged) and the
            // session is still signed in.
            if (state is CloudState.Updated or CloudState.Unchanged && Account.SignedIn) SyncAvatarAsync();
            // SignedOut, NeedsSignIn and Offline return early, so no expiry warning appears for
            // them. Updated and Unchanged fall through to build the plan line.
            switch (state)
            {
                case CloudState.Updated:
                    UpdateAccountButton();
                    SetSaveState(TranslateUi(Usage.IsPro ? "ValvoLor Pro включён — спасибо!" : "ValvoLor Pro закончился — снова бесплатный тариф", false), true);
                    break;
                case CloudState.SignedOut:
                    UpdateAccountButton();
                    SetSaveState(TranslateUi("Сеанс завершён — войдите в аккаунт заново", false), true);
                    return TranslateUi("Сеанс завершён — войдите в аккаунт заново.", false);
                case CloudState.NeedsSignIn:
                    UpdateAccountButton();
                    // At launch the sign-in window opens only if some sign-in provider is enabled.
                    if (atLaunch && AuthConfig.AnyEnabled) ShowSignIn(false, false, true);
                    return TranslateUi("Войдите в аккаунт, чтобы проверить тариф.", false);
                case CloudState.Offline:
                    if (manual) SetSaveState(TranslateUi("Нет связи с selvarel.kz — тариф проверим позже", false), false);
                    return TranslateUi("Нет связи с selvarel.kz — тариф проверим позже.", false);
            }
            MaybeWarnProEnding();
            var account = Account.Current;
            string line = account is not null ? PlanLine(account) : TranslateUi("Бесплатный тариф", false);
            // For a free user already counted in the promo, the plan line is replaced with the
            // pending-month note.
            if (!Usage.IsPro && CloudAccount.PromoMember) line = TranslateUi("Вы среди первых", false) + " " + CloudAccount.PromoTotal + " — " + TranslateUi("месяц Pro скоро включится, перезапускать ничего не нужно.", false);
            // A manual refresh that changed the plan overwrites the status set in the Updated case
            // with the detailed line.
            if (manual && state == CloudState.Updated) SetSaveState(line, false);
            return line;
        }
        finally { _planBusy = false; }
    }

    void HookPlanRefresh()
    {
        if (_planHooked) return;
        _planHooked = true;
        // Background priority lets the two-hourly tick yield to input and rendering.
        _planTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromHours(2) };
        _planTimer.Tick += (_, _) => { if (Account.SignedIn) _ = RefreshPlanAsync(false); };
        _planTimer.Start();
        // Reactivating the window re-checks only when the last check is more than 20 minutes old.
        Activated += (_, _) => { if (Account.SignedIn && DateTime.Now - _planChecked > TimeSpan.FromMinutes(20)) _ = RefreshPlanAsync(false); };
        // The timer is stopped on close so it does not tick after the window is gone.
        Closed += (_, _) => _planTimer?.Stop();
    }

    /// <summary>
    /// Shows a bottom-right banner when 0 to 3 calendar days of Pro remain. It is skipped if the
    /// user was already warned today, another banner is open, or the editor is fullscreen or in
    /// typewriter mode. For example, an end date of tomorrow at 02:00 local time gives 1 day.
    /// </summary>
    void MaybeWarnProEnding()
    {
        DateTimeOffset? ends = CloudAccount.CachedProUntil(Account.Current);
        if (!Usage.IsPro || ends is null) return;
        TimeSpan left = ends.Value.ToLocalTime().Date - DateTime.Today;
        if (left.TotalDays < 0 || left.TotalDays > 3) return;
        string date = DateTime.Now.ToString("yyyy-MM-dd");
        if (_settings.ProEndWarned == date || _proBanner is not null || _updateBanner is not null || _editorFullscreen || _settings.Typewriter) return;
        // The banner needs the window content to be a Border wrapping a Grid; any other layout
        // skips it.
        if ((Content as Border)?.Child is not Grid layout) return;
        // The day stamp is saved only once the banner will definitely be shown, so a skipped
        // attempt can retry the same day.
        _settings.ProEndWarned = date; _settings.Save();
        // Both sides are midnight dates, so the day count is already whole and rounding only drops
        // floating error.
        int days = (int)Math.Round(left.TotalDays);
        string when = ends.Value.ToLocalTime().ToString("d MMMM", UiCultureInfo());
        var stack = new StackPanel();
        var brand = UiText("ValvoLor Pro", 12.5, false, true);
        brand.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        stack.Children.Add(brand);
        var headline = UiText(TranslateUi("Pro закончится", false) + " " + when, 20, false, true);
        headline.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
        headline.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(headline);
        var note = UiText((days == 0 ? TranslateUi("Сегодня последний день.", false) : TranslateUi("Осталось", false) + " " + days + " " + TranslateUi(Days(days), false) + ".") + " " + TranslateUi("Продлите, чтобы сценарии и экспорт остались без ограничений.", false), 13, true, false);
        note.TextWrapping = TextWrapping.Wrap;
        note.LineHeight = 19;
        note.Margin = new Thickness(0, 6, 0, 14);
        stack.Children.Add(note);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(UiButton(TranslateUi("Продлить", false), () => { HideProBanner(); OpenUrl("https://selvarel.kz/#pro"); }, true));
        var later = UiButton(TranslateUi("Позже", false), HideProBanner, false); later.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(later);
        stack.Children.Add(buttons);
        var card = new Border
        {
            Width = 340, CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 16, 20, 18),
            BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 24, 24), Child = stack, Opacity = 0,
            RenderTransform = new TranslateTransform(0, 20),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 26, ShadowDepth = 6, Direction = 270, Opacity = 0.22, Color = Colors.Black }
        };
        card.SetResourceReference(Border.BackgroundProperty, "Surface");
        card.SetResourceReference(Border.BorderBrushProperty, "AccentLine");
        // The card spans every row and column so its bottom-right alignment is relative to the
        // whole window. Z-index 940 keeps it above the content.
        Grid.SetRowSpan(card, Math.Max(1, layout.RowDefinitions.Count));
        Grid.SetColumnSpan(card, Math.Max(1, layout.ColumnDefinitions.Count));
        Panel.SetZIndex(card, 940);
        layout.Children.Add(card);
        _proBanner = card;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The card fades in while sliding up the 20 px offset from its initial transform.
        card.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        ((TranslateTransform)card.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
    }

    void HideProBanner()
    {
        if (_proBanner is null) return;
        // The field is cleared before the fade, so repeated calls do nothing and a new banner may
        // appear. The card is detached from its parent once the fade completes.
        var card = _proBanner; _proBanner = null;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        fade.Completed += (_, _) => { if (card.Parent is Panel p) p.Children.Remove(card); };
        card.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// The promo is offered only to signed-out users while places remain and at least one sign-in
    /// provider is enabled.
    /// </summary>
    bool PromoOpenForSignIn => !Account.SignedIn && CloudAccount.PromoLeft > 0 && AuthConfig.AnyEnabled;

    void OfferPro(string title, string reason)
    {
        bool promo = PromoOpenForSignIn;
        // Pro users get no offer text, so the dialog shows the reason alone; Trim removes the
        // leftover space.
        string offer = promo
            ? TranslateUi("Месяц ValvoLor Pro бесплатно — первым", false) + " " + CloudAccount.PromoTotal + ": " + TranslateUi("войдите через Google или Apple.", false)
            : Usage.IsPro ? "" : TranslateUi("В ValvoLor Pro ограничений нет — от", false) + " 1 990 ₸ " + TranslateUi("в месяц.", false);
        var result = ShowModernDialog(title, $"{reason} {offer}".Trim(), MessageBoxButton.YesNo, MessageBoxImage.Information,
            promo ? "Войти — месяц бесплатно" : "Тарифы Pro…",
            "Понятно");
        // Confirming leads either to sign-in for the promo or to the plan window.
        if (result != MessageBoxResult.Yes) return;
        if (promo) ShowSignIn(false, false, false);
        else ShowPlanWindow();
    }

    /// <summary>
    /// Builds the plan card for one of two states: Pro active with an account, or free. The free
    /// card has three variants: promo member, promo open for sign-in, or neither. ProCardScope
    /// gives the check-plan button access to the shared status text, button row and host window.
    /// Whenever there is a current account, exactly one check-plan button is added.
    /// </summary>
    Border BuildProCard(Window window)
    {
        var stack = new StackPanel();
        var account = Account.Current;
        var buttons = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        var status = UiText("", 12.5, true, false);
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 10, 0, 0);
        // The status line starts collapsed and stays empty until the scope's button writes to it.
        status.Visibility = Visibility.Collapsed;
        var scope = new ProCardScope { owner = this, status = status, buttons = buttons, window = window };

        if (Usage.IsPro && account is not null)
        {
            stack.Children.Add(UiText(TranslateUi("ValvoLor Pro включён", false), 16, false, true));
            var since = UiText(PlanLine(account) + ". " + TranslateUi("Сценарии и экспорт — без ограничений, на всех ваших компьютерах.", false), 12.5, true, false);
            since.TextWrapping = TextWrapping.Wrap;
            since.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(since);
            // A renew button appears only when a cached end date exists for the account.
            if (CloudAccount.CachedProUntil(account) is not null)
                buttons.Children.Add(UiButton(TranslateUi("Продлить", false), () => OpenUrl("https://selvarel.kz/#pro"), true));
            buttons.Children.Add(scope.CheckPlanButton());
        }
        else
        {
            stack.Children.Add(UiText("ValvoLor Pro", 16, false, true));
            var intro = UiText("Без ограничений на сценарии и экспорт — на всех ваших компьютерах. Всё, что вы создадите в бесплатной версии, останется с вами.", 12.5, true, false);
            intro.TextWrapping = TextWrapping.Wrap;
            intro.LineHeight = 19;
            intro.Margin = new Thickness(0, 4, 0, 12);
            stack.Children.Add(intro);

            var prices = new UniformGrid { Columns = 3 };
            var plans = new[] { ("1 990 ₸", "в месяц"), ("14 900 ₸", "в год"), ("39 900 ₸", "навсегда") };
            foreach (var (price, detail) in plans)
            {
                var plan = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
                var value = UiText(price, 19, false, true);
                value.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
                plan.Children.Add(value);
                plan.Children.Add(UiText(TranslateUi(detail, false), 12, true, false));
                prices.Children.Add(plan);
            }
            stack.Children.Add(prices);
            var student = UiText("Студентам киношкол — скидка 50%.", 12.5, true, false);
            student.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(student);

            if (account is not null && CloudAccount.PromoMember)
            {
                stack.Children.Add(PromoNote(TranslateUi("Вы среди первых", false) + " " + CloudAccount.PromoTotal + " — " + TranslateUi("месяц Pro скоро включится, перезапускать ничего не нужно.", false)));
                buttons.Children.Add(scope.CheckPlanButton());
            }
            else if (PromoOpenForSignIn)
            {
                stack.Children.Add(PromoNote(TranslateUi("Месяц ValvoLor Pro бесплатно — первым", false) + " " + CloudAccount.PromoTotal + ". " + TranslateUi("Осталось", false) + " " + CloudAccount.PromoLeft + " " + TranslateUi(Places(CloudAccount.PromoLeft), false) + "."));
                buttons.Children.Add(UiButton(TranslateUi("Войти и получить месяц", false), () => SignIn_Click(this, new RoutedEventArgs()), true));
            }
            // The third argument is true unless a promo-member note or a promo sign-in button has
            // already been added above.
            buttons.Children.Add(UiButton(TranslateUi("Тарифы на сайте", false), () => OpenUrl("https://selvarel.kz/#pro"), (account is null || !CloudAccount.PromoMember) && !PromoOpenForSignIn));
            if (account is not null && !CloudAccount.PromoMember) buttons.Children.Add(scope.CheckPlanButton());
        }

        // Status goes below the buttons, so check results appear under the action that produced
        // them.
        stack.Children.Add(buttons);
        stack.Children.Add(status);
        var card = UiCard(stack, 18);
        card.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
        card.SetResourceReference(Border.BorderBrushProperty, "AccentLine");
        return card;
    }

    /// <summary>
    /// Wraps promo text in a rounded surface box using accent-coloured text and border.
    /// </summary>
    Border PromoNote(string text)
    {
        var note = UiText(text, 13, false, true);
        note.TextWrapping = TextWrapping.Wrap;
        note.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        var border = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 12, 0, 0), BorderThickness = new Thickness(1), Child = note };
        border.SetResourceReference(Border.BorderBrushProperty, "AccentLine");
        border.SetResourceReference(Border.BackgroundProperty, "Surface");
        return border;
    }

    void ReportBug_Click(object s, RoutedEventArgs e) => ReportBug();
}
