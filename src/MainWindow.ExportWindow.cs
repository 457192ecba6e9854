/*
 * Builds the export-and-import dialog of the main window, plus small handler objects that the
 * window's other dialogs attach to their controls. OpenExchange creates one ExportDialogScope that
 * holds the dialog's controls and state. It wires tiles, tabs, the drop zone and the buttons to
 * that scope's methods, then shows the dialog modally. Exports go through ExportOne and ExportAll.
 * An import is first read and validated into a pending project, and only then opened as a new
 * project or merged into the current one. The remaining classes each carry the fields one group of
 * events needs: cloud usage, avatar loading, the new-project form with its paper chips and
 * template cards, usage meters and a plan-check button.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Xps.Packaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace ValvoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both menu commands export the whole project straight to one format, passing the main window
    /// where the dialog passes its own window.
    /// </summary>
    private void ExportPdf_Click(object sender, RoutedEventArgs e) => ExportOne(".pdf", this);
    private void ExportText_Click(object sender, RoutedEventArgs e) => ExportOne(".txt", this);

    /// <summary>
    /// Returns early when the flag already matches, so choosing the same option again adds no undo
    /// step and does not mark the project dirty. Otherwise the editor text is captured first, so
    /// the history snapshot holds the latest edits before the flag flips.
    /// </summary>
    private void SetExportTitlePage(bool on)
    {
        if (_project.TitlePage.Enabled == on) return;
        CaptureCurrent();
        RecordHistory();
        _project.TitlePage.Enabled = on;
        MarkDirty(true);
    }

    // Экспорт и импорт в одном окне: плитки форматов по группам ExportGroups и поле для файла. Каждый экспорт
    // идёт через ExportOne / ExportAll, то есть через лимит бесплатной версии (EnsureCanExport, CountExport).
    private void OpenExchange(bool importMode)
    {
        // Captures the editor first so the layout snapshot below includes text typed but not yet
        // stored in the project.
        CaptureCurrent();
        // layoutSnapshot is a deep copy made by a serialize and deserialize round trip. OnLoaded
        // can therefore paginate it on a worker thread while the live project stays with the UI
        // thread.
        var d = new ExportDialogScope
        {
            main = this, importing = importMode, tiles = [], window = NewToolWindow("Экспорт и импорт", 880, 640),
            layoutSnapshot = ProjectStorage.Deserialize(ProjectStorage.Serialize(_project)),
            exportList = new StackPanel { Margin = new Thickness(24, 8, 12, 20) },
            paper = UiText("", 12, true), facts = UiText("", 13),
            primary = new Button { Height = 40, Margin = new Thickness(0, 14, 0, 8), Style = (Style)FindResource("PrimaryButton") },
            staged = new StackPanel(), actions = new WrapPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) },
            dash = new Rectangle { StrokeThickness = 2, StrokeDashArray = [6, 4], RadiusX = 16, RadiusY = 16 },
            exportTab = new Button { Content = "Экспорт", Height = 34, MinWidth = 120, BorderThickness = new Thickness(0) },
            importTab = new Button { Content = "Импорт", Height = 34, MinWidth = 120, BorderThickness = new Thickness(0), Margin = new Thickness(6, 0, 0, 0) },
        };
        d.window.MinWidth = 720;
        d.window.MinHeight = 520;
        d.exportTab.Click += d.OnExportTab;
        d.importTab.Click += d.OnImportTab;
        // The primary button exports only the format of the chosen tile. ShowPane makes it the
        // default button on the export pane.
        d.primary.Click += d.OnExportSelected;
        foreach (var (group, formats) in ExportGroups)
        {
            var head = UiText(group, 12, true, true);
            head.Margin = new Thickness(2, 14, 0, 8);
            d.exportList.Children.Add(head);
            var row = new WrapPanel();
            foreach (var format in formats)
            {
                var glyph = new TextBlock { Text = format.Label, FontSize = 10.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var frame = new Border { Child = glyph, Width = 48, Height = 40, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1.5), Margin = new Thickness(0, 0, 12, 0) };
                var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                words.Children.Add(UiText(format.Name, 13.5, false, true));
                words.Children.Add(UiText(format.Description, 11.5, true));
                var tile = new Border { Child = new DockPanel { Children = { frame, words } }, Width = 250, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 10, 10), Focusable = true, Cursor = Cursors.Hand, ToolTip = format.Extension };
                var handlers = new ExportTileHandlers { format = format, dialog = d };
                // Two handlers share the left mouse press. The first selects and focuses the tile
                // on every press; the second exports on a double click. A double click therefore
                // selects first, then exports.
                tile.MouseLeftButtonDown += new ExportTileFocus { tile = tile, handlers = handlers }.OnTileClick;
                tile.MouseLeftButtonDown += handlers.OnTileMouseDown;
                tile.KeyDown += handlers.OnTileKeyDown;
                d.tiles.Add((format, tile, frame, glyph));
                row.Children.Add(tile);
            }
            d.exportList.Children.Add(row);
        }
        // Preselects the first format of the first group, so ExportGroups and its first group must
        // not be empty.
        d.SelectFormat(ExportGroups[0].Item2[0]);

        // Справа: факты о сценарии, титульный лист и кнопки экспорта.
        var side = new StackPanel { Margin = new Thickness(12, 22, 24, 20) };
        side.Children.Add(d.facts);
        // The two radio buttons start from the project's current title-page flag; their Checked
        // handlers live on the dialog scope.
        var titleOn = new RadioButton { Content = "С титульным листом", IsChecked = _project.TitlePage.Enabled, Margin = new Thickness(0, 16, 0, 4) };
        var titleOff = new RadioButton { Content = "Без титульного листа", IsChecked = !_project.TitlePage.Enabled };
        titleOn.Checked += d.TitlePageOn_Click;
        titleOff.Checked += d.TitlePageOff_Click;
        side.Children.Add(titleOn);
        side.Children.Add(titleOff);
        side.Children.Add(d.primary);
        var all = d.MakeActionButton("\uE8B7", "Все 9 форматов", "В новую папку");
        all.Click += d.OnExportAll;
        var title = d.MakeActionButton("\uE8A5", "Титульный лист…", "Название, автор, контакты");
        title.Click += (_, _) => d.OpenTitlePage();
        var stats = d.MakeActionButton("\uE9D2", "Статистика CSV", "Сцены, слова, хронометраж");
        stats.Click += (_, _) => d.OpenStats();
        side.Children.Add(all);
        side.Children.Add(title);
        side.Children.Add(stats);
        // The paper line is filled now, before the page count exists, and is rewritten in OnLoaded
        // once pagination has set pages.
        d.paper.Text = d.PaperLine();
        d.paper.Margin = new Thickness(0, 10, 0, 0);
        side.Children.Add(d.paper);
        d.exportPane = new Grid();
        d.exportPane.ColumnDefinitions.Add(new ColumnDefinition());
        // The right column is fixed at 280 pixels for facts and actions; the tile list takes the
        // remaining width and scrolls.
        d.exportPane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        d.exportPane.Children.Add(new ScrollViewer { Content = d.exportList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(side, 1);
        d.exportPane.Children.Add(side);

        // Импорт: поле для файла (перетащить или выбрать), затем карточка с найденными сценами и два действия.
        var zoneText = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var zoneTitle = UiText("Перетащите файл сюда", 16, false, true);
        zoneTitle.HorizontalAlignment = HorizontalAlignment.Center;
        zoneText.Children.Add(zoneTitle);
        var zoneHint = UiText("DOCX, ODT, FDX, Fountain, TXT или Markdown", 12, true);
        zoneHint.Margin = new Thickness(0, 4, 0, 12);
        zoneText.Children.Add(zoneHint);
        var browse = new Button { Content = "Выбрать файл…", Height = 36, MinWidth = 140, HorizontalAlignment = HorizontalAlignment.Center };
        browse.Click += d.OnBrowseImport;
        zoneText.Children.Add(browse);
        // The dashed border uses a resource reference so it follows the theme; the drag handlers
        // switch it between InputBorder and Accent.
        d.dash.SetResourceReference(Shape.StrokeProperty, "InputBorder");
        // A transparent background makes the whole zone hit-testable for drag and drop, not only
        // the dash and the text.
        var zone = new Grid { Height = 200, AllowDrop = true, Background = Brushes.Transparent, Children = { d.dash, zoneText } };
        zone.DragOver += d.OnDragOver;
        zone.DragLeave += d.OnDragLeave;
        zone.Drop += d.OnDrop;
        d.stagedCard = UiCard(d.staged, 18);
        d.stagedCard.Margin = new Thickness(0, 16, 0, 8);
        // The staged card and the two action buttons stay collapsed until StageImport has read a
        // file.
        d.stagedCard.Visibility = Visibility.Collapsed;
        var asNew = new Button { Content = "Открыть как новый проект", Height = 38, Padding = new Thickness(16, 0, 16, 0), Margin = new Thickness(0, 0, 8, 0), Style = (Style)FindResource("PrimaryButton") };
        asNew.Click += d.OnOpenAsNew;
        var append = new Button { Content = "Добавить сцены в текущий", Height = 38, Padding = new Thickness(16, 0, 16, 0) };
        append.Click += d.OnAppendScenes;
        d.actions.Children.Add(asNew);
        d.actions.Children.Add(append);
        var openInstead = new Button { Content = "Открыть проект ValvoLor…", Margin = new Thickness(0, 14, 0, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left };
        openInstead.SetResourceReference(Control.ForegroundProperty, "Accent");
        openInstead.Click += (_, _) => d.OpenProjectInstead();
        d.importPane = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel { Margin = new Thickness(24, 20, 24, 20), Children = { zone, d.stagedCard, d.actions, openInstead } },
        };

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 16, 24, 4), Children = { d.exportTab, d.importTab } };
        DockPanel.SetDock(tabs, Dock.Top);
        // Both panes sit in the same grid cell, and ShowPane decides which one is visible.
        d.window.Content = new DockPanel { Children = { tabs, new Grid { Children = { d.exportPane, d.importPane } } } };
        // Runs before the window is loaded, so it only sets visibility without the animation.
        d.ShowPane(importMode);
        d.window.Loaded += d.OnLoaded;
        // ShowDialog blocks until the window closes; OnLoaded starts pagination once the window
        // appears.
        d.window.ShowDialog();
    }

    private sealed partial class ExportDialogScope
    {
        /// <summary>
        /// The paper line is rebuilt after RunSafely returns.
        /// </summary>
        internal void OnExportAll(object sender, RoutedEventArgs e) {
            main.RunSafely("Экспорт", new Action(ExportAllNow));
            paper.Text = PaperLine();
        }

        internal void ExportAllNow() => main.ExportAll(window);

        internal void OnExportSelected(object sender, RoutedEventArgs e) {
            main.RunSafely("Экспорт", new Action(ExportSelectedNow));
            paper.Text = PaperLine();
        }

        /// <summary>
        /// Uses the format last chosen through SelectFormat, with the dialog window as owner.
        /// </summary>
        internal void ExportSelectedNow() => main.ExportOne(chosen.Extension, window);

        /// <summary>
        /// Reading and validation run inside RunSafely. pending and the card change only after
        /// StudioImport.Read and ProjectStorage.Validate have both returned.
        /// </summary>
        internal void StageImport(string file)
        {
            main.RunSafely("Импорт", () =>
            {
                ProjectData read = StudioImport.Read(file);
                ProjectStorage.Validate(read);
                pending = read;
                staged.Children.Clear();
                staged.Children.Add(main.UiText(Path.GetFileName(file), 16, false, true));
                // The summary shows the scene count, the word count with group separators, and the
                // estimated runtime summed over all scene timings of the imported project.
                staged.Children.Add(main.UiText($"{read.Scenes.Count} сцен · {WriterAnalysis.Analyze(read).Words:N0} слов · ≈ {RuntimeEstimate.Clock(RuntimeEstimate.Build(read).Sum(t => t.Seconds))}", 12, true, false));
                // The preview lists at most five scene titles, numbered with two digits; the first
                // scene shows as 01.
                TextBlock preview = main.UiText(string.Join("\n", read.Scenes.Take(5).Select((s, i) => $"{i + 1:00}   {s.Title}")), 13);
                preview.FontFamily = WriterFont;
                preview.Margin = new Thickness(0, 14, 0, 0);
                staged.Children.Add(preview);
                // The card and the open/append buttons become visible only once something is
                // staged.
                stagedCard.Visibility = actions.Visibility = Visibility.Visible;
                main.AnimateIn(stagedCard);
            });
        }

        internal void OnBrowseImport(object sender, RoutedEventArgs e)
        {
            // The first filter entry combines all accepted extensions; the later entries narrow
            // the list to one kind of file.
            OpenFileDialog fileDialog = new OpenFileDialog
            {
                Title = "Импорт сценария",
                Filter = "Сценарии и документы|*.docx;*.odt;*.fdx;*.fountain;*.txt;*.md|Word|*.docx|OpenDocument|*.odt|Final Draft|*.fdx|Fountain|*.fountain|Текст и Markdown|*.txt;*.md"
            };
            // ShowDialog returns a nullable bool, so only an explicit true stages the chosen file.
            if (fileDialog.ShowDialog(window) == true)
            {
                StageImport(fileDialog.FileName);
            }
        }

        internal void OnDragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, as a copy, and the dash turns Accent to show a valid
            // target. The event is marked handled so no later handler on the route replaces the
            // Effects set here.
            e.Effects = (e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None);
            dash.SetResourceReference(Shape.StrokeProperty, ((e.Effects == DragDropEffects.Copy) ? "Accent" : "InputBorder"));
            e.Handled = true;
        }

        internal void OnDragLeave(object sender, DragEventArgs e)
        {
            // Restores the neutral border when the drag leaves without a drop.
            dash.SetResourceReference(Shape.StrokeProperty, "InputBorder");
        }

        internal void OnDrop(object sender, DragEventArgs e)
        {
            dash.SetResourceReference(Shape.StrokeProperty, "InputBorder");
            // Only the first of several dropped files is staged; the pattern also rejects a null
            // or empty list.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
            {
                StageImport(files[0]);
            }
            e.Handled = true;
        }

        internal void OnOpenAsNew(object sender, RoutedEventArgs e)
        {
            // The checks short-circuit in order: something staged, then the project-creation
            // limit, then the unsaved-changes prompt. The prompt appears only when creating a
            // project is allowed.
            if (pending != null && main.EnsureCanCreateProject(window) && main.ConfirmLeave())
            {
                // Acts are assigned before loading and the recovery data of the old project is
                // deleted. The project then loads with no file path, and the empty saved signature
                // plus MarkDirty(true) make it count as unsaved.
                StoryStructure.AssignActs(pending);
                main.DeleteRecovery();
                main.LoadProject(pending, null);
                main._savedSignature = "";
                main.MarkDirty(true);
                main.RegisterNewProject();
                window.Close();
            }
        }

        internal void OnAppendScenes(object sender, RoutedEventArgs e)
        {
            if (pending != null)
            {
                // The merge runs inside RunSafely; if it throws, the window.Close at the end of
                // AppendScenesNow is not reached and the dialog stays open.
                main.RunSafely("Добавление сцен", new Action(AppendScenesNow));
            }
        }

        internal void AppendScenesNow()
        {
            // Captures the editor text before merging, so the latest edits of the current project
            // are part of both the merge and the undo entry.
            main.CaptureCurrent();
            ProjectData result = StudioImport.AppendScenes(main._project, pending);
            main.RecordHistory();
            // The saved signature and file stamp are kept across LoadProject and then put back, so
            // the project stays tied to its file; MarkDirty then flags the merge.
            string savedSignature = main._savedSignature;
            DateTime? fileStamp = main._fileStamp;
            // The scene count before loading becomes the index selected afterwards. With 12 scenes
            // before the merge, Scenes[12] is selected in the merged project.
            int firstAppended = main._project.Scenes.Count;
            // preserveHistory keeps the undo stack, including the entry recorded just above.
            main.LoadProject(result, main._filePath, preserveHistory: true);
            main._savedSignature = savedSignature;
            main._fileStamp = fileStamp;
            main.MarkDirty();
            main.SelectScene(main._project.Scenes[firstAppended]);
            window.Close();
        }

        internal void OpenProjectInstead()
        {
            // Closes this dialog first, then runs the normal open command with the main window as
            // sender.
            window.Close();
            main.OpenProject_Click(main, new RoutedEventArgs());
        }

        internal void ShowPane(bool imp)
        {
            // changed is computed before selected is updated. The pane animates only on a real
            // switch once the window is loaded, so the first call from OpenExchange only sets
            // visibility.
            bool changed = selected != imp;
            selected = imp;
            importPane.Visibility = ((!imp) ? Visibility.Collapsed : Visibility.Visible);
            exportPane.Visibility = ((!imp) ? Visibility.Visible : Visibility.Collapsed);
            importTab.SetResourceReference(Control.BackgroundProperty, (imp ? "Pressed" : "SurfaceAlt"));
            exportTab.SetResourceReference(Control.BackgroundProperty, (!imp) ? "Pressed" : "SurfaceAlt");
            // Enter maps to the export button only on the export pane, so pressing Enter on the
            // import pane does not start an export.
            primary.IsDefault = !imp;
            if (changed && window.IsLoaded)
            {
                main.AnimateIn(imp ? importPane : exportPane);
            }
        }

        internal void OnImportTab(object sender, RoutedEventArgs e)
        {
            ShowPane(imp: true);
        }

        internal void OnExportTab(object sender, RoutedEventArgs e)
        {
            ShowPane(imp: false);
        }

        /// <summary>
        /// async void event handler: a failure during pagination is caught and logged here, and
        /// facts and the paper line are left as they were.
        /// </summary>
        internal async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Tiles animate in only when the dialog opened on the export pane.
            if (!importing)
            {
                main.AnimateChildrenIn(exportList, 40, 18, 12);
            }
            try
            {
                // Pagination of the snapshot runs on the thread pool. Only the page count comes
                // back, and the code after the await continues on the UI thread.
                pages = await Task.Run(() => WriterPagination.Layout(layoutSnapshot).Pages.Count);
            }
            catch (Exception ex)
            {
                Diagnostics.Log(ex);
                return;
            }
            // The dialog may have closed during pagination; in that case nothing is updated.
            if (!window.IsVisible)
            {
                return;
            }
            paper.Text = PaperLine();
            // Facts combine the live project's scene count and runtime with the page count taken
            // from the snapshot, plus the paper size.
            facts.Text = $"{main._project.Scenes.Count} {main.TranslateUi("сцен")} · ≈ {RuntimeEstimate.Clock(main.Timings().Sum((SceneTiming t) => t.Seconds))}\n{pages} {main.TranslateUi("стр.")} · {main._project.PaperSize}";
        }
    }

    /// <summary>
    /// Per-tile state for mouse and keyboard input, one instance for each format tile.
    /// </summary>
    private sealed class ExportTileHandlers
    {
        public ExportFormat format;

        public ExportDialogScope dialog;

        /// <summary>
        /// A double click selects the format and exports it at once. Handled stops the press from
        /// routing further, after ExportTileFocus has already run for it.
        /// </summary>
        internal void OnTileMouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ClickCount == 2) {
                e.Handled = true;
                dialog.SelectFormat(format);
                dialog.main.ExportOne(format.Extension, dialog.window);
            }
        }

        internal void OnTileKeyDown(object sender, KeyEventArgs e) {
            // Return and Space both select the format. Only Space is marked handled, so Return
            // keeps routing past the tile.
            if (e.Key == Key.Return || e.Key == Key.Space) {
                dialog.SelectFormat(format);
                e.Handled = e.Key == Key.Space;
            }
        }
    }

    private sealed class ExportTileFocus
    {
        public Border tile;

        public ExportTileHandlers handlers;

        /// <summary>
        /// Runs on every left press, including each press of a double click. It moves keyboard
        /// focus to the tile so the tile's key handler then receives Return and Space.
        /// </summary>
        internal void OnTileClick(object sender, MouseButtonEventArgs e)
        {
            handlers.dialog.SelectFormat(handlers.format);
            tile.Focus();
        }
    }

    /// <summary>
    /// Holds the controls of the cloud section so its handlers can reach the owner's settings and
    /// timer.
    /// </summary>
    private sealed class CloudPanel
    {
        public MainWindow owner;

        public CheckBox auto;

        public TextBlock used;

        public Border fill;

        public Grid meter;

        internal void OpenFromCloud()
        {
            owner.OpenFromCloudWindow();
        }

        /// <summary>
        /// Stores and saves the auto setting. Turning it off also clears the pending cloud item and
        /// stops the timer, so nothing queued runs later.
        /// </summary>
        internal void OnAutoChanged(object sender, RoutedEventArgs e)
        {
            owner._settings.CloudAuto = auto.IsChecked == true;
            owner._settings.Save();
            if (!owner._settings.CloudAuto)
            {
                owner._cloudPending = null;
                owner._cloudTimer?.Stop();
            }
        }

        /// <summary>
        /// async void: all failures are handled inside, since nothing awaits this method.
        /// </summary>
        internal async void LoadUsage()
        {
            try
            {
                CloudDrive.Space space = await CloudDrive.UsageAsync(CancellationToken.None);
                // The project count is appended only when it is positive.
                used.Text = $"{owner.TranslateUi("Занято")} {CloudSize(space.Used)} {owner.TranslateUi("из")} {CloudSize(space.Quota)}" + ((space.Count > 0) ? $" · {owner.TranslateUi("проектов:")} {space.Count}" : "");
                // ActualWidth is zero before layout, so when the meter is not yet loaded, the fill
                // waits for the meter's Loaded event.
                if (meter.IsLoaded)
                {
                    ShowFill();
                }
                else
                {
                    meter.Loaded += delegate
                    {
                        ShowFill();
                    };
                }
                void ShowFill()
                {
                    // Fill width is the used share of the meter width, clamped to 0..1, with a
                    // 4-pixel minimum when anything is used. On a 200-pixel meter, 1 of 1000 units
                    // gives 0.2, raised to 4. A zero quota gives zero width and avoids the
                    // division.
                    fill.Width = ((space.Quota == 0L) ? 0.0 : Math.Max((space.Used > 0L) ? 4.0 : 0.0, meter.ActualWidth * Math.Clamp((double)space.Used / space.Quota, 0.0, 1.0)));
                }
            }
            catch (Exception ex) when (ex is CloudException || ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Cloud errors show their own message, translated; network failures and
                // cancellations show an offline note instead.
                used.Text = ((ex is CloudException) ? owner.TranslateUi(ex.Message) : owner.TranslateUi("Нет связи с selvarel.kz — место в облаке покажем позже."));
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // Other failures are only logged; the filter lets out-of-memory propagate.
                Diagnostics.Log(ex);
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadUsage();
        }
    }

    /// <summary>
    /// Carries the inputs of one avatar load so the image can be set once the frames arrive.
    /// </summary>
    private sealed class AvatarLoader
    {
        public Image image;

        public MainWindow owner;

        public byte[] data;

        public AvatarCrop crop;

        public int rev;

        public int px;

        internal void Apply(AvatarFrames frames)
        {
            // The first frame is shown as a still image. The animation is added only when enabled
            // in settings and the editor is not in fullscreen.
            image.Source = frames.Frames[0];
            if (frames.Animation != null && owner._settings.AvatarAnimate && !owner._editorFullscreen)
            {
                image.BeginAnimation(Image.SourceProperty, frames.Animation);
            }
        }

        internal async Task LoadAsync()
        {
            // A null result leaves the image untouched.
            AvatarFrames avatarFrames = await AvatarFrames.GetAsync(data, crop, rev, px);
            if (avatarFrames != null)
            {
                Apply(avatarFrames);
                // Fades in over 220 ms when the system menu-animation setting is on; otherwise
                // opacity is set directly, so both paths end fully visible.
                if (SystemParameters.MenuAnimation)
                {
                    image.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(220.0)));
                    return;
                }
                image.Opacity = 1.0;
            }
        }
    }

    /// <summary>
    /// Shared state of the new-project dialog: the chosen paper and template index, the controls
    /// read on create, and the result handed back.
    /// </summary>
    private sealed class NewProjectForm
    {
        public MainWindow owner;

        public StackPanel left;

        public List<(Button, string)> chipButtons;

        public string paper;

        public int chosen;

        public List<(Border, Border)> cards;

        public TextBox title;

        public TextBlock error;

        public CheckBox cover;

        public TextBox author;

        public ProjectData result;

        public Window window;

        public UniformGrid gallery;

        /// <summary>
        /// Adds a caption and a single-line box capped at 160 characters to the left column; the
        /// translated hint is stored in Tag.
        /// </summary>
        internal TextBox AddField(string label, string value, string hint)
        {
            TextBlock caption = owner.UiText(owner.TranslateUi(label), 12.0, true, true);
            caption.Margin = new Thickness(2.0, 12.0, 0.0, 6.0);
            left.Children.Add(caption);
            TextBox box = new TextBox
            {
                Text = value,
                MaxLength = 160
            };
            box.Height = 42.0;
            box.Tag = owner.TranslateUi(hint);
            left.Children.Add(box);
            return box;
        }

        internal void RefreshPaperChips()
        {
            foreach (var (button, size) in chipButtons)
            {
                // Selection is a plain string match between the chip's size and the chosen paper
                // size.
                bool selected = size == paper;
                button.SetResourceReference(Control.BackgroundProperty, selected ? "AccentSoft" : "Surface");
                button.SetResourceReference(Control.BorderBrushProperty, selected ? "Accent" : "Line");
                button.SetResourceReference(Control.ForegroundProperty, selected ? "Accent" : "PrimaryText");
                button.FontWeight = ((!selected) ? FontWeights.Normal : FontWeights.SemiBold);
            }
        }

        internal void RefreshCards()
        {
            for (int i = 0; i < cards.Count; i++)
            {
                bool flag = i == chosen;
                cards[i].Item1.SetResourceReference(Border.BorderBrushProperty, flag ? "Accent" : "Line");
                // The chosen card gets a 2-pixel border with padding 17, the others a 1-pixel
                // border with padding 18. Border plus padding stays 19, so content does not shift
                // when the selection changes.
                cards[i].Item1.BorderThickness = new Thickness(flag ? 2 : 1);
                cards[i].Item1.Padding = new Thickness(flag ? 17 : 18);
                // Item2 is shown only on the chosen card.
                cards[i].Item2.Visibility = ((!flag) ? Visibility.Collapsed : Visibility.Visible);
            }
        }

        /// <summary>
        /// Reapplying the styles undoes the hover border set by TemplateCardHandlers.OnHover.
        /// </summary>
        internal void OnCardMouseLeave(object sender, MouseEventArgs e)
        {
            RefreshCards();
        }

        internal void OnCreate(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only title blocks creation and keeps the dialog open.
            if (string.IsNullOrWhiteSpace(title.Text))
            {
                error.Text = owner.TranslateUi("Введите название сценария.");
                title.Focus();
                return;
            }
            // Title and author are trimmed; the draft line carries the creation date as
            // day.month.year.
            ProjectData project = new ProjectData
            {
                Title = title.Text.Trim(),
                PaperSize = paper,
                TitlePage = new TitlePageData
                {
                    Enabled = (cover.IsChecked == true),
                    Author = author.Text.Trim(),
                    Draft = "Первая редакция · " + DateTime.Now.ToString("dd.MM.yyyy")
                }
            };
            // The template's scene count decides the skeleton. A single scene gets a plain title;
            // otherwise each scene gets its act name and a 1-based number, so the third scene ends
            // with "Сцена 3". Each scene starts with a heading block and an empty action block.
            int templateScenes = ScriptTemplates[chosen].Scenes;
            for (int i = 0; i < templateScenes; i++)
            {
                project.Scenes.Add(new SceneData
                {
                    Title = ((templateScenes == 1) ? "Первая сцена" : (PhaseNames[StoryStructure.TemplateAct(i, templateScenes)] + " · Сцена " + (i + 1))),
                    Phase = StoryStructure.TemplateAct(i, templateScenes),
                    Blocks = new List<BlockData>
                    {
                        BlockData.TextBlock(BlockKind.Heading, "ИНТ. МЕСТО — ДЕНЬ"),
                        BlockData.TextBlock(BlockKind.Action, "")
                    }
                });
            }
            result = project;
            // Setting DialogResult closes the modal window and tells the caller to read result.
            window.DialogResult = true;
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            title.Focus();
            owner.AnimateChildrenIn(gallery, 80, 50, 4);
        }
    }

    private sealed class PaperChipHandler
    {
        public string paper;

        public NewProjectForm form;

        /// <summary>
        /// Each chip owns its size string; a click stores it in the form and restyles all chips.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e) {
            form.paper = paper;
            form.RefreshPaperChips();
        }
    }

    private sealed class TemplateCardHandlers
    {
        public int index;

        public Border card;

        public NewProjectForm form;

        /// <summary>
        /// Selection works by mouse or by Return/Space; as with the export tiles, only Space is
        /// marked handled.
        /// </summary>
        internal void OnMouseDown(object sender, MouseButtonEventArgs e) {
            form.chosen = index;
            form.RefreshCards();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return || e.Key == Key.Space) {
                form.chosen = index;
                form.RefreshCards();
                e.Handled = e.Key == Key.Space;
            }
        }

        internal void OnHover(object sender, MouseEventArgs e)
        {
            // The chosen card keeps its accent border; other cards get a lighter hover border
            // until the mouse leaves.
            if (index != form.chosen)
            {
                card.SetResourceReference(Border.BorderBrushProperty, "AccentLine");
            }
        }
    }

    private sealed class UsagePanel
    {
        public MainWindow owner;

        public StackPanel list;

        /// <summary>
        /// Builds one quota card: a count (∞ on the paid plan), a progress bar and a wrapped note.
        /// </summary>
        internal UIElement UsageCard(string title, int used, int limit, string note)
        {
            StackPanel card = new StackPanel();
            DockPanel header = new DockPanel();
            TextBlock count = owner.UiText(Usage.IsPro ? "∞" : $"{used} / {limit}", 15.0, false, true);
            count.FontFamily = new FontFamily("Consolas");
            DockPanel.SetDock(count, Dock.Right);
            header.Children.Add(count);
            header.Children.Add(owner.UiText(title, 14.5, false, true));
            card.Children.Add(header);
            Border track = new Border
            {
                Height = 6.0,
                CornerRadius = new CornerRadius(3.0),
                Margin = new Thickness(0.0, 10.0, 0.0, 8.0)
            };
            track.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtle");
            // Share of the limit used, clamped to 0..1. It is zero on the paid plan or when the
            // limit is not positive; 3 of 5 gives 0.6.
            double share = (Usage.IsPro || limit <= 0) ? 0.0 : Math.Clamp((double)used / limit, 0.0, 1.0);
            Border fill = new Border
            {
                Height = 6.0,
                CornerRadius = new CornerRadius(3.0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The bar turns to the warning colour once usage reaches or passes the limit.
            fill.SetResourceReference(Border.BackgroundProperty, (share >= 1.0) ? "Warning" : "Accent");
            track.Child = fill;
            // Width is recomputed whenever the track resizes, with a 6-pixel minimum whenever any
            // share is used; a 300-pixel track at 0.6 gives 180.
            track.SizeChanged += delegate
            {
                fill.Width = Math.Max((share > 0.0) ? 6 : 0, track.ActualWidth * share);
            };
            card.Children.Add(track);
            TextBlock noteText = owner.UiText(note, 12.0, true, false);
            noteText.TextWrapping = TextWrapping.Wrap;
            card.Children.Add(noteText);
            return owner.UiCard(card, 18.0);
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            owner.AnimateChildrenIn(list, 40, 50, 8);
        }
    }

    private sealed partial class ProCardScope
    {
        public MainWindow owner;

        public TextBlock status;

        public WrapPanel buttons;

        public Window window;

        /// <summary>
        /// Creates a PlanCheck that holds this card and its own button, whose click runs the
        /// check's Run method.
        /// </summary>
        internal Button CheckPlanButton()
        {
            PlanCheck state = new PlanCheck();
            state.card = this;
            state.button = owner.UiButton(owner.TranslateUi("Проверить тариф"), state.Run, false);
            return state.button;
        }
    }
}
