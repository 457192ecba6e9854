/*
 * Builds, entirely in code, the first-run welcome wizard, the "what's new" dialog, the compact tip
 * card and the full tips browser. The wizard keeps a local step counter and rebuilds its page on
 * every move or choice. Choices go straight into _settings and are saved once ShowDialog returns.
 * Pages rebuilt after a choice skip their entrance animations, because _welcomeAnimateContent is
 * cleared around the rebuild. _tipCursor is shared between the tip card and the tips window, so
 * the window continues from the last tip the card showed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32; namespace ValvoLor;

public partial class MainWindow
{
    // Первый запуск: приветствие, внешний вид, письмо, готово — WelcomeSteps страниц с точками и «Назад/Далее».
    private void ShowWelcome()
    {
        // Modal wizard window; the minimum size keeps the two-column writing page and the
        // three-wide language grid from collapsing.
        var window = NewToolWindow("Добро пожаловать в ValvoLor", 980, 680);
        window.MinWidth = 760;
        window.MinHeight = 560;
        // Zero-based page index, captured by the local functions and click handlers below; it is
        // the only navigation state.
        var step = 0;
        // Two rows: the star row holds the current page, the auto row holds the footer with the
        // dots and buttons.
        var root = new Grid { Margin = new Thickness(44, 34, 44, 26) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var host = new ContentControl { Focusable = false };
        root.Children.Add(host);
        // The button stack is added first and docked right, so the dots panel, as the last child,
        // fills the remaining left side.
        var foot = new DockPanel { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(foot, 1);
        root.Children.Add(foot);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        var dots = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foot.Children.Add(dots);
        var back = new Button { Content = "Назад", MinWidth = 104, Height = 40, Margin = new Thickness(0, 0, 8, 0) };
        // IsDefault makes Enter act as "Next", and on the last page as "Start".
        var next = new Button { MinWidth = 140, Height = 40, IsDefault = true, Style = (Style)FindResource("PrimaryButton") };
        buttons.Children.Add(back);
        buttons.Children.Add(next);
        void Show()
        {
            // Every call builds fresh page content, so choices made on a page show up when it is
            // rebuilt. Any step of 3 or more falls to the ready page. WelcomeLook and WelcomeReady
            // get Rebuild to refresh themselves after a choice.
            host.Content = step switch { 0 => WelcomeHello(), 1 => WelcomeLook(window, Rebuild), 2 => WelcomeWriting(), _ => WelcomeReady(Rebuild) };
            // Hidden rather than Collapsed keeps the space "Back" uses, so "Next" does not shift
            // when leaving page 0.
            back.Visibility = step == 0 ? Visibility.Hidden : Visibility.Visible;
            // With the step counting from zero, the last page is WelcomeSteps - 1. There the
            // primary button reads "Start" and closes the window.
            next.Content = step == WelcomeSteps - 1 ? "Начать" : "Далее";
            // The dots are recreated on every show. The current one is a 22-wide pill and the
            // others are 8-wide circles, with brushes taken from resource references so a theme
            // change recolours them.
            dots.Children.Clear();
            for (var i = 0; i < WelcomeSteps; i++)
            {
                var dot = new Border { Width = i == step ? 22 : 8, Height = 8, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 6, 0) };
                dot.SetResourceReference(Border.BackgroundProperty, i == step ? "Accent" : "Line");
                dots.Children.Add(dot);
            }
            // Runs over the whole window after each content swap, because the new page's elements
            // were just created with their source text.
            LocalizeUi(window);
        }
        // Clears the animation flag only while the page is regenerated, so picking a language,
        // theme or goal redraws the page in place without replaying the entrance animations, then
        // sets it back to true.
        void Rebuild() { _welcomeAnimateContent = false; Show(); _welcomeAnimateContent = true; }
        back.Click += (_, _) => { step--; Show(); };
        // "Next" on the last page closes the window instead of moving on; the code after
        // ShowDialog then runs.
        next.Click += (_, _) => { if (step < WelcomeSteps - 1) { step++; Show(); } else window.Close(); };
        window.Content = root;
        Show();
        // Blocks until the wizard closes by any means, including the title-bar close, so the
        // settings below are marked and saved even if the user skips the remaining pages.
        window.ShowDialog();
        // The choices made in the wizard were written to _settings as they were made; this single
        // Save persists them together with the welcome flags.
        _settings.WelcomeShown = true;
        _settings.WelcomeVersion = WelcomeAppVersion;
        _settings.Save();
    }

    private FrameworkElement WelcomeHello()
    {
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The logo is added only when LoadLogo returns a non-null value; otherwise the page starts
        // with the heading.
        if (StartupSplash.LoadLogo() is { } logo) content.Children.Add(new Image { Source = logo, Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 22) });
        content.Children.Add(WelcomeHeading("Добро пожаловать в ValvoLor"));
        content.Children.Add(WelcomeLede("Редактор сценариев: формат страницы, сцены, хронометраж и статистика — в одном окне. Три коротких шага — и можно писать."));
        // Skipped when the page is built through Rebuild.
        if (_welcomeAnimateContent) AnimateChildrenIn(content, 80, 55, 8);
        return content;
    }

    private TextBlock WelcomeHeading(string text)
    {
        var heading = UiText(text, 30, false, true);
        // A font-family list: WPF falls back to Segoe UI when the Display variant is not
        // installed.
        heading.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
        heading.Margin = new Thickness(0, 0, 0, 8);
        return heading;
    }

    private TextBlock WelcomeLede(string text)
    {
        var lede = UiText(text, 14.5, true);
        lede.LineHeight = 22;
        // A 640 cap keeps long lede lines readable in the wide wizard window.
        lede.MaxWidth = 640;
        lede.HorizontalAlignment = HorizontalAlignment.Left;
        return lede;
    }

    private TextBlock WelcomeSection(string text)
    {
        var section = UiText(text, 12.5, false, true);
        // A resource reference, so section captions follow accent changes made on the same page.
        section.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        section.Margin = new Thickness(0, 24, 0, 10);
        return section;
    }

    // Белый лист с тенью — образец страницы сценария.
    private static Border WelcomePaper(UIElement content, double width) => new()
    {
        Child = content,
        Width = width,
        Background = Brushes.White,
        CornerRadius = new CornerRadius(4),
        VerticalAlignment = VerticalAlignment.Center,
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Direction = 270, Opacity = 0.18 }
    };

    // Строка на листе шрифтом сценария.
    private static TextBlock PaperLine(string text, double size, bool bold, bool italic, double gap, TextAlignment align) => new()
    {
        Text = text,
        FontFamily = WriterFont,
        FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
        Foreground = Brushes.Black,
        TextAlignment = align,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, gap, 0, 0)
    };

    // После обновления (и из «О программе»): что изменилось; previousVersion пуст, если окно открыто вручную.
    private void ShowWhatsNew(string previousVersion)
    {
        // The window height follows its content, so the number of WhatsNewItems sets the height
        // and not the 520 passed here.
        var window = NewToolWindow("Что нового · ValvoLor " + WelcomeAppVersion, 560, 520);
        window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new Thickness(30, 26, 30, 24) };
        panel.Children.Add(WelcomeHeading(TranslateUi("Что нового в") + " " + WelcomeAppVersion));
        // The previous-version line appears only for a non-empty previousVersion.
        if (previousVersion.Length > 0) panel.Children.Add(WelcomeLede(TranslateUi("Предыдущая версия:") + " " + previousVersion));
        foreach (var (title, text) in WhatsNewItems)
        {
            var item = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            item.Children.Add(UiText(title, 14, false, true));
            item.Children.Add(UiText(text, 12.5, true));
            panel.Children.Add(item);
        }
        // IsDefault and IsCancel are both set, so Enter and Escape both close the dialog.
        var close = new Button { Content = "Понятно", MinWidth = 120, Height = 40, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 24, 0, 0), IsDefault = true, IsCancel = true, Style = (Style)FindResource("PrimaryButton") };
        close.Click += (_, _) => window.Close();
        panel.Children.Add(close);
        window.Content = panel;
        window.ShowDialog();
        // Records that this version's notes were seen once the dialog closes. Unlike the wizard,
        // it leaves WelcomeShown alone.
        _settings.WelcomeVersion = WelcomeAppVersion;
        _settings.Save();
    }

    private FrameworkElement WelcomeLook(Window window, Action rebuild)
    {
        var content = new StackPanel();
        content.Children.Add(WelcomeHeading("Как вам удобнее?"));
        content.Children.Add(WelcomeLede("Выбор применяется сразу. Всё это можно поменять позже в Настройках."));
        content.Children.Add(WelcomeSection("Язык интерфейса"));
        var languages = new UniformGrid { Columns = 3 };
        foreach (var (code, title, subtitle) in new[]
                 {
                     ("ru", "Русский", "Язык по умолчанию"),
                     ("kk", "Қазақша", "Қазақ тілі"),
                     ("en", "English", "Interface in English"),
                 })
        {
            var option = new StackPanel();
            option.Children.Add(UiText(title, 15, false, true));
            var caption = UiText(subtitle, 12, true, false);
            caption.Margin = new Thickness(0, 3, 0, 0);
            option.Children.Add(caption);
            // Each card is built already marked if its code matches the stored language. Clicking
            // it changes the setting and rebuilds the page, so the mark moves to the new card.
            languages.Children.Add(WelcomeOption(option, _settings.UiLanguage == code, () =>
            {
                _settings.UiLanguage = code;
                // Maps the short code to a culture tag for the main window's Language, and any
                // code other than kk or en becomes ru-RU. For example, "kk" gives "kk-KZ".
                Language = XmlLanguage.GetLanguage(code switch
                {
                    "kk" => "kk-KZ",
                    "en" => "en-US",
                    _ => "ru-RU",
                });
                // Both the main window and this wizard window are re-localized before the page is
                // regenerated.
                LocalizeUi(this);
                LocalizeUi(window);
                rebuild();
            }));
        }
        content.Children.Add(languages);

        content.Children.Add(WelcomeSection("Тема"));
        var themes = new UniformGrid { Columns = 2, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (dark, title) in new[] { (false, "Светлая"), (true, "Тёмная") })
        {
            var option = new DockPanel();
            var preview = ThemePreview(dark);
            DockPanel.SetDock(preview, Dock.Left);
            option.Children.Add(preview);
            var label = UiText(title, 14, false, true);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(14, 0, 0, 0);
            option.Children.Add(label);
            // Theme cards use a fixed-colour preview on the left and the name on the right,
            // filling the rest of the card.
            themes.Children.Add(WelcomeOption(option, _settings.DarkTheme == dark, () =>
            {
                _settings.DarkTheme = dark;
                ApplyAppearance();
                // Assigned directly from ThemeBrush after ApplyAppearance, so the wizard window's
                // own background follows the new theme.
                window.Background = ThemeBrush("AppBackground");
                rebuild();
            }));
        }
        content.Children.Add(themes);

        content.Children.Add(WelcomeSection("Цвет акцента"));
        var accents = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (key, hex, title) in new[]
                 {
                     ("Indigo", "#5B5BD6", "Индиго"),
                     ("Copper", "#C2552F", "Терракотовый"),
                     ("Amber", "#B7700F", "Янтарный"),
                     ("Mint", "#138A6D", "Мятный"),
                     ("Ruby", "#C0344F", "Рубиновый"),
                     ("Slate", "#475569", "Графитовый"),
                 })
        {
            // A stored "Teal" value also marks the Mint swatch as selected.
            bool selected = _settings.AccentColor == key || key == "Mint" && _settings.AccentColor == "Teal";
            // A 40×40 ring with a 20 corner radius is a circle. The 4 padding leaves a 32-wide
            // inner area for the swatch, whose corner radius of 16 keeps it round. Only the
            // selected ring gets a visible 2.5 border.
            var ring = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(20),
                Margin = new Thickness(0, 0, 10, 0),
                BorderThickness = new Thickness(selected ? 2.5 : 0),
                Cursor = Cursors.Hand,
                ToolTip = title,
                Padding = new Thickness(4),
            };
            // The ring colour comes from the PrimaryText resource, so it stays visible on both
            // themes.
            ring.SetResourceReference(Border.BorderBrushProperty, "PrimaryText");
            var swatch = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = (Brush)new BrushConverter().ConvertFromString(hex)!,
            };
            if (selected)
            {
                // Only the selected swatch carries the white icon glyph, drawn with a font-family
                // list that falls back to Segoe MDL2 Assets.
                swatch.Child = new TextBlock
                {
                    Text = "\uE73E",
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    Foreground = Brushes.White,
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }
            ring.Child = swatch;
            // Accent picks use MouseLeftButtonUp on the ring rather than a Button, so the key is
            // stored, the appearance is reapplied and the page is rebuilt to move the marker.
            ring.MouseLeftButtonUp += (_, _) =>
            {
                _settings.AccentColor = key;
                ApplyAppearance();
                rebuild();
            };
            accents.Children.Add(ring);
        }
        content.Children.Add(accents);

        // Wrapped in a non-focusable vertical scroller so the three sections stay reachable when
        // the window is at its minimum height.
        return new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
    }

    /// <summary>
    /// Draws a 92×58 miniature of the app window. The colours are literal hex values rather than
    /// theme resources, so the light and dark previews each look like their own theme whichever
    /// theme is active.
    /// </summary>
    private static Border ThemePreview(bool dark)
    {
        // Local helper that parses a hex string into a brush, used for every fixed colour below.
        static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

        var grid = new Grid { Width = 92, Height = 58 };
        // Outer frame with 7 rounded corners and a 1-pixel border.
        grid.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(7),
            Background = B(dark ? "#0B0D12" : "#F4F5F9"),
            BorderBrush = B(dark ? "#222734" : "#E5E7EE"),
            BorderThickness = new Thickness(1),
        });
        // Top bar, 9 high, inset by 1 so the frame's border stays visible.
        grid.Children.Add(new Border
        {
            Height = 9,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(7, 7, 0, 0),
            Background = B(dark ? "#12151C" : "#FFFFFF"),
            Margin = new Thickness(1, 1, 1, 0),
        });
        // Left side strip 14 wide, starting 10 down so it sits below the top bar, with only its
        // bottom-left corner rounded to match the frame.
        grid.Children.Add(new Border
        {
            Width = 14,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(1, 10, 0, 1),
            CornerRadius = new CornerRadius(0, 0, 0, 7),
            Background = B(dark ? "#12151C" : "#FFFFFF"),
        });
        // A white page 34 wide; its left margin of 30 leaves a gap after the side strip, and it
        // stays white in both previews.
        grid.Children.Add(new Border
        {
            Width = 34,
            Margin = new Thickness(30, 15, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(2),
            Background = Brushes.White,
            BorderBrush = B("#22000000"),
            BorderThickness = new Thickness(0.5),
        });
        // One dark line followed by two pale ones, at top offsets 21, 28 and 33, all starting at x
        // = 35 inside the page.
        grid.Children.Add(new Border
        {
            Width = 18,
            Height = 3,
            Margin = new Thickness(35, 21, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(1.5),
            Background = B("#26266A"),
        });
        grid.Children.Add(new Border
        {
            Width = 24,
            Height = 2,
            Margin = new Thickness(35, 28, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(1),
            Background = B("#C3C5E3"),
        });
        grid.Children.Add(new Border
        {
            Width = 18,
            Height = 2,
            Margin = new Thickness(35, 33, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(1),
            Background = B("#C3C5E3"),
        });
        return new Border { Child = grid };
    }

    /// <summary>
    /// Shared selectable card used by the language, theme and goal choices. Its look is fixed at
    /// creation by selected, so callers rebuild the page after onSelect to move the highlight.
    /// </summary>
    private Border WelcomeOption(UIElement content, bool selected, Action onSelect)
    {
        var card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 10, 0),
            BorderThickness = new Thickness(selected ? 2 : 1),
            Cursor = Cursors.Hand,
        };
        // Both brushes are resource references, so a theme or accent change restyles existing
        // cards without rebuilding them.
        card.SetResourceReference(Border.BorderBrushProperty, selected ? "Accent" : "Line");
        card.SetResourceReference(Border.BackgroundProperty, selected ? "AccentSoft" : "Surface");
        // Hover handlers are attached only to unselected cards, so the selected card keeps its
        // AccentSoft background when the pointer leaves.
        if (!selected)
        {
            card.MouseEnter += (_, _) => card.SetResourceReference(Border.BackgroundProperty, "Hover");
            card.MouseLeave += (_, _) => card.SetResourceReference(Border.BackgroundProperty, "Surface");
        }
        // Any card, including the already selected one, runs onSelect when clicked.
        card.MouseLeftButtonUp += (_, _) => onSelect();
        return card;
    }

    private FrameworkElement WelcomeWriting()
    {
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var sample = new Grid();
        // Column 0 is a fixed 78-wide label gutter; column 1 holds the screenplay text on the page
        // sample.
        sample.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        sample.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Each entry gives the gutter label, the sample text, the left indent of the text, whether
        // it is bold, and the top gap before the row. For example, the character row is indented
        // 74 and sits 14 below the action line.
        var lines = new (string Label, string Text, double Indent, bool Bold, double Gap)[]
        {
            ("Место действия", "ИНТ. КВАРТИРА — НОЧЬ", 0, true, 0),
            ("Действие", "Пустая страница. Курсор мигает.", 0, false, 14),
            ("Персонаж", "АВТОР", 74, false, 14),
            ("Ремарка", "(себе под нос)", 48, false, 0),
            ("Диалог", "Ладно. Первая сцена.", 30, false, 0),
        };
        int row = 0;
        // Collects the label and the text of every row in order, so the animation later staggers
        // them row by row.
        var animated = new List<FrameworkElement>();
        foreach (var line in lines)
        {
            sample.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock
            {
                Text = line.Label,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#9AA0B2")!,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, line.Gap + 2, 12, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetRow(label, row);
            sample.Children.Add(label);
            var text = PaperLine(line.Text, 12.5, line.Bold, false, line.Gap, TextAlignment.Left);
            // Replaces the margin PaperLine set, keeping the same top gap and adding the row's
            // left indent.
            text.Margin = new Thickness(line.Indent, line.Gap, 0, 0);
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 1);
            sample.Children.Add(text);
            animated.Add(label);
            animated.Add(text);
            row++;
        }

        // A 360-wide page; the right margin of 40 separates it from the explanation column.
        var paper = WelcomePaper(sample, 360);
        paper.Padding = new Thickness(16, 28, 24, 30);
        paper.Margin = new Thickness(0, 0, 40, 0);
        layout.Children.Add(paper);

        var side = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        side.Children.Add(WelcomeHeading("Пишите — формат за ValvoLor"));
        side.Children.Add(WelcomeLede("Начните строку с «инт.» или «нат.» — получится заголовок сцены. После имени героя Enter ведёт к реплике, после реплики — обратно к действию."));
        var keys = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        foreach (var (key, action) in new[]
                 {
                     ("Tab", "сменить тип блока"),
                     ("Enter", "следующий блок по смыслу"),
                     ("Ctrl + 1…7", "выбрать тип блока сразу"),
                     ("Ctrl + Пробел", "подсказки имён и мест"),
                     ("Ctrl + Shift + T", "режим фокуса"),
                     ("F11", "полноэкранный редактор"),
                 })
        {
            var keyRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var keyCap = new Border
            {
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1, 1, 1, 2),
                Padding = new Thickness(9, 4, 9, 4),
                MinWidth = 120,
                Margin = new Thickness(0, 0, 14, 0),
            };
            keyCap.SetResourceReference(Border.BackgroundProperty, "Surface");
            keyCap.SetResourceReference(Border.BorderBrushProperty, "Line");
            keyCap.Child = UiText(key, 12.5, false, true);
            DockPanel.SetDock(keyCap, Dock.Left);
            keyRow.Children.Add(keyCap);
            var description = UiText(action, 13.5, true, false);
            description.VerticalAlignment = VerticalAlignment.Center;
            keyRow.Children.Add(description);
            keys.Children.Add(keyRow);
        }
        side.Children.Add(keys);
        Grid.SetColumn(side, 1);
        layout.Children.Add(side);

        // Stagger: 10 elements start at 150 ms, each 70 ms after the previous one, so the last
        // text line begins at 150 + 9×70 = 780 ms.
        if (_welcomeAnimateContent)
        {
            int delay = 150;
            foreach (var element in animated)
            {
                AnimateIn(element, delay, false);
                delay += 70;
            }
            // The shortcut rows animate as a separate group; the arguments are passed through to
            // AnimateChildrenIn.
            AnimateChildrenIn(keys, 260, 60, 6);
        }
        return layout;
    }

    private FrameworkElement WelcomeReady(Action rebuild)
    {
        var content = new StackPanel();
        content.Children.Add(WelcomeHeading("Всё готово. Пишем?"));
        content.Children.Add(WelcomeLede("Последнее: цель на одну сессию фокуса. ValvoLor посчитает новые слова и только активное время, а когда цель будет выполнена — отметит это."));
        content.Children.Add(WelcomeSection("Цель сессии фокуса"));
        var goals = new UniformGrid { Columns = 4, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        // A value of 0 means no goal and is shown as "no goal" text instead of a number.
        foreach (int value in new[] { 0, 250, 500, 1000 })
        {
            var option = new StackPanel();
            // N0 formats the number with the current culture's group separator and no decimals;
            // for example, 1000 shows as "1,000" under en-US.
            option.Children.Add(UiText(value == 0 ? "Без цели" : $"{value:N0}", 17, false, true));
            var caption = UiText(value == 0 ? "просто писать" : WordsLabel(value), 12, true, false);
            caption.Margin = new Thickness(0, 2, 0, 0);
            option.Children.Add(caption);
            // Stores the chosen word count and rebuilds the page so the highlight moves; nothing
            // is saved until the wizard closes.
            goals.Children.Add(WelcomeOption(option, _settings.FocusGoalWords == value, () =>
            {
                _settings.FocusGoalWords = value;
                rebuild();
            }));
        }
        content.Children.Add(goals);

        content.Children.Add(WelcomeSection("Звук"));
        var sound = new CheckBox
        {
            Content = "Звук печатной машинки в режиме фокуса",
            IsChecked = _settings.TypewriterSound,
            FontSize = 14,
        };
        // Writes the checkbox state into settings on each click without rebuilding the page; a
        // null state is stored as false.
        sound.Click += (_, _) => _settings.TypewriterSound = sound.IsChecked.GetValueOrDefault();
        content.Children.Add(sound);

        var note = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 26, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        note.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtle");
        var noteText = UiText("Всё это можно поменять позже в Настройках, а F1 откроет горячие клавиши. Что нового в каждой версии — в окне «О программе».", 12.5, true, false);
        noteText.MaxWidth = 600;
        note.Child = noteText;
        content.Children.Add(note);

        // Same entrance animation as the hello page, skipped when the page is rebuilt.
        if (_welcomeAnimateContent)
        {
            AnimateChildrenIn(content, 80, 55, 8);
        }

        return new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
    }

    /// <summary>
    /// Steps through Tips, optionally limited to entries whose Section passes filter, and returns
    /// the chosen entry. _tipCursor always holds an index into the full Tips array, not into the
    /// filtered list.
    /// </summary>
    private (string, string) NextTip(Func<string, bool>? filter = null, int step = 1)
    {
        // Indices of the tips that pass the filter, kept in their original order.
        var indices = Enumerable.Range(0, Tips.Length)
            .Where(i => filter == null || filter(Tips[i].Section))
            .ToArray();
        // When nothing passes the filter, the first tip is returned and _tipCursor is left
        // unchanged.
        if (indices.Length == 0)
        {
            return Tips[0];
        }
        // Finds where the current cursor sits among the filtered indices; the result is -1 if the
        // cursor points at a tip outside the filter.
        int position = Array.IndexOf(indices, _tipCursor);
        // An unknown position starts at a random filtered tip. Otherwise the double modulo wraps
        // both ways: with 5 filtered tips at position 0 and step -1, (-1 % 5 + 5) % 5 = 4, the
        // last tip.
        position = position < 0
            ? TipRandom.Next(indices.Length)
            : ((position + step) % indices.Length + indices.Length) % indices.Length;
        // The cursor is moved before returning, so the next call steps on from this tip.
        _tipCursor = indices[position];
        return Tips[_tipCursor];
    }

    /// <summary>
    /// Compact card showing one tip limited to IsBuiltInTag sections, plus a "More tips" button
    /// that advances the shared cursor.
    /// </summary>
    private Border BuildTipCard()
    {
        var stack = new StackPanel();
        var header = new DockPanel();
        var more = new Button
        {
            Content = TranslateUi("Ещё совет", false),
            Padding = new Thickness(8, 3, 8, 3),
            FontSize = 11.5,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        more.SetResourceReference(Control.ForegroundProperty, "Accent");
        DockPanel.SetDock(more, Dock.Right);
        header.Children.Add(more);
        var title = UiText(TranslateUi("Совет", false), 11.5, false, true);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        header.Children.Add(title);
        stack.Children.Add(header);

        var text = UiText("", 12.5, true, false);
        text.TextWrapping = TextWrapping.Wrap;
        text.LineHeight = 19;
        text.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(text);
        // The first tip is drawn when the card is built, which already moves _tipCursor once.
        text.Text = TranslateUi(NextTip(IsBuiltInTag).Item2, false);
        more.Click += (_, _) =>
        {
            text.Text = TranslateUi(NextTip(IsBuiltInTag).Item2, false);
            // The fade from 0.2 to full opacity over 260 ms runs only when the system's menu
            // animation setting is on.
            if (SystemParameters.MenuAnimation)
            {
                text.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(260)));
            }
        };

        var card = new Border
        {
            Child = stack,
            Padding = new Thickness(14, 10, 10, 12),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Surface");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        return card;
    }

    private void Tips_Click(object sender, RoutedEventArgs e)
    {
        ShowTipsWindow();
    }

    // Все советы по одному, с того, что после _tipCursor; стрелки и кнопки листают (NextTip).
    private void ShowTipsWindow()
    {
        // A fixed-size window; it reuses NextTip without a filter, so it browses every tip.
        var window = NewToolWindow("Советы", 540, 300);
        window.ResizeMode = ResizeMode.NoResize;
        var group = UiText("", 11.5, false, true);
        group.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        var text = UiText("", 15);
        text.LineHeight = 23;
        text.Margin = new Thickness(0, 8, 0, 0);
        var counter = UiText("", 12, true);
        counter.VerticalAlignment = VerticalAlignment.Center;
        // A step of +1 or -1 moves through all tips; the heading shows the tip's section
        // translated and in upper case.
        void Show(int step)
        {
            var (tag, body) = NextTip(null, step);
            group.Text = TranslateUi(tag, false).ToUpperInvariant();
            text.Text = TranslateUi(body, false);
            // The counter shows the absolute position in Tips, for example "3 / 20" when
            // _tipCursor is 2, which works because no filter is applied here.
            counter.Text = $"{_tipCursor + 1} / {Tips.Length}";
        }
        var back = new Button { Content = "Назад", Height = 36, MinWidth = 96 };
        var next = new Button { Content = "Ещё совет", Height = 36, MinWidth = 120, Margin = new Thickness(8, 0, 0, 0), IsDefault = true, Style = (Style)FindResource("PrimaryButton") };
        back.Click += (_, _) => Show(-1);
        next.Click += (_, _) => Show(1);
        // PreviewKeyDown sees the arrow keys before the focused button does. Marking them handled
        // stops focus from moving while they page through tips, and Escape closes the window.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Left or Key.Right) { Show(e.Key == Key.Left ? -1 : 1); e.Handled = true; }
            else if (e.Key == Key.Escape) window.Close();
        };
        // The counter is docked on the left; the button stack is the last child, so it fills the
        // rest and is aligned right.
        var foot = new DockPanel { Margin = new Thickness(0, 20, 0, 0), Children = { counter, new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { back, next } } } };
        var panel = new DockPanel { Margin = new Thickness(28, 24, 28, 22) };
        DockPanel.SetDock(foot, Dock.Bottom);
        panel.Children.Add(foot);
        panel.Children.Add(new StackPanel { Children = { group, text } });
        window.Content = panel;
        // The first display moves one step past the current cursor, so the window opens on the tip
        // after the last one shown, or on a random tip if the cursor is not in the list.
        Show(1);
        window.ShowDialog();
    }
}
