using Microsoft.Win32;
using System;
using System.Linq;
using ValvoLor.Authoring;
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
        private sealed partial class gp
        {
            // --- Writing -------------------------------------------------
            internal void BuildWritingPage()
            {
                var editSection = bww(edit, "Ввод сценария");
                bwy(editSection, "Подсказки ИНТ./НАТ., мест, героев и ремарок",
                    "Tab или Enter принимает подсказку, Ctrl+Пробел открывает список.",
                    bvf._settings.HeadingSuggestions, v => { bvf._settings.HeadingSuggestions = v; bvf.CloseHeadingHints(); });
                bwy(editSection, "Автоформат: тип блока, тире и «ёлочки»",
                    "«--» становится «—», прямые кавычки — «ёлочками», ремарка получает скобки.",
                    bvf._settings.AutoFormat, v => bvf._settings.AutoFormat = v);
                bwy(editSection, "Умный Enter",
                    "Заголовок → действие → персонаж → диалог; новые герои добавляются сами.",
                    bvf._settings.SmartEnter, v => bvf._settings.SmartEnter = v);

                var fixSection = bww(edit, "Язык");
                bwy(fixSection, "Исправлять опечатки при вводе",
                    "Перестановки букв, жи/ши, ча/ща и строчная буква в начале предложения.",
                    bvf._settings.AutoCorrect, v =>
                    {
                        bvf._settings.AutoCorrect = v;
                        if (bvf.AutoCorrectMenuItem != null) bvf.AutoCorrectMenuItem.IsChecked = v;
                        if (bvf.FullscreenAutoCorrectMenuItem != null) bvf.FullscreenAutoCorrectMenuItem.IsChecked = v;
                    });
                bwy(fixSection, "Проверка орфографии Windows",
                    "Подчёркивает слова, которых нет в словаре Windows.",
                    bvf._settings.SpellCheck, v =>
                    {
                        bvf._settings.SpellCheck = v;
                        SpellCheck.SetIsEnabled(bvf.ScriptEditor, v);
                    });

                var layoutSection = bww(edit, "Страница");
                bwy(layoutSection, "Вписывать страницу по ширине окна", null,
                    bvf._settings.AutoFitEditor, v =>
                    {
                        bvf._settings.AutoFitEditor = v;
                        if (v) bvf.QueueEditorFit();
                    });
                bxb(layoutSection, "Масштаб листа", "Когда вписывание выключено.", Math.Round(bvf._zoom * 100), 45, 150, "%",
                    v => bvf.SetZoom(v / 100d), "0");
                bwy(layoutSection, "Обновлять открытый предпросмотр", "После паузы в наборе.",
                    bvf._settings.PreviewAutoRefresh, v => bvf._settings.PreviewAutoRefresh = v);
                bxb(layoutSection, "Цель проекта", "Полоска в строке состояния.", bvf._settings.WordGoal, 50, 100_000, "слов",
                    v => { bvf._settings.WordGoal = (int)v; bvf.UpdateStats(); }, "0");
            }

            // --- Focus ---------------------------------------------------
            internal void BuildFocusPage()
            {
                var focusSection = bww(focus, "Режим фокуса");
                bwy(focusSection, "Режим фокуса",
                    "Строка набора в центре, остальной текст приглушён. Ctrl+Shift+T.",
                    bvf._settings.Typewriter, v => bvf.ApplyTypewriterMode(v, false));
                bwy(focusSection, "Звук печатной машинки", "Только в режиме фокуса.",
                    bvf._settings.TypewriterSound, v =>
                    {
                        bvf._settings.TypewriterSound = v;
                        bvf.UpdateTypewriterSoundButtonState();
                    });

                var goals = new[] { 0, 150, 300, 500, 750, 1000 };
                bwz(focusSection, "Цель сессии",
                    "ValvoLor отметит, когда цель выполнена.",
                    goals.Select(g => g == 0 ? "Без цели" : $"{g} слов").ToArray(),
                    Math.Max(0, Array.IndexOf(goals, bvf._settings.FocusGoalWords)),
                    i => bvf._settings.FocusGoalWords = goals[i], 200);

                var body = bww(focus, TipRest);
                bwy(body, "Предлагать передышку после 50 минут работы",
                    "Тихое предложение внизу листа: минута дыхания или «позже».",
                    bvf._settings.BreakReminders, v => bvf._settings.BreakReminders = v);
                bwz(body, "Ритм дыхания", null, BreathPatterns.Select(p => p.Label).ToArray(),
                    Math.Clamp(bvf._settings.MeditationPattern, 0, BreathPatterns.Length - 1),
                    i => bvf._settings.MeditationPattern = i, 240);
                var meditationChoices = new[] { 1, 3, 5 };
                bwz(body, "Длительность медитации", null,
                    meditationChoices.Select(m => $"{m} мин").ToArray(),
                    Math.Max(0, Array.IndexOf(meditationChoices, bvf._settings.MeditationMinutes)),
                    i => bvf._settings.MeditationMinutes = meditationChoices[i], 200);
                bxc(body, "Режим медитации", "Ctrl+Shift+M в любой момент.", "Начать", () =>
                { window.Close(); bvf.ShowMeditation(null); }, false);
            }

            // --- Timing --------------------------------------------------
            internal void BuildTimingPage()
            {
                var timingSection = bww(timing, "Расчёт времени");
                bwy(timingSection, "Считать время сцен по тексту",
                    "Ручное время сцены всегда главнее.",
                    bvf._project.Timing.Automatic, v => UpdateTiming(t => { var copy = Clone(t); copy.Automatic = v; return copy; }));
                bxb(timingSection, "Темп диалога", null, bvf._project.Timing.DialogueWordsPerMinute, FocusIdleSeconds, BreakResetIdleSeconds, "слов/мин",
                    v => UpdateTiming(t => { var copy = Clone(t); copy.DialogueWordsPerMinute = (int)v; return copy; }), "0");
                bxb(timingSection, "Темп действия", null, bvf._project.Timing.ActionWordsPerMinute, FocusIdleSeconds, 360, "слов/мин",
                    v => UpdateTiming(t => { var copy = Clone(t); copy.ActionWordsPerMinute = (int)v; return copy; }), "0");
                bxb(timingSection, "Пауза на смену реплики", null, bvf._project.Timing.PausePerCueSeconds, 0, 5, "с",
                    v => UpdateTiming(t => { var copy = Clone(t); copy.PausePerCueSeconds = v; return copy; }), "0.0");
                var stubTiming = bvf.UiText("Сцену можно растянуть или сжать прямо на таймлайне либо задать время в инспекторе. «По тексту» возвращает расчёт.", 12, true, false);
                stubTiming.TextWrapping = TextWrapping.Wrap;
                stubTiming.Margin = new Thickness(2, 12, 0, 0);
                timing.Children.Add(stubTiming);
            }

            internal void UpdateTiming(Func<TimingPreferences, TimingPreferences> change)
            {
                bvf.CaptureCurrent();
                bvf.RecordHistory();
                bvf._project.Timing = change(bvf._project.Timing);
                bvf.MarkDirty(true);
                bvf.RefreshLiveTiming();
                bvf._timelineRenderRevision = -1L;
                bvf.RenderTimeline();
            }

            // --- Files ---------------------------------------------------
            internal void BuildFilesPage()
            {
                var projectsSection = bww(files, "Новые проекты");
                var authorBox = new TextBox { Width = 240, Height = 36, Text = bvf._settings.DefaultAuthor, MaxLength = 160 };
                authorBox.LostKeyboardFocus += (_, _) => bvf._settings.DefaultAuthor = authorBox.Text.Trim();
                bwx(projectsSection, "Автор по умолчанию", "Подставляется в титульную страницу.", authorBox, false);
                bwz(projectsSection, "Формат бумаги", null, new[] { "A4", "Letter" },
                    bvf._settings.DefaultPaperSize == "Letter" ? 1 : 0,
                    i => bvf._settings.DefaultPaperSize = i == 1 ? "Letter" : "A4", 120);

                var saveSection = bww(files, "Сохранение");
                bwy(saveSection, "Автосохранение",
                    "После первого сохранения (Ctrl+S): по таймеру, при переходе в другую программу, перед сном и выключением компьютера.",
                    bvf._settings.AutoSave, v => bvf._settings.AutoSave = v);
                bxb(saveSection, "Интервал автосохранения", null, bvf._settings.AutoSaveSeconds, 30, 900, "с",
                    v => { bvf._settings.AutoSaveSeconds = (int)v; bvf._autosaveTimer.Interval = TimeSpan.FromSeconds(v); }, "0");
                bxb(saveSection, "Снимок восстановления", "На случай сбоя — не чаще этого интервала.", bvf._settings.RecoverySeconds, 10, BreakResetIdleSeconds, "с",
                    v => { bvf._settings.RecoverySeconds = (int)v; bvf._recoveryTimer.Interval = TimeSpan.FromSeconds(v); }, "0");
            }

            // --- Account -------------------------------------------------
            internal void BuildAccountPage()
            {
                var accountSection = bww(accountPage, "Мой аккаунт");
                var accountBody = new ContentControl { Focusable = false };
                var cloudBody = new ContentControl { Focusable = false };
                RefreshAccountCard(accountBody, cloudBody);
                var card = new Border { Child = accountBody, Padding = new Thickness(18, 16, 18, 16) };
                accountSection.Children.Add(card);
                rows.Add(new SettingRow(pages.Count - 1, "Аккаунт", "Вход Google Apple выйти", card));
                var cloudSection = bww(accountPage, "");
                var cloudCardBorder = new Border { Child = cloudBody, Padding = new Thickness(18, 16, 18, 16) };
                cloudSection.Children.Add(cloudCardBorder);
                rows.Add(new SettingRow(pages.Count - 1, "Облако", "облако копии проекты другой компьютер версии место", cloudCardBorder));
                bxc(accountSection, "Мой аккаунт",
                    "Фото или анимированная аватарка, имя, подписка, компьютеры, удаление аккаунта.",
                    "Открыть…", () => bvf.ShowAccountWindow(), false);
                var planSection = bww(accountPage, "");
                bxc(planSection, Usage.IsPro ? "ValvoLor Pro" : "Бесплатная версия",
                    $"{bvf.ProjectsLine()} · {bvf.ExportsLine()}",
                    "Тариф и лимиты…", () => bvf.ShowPlanWindow(), false);
            }

            // --- Safety --------------------------------------------------
            internal void BuildSafetyPage()
            {
                var guardSection = bww(guard, "Защита от случайного изменения");
                bxc(guardSection, "Защита сценария", "Пароль и шифрование, «только чтение», водяной знак при экспорте.",
                    "Открыть…", () => bvf.ShowProtectionWindow(), false);
                var lockChoices = new[] { 0, 5, 10, 15, 30 };
                bwz(guardSection, "Автоблокировка экрана",
                    "Для сценариев с паролем: после паузы и при блокировке Windows (Win+L).",
                    lockChoices.Select(m => m == 0 ? "Выкл." : $"{m} мин").ToArray(),
                    Math.Max(0, Array.IndexOf(lockChoices, bvf._settings.AutoLockMinutes)),
                    i => bvf._settings.AutoLockMinutes = lockChoices[i], 200);
                var integrity = bvf.UiText(
                    Integrity.State switch
                    {
                        IntegrityState.Intact => "Подпись программы в порядке.",
                        IntegrityState.Modified => "Файлы программы изменены после установки — переустановите с downloads.example, если не меняли их сами.",
                        _ => "Файлы программы не изменены после установки.",
                    },
                    12, Integrity.State != IntegrityState.Modified, false);
                if (Integrity.State == IntegrityState.Modified)
                    integrity.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
                integrity.TextWrapping = TextWrapping.Wrap;
                bwx(guardSection, "Проверка файлов", null, integrity, true);

                var updatesSection = bww(guard, "Обновления");
                bwy(updatesSection, "Проверять обновления при запуске",
                    "Не чаще раза в день, без всплывающих окон — только значок вверху окна.",
                    bvf._settings.AutoCheckUpdates, v => bvf._settings.AutoCheckUpdates = v);
                var lastCheck = bvf._settings.LastUpdateCheck is { } checkedAt
                    ? bvf.TranslateUi("Последняя проверка", false) + ": " + checkedAt.ToString("d MMMM, HH:mm", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))
                    : null;
                bxc(updatesSection, "Версия " + UpdateService.CurrentVersion.ToString(3), lastCheck,
                    "Проверить сейчас", () =>
                    {
                        window.Close();
                        bvf.ShowUpdateWindow(bvf._availableUpdate);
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
                foreach (var (group, items) in shortcuts)
                {
                    var groupPanel = bww(keys, group);
                    foreach (var (shortcutKeys, action) in items)
                    {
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
                        bwx(groupPanel, action, null, badge, false);
                    }
                }
            }

            // --- Search --------------------------------------------------
            internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
            {
                string q = search.Text.Trim();
                if (q.Length == 0) { bwu(Math.Max(0, current)); return; }
                bwr();
                foreach (ScrollViewer pageView in pages) pageView.Visibility = Visibility.Collapsed;
                resultsScroll.Visibility = Visibility.Visible;
                results.Children.Clear();
                var heading = bvf.UiText(bvf.TranslateUi("Поиск", false) + ": «" + q + "»", 20, false, true);
                heading.Margin = new Thickness(0, 0, 0, 12); results.Children.Add(heading);
                var hits = rows.Where(r => Matches(r, q)).Take(40).ToList();
                if (hits.Count == 0) results.Children.Add(bvf.UiText("Ничего не нашлось. Попробуйте другое слово — например «тема», «звук» или «пароль».", 13, true, false));
                foreach (var row in hits)
                {
                    var label = new StackPanel();
                    label.Children.Add(bvf.UiText(bvf.TranslateUi(row.Title, false), 13.5, false, true));
                    label.Children.Add(bvf.UiText(bvf.TranslateUi(pageTitles[row.Page], false), 12, true, false));
                    var button = new Button
                    {
                        Content = label,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 6), BorderThickness = new Thickness(1),
                    };
                    button.SetResourceReference(Control.BackgroundProperty, "Surface");
                    button.SetResourceReference(Control.BorderBrushProperty, "Line");
                    button.Click += (_, _) => bwu(row.Page);
                    results.Children.Add(button);
                }
            }

            internal void OnSearchPreviewKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { search.Focus(); search.SelectAll(); e.Handled = true; }
            }

            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                bwp();
                bvf.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ShowCurrentPage));
            }

            internal void ShowCurrentPage()
            {
                bws(Math.Max(0, current), false);
            }

            internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
            {
                bws(Math.Max(0, current), false);
            }
        }
    }
}
