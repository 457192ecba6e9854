/*
 * Shows the modal start hub that runs before the editor. The left column offers create,
 * open-local, cloud-download and demo actions plus a plan usage meter, and the right column lists
 * recent projects. A HubScope instance carries the state the window and its handlers share, above
 * all the chosen flag that each successful action sets before setting DialogResult. A local
 * function rebuilds the recent list from the settings' recent files, dropping paths the hub does
 * not accept as project files, and shows an empty state when none remain. Closing without a choice
 * shuts the application down, and the method returns whether a project was loaded.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Media = System.Windows.Media;
using Imaging = System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Threading = System.Threading;
using Linq = System.Linq;
using Input = System.Windows.Input;
using Documents = System.Windows.Documents;
using Microsoft.Win32;
using Media3D = System.Windows.Media.Media3D;
using RegistryKey = Microsoft.Win32.RegistryKey;
using CommandManager = System.Windows.Input.CommandManager;
using Application = System.Windows.Application;
using Panel = System.Windows.Controls.Panel;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;

namespace ValvoLor;

public partial class MainWindow
{
    // ══════════ Welcome / hub ══════════

    public bool ShowWelcomeWindow()
    {
        // Background and Foreground are looked up once with FindResource, so unlike the
        // SetResourceReference calls below they keep the brushes present at creation.
        var window = new Window {
            Title = "ValvoLor",
            Width = 1180,
            Height = 780,
            MinWidth = 920,
            MinHeight = 640,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = (Brush)FindResource("Canvas"),
            Foreground = (Brush)FindResource("Ink")
        };
        ApplyDialogOwner(window);

        var shell = new Grid();
        // hub holds what the handlers share: paths starts empty and is filled by Rebuild, and
        // chosen stays false until an action loads a project.
        var hub = new HubScope { owner = this, window = window, dataFolder = Path.GetFullPath(UserSettings.DataFolder), paths = [] };
        // RecentPaths and PruneRecent apply the same IsProjectFile test from opposite sides. One
        // keeps the accepted paths for display, and the other forgets the rejected ones from the
        // settings.
        List<string> RecentPaths() => _settings.RecentFiles.Where(hub.IsProjectFile).ToList();
        // ToList copies the rejected paths before the loop, so forgetting entries from RecentFiles
        // does not change the sequence being enumerated.
        void PruneRecent() { foreach (var stale in _settings.RecentFiles.Where(p => !hub.IsProjectFile(p)).ToList()) hub.ForgetRecent(stale); }

        // Мягкое свечение сверху.
        shell.Children.Add(new Border {
            Height = 300,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new RadialGradientBrush(Color.FromArgb(70, 124, 58, 237), Color.FromArgb(0, 124, 58, 237)) {
                RadiusX = 0.6,
                RadiusY = 1.0,
                Center = new Point(0.5, 0.35)
            }
        });

        // There are three columns: a fixed 380 pixels for the actions, a 40-pixel gap, and the
        // remaining width for recent projects.
        var root = new Grid { Margin = new Thickness(48, 40, 48, 32) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // ── LEFT: Brand & Actions ──
        var actions = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 380 };
        
        // Logo / App Name
        var brandRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 40) };
        // The logo is loaded here and again on Loaded. When LoadLogo returns null the host stays
        // empty but keeps its 44-pixel slot, so the app name does not shift.
        var logoHost = new ContentControl { Width = 44, Height = 44 };
        var logo = StartupSplash.LoadLogo();
        if (logo != null) logoHost.Content = new Image { Source = logo, Width = 44, Height = 44 };
        brandRow.Children.Add(logoHost);
        brandRow.Children.Add(new TextBlock {
            Text = TranslateUi("ValvoLor", false),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Ink")
        });
        actions.Children.Add(brandRow);

        // Create Button
        var create = new Button {
            Content = TranslateUi("Создать сценарий", false),
            Style = (Style)FindResource("PrimaryButton"),
            Height = 52,
            Padding = new Thickness(24, 0, 24, 0),
            Margin = new Thickness(0, 0, 0, 12)
        };
        // Either guard can stop creation: EnsureCanCreateProject refuses, or CreateProjectDialog
        // returns null. In both cases the hub stays open.
        create.Click += (_, _) => {
            if (!EnsureCanCreateProject(window)) return;
            var data = CreateProjectDialog(window);
            if (data is null) return;

            // Recovery data is discarded before loading. The empty saved signature together with
            // MarkDirty(true) leaves the new project counted as unsaved.
            DeleteRecovery();
            LoadProject(data, null, false);
            _savedSignature = "";
            MarkDirty(true);   // fresh project → диск дотянется через ленту, без Ctrl+S
            RegisterNewProject();
            // chosen must be set before DialogResult, because assigning DialogResult closes the
            // modal window. Otherwise the Closed handler would still see false and shut the
            // application down.
            hub.chosen = true;
            window.DialogResult = true;
        };
        actions.Children.Add(create);

        // Open Local Button
        var openLocal = new Button {
            Content = TranslateUi("Открыть локальный проект", false),
            Style = (Style)FindResource("GhostButton"),
            Height = 52,
            Padding = new Thickness(24, 0, 24, 0),
            Margin = new Thickness(0, 0, 0, 12)
        };
        openLocal.Click += (_, _) => {
            var dlg = new OpenFileDialog {
                Filter = "Проекты ValvoLor (*.valvolor;*.valvolorx)|*.valvolor;*.valvolorx|Обычный проект (*.valvolor)|*.valvolor|Защищённый проект (*.valvolorx)|*.valvolorx",
                Title = "Открыть проект"
            };
            // Only a confirmed dialog opens a file. The same path-based OpenProject also serves
            // the cloud button and the recent rows.
            if (dlg.ShowDialog(window) == true) hub.OpenProject(dlg.FileName);
        };
        actions.Children.Add(openLocal);

        // Open Cloud Button
        var openCloud = new Button {
            Content = TranslateUi("Скачать с облака", false),
            Style = (Style)FindResource("GhostButton"),
            Height = 52,
            Padding = new Thickness(24, 0, 24, 0),
            Margin = new Thickness(0, 0, 0, 24)
        };
        openCloud.Click += (_, _) => {
            // A null from ShowCloudWindow means nothing was fetched, so nothing is opened and the
            // hub stays up.
            var cloudPath = ShowCloudWindow();
            if (cloudPath != null) hub.OpenProject(cloudPath);
        };
        actions.Children.Add(openCloud);

        // Demo
        var demo = new Button {
            Content = TranslateUi("Демо-сценарий", false),
            Style = (Style)FindResource("GhostButton"),
            Height = 44,
            Padding = new Thickness(24, 0, 24, 0),
            Margin = new Thickness(0, 12, 0, 0)
        };
        demo.Click += (_, _) => {
            // The demo follows the create path but records its state with SetSaveState. It does
            // not call RegisterNewProject or MarkDirty.
            DeleteRecovery();
            LoadProject(CreateDemo(), null, false);
            _savedSignature = "";
            SetSaveState("Демо-сценарий", true);
            hub.chosen = true;
            window.DialogResult = true;
        };
        actions.Children.Add(demo);

        // Тариф: сколько проектов бесплатной версии занято (HubScope.UpdatePlan), щелчок открывает окно тарифа.
        hub.planLine = new TextBlock { Margin = new Thickness(0, 18, 0, 6), Cursor = Input.Cursors.Hand, TextWrapping = TextWrapping.Wrap };
        hub.planLine.MouseLeftButtonUp += hub.OnPlanLineClick;
        // The fill sits left-aligned on top of the full-width track in the same grid cell, so any
        // width below the meter's 252 pixels shows a partly filled bar.
        hub.fill = new Border { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(3), Background = (Brush)FindResource("Accent") };
        hub.meter = new Grid { Width = 252, Height = 6, HorizontalAlignment = HorizontalAlignment.Left };
        hub.meter.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = (Brush)FindResource("Line") });
        hub.meter.Children.Add(hub.fill);
        actions.Children.Add(hub.planLine);
        actions.Children.Add(hub.meter);
        hub.UpdatePlan();
        Grid.SetColumn(actions, 0); root.Children.Add(actions);

        // ── RIGHT: Recent Projects ──
        var right = new DockPanel();
        var rightHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
        var recentStack = new StackPanel();

        var recentTitle = UiText(TranslateUi("Недавние проекты", false), 18, bold: true);
        recentTitle.VerticalAlignment = VerticalAlignment.Center;
        rightHeader.Children.Add(recentTitle);
        // countText inside the count border forms a pill with the number of listed projects.
        // Rebuild sets the text and collapses the pill when the list is empty.
        var countText = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold };
        countText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        var count = new Border {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = countText
        };
        count.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
        rightHeader.Children.Add(count);
        DockPanel.SetDock(rightHeader, Dock.Top);
        right.Children.Add(rightHeader);
        var footer = UiText(TranslateUi("Правый клик по проекту открывает дополнительные действия.", false), 12, muted: true);
        footer.Margin = new Thickness(0, 12, 0, 0);
        DockPanel.SetDock(footer, Dock.Bottom);
        right.Children.Add(footer);
        // The ScrollViewer is added last without a dock, so it takes whatever height the header
        // and footer leave.
        right.Children.Add(new ScrollViewer { Content = recentStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(right, 2); root.Children.Add(right);

        // Rebuild regenerates the whole right column in this order: prune the settings, clear the
        // stack, recount, then add either the empty state or one row per path. Each row hands its
        // host grid and path to the hub's open, remove and delete methods.
        void Rebuild()
        {
            PruneRecent();
            recentStack.Children.Clear();
            // paths is refreshed inside the assignment, so the count text and the row loop below
            // use the same list. For example, three accepted paths make the pill read 3 and keep
            // the footer visible.
            countText.Text = (hub.paths = RecentPaths()).Count.ToString();
            count.Visibility = hub.paths.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            footer.Visibility = hub.paths.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            if (hub.paths.Count == 0) {
                // Спокойное «пусто»-состояние: без тяжёлой карточки,
                // только мягкая подпись и два чётких действия.
                var emptyState = new StackPanel {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 54, 0, 0),
                    MaxWidth = 420
                };
                // Пустое состояние остаётся в общем визуальном языке ValvoLor:
                // не заглушка с системным «?» (так выглядят отсутствующие
                // иконки в любой Windows-программе), а минималистичный
                // абстрактный node-graph — ровно тот же язык, что у логотипа
                // программы и области редактора схемы сценария.
                var emptyGraph = new Border {
                    Width = 92,
                    Height = 116,
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Padding = new Thickness(14, 18, 14, 14)
                };
                emptyGraph.SetResourceReference(Border.BackgroundProperty, "Surface");
                emptyGraph.SetResourceReference(Border.BorderBrushProperty, "Line");
                var emptyGraphStack = new StackPanel();
                // Five thin bars sketch a small graph. The first uses the accent brush, and the
                // bar of width 30 is the only one indented, by 18 pixels.
                foreach (var (width, accent) in new[] { (28d, true), (62d, false), (30d, false), (58d, false), (40d, false) }) {
                    var bar = new Border {
                        Height = 4,
                        Width = width,
                        CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(width == 30 ? 18 : 0, 0, 0, 9),
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    bar.SetResourceReference(Border.BackgroundProperty, accent ? "Accent" : "Line");
                    emptyGraphStack.Children.Add(bar);
                }
                emptyGraph.Child = emptyGraphStack;
                emptyState.Children.Add(emptyGraph);
                var emptyTitle = UiText(TranslateUi("Здесь появятся ваши сценарии", false), 18, bold: true);
                emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
                emptyTitle.Margin = new Thickness(0, 22, 0, 0);
                emptyState.Children.Add(emptyTitle);
                var emptyHint = UiText(TranslateUi("Создайте новый сценарий или откройте файл .valvolor — он сразу окажется в этом списке.", false), 13, muted: true);
                emptyHint.TextWrapping = TextWrapping.Wrap;
                emptyHint.TextAlignment = TextAlignment.Center;
                emptyHint.Margin = new Thickness(0, 6, 0, 18);
                emptyState.Children.Add(emptyHint);
                var emptyActions = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var emptyCreate = new Button {
                    Content = TranslateUi("Новый сценарий", false),
                    Style = (Style)FindResource("PrimaryButton"),
                    Height = 40,
                    Padding = new Thickness(18, 0, 18, 0),
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // Both empty-state buttons re-raise Click on the main create and demo buttons.
                // Their handlers, guards included, therefore live in one place.
                emptyCreate.Click += (_, _) => create.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                var emptyDemo = new Button {
                    Content = TranslateUi("Демо-сценарий", false),
                    Height = 40,
                    Padding = new Thickness(18, 0, 18, 0),
                    BorderThickness = new Thickness(1)
                };
                emptyDemo.SetResourceReference(BorderBrushProperty, "Line");
                emptyDemo.Click += (_, _) => demo.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                emptyActions.Children.Add(emptyCreate);
                emptyActions.Children.Add(emptyDemo);
                emptyState.Children.Add(emptyActions);
                recentStack.Children.Add(emptyState);
                return;
            }

            // Each path becomes a host grid holding a full-width row button with an overlaid
            // delete button.
            foreach (var path in hub.paths) {
                var localPath = path;

                string date = "";
                // The date is optional. If reading the write time throws an IO or permission
                // error, the row shows no date instead of failing the whole rebuild.
                try { date = HubWhen(File.GetLastWriteTime(localPath)); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                var name = Path.GetFileNameWithoutExtension(localPath);
                // Protection is judged only by the .valvolorx extension, compared without regard
                // to case.
                var protectedProject = localPath.EndsWith(".valvolorx", StringComparison.OrdinalIgnoreCase);

                var host = new Grid { Margin = new Thickness(0, 0, 6, 8) };
                // The 54-pixel right padding keeps the row content clear of the delete button
                // overlaid in the same grid cell.
                var button = new Button { BorderThickness = new Thickness(1), Padding = new Thickness(12, 10, 54, 10), HorizontalContentAlignment = HorizontalAlignment.Stretch, MinHeight = 68, ToolTip = localPath, Cursor = Input.Cursors.Hand };
                button.SetResourceReference(BackgroundProperty, "Surface");
                button.SetResourceReference(BorderBrushProperty, "Line");
                var dock = new DockPanel();
                // Маленькая квадратно-скругленная плашка слева: для защищенных
                // файлов дублируем иконку +Защищённый рядом с названием.
                var badge = new Border {
                    Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
                    Background = HubColor(name), Margin = new Thickness(0, 0, 14, 0)
                };
                // Protected files show an icon glyph. Other files show the first character of the
                // trimmed name in upper case, or S when the name is blank, so a file named " draft
                // " gives D.
                badge.Child = new TextBlock {
                    Text = protectedProject ? "\uE72E" : name.Trim().Length > 0 ? name.Trim()[..1].ToUpperInvariant() : "S",
                    FontFamily = protectedProject ? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") : new FontFamily("Segoe UI Variable Display, Segoe UI"),
                    FontSize = protectedProject ? 16 : 19,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                DockPanel.SetDock(badge, Dock.Left);
                dock.Children.Add(badge);
                var dateText = UiText(date, 12, true);
                dateText.VerticalAlignment = VerticalAlignment.Center;
                dateText.Margin = new Thickness(12, 0, 0, 0);
                DockPanel.SetDock(dateText, Dock.Right);
                dock.Children.Add(dateText);
                var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
                titleLine.Children.Add(new TextBlock { Text = name, FontSize = 15, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                if (protectedProject) {
                    var protectedBadge = new Border {
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(7, 1, 7, 2),
                        Margin = new Thickness(8, 1, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    protectedBadge.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
                    var protectedLabel = UiText(TranslateUi("Защищён", false), 10.5, bold: true);
                    protectedLabel.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                    protectedBadge.Child = protectedLabel;
                    titleLine.Children.Add(protectedBadge);
                }
                textStack.Children.Add(titleLine);
                // GetDirectoryName returns null for a root path, and in that case the full path is
                // shown instead.
                var pathText = UiText(Path.GetDirectoryName(localPath) ?? localPath, 11.5, muted: true);
                pathText.TextTrimming = TextTrimming.CharacterEllipsis;
                pathText.Margin = new Thickness(0, 3, 0, 0);
                textStack.Children.Add(pathText);
                dock.Children.Add(textStack);
                button.Content = dock;
                button.Click += (_, _) => hub.OpenProject(localPath);
                // Delete on a focused row is marked handled so the key goes no further. It reaches
                // the same DeleteProject call as the menu item and the hover button.
                button.PreviewKeyDown += (_, e) => { if (e.Key == Input.Key.Delete) { e.Handled = true; hub.DeleteProject(host, localPath); } };
                var menu = new ContextMenu();
                // Item translates the header, colours destructive entries with the Danger brush
                // and appends the entry to this row's own menu.
                void Item(string header, Action action, bool danger = false)
                {
                    var item = new MenuItem { Header = TranslateUi(header, false) };
                    if (danger) item.SetResourceReference(ForegroundProperty, "Danger");
                    item.Click += (_, _) => action();
                    menu.Items.Add(item);
                }
                Item("Открыть", () => hub.OpenProject(localPath));
                Item("Показать в папке", () => RevealInExplorer(localPath));
                menu.Items.Add(new Separator());
                Item("Убрать из списка", () => hub.RemoveFromList(host, localPath));
                Item("Удалить в Корзину…", () => hub.DeleteProject(host, localPath), true);
                button.ContextMenu = menu;
                host.Children.Add(button);
                // The delete button starts fully transparent and is revealed on hover or keyboard
                // focus. Opacity does not affect hit testing, so it can be clicked even before it
                // appears.
                var delete = new Button { Content = "\uE74D", Style = (Style)FindResource("RoundIconButton"), Margin = new Thickness(0, 0, 12, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, ToolTip = TranslateUi("Удалить проект или убрать из списка (Delete)", false), Opacity = 0 };
                delete.Click += (_, _) => hub.DeleteProject(host, localPath);
                host.Children.Add(delete);
                host.MouseEnter += (_, _) => RevealDelete(1);
                host.MouseLeave += (_, _) => RevealDelete(0);
                button.GotKeyboardFocus += (_, _) => RevealDelete(1);
                // Losing focus hides the button only when the pointer has also left the row, so
                // tabbing away while hovering keeps it shown.
                button.LostKeyboardFocus += (_, _) => { if (!host.IsMouseOver) RevealDelete(0); };
                void RevealDelete(double to)
                {
                    // When system menu animation is off, the opacity is set at once. Otherwise it
                    // fades in over 140 ms and out over 200 ms.
                    if (!SystemParameters.MenuAnimation) { delete.Opacity = to; return; }
                    delete.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(to > 0 ? 140 : 200)));
                }
                recentStack.Children.Add(host);
            }
        }

        // The list is built before the window appears; Loaded then localizes and animates what
        // Rebuild produced.
        Rebuild();

        window.Loaded += (_, _) => {
            var shellLogo = StartupSplash.LoadLogo();
            if (shellLogo != null) logoHost.Content = new Image { Source = shellLogo, Width = 44, Height = 44 };
            // LocalizeUi runs over the whole shell once the tree exists. Recent rows animate in 15
            // ms steps with at most 12 animated, and actions in 60 ms steps with at most 6.
            LocalizeUi(shell);
            AnimateChildrenIn(recentStack, stepMs: 15, maxAnimated: 12);
            AnimateChildrenIn(actions, stepMs: 60, maxAnimated: 6);
        };
        window.PreviewKeyDown += (_, e) => {
            // Escape closes the hub only when focus is outside the recent list; inside the list
            // the key is left to the rows.
            if (e.Key == Input.Key.Escape && Input.Keyboard.FocusedElement is Visual focused && !recentStack.IsAncestorOf(focused)) {
                window.Close();
                e.Handled = true;
            }
        };
        // Closing without a choice, whether by Escape or the title bar, ends the application.
        window.Closed += (_, _) => { if (!hub.chosen) Application.Current.Shutdown(); };
        shell.Children.Add(root);
        window.Content = shell;
        window.ShowDialog();
        // The value is read after ShowDialog returns, so it reports whether any action loaded a
        // project.
        return hub.chosen;
    }

    // The badge colour of a project in the list: the same name always gets the same colour.
    Brush HubColor(string name)
    {
        // This is a rolling hash with multiplier 31 that wraps on overflow. Masking with
        // int.MaxValue clears the sign bit so the modulo index is never negative, and "AB" gives
        // 65*31+66 = 2081.
        var hash = 0;
        foreach (var c in name) hash = unchecked(hash * 31 + c);
        return HexBrush(HubTileColors[(hash & int.MaxValue) % HubTileColors.Length]);
    }

    /// <summary>
    /// The day count compares calendar dates, so a file saved at 23:59 yesterday counts as 1 even
    /// minutes later. A file written today at 09:05 gives the translated today label plus ",
    /// 09:05". Older or future dates fall to the day-and-month form, which adds the year only
    /// outside the current year.
    /// </summary>
    string HubWhen(DateTime when) => (DateTime.Today - when.Date).Days switch
    {
        0 => TranslateUi("Сегодня", false) + ", " + when.ToString("HH:mm"),
        1 => TranslateUi("Вчера", false) + ", " + when.ToString("HH:mm"),
        _ => when.ToString(when.Year == DateTime.Today.Year ? "d MMM" : "d MMM yyyy", Culture)
    };
}
