/*
 * Runs the editor's timeline strip: reordering scenes by drag and drop, showing or hiding the
 * tracks, scrubbing and seeking a playhead, timed playback, zoom, and tinting scene cards. Seconds
 * and canvas pixels are converted through _timelineMap, so seeking, zooming and revealing all go
 * through TimeAtX and XAtTime. Playback is a timer tick that adds elapsed clock time, scaled by a
 * speed factor, to _playheadSeconds and passes it to SeekTimeline. SeekTimeline clamps the time,
 * selects the scene under it and moves the playhead. Timeline layout and editor fitting are
 * deferred to the dispatcher, with a pending flag so that repeated requests lead to one pass.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ValvoLor;

public partial class MainWindow
{
    /// <summary>
    /// Dropping on the lower half of an item inserts after it, and the index is reduced by one when
    /// the dragged scene currently sits before that point. Example: the scene at 0 dropped on the
    /// lower half of item 2 gives 3, then 2.
    /// </summary>
    private void SceneList_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(SceneDragFormat) is not string id) return;
        var target = Ancestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (target?.DataContext is not SceneData targetScene) return;
        var index = _project.Scenes.IndexOf(targetScene);
        if (e.GetPosition(target).Y > target.ActualHeight / 2) index++;
        if (_project.Scenes.ToList().FindIndex(s => s.Id == id) < index) index--;
        MoveTimelineScene(id, index);
        e.Handled = true;
    }
    private void MoveTimelineScene(string id, int target)
    {
        // Captures edits and records history before the move. _loading is raised for its duration,
        // and the prior value is restored in finally even if the move throws.
        CaptureCurrent();RecordHistory();var loading=_loading;_loading=true;
        var moved=false;
        // Re-selecting _current keeps the list on the same scene after reordering.
        try{WithUnfilteredScenes(()=>{moved=ScreenplayRules.MoveScene(_project,id,target);SceneList.SelectedItem=_current;});}
        finally{_loading=loading;}
        // The project is marked dirty only when MoveScene reports a change, but visuals are
        // refreshed either way.
        if(moved)MarkDirty();
        RefreshVisuals();
    }

    private void CollapseTimeline_Click(object sender, RoutedEventArgs e)
    {
        // The new state is applied before it is persisted.
        _settings.TimelineExpanded = !_settings.TimelineExpanded;
        ApplyTimelineExpansion();
        _settings.Save();
    }

    private void ApplyTimelineExpansion()
    {
        // Returns early while the TimelineTracks element is not yet assigned.
        if (TimelineTracks is null) return;
        TimelineTracks.Visibility = _settings.TimelineExpanded ? Visibility.Visible : Visibility.Collapsed;
        CollapseTimelineButton.Content = _settings.TimelineExpanded ? "⌄" : "⌃";
        // The animation plays only once the window is loaded, but layout is queued in both cases.
        if (_settings.TimelineExpanded && IsLoaded) AnimateIn(TimelineTracks);
        QueueTimelineLayout();
    }

    private void QueueEditorFit()
    {
        // The flag stays set until the queued callback runs, so several calls before the
        // Loaded-priority pass produce one fit. AutoFitEditor is checked when the callback runs,
        // not when it is queued.
        if (_fitQueued) return;
        _fitQueued=true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(()=>{_fitQueued=false;if(_settings.AutoFitEditor)FitEditor_Click(this,new RoutedEventArgs());}));
    }

    private void SetManualZoom(double value)
    {
        // Turning auto-fit off stops a pending QueueEditorFit from overriding the chosen zoom.
        _settings.AutoFitEditor=false;
        SetZoom(value);
    }

    private void ApplyStudioWindowChrome(Window window)
    {
        // A caption height of 0 leaves no built-in drag area, so dragging and closing are wired by
        // hand to the template parts DialogDrag and DialogClose once Loaded has applied the
        // template.
        window.WindowStyle=WindowStyle.None;
        System.Windows.Shell.WindowChrome.SetWindowChrome(window,new System.Windows.Shell.WindowChrome{CaptionHeight=0,ResizeBorderThickness=new Thickness(5),CornerRadius=new CornerRadius(12),GlassFrameThickness=new Thickness(0)});
        window.Template=(ControlTemplate)FindResource("StudioWindowTemplate");
        // SourceInitialized is raised once the native window handle exists.
        window.SourceInitialized+=(_,_)=>WindowsIntegration.FitMaximizedToWorkArea(window);
        window.Loaded+=(_,_)=>{
            // DragMove is called only while the left button is down.
            if(window.Template.FindName("DialogDrag",window) is FrameworkElement drag)drag.MouseLeftButtonDown+=(_,e)=>{if(e.LeftButton==MouseButtonState.Pressed)window.DragMove();};
            if(window.Template.FindName("DialogClose",window) is Button close)close.Click+=(_,_)=>window.Close();
        };
    }

    private void QueueTimelineLayout()
    {
        // Skipped while hidden or closing, and both conditions are checked again in the callback
        // because they can change before it runs.
        if (_timelineLayoutPending || !_settings.ShowTimeline || _closing) return;
        _timelineLayoutPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _timelineLayoutPending = false;
            if (!_closing && _settings.ShowTimeline) RenderTimeline();
        });
    }

    private void InitializeTimelineScrubbing()
    {
        TimelineCanvas.AllowDrop = true;
        TimelineCanvas.Focusable = true;
        TimelineCanvas.MouseLeftButtonDown += (_, e) =>
        {
            // Only presses within the top 18 pixels start scrubbing; lower presses fall through to
            // other handlers.
            if (e.GetPosition(TimelineCanvas).Y > 18) return;
            TimelineCanvas.Focus();
            _scrubbing = true;
            PauseTimeline();
            // Capture keeps move events arriving after the pointer leaves the canvas.
            TimelineCanvas.CaptureMouse();
            ScrubTimeline(e.GetPosition(TimelineCanvas).X);
            e.Handled = true;
        };
        TimelineCanvas.MouseMove += (_, e) =>
        {
            if (_scrubbing && e.LeftButton == MouseButtonState.Pressed)
                ScrubTimeline(e.GetPosition(TimelineCanvas).X);
        };
        TimelineCanvas.MouseLeftButtonUp += (_, e) =>
        {
            if (!_scrubbing) return;
            _scrubbing = false;
            TimelineCanvas.ReleaseMouseCapture();
            e.Handled = true;
        };
        // Clears scrubbing if capture is taken away without a button-up.
        TimelineCanvas.LostMouseCapture += (_, _) => _scrubbing = false;
        TimelineCanvas.DragLeave += (_, _) => ClearDropIndicator();
        TimelineScroll.PreviewMouseWheel += (_, e) =>
        {
            // Only Control alone zooms; Ctrl+Shift or no modifier leaves normal scrolling. Each
            // notch zooms by 1.5x around the pointer.
            if (Keyboard.Modifiers != ModifierKeys.Control)
                return;
            ZoomTimeline(e.Delta > 0 ? 1.5 : 1 / 1.5, e.GetPosition(TimelineScroll).X);
            e.Handled = true;
        };
        TimelineCanvas.PreviewKeyDown += TimelineKeyDown;
        // Playback stops whenever the window loses activation.
        Deactivated += (_, _) => PauseTimeline();
    }

    private void ClearDropIndicator()
    {
        if (_dropIndicator is not null) TimelineCanvas.Children.Remove(_dropIndicator);
        _dropIndicator = null;
    }

    /// <summary>
    /// Before the map exists, every x maps to 0 seconds and every time maps to x = 4.
    /// </summary>
    private double TimeAtX(double x) => _timelineMap?.TimeAt(x) ?? 0;

    private double XAtTime(double seconds) => _timelineMap?.XAt(seconds) ?? 4;

    /// <summary>
    /// With no timings this does nothing. Otherwise the time is clamped to 0 through the end of the
    /// last timing.
    /// </summary>
    private void SeekTimeline(double seconds, bool follow = true)
    {
        var timings = Timings();
        if (timings.Count == 0) return;
        _playheadSeconds = Math.Clamp(seconds, 0, timings[^1].End);
        // Focus is noted before SelectScene and restored afterwards, so scrubbing or keyboard use
        // keeps the canvas focused.
        var keepFocus=_scrubbing||TimelineCanvas.IsKeyboardFocusWithin;
        var index=RuntimeEstimate.SceneIndexAt(timings,_playheadSeconds);
        // Selects the scene under the playhead only when it differs from _current, and only if the
        // index exists in the scene list.
        if(index<_project.Scenes.Count&&!ReferenceEquals(_project.Scenes[index],_current))SelectScene(_project.Scenes[index]);
        if(keepFocus)TimelineCanvas.Focus();
        UpdateTimelinePlayhead();
        // Scrubbing passes false so the view does not scroll under the pointer.
        if (follow)
            RevealPlayhead();
    }

    private void ScrubTimeline(double x)
    {
        SeekTimeline(TimeAtX(x),false);
    }

    /// <summary>
    /// Pauses whenever loading, closing or outside the Editor view.
    /// </summary>
    private void PlaybackTick(object? sender, EventArgs e)
    {
        if (_loading || _closing || _view != "Editor")
        {
            PauseTimeline();
            return;
        }
        var elapsed = _playbackClock.Elapsed.TotalSeconds;
        // Advances by the real time since the last tick rather than a fixed step, so uneven timer
        // intervals do not drift. Example: a 0.05 s tick at speed index 2 (60x) moves the playhead
        // 3 s.
        var delta = elapsed - _lastElapsed;
        _lastElapsed = elapsed;
        double speed=PlaybackSpeed.SelectedIndex==1?10:PlaybackSpeed.SelectedIndex==2?60:1;
        var timings = Timings();
        if (timings.Count == 0)
        {
            PauseTimeline();
            return;
        }
        SeekTimeline(_playheadSeconds + delta * speed,true);
        // Playback stops once the clamped playhead reaches the last timing's end.
        if (_playheadSeconds >= timings[^1].End)
        {
            PauseTimeline();
            return;
        }
        FollowPlayback();
    }

    private void PlayTimeline_Click(object sender, RoutedEventArgs e)
    {
        if (_playbackTimer.IsEnabled)
        {
            PauseTimeline();
            return;
        }
        // Refuses to start while the total runtime is zero or less, and explains how to get one.
        var total = Timings().LastOrDefault()?.End ?? 0;
        if (total <= 0)
        {
            Info("Добавьте действие или диалог, чтобы появился хронометраж. Можно также задать время сцены вручную.");
            return;
        }
        Navigate("Editor");
        // Restarts from 0 when the playhead is already at or past the end.
        SeekTimeline(_playheadSeconds >= total ? 0 : _playheadSeconds,true);
        // The clock and _lastElapsed are reset together, so the first tick's delta is measured
        // from this start.
        _playbackClock.Restart();
        _lastElapsed=0;
        _playbackTimer.Start();
        TimelinePlay.Content = "Ⅱ";
        _playbackFollowPausedUntil=0;
        FollowPlayback();
    }

    private void PauseTimeline()
    {
        _playbackTimer.Stop();
        _playbackClock.Stop();
        // TimelinePlay may not be assigned yet when this runs.
        if (TimelinePlay is not null)
            TimelinePlay.Content = "▶";
        HidePlaybackHighlight();
    }

    private void StopTimeline_Click(object sender, RoutedEventArgs e)
    {
        PauseTimeline();
        SeekTimeline(0);
    }

    private void PreviousTimelineScene_Click(object sender, RoutedEventArgs e)
    {
        StepTimelineScene(-1);
    }

    private void NextTimelineScene_Click(object sender, RoutedEventArgs e)
    {
        StepTimelineScene(1);
    }

    private void StepTimelineScene(int delta)
    {
        PauseTimeline();
        var timings = Timings();
        if (timings.Count == 0)
            return;
        // Steps from the current scene's index, clamped to the range of timings. Example: from
        // scene 0, Previous stays at 0. With no current scene the base is 0, and a scene missing
        // from the list gives IndexOf -1, so Next lands on 0.
        var index = Math.Clamp((_current is null ? 0 : _project.Scenes.IndexOf(_current)) + delta, 0, timings.Count - 1);
        SelectScene(_project.Scenes[index]);
        // The playhead jumps to the chosen scene's start.
        _playheadSeconds = timings[index].Start;
        UpdateTimelinePlayhead();
        RevealPlayhead();
    }

    private void TimelineTime_Click(object sender,MouseButtonEventArgs e)
    {
        // The field is prefilled with the current clock. Cancelling returns null and changes
        // nothing.
        var result=EditFields("Перейти к времени",["Секунды, ММ:СС или ЧЧ:ММ:СС"],[RuntimeEstimate.Clock(_playheadSeconds)]);
        if(result is null)return;
        // Unparsable input shows examples and leaves the playhead where it was.
        if(!TimelineMap.TryTime(result[0],out var position)){Info("Введите время, например 90, 01:30 или 01:05:30.");return;}
        SeekTimeline(position);
    }

    private void RevealPlayhead()
    {
        // Keep the playhead within the viewport. Reveal when it comes within 10px of the left edge or 35px
        // of the right edge, and place it around ~30% from the left.
        var x = XAtTime(_playheadSeconds);
        var left = TimelineScroll.HorizontalOffset;
        var viewport = TimelineScroll.ViewportWidth;
        // Example: with offset 0 and a viewport of 1000, x = 980 exceeds 965, so the view scrolls
        // to 980 - 300 = 680.
        if (x > left + viewport - 35 || x < left + 10)
            TimelineScroll.ScrollToHorizontalOffset(Math.Max(0, x - viewport * 0.3));
    }

    private void FitTimeline_Click(object sender, RoutedEventArgs e)
    {
        // Zoom goes back to 1 and scroll to the start before re-rendering.
        _timelineZoom=1;
        TimelineScroll.ScrollToHorizontalOffset(0);
        RenderTimeline();
    }

    private void ZoomTimeline(double factor, double? mouseX = null)
    {
        // The time under the anchor (the pointer, or else the viewport centre) is read before
        // re-rendering. The view is then scrolled so the same time stays at the same screen x.
        var anchor = mouseX ?? TimelineScroll.ViewportWidth / 2;
        var seconds = TimeAtX(TimelineScroll.HorizontalOffset + anchor);
        // Zoom stays within 1 to 64, so 64 times 1.5 remains 64.
        _timelineZoom = Math.Clamp(_timelineZoom * factor, 1, 64);
        RenderTimeline();
        TimelineScroll.ScrollToHorizontalOffset(Math.Max(0, XAtTime(seconds) - anchor));
    }

    private void UpdateTimelinePlayhead()
    {
        var x = XAtTime(_playheadSeconds);
        TimelineTime.Text = RuntimeEstimate.Clock(_playheadSeconds);
        if (_playheadLine is not null)
            Canvas.SetLeft(_playheadLine, x);
        if (_playheadTriangle is not null)
            Canvas.SetLeft(_playheadTriangle, x - 5);
    }

    private Brush ActTint(int phase)
    {
        // Clamping the phase keeps ActColorKeys in range. Gray is used when the theme brush is not
        // a SolidColorBrush.
        phase = Math.Clamp(phase, 0, 3);
        var color = ((ThemeBrush(ActColorKeys[phase]) as SolidColorBrush)?.Color) ?? Colors.Gray;
        // Alpha is 46 in the dark theme and 31 in the light theme, and the brush is frozen.
        var brush = new SolidColorBrush(Color.FromArgb(_settings.DarkTheme ? (byte)46 : (byte)31, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }

    private void HighlightTimelineSelection()
    {
        // With duplicate ids, the first occurrence supplies the phase.
        var phaseById = _project.Scenes.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First().Phase);
        // id → CardColor of the scene's first occurrence (for the per-card tint).
        var colorById = _project.Scenes.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First().CardColor);
        foreach (var pair in _timelineCards)
        {
            var selected = pair.Key == _current?.Id;
            // A selected card gets the Pressed background with a 1.5 accent border. Others use
            // their card colour when CardBrush returns a brush, otherwise the act tint, with phase
            // 0 for an unknown id.
            pair.Value.Background = selected
                ? ThemeBrush("Pressed")
                : ((colorById.TryGetValue(pair.Key, out var cardColor) ? CardBrush(cardColor, _settings.DarkTheme ? (byte)64 : (byte)44) : null)
                   ?? ActTint(phaseById.GetValueOrDefault(pair.Key)));
            pair.Value.BorderBrush = selected ? ThemeBrush("Accent") : Brushes.Transparent;
            pair.Value.BorderThickness = new Thickness(selected ? 1.5 : 1);
        }
    }
}
