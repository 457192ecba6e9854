/*
 * Builds and drives the modal update dialog and the once-a-day startup check, together with small
 * helper classes that hold state for charts, dots, graph reveals and timeline blocks so their
 * event handlers can reach the main window. ShowUpdateWindow creates the dialog's controls and
 * stores them as fields on UpdateDialog; Window_Loaded then picks the first view, either the
 * details of an already known newer release or a fresh check. Each view method rewrites the step
 * indicator, header, body and footer in place, and button handlers move between views. The check
 * and the download share one cancellation source, which closing the window cancels. The timeline
 * helpers pause playback before they act, and a resize records history first and forces a full
 * re-render when the drag ends.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace ValvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the geometry of one drawn statistics chart so its per-point helpers can map values
        /// to canvas coordinates without recomputing the scale.
        /// </summary>
        private sealed class StatisticChart
        {
            public StatisticScenePoint[] data;
            public double plotWidth;
            public double maxValue;
            public double plotHeight;
            public int labelStride;
            public Brush accent;
            public Brush surface;
            public MainWindow owner;

            /// <summary>
            /// Maps a point's 1-based Index across the plot, offset 46 px from the left edge. A
            /// single point sits in the middle. For example, 5 points on a 400 px plot put Index 3
            /// at 46 + 2·400/4 = 246.
            /// </summary>
            internal double X(StatisticScenePoint p)
            {
                return 46 + (data.Length == 1 ? plotWidth / 2 : (p.Index - 1) * plotWidth / (data.Length - 1));
            }

            /// <summary>
            /// Maps seconds to a vertical position 10 px below the top, with larger values placed
            /// higher. The ratio is clamped to 0..1, so values above maxValue stick to the top. For
            /// example, maxValue 600, 300 s and plotHeight 200 give 10 + 0.5·200 = 110.
            /// </summary>
            internal double Y(double seconds)
            {
                return 10 + (1 - Math.Clamp(seconds / maxValue, 0d, 1d)) * plotHeight;
            }

            internal Point PointOf(StatisticScenePoint p)
            {
                return new Point(X(p), Y(p.Seconds));
            }

            /// <summary>
            /// Labels every labelStride-th point and always the last one. For example, a stride of
            /// 3 over 8 points labels indices 0, 3, 6 and 7.
            /// </summary>
            internal bool ShowsLabel(StatisticScenePoint point, int index)
            {
                return index % labelStride == 0 || index == data.Length - 1;
            }
        }

        /// <summary>
        /// Pairs a chart point with its chart so a click can select the point's scene on the owning
        /// window.
        /// </summary>
        private sealed class StatisticPointTarget
        {
            public StatisticScenePoint point;
            public StatisticChart chart;

            internal void Point_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                chart.owner.SelectScene(point.Scene);
                // Marks the click as handled so it does not also reach elements underneath the
                // point.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Hover behaviour for one chart dot. The dot's RenderTransform must already be a
        /// ScaleTransform, otherwise the casts below throw.
        /// </summary>
        private sealed class StatisticDot
        {
            public Ellipse dot;
            public StatisticPointTarget target;

            internal void Dot_MouseEnter(object sender, MouseEventArgs e)
            {
                dot.Fill = target.chart.accent;
                var scale = (ScaleTransform)dot.RenderTransform;
                // Enlarges the dot to 1.5× and fills it with the accent colour while the pointer
                // is over it; MouseLeave restores the surface fill and a scale of 1.
                scale.ScaleX = scale.ScaleY = 1.5;
            }

            internal void Dot_MouseLeave(object sender, MouseEventArgs e)
            {
                dot.Fill = target.chart.surface;
                var scale = (ScaleTransform)dot.RenderTransform;
                scale.ScaleX = scale.ScaleY = 1;
            }
        }

        /// <summary>
        /// Reveals an activity graph from left to right by widening a clip rectangle in step with a
        /// progress value.
        /// </summary>
        private sealed class ActivityGraphReveal
        {
            public RectangleGeometry clip;
            public Canvas graph;
            public double reveal;
            public MainWindow owner;
            public ActivityPoint[] history;

            internal void UpdateClip()
            {
                // The clip width is the graph's actual width times the progress, floored at 0. For
                // example, a 300 px graph at reveal 0.5 shows 150 px, and the full height always
                // stays visible.
                clip.Rect = new Rect(0, 0, Math.Max(0, graph.ActualWidth * reveal), graph.Height);
            }

            internal void Graph_SizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Only a width change redraws the graph from the stored history. The clip is
                // refreshed on every size change so the revealed fraction keeps matching the new
                // size.
                if (e.WidthChanged) owner.DrawActivityGraph(graph, history);
                UpdateClip();
            }

            internal void SetReveal(double progress)
            {
                reveal = progress;
                UpdateClip();
            }
        }

        /// <summary>
        /// Carries the freshly computed timeline map and a raw time value for helpers that build
        /// scene blocks.
        /// </summary>
        private sealed class TimelineLayout
        {
            public TimelineMap newMap;
            public double raw;
            public MainWindow owner;

            internal string SceneSignature(SceneTiming timing, int index)
            {
                var scene = owner._project.Scenes[index];
                // Builds a key from a scene's id, title, phase, card colour, rounded slot width
                // and rounded duration. Two calls give the same string only when all of these
                // match after rounding.
                return $"{scene.Id}:{scene.Title}:{scene.Phase}:{scene.CardColor}:{Math.Round(newMap.Slots[index].Width)}:{Math.Round(timing.Seconds)}";
            }

            internal bool ReachesRaw(double seconds)
            {
                return seconds >= raw;
            }
        }

        /// <summary>
        /// Per-block state for one scene button on the timeline. It separates a click from a drag
        /// with an 8 px threshold, and the dragged flag lets Click ignore the release that ends a
        /// drag.
        /// </summary>
        private sealed class TimelineSceneBlock
        {
            public Point origin;
            public bool dragged;
            public Button button;
            public SceneData scene;
            public SceneTiming time;
            public Grid grid;
            public double width;
            public TimelineLayout layout;

            internal void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                // Records the press position in canvas coordinates and clears dragged, so every
                // press starts a new click-or-drag decision.
                origin = e.GetPosition(layout.owner.TimelineCanvas);
                dragged = false;
            }

            internal void Button_MouseMove(object sender, MouseEventArgs e)
            {
                // Starts a drag only while the left button is held, only once per press, and only
                // after the pointer has moved at least 8 px from the press point.
                if (e.LeftButton != MouseButtonState.Pressed || dragged || (e.GetPosition(layout.owner.TimelineCanvas) - origin).Length < 8) return;
                dragged = true;
                layout.owner.PauseTimeline();
                layout.owner.CloseHeadingHints();
                // DoDragDrop blocks until the drop completes or is abandoned. Only after that is
                // the drop indicator cleared.
                DragDrop.DoDragDrop(button, new DataObject(SceneDragFormat, scene.Id), DragDropEffects.Move);
                layout.owner.ClearDropIndicator();
            }

            internal void Button_Click(object sender, RoutedEventArgs e)
            {
                // A drag already happened during this press, so the release must not also move the
                // playhead.
                if (dragged) return;
                layout.owner.PauseTimeline();
                // Moves the playhead to the scene's start before selecting it, so the playhead
                // redraw shows the clicked scene's beginning.
                layout.owner._playheadSeconds = time.Start;
                layout.owner.SelectScene(scene);
                layout.owner.UpdateTimelinePlayhead();
            }

            internal void Button_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            {
                // Handled first so the double click does not bubble further. It then reuses the
                // window's edit command on the newly selected scene.
                e.Handled = true;
                layout.owner.PauseTimeline();
                layout.owner.SelectScene(scene);
                layout.owner.EditScene_Click(layout.owner, new RoutedEventArgs());
            }

            /// <summary>
            /// Both timing handlers select this block's scene first, because the window's timing
            /// commands act on the current selection.
            /// </summary>
            internal void AutoTiming_Click(object sender, RoutedEventArgs e)
            {
                layout.owner.SelectScene(scene);
                layout.owner.AutoTiming_Click(layout.owner, new RoutedEventArgs());
            }

            internal void ManualTiming_Click(object sender, RoutedEventArgs e)
            {
                layout.owner.SelectScene(scene);
                layout.owner.ManualTiming_Click(layout.owner, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Resizes a scene block by dragging its thumb and turns the horizontal distance into a
        /// manual duration override. scale is in pixels per second.
        /// </summary>
        private sealed class TimelineResize
        {
            public double startX;
            public double preview;
            public double scale;
            public TimelineSceneBlock block;

            internal void Thumb_DragStarted(object sender, DragStartedEventArgs e)
            {
                var owner = block.layout.owner;
                owner.PauseTimeline();
                // Captures the current state and records history before any change, so the whole
                // resize can be undone as one step.
                owner.CaptureCurrent();
                owner.RecordHistory();
                owner._timelineResizing = true;
                // Later deltas are measured from this absolute canvas position rather than summed
                // from the thumb's increments.
                startX = Mouse.GetPosition(owner.TimelineCanvas).X;
                preview = block.time.Seconds;
            }

            internal void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
            {
                var owner = block.layout.owner;
                double delta = Mouse.GetPosition(owner.TimelineCanvas).X - startX;
                // Rounds the new duration to whole seconds and clamps it to 1–14400 s. For
                // example, 60 s at 2 px/s dragged 30 px right gives 60 + 15 = 75 s.
                preview = Math.Clamp(Math.Round(block.time.Seconds + delta / scale), 1d, 14400d);
                // Only the block's visual width changes during the drag, with a minimum of 14 px.
                // In the example above the grid grows by (75 − 60)·2 = 30 px.
                block.grid.Width = Math.Max(14, block.width - 4 + (preview - block.time.Seconds) * scale);
                owner.TimelineDuration.Text = "Ручное время · " + RuntimeEstimate.Clock(preview);
            }

            internal void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
            {
                var owner = block.layout.owner;
                owner._timelineResizing = false;
                // Stores the override and marks the project dirty only when the drag was not
                // cancelled and the rounded duration actually changed.
                if (!e.Canceled && preview != block.time.Seconds)
                {
                    block.scene.RuntimeOverrideSeconds = preview;
                    owner.MarkDirty(true);
                }
                // Resetting the revision makes the next render rebuild the timeline even when
                // nothing else changed, which discards the preview width.
                owner._timelineRenderRevision = -1;
                owner.RefreshLiveTiming();
                owner.RenderTimeline();
            }
        }

        /// <summary>
        /// The menu command, the title-bar badge and the programmatic check all open the same
        /// dialog, seeded with any update found by the startup check.
        /// </summary>
        private void CheckUpdates_Click(object sender, RoutedEventArgs e) => ShowUpdateWindow(_availableUpdate);
        private void UpdateBadge_Click(object sender, RoutedEventArgs e) => ShowUpdateWindow(_availableUpdate);
        private void CheckForUpdates() => ShowUpdateWindow(_availableUpdate);

        // Окно обновления: шаги «проверка → загрузка → установка», шапка с версиями, текст и кнопки внизу.
        // Известный манифест новее текущей версии открывается сразу, иначе окно проверяет заново.
        private void ShowUpdateWindow(UpdateManifest? known)
        {
            // known is passed on with a null-forgiving operator; Window_Loaded tests it for null
            // before using it.
            var d = new UpdateDialog
            {
                owner = this, known = known!, current = UpdateService.CurrentVersion.ToString(3), cts = new CancellationTokenSource(),
                window = NewToolWindow("Обновления", 560, 640), stepDots = [], stepLabels = [], stepLines = [],
                heroKicker = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Opacity = 0.8 },
                heroTitle = new TextBlock { FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"), TextWrapping = TextWrapping.Wrap },
                heroSub = new TextBlock { FontSize = 12.5, Foreground = Brushes.White, Opacity = 0.85, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) },
                versions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) },
                logoHost = new ContentControl { Width = 64, Height = 64, Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Top, Focusable = false },
                body = new StackPanel { Margin = new Thickness(28, 8, 28, 12) },
                bar = new Grid { Margin = new Thickness(28, 12, 28, 18) },
                auto = new CheckBox { Content = TranslateUi("Проверять при запуске"), IsChecked = _settings.AutoCheckUpdates, VerticalAlignment = VerticalAlignment.Center },
            };
            d.window.ResizeMode = ResizeMode.NoResize;
            d.auto.Checked += d.AutoCheck_Checked;
            d.auto.Unchecked += d.AutoCheck_Unchecked;
            d.bar.ColumnDefinitions.Add(new ColumnDefinition());
            d.bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Wraps the kicker, title, subtitle and version row in one panel so Window_Loaded can
            // fade them in together.
            d.heroText = new StackPanel { Children = { d.heroKicker, d.heroTitle, d.heroSub, d.versions } };
            var hero = new DockPanel { Children = { d.logoHost, d.heroText } };
            var steps = new Grid { Margin = new Thickness(28, 18, 28, 8) };
            string[] names = ["Проверка", "Загрузка", "Установка"];
            // Lays out the steps as auto-width columns with a star-width connector column between
            // each pair: step, line, step, line, step. Connectors stretch to fill the width.
            for (int i = 0; i < names.Length; i++)
            {
                // Connectors exist only before the second and later steps, so there is always one
                // fewer line than dots. SetSteps relies on this.
                if (i > 0)
                {
                    var line = new Border { Height = 2, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
                    steps.ColumnDefinitions.Add(new ColumnDefinition());
                    Grid.SetColumn(line, steps.ColumnDefinitions.Count - 1);
                    steps.Children.Add(line);
                    d.stepLines.Add(line);
                }
                var dot = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Child = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                var label = new TextBlock { Text = TranslateUi(names[i]), FontSize = 12.5, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                var step = new StackPanel { Orientation = Orientation.Horizontal, Children = { dot, label } };
                steps.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(step, steps.ColumnDefinitions.Count - 1);
                steps.Children.Add(step);
                d.stepDots.Add(dot);
                d.stepLabels.Add(label);
            }
            var top = new Border
            {
                Child = hero, Padding = new Thickness(28, 24, 28, 22),
                Background = new LinearGradientBrush(Color.FromRgb(0x72, 0x70, 0xf0), Color.FromRgb(0x45, 0x44, 0xc2), new Point(0, 0), new Point(0.4, 1)),
            };
            var root = new DockPanel();
            // Docks the header and steps to the top and the footer to the bottom. The scroll
            // viewer added last fills the remaining space.
            foreach (var (part, dock) in new (FrameworkElement, Dock)[] { (top, Dock.Top), (steps, Dock.Top), (d.bar, Dock.Bottom) })
            {
                DockPanel.SetDock(part, dock);
                root.Children.Add(part);
            }
            root.Children.Add(new ScrollViewer { Content = d.body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            d.window.Content = root;
            d.window.Loaded += d.Window_Loaded;
            d.window.Closed += d.Window_Closed;
            // Shows the dialog modally. The first view is chosen in Window_Loaded, not here.
            d.window.ShowDialog();
        }

        // При запуске, не чаще раза в день: значок в заголовке и баннер, если вышла версия, которую не пропустили.
        private async void ScheduleStartupUpdateCheck()
        {
            // Skips the check when automatic checks are off or the last check was less than a day
            // ago.
            if (!_settings.AutoCheckUpdates || _settings.LastUpdateCheck is { } last && DateTime.Now - last < TimeSpan.FromDays(1)) return;
            try
            {
                // Waits 8 seconds before contacting the server.
                await Task.Delay(TimeSpan.FromSeconds(8));
                var manifest = await UpdateService.CheckAsync(CancellationToken.None);
                // The check time is saved before the version test, so a check that finds nothing
                // new still counts toward the one-day interval.
                _settings.LastUpdateCheck = DateTime.Now;
                _settings.Save();
                // Shows nothing if the window is closing, the release is not newer, or the user
                // chose to skip exactly this version.
                if (_closing || !UpdateService.IsNewer(manifest) || manifest.Version == _settings.SkippedUpdateVersion) return;
                _availableUpdate = manifest;
                UpdateBadgeText.Text = manifest.Version;
                UpdateBadge.Visibility = Visibility.Visible;
                ShowUpdateBanner(manifest);
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or TaskCanceledException or JsonException) { Diagnostics.Log(ex); }
        }

        private sealed partial class UpdateDialog
        {
            /// <summary>
            /// Parallel lists built by ShowUpdateWindow, one dot and one label per step, and one
            /// connector between each pair of steps.
            /// </summary>
            public List<Border> stepDots;
            public List<TextBlock> stepLabels;
            public List<Border> stepLines;
            public MainWindow owner;
            public Grid bar;
            public CheckBox auto;
            public TextBlock heroKicker;
            public TextBlock heroTitle;
            public TextBlock heroSub;
            public StackPanel versions;
            public string current;
            public StackPanel body;
            public Window window;
            /// <summary>
            /// Shared by the check and the download. Closing the window cancels it, and a
            /// user-cancelled download replaces it with a new one.
            /// </summary>
            public CancellationTokenSource cts;
            public ContentControl logoHost;
            public UpdateManifest known;
            public StackPanel heroText;

            /// <summary>
            /// Steps before active show a check mark and accent colour, the active step is
            /// highlighted (in the danger colour when failed), and later steps are muted. For
            /// example, active 1 marks step one done, colours its connector, highlights step two
            /// and mutes step three. Passing 3 marks all three done.
            /// </summary>
            internal void SetSteps(int active, bool failed = false)
            {
                for (int i = 0; i < stepDots.Count; i++)
                {
                    bool done = i < active, current = i == active;
                    stepDots[i].SetResourceReference(Border.BackgroundProperty, done ? "Accent" : current ? failed ? "Danger" : "Accent" : "SurfaceSubtle");
                    var mark = (TextBlock)stepDots[i].Child;
                    mark.Text = done ? "✓" : (i + 1).ToString();
                    mark.SetResourceReference(TextBlock.ForegroundProperty, done || current ? "Surface" : "Muted");
                    stepLabels[i].SetResourceReference(TextBlock.ForegroundProperty, current ? "PrimaryText" : "Muted");
                    // The guard is needed because there is one connector fewer than dots.
                    if (i < stepLines.Count) stepLines[i].SetResourceReference(Border.BackgroundProperty, done ? "Accent" : "Line");
                }
            }

            /// <summary>
            /// Each toggle saves the settings immediately, so the choice persists even if the
            /// dialog is closed mid-check.
            /// </summary>
            internal void AutoCheck_Checked(object sender, RoutedEventArgs e)
            {
                owner._settings.AutoCheckUpdates = true;
                owner._settings.Save();
            }

            internal void AutoCheck_Unchecked(object sender, RoutedEventArgs e)
            {
                owner._settings.AutoCheckUpdates = false;
                owner._settings.Save();
            }

            internal Button PrimaryButton(string text)
            {
                // IsDefault makes this button respond to Enter in the dialog.
                var button = new Button { Content = owner.TranslateUi(text), Style = (Style)owner.FindResource("PrimaryButton"), Height = 40, MinWidth = 196, Padding = new Thickness(20, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, IsDefault = true };
                return button;
            }

            internal Button SecondaryButton(string text)
            {
                var button = new Button { Content = owner.TranslateUi(text), Height = 40, MinWidth = 104, Padding = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(1) };
                button.SetResourceReference(Control.BorderBrushProperty, "Line");
                return button;
            }

            /// <summary>
            /// Rebuilds the footer from scratch: the auto-check box in the left column and the
            /// given buttons right-aligned in the auto column, with 8 px gaps between buttons.
            /// </summary>
            internal void SetFooter(params Button[] buttons)
            {
                bar.Children.Clear();
                Grid.SetColumn(auto, 0);
                bar.Children.Add(auto);
                var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
                for (int i = 0; i < buttons.Length; i++)
                {
                    buttons[i].Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0);
                    row.Children.Add(buttons[i]);
                }
                Grid.SetColumn(row, 1);
                bar.Children.Add(row);
            }

            /// <summary>
            /// The kicker is translated here, but title and subtitle are shown as given, so callers
            /// translate them. The current-to-new version row appears only when newVersion is
            /// supplied.
            /// </summary>
            internal void SetHero(string kicker, string title, string subtitle, string? newVersion = null)
            {
                heroKicker.Text = owner.TranslateUi(kicker);
                heroTitle.Text = title;
                heroSub.Text = subtitle;
                versions.Children.Clear();
                if (newVersion is null) return;
                versions.Children.Add(ReleaseBadge(current, false));
                versions.Children.Add(new TextBlock { Text = "\uE72A", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) });
                versions.Children.Add(ReleaseBadge(newVersion, true));
            }

            /// <summary>
            /// Replaces the body content. The staggered entry animation runs only once the window
            /// has loaded.
            /// </summary>
            internal void SetBody(params UIElement[] content)
            {
                body.Children.Clear();
                foreach (var element in content) body.Children.Add(element);
                if (window.IsLoaded) owner.AnimateChildrenIn(body, 0, 50, 8);
            }

            internal TextBlock BodyText(string text, double top = 8)
            {
                var block = owner.UiText(text, 13.5, true, false);
                block.TextWrapping = TextWrapping.Wrap;
                block.LineHeight = 21;
                block.Margin = new Thickness(0, top, 0, 0);
                return block;
            }

            /// <summary>
            /// Converts bytes to mebibytes with one decimal place. For example, 5242880 bytes gives
            /// "5.0" followed by the translated unit.
            /// </summary>
            internal string MegaBytes(long bytes)
            {
                return (bytes / 1048576.0).ToString("0.0") + " " + owner.TranslateUi("МБ");
            }

            /// <summary>
            /// Step one is active with an indeterminate bar and only a close button, and the check
            /// itself starts in the background.
            /// </summary>
            internal void ShowChecking()
            {
                SetSteps(0);
                SetHero("Обновления", owner.TranslateUi("Проверяем…"), owner.TranslateUi("Сейчас установлена версия") + " 2.4.1 Brownie");
                SetBody(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 18, 0, 0) },
                    BodyText(owner.TranslateUi("Смотрим на valvolor.example, вышла ли новая версия. Это пара секунд.")));
                var closeCheck = SecondaryButton("Закрыть");
                closeCheck.Click += (_, _) => window.Close();
                SetFooter(closeCheck);
                // Not awaited. CheckForUpdateAsync catches its own expected failures and switches
                // the view itself when it finishes.
                _ = CheckForUpdateAsync();
            }

            internal void ShowLatest()
            {
                // Passing 3 marks every step as done.
                SetSteps(3);
                SetHero("Всё в порядке", owner.TranslateUi("У вас последняя версия"), "ValvoLor 2.4.1 Brownie · " + owner.TranslateUi("проверено") + " " + DateTime.Now.ToString("HH:mm"));
                var badge = new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(28), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
                badge.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
                var check = new TextBlock { Text = "\uE73E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                check.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                badge.Child = check;
                SetBody(badge, BodyText(owner.TranslateUi("Когда выйдет новая версия, ValvoLor покажет баннер внизу окна — заходить на сайт не нужно."), 14));
                var close = PrimaryButton("Готово");
                close.Click += (_, _) => window.Close();
                SetFooter(close);
            }

            /// <summary>
            /// Failure always shows on the first step in the danger colour, for both check and
            /// download errors. Retry starts a new check.
            /// </summary>
            internal void ShowError(string message)
            {
                SetSteps(0, true);
                SetHero("Не получилось", owner.TranslateUi("Не удалось проверить"), message);
                var open = SecondaryButton("Открыть сайт");
                open.Click += (_, _) => OpenUrl("https://valvolor.example/#download");
                var retry = PrimaryButton("Повторить");
                retry.Click += (_, _) => ShowChecking();
                SetBody(BodyText(owner.TranslateUi("Можно попробовать ещё раз или скачать установщик с сайта — проекты и настройки при установке не пострадают.")));
                SetFooter(open, retry);
            }

            /// <summary>
            /// Shows the release details with numbered notes. From here the user can skip this
            /// version, postpone, or start the download.
            /// </summary>
            internal void ShowAvailable(UpdateManifest manifest)
            {
                SetSteps(0);
                // The subtitle joins size and date with a separator only when both exist. For
                // example, with no size but a date it shows just the date, and with neither it
                // falls back to a generic line.
                string details = (manifest.Size > 0 ? MegaBytes(manifest.Size) : "") + (manifest.Date.Length > 0 ? (manifest.Size > 0 ? " · " : "") + manifest.Date : "");
                SetHero("Доступно обновление", "ValvoLor " + manifest.Version, details.Length > 0 ? details : owner.TranslateUi("Новая версия на valvolor.example"), manifest.Version);
                var heading = owner.UiText(owner.TranslateUi("Что нового"), 16, false, true);
                heading.Margin = new Thickness(0, 6, 0, 10);
                var notes = new StackPanel();
                // Numbers the notes from 1 in manifest order.
                int noteNumber = 1;
                foreach (string item in manifest.Notes)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
                    var bullet = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
                    bullet.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
                    var number = new TextBlock { Text = noteNumber.ToString(), FontSize = 11.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    number.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                    bullet.Child = number;
                    DockPanel.SetDock(bullet, Dock.Left);
                    row.Children.Add(bullet);
                    var note = owner.UiText(item, 13.5, false, false);
                    note.TextWrapping = TextWrapping.Wrap;
                    note.LineHeight = 20;
                    note.VerticalAlignment = VerticalAlignment.Center;
                    row.Children.Add(note);
                    notes.Children.Add(row);
                    noteNumber++;
                }
                var card = owner.UiCard(notes, 18);
                var hint = BodyText(owner.TranslateUi("Проекты и настройки останутся на месте. Перед установкой ValvoLor предложит сохранить сценарий."), 14);
                var skip = new Button { Content = owner.TranslateUi("Не напоминать об этой версии"), Padding = new Thickness(0, 4, 0, 4), Margin = new Thickness(0, 6, 0, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left, FontSize = 12.5 };
                skip.SetResourceReference(Control.ForegroundProperty, "Muted");
                // Saving the skipped version makes the startup check ignore this release. The
                // badge and banner are also hidden at once.
                skip.Click += (_, _) =>
                {
                    owner._settings.SkippedUpdateVersion = manifest.Version;
                    owner._settings.Save();
                    if (owner.UpdateBadge is not null) owner.UpdateBadge.Visibility = Visibility.Collapsed;
                    owner.HideUpdateBanner();
                    window.Close();
                };
                SetBody(heading, card, hint, skip);
                var later = SecondaryButton("Позже");
                later.Click += (_, _) => window.Close();
                var download = PrimaryButton("Скачать и установить");
                // Started without awaiting. The download method updates the view itself on
                // success, cancellation and failure.
                download.Click += (_, _) => { _ = DownloadUpdateAsync(manifest); };
                SetFooter(later, download);
            }

            internal void CancelDownload_Click(object sender, RoutedEventArgs e)
            {
                // Cancels the shared token. DownloadUpdateAsync sees this as a user cancel and
                // returns to the release details.
                cts.Cancel();
            }

            /// <summary>
            /// Step three is active with the downloaded installer path in hand. Installing needs
            /// the user's consent to leave the current project.
            /// </summary>
            internal void ShowReady(UpdateManifest manifest, string installer)
            {
                SetSteps(2);
                SetHero("Готово к установке", "ValvoLor " + manifest.Version, owner.TranslateUi("Установщик скачан и проверен."), manifest.Version);
                var ready = new StackPanel();
                foreach (var (icon, text) in new[] { ("\uE73E", "Установщик скачан"), ("\uE73E", "Контрольная сумма SHA-256 совпала с опубликованной на сайте"), ("\uE72A", "ValvoLor закроется, установит обновление и откроется снова") })
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
                    var mark = new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14, Width = 28, VerticalAlignment = VerticalAlignment.Center };
                    mark.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                    row.Children.Add(mark);
                    row.Children.Add(owner.UiText(owner.TranslateUi(text), 13.5, false, false));
                    ready.Children.Add(row);
                }
                SetBody(owner.UiCard(ready, 18), BodyText(owner.TranslateUi("Несохранённые изменения программа предложит сохранить."), 14));
                var installLater = SecondaryButton("Позже");
                installLater.Click += (_, _) => window.Close();
                var install = PrimaryButton("Установить и перезапустить");
                install.Click += (_, _) =>
                {
                    // Stops if the user declines to leave the current work.
                    if (!owner.ConfirmLeave()) return;
                    // Runs the downloaded installer through the shell with the given switches. If
                    // it fails to start, the error is logged and shown, and the application stays
                    // open.
                    try { Process.Start(new ProcessStartInfo(installer, "/SILENT /SP- /NOCANCEL /CLOSEAPPLICATIONS /NORESTART") { UseShellExecute = true }); }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        Diagnostics.Log(ex);
                        owner.Info(owner.TranslateUi("Не удалось запустить установщик:") + "\n" + ex.Message);
                        return;
                    }
                    // Sets the exit flag, then queues the main window's close on the dispatcher so
                    // it runs after this handler and the dialog's close have finished.
                    owner._updateExit = true;
                    window.Close();
                    owner.Dispatcher.BeginInvoke(new Action(owner.Close));
                };
                SetFooter(installLater, install);
            }

            /// <summary>
            /// Cancels any check or download still running when the dialog goes away.
            /// </summary>
            internal void Window_Closed(object sender, EventArgs e)
            {
                cts.Cancel();
            }

            // Версия в шапке: текущая — полупрозрачная плашка, новая — белая.
            internal Border ReleaseBadge(string version, bool isNew)
            {
                // The new version is shown in an indigo-on-white pill, and the current version as
                // white text on a translucent white pill.
                var text = new TextBlock { Text = version, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = isNew ? new SolidColorBrush(Color.FromRgb(63, 62, 184)) : Brushes.White };
                return new Border { Child = text, CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center, Background = isNew ? Brushes.White : new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)) };
            }

            internal async Task CheckForUpdateAsync()
            {
                try
                {
                    // The check and its result handling run only on the dialog's token, so closing
                    // the window stops them.
                    var manifest = await UpdateService.CheckAsync(cts.Token);
                    owner._settings.LastUpdateCheck = DateTime.Now;
                    owner._settings.Save();
                    // Stores the manifest even when it is not newer. Later openings pass it to
                    // Window_Loaded, which checks again whether it is newer.
                    owner._availableUpdate = manifest;
                    if (UpdateService.IsNewer(manifest)) ShowAvailable(manifest);
                    else ShowLatest();
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
                catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or TaskCanceledException or JsonException)
                {
                    Diagnostics.Log(ex);
                    // Messages from InvalidDataException are shown as they are. Network and parse
                    // errors get one generic translated message.
                    ShowError(owner.TranslateUi(ex is InvalidDataException ? ex.Message : "Нет связи с сайтом обновлений. Проверьте интернет и попробуйте ещё раз."));
                }
            }

            // Скачивание с проверкой SHA-256 (UpdateService.DownloadAsync); отмена возвращает к описанию версии.
            internal async Task DownloadUpdateAsync(UpdateManifest manifest)
            {
                // Switches to the download step with a determinate 0–1 bar and a cancel-only
                // footer before the transfer begins.
                SetSteps(1);
                SetHero("Загрузка", "ValvoLor " + manifest.Version, owner.TranslateUi("Скачиваем установщик…"), manifest.Version);
                var progress = new ProgressBar { Height = 6, Maximum = 1, Margin = new Thickness(0, 18, 0, 0) };
                var status = BodyText(owner.TranslateUi("Перед запуском установщик сверяется с контрольной суммой SHA-256."));
                SetBody(progress, status);
                var cancel = SecondaryButton("Отмена");
                cancel.Click += CancelDownload_Click;
                SetFooter(cancel);
                try
                {
                    // The Progress instance is created on the UI thread, so its callbacks run
                    // there and can update controls directly.
                    var installer = await UpdateService.DownloadAsync(manifest, new Progress<(long Received, long Total)>(p =>
                    {
                        // Progress is the received fraction. For example, 3 MB of 12 MB sets the
                        // bar to 0.25 and the status to "3.0 / 12.0" with units. With an unknown
                        // total the bar stays at 0 and only the received size is shown.
                        progress.Value = p.Total > 0 ? (double)p.Received / p.Total : 0;
                        status.Text = MegaBytes(p.Received) + (p.Total > 0 ? " / " + MegaBytes(p.Total) : "");
                    }), cts.Token);
                    ShowReady(manifest, installer);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    // If cancellation came from closing the window, there is no view left to
                    // update.
                    if (!window.IsVisible) return;
                    // The old source stays cancelled, so a new one is needed or the next check or
                    // download would stop immediately.
                    cts = new CancellationTokenSource();
                    ShowAvailable(manifest);
                }
                catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException or UnauthorizedAccessException or TaskCanceledException)
                {
                    Diagnostics.Log(ex);
                    ShowError(owner.TranslateUi(ex is InvalidDataException ? ex.Message : "Не удалось скачать установщик. Проверьте интернет и попробуйте ещё раз."));
                }
            }

            /// <summary>
            /// Fills the logo, with a translucent backing even if no image loads, then chooses the
            /// first view.
            /// </summary>
            internal void Window_Loaded(object sender, RoutedEventArgs e)
            {
                var logo = new Border { CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)) };
                var source = StartupSplash.LoadLogo();
                if (source is not null)
                    logo.Child = new Image { Source = source, Width = 52, Height = 52, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                logoHost.Content = logo;
                // A known release that is still newer opens directly on its details without
                // contacting the server. Otherwise a fresh check starts.
                if (known is not null && UpdateService.IsNewer(known)) ShowAvailable(known);
                else ShowChecking();
                // The header text fades in over 320 ms, but only when system menu animations are
                // enabled.
                if (SystemParameters.MenuAnimation)
                    heroText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)));
            }
        }
    }
}
