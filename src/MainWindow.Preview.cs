/*
 * Builds the print preview window and keeps it in step with the project. Preview_Click creates the
 * window once and wires its buttons, scroll and keys to a PreviewControls helper. RefreshPreview
 * paginates the project with WriterPagination and replaces every page visual. SchedulePreview
 * reacts to edits by restarting _previewTimer. The _preview* fields are shared with the navigation
 * code and are null until the window is built, so each user of them checks for null first.
 * Failures inside RefreshPreview go through RunSafely, which logs them and shows a message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ValvoLor;

public partial class MainWindow
{
    /// <summary>
    /// Nothing happens while the preview is closed. Calling Stop and then Start restarts the timer,
    /// so every edit pushes the pending tick back. With auto-refresh off, the timer stays stopped
    /// and the status text tells the user to press Refresh.
    /// </summary>
    private void SchedulePreview()
    {
        if (_previewWindow == null)
            return;
        if (_previewState != null)
            _previewState.Text = "Есть изменения · " + (_settings.PreviewAutoRefresh ? "автообновление после паузы в наборе" : "нажмите «Обновить»");
        _previewTimer.Stop();
        if (_settings.PreviewAutoRefresh)
            _previewTimer.Start();
    }

    // Предпросмотр (Ctrl+P): страницы как при печати, 1 или 2 на экран, масштаб; листы обновляются после паузы в наборе.
    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // A second call reuses the open window: it brings it to the front and refreshes with the
        // fade animation.
        if (_previewWindow != null) { _previewWindow.Activate(); RefreshPreview(true); return; }
        var window = NewToolWindow("Предпросмотр", 980, 820);
        var controls = new PreviewControls
        {
            owner = this, controlsWrap = new WrapPanel { Margin = new Thickness(16, 10, 16, 10) },
            live = new CheckBox { Content = "Обновлять сам", IsChecked = _settings.PreviewAutoRefresh, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0) },
        };
        // Local factory for the flat, transparent toolbar buttons; each one runs the given action
        // on click.
        Button Small(string text, Action act)
        {
            var button = new Button { Content = text, MinWidth = 30, Height = 29, Padding = new Thickness(8, 0, 8, 0), BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
            button.Click += (_, _) => act();
            return button;
        }
        // These badges are stored in fields so UpdatePreviewBadges and SchedulePreview can rewrite
        // their text later.
        _previewPageBadge = UiText("", 12);
        _previewZoomBadge = UiText("", 12);
        _previewMetaBadge = UiText("", 12, true);
        _previewState = UiText("", 12, true);
        foreach (var badge in new[] { _previewPageBadge, _previewZoomBadge }) { badge.VerticalAlignment = VerticalAlignment.Center; badge.Margin = new Thickness(6, 0, 6, 0); }
        _previewOnePageBtn = Small("1 стр.", controls.OnePage);
        _previewTwoPagesBtn = Small("2 стр.", controls.TwoPages);
        var wrap = controls.controlsWrap;
        wrap.Children.Add(controls.Group(Small("‹", controls.PreviousPage), _previewPageBadge, Small("›", controls.NextPage)));
        wrap.Children.Add(controls.Group(Small("−", controls.ZoomOut), _previewZoomBadge, Small("+", controls.ZoomIn)));
        wrap.Children.Add(controls.Group(_previewOnePageBtn, _previewTwoPagesBtn));
        wrap.Children.Add(controls.live);
        // Checking and unchecking both go to one handler, which reads the new state from the box.
        controls.live.Checked += controls.OnLiveChanged;
        controls.live.Unchecked += controls.OnLiveChanged;
        controls.AddButton("Обновить", controls.Refresh);
        controls.AddButton("Титульный лист…", controls.TitlePage);
        controls.AddButton("Печать…", controls.Print);
        controls.AddButton("Экспорт в PDF…", controls.ExportPdf, true);
        // The zoom is applied as a LayoutTransform, not a render transform, so the scaled pages
        // change the measured size and the scroll extent grows with the zoom.
        _previewPagesHost = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24), LayoutTransform = _previewScaleTransform };
        _previewScroll = new ScrollViewer { Content = _previewPagesHost, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _previewScroll.SetResourceReference(Control.BackgroundProperty, "AppBackground");
        _previewScroll.ScrollChanged += controls.OnScrollChanged;
        _previewScroll.PreviewMouseWheel += controls.OnMouseWheel;
        _previewState.TextAlignment = TextAlignment.Right;
        var status = new DockPanel { Margin = new Thickness(16, 6, 16, 8), Children = { _previewMetaBadge, _previewState } };
        // The toolbar docks at the top and the status row at the bottom; the scroll viewer is
        // added last, so it fills the remaining space.
        DockPanel.SetDock(wrap, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        window.Content = new DockPanel { Children = { wrap, status, _previewScroll } };
        window.PreviewKeyDown += controls.OnKeyDown;
        window.Closed += controls.OnClosed;
        // The field is set before the first refresh. UpdateSpreadButtonsVisualState needs the
        // buttons built above, and SetPreviewZoom pushes the stored zoom into the transform before
        // RefreshPreview creates the pages and the window is shown.
        _previewWindow = window;
        UpdateSpreadButtonsVisualState();
        SetPreviewZoom(_previewZoom);
        RefreshPreview();
        window.Show();
    }

    private void RefreshPreview() => RefreshPreview(false);

    /// <summary>
    /// Returns without changes while the preview is not built, while _loading is set, or when the
    /// project has no scenes; in those cases the old pages stay on screen.
    /// </summary>
    private void RefreshPreview(bool animate)
    {
        if (_previewPagesHost == null || _previewScroll == null || _loading || _project.Scenes.Count == 0)
            return;
        RunSafely("Предпросмотр", () =>
        {
            // CaptureCurrent runs before Layout, so pagination sees the state that CaptureCurrent
            // records.
            CaptureCurrent();
            // The scroll position is saved before the children are cleared, because clearing
            // collapses the scroll extent.
            var verticalOffset = _previewScroll.VerticalOffset;
            var layout = WriterPagination.Layout(_project);

            _previewPagesHost.Children.Clear();
            _previewPageElements.Clear();
            // Any paper size other than "Letter" uses the second width. In two-page mode, MaxWidth
            // fits exactly two pages with 22 per page plus 8, so the WrapPanel breaks after every
            // second page; for Letter that is (816 + 22) × 2 + 8 = 1684.
            var pageWidthPx = _project.PaperSize == "Letter" ? 816d : 793.7d;
            _previewPagesHost.Orientation = _previewTwoPages ? Orientation.Horizontal : Orientation.Vertical;
            _previewPagesHost.MaxWidth = _previewTwoPages ? (pageWidthPx + 22) * 2 + 8 : double.PositiveInfinity;

            var number = 0;
            foreach (var page in layout.Pages)
            {
                // Cover pages get number 0 and do not advance the counter, so a cover followed by
                // three pages is numbered 0, 1, 2, 3.
                var pageNumber = page.Cover ? 0 : ++number;
                var visual = new ScreenplayPreviewPage(page, pageNumber, layout.Width, layout.Height, WriterFont);
                _previewPageElements.Add(visual);
                _previewPagesHost.Children.Add(visual);
            }

            // Keeps the current page inside the new page count and never below 1, even when layout
            // returns no pages.
            _previewCurrentPage = Math.Clamp(_previewCurrentPage, 1, Math.Max(1, _previewPageElements.Count));
            UpdatePreviewBadges();
            if (_previewState != null)
                _previewState.Text = $"{_project.Title} · {_project.PaperSize} · {(_project.TitlePage.Enabled ? "с титульным листом" : "без титульного листа")} · {_previewPageElements.Count} стр. · обновлено {DateTime.Now:HH:mm:ss}";

            // Возвращаем бумагу в ту же вертикаль.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // This is posted at Loaded priority, so it runs after the new pages are laid out.
                // The saved offset is capped at ScrollableHeight because the script may now be
                // shorter, and an offset of 0 is skipped.
                if (_previewScroll != null && verticalOffset > 0)
                    _previewScroll.ScrollToVerticalOffset(Math.Min(verticalOffset, _previewScroll.ScrollableHeight));
            }));

            // The fade runs only when it was requested and system menu animations are on.
            // FillBehavior.Stop returns the opacity to its own value once the 140 ms animation
            // ends.
            if (animate && SystemParameters.MenuAnimation)
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                _previewPagesHost.BeginAnimation(System.Windows.UIElement.OpacityProperty,
                    new DoubleAnimation { From = .6, To = 1, Duration = TimeSpan.FromMilliseconds(140), EasingFunction = ease, FillBehavior = FillBehavior.Stop });
            }
        });
    }

    /// <summary>
    /// Cancellation is swallowed silently and OutOfMemoryException propagates. Any other exception
    /// is logged and reported with the operation name in front of its message.
    /// </summary>
    private void RunSafely(string operation, System.Action action)
    {
        try { action(); }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Diagnostics.Log(exception);
            Info($"{operation} не завершён:\n{exception.Message}");
        }
    }
}
