/*
 * Builds the settings pages inside the settings window scope. PageHeader creates a hidden
 * scrolling page with a glyph header and a matching left-rail tab, and records it in the parallel
 * page lists. SettingsGroup adds a titled card to a page and returns the panel that holds its
 * rows. SettingsRow lays out a caption, an optional explanation and a control, and records the row
 * in rows; the check, combo, number and button helpers build a control and hand it to SettingsRow.
 * BuildAppearancePage uses these to fill the appearance page with theme tiles, accent swatches, a
 * language choice and panel toggles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Automation;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace ValvoLor;

/// <summary>
/// Полноценные экраны настроек и справки — каждый со своим заголовком, группами и
/// карточками-строками. Никаких выпадающих окон: настройки встроены в окно с переходом по
/// названию страницы или через поиск в шапке.
/// </summary>
public partial class MainWindow
{
    // Страницы строятся внутри окна настроек (SettingsWindowScope): страницы, вкладки, поиск и строки — его поля.
    private sealed partial class SettingsWindowScope
    {
    /// <summary>Обложка страницы: круглая плашка-глиф, заголовок и подзаголовок.</summary>
    StackPanel PageHeader(string glyph, string label, string description)
    {
        // The content stack is capped at 780 px and left-aligned. It is returned to the caller, so
        // groups created afterwards are appended beneath the header.
        var page = new StackPanel { Margin = new Thickness(36, 30, 36, 28), MaxWidth = 780, HorizontalAlignment = HorizontalAlignment.Left };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var bubble = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top };
        bubble.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
        var glyphText = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        glyphText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        bubble.Child = glyphText;
        DockPanel.SetDock(bubble, Dock.Left);
        head.Children.Add(bubble);
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = owner.UiText(label, 26, bold: true);
        title.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
        words.Children.Add(title);
        var lead = owner.UiText(description, 13, muted: true);
        lead.TextWrapping = TextWrapping.Wrap;
        lead.Margin = new Thickness(0, 3, 0, 0);
        words.Children.Add(lead);
        head.Children.Add(words);
        page.Children.Add(head);

        // The page sits in a ScrollViewer that starts collapsed. CanContentScroll = false scrolls
        // by pixels rather than by child element. Disabling horizontal scrolling keeps the width
        // fixed, so descriptions wrap instead of widening the page.
        var scroll = new ScrollViewer();
        scroll.Content = page; scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scroll.Visibility = Visibility.Collapsed; scroll.CanContentScroll = false; scroll.PanningMode = PanningMode.VerticalOnly;
        // The four lists each gain one entry here, so the same index names the same page in each
        // of them. The page starts with a null builder and is marked not built.
        pages.Add(scroll); pageTitles.Add(label); builders.Add(null); built.Add(false);
        host.Children.Add(scroll);

        // Пункт в левой навигации — с кружочком-глифом и цветовой подложкой.
        var index = pages.Count - 1;
        var tabPanel = new StackPanel { Orientation = Orientation.Horizontal };
        var tile = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 0, 12, 0) };
        var tileGlyph = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        tile.Child = tileGlyph;
        // The tile gets no background here. It is stored in tabTiles next to the tab so it can be
        // recoloured by position.
        tabTiles.Add(tile);
        tabPanel.Children.Add(tile);
        tabPanel.Children.Add(new TextBlock { Text = owner.TranslateUi(label), FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
        var tab = new Button { Content = tabPanel, Style = (Style)owner.FindResource("RailButton"), Height = 46, Margin = new Thickness(0, 1, 0, 1), Padding = new Thickness(8, 0, 10, 0), HorizontalContentAlignment = HorizontalAlignment.Left, Background = Brushes.Transparent };
        // A click empties the header search box, then shows this page by its captured index.
        tab.Click += (_, _) => { search.Text = ""; ShowPage(index); };
        tabs.Add(tab);
        nav.Children.Add(tab);
        return page;
    }

    /// <summary>Группа настроек — карточка с заголовком; строки-подписи заполняются по необходимости.</summary>
    StackPanel SettingsGroup(StackPanel page, string groupTitle)
    {
        // The caller gets the inner rows panel rather than the card, so rows land under the
        // heading. An empty title still adds the heading TextBlock and its margins, which
        // BuildAppearancePage relies on for its untitled groups.
        var group = new StackPanel();
        var head = owner.UiText(groupTitle, 12, bold: true); head.SetResourceReference(Control.ForegroundProperty, "Accent");
        head.Margin = new Thickness(18, 14, 18, 2);
        group.Children.Add(head);
        var rows = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        group.Children.Add(rows);
        var holder = new Border { Child = group, CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Margin = new Thickness(0, 16, 0, 0) };
        holder.SetResourceReference(Border.BackgroundProperty, "Surface");
        holder.SetResourceReference(Border.BorderBrushProperty, "Line");
        page.Children.Add(holder);
        return rows;
    }

    /// <summary>Одна настройка: слева подпись и пояснение, справа контрол. Вся строка подсвечивается под курсором.</summary>
    Grid SettingsRow(StackPanel group, string rowTitle, string description, FrameworkElement control, bool controlBelow = false)
    {
        // A divider goes in only when the group already holds a row, so the first row has none.
        // After n rows the panel holds 2n − 1 children.
        if (group.Children.Count > 0)
        {
            var divider = new Border { Height = 1, Margin = new Thickness(18, 0, 18, 0), Opacity = .7 };
            divider.SetResourceReference(Border.BackgroundProperty, "Line");
            group.Children.Add(divider);
        }
        var cell = new Grid { Background = Brushes.Transparent };
        // The holder has a transparent brush instead of none, so empty parts of the row are
        // hit-tested and the hover highlight reacts across the whole row.
        var holder = new Border { Child = cell, Margin = new Thickness(6, 2, 6, 2), Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(10), Background = Brushes.Transparent };
        holder.MouseEnter += (_, _) => holder.SetResourceReference(Border.BackgroundProperty, "Hover");
        // On leave, a plain transparent brush replaces the "Hover" resource reference.
        holder.MouseLeave += (_, _) => holder.Background = Brushes.Transparent;
        // The first column takes the remaining width for the text; the Auto column fits the
        // control.
        cell.ColumnDefinitions.Add(new ColumnDefinition());
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
        text.Children.Add(owner.UiText(rowTitle, 13.5, bold: true));
        if (!string.IsNullOrWhiteSpace(description))
        {
            var desc = owner.UiText(description, 12, muted: true);
            desc.TextWrapping = TextWrapping.Wrap;
            desc.LineHeight = 18; desc.Margin = new Thickness(0, 3, 0, 0);
            text.Children.Add(desc);
        }
        cell.Children.Add(text);
        // With controlBelow, the text fills row 0 across both columns and the control fills row 1.
        // The 12 px top margin replaces any margin the control already had.
        if (controlBelow)
        {
            cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumnSpan(text, 2);
            control.Margin = new Thickness(0, 12, 0, 0);
            Grid.SetRow(control, 1);
            Grid.SetColumnSpan(control, 2);
        }
        else
        {
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
        }
        cell.Children.Add(control);
        group.Children.Add(holder);
        // The row is recorded in rows with the current building value, its title, its description
        // and its grid. A null description is stored as "".
        rows.Add(new SettingRow(building, rowTitle, description ?? "", cell));
        return cell;
    }

    CheckBox SettingsCheck(StackPanel group, string rowTitle, string description, bool value, Action<bool> changed)
    {
        // IsChecked is set in the initializer, before the handlers are attached, so the initial
        // value calls neither changed nor Saved. The tooltip is translated; the automation name
        // keeps the untranslated rowTitle.
        var box = new CheckBox { IsChecked = value, ToolTip = owner.TranslateUi(rowTitle) };
        AutomationProperties.SetName(box, rowTitle);
        box.Checked += (_, _) => { changed(true); Saved(rowTitle); };
        box.Unchecked += (_, _) => { changed(false); Saved(rowTitle); };
        SettingsRow(group, rowTitle, description, box);
        return box;
    }

    /// <summary>
    /// Выпадающий список: пункты показываются переведёнными на язык интерфейса,
    /// наружу передаётся номер выбранного пункта.
    /// </summary>
    ComboBox SettingsCombo(StackPanel group, string rowTitle, string description,
        string[] items, int selected, Action<int> changed, double width = 200)
    {
        // Only translated copies are shown. They keep the order of items, so SelectedIndex points
        // into the caller's array.
        var box = new ComboBox
        {
            Width = width,
            Height = 36,
            MinHeight = 36,
            ItemsSource = items.Select(i => owner.TranslateUi(i)).ToArray(),
        };
        // The selection is set before SelectionChanged is subscribed, so showing the page reports
        // no change.
        box.SelectedIndex = selected;
        box.SelectionChanged += (_, _) => { changed(box.SelectedIndex); Saved(rowTitle); };
        SettingsRow(group, rowTitle, description, box);
        return box;
    }

    /// <summary>Число с выбранной единицей (секунды, процент, слово). Подтверждение — Enter или уход с поля.</summary>
    TextBox SettingsNumber(StackPanel group, string rowTitle, string description, double value, double min, double max, string unit, Action<double> changed, string format = "0")
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Invariant culture makes the text always use a dot, whatever the system locale.
        var box = new TextBox { Width = 84, Height = 36, Text = value.ToString(format, CultureInfo.InvariantCulture), TextAlignment = TextAlignment.Center };
        panel.Children.Add(box);
        var label = owner.UiText(unit, 12.5, muted: true);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(8, 0, 0, 0);
        label.MinWidth = 54;
        panel.Children.Add(label);

        // last holds the most recently accepted value. Bad input and Escape restore it.
        var last = value;
        void Commit()
        {
            // A comma becomes a dot, so "1,5" parses as 1.5. Text that fails to parse is replaced
            // by last, and neither changed nor Saved runs.
            if (!double.TryParse(box.Text.Replace(",", ".").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            { box.Text = last.ToString(format, CultureInfo.InvariantCulture); return; }
            // The value is clamped to [min, max], then rounded to whole numbers when format is "0"
            // and to 2 decimals otherwise. For example, with min 1 and max 60, the input "75,4"
            // gives 75.4, is clamped to 60, and is shown as "60".
            number = Math.Round(Math.Min(max, Math.Max(min, number)), format == "0" ? 0 : 2);
            last = number;
            box.Text = number.ToString(format, CultureInfo.InvariantCulture);
            // Commit runs on every Enter and on every focus loss, so changed and Saved are called
            // even when the number equals the previous one.
            changed(number);
            Saved(rowTitle);
        }
        box.LostKeyboardFocus += (_, _) => Commit();
        // Escape only puts back the last accepted text. A later focus loss commits that restored
        // value again.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); } else if (e.Key == Key.Escape) { box.Text = last.ToString(format, CultureInfo.InvariantCulture); } };
        SettingsRow(group, rowTitle, description, panel);
        // The TextBox is returned, not the panel with the unit label.
        return box;
    }

    /// <summary>Строка-кнопка: действие прямо в карточке настроек.</summary>
    void SettingsButton(StackPanel group, string rowTitle, string description, string button, Action act, bool primary = false)
    {
        // A primary button takes the "PrimaryButton" style; any other button keeps its default
        // look with a "Line" border. A click only invokes act, and Saved is not called, unlike the
        // other row helpers.
        var btn = new Button { Content = owner.TranslateUi(button), Height = 36, MinWidth = 120, Padding = new Thickness(14, 0, 14, 0), BorderThickness = new Thickness(1) };
        if (primary) btn.Style = (Style)owner.FindResource("PrimaryButton");
        else btn.SetResourceReference(Control.BorderBrushProperty, "Line");
        btn.Click += (_, _) => act();

        SettingsRow(group, rowTitle, description, btn);
    }

    // ---------------------------------------------------------------
    // Страницы
    // ---------------------------------------------------------------

    void BuildAppearancePage()
    {
        // The section object holds the theme tiles, accent rings and language box, and a reference
        // back to this scope, so its refresh methods and handlers can reach them.
        var section = new AppearanceSection { scope = this };
        // Both appearance groups are added to look with empty titles.
        var theme = SettingsGroup(look, "");

        // Плитки схем: одна плитка — одна фиксированная схема листа и окружения.
        var schemes = new StackPanel { Orientation = Orientation.Horizontal };
        section.tiles = new List<(Border, bool)>();
        (string name, bool dark)[] options = { ("Светлая", false), ("Тёмная", true) };
        foreach (var (name, isDark) in options)
        {
            var preview = new Grid { Width = 112, Height = 70 };
            var canvas = new Border { CornerRadius = new CornerRadius(7) };
            // The preview brushes are fixed per scheme and go into fixedPaint paired with their
            // element, rather than being assigned to Background here.
            fixedPaint.Add((canvas, new SolidColorBrush(isDark ? System.Windows.Media.Color.FromRgb(11, 13, 18) : System.Windows.Media.Color.FromRgb(244, 245, 249))));
            preview.Children.Add(canvas);
            var sidebar = new Border { Width = 28, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(7, 0, 0, 7) };
            fixedPaint.Add((sidebar, new SolidColorBrush(isDark ? System.Windows.Media.Color.FromRgb(18, 21, 28) : System.Windows.Media.Color.FromRgb(255, 255, 255))));
            preview.Children.Add(sidebar);
            var paper = new Border { Width = 50, Height = 50, Margin = new Thickness(40, 10, 10, 0), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2) };
            // The paper is white in both previews, matching the row's note that the script sheet
            // stays white.
            fixedPaint.Add((paper, Brushes.White));
            preview.Children.Add(paper);
            var tile = new StackPanel();
            tile.Children.Add(preview);
            var label = owner.UiText(name, 12.5, bold: true); label.HorizontalAlignment = HorizontalAlignment.Center; label.Margin = new Thickness(0, 6, 0, 0);
            tile.Children.Add(label);
            var card = new Border { Child = tile, Padding = new Thickness(6), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent };
            // Each tile gets its own handler instance that carries that tile's isDark, so a click
            // applies the scheme of the tile that was clicked.
            card.MouseLeftButtonUp += new ThemeTileHandler { isDark = isDark, section = section }.OnTileClick;
            section.tiles.Add((card, isDark));
            schemes.Children.Add(card);
        }
        // The refresh runs after the loop, so the initial marking covers both tiles.
        section.RefreshThemeTiles();
        SettingsRow(theme, "Тема", "Лист сценария всегда белый — так вёрстка совпадает с печатью.", schemes, controlBelow: true);

        // Акцент — круглый образец цвета в кольце.
        var accents = new (string key, string colour, string name)[]
        {
            ("Indigo", "#5B5BD6", "Индиго"), ("Copper", "#C2552F", "Терракотовый"),
            ("Amber", "#B7700F", "Янтарный"), ("Mint", "#138A6D", "Мятный"),
            ("Ruby", "#C0344F", "Рубиновый"), ("Slate", "#475569", "Графитовый"),
        };
        var accentPanel = new StackPanel { Orientation = Orientation.Horizontal };
        section.accentRings = new List<(Border, string)>();
        foreach (var (key, hex, name) in accents)
        {
            // The swatch colour is fixed from the hex value. The ring border uses "PrimaryText",
            // so it follows the current theme.
            var swatch = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = HexBrush(hex) };
            var ring = new Border { Child = swatch, Padding = new Thickness(3), CornerRadius = new CornerRadius(17), Margin = new Thickness(0, 0, 4, 0), Cursor = Cursors.Hand, ToolTip = owner.TranslateUi(name), Background = Brushes.Transparent };
            ring.SetResourceReference(Border.BorderBrushProperty, "PrimaryText");
            // The handler carries the accent key, not the hex colour.
            ring.MouseLeftButtonUp += new AccentHandler { key = key, section = section }.OnAccentClick;
            section.accentRings.Add((ring, key));
            accentPanel.Children.Add(ring);
        }
        // Runs once all six rings exist, so the current accent can be marked among them.
        section.RefreshAccentRings();
        SettingsRow(theme, "Цвет акцента", "Кнопки, выделение, таймлайн и метки.", accentPanel);

        var languages = new[] { "Русский", "Қазақша", "English" };
        // The mapping must match the order of languages: "kk" gives 1, "en" gives 2, and any other
        // value gives 0 (Русский). The names are shown as written, without TranslateUi.
        // SelectedIndex is set before the handler is attached, so it triggers no change.
        var langBox = section.langBox = new ComboBox { Width = 200, Height = 36, MinHeight = 36, ItemsSource = languages, SelectedIndex = owner._settings.UiLanguage switch { "kk" => 1, "en" => 2, _ => 0 } };
        langBox.SelectionChanged += section.OnLanguageChanged;
        SettingsRow(theme, "Язык интерфейса", "Interface language · Интерфейс тілі. Текст сценария не меняется.", langBox);

        var panels = SettingsGroup(look, "");
        // The timeline and inspector toggles store the flag and re-run ApplyResponsiveLayout right
        // away. The splash toggle below only stores its flag.
        SettingsCheck(panels, "Таймлайн внизу окна", "Карта актов и сцен с перетаскиванием и живым хронометражем.", owner._settings.ShowTimeline, v => { owner._settings.ShowTimeline = v; owner.ApplyResponsiveLayout(); });
        SettingsCheck(panels, "Инспектор справа", "Сцена, умный разбор и заметки — на широком экране.", owner._settings.ShowSceneCards, v => { owner._settings.ShowSceneCards = v; owner.ApplyResponsiveLayout(); });
        SettingsCheck(panels, "Заставка при запуске", "Баннер ValvoLor с номером версии, пока программа загружается.", owner._settings.ShowSplash, v => owner._settings.ShowSplash = v);
    }
    }
}
