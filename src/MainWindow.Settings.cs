/*
 * Builds and runs the modal settings window for the main window. Show assembles the shell: a
 * sidebar with search and navigation, a host grid for the pages and a footer. It registers eight
 * page panels, each paired with a build method, and then blocks in ShowDialog. Each Build*Page
 * method fills its panel with rows whose callbacks write straight into owner._settings or
 * owner._project and refresh the affected parts of the main window. Typing in the search box hides
 * the page views and lists matching entries from the rows collection; clicking an entry returns to
 * that entry's page. Loaded and SizeChanged reposition the selection pill once layout exists.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using ColorConverter = System.Windows.Media.ColorConverter;
using TextDecorations = System.Windows.TextDecorations;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;


namespace ValvoLor
{
    public partial class MainWindow
    {
        // Окно настроек; F1 и «Клавиши» (keys или page = -1) открывают последнюю страницу.
        private void SettingsWorkspace(bool keys = false, int page = 0) => new SettingsWindowScope { owner = this }.Show(keys, page);

        private sealed partial class SettingsWindowScope
        {
            // --- Window --------------------------------------------------
            internal void Show(bool showKeys, int page)
            {
                // A new SettingsWindowScope is created for every SettingsWorkspace call, so Show
                // runs once per instance and owns this window for its whole life.
                window = owner.NewToolWindow("Настройки", 1000, 700);
                window.MinWidth = 760; window.MinHeight = 520;
                // Every collection that the page builders, navigation and search fill starts empty
                // here. current = -1 means no page is selected yet, and the Math.Max(0, current)
                // calls further down then treat it as the first page.
                pages = []; builders = []; built = []; tabs = []; tabTiles = []; pageTitles = []; rows = []; fixedPaint = [];
                current = -1;
                // The ease-out curve and the translate transform are kept as fields so the pill
                // can be moved later without rebuilding it.
                glide = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
                pillShift = new System.Windows.Media.TranslateTransform();
                // The accent pill is a 3-pixel bar that starts invisible. Its RenderTransform is
                // pillShift, so it is positioned by changing that transform rather than through
                // layout.
                pill = new Border { Width = 3, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Opacity = 0, RenderTransform = pillShift };
                pill.SetResourceReference(Border.BackgroundProperty, "Accent");
                host = new Grid(); nav = new StackPanel();
                // nav and pill share one Grid cell, so the pill is drawn over the tab list,
                // anchored top-left, and can slide along it.
                navHost = new Grid { Margin = new Thickness(12, 0, 12, 12), Children = { nav, pill } };
                // Tag holds the translated hint text for the search box. Any text change reruns
                // the search.
                search = new TextBox { Height = 36, Margin = new Thickness(12, 16, 12, 10), VerticalContentAlignment = VerticalAlignment.Center, Tag = owner.TranslateUi("Поиск настроек") };
                search.TextChanged += OnSearchTextChanged;
                results = new StackPanel { Margin = new Thickness(36, 30, 36, 28), MaxWidth = 780, HorizontalAlignment = HorizontalAlignment.Left };
                // The results view starts collapsed and is added to host first. Search only makes
                // it visible and hides the page views.
                resultsScroll = new ScrollViewer { Content = results, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };
                host.Children.Add(resultsScroll);
                // The order of these eight registrations fixes the page indexes, with the
                // shortcuts page registered last. Show's final page choice and the F1 and
                // «Клавиши» routes rely on that order. Each page gets a header panel, and its
                // build method is handed to Lazy.
                look = PageHeader("\uE790", "Оформление", "Тема, цвет акцента, язык и панели окна."); Lazy(BuildAppearancePage);
                edit = PageHeader("\uE70F", "Письмо", "Подсказки, автоформат, орфография и лист."); Lazy(BuildWritingPage);
                focus = PageHeader("\uE890", "Фокус", "Режим фокуса, цель сессии и передышки."); Lazy(BuildFocusPage);
                timing = PageHeader("\uE916", "Хронометраж", "Как считается время сцен этого проекта."); Lazy(BuildTimingPage);
                files = PageHeader("\uE8B7", "Файлы", "Новые проекты, автосохранение и восстановление."); Lazy(BuildFilesPage);
                accountPage = PageHeader("\uE77B", "Аккаунт", "Вход, облако и тариф."); Lazy(BuildAccountPage);
                guard = PageHeader("\uE72E", "Безопасность", "Защита сценария, автоблокировка и обновления."); Lazy(BuildSafetyPage);
                keys = PageHeader("\uE765", "Клавиши", "Сочетания клавиш ValvoLor."); Lazy(BuildShortcutsPage);

                // The footer status text starts empty.
                savedNote = owner.UiText("", 12, true);
                savedNote.VerticalAlignment = VerticalAlignment.Center;
                var footer = new DockPanel { Margin = new Thickness(36, 10, 24, 14) };
                // IsCancel makes Esc press this button while the dialog is open, so Esc goes
                // through the same OnCloseClick path as a mouse click.
                var close = new Button { Content = owner.TranslateUi("Закрыть"), Height = 36, MinWidth = 110, IsCancel = true };
                close.Click += OnCloseClick;
                // DockPanel places the docked children in order. Close is docked right first and
                // so is outermost. The optional install button docks right next, to its left.
                // savedNote is added last and fills the remaining width.
                DockPanel.SetDock(close, Dock.Right); footer.Children.Add(close);
                // The install button appears only when an update is stored on the owner and
                // UpdateService.IsNewer accepts it. Otherwise the footer holds only the note and
                // Close.
                if (owner._availableUpdate is { } update && UpdateService.IsNewer(update))
                {
                    var install = new Button { Content = "ValvoLor " + update.Version + "…", Height = 36, Margin = new Thickness(0, 0, 8, 0), Style = (Style)owner.FindResource("PrimaryButton") };
                    install.Click += OnUpdateClick;
                    DockPanel.SetDock(install, Dock.Right); footer.Children.Add(install);
                }
                footer.Children.Add(savedNote);
                // The 250-pixel sidebar docks search at the top. The navigation scroller below it
                // takes the remaining height.
                var side = new DockPanel { Width = 250 };
                side.SetResourceReference(Panel.BackgroundProperty, "SurfaceAlt");
                DockPanel.SetDock(search, Dock.Top); side.Children.Add(search);
                side.Children.Add(new ScrollViewer { Content = navHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                var body = new DockPanel();
                // The footer must be docked before host is added, so that host, as the last child,
                // fills what is left of the body.
                DockPanel.SetDock(footer, Dock.Bottom); body.Children.Add(footer); body.Children.Add(host);
                var root = new DockPanel();
                DockPanel.SetDock(side, Dock.Left); root.Children.Add(side); root.Children.Add(body);
                window.Content = root;
                // The key handler is attached to the window with PreviewKeyDown, so Ctrl+F reaches
                // the search box even when a control inside a page has focus.
                window.PreviewKeyDown += OnSearchPreviewKeyDown;
                window.Loaded += OnLoaded;
                window.SizeChanged += OnSizeChanged;
                // Choosing the start page: showKeys or a negative page opens the last page, and
                // any other value is capped at the last index. With eight pages, page 3 opens
                // index 3, page 20 opens 7, and page -1 opens 7. The page is chosen before the
                // window is shown; the pill is placed later, in OnLoaded.
                ShowPage(showKeys || page < 0 ? pages.Count - 1 : Math.Min(page, pages.Count - 1));
                // ShowDialog blocks until the window closes. Every setting callback therefore runs
                // while this call is still on the stack.
                window.ShowDialog();
            }

            // --- Writing -------------------------------------------------
            internal void BuildWritingPage()
            {
                // SettingsGroup receives the page's header panel and returns the section panel
                // that the rows below are added to.
                var editSection = SettingsGroup(edit, "Ввод сценария");
                // Turning suggestions on or off also calls CloseHeadingHints, so a hint list
                // opened under the old value is not left on screen.
                SettingsCheck(editSection, "Подсказки ИНТ./НАТ., мест, героев и ремарок",
                    "Tab или Enter принимает подсказку, Ctrl+Пробел открывает список.",
                    owner._settings.HeadingSuggestions, v => { owner._settings.HeadingSuggestions = v; owner.CloseHeadingHints(); });
                SettingsCheck(editSection, "Автоформат: тип блока, тире и «ёлочки»",
                    "«--» становится «—», прямые кавычки — «ёлочками», ремарка получает скобки.",
                    owner._settings.AutoFormat, v => owner._settings.AutoFormat = v);
                SettingsCheck(editSection, "Умный Enter",
                    "Заголовок → действие → персонаж → диалог; новые герои добавляются сами.",
                    owner._settings.SmartEnter, v => owner._settings.SmartEnter = v);

                var fixSection = SettingsGroup(edit, "Язык");
                // The two menu items are checked for null before their check marks are synced with
                // the new value.
                SettingsCheck(fixSection, "Исправлять опечатки при вводе",
                    "Перестановки букв, жи/ши, ча/ща и строчная буква в начале предложения.",
                    owner._settings.AutoCorrect, v =>
                    {
                        owner._settings.AutoCorrect = v;
                        if (owner.AutoCorrectMenuItem != null) owner.AutoCorrectMenuItem.IsChecked = v;
                        if (owner.FullscreenAutoCorrectMenuItem != null) owner.FullscreenAutoCorrectMenuItem.IsChecked = v;
                    });
                SettingsCheck(fixSection, "Проверка орфографии Windows",
                    "Подчёркивает слова, которых нет в словаре Windows.",
                    owner._settings.SpellCheck, v =>
                    {
                        // The Windows spell checker on ScriptEditor is switched along with the
                        // stored flag, so the change takes effect without a restart.
                        owner._settings.SpellCheck = v;
                        SpellCheck.SetIsEnabled(owner.ScriptEditor, v);
                    });

                var layoutSection = SettingsGroup(edit, "Страница");
                SettingsCheck(layoutSection, "Вписывать страницу по ширине окна", null,
                    owner._settings.AutoFitEditor, v =>
                    {
                        // Only turning fitting on queues a refit. Turning it off keeps the current
                        // zoom until the scale row below changes it.
                        owner._settings.AutoFitEditor = v;
                        if (v) owner.QueueEditorFit();
                    });
                // The row shows zoom as a rounded percentage limited to 45–150, and the callback
                // converts back. For example, _zoom 0.875 displays as 88 (Math.Round rounds the
                // midpoint to even), and choosing 120 calls SetZoom(1.2).
                SettingsNumber(layoutSection, "Масштаб листа", "Когда вписывание выключено.", Math.Round(owner._zoom * 100), 45, 150, "%",
                    v => owner.SetZoom(v / 100d), "0");
                SettingsCheck(layoutSection, "Обновлять открытый предпросмотр", "После паузы в наборе.",
                    owner._settings.PreviewAutoRefresh, v => owner._settings.PreviewAutoRefresh = v);
                // The word goal is stored as an integer, allowing 50 to 100 000. UpdateStats is
                // called at once so the status bar reflects the new goal.
                SettingsNumber(layoutSection, "Цель проекта", "Полоска в строке состояния.", owner._settings.WordGoal, 50, 100_000, "слов",
                    v => { owner._settings.WordGoal = (int)v; owner.UpdateStats(); }, "0");
            }

            // --- Focus ---------------------------------------------------
            internal void BuildFocusPage()
            {
                var focusSection = SettingsGroup(focus, "Режим фокуса");
                SettingsCheck(focusSection, "Режим фокуса",
                    "Строка набора в центре, остальной текст приглушён. Ctrl+Shift+T.",
                    owner._settings.Typewriter, v => owner.ApplyTypewriterMode(v, false));
                SettingsCheck(focusSection, "Звук печатной машинки", "Только в режиме фокуса.",
                    owner._settings.TypewriterSound, v =>
                    {
                        // After the sound setting changes, UpdateTypewriterSoundButtonState is
                        // called to sync the matching button.
                        owner._settings.TypewriterSound = v;
                        owner.UpdateTypewriterSoundButtonState();
                    });

                // The combo index maps straight to this array. A stored value not in the list,
                // such as 400, gives IndexOf -1, which becomes 0 («Без цели»). The stored value
                // changes only when the user picks an item.
                var goals = new[] { 0, 150, 300, 500, 750, 1000 };
                SettingsCombo(focusSection, "Цель сессии",
                    "ValvoLor отметит, когда цель выполнена.",
                    goals.Select(g => g == 0 ? "Без цели" : $"{g} слов").ToArray(),
                    Math.Max(0, Array.IndexOf(goals, owner._settings.FocusGoalWords)),
                    i => owner._settings.FocusGoalWords = goals[i], 200);

                var body = SettingsGroup(focus, "Передышка");
                SettingsCheck(body, "Предлагать передышку после 50 минут работы",
                    "Тихое предложение внизу листа: минута дыхания или «позже».",
                    owner._settings.BreakReminders, v => owner._settings.BreakReminders = v);
                // The stored pattern index is clamped so an out-of-range value still selects an
                // existing item, for example 9 with three patterns shows the third.
                SettingsCombo(body, "Ритм дыхания", null, BreathPatterns.Select(p => p.Label).ToArray(),
                    Math.Clamp(owner._settings.MeditationPattern, 0, BreathPatterns.Length - 1),
                    i => owner._settings.MeditationPattern = i, 240);
                // Same lookup as the session goal: a MeditationMinutes value other than 1, 3 or 5
                // displays as the first choice.
                var meditationChoices = new[] { 1, 3, 5 };
                SettingsCombo(body, "Длительность медитации", null,
                    meditationChoices.Select(m => $"{m} мин").ToArray(),
                    Math.Max(0, Array.IndexOf(meditationChoices, owner._settings.MeditationMinutes)),
                    i => owner._settings.MeditationMinutes = meditationChoices[i], 200);
                // The settings dialog is closed before ShowMeditation is called.
                SettingsButton(body, "Режим медитации", "Ctrl+Shift+M в любой момент.", "Начать", () =>
                { window.Close(); owner.ShowMeditation(null); }, false);
            }

            // --- Timing --------------------------------------------------
            internal void BuildTimingPage()
            {
                var timingSection = SettingsGroup(timing, "Расчёт времени");
                SettingsCheck(timingSection, "Считать время сцен по тексту",
                    "Ручное время сцены всегда главнее.",
                    owner._project.Timing.Automatic, v => UpdateTiming(t => { var copy = CloneTiming(t); copy.Automatic = v; return copy; }));
                SettingsNumber(timingSection, "Темп диалога", null, owner._project.Timing.DialogueWordsPerMinute, 60, 300, "слов/мин",
                    v => UpdateTiming(t => { var copy = CloneTiming(t); copy.DialogueWordsPerMinute = (int)v; return copy; }), "0");
                SettingsNumber(timingSection, "Темп действия", null, owner._project.Timing.ActionWordsPerMinute, 60, 360, "слов/мин",
                    v => UpdateTiming(t => { var copy = CloneTiming(t); copy.ActionWordsPerMinute = (int)v; return copy; }), "0");
                // The cue pause is the only fractional timing value. It ranges over 0–5 seconds
                // and is shown with one decimal.
                SettingsNumber(timingSection, "Пауза на смену реплики", null, owner._project.Timing.PausePerCueSeconds, 0, 5, "с",
                    v => UpdateTiming(t => { var copy = CloneTiming(t); copy.PausePerCueSeconds = v; return copy; }), "0.0");
                var timingNote = owner.UiText("Сцену можно растянуть или сжать прямо на таймлайне либо задать время в инспекторе. «По тексту» возвращает расчёт.", 12, true, false);
                timingNote.TextWrapping = TextWrapping.Wrap;
                timingNote.Margin = new Thickness(2, 12, 0, 0);
                // The explanatory note is added to the page panel itself, below the section,
                // rather than to the section.
                timing.Children.Add(timingNote);
            }

            /// <summary>
            /// Applies one project timing change so it can be undone and is redrawn. The order of
            /// steps matters: CaptureCurrent and RecordHistory run before the new preferences
            /// replace the old, so the history entry holds the state from before the edit. The
            /// project is then marked dirty and live timing is recomputed.
            /// </summary>
            internal void UpdateTiming(Func<TimingPreferences, TimingPreferences> change)
            {
                owner.CaptureCurrent();
                owner.RecordHistory();
                owner._project.Timing = change(owner._project.Timing);
                owner.MarkDirty(true);
                owner.RefreshLiveTiming();
                // The stored render revision is cleared to -1 just before RenderTimeline, so the
                // redraw reflects the new timing.
                owner._timelineRenderRevision = -1L;
                owner.RenderTimeline();
            }

            // --- Files ---------------------------------------------------
            internal void BuildFilesPage()
            {
                var projectsSection = SettingsGroup(files, "Новые проекты");
                // The default author is saved only when the box loses keyboard focus, trimmed, at
                // most 160 characters. Typing alone does not change the setting.
                var authorBox = new TextBox { Width = 240, Height = 36, Text = owner._settings.DefaultAuthor, MaxLength = 160 };
                authorBox.LostKeyboardFocus += (_, _) => owner._settings.DefaultAuthor = authorBox.Text.Trim();
                SettingsRow(projectsSection, "Автор по умолчанию", "Подставляется в титульную страницу.", authorBox, false);
                // Any stored paper size other than exactly "Letter" shows as A4. Picking an item
                // writes back only "Letter" or "A4".
                SettingsCombo(projectsSection, "Формат бумаги", null, new[] { "A4", "Letter" },
                    owner._settings.DefaultPaperSize == "Letter" ? 1 : 0,
                    i => owner._settings.DefaultPaperSize = i == 1 ? "Letter" : "A4", 120);

                var saveSection = SettingsGroup(files, "Сохранение");
                SettingsCheck(saveSection, "Автосохранение",
                    "После первого сохранения (Ctrl+S): по таймеру, при переходе в другую программу, перед сном и выключением компьютера.",
                    owner._settings.AutoSave, v => owner._settings.AutoSave = v);
                // The new interval, 30 to 900 seconds, is applied to the running autosave timer as
                // well as stored, so the change takes effect without a restart.
                SettingsNumber(saveSection, "Интервал автосохранения", null, owner._settings.AutoSaveSeconds, 30, 900, "с",
                    v => { owner._settings.AutoSaveSeconds = (int)v; owner._autosaveTimer.Interval = TimeSpan.FromSeconds(v); }, "0");
                // Same as autosave: the recovery timer interval is updated at once, within 10–300
                // seconds.
                SettingsNumber(saveSection, "Снимок восстановления", "На случай сбоя — не чаще этого интервала.", owner._settings.RecoverySeconds, 10, 300, "с",
                    v => { owner._settings.RecoverySeconds = (int)v; owner._recoveryTimer.Interval = TimeSpan.FromSeconds(v); }, "0");
            }

            // --- Account -------------------------------------------------
            internal void BuildAccountPage()
            {
                var accountSection = SettingsGroup(accountPage, "Мой аккаунт");
                var accountBody = new ContentControl { Focusable = false };
                var cloudBody = new ContentControl { Focusable = false };
                // One AccountSection fills both content controls, the account card and the cloud
                // card, when Rebuild runs.
                new AccountSection { accountBody = accountBody, cloudBody = cloudBody, scope = this }.Rebuild();
                var card = new Border { Child = accountBody, Padding = new Thickness(18, 16, 18, 16) };
                accountSection.Children.Add(card);
                // These two cards are registered in rows by hand, under the page index in
                // building, with keyword strings that search matches against.
                rows.Add(new SettingRow(building, "Аккаунт", "Вход Google Apple выйти", card));
                // A section with an empty title holds the cloud card as a separate block under the
                // account section.
                var cloudSection = SettingsGroup(accountPage, "");
                var cloudCardBorder = new Border { Child = cloudBody, Padding = new Thickness(18, 16, 18, 16) };
                cloudSection.Children.Add(cloudCardBorder);
                rows.Add(new SettingRow(building, "Облако", "облако копии проекты другой компьютер версии место", cloudCardBorder));
                SettingsButton(accountSection, "Мой аккаунт",
                    "Фото или анимированная аватарка, имя, подписка, компьютеры, удаление аккаунта.",
                    "Открыть…", () => owner.ShowAccountWindow(), false);
                var planSection = SettingsGroup(accountPage, "");
                // The plan title and the project and export lines are read once, when the page is
                // built, and are not refreshed while the window stays open.
                SettingsButton(planSection, Usage.IsPro ? "ValvoLor Pro" : "Бесплатная версия",
                    $"{owner.ProjectsLine()} · {owner.ExportsLine()}",
                    "Тариф и лимиты…", () => owner.ShowPlanWindow(), false);
            }

            // --- Safety --------------------------------------------------
            internal void BuildSafetyPage()
            {
                var guardSection = SettingsGroup(guard, "Защита от случайного изменения");
                SettingsButton(guardSection, "Защита сценария", "Пароль и шифрование, «только чтение», водяной знак при экспорте.",
                    "Открыть…", () => owner.ShowProtectionWindow(), false);
                var lockChoices = new[] { 0, 5, 10, 15, 30 };
                SettingsCombo(guardSection, "Автоблокировка экрана",
                    "Для сценариев с паролем: после паузы и при блокировке Windows (Win+L).",
                    lockChoices.Select(m => m == 0 ? "Выкл." : $"{m} мин").ToArray(),
                    Math.Max(0, Array.IndexOf(lockChoices, owner._settings.AutoLockMinutes)),
                    i => owner._settings.AutoLockMinutes = lockChoices[i], 200);
                // The text depends on Integrity.State: Ok and Modified have their own wording, and
                // every other state gets the neutral "unchanged" text.
                var integrity = owner.UiText(
                    Integrity.State switch
                    {
                        IntegrityState.Ok => "Подпись программы в порядке.",
                        IntegrityState.Modified => "Файлы программы изменены после установки — переустановите с downloads.example, если не меняли их сами.",
                        _ => "Файлы программы не изменены после установки.",
                    },
                    12, Integrity.State != IntegrityState.Modified, false);
                if (Integrity.State == IntegrityState.Modified)
                    integrity.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
                integrity.TextWrapping = TextWrapping.Wrap;
                SettingsRow(guardSection, "Проверка файлов", null, integrity, true);

                var updatesSection = SettingsGroup(guard, "Обновления");
                SettingsCheck(updatesSection, "Проверять обновления при запуске",
                    "Не чаще раза в день, без всплывающих окон — только значок вверху окна.",
                    owner._settings.AutoCheckUpdates, v => owner._settings.AutoCheckUpdates = v);
                // The last check time is formatted with the ru-RU culture as day, month name and
                // 24-hour time. When no check has been recorded, the description is null.
                var lastCheck = owner._settings.LastUpdateCheck is { } checkedAt
                    ? owner.TranslateUi("Последняя проверка", false) + ": " + checkedAt.ToString("d MMMM, HH:mm", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))
                    : null;
                // ToString(3) shows the major, minor and build numbers of the current version.
                SettingsButton(updatesSection, "Версия " + UpdateService.CurrentVersion.ToString(3), lastCheck,
                    "Проверить сейчас", () =>
                    {
                        // The settings dialog is closed before the update window opens, and the
                        // stored _availableUpdate is passed along.
                        window.Close();
                        owner.ShowUpdateWindow(owner._availableUpdate);
                    }, false);
            }

            // --- Shortcuts -----------------------------------------------
            internal void BuildShortcutsPage()
            {
                (string Group, (string Keys, string Action)[] Items)[] shortcuts =
                [
                    ("Файл и команды", new[]
                    {
                        ("Ctrl + K", "Палитра команд: найти любое действие"),
                        ("Ctrl + S / Ctrl + Shift + S", "Сохранить / сохранить как"),
                        ("Ctrl + N / Ctrl + O", "Новый проект / открыть"),
                        ("Ctrl + P / Ctrl + E", "Предпросмотр / экспорт"),
                        ("Ctrl + F / Ctrl + H", "Поиск / поиск и замена"),
                        ("Ctrl + Z / Ctrl + Y", "Отменить / повторить"),
                    }),
                    ("Текст сценария", new[]
                    {
                        ("Ctrl + 1 … 7", "Тип текущего блока"),
                        ("Tab / Shift + Tab", "Следующий / предыдущий тип блока"),
                        ("Enter / Shift + Enter", "Новый блок по правилам / перенос строки"),
                        ("Ctrl + Пробел", "Подсказки для блока"),
                        ("Alt + ↑ / Alt + ↓", "Переместить абзац"),
                        ("Ctrl + Shift + F", "Автоформат сцены"),
                    }),
                    ("Сцены и таймлайн", new[]
                    {
                        ("Ctrl + Enter", "Новая сцена после текущей"),
                        ("F6 / Shift + F6", "Следующая / предыдущая сцена"),
                        ("Ctrl + Alt + ↑ / ↓", "Переместить сцену"),
                        ("Ctrl + G / F2", "Переход к сцене / закладка"),
                        ("Пробел на таймлайне", "Воспроизведение"),
                    }),
                    ("Фокус, защита, отчёты", new[]
                    {
                        ("Ctrl + Shift + T", "Режим фокуса"),
                        ("F11 / Esc", "Полный экран / выход"),
                        ("Ctrl + Shift + M", "Режим медитации"),
                        ("Ctrl + Shift + L", "Заблокировать экран"),
                        ("Ctrl + Shift + R", "Отчёт за рабочий день"),
                    }),
                ];
                // Each tuple group becomes a section on the shortcuts page, and each key
                // combination a row. The list is fixed text, and the rows have no callbacks.
                foreach (var (group, items) in shortcuts)
                {
                    var groupPanel = SettingsGroup(keys, group);
                    foreach (var (shortcutKeys, action) in items)
                    {
                        // The badge takes its background and border brushes by resource reference,
                        // so it follows theme changes.
                        var badge = new Border
                        {
                            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 4, 10, 4), BorderThickness = new Thickness(1),
                        };
                        badge.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
                        badge.SetResourceReference(Border.BorderBrushProperty, "Line");
                        var keysText = new TextBlock
                        {
                            Text = shortcutKeys, FontSize = 12, FontFamily = new FontFamily("Consolas, Segoe UI"), FontWeight = FontWeights.SemiBold,
                        };
                        keysText.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
                        badge.Child = keysText;
                        // The action text is the row title and the badge is the row's control.
                        SettingsRow(groupPanel, action, null, badge, false);
                    }
                }
            }

            // --- Search --------------------------------------------------
            internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
            {
                // Search uses trimmed text. Clearing it returns to the page last selected, or to
                // the first page when none has been (current -1).
                string q = search.Text.Trim();
                if (q.Length == 0) { ShowPage(Math.Max(0, current)); return; }
                // BuildAll runs before filtering so rows from pages that were never opened are
                // also searchable.
                BuildAll();
                // All page views are hidden and the results view is shown. The selected page in
                // current is not changed, so clearing the search can return to it.
                foreach (ScrollViewer pageView in pages) pageView.Visibility = Visibility.Collapsed;
                resultsScroll.Visibility = Visibility.Visible;
                results.Children.Clear();
                var heading = owner.UiText(owner.TranslateUi("Поиск", false) + ": «" + q + "»", 20, false, true);
                heading.Margin = new Thickness(0, 0, 0, 12); results.Children.Add(heading);
                // Matching is done by SearchQuery.RowMatches over rows in registration order,
                // keeping at most the first 40 hits.
                var hits = rows.Where(new SearchQuery { q = q, scope = this }.RowMatches).Take(40).ToList();
                // When nothing matches, a hint with example words is shown under the heading.
                if (hits.Count == 0) results.Children.Add(owner.UiText("Ничего не нашлось. Попробуйте другое слово — например «тема», «звук» или «пароль».", 13, true, false));
                foreach (var row in hits)
                {
                    var label = new StackPanel();
                    label.Children.Add(owner.UiText(owner.TranslateUi(row.Title, false), 13.5, false, true));
                    // The second line of each hit shows the title of the page it belongs to,
                    // looked up in pageTitles by row.Page.
                    label.Children.Add(owner.UiText(owner.TranslateUi(pageTitles[row.Page], false), 12, true, false));
                    var button = new Button
                    {
                        Content = label,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 6), BorderThickness = new Thickness(1),
                    };
                    button.SetResourceReference(Control.BackgroundProperty, "Surface");
                    button.SetResourceReference(Control.BorderBrushProperty, "Line");
                    // Clicking a hit calls ShowPage with the row's page index.
                    button.Click += (_, _) => ShowPage(row.Page);
                    results.Children.Add(button);
                }
            }

            internal void OnSearchPreviewKeyDown(object sender, KeyEventArgs e)
            {
                // Only Ctrl+F with no other modifier is handled. Shift or Alt combinations pass
                // through. Selecting all text lets the next keystroke replace the previous query.
                if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { search.Focus(); search.SelectAll(); e.Handled = true; }
            }

            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                // RestoreFixedPaint runs first when the window loads.
                RestoreFixedPaint();
                // Placing the pill is posted at Loaded priority rather than done here, so it runs
                // after the dispatcher has finished layout and the navigation tabs have positions.
                owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ShowCurrentPage));
            }

            internal void ShowCurrentPage()
            {
                // As elsewhere, current -1 is treated as page 0. The false argument is the same as
                // the one passed on resize.
                MovePill(Math.Max(0, current), false);
            }

            internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Resizing can move the tabs, so the pill is placed again for the same page.
                MovePill(Math.Max(0, current), false);
            }
        }
    }
}
