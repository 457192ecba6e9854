using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ValvoLor;

public partial class MainWindow
{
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

    private void RefreshPreview() => RefreshPreview(false);

    private void RefreshPreview(bool animate)
    {
        if (_previewPagesHost == null || _previewScroll == null || _loading || _project.Scenes.Count == 0)
            return;
        RunSafely("Предпросмотр", () =>
        {
            CaptureCurrent();
            var verticalOffset = _previewScroll.VerticalOffset;
            var layout = WriterPagination.Layout(_project);

            _previewPagesHost.Children.Clear();
            _previewPageElements.Clear();
            var pageWidthPx = _project.PaperSize == "Letter" ? 816d : 793.7d;
            _previewPagesHost.Orientation = _previewTwoPages ? Orientation.Horizontal : Orientation.Vertical;
            _previewPagesHost.MaxWidth = _previewTwoPages ? (pageWidthPx + 22) * 2 + 8 : double.PositiveInfinity;

            var number = 0;
            foreach (var page in layout.Pages)
            {
                var pageNumber = page.Cover ? 0 : ++number;
                var visual = new ScreenplayPreviewPage(page, pageNumber, layout.Width, layout.Height, WriterFont);
                _previewPageElements.Add(visual);
                _previewPagesHost.Children.Add(visual);
            }

            _previewCurrentPage = Math.Clamp(_previewCurrentPage, 1, Math.Max(1, _previewPageElements.Count));
            UpdatePreviewBadges();
            if (_previewState != null)
                _previewState.Text = $"{_project.Title} · {_project.PaperSize} · {(_project.TitlePage.Enabled ? "с титульным листом" : "без титульного листа")} · {_previewPageElements.Count} стр. · обновлено {DateTime.Now:HH:mm:ss}";

            // Возвращаем бумагу в ту же вертикаль.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                if (_previewScroll != null && verticalOffset > 0)
                    _previewScroll.ScrollToVerticalOffset(Math.Min(verticalOffset, _previewScroll.ScrollableHeight));
            }));

            if (animate && SystemParameters.MenuAnimation)
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                _previewPagesHost.BeginAnimation(System.Windows.UIElement.OpacityProperty,
                    new DoubleAnimation { From = .6, To = 1, Duration = TimeSpan.FromMilliseconds(140), EasingFunction = ease, FillBehavior = FillBehavior.Stop });
            }
        });
    }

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
