/*
 * Controls the preview's spread mode, zoom and page tracking. SetPreviewSpreadMode and
 * SetPreviewZoom change state and refresh the badges. GoToPreviewPage and
 * UpdateCurrentPageFromScroll keep the 1-based _previewCurrentPage in step with explicit jumps and
 * with scrolling. UpdatePreviewBadges is the common last step: it rewrites the page, zoom and
 * runtime texts from the current state. Null checks let each method run while the preview window
 * is closed.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO.Compression;
using System.Xml.XPath;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace ValvoLor;

public partial class MainWindow
{
    /// <summary>
    /// Uses the same width and orientation rule as RefreshPreview, so switching modes reflows the
    /// existing pages without rebuilding them.
    /// </summary>
    private void SetPreviewSpreadMode(bool twoPages)
    {
        _previewTwoPages = twoPages;
        if (_previewPagesHost != null)
        {
            var pageWidthPx = _project.PaperSize == "Letter" ? 816d : 793.7d;
            _previewPagesHost.Orientation = twoPages ? System.Windows.Controls.Orientation.Horizontal : System.Windows.Controls.Orientation.Vertical;
            _previewPagesHost.MaxWidth = twoPages ? (pageWidthPx + 22) * 2 + 8 : double.PositiveInfinity;
        }
        UpdateSpreadButtonsVisualState();
        // Entering two-page mode above 80% drops the zoom to 70, and entering one-page mode below
        // 75% raises it to 85. Otherwise the zoom is left alone and only the badges are refreshed;
        // SetPreviewZoom refreshes them itself.
        if (twoPages && _previewZoom > 80)
            SetPreviewZoom(70);
        else if (!twoPages && _previewZoom < 75)
            SetPreviewZoom(85);
        else
            UpdatePreviewBadges();
    }

    private void SetPreviewZoom(double percent)
    {
        // The value is rounded first and then clamped, so 212.6 becomes 213 and then 200, and 30
        // becomes 40. Both axes share one factor: 85 gives a scale of 0.85.
        _previewZoom = Math.Clamp(Math.Round(percent), 40, 200);
        if (_previewScaleTransform != null)
            _previewScaleTransform.ScaleX = _previewScaleTransform.ScaleY = _previewZoom / 100;
        UpdatePreviewBadges();
    }

    /// <summary>
    /// The active spread button gets the Pressed background, Accent text and semi-bold weight; the
    /// other one goes transparent with normal text.
    /// </summary>
    private void UpdateSpreadButtonsVisualState()
    {
        if (_previewOnePageBtn != null)
        {
            _previewOnePageBtn.Background = !_previewTwoPages ? ThemeBrush("Pressed") : System.Windows.Media.Brushes.Transparent;
            _previewOnePageBtn.Foreground = ThemeBrush(!_previewTwoPages ? "Accent" : "PrimaryText");
            _previewOnePageBtn.FontWeight = !_previewTwoPages ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
        }
        if (_previewTwoPagesBtn != null)
        {
            _previewTwoPagesBtn.Background = _previewTwoPages ? ThemeBrush("Pressed") : System.Windows.Media.Brushes.Transparent;
            _previewTwoPagesBtn.Foreground = ThemeBrush(_previewTwoPages ? "Accent" : "PrimaryText");
            _previewTwoPagesBtn.FontWeight = _previewTwoPages ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
        }
    }

    /// <summary>
    /// Clamps the 1-based page number to the existing pages, converts it to a list index, and lets
    /// BringIntoView scroll the viewer to that page.
    /// </summary>
    private void GoToPreviewPage(int pageNumber)
    {
        if (_previewPageElements.Count == 0 || _previewScroll == null)
            return;
        _previewCurrentPage = Math.Clamp(pageNumber, 1, _previewPageElements.Count);
        _previewPageElements[_previewCurrentPage - 1].BringIntoView();
        UpdatePreviewBadges();
    }

    private void UpdateCurrentPageFromScroll()
    {
        if (_previewScroll == null || _previewPageElements.Count == 0)
            return;
        var viewportLine = _previewScroll.ViewportHeight * 0.35; // чуть ниже верхнего края
        var current = _previewCurrentPage;
        var best = double.MaxValue;
        for (var i = 0; i < _previewPageElements.Count; i++)
        {
            var element = _previewPageElements[i];
            if (!element.IsLoaded)
                continue;
            var top = element.TranslatePoint(new System.Windows.Point(0, element.ActualHeight * 0.25), _previewScroll);
            var distance = Math.Abs(top.Y - viewportLine);
            if (distance < best)
            {
                best = distance;
                current = i + 1;
            }
        }
        if (current != _previewCurrentPage)
        {
            _previewCurrentPage = current;
            UpdatePreviewBadges();
        }
    }

    private void UpdatePreviewBadges()
    {
        // The total is at least 1, so an empty preview reads "1 / 1". The runtime is recomputed
        // from Timings() on every call.
        var total = Math.Max(1, _previewPageElements.Count);
        var current = Math.Clamp(_previewCurrentPage, 1, total);
        if (_previewPageBadge != null)
            _previewPageBadge.Text = $"Стр. {current} / {total}";
        if (_previewZoomBadge != null)
            _previewZoomBadge.Text = $"{Math.Round(_previewZoom)}%";
        if (_previewMetaBadge != null)
        {
            var seconds = Timings().Sum(t => t.Seconds);
            _previewMetaBadge.Text = $"{_project.PaperSize} · {total} стр. · ≈ {RuntimeEstimate.Clock(seconds)}";
        }
    }
}
