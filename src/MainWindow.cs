/*
 * Builds and runs the modal dialog that collects a new scenario's title, author, paper size,
 * cover-page flag and starting template, and returns the result as ProjectData.
 * CreateProjectDialog lays out a two-column window: the form fields on the left and a gallery of
 * template cards from ScriptTemplates on the right. A NewProjectForm instance holds the shared
 * state: the controls, the chosen paper value, the chosen template index and the result. The click
 * and key handlers write to it and then call its refresh methods. The dialog returns form.result
 * only when the window closes with a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ValvoLor;

public partial class MainWindow : Window
{
        /// <summary>
        /// Blocks until the dialog closes and returns null when it is cancelled or closed without a
        /// true result.
        /// </summary>
        private ProjectData? CreateProjectDialog(Window? owner = null)
    {
        var window = NewToolWindow("Новый сценарий", 980, 660);
        // With no explicit owner, the main window owns the dialog, so the dialog stays above it
        // and is centred relative to it.
        window.Owner = owner ?? this;
        // The minimum size is capped by the work area so it can never exceed the screen. For
        // example, a 780-pixel-wide work area gives Min(820, 744) = 744.
        window.MinWidth = Math.Min(820, SystemParameters.WorkArea.Width - 36);
        window.MinHeight = Math.Min(560, SystemParameters.WorkArea.Height - 60);
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var left = new StackPanel { Margin = new Thickness(34, 30, 30, 20) };
        // The form object is captured by every handler below, so all of them read and write the
        // same selection state.
        var form = new NewProjectForm { owner = this, left = left, window = window };
        var leftBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        // A resource reference rather than a fixed brush lets the panel follow theme changes while
        // the dialog is open.
        leftBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
        leftBorder.SetResourceReference(Border.BorderBrushProperty, "Line");
        root.Children.Add(leftBorder);

        var eyebrow = UiText(TranslateUi("Новый сценарий"), 13, false, true);
        eyebrow.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        left.Children.Add(eyebrow);
        var heading = UiText(TranslateUi("С чего начнём?"), 28, false, true);
        heading.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
        heading.Margin = new Thickness(0, 6, 0, 0);
        left.Children.Add(heading);
        var intro = UiText(TranslateUi("Название и автор попадут на титульную страницу. Всё можно поменять потом."), 13, true);
        intro.TextWrapping = TextWrapping.Wrap;
        intro.LineHeight = 20;
        intro.Margin = new Thickness(0, 6, 0, 18);
        left.Children.Add(intro);

        // The chained assignment stores the box on the form and keeps a local that the focus
        // handlers use.
        var titleBox = form.title = form.AddField("Название", "", "Например: Последний автобус");
        var authorBox = form.author = form.AddField("Автор", _settings.DefaultAuthor, "Имя и фамилия");
        var paperLabel = UiText(TranslateUi("Формат листа"), 12, true, true);
        paperLabel.Margin = new Thickness(2, 16, 0, 6);
        left.Children.Add(paperLabel);
        // Only the exact, case-sensitive string "Letter" selects Letter. Any other value,
        // including null, falls back to A4.
        form.paper = _settings.DefaultPaperSize == "Letter" ? "Letter" : "A4";
        var paperPanel = new StackPanel { Orientation = Orientation.Horizontal };
        var chips = form.chipButtons = new List<(Button, string)>();
        // Each tuple pairs the stored value with its display label. Only the label passes through
        // TranslateUi.
        foreach (var (value, label) in new[] { ("A4", "A4 · Европа, СНГ"), ("Letter", "US Letter") })
        {
            var chip = new Button { Content = TranslateUi(label), Height = 36, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 8, 0), BorderThickness = new Thickness(1) };
            // The foreach variable is fresh on each iteration, so each chip's handler sets its own
            // paper value.
            chip.Click += (_, _) => { form.paper = value; form.RefreshPaperChips(); };
            chips.Add((chip, value));
            paperPanel.Children.Add(chip);
        }
        // This runs once every chip exists, so the initial paper choice is highlighted before any
        // click.
        form.RefreshPaperChips();
        left.Children.Add(paperPanel);
        var coverCheck = form.cover = new CheckBox { IsChecked = true, Margin = new Thickness(2, 20, 0, 0) };
        var coverLabel = new StackPanel();
        coverLabel.Children.Add(UiText(TranslateUi("Титульная страница"), 13.5, false, true));
        var coverHint = UiText(TranslateUi("Название, автор и дата первой редакции — первым листом в PDF."), 12, true);
        coverHint.TextWrapping = TextWrapping.Wrap;
        coverLabel.Children.Add(coverHint);
        coverCheck.Content = coverLabel;
        left.Children.Add(coverCheck);
        // The error line starts empty and uses the theme's Danger brush for any message later
        // written to it.
        var error = form.error = UiText("", 12.5);
        error.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        error.TextWrapping = TextWrapping.Wrap;
        error.Margin = new Thickness(2, 14, 0, 0);
        left.Children.Add(error);
        var right = new StackPanel { Margin = new Thickness(32, 30, 34, 20) };
        var rightScroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(rightScroll, 1);
        root.Children.Add(rightScroll);
        var structureTitle = UiText(TranslateUi("Структура"), 16, false, true);
        right.Children.Add(structureTitle);
        var structureHint = UiText(TranslateUi("Стартовые сцены по актам. Их можно переименовать, удалить или добавить новые."), 12.5, true);
        structureHint.TextWrapping = TextWrapping.Wrap;
        structureHint.Margin = new Thickness(0, 4, 0, 16);
        right.Children.Add(structureHint);
        // Each pair is a card and its check badge, stored in the same order as ScriptTemplates so
        // a list position matches a template index.
        var cards = form.cards = new List<(Border, Border)>();
        var gallery = new UniformGrid { Columns = 2 };
        right.Children.Add(gallery);
        for (var n = 0; n < ScriptTemplates.Length; n++)
        {
            // A for-loop variable is shared by all iterations, so this copy is needed. Without it,
            // every card's handlers would see n after the loop ended, which equals
            // ScriptTemplates.Length.
            var index = n;
            var template = ScriptTemplates[n];
            var content = new StackPanel();
            var topRow = new DockPanel();
            // The badge starts collapsed. Its pairing in cards lets the form's refresh code reach
            // it.
            var check = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Top, Child = new TextBlock { Text = "\uE73E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            check.SetResourceReference(Border.BackgroundProperty, "Accent");
            ((FrameworkElement)check.Child).SetResourceReference(TextBlock.ForegroundProperty, "Surface");
            DockPanel.SetDock(check, Dock.Right);
            topRow.Children.Add(check);
            var iconTile = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(11), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = template.Glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            iconTile.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
            ((FrameworkElement)iconTile.Child).SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            topRow.Children.Add(iconTile);
            content.Children.Add(topRow);
            var cardTitle = UiText(TranslateUi(template.Name), 15, false, true);
            cardTitle.Margin = new Thickness(0, 12, 0, 0);
            content.Children.Add(cardTitle);
            content.Children.Add(UiText(TranslateUi(template.Meta), 12, true));
            var bar = new Grid { Height = 8, Margin = new Thickness(0, 12, 0, 12) };
            // Every scene gets an equal star-sized column. Segments after the first get a 2-pixel
            // left margin as a gap.
            for (var act = 0; act < template.Scenes; act++)
            {
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var segment = new Border { CornerRadius = new CornerRadius(4), Margin = new Thickness(act == 0 ? 0 : 2, 0, 0, 0) };
                // A single-scene template uses act 0 and the neutral Line brush. Otherwise
                // StoryStructure.TemplateAct maps the scene position to an act, whose colour key
                // comes from ActColorKeys.
                var actIndex = template.Scenes == 1 ? 0 : StoryStructure.TemplateAct(act, template.Scenes);
                segment.SetResourceReference(Border.BackgroundProperty, template.Scenes == 1 ? "Line" : ActColorKeys[actIndex]);
                Grid.SetColumn(segment, act);
                bar.Children.Add(segment);
            }
            content.Children.Add(bar);
            var desc = UiText(TranslateUi(template.Description), 12.5, true);
            desc.TextWrapping = TextWrapping.Wrap;
            desc.LineHeight = 18;
            content.Children.Add(desc);
            var card = new Border { Child = content, CornerRadius = new CornerRadius(14), Padding = new Thickness(18), Margin = new Thickness(0, 0, 12, 12), Cursor = System.Windows.Input.Cursors.Hand, Focusable = true };
            card.SetResourceReference(Border.BackgroundProperty, "Surface");
            // Picking a card records its index, refreshes the highlight, then focuses and selects
            // the title so the user can type a name at once.
            card.MouseLeftButtonUp += (_, _) => { form.chosen = index; form.RefreshCards(); titleBox.Focus(); titleBox.SelectAll(); };
            // Enter and Space mirror the click on a focused card. Marking the event handled stops
            // it from routing any further.
            card.KeyDown += (_, args) => { if (args.Key is not (System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space)) return; form.chosen = index; form.RefreshCards(); titleBox.Focus(); titleBox.SelectAll(); args.Handled = true; };
            // Border is not a tab stop by default, so this setting is what lets Tab reach the
            // cards.
            KeyboardNavigation.SetIsTabStop(card, true);
            // Hover colouring is skipped on a focused card so it does not overwrite that card's
            // current background.
            card.MouseEnter += (_, _) => { if (card.IsFocused) return; card.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt"); };
            card.MouseLeave += (_, _) => { if (card.IsFocused) return; card.SetResourceReference(Border.BackgroundProperty, "Surface"); };
            cards.Add((card, check)); gallery.Children.Add(card);
        }

        // The initial refresh runs after the loop, so every card is in the list when the starting
        // selection is drawn.
        form.RefreshCards();
        var foot = new Grid { Margin = new Thickness(34, 14, 34, 20) };
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var hintText = UiText(TranslateUi("Enter — создать, Esc — закрыть."), 12, true);
        hintText.VerticalAlignment = VerticalAlignment.Center;
        foot.Children.Add(hintText);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // IsCancel makes Esc close the modal dialog with a false result. This is why only the
        // Create button gets a Click handler.
        var cancelButton = new Button { Content = TranslateUi("Отмена"), IsCancel = true, MinWidth = 104, Height = 40, Padding = new Thickness(16, 0, 16, 0), BorderThickness = new Thickness(1) };
        cancelButton.SetResourceReference(Control.BorderBrushProperty, "Line");
        // IsDefault makes Enter trigger this button, which matches the footer hint.
        var createButton = new Button { Content = TranslateUi("Создать сценарий"), IsDefault = true, MinWidth = 176, Height = 40, Padding = new Thickness(20, 0, 20, 0), Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("PrimaryButton") };
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(createButton);
        Grid.SetColumn(buttons, 1);
        foot.Children.Add(buttons);
        var footBorder = new Border { Child = foot, BorderThickness = new Thickness(0, 1, 0, 0) };
        footBorder.SetResourceReference(Border.BorderBrushProperty, "Line");
        Grid.SetRow(footBorder, 1);
        // The footer spans both columns, under the form and the gallery.
        Grid.SetColumnSpan(footBorder, 2);
        root.Children.Add(footBorder);

        // OnCreate is the only path that can produce form.result and a true dialog result. Cancel,
        // Esc and the window's close button all end with null.
        createButton.Click += form.OnCreate;
        window.Content = root;
        // Focus is set on Loaded because the text box must be in the live visual tree of a shown
        // window before it can take keyboard focus.
        window.Loaded += (_, _) => { titleBox.Focus(); titleBox.SelectAll(); };
        // ShowDialog returns a nullable bool. Only true yields the result; false or null both give
        // null to the caller.
        return window.ShowDialog() == true ? form.result : null;
    }
}
