/*
 * Builds the AI analysis page inside AIHost and rebuilds it from scratch whenever its state
 * changes. RenderAIAnalysis is the entry point. It reads the run, error, selection and quota
 * fields plus the project's kept AI results. It then hands off to AiResultView and AiFindingCard
 * to show one kept result, or to AiPlan when there are none, and always ends with AiFacts. Click
 * handlers (result chips, hiding the error, deleting a result) change a field and call
 * RenderAIAnalysis again. LoadAiUsageAsync fetches the monthly quota in the background and
 * re-renders when it arrives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace ValvoLor;

public partial class MainWindow : Window
{
    // The AI section: plan and monthly quota, the actions, the analysis under way, an error, then the kept results
    // (one at a time) or what the AI looks at, and the quick facts that need no AI. Running it stays behind
    // sign-in, Pro and the server quota (RunAiAsync).
    private void RenderAIAnalysis()
    {
        // Everything is rebuilt on each call. _aiElapsed is reset so it never points at a text
        // block from an earlier build; it is set again below only while a run is shown.
        AIHost.Children.Clear();
        _aiElapsed = null;
        var signedIn = Account.SignedIn;
        // Fire-and-forget quota fetch. After a successful fetch, _aiUsage is no longer null, so
        // the re-render it triggers does not start another fetch. After a failure it stays null,
        // so the next render tries again.
        if (signedIn && Usage.IsPro && _aiUsage is null) _ = LoadAiUsageAsync();
        var hero = new StackPanel();
        var title = UiText(TranslateUi("ИИ-анализ"), 26, bold: true);
        title.Foreground = Brushes.White;
        title.Margin = new Thickness(0, 0, 0, 12);
        hero.Children.Add(title);
        // The message is chosen in order: signed out, not Pro, quota not known yet (_aiLeft below
        // zero), then "left / limit", e.g. 7 / 20. The flag passed to Callout is true only for a
        // signed-in Pro user with more than zero runs left, so 0 / 20 gives false.
        var usage = Callout(!signedIn ? TranslateUi("Войдите, чтобы ИИ прочитал сценарий.")
            : !Usage.IsPro ? TranslateUi("ИИ-анализ входит в ValvoLor Pro: 20 разборов сценария в месяц.")
            : _aiLeft < 0 ? TranslateUi("Проверяем, сколько разборов осталось…")
            : TranslateUi("Осталось разборов в этом месяце:") + " " + _aiLeft + " / " + _aiLimit, signedIn && Usage.IsPro && _aiLeft > 0);
        usage.HorizontalAlignment = HorizontalAlignment.Left;
        hero.Children.Add(usage);
        // idle is true only when no run is in progress. All three analysis buttons are always
        // added; which one is primary is set by the second argument.
        var actions = new AiActions { owner = this, idle = _aiRunning is null, white = new SolidColorBrush(Colors.White), buttons = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) } };
        actions.AddButton(TranslateUi("Разобрать сценарий"), true, actions.RunScript);
        actions.AddButton(TranslateUi("Разобрать эту сцену"), false, actions.RunScene);
        actions.AddButton(TranslateUi("Логлайн и синопсис"), false, actions.RunPitch);
        // A fourth button appears only for signed-out or non-Pro users. Its label depends on
        // sign-in, but both labels call OnPlans with a fresh RoutedEventArgs.
        if (!signedIn || !Usage.IsPro) actions.AddButton(TranslateUi(signedIn ? "Тарифы Pro…" : "Войти"), false, () => actions.OnPlans(this, new RoutedEventArgs()));
        hero.Children.Add(actions.buttons);
        AIHost.Children.Add(new Border
        {
            Child = hero, Padding = new Thickness(28, 24, 28, 18), CornerRadius = new CornerRadius(18), Margin = new Thickness(0, 0, 0, 18),
            Background = new LinearGradientBrush(Color.FromRgb(63, 62, 184), Color.FromRgb(124, 92, 230), 20),
        });
        // The progress card appears only while a run is in progress. Its elapsed line is the only
        // element of the page kept in a field, _aiElapsed, so it can be reached after this method
        // returns.
        if (_aiRunning is not null)
        {
            var running = new StackPanel();
            running.Children.Add(UiText(_aiRunningLabel, 15, bold: true));
            _aiElapsed = UiText(AiElapsedText(), 12.5, muted: true);
            _aiElapsed.Margin = new Thickness(0, 4, 0, 0);
            running.Children.Add(_aiElapsed);
            running.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 12, 0, 0) });
            AIHost.Children.Add(UiCard(running, 18));
        }
        // The error card sits above the results and stays across rebuilds until its hide button
        // clears _aiError.
        if (_aiError is not null) AIHost.Children.Add(AiErrorCard(_aiError));
        var results = _project.AiResults;
        if (results.Count == 0) AiPlan();
        else
        {
            // The selection falls back to the first result when nothing is chosen or the chosen
            // result is no longer in the list. For example, after a delete sets _aiShown to null,
            // results[0] is shown.
            var shown = _aiShown is not null && results.Contains(_aiShown) ? _aiShown : results[0];
            var picker = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (var result in results)
            {
                // Each chip captures its own result. A click stores it in _aiShown and rebuilds,
                // so the new selection gets the accent colours.
                var chip = new Button { Content = AiResultName(result), Padding = new Thickness(12, 4, 12, 5), Margin = new Thickness(0, 0, 8, 6), BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
                chip.SetResourceReference(Control.BackgroundProperty, result == shown ? "AccentSoft" : "SurfaceAlt");
                chip.SetResourceReference(Control.ForegroundProperty, result == shown ? "Accent" : "PrimaryText");
                chip.Click += (_, _) => { _aiShown = result; RenderAIAnalysis(); };
                picker.Children.Add(chip);
            }
            // Chips are built for every result, but the picker is added only when there are at
            // least two results to choose between.
            if (results.Count > 1) AIHost.Children.Add(picker);
            AIHost.Children.Add(AiResultView(shown));
        }
        // The local facts are appended last on every render, whether kept results or the plan were
        // shown above.
        AiFacts();
    }

    // "Весь сценарий · 12 мая, 14:30", "Сцена 07 · …", "Питч · …".
    private string AiResultName(AiResult result) =>
        (result.Kind switch
        {
            AiKind.Scene => TranslateUi("Сцена") + " " + (_project.Scenes.FirstOrDefault(s => s.Id == result.SceneId)?.Number ?? "—"),
            AiKind.Pitch => TranslateUi("Питч"),
            _ => TranslateUi("Весь сценарий"),
        }) + " · " + result.CreatedAt.ToString("d MMMM, HH:mm", Culture);

    private string AiElapsedText()
    {
        // Minutes come from TotalMinutes, so there is no hours field. For example, 75 seconds
        // gives "1:15" and 3725 seconds gives "62:05".
        var elapsed = DateTime.Now - _aiStarted;
        return TranslateUi("Прошло") + " " + ((int)elapsed.TotalMinutes) + ":" + elapsed.Seconds.ToString("00") + " · " + TranslateUi("можно продолжать писать — результат появится здесь.");
    }

    /// <summary>
    /// The hide button is docked right and added before the message. As the last child, the message
    /// fills the remaining width and wraps there.
    /// </summary>
    private Border AiErrorCard(string message)
    {
        var panel = new DockPanel();
        var hide = new Button { Content = TranslateUi("Скрыть"), Padding = new Thickness(10, 3, 10, 3), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Top };
        hide.SetResourceReference(Control.ForegroundProperty, "Accent");
        hide.Click += (_, _) => { _aiError = null; RenderAIAnalysis(); };
        DockPanel.SetDock(hide, Dock.Right);
        panel.Children.Add(hide);
        var text = UiText(message, 13);
        text.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        text.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(text);
        var border = UiCard(panel, 16);
        border.Margin = new Thickness(0, 0, 0, 18);
        return border;
    }

    private UIElement AiResultView(AiResult result)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        var head = new DockPanel { Margin = new Thickness(2, 0, 0, 10) };
        var delete = new Button { Content = TranslateUi("Удалить результат"), Padding = new Thickness(10, 3, 10, 3), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
        delete.SetResourceReference(Control.ForegroundProperty, "Muted");
        // Deletion asks for confirmation first. On Yes it removes the result from the project,
        // clears _aiShown so the selection falls back to the first remaining result, and marks the
        // project dirty so the removal is saved.
        delete.Click += (_, _) =>
        {
            if (ShowModernDialog("Удалить результат", "Удалить этот результат ИИ-анализа из проекта?",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, "Удалить", "Отмена") != MessageBoxResult.Yes)
            {
                return;
            }

            _project.AiResults.Remove(result);
            _aiShown = null;
            MarkDirty();
            RenderAIAnalysis();
        };
        DockPanel.SetDock(delete, Dock.Right);
        head.Children.Add(delete);
        var name = UiText(AiResultName(result), 20, bold: true);
        name.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
        head.Children.Add(name);
        stack.Children.Add(head);
        // A pitch result returns early, so no summary, strengths or findings are drawn for it.
        // Logline and synopsis cards always appear, even when empty; tagline and genre appear only
        // when non-empty.
        if (result.Kind == AiKind.Pitch)
        {
            stack.Children.Add(AiTextCard("Логлайн", result.Logline, 17));
            if (result.Tagline.Length > 0)
            {
                stack.Children.Add(AiTextCard("Слоган", result.Tagline, 14));
            }

            if (result.Genre.Length > 0)
            {
                stack.Children.Add(AiTextCard("Жанр", result.Genre, 14));
            }

            stack.Children.Add(AiTextCard("Синопсис", result.Synopsis, 14));
            // Non-empty fields are joined with blank lines. With an empty tagline, the copied text
            // is logline, genre and synopsis separated by "\n\n".
            var copyAll = UiButton(TranslateUi("Скопировать всё"), () => AiCopy(string.Join("\n\n", new[] { result.Logline, result.Tagline, result.Genre, result.Synopsis }.Where(x => x.Length > 0))), primary: false);
            copyAll.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(copyAll);
            return stack;
        }

        if (result.Kind == AiKind.Scene)
        {
            // The scene is looked up by id when the view is built. If it has been deleted, the
            // button shows a deleted label and is disabled, and the click lambda also checks for
            // null.
            var scene = _project.Scenes.FirstOrDefault(s => s.Id == result.SceneId);
            var open = UiButton(scene is not null ? TranslateUi("Открыть сцену") + " " + scene.Number + " · " + scene.Title : TranslateUi("Эта сцена удалена"), () => { if (scene is not null) AiOpenScene(scene); }, primary: false);
            open.IsEnabled = scene is not null;
            open.HorizontalAlignment = HorizontalAlignment.Left;
            open.Margin = new Thickness(0, 0, 0, 12);
            stack.Children.Add(open);
        }

        // The summary is left out when empty. MaxWidth keeps long paragraphs to a readable line
        // length on wide windows.
        if (result.Summary.Length > 0)
        {
            var text = UiText(result.Summary, 15);
            text.TextWrapping = TextWrapping.Wrap;
            text.LineHeight = 23;
            text.MaxWidth = 820;
            text.HorizontalAlignment = HorizontalAlignment.Left;
            text.Margin = new Thickness(2, 0, 0, 14);
            stack.Children.Add(text);
        }

        // The strengths card is built only when the list has items. Each item gets an icon row
        // with the mark docked left and the text wrapping beside it.
        if (result.Strengths.Count > 0)
        {
            var strengths = new StackPanel();
            strengths.Children.Add(UiText(TranslateUi("Что уже работает"), 14, bold: true));
            foreach (var item in result.Strengths)
            {
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                var mark = new TextBlock { Text = "\uE73E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12, Margin = new Thickness(0, 3, 10, 0), VerticalAlignment = VerticalAlignment.Top };
                mark.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                DockPanel.SetDock(mark, Dock.Left);
                row.Children.Add(mark);
                var text = UiText(item, 13);
                text.TextWrapping = TextWrapping.Wrap;
                row.Children.Add(text);
                strengths.Children.Add(row);
            }

            stack.Children.Add(UiCard(strengths, 16));
        }

        // Findings are grouped by each AiTopics entry, in AiTopics order. A trailing catch-all
        // entry with an empty topic collects findings whose Topic matches no AiTopics Key, so
        // unknown topics are still shown. Topics with no findings get no heading.
        foreach (var (topic, label, icon) in AiTopics.Concat(new[] { ("", "Другое", "\uE946") }))
        {
            // Where selects one group at a time, so findings keep their original order inside each
            // topic.
            var group = result.Findings.Where(f => topic.Length > 0 ? f.Topic == topic : !AiTopics.Any(t => t.Key == f.Topic)).ToList();
            if (group.Count == 0)
            {
                continue;
            }

            var head2 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(2, 12, 0, 8) };
            var mark = new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            mark.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            head2.Children.Add(mark);
            head2.Children.Add(UiText(TranslateUi(label), 15, bold: true));
            stack.Children.Add(head2);
            foreach (var finding in group)
            {
                stack.Children.Add(AiFindingCard(result, finding));
            }
        }

        // Cut marks a result whose AI answer hit the length limit. Only a note is added; the
        // findings that did arrive are shown as usual.
        if (result.Cut)
        {
            var note = UiText(TranslateUi("ИИ упёрся в предел длины ответа — замечаний могло быть больше."), 12, muted: true);
            note.Margin = new Thickness(2, 6, 0, 0);
            stack.Children.Add(note);
        }

        return stack;
    }

    private Border AiFindingCard(AiResult result, AiFinding finding)
    {
        var stack = new StackPanel();
        var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The priority string is mapped to a chip label and colour resources. "high" and "low" are
        // matched exactly; any other value, null included, gets the middle label.
        var (label, background, foreground) = finding.Priority switch
        {
            "high" => ("Важно", "AccentSoft", "Accent"),
            "low" => ("Мелочь", "Line", "Muted"),
            _ => ("Стоит посмотреть", "Line", "PrimaryText"),
        };
        var priority = Chip(TranslateUi(label), background, foreground);
        priority.Margin = new Thickness(0, 0, 10, 0);
        titleRow.Children.Add(priority);
        var title = UiText(finding.Title, 13.5, bold: true);
        title.TextWrapping = TextWrapping.Wrap;
        title.VerticalAlignment = VerticalAlignment.Center;
        titleRow.Children.Add(title);
        stack.Children.Add(titleRow);
        var detail = UiText(finding.Detail, 13, muted: true);
        detail.TextWrapping = TextWrapping.Wrap;
        detail.LineHeight = 20;
        detail.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(detail);
        // A quote that is empty or only whitespace is skipped. Existing «», » or " marks are
        // stripped before guillemets are added, so "\"Беги\"" shows as «Беги» rather than doubled
        // quotes.
        if (finding.Quote.Trim().Length > 0)
        {
            var quoteBorder = new Border { BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 2, 0, 2), Margin = new Thickness(0, 8, 0, 0) };
            quoteBorder.SetResourceReference(Border.BorderBrushProperty, "Accent");
            var quote = UiText("«" + finding.Quote.Trim().Trim('«', '»', '"') + "»", 12.5);
            quote.FontStyle = FontStyles.Italic;
            quote.TextWrapping = TextWrapping.Wrap;
            quoteBorder.Child = quote;
            stack.Children.Add(quoteBorder);
        }

        // Scene links are drawn only for whole-script results, and at most eight per finding. Each
        // number is mapped through result.SceneAt to a scene id and then looked up in the current
        // project.
        if (result.Kind == AiKind.Script && finding.Scenes.Count > 0)
        {
            var links = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var number in finding.Scenes.Take(8))
            {
                var id = result.SceneAt(number);
                // A number that maps to no id, or to a scene no longer in the project, yields a
                // disabled button. That button shows the raw number with a deleted label.
                var scene = id is null ? null : _project.Scenes.FirstOrDefault(s => s.Id == id);
                var link = new Button
                {
                    Content = scene is not null ? TranslateUi("Сцена") + " " + scene.Number + " · " + AiShort(scene.Title) : TranslateUi("Сцена") + " " + number + " — " + TranslateUi("удалена"),
                    IsEnabled = scene is not null,
                    Padding = new Thickness(10, 3, 10, 4),
                    Margin = new Thickness(0, 0, 8, 4),
                    FontSize = 12,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                link.SetResourceReference(Control.BackgroundProperty, "AccentSoft");
                link.SetResourceReference(Control.ForegroundProperty, "Accent");
                // The click handler is attached only for scenes that still exist, matching
                // IsEnabled above.
                if (scene is not null)
                {
                    link.Click += (_, _) => AiOpenScene(scene);
                }
                links.Children.Add(link);
            }

            stack.Children.Add(links);
        }

        var card = UiCard(stack, 14);
        card.Margin = new Thickness(0, 0, 0, 8);
        return card;
    }

    private static string AiShort(string text)
    {
        // Titles up to 32 characters are kept as they are. Longer ones are cut to 31 characters,
        // trailing spaces are trimmed and an ellipsis is added. A 40-character title becomes at
        // most 32 characters.
        return text.Length <= 32 ? text : text[..31].TrimEnd() + "…";
    }

    /// <summary>
    /// The title is translated, but the body text is shown as given. The read-only TextBox lets the
    /// user select part of the text, while the copy button copies the text as captured when the
    /// card was built.
    /// </summary>
    private Border AiTextCard(string title, string text, double size)
    {
        var stack = new StackPanel();
        var header = new DockPanel();
        var copy = new Button { Content = TranslateUi("Скопировать"), Padding = new Thickness(10, 2, 10, 3), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
        copy.SetResourceReference(Control.ForegroundProperty, "Accent");
        copy.Click += (_, _) => AiCopy(text);
        DockPanel.SetDock(copy, Dock.Right);
        header.Children.Add(copy);
        var name = UiText(TranslateUi(title), 12.5, muted: true, bold: true);
        name.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(name);
        stack.Children.Add(header);
        var body = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = size,
            Padding = new Thickness(0),
            Margin = new Thickness(-2, 6, 0, 0),
        };
        body.SetResourceReference(Control.ForegroundProperty, "PrimaryText");
        stack.Children.Add(body);
        var border = UiCard(stack, 16);
        border.Margin = new Thickness(0, 0, 0, 10);
        return border;
    }

    /// <summary>
    /// Clipboard.SetText can throw when the clipboard is held by another process. Any failure is
    /// reported on the save-state line instead of being raised.
    /// </summary>
    private void AiCopy(string text)
    {
        try
        {
            Clipboard.SetText(text);
            SetSaveState(TranslateUi("Скопировано"), pulse: true);
        }
        catch (Exception)
        {
            SetSaveState(TranslateUi("Не удалось скопировать — попробуйте ещё раз"), pulse: true);
        }
    }

    /// <summary>
    /// The scene is selected before switching to the editor, so the editor opens on it.
    /// </summary>
    private void AiOpenScene(SceneData scene)
    {
        SelectScene(scene);
        Navigate("Editor");
    }

    private void AiFacts()
    {
        // The local analyzer runs on the project at every render, so these facts follow unsaved
        // edits without any AI call.
        var analysis = LocalScriptAnalyzer.Analyze(_project);
        var facts = analysis.Facts;
        var caption = UiText(TranslateUi("Уже видно без ИИ"), 16, bold: true);
        caption.Margin = new Thickness(2, 14, 0, 10);
        AIHost.Children.Add(caption);
        var grid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 8) };
        // This local helper adds one value-and-caption card to the four-column grid captured from
        // the enclosing method.
        void Fact(string value, string label)
        {
            var stack = new StackPanel();
            var number = UiText(value, 22, bold: true);
            number.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
            stack.Children.Add(number);
            var text = UiText(TranslateUi(label), 12, muted: true);
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(0, 2, 0, 0);
            stack.Children.Add(text);
            var card = UiCard(stack, 16);
            card.Margin = new Thickness(0, 0, 10, 10);
            grid.Children.Add(card);
        }

        Fact(facts.Scenes.ToString(), "сцен");
        Fact(RuntimeEstimate.Clock(facts.Seconds), "экранного времени");
        // P0 rounds to a whole percent in the current culture's format. For example, a share of
        // 0.427 shows as about 43%.
        Fact(facts.DialogueShare.ToString("P0"), "текста — диалоги");
        Fact(facts.Speakers.ToString(), "героев с репликами");
        AIHost.Children.Add(grid);
        // Local findings are added straight to AIHost below the grid, one card each. Their titles
        // are translated, but their details are shown as given.
        foreach (var finding in analysis.Findings)
        {
            var stack = new StackPanel();
            stack.Children.Add(UiText(TranslateUi(finding.Title), 13.5, bold: true));
            var detail = UiText(finding.Detail, 12.5, muted: true);
            detail.TextWrapping = TextWrapping.Wrap;
            detail.Margin = new Thickness(0, 3, 0, 0);
            stack.Children.Add(detail);
            var card = UiCard(stack, 14);
            card.Margin = new Thickness(0, 0, 10, 8);
            AIHost.Children.Add(card);
        }
    }

    /// <summary>
    /// Shown only when the project has no kept results. Six fixed cards in three columns make two
    /// rows describing what the AI checks.
    /// </summary>
    private void AiPlan()
    {
        var caption = UiText(TranslateUi("Что смотрит ИИ"), 16, bold: true);
        caption.Margin = new Thickness(2, 18, 0, 10);
        AIHost.Children.Add(caption);
        var grid = new UniformGrid { Columns = 3 };
        foreach (var (icon, title, detail) in new[]
        {
            ("\uE8A1", "Структура и акты", "Где поворотные точки, не затянут ли первый акт, хватает ли места финалу."),
            ("\uE916", "Темп", "Длинные сцены подряд, провисания и места, где история стоит на месте."),
            ("\uE716", "Герои и их цели", "Чего хочет каждый, что ему мешает и меняется ли он к концу."),
            ("\uE8BD", "Голоса в диалогах", "Говорят ли герои по-разному или одним голосом автора."),
            ("\uE9D5", "Логика и ляпы", "Предметы и знания, которые появляются из ниоткуда, ошибки во времени суток."),
            ("\uE8A5", "Логлайн и синопсис", "Короткое описание истории для питча и заявки."),
        })
        {
            var stack = new StackPanel();
            var mark = new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 18 };
            mark.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            stack.Children.Add(mark);
            var head = UiText(TranslateUi(title), 13.5, bold: true);
            head.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(head);
            var text = UiText(TranslateUi(detail), 12.5, muted: true);
            text.TextWrapping = TextWrapping.Wrap;
            text.LineHeight = 18;
            text.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(text);
            var card = UiCard(stack, 16);
            card.Margin = new Thickness(0, 0, 10, 10);
            grid.Children.Add(card);
        }

        AIHost.Children.Add(grid);
    }

    /// <summary>
    /// Renders can call this repeatedly while a request is pending. _aiUsageLoading stops
    /// overlapping requests, and finally clears it even when the request fails.
    /// </summary>
    private async Task LoadAiUsageAsync()
    {
        if (_aiUsageLoading)
        {
            return;
        }

        _aiUsageLoading = true;
        try
        {
            // Uses CancellationToken.None, so leaving the page does not cancel the request.
            var usage = await AiClient.UsageAsync(CancellationToken.None);
            _aiUsage = usage;
            _aiLeft = usage.Left;
            _aiLimit = usage.Limit;
            // The page is re-rendered only if the AI view is still open and no run is in progress.
            // Otherwise the new quota values just wait in the fields for the next render.
            if (_view == "AI" && !_aiRunning.HasValue)
            {
                RenderAIAnalysis();
            }
        }
        catch (Exception ex) when (ex is AiException or HttpRequestException or TaskCanceledException)
        {
        }
        finally
        {
            _aiUsageLoading = false;
        }
    }
}
