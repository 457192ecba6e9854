/*
 * Holds small state objects that the main window's scene-marks, avatar and statistics views
 * capture in their event handlers, each bundling the controls and values one view needs. The marks
 * scope rebuilds a card list of collaborative text marks for one scene, locating each mark in the
 * open editor's paragraphs and offering jump and remove actions. The avatar session keeps a
 * fractional crop centre plus a zoom value, redraws a 300-unit stage and its previews on every
 * drag, wheel or slider change, and uploads either the original bytes with a crop or a pre-cropped
 * image. The other classes re-lay out statistics tiles and card pairs by width and drive reveal
 * animations from a progress value p.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace ValvoLor
{
public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    private sealed partial class MarksWindowScope
    {
        public MainWindow owner;
        public StackPanel list;
        public string sceneId;
        public Window window;

        /// <summary>
        /// Rebuilds the whole list from scratch on each call; when collaboration is off it returns
        /// before clearing, so earlier content stays as it was.
        /// </summary>
        internal void Render()
        {
            if (!owner.CollabActive)
            {
                return;
            }

            list.Children.Clear();
            SceneData scene = owner._project.Scenes.FirstOrDefault(IsScene);
            TextBlock head = owner.UiText(owner.TranslateUi("Метки в сцене", false) + (scene != null ? (" " + scene.Number) : ""), 22, false, true);
            head.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
            list.Children.Add(head);
            // Paragraph texts exist only when the editor shows this very scene; for any other
            // scene an empty block list is passed, so resolution has no text to locate marks in.
            var blocks = owner._current?.Id != sceneId ? (new List<string>()) : owner.SceneParagraphs().Select(ParagraphText).ToList();
            int me = owner.MyCollabId;
            var all = MarksSync.All(owner._collab.Link, sceneId);
            // Each resolved entry pairs a mark with an optional place, used below as a paragraph
            // index plus start and length in characters.
            var resolved = MarkAnchor.Resolve(blocks, all.Select(a => a.Mark)).ToList();
            if (resolved.Count == 0)
            {
                TextBlock empty = owner.UiText("Пока без меток. Выделите слова в тексте, нажмите правую кнопку мыши → «Выделить цветом».", 13, true, false);
                empty.Margin = new Thickness(0, 10, 0, 0);
                list.Children.Add(empty);
                return;
            }

            foreach (var (mark, place) in resolved)
            {
                // The author is found by reference identity, so this relies on Resolve returning
                // the same mark objects that came from All; First throws if none matches.
                int authorId = all.First(a => ReferenceEquals(a.Mark, mark)).User;
                bool mine = authorId == me;
                var content = new StackPanel();
                var header = new DockPanel();
                // Clamp keeps the mark's colour index inside the palette before its dark shade is
                // parsed into a brush.
                Border dot = new Border
                {
                    Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
                    Margin = new Thickness(0, 2, 8, 0),
                    Background = (Brush)new BrushConverter().ConvertFromString(MarkPalette.Colors[MarkPalette.Clamp(mark.Color)].Dark),
                    VerticalAlignment = VerticalAlignment.Top
                };
                DockPanel.SetDock(dot, Dock.Left);
                header.Children.Add(dot);
                header.Children.Add(owner.UiText(owner.MemberName(authorId) + (mine ? (" (" + owner.TranslateUi("вы", false) + ")") : ""), 12.5, false, true));
                content.Children.Add(header);
                // Quotes over 160 characters are cut, e.g. a 200-character quote shows its first
                // 160 characters followed by an ellipsis.
                string quote = mark.Quote.Length > 160 ? mark.Quote.Substring(0, 160) + "…" : mark.Quote;
                TextBlock quoteText = owner.UiText("«" + quote + "»", 13, false, false);
                quoteText.Margin = new Thickness(22, 4, 0, 0);
                content.Children.Add(quoteText);
                if (mark.Note.Length > 0)
                {
                    TextBlock noteText = owner.UiText(mark.Note, 12.5, true, false);
                    noteText.Margin = new Thickness(22, 3, 0, 0);
                    content.Children.Add(noteText);
                }

                // A missing place means the quoted words could not be found in the current text,
                // so a notice replaces the jump button.
                if (!place.HasValue)
                {
                    TextBlock moved = owner.UiText(owner.TranslateUi("Слов уже нет в тексте — метка не найдена.", false), 12, true, false);
                    moved.Margin = new Thickness(22, 3, 0, 0);
                    content.Children.Add(moved);
                }

                var actions = new WrapPanel { Margin = new Thickness(22, 8, 0, 0) };
                if (place.HasValue)
                {
                    MarkAnchor.Place found = place.Value;
                    // The jump handler re-checks at click time because the editor may have
                    // switched scenes since rendering, and bounds-checks the block index because
                    // paragraphs may have been removed; a null pointer for either end also cancels
                    // the jump.
                    actions.Children.Add(owner.UiButton(owner.TranslateUi("Перейти", false), () =>
                    {
                        if (owner._current?.Id != sceneId) { return; }
                        List<Paragraph> paragraphs = owner.SceneParagraphs();
                        if (found.Block >= paragraphs.Count) { return; }
                        TextPointer from = PointerAt(paragraphs[found.Block], found.Start);
                        TextPointer to = PointerAt(paragraphs[found.Block], found.Start + found.Length);
                        if (from == null || to == null) { return; }
                        owner.ScriptEditor.Focus();
                        // The editor gets focus before the range is selected, and the paragraph
                        // holding the start is then scrolled into view.
                        owner.ScriptEditor.Selection.Select(from, to);
                        from.Paragraph?.BringIntoView();
                    }, true));
                }

                // Only the current user's own marks get a remove button.
                if (mine)
                {
                    string markId = mark.Id;
                    actions.Children.Add(owner.UiButton(owner.TranslateUi("Снять", false), () =>
                    {
                        if (owner._current?.Id != sceneId) { return; }
                        // Removal re-reads this user's stored marks at click time and saves them
                        // without this id, rather than editing the list captured at render time.
                        var rest = MarksSync.Get(owner._collab.Link, sceneId, me).Where(m => m.Id != markId).ToList();
                        owner.StoreMyMarks(rest);
                    }, false));
                }

                content.Children.Add(actions);
                list.Children.Add(owner.UiCard(content, 14));
            }

            // Localization is applied once to the finished list, after all cards are added.
            owner.LocalizeUi(list);
        }

        internal bool IsScene(SceneData s)
        {
            return s.Id == sceneId;
        }

        /// <summary>
        /// Render is deferred until the marks window has loaded.
        /// </summary>
        internal void RefreshIfLoaded()
        {
            if (window.IsLoaded)
            {
                Render();
            }
        }

        /// <summary>
        /// Drops the owner's _marksRefresh reference once the marks window closes.
        /// </summary>
        internal void OnWindowClosed(object sender, EventArgs e)
        {
            owner._marksRefresh = null;
        }
    }

    private sealed class AvatarEditorSession
    {
        public Slider zoom;

        /// <summary>
        /// Crop centre as a fraction of the picture width; cy is the same for height, and the drag
        /// handler keeps both within 0 to 1.
        /// </summary>
        public double cx;

        public double cy;

        /// <summary>
        /// Picture width and height in pixels, used to convert between fractional and pixel
        /// coordinates.
        /// </summary>
        public double pw;

        public double ph;

        public Image image;

        public List<Image> previewImages;

        public BitmapSource picture;

        /// <summary>
        /// Stage point where the current drag started, or null when no drag is active; fromX and
        /// fromY keep cx and cy as they were at that moment.
        /// </summary>
        public Point? dragFrom;

        public Canvas stage;

        public double fromX;

        public double fromY;

        public Window window;

        public MainWindow owner;

        public Button save;

        public Button other;

        public TextBlock status;

        /// <summary>
        /// When reuse is set and the stored avatar's data still equals data, saving can send only a
        /// new crop.
        /// </summary>
        public bool reuse;

        public AccountInfo account;

        public byte[] data;

        public bool animated;

        /// <summary>
        /// Square gives the crop square's top-left corner and side in pixels; its centre is written
        /// back to cx and cy so the stored centre matches whatever adjustment Square made. The
        /// picture is then scaled so the square fills 300 units, e.g. a side of 600 gives scale
        /// 0.5, drawing a 1200×800 picture at 600×400 shifted left by baseX/2.
        /// </summary>
        internal void Redraw()
        {
            double value = zoom.Value;
            (double baseX, double baseY, double baseD) = new AvatarCrop(cx, cy, value).Square(pw, ph);
            double centreX = baseX + baseD / 2.0;
            double centreY = baseY + baseD / 2.0;
            cx = centreX / pw;
            cy = centreY / ph;
            double scale = 300 / baseD;
            image.Width = pw * scale;
            image.Height = ph * scale;
            Canvas.SetLeft(image, -baseX * scale);
            Canvas.SetTop(image, -baseY * scale);
            foreach (Image previewImage in previewImages)
            {
                double previewScale = previewImage.Width / baseD;
                // The preview rectangle is truncated to whole pixels, kept inside the picture and
                // at least 1 pixel wide and high, then scaled to the preview's width.
                previewImage.Source = new TransformedBitmap(new CroppedBitmap(picture, new Int32Rect((int)baseX, (int)baseY, Math.Max(1, (int)Math.Min(baseD, pw - (int)baseX)), Math.Max(1, (int)Math.Min(baseD, ph - (int)baseY)))), new ScaleTransform(previewScale, previewScale));
            }
        }

        internal void OnZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Redraw();
        }

        internal void OnStageWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch moves zoom by a fixed 0.15 whatever the delta size, clamped to the
            // slider range; the slider's change handler then redraws.
            zoom.Value = Math.Clamp(zoom.Value + ((e.Delta > 0) ? 0.15 : (-0.15)), zoom.Minimum, zoom.Maximum);
            e.Handled = true;
        }

        internal void OnStageMouseDown(object sender, MouseButtonEventArgs e)
        {
            dragFrom = e.GetPosition(stage);
            fromX = cx;
            fromY = cy;
            // Mouse capture keeps move and up events coming to the stage even when the pointer
            // leaves it during a drag.
            stage.CaptureMouse();
        }

        internal void OnStageMouseMove(object sender, MouseEventArgs e)
        {
            if (!dragFrom.HasValue || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            Point start = dragFrom.Value;
            Point position = e.GetPosition(stage);
            // Converts stage units to picture pixels: the visible square is min(pw, ph)/zoom
            // pixels drawn across 300 units. For 1200×800 at zoom 2 that is 400 pixels, so a
            // 30-unit drag moves 40 pixels and cx by 40/1200, about 0.033; the subtraction makes
            // the picture follow the pointer.
            double scale = Math.Min(pw, ph) / zoom.Value / 300;
            cx = Math.Clamp(fromX - (position.X - start.X) * scale / pw, 0.0, 1.0);
            cy = Math.Clamp(fromY - (position.Y - start.Y) * scale / ph, 0.0, 1.0);
            Redraw();
        }

        internal void OnStageMouseUp(object sender, MouseButtonEventArgs e)
        {
            dragFrom = null;
            stage.ReleaseMouseCapture();
        }

        internal void OnOtherClick(object sender, RoutedEventArgs e)
        {
            // Closes this editor and opens a new one through ShowAvatarEditor(false).
            window.Close();
            owner.ShowAvatarEditor(false);
        }

        /// <summary>
        /// Both buttons stay disabled while the upload runs and are re-enabled only on failure; on
        /// success the window closes instead.
        /// </summary>
        internal async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            save.IsEnabled = false;
            other.IsEnabled = false;
            status.Text = owner.TranslateUi("Сохраняем…", false);
            try
            {
                AvatarCrop crop = new AvatarCrop(cx, cy, zoom.Value);
                byte[] upload;
                AvatarCrop uploadCrop;
                int revision;
                // With the stored avatar reused and unchanged, an animated image only needs its
                // new crop sent, while a still image is re-cut; otherwise animated bytes go up as
                // they are with the crop, and still images are baked into the crop and sent with
                // the centred crop because the pixels are already cropped.
                if (reuse && AvatarStore.For(account) is { } kept && kept.Data == data)
                {
                    if (animated)
                    {
                        revision = await AccountApi.AvatarCropAsync(crop, CancellationToken.None);
                        upload = data;
                        uploadCrop = crop;
                    }
                    else
                    {
                        upload = BakeAvatar(picture, crop);
                        uploadCrop = AvatarCrop.Centre;
                        revision = await AccountApi.AvatarPutAsync(upload, uploadCrop, CancellationToken.None);
                    }
                }
                else if (animated)
                {
                    upload = data;
                    uploadCrop = crop;
                    revision = await AccountApi.AvatarPutAsync(upload, uploadCrop, CancellationToken.None);
                }
                else
                {
                    upload = BakeAvatar(picture, crop);
                    uploadCrop = AvatarCrop.Centre;
                    revision = await AccountApi.AvatarPutAsync(upload, uploadCrop, CancellationToken.None);
                }

                // The returned revision is written to the account, the local avatar store and,
                // when loaded, the profile, before the account views are refreshed.
                account.AvatarRev = revision;
                Account.Save(account);
                AvatarStore.Save(account, upload, uploadCrop, revision);
                if (owner._profile != null)
                {
                    owner._profile.Avatar = revision;
                    owner._profile.AvatarAnimated = animated;
                }

                window.Close();
                owner.UpdateAccountButton();
                owner.RenderAccountPage();
                owner.SetSaveState(owner.TranslateUi(animated ? "Анимированная аватарка сохранена" : "Аватарка сохранена", false), true);
            }
            catch (AccountException ex)
            {
                status.Text = owner.TranslateUi(ex.Message, false);
                save.IsEnabled = true;
                other.IsEnabled = true;
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                Diagnostics.Log(ex);
                status.Text = owner.TranslateUi("Не удалось подготовить картинку:", false) + " " + ex.Message;
                save.IsEnabled = true;
                other.IsEnabled = true;
            }
        }
    }

    private sealed class StatsTilesLayout
    {
        public MainWindow owner;

        public WrapPanel tiles;

        public double scroll;

        internal void UpdateTileWidths()
        {
            double width = owner.StatsContent.ActualWidth;
            // Widths under 180 units are ignored, which also covers the zero width before the
            // first layout pass.
            if (width < 180.0) { return; }
            int columns = width >= 900.0 ? 3 : width >= 540.0 ? 2 : 1;
            // Allows a 12-unit gap per column: a width of 1000 gives 3 columns of floor(1012/3) −
            // 12 = 325, and 600 gives 2 columns of 294, never below 155.
            double tileWidth = Math.Max(155.0, Math.Floor((width + 12.0) / columns) - 12.0);
            foreach (Border tile in tiles.Children.OfType<Border>())
            {
                // Differences under half a unit are skipped, so resizes do not reassign equal
                // widths.
                if (Math.Abs(tile.Width - tileWidth) > 0.5) { tile.Width = tileWidth; }
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateTileWidths();
        }

        internal void OnStatsContentSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The handler unsubscribes itself once this tiles panel is no longer in StatsContent,
            // so a replaced statistics page stops resizing old tiles.
            if (!owner.StatsContent.Children.Contains(tiles))
            {
                owner.StatsContent.SizeChanged -= OnStatsContentSizeChanged;
                return;
            }

            UpdateTileWidths();
        }

        internal void RestoreScroll()
        {
            owner.RestoreStatsScroll(scroll);
        }
    }

    private sealed class GoalRing
    {
        public Canvas ring;

        public MainWindow owner;

        public double goal;

        public TextBlock pct;

        public TextBlock cap;

        public StackPanel ringBox;

        /// <summary>
        /// p is animation progress; arc and percentage grow with it toward the goal fraction.
        /// </summary>
        internal void Draw(double p)
        {
            ring.Children.Clear();
            DrawRingArc(ring, 64, 64, 54, 10, 0, 1, owner.ThemeBrush("SurfaceSubtle"), false);
            // The arc is capped at a full circle, and fills under 0.002 are not drawn at all.
            double fill = Math.Clamp(goal, 0, 1) * p;
            if (fill > 0.002)
            {
                DrawRingArc(ring, 64, 64, 54, 10, 0, fill, owner.ThemeBrush(goal >= 1 ? "Success" : "Accent"), true);
            }

            // The label is not capped at 100 but at 999, e.g. goal 1.5 at p = 1 reads 150%; the
            // arc then uses the success colour.
            pct.Text = $"{Math.Min(999, goal * 100 * p):0}%";
            Canvas.SetTop(pct, 40);
            // The labels are re-added each time because Children.Clear above removed them.
            ring.Children.Add(pct);
            Canvas.SetTop(cap, 72);
            ring.Children.Add(cap);
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 560 units the ring box moves from the right-hand column to a second row,
            // left-aligned with a top margin.
            bool vertical = e.NewSize.Width < 560;
            Grid.SetColumn(ringBox, vertical ? 0 : 1);
            Grid.SetRow(ringBox, vertical ? 1 : 0);
            ringBox.Margin = vertical ? new Thickness(0, 20, 0, 0) : new Thickness(24, 0, 6, 0);
            ringBox.HorizontalAlignment = vertical ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        }
    }

    private sealed class CountUp
    {
        public TextBlock number;

        public Func<double, string> format;

        public double value;

        /// <summary>
        /// Shows value scaled by progress, e.g. value 1200 at p = 0.5 passes 600 to format.
        /// </summary>
        internal void Show(double p)
        {
            number.Text = format(value * p);
        }
    }

    private sealed class CardPairLayout
    {
        public Grid grid;

        public Border right;

        public Border left;

        internal void Arrange(double width)
        {
            // Below 820 units the second column collapses to zero, the right card moves to row 1
            // and the 7-unit gutter between cards is dropped.
            bool narrow = width < 820.0;
            grid.ColumnDefinitions[1].Width = narrow ? new GridLength(0.0) : new GridLength(1.0, GridUnitType.Star);
            Grid.SetColumn(right, narrow ? 0 : 1);
            Grid.SetRow(right, narrow ? 1 : 0);
            left.Margin = narrow ? new Thickness(0.0, 0.0, 0.0, 14.0) : new Thickness(0.0, 0.0, 7.0, 14.0);
            right.Margin = narrow ? new Thickness(0.0, 0.0, 0.0, 14.0) : new Thickness(7.0, 0.0, 0.0, 14.0);
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                Arrange(e.NewSize.Width);
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Applies the initial arrangement from the grid's measured width.
            Arrange(grid.ActualWidth);
        }
    }

    private sealed class BarReveal
    {
        public RectangleGeometry clip;

        public Grid bar;

        public double reveal;

        internal void UpdateClip()
        {
            // The clip exposes reveal times the bar's width, e.g. 25% of a 400-unit bar shows 100
            // units; it is recomputed on resize so the visible part scales with the bar.
            clip.Rect = new Rect(0.0, 0.0, Math.Max(0.0, bar.ActualWidth * reveal), bar.Height);
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateClip();
        }

        internal void Reveal(double p)
        {
            reveal = p;
            UpdateClip();
        }
    }

    private sealed class SceneStatsCharts
    {
        public Dictionary<string, double> secondsByScene;

        public RectangleGeometry clip;

        public Canvas chart;

        public double reveal;

        public MainWindow owner;

        public StatisticScenePoint[] points;

        public Canvas ring;

        public double[] values;

        public Brush[] colors;

        public string center;

        public string subtitle;

        public Grid grid;

        public Border actCard;

        public Border durationCard;

        internal StatisticScenePoint ScenePoint(SceneData scene, int i)
        {
            // Scene numbers are 1-based, and scenes with no entry in secondsByScene get 0 seconds.
            return new StatisticScenePoint(scene, i + 1, secondsByScene.GetValueOrDefault(scene.Id));
        }

        internal void UpdateClip()
        {
            clip.Rect = new Rect(0.0, 0.0, Math.Max(0.0, chart.ActualWidth * reveal), chart.Height);
        }

        internal void OnChartSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The duration graph is redrawn only when the width changes, while the reveal clip is
            // refreshed on any size change.
            if (e.WidthChanged)
            {
                owner.DrawSceneDurationGraph(chart, points);
            }

            UpdateClip();
        }

        internal void RevealChart(double p)
        {
            reveal = p;
            UpdateClip();
        }

        internal void DrawRing(double p)
        {
            ring.Children.Clear();
            owner.DrawActRing(ring, values, colors, center, subtitle, p);
        }

        internal void Arrange(double width)
        {
            // Same two-column collapse as CardPairLayout, but with an 860-unit threshold, the
            // duration card on the left and the act card on the right.
            bool narrow = width < 860.0;
            grid.ColumnDefinitions[1].Width = narrow ? new GridLength(0.0) : new GridLength(1.0, GridUnitType.Star);
            Grid.SetColumn(actCard, narrow ? 0 : 1);
            Grid.SetRow(actCard, narrow ? 1 : 0);
            durationCard.Margin = narrow ? new Thickness(0.0, 0.0, 0.0, 14.0) : new Thickness(0.0, 0.0, 7.0, 14.0);
            actCard.Margin = narrow ? new Thickness(0.0, 0.0, 0.0, 14.0) : new Thickness(7.0, 0.0, 0.0, 14.0);
        }

        internal void OnGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                Arrange(e.NewSize.Width);
            }
        }

        internal void OnGridLoaded(object sender, RoutedEventArgs e)
        {
            Arrange(grid.ActualWidth);
        }
    }
}
}
