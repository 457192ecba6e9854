/*
 * Builds several small tool windows for the main window and the helper objects behind them: a
 * breathing exercise window, a day-by-day report viewer, AI action buttons, a title page form,
 * preview toolbar controls and a sign-in dialog. Each helper is a plain object that holds its
 * owner MainWindow and the controls it changes, and its methods are attached directly as event
 * handlers, so per-window state lives in that object and not in captured locals. Most helpers
 * write back into the owner's fields, settings or project, then call owner methods to refresh or
 * persist.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ValvoLor;

public partial class MainWindow : Window
{
    private sealed partial class MeditationSession
    {
        /// <summary>
        /// The window this session belongs to. All settings, translation and focus calls go through
        /// it.
        /// </summary>
        public MainWindow owner;
        /// <summary>
        /// Measures time since the last Restart. Both the breathing phase and the countdown are
        /// derived from its Elapsed value.
        /// </summary>
        public System.Diagnostics.Stopwatch clock;
        /// <summary>
        /// Index into BreathPatterns. ShowMeditation clamps it to a valid index, and PatternOption
        /// only sets indices taken from the same array.
        /// </summary>
        public int pattern;
        /// <summary>
        /// Session length. The duration buttons offer 1, 3 or 5, but a value passed to
        /// ShowMeditation or read from settings is used as it is.
        /// </summary>
        public int minutes;

        /// <summary>
        /// Runs when the window closes. It must unhook OnFrame, because CompositionTarget.Rendering
        /// is a static event: otherwise it would keep the session alive and keep running frames for
        /// a closed window.
        /// </summary>
        internal void OnClosed(object sender, EventArgs e)
        {
            CompositionTarget.Rendering -= OnFrame;
            clock.Stop();
            // Both owner counters are reset to zero after a session ends.
            owner._activeWritingSeconds = 0d;
            owner._breakSnoozedUntil = 0L;
            // Saving here persists any pattern or length chosen during the session, because the
            // option handlers only assign the settings and do not save them.
            owner._settings.Save();
            owner.Activate();
            // Keyboard focus goes back to the script editor only when the owner is showing the
            // editor view.
            if (owner._view == "Editor")
                owner.ScriptEditor.Focus();
        }

        public ScaleTransform scale;
        public TextBlock word;
        public TextBlock hint;
        public TextBlock left;
        public WrapPanel patterns;
        public WrapPanel durations;

        // One frame: where the breath is inside the pattern's cycle; the circle grows on the inhale and shrinks on the exhale.
        internal void OnFrame(object? sender, EventArgs e)
        {
            // Example: 3 minutes with 100.4 s elapsed gives 180 - 100.4 = 79.6 s left.
            var remaining = minutes * 60 - clock.Elapsed.TotalSeconds;
            // The session has run out. The handler unhooks itself so frames stop, shows the
            // finished message, and returns the circle to its resting scale of 0.6.
            if (remaining <= 0)
            {
                CompositionTarget.Rendering -= OnFrame;
                clock.Stop();
                word.Text = owner.TranslateUi("Готово. Можно возвращаться к тексту.");
                left.Text = "";
                scale.ScaleX = scale.ScaleY = 0.6;
                return;
            }
            // t is the position inside one breathing cycle, whose length is the sum of the step
            // durations. For example, steps of 4, 7 and 8 s make a 19 s cycle, and 25 s elapsed
            // gives t = 6.
            var steps = BreathPatterns[pattern].Steps;
            var t = clock.Elapsed.TotalSeconds % steps.Sum(s => s.Seconds);
            // Every cycle starts from the resting scale 0.6, and size carries the scale reached at
            // the end of each earlier step.
            var size = 0.6;
            foreach (var step in steps)
            {
                // Motion above zero grows the circle to full scale 1.0, below zero shrinks it to
                // 0.6, and zero holds whatever size the previous step ended on.
                var to = step.Motion > 0 ? 1.0 : step.Motion < 0 ? 0.6 : size;
                // Found the step that contains t. Only this step is drawn, and the loop stops.
                if (t < step.Seconds)
                {
                    // Cosine easing: k runs from 0 at the start of the step, through 0.5 at the
                    // midpoint, to 1 at the end, moving slowly at both ends.
                    var k = (1 - Math.Cos(Math.PI * t / step.Seconds)) / 2;
                    // Example: a 4 s inhale from 0.6 with t = 2 gives k = 0.5 and a scale of 0.6 +
                    // 0.4 × 0.5 = 0.8.
                    scale.ScaleX = scale.ScaleY = size + (to - size) * k;
                    word.Text = owner.TranslateUi(step.Word);
                    break;
                }
                // t is not inside this step. Its duration is subtracted, and its end size becomes
                // the start size of the next step.
                t -= step.Seconds;
                size = to;
            }
            // Shown as m:ss, with both parts truncated. 79.6 s left shows as "1:19".
            left.Text = $"{(int)remaining / 60}:{(int)remaining % 60:00}";
        }

        // A new pattern or length starts the session over.
        internal void Restart()
        {
            // Also repaints the option buttons, so the highlighted pattern and length always match
            // the session fields.
            hint.Text = owner.TranslateUi(BreathPatterns[pattern].Hint);
            foreach (var button in patterns.Children.OfType<Button>().Concat(durations.Children.OfType<Button>()))
            {
                // Each button's Tag holds its value. It is compared with the pattern index in the
                // pattern row and with the minutes in the duration row. A length that is not 1, 3
                // or 5 leaves no duration button highlighted.
                var on = (int)button.Tag == (button.Parent == patterns ? pattern : minutes);
                button.SetResourceReference(Control.BackgroundProperty, on ? "AccentSoft" : "SurfaceAlt");
                button.SetResourceReference(Control.ForegroundProperty, on ? "Accent" : "PrimaryText");
            }
            // Removing the handler before adding it keeps exactly one subscription. Removing a
            // handler that is not attached does nothing, while a second += would run OnFrame twice
            // per frame. This also resumes frames after the end-of-session handler unhooked them.
            CompositionTarget.Rendering -= OnFrame;
            CompositionTarget.Rendering += OnFrame;
            // Resets elapsed time to zero, so both the breathing cycle and the countdown begin
            // again.
            clock.Restart();
        }
    }

    // Передышка (Ctrl+Shift+M, напоминание о перерыве): дыхание по кругу 1, 3 или 5 минут.
    private void ShowMeditation(int? minutes = null)
    {
        // Opens the breathing window. A given minutes value overrides the saved length; otherwise
        // the saved setting is used.
        HideBreakToast();
        NoteWorkday("meditation");
        var window = NewToolWindow("Передышка", 460, 600);
        // The saved pattern index is clamped, so a stale or out-of-range setting still picks a
        // valid pattern. The circle starts at the resting scale 0.6.
        var session = new MeditationSession
        {
            owner = this, clock = new System.Diagnostics.Stopwatch(),
            pattern = Math.Clamp(_settings.MeditationPattern, 0, BreathPatterns.Length - 1),
            minutes = minutes ?? _settings.MeditationMinutes,
            scale = new ScaleTransform(0.6, 0.6), word = UiText("", 22, bold: true), hint = UiText("", 12.5, true),
            left = UiText("", 13, true), patterns = new WrapPanel(), durations = new WrapPanel(),
        };
        var panel = new StackPanel { Margin = new Thickness(28, 22, 28, 24) };
        session.hint.TextAlignment = TextAlignment.Center;
        // The ellipse is scaled around its centre by the session's transform. At 0.6 the 220-unit
        // circle is drawn 132 units wide.
        var circle = new System.Windows.Shapes.Ellipse { Width = 220, Height = 220, StrokeThickness = 2, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = session.scale };
        circle.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "AccentSoft");
        circle.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Accent");
        panel.Children.Add(session.hint);
        // A render transform does not change layout, so the fixed 250-high grid keeps room for the
        // circle at full size and nothing below it moves while it breathes.
        panel.Children.Add(new Grid { Height = 250, Margin = new Thickness(0, 10, 0, 10), Children = { circle } });
        foreach (var text in new[] { session.word, session.left })
        {
            text.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(text);
        }
        // Adds one option button to a row. Tag stores the value that Restart compares when it
        // highlights the selected button.
        void Option(WrapPanel row, string label, int value, RoutedEventHandler click)
        {
            var button = new Button { Content = TranslateUi(label), Tag = value, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 6), BorderThickness = new Thickness(0) };
            button.Click += click;
            row.Children.Add(button);
        }
        for (var i = 0; i < BreathPatterns.Length; i++)
            Option(session.patterns, BreathPatterns[i].Label, i, new PatternOption { pattern = i, session = session }.OnClick);
        foreach (var m in new[] { 1, 3, 5 })
            Option(session.durations, m + " мин", m, new DurationOption { minutes = m, session = session }.OnClick);
        foreach (var row in new[] { session.patterns, session.durations })
        {
            row.HorizontalAlignment = HorizontalAlignment.Center;
            row.Margin = new Thickness(0, 14, 0, 0);
            panel.Children.Add(row);
        }
        window.Content = panel;
        // Closed is hooked before Restart starts the frame handler, so the subscription is always
        // removed when the window closes. The window is shown without blocking the main window.
        window.Closed += session.OnClosed;
        session.Restart();
        window.Show();
    }

    /// <summary>
    /// Click handler for one breathing pattern button. It holds the index it selects and the
    /// session it changes.
    /// </summary>
    private sealed class PatternOption
    {
        public int pattern;
        public MeditationSession session;

        /// <summary>
        /// Switches the pattern, records it in settings (saved when the window closes) and starts
        /// the session over.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            session.pattern = pattern;
            session.owner._settings.MeditationPattern = pattern;
            session.Restart();
        }
    }

    /// <summary>
    /// Click handler for one session-length button. It holds the length it selects and the session
    /// it changes.
    /// </summary>
    private sealed class DurationOption
    {
        public int minutes;
        public MeditationSession session;

        /// <summary>
        /// Sets the new length, records it in settings (saved when the window closes) and starts
        /// the session over, so the countdown starts again at the full length.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            session.minutes = minutes;
            session.owner._settings.MeditationMinutes = minutes;
            session.Restart();
        }
    }

    /// <summary>
    /// State for a report window that steps through days. data always holds the report of the day
    /// currently shown, which the save and print handlers use.
    /// </summary>
    private sealed class ReportViewer
    {
        public DateOnly day;
        public ReportData data;
        public MainWindow owner;
        public TextBlock dayTitle;
        public Button next;
        public Button today;
        public ScrollViewer scroll;
        public Window window;

        /// <summary>
        /// Loads and draws the report for one day, replacing the previous sheet in the scroll
        /// viewer. Every navigation handler goes through this method.
        /// </summary>
        internal void Show(DateOnly target, bool animate)
        {
            day = target;
            data = owner.LoadReport(day);
            dayTitle.Text = day.ToDateTime(TimeOnly.MinValue).ToString("dddd, d MMMM yyyy", ReportCulture);
            // Next and Today are enabled only for days before today, which keeps navigation from
            // moving past the current date.
            next.IsEnabled = day < DateOnly.FromDateTime(DateTime.Now);
            today.IsEnabled = next.IsEnabled;
            // The sheet is built at a width of 900 and centred with margins.
            Border sheet = owner.BuildReportSheet(data, 900d);
            sheet.Margin = new Thickness(28, 6, 28, 28);
            sheet.HorizontalAlignment = HorizontalAlignment.Center;
            scroll.Content = sheet;
            if (animate)
                owner.AnimateIn(sheet, 0, false);
        }

        internal void OnPrevious(object sender, RoutedEventArgs e) => Show(day.AddDays(-1), true);

        internal void OnNext(object sender, RoutedEventArgs e) => Show(day.AddDays(1), true);

        internal void OnToday(object sender, RoutedEventArgs e) => Show(DateOnly.FromDateTime(DateTime.Now), true);

        internal void OnSaveHtml(object sender, RoutedEventArgs e) => owner.SaveReportHtml(data, window);

        internal void OnPrint(object sender, RoutedEventArgs e) => owner.PrintReport(data);

        /// <summary>
        /// Keyboard navigation matches the buttons. Left always moves back one day. Right is
        /// allowed only while Next is enabled. Escape closes the window.
        /// </summary>
        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left)
            {
                Show(day.AddDays(-1), true);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Right && next.IsEnabled)
            {
                Show(day.AddDays(1), true);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                window.Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the same day again, reloading its data from the owner.
        /// </summary>
        internal void OnReload(object sender, RoutedEventArgs e) => Show(day, true);
    }

    /// <summary>
    /// Builds the buttons of an AI panel. idle sets whether newly added buttons start enabled, and
    /// white is the shared brush for primary backgrounds and secondary text.
    /// </summary>
    private sealed class AiActions
    {
        public bool idle;
        public SolidColorBrush white;
        public MainWindow owner;
        public WrapPanel buttons;

        /// <summary>
        /// Adds a styled button that runs action through the owner's RunSafely, with the button
        /// text passed along. A primary button is filled white with coloured text and no border;
        /// any other button is translucent white with white text and a thin border.
        /// </summary>
        internal Button AddButton(string text, bool primary, Action action)
        {
            var handler = new ActionButton { panel = this, text = text, action = action };
            var button = new Button
            {
                Content = text,
                Height = 40,
                Padding = new Thickness(18, 0, 18, 0),
                Margin = new Thickness(0, 0, 10, 8),
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(primary ? 0 : 1),
                IsEnabled = idle,
                Cursor = Cursors.Hand,
                Background = primary ? white : new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
                Foreground = primary ? new SolidColorBrush(Color.FromRgb(63, 62, 184)) : white,
                BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)),
            };
            button.Click += handler.OnClick;
            buttons.Children.Add(button);
            return button;
        }

        /// <summary>
        /// The three Run methods each start one kind of AI request on the owner.
        /// </summary>
        internal void RunScript() => owner.RunAiAsync(AiKind.Script);

        internal void RunScene() => owner.RunAiAsync(AiKind.Scene);

        internal void RunPitch() => owner.RunAiAsync(AiKind.Pitch);

        /// <summary>
        /// Signed-in users see the plan window. Anyone else is sent to the sign-in dialog first.
        /// </summary>
        internal void OnPlans(object sender, RoutedEventArgs e)
        {
            if (Account.SignedIn)
            {
                owner.ShowPlanWindow();
                return;
            }
            owner.ShowSignIn(false, false, false);
        }
    }

    /// <summary>
    /// Click handler for an AI panel button. It keeps the button's text and action so both reach
    /// RunSafely.
    /// </summary>
    private sealed class ActionButton
    {
        public string text;
        public Action action;
        public AiActions panel;

        internal void OnClick(object sender, RoutedEventArgs e) => panel.owner.RunSafely(text, action);
    }

    /// <summary>
    /// A half-open range of slot starts. With from = 9 and to = 12, starts 9, 10 and 11 match and
    /// 12 does not.
    /// </summary>
    private sealed class SlotRange
    {
        public int from;
        public int to;

        /// <summary>
        /// A slot also has to have Added greater than zero to count as inside the range.
        /// </summary>
        internal bool Contains(WorkSlot x) => x.Added > 0 && x.Start >= from && x.Start < to;
    }

    /// <summary>
    /// Opens the modal title page editor, unless the edit lock blocks it. form.form must exist
    /// before any AddField call, and each call appends below the previous one, so the order of
    /// these calls is the order on screen.
    /// </summary>
    private void TitlePage_Click(object sender, RoutedEventArgs e)
    {
        if (BlockedByEditLock()) return;
        var window = NewToolWindow("Титульный лист", 520, 720);
        var form = new TitlePageForm { owner = this, window = window, form = new StackPanel { Margin = new Thickness(26, 18, 26, 18) } };
        var page = _project.TitlePage;
        form.title = form.AddField(TranslateUi("Название"), _project.Title);
        form.enabled = new CheckBox { Content = TranslateUi("Печатать титульный лист"), IsChecked = page.Enabled, Margin = new Thickness(2, 14, 0, 0) };
        form.form.Children.Add(form.enabled);
        form.subtitle = form.AddField(TranslateUi("Подзаголовок"), page.Subtitle);
        form.author = form.AddField(TranslateUi("Автор"), page.Author);
        form.based = form.AddField(TranslateUi("По мотивам"), page.BasedOn);
        form.draft = form.AddField(TranslateUi("Редакция"), page.Draft);
        form.contact = form.AddField(TranslateUi("Контакты"), page.Contact, true);
        form.copyright = form.AddField(TranslateUi("Права"), page.Copyright);
        // Only A4 and Letter are offered. If the project holds any other paper size, nothing
        // starts selected and saving falls back to A4.
        form.paper = new ComboBox { ItemsSource = new[] { "A4", "Letter" }, SelectedItem = _project.PaperSize, Height = 36, Margin = new Thickness(0, 14, 0, 0) };
        form.form.Children.Add(form.paper);
        form.breaks = new CheckBox { Content = TranslateUi("Каждая сцена с новой страницы"), IsChecked = _project.ScenePageBreaks, Margin = new Thickness(2, 14, 0, 0) };
        form.form.Children.Add(form.breaks);
        // IsDefault lets Enter trigger Save while the dialog is open.
        var save = new Button { Content = TranslateUi("Сохранить"), Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, Style = (Style)FindResource("PrimaryButton") };
        save.Click += form.OnSave;
        form.form.Children.Add(save);
        window.Content = new ScrollViewer { Content = form.form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.ShowDialog();
    }

    /// <summary>
    /// Holds the controls of the title page dialog so OnSave can read them back into the project.
    /// </summary>
    private sealed class TitlePageForm
    {
        public StackPanel form;
        public MainWindow owner;
        public TextBox title;
        public CheckBox enabled;
        public TextBox subtitle;
        public TextBox author;
        public TextBox based;
        public TextBox draft;
        public TextBox contact;
        public TextBox copyright;
        public ComboBox paper;
        public CheckBox breaks;
        public Window window;

        /// <summary>
        /// Appends a caption and a text box to the form and returns the box. Multi-line fields
        /// allow line breaks, wrap, are 88 high and take up to 500 characters; single-line fields
        /// are 40 high and take up to 160.
        /// </summary>
        internal TextBox AddField(string label, string value, bool multiline = false)
        {
            form.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = owner.ThemeBrush("Muted"),
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(2, 11, 0, 5),
            });
            var box = new TextBox
            {
                Text = value,
                MaxLength = multiline ? 500 : 160,
                AcceptsReturn = multiline,
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Height = multiline ? 88 : 40,
                VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            };
            form.Children.Add(box);
            return box;
        }

        /// <summary>
        /// Rejects a blank or whitespace-only title and keeps the dialog open. Otherwise it applies
        /// every field to the project and closes.
        /// </summary>
        internal void OnSave(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(title.Text))
            {
                owner.Info("Введите название проекта.");
                return;
            }
            // Both calls run before any project field is changed.
            owner.CaptureCurrent();
            owner.RecordHistory();
            // Only the title is trimmed. The other fields are stored exactly as typed.
            owner._project.Title = title.Text.Trim();
            // A new TitlePageData replaces the old one entirely, so every field comes from the
            // form.
            owner._project.TitlePage = new TitlePageData
            {
                Enabled = enabled.IsChecked.GetValueOrDefault(),
                Subtitle = subtitle.Text,
                Author = author.Text,
                BasedOn = based.Text,
                Draft = draft.Text,
                Contact = contact.Text,
                Copyright = copyright.Text,
            };
            owner._project.PaperSize = paper.SelectedItem?.ToString() ?? "A4";
            owner._project.ScenePageBreaks = breaks.IsChecked.GetValueOrDefault();
            // The new title is shown both on the project title control and in the sidebar.
            owner.ProjectTitle.Content = owner.SidebarTitle.Text = owner._project.Title;
            owner.MarkDirty(true);
            window.Close();
            // After the dialog closes, the preview is refreshed through its click handler so it
            // shows the new title page and layout.
            owner.Preview_Click(owner, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Toolbar logic for the preview window. Most actions delegate to owner methods, and it also
    /// keeps the auto-refresh check box.
    /// </summary>
    private sealed class PreviewControls
    {
        public MainWindow owner;
        public WrapPanel controlsWrap;
        public CheckBox live;

        /// <summary>
        /// Wraps controls in a rounded, themed horizontal strip, so related buttons read as one
        /// group in the toolbar.
        /// </summary>
        internal Border Group(params UIElement[] items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var item in items)
                row.Children.Add(item);
            return new Border
            {
                Background = owner.ThemeBrush("SurfaceAlt"),
                BorderBrush = owner.ThemeBrush("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(0, 0, 8, 0),
                Child = row,
            };
        }

        /// <summary>
        /// Page steps go one page at a time and zoom steps by 10. The owner's methods receive the
        /// new values.
        /// </summary>
        internal void PreviousPage() => owner.GoToPreviewPage(owner._previewCurrentPage - 1);

        internal void NextPage() => owner.GoToPreviewPage(owner._previewCurrentPage + 1);

        internal void ZoomOut() => owner.SetPreviewZoom(owner._previewZoom - 10d);

        internal void ZoomIn() => owner.SetPreviewZoom(owner._previewZoom + 10d);

        internal void OnePage() => owner.SetPreviewSpreadMode(false);

        internal void TwoPages() => owner.SetPreviewSpreadMode(true);

        /// <summary>
        /// Adds a toolbar button that runs action on click. The primary button gets the
        /// PrimaryButton style and no right margin.
        /// </summary>
        internal Button AddButton(string label, Action action, bool primary = false)
        {
            var button = new Button
            {
                Content = label,
                Height = 33,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, primary ? 0 : 6, 0),
                FontSize = 12,
            };
            if (primary)
                button.Style = (Style)owner.FindResource("PrimaryButton");
            button.Click += (_, _) => action();
            controlsWrap.Children.Add(button);
            return button;
        }

        internal void Refresh() => owner.RefreshPreview(true);

        internal void TitlePage() => owner.TitlePage_Click(owner, new RoutedEventArgs());

        internal void Print() => owner.Print_Click(owner, new RoutedEventArgs());

        internal void ExportPdf() => owner.ExportPdf_Click(owner, new RoutedEventArgs());

        /// <summary>
        /// Zooms only when Ctrl is the only modifier held: up the wheel adds 10, down subtracts 10.
        /// The event is marked handled so the page does not also scroll.
        /// </summary>
        internal void OnMouseWheel(object sender, MouseWheelEventArgs ev)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                owner.SetPreviewZoom(owner._previewZoom + (ev.Delta > 0 ? 10 : -10));
                ev.Handled = true;
            }
        }

        internal void OnScrollChanged(object sender, ScrollChangedEventArgs e) => owner.UpdateCurrentPageFromScroll();

        /// <summary>
        /// Saves the auto-refresh choice at once. Turning it on also refreshes the preview straight
        /// away.
        /// </summary>
        internal void OnLiveChanged(object sender, RoutedEventArgs e)
        {
            owner._settings.PreviewAutoRefresh = live.IsChecked.GetValueOrDefault();
            owner._settings.Save();
            if (owner._settings.PreviewAutoRefresh)
                owner.RefreshPreview(true);
        }

        /// <summary>
        /// PageDown and PageUp move one page. Ctrl+P prints, but only when Ctrl is the only
        /// modifier held.
        /// </summary>
        internal void OnKeyDown(object sender, KeyEventArgs ev)
        {
            if (ev.Key == Key.PageDown)
            {
                owner.GoToPreviewPage(owner._previewCurrentPage + 1);
                ev.Handled = true;
                return;
            }
            if (ev.Key == Key.PageUp)
            {
                owner.GoToPreviewPage(owner._previewCurrentPage - 1);
                ev.Handled = true;
                return;
            }
            if (Keyboard.Modifiers == ModifierKeys.Control && ev.Key == Key.P)
            {
                owner.Print_Click(owner, new RoutedEventArgs());
                ev.Handled = true;
            }
        }

        /// <summary>
        /// When the preview window closes, the timer stops and the owner drops its references to
        /// that window's controls and page elements, so later preview calls do not reach a closed
        /// window.
        /// </summary>
        internal void OnClosed(object sender, EventArgs e)
        {
            owner._previewTimer.Stop();
            owner._previewWindow = null;
            owner._previewScroll = null;
            owner._previewPagesHost = null;
            owner._previewPageElements.Clear();
            owner._previewState = null;
            owner._previewPageBadge = null;
            owner._previewZoomBadge = null;
            owner._previewMetaBadge = null;
            owner._previewOnePageBtn = null;
            owner._previewTwoPagesBtn = null;
        }
    }

    /// <summary>
    /// Turns a plain Action into a click handler.
    /// </summary>
    private sealed class ClickAction
    {
        public Action action;

        internal void OnClick(object sender, RoutedEventArgs e) => action();
    }

    private sealed partial class SignInDialog
    {
        public MainWindow owner;
        public StackPanel body;
        public StackPanel foot;
        public bool again;
        public bool firstRun;
        public bool preview;
        public Window window;
        public CancellationTokenSource cts;

        /// <summary>
        /// Large wrapping heading that uses the display font, with Segoe UI as the fallback family.
        /// </summary>
        internal TextBlock Heading(string text)
        {
            var heading = owner.UiText(owner.TranslateUi(text, false), 26, false, true);
            heading.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
            heading.TextWrapping = TextWrapping.Wrap;
            return heading;
        }

        /// <summary>
        /// Wrapping body text with a fixed line height. top sets the space above it.
        /// </summary>
        internal TextBlock Paragraph(string text, double top = 10d)
        {
            var paragraph = owner.UiText(owner.TranslateUi(text, false), 13.5, true, false);
            paragraph.TextWrapping = TextWrapping.Wrap;
            paragraph.LineHeight = 21;
            paragraph.Margin = new Thickness(0, top, 0, 0);
            return paragraph;
        }

        /// <summary>
        /// Full-width sign-in button. The dark style uses a fixed near-black fill with a matching
        /// border; the light style uses theme resources, so it follows theme changes. Disabled
        /// buttons get a coming-soon tooltip.
        /// </summary>
        internal Button ProviderButton(string label, bool dark, bool enabled)
        {
            var button = new Button
            {
                Content = owner.TranslateUi(label, false),
                Height = 46,
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(1),
                IsEnabled = enabled,
                Cursor = Cursors.Hand,
            };
            if (dark)
            {
                button.Background = new SolidColorBrush(Color.FromRgb(11, 11, 13));
                button.Foreground = Brushes.White;
                button.BorderBrush = button.Background;
            }
            else
            {
                button.SetResourceReference(Control.BackgroundProperty, "Surface");
                button.SetResourceReference(Control.ForegroundProperty, "PrimaryText");
                button.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            }
            if (!enabled)
                button.ToolTip = owner.TranslateUi("Скоро заработает", false);
            return button;
        }

        /// <summary>
        /// Rebuilds the whole dialog from scratch, so it can be called again to redraw. Both panels
        /// are cleared first, so content is never added twice.
        /// </summary>
        internal void Render()
        {
            body.Children.Clear();
            foot.Children.Clear();

            // again takes priority over firstRun when choosing the small caption.
            var eyebrow = owner.UiText(owner.TranslateUi(again ? "Войдите ещё раз" : firstRun ? "Последний шаг" : "Аккаунт", false), 13, false, true);
            eyebrow.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            body.Children.Add(eyebrow);

            var heading = Heading("Войдите в ValvoLor");
            heading.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(heading);

            body.Children.Add(Paragraph(again
                ? "Теперь аккаунт хранится на сервере SelvaRel и переносит ValvoLor Pro на любой ваш компьютер. Войдите ещё раз — это нужно сделать один раз."
                : "Аккаунт сохранит ваш тариф и пригодится для ValvoLor Pro. Сценарии по-прежнему хранятся только на этом компьютере.", 10d));

            var providers = new StackPanel { Margin = new Thickness(0, 26, 0, 0) };
            var google = ProviderButton("Продолжить с Google", false, AuthConfig.GoogleEnabled);
            // Each provider button passes its name and its sign-in method to LogIn. A provider
            // that is not enabled shows a disabled button.
            google.Click += (_, _) => LogIn("Google", AuthService.SignInWithGoogleAsync);
            providers.Children.Add(google);
            var apple = ProviderButton("Продолжить с Apple", true, AuthConfig.AppleEnabled);
            apple.Click += (_, _) => LogIn("Apple", AuthService.SignInWithAppleAsync);
            providers.Children.Add(apple);
            body.Children.Add(providers);

            // The free-month offer appears only while PromoLeft is above zero and at least one
            // provider is enabled.
            if (CloudAccount.PromoLeft > 0 && AuthConfig.AnyEnabled)
            {
                var promoText = owner.TranslateUi("Месяц ValvoLor Pro бесплатно — первым", false) + " " + CloudAccount.PromoTotal.ToString() + ". "
                    + owner.TranslateUi("Осталось", false) + " " + CloudAccount.PromoLeft.ToString() + " "
                    + owner.TranslateUi(MainWindow.Places(CloudAccount.PromoLeft), false) + ".";
                var promo = owner.UiText(promoText, 13, false, true);
                promo.TextWrapping = TextWrapping.Wrap;
                promo.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                var promoBox = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 10),
                    BorderThickness = new Thickness(1),
                    Child = promo,
                };
                promoBox.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
                promoBox.SetResourceReference(Border.BorderBrushProperty, "AccentLine");
                body.Children.Add(promoBox);
            }

            // The offer is recorded once, and saved at once, only on a real first run with a
            // provider available and not in preview mode.
            if (firstRun && AuthConfig.AnyEnabled && !preview && !owner._settings.SignInOffered)
            {
                owner._settings.SignInOffered = true;
                owner._settings.Save();
            }

            // No provider is enabled, so an explanation is shown that signing in can wait.
            if (!AuthConfig.AnyEnabled)
            {
                var offline = Paragraph("Не получилось связаться с selvarel.kz. Войти можно позже — кнопка вверху окна. Программа полностью работает и без аккаунта.", 0d);
                offline.FontSize = 12;
                offline.LineHeight = 18;
                offline.Margin = new Thickness(0, 0, 0, 8);
                body.Children.Add(offline);
            }

            var note = Paragraph("ValvoLor получит только имя и e-mail. Вход откроется в браузере — пароль вы вводите на странице Google или Apple, не в программе.", 8d);
            note.FontSize = 12;
            note.LineHeight = 18;
            body.Children.Add(note);

            var privacy = new Button
            {
                Content = owner.TranslateUi("Политика конфиденциальности", false),
                Padding = new Thickness(0, 4, 0, 4),
                Margin = new Thickness(0, 6, 0, 0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = Cursors.Hand,
                FontSize = 12,
            };
            privacy.SetResourceReference(Control.ForegroundProperty, "Accent");
            // Styled like a link: transparent, no border, accent-coloured text.
            privacy.Click += (_, _) => MainWindow.OpenUrl(PrivacyUrl);
            body.Children.Add(privacy);

            // IsCancel makes Escape close the dialog the same way this button does. Its label
            // depends on whether this is the first run.
            var later = new Button
            {
                Content = owner.TranslateUi(firstRun ? "Продолжить без входа" : "Не сейчас", false),
                Padding = new Thickness(14, 8, 14, 8),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                IsCancel = true,
            };
            later.SetResourceReference(Control.ForegroundProperty, "Muted");
            later.Click += (_, _) => window.Close();
            foot.Children.Add(later);

            var hint = owner.UiText(owner.TranslateUi("Войти можно позже — кнопка «Войти» вверху окна.", false), 11.5, true, false);
            hint.HorizontalAlignment = HorizontalAlignment.Center;
            foot.Children.Add(hint);

            // Animates only once the window is loaded. The first build, before the window shows,
            // adds its children without animation here.
            if (window.IsLoaded)
                owner.AnimateChildrenIn(body, 0, 50, 8);
        }
    }
}
