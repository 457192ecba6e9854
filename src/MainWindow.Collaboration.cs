using System.IO.Compression;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfControl = System.Windows.Controls.Control;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Cursors = System.Windows.Input.Cursors;

namespace ValvoLor;

public partial class MainWindow : Window
{
    void AddColorMenuItems(System.Windows.Controls.ItemsControl menu, SceneData scene)
    {
        var pick = new System.Windows.Controls.MenuItem { Header = TranslateUi("Цвет карточки") };
        foreach (var (key, label, _) in CardPalette.Colors)
        {
            var dot = new Ellipse { Width = 10, Height = 10 };
            var fill = CardBrush(key);
            if (fill != null) dot.Fill = fill;
            else { dot.StrokeThickness = 1.2; dot.SetResourceReference(Shape.StrokeProperty, "Muted"); }
            var item = new System.Windows.Controls.MenuItem { Header = TranslateUi(label), Icon = dot, IsCheckable = true, IsChecked = scene.CardColor == key };
            var chosen = key;
            item.Click += (_, _) => SetBoardColor(scene, chosen);
            pick.Items.Add(item);
        }
        menu.Items.Add(pick);
    }

    void SetBoardColor(SceneData scene, string color)
    {
        // An unknown key or the current colour changes nothing and adds no history entry.
        if (scene.CardColor == color || !CardPalette.IsKnown(color)) return;
        // The editor text is captured before the history snapshot so the undo step includes it.
        CaptureCurrent();                       // whatever text the writer had is not lost by this
        RecordHistory();
        scene.CardColor = color;
        MarkDirty();
        if (_view == "Board") RenderBoard();
        // The cached timeline revision and layout signature are reset so RenderTimeline does not
        // skip the repaint.
        _timelineRenderRevision = -1; _lastTimelineLayoutSig = "";   // the card hairline repaints too
        RenderTimeline();
        if (scene == _current) RenderInspectorColors();
    }

    void RenderInspectorColors()
    {
        if (InspectorColors == null || _current == null) return;
        var scene = _current;
        // The stamp includes the theme, so switching themes rebuilds the swatches even when the
        // scene and colour are unchanged.
        var stamp = scene.Id + ":" + scene.CardColor + ":" + _settings.DarkTheme;
        if (stamp == _inspectorColorsStamp && InspectorColors.Content != null) return;
        _inspectorColorsStamp = stamp;
        InspectorColors.Content = BuildColorSwatches(scene.CardColor, key => SetBoardColor(scene, key), 18);
    }

    void SceneColor_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // When the list has no container for the scene, for example one scrolled out of view, the
        // picker anchors to the list itself.
        var anchor = SceneList.ItemContainerGenerator.ContainerFromItem(_current) as UIElement ?? SceneList;
        ShowCardColorPicker(anchor, _current);
    }

    // Everything that needs the network at startup, in one place: fetch the account
    // settings and the promo line, confirm the plan, and hook the purchase flow.
    async Task RefreshOnlineAsync()
    {
        await RefreshAuthConfigAsync();
        await CloudAccount.FetchPromoAsync(CancellationToken.None);
        await RefreshPlanAsync(manual: false, atLaunch: true);
        HookPlanRefresh();
        MaybeWarnProEnding();
    }

    bool CloudOn => Account.SignedIn && _settings.CloudAuto;

    // The copy rides along until the server has it; only the newest file per project is
    // kept, because that point in the text is where the writer is now.
    void QueueCloudUpload(string path)
    {
        if (!CloudOn || string.IsNullOrWhiteSpace(_project.ProjectId) || !File.Exists(path)) return;
        // This replaces any job still waiting. Only the newest path per project is ever sent.
        _cloudPending = new CloudJob(_project.ProjectId, path, _project.Title);
        _settings.CloudPaths[_project.ProjectId] = path;
        _cloudTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
        // The timer is reused across calls, so the handler is removed before it is added; this
        // keeps exactly one CloudTick subscription however many times a file is queued.
        _cloudTimer.Tick -= CloudTick;
        _cloudTimer.Tick += CloudTick;
        _cloudTimer.Interval = CloudDelay;
        // Stop then Start restarts the countdown. Each new save pushes the upload back by a full
        // CloudDelay, so a burst of saves ends in one upload of the last file.
        _cloudTimer.Stop();
        _cloudTimer.Start();
    }

    void CloudTick(object? sender, EventArgs e)
    {
        _cloudTimer?.Stop();
        _ = UploadPendingAsync();
    }

    async Task UploadPendingAsync()
    {
        // _cloudBusy keeps ticks from starting a second upload while one is in flight. The job is
        // taken off _cloudPending before the await, so a save made during the upload queues a
        // fresh job instead of being dropped.
        if (_cloudBusy || _cloudPending is not { } job) return;
        _cloudBusy = true;
        _cloudPending = null;
        try
        {
            var rev = (await CloudDrive.PutAsync(job.Project, job.Title, job.Path)).Rev;
            _settings.CloudRevs[job.Project] = rev;
            _settings.Save();
            // The status line changes only if there are no unsaved edits and the uploaded project
            // is still the open one.
            if (!_dirty && _project.ProjectId == job.Project) SetSaveState(TranslateUi("Сохранено · копия в облаке"), false);
        }
        catch (CloudException ex) when (ex.Code is "quota" or "too_big")
        {
            // A quota or size refusal is shown once per run; later uploads fail quietly.
            if (!_cloudWarned) { _cloudWarned = true; SetSaveState(TranslateUi(ex.Message), true); }
        }
        catch (CloudException ex) when (ex.Code is "signed_out" or "not_ready")
        {
            // The end of a session or of the beta: the work stays safe on this computer,
            // and the normal offline state of the app already says so.
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException or IOException)
        {
            // Offline or the server struck, with nothing else arriving — try again later,
            // still only for this one file.
            if (_cloudPending == null) _cloudPending = job;
            // CloudTick stopped the timer, so it has to be started again for the retry. The
            // interval stays at CloudRetry until the next QueueCloudUpload sets it back to
            // CloudDelay.
            if (_cloudTimer != null) { _cloudTimer.Interval = CloudRetry; _cloudTimer.Start(); }
        }
        finally { _cloudBusy = false; }
    }

    // Waits a moment on close, so a sentence typed seconds ago still lands in the cloud
    // instead of staying only on this computer.
    void FlushCloudOnExit()
    {
        _cloudTimer?.Stop();
        if (_cloudPending is not { } job || !CloudOn) return;
        try
        {
            // Task.Run keeps the upload's continuations off the UI thread. The Wait below blocks
            // that thread, and an await resuming on it could not complete inside the wait.
            var task = Task.Run(() => CloudDrive.PutAsync(job.Project, job.Title, job.Path));
            // When the upload does not finish within 6 seconds, the revision is not recorded and
            // the window closes anyway. Upload failures arrive wrapped in an AggregateException
            // from Wait or Result.
            if (task.Wait(TimeSpan.FromSeconds(6))) { _settings.CloudRevs[job.Project] = task.Result.Rev; _settings.Save(); }
        }
        catch (AggregateException) { }
    }

    // A version that another machine saved later than this one's local copy is never
    // overwritten silently: the writer decides with both copies in sight.
    async Task CheckCloudNewerAsync(string path)
    {
        // Shared projects are kept up to date by the collab session, not by this cloud-copy check.
        if (!CloudOn || _project.Collab != null || string.IsNullOrWhiteSpace(_project.ProjectId)) return;
        // The project is captured before the await so a switch made during the request can be
        // detected afterwards.
        var project = _project;
        var id = project.ProjectId;
        CloudDrive.Head head;
        try { head = await CloudDrive.HeadAsync(id); }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException) { return; }
        // Switched away while asking: pulling it into a project that is not open would be wrong.
        if (project != _project) return;
        // An id never uploaded from here reads as 0, so any positive cloud revision counts as
        // newer.
        var known = _settings.CloudRevs.GetValueOrDefault(id);
        _settings.CloudPaths[id] = path;                 // where this copy lives now (moves included)
        if (head.Rev == 0) { QueueCloudUpload(path); return; }     // a fresh copy for cloud
        if (head.Rev <= known) return;                   // cloud knows this file or something older
        if (head.Here) { _settings.CloudRevs[id] = head.Rev; return; }     // caught back up earlier
        var when = head.Updated?.ToString("d MMMM, HH:mm", Culture) ?? "";
        var message = $"{TranslateUi("Проект")} «{project.Title}» {TranslateUi("сохранён в облаке на другом компьютере")}{(head.DeviceName.Length > 0 ? $" ({head.DeviceName})" : "")}{(when.Length > 0 ? ", " + when : "")} — {TranslateUi("позже, чем копия на этом компьютере. Открыть версию из облака? Файл на этом компьютере сохранится в истории версий.")}";
        // The revision is saved before the dialog opens, so declining, or closing the app at the
        // prompt, still counts as an answer.
        _settings.CloudRevs[id] = head.Rev; _settings.Save();      // if the writer declines, do not ask again
        var answer = ShowModernDialog("В облаке есть версия новее",
            message, MessageBoxButton.YesNo, MessageBoxImage.Question, "Открыть из облака", "Оставить эту");
        if (answer != MessageBoxResult.Yes) return;
        if (_dirty && !ConfirmLeave()) return;           // lost the fight with unsaved work: keep it
        try
        {
            var cloud = await CloudDrive.GetAsync(id);
            // The file is written, then the revision is stored, then the file is opened. If the
            // write throws, the stored revision and the open project are left as they were.
            WriteFromCloud(path, cloud.File);
            _settings.CloudRevs[id] = cloud.Rev;
            _settings.Save();
            OpenProjectFile(path);
            SetSaveState(TranslateUi("Открыта версия из облака"), true);
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        { Info($"{TranslateUi("Не удалось открыть версию из облака:")}\n{TranslateUi(ex.Message)}"); }
    }

    // The outgoing file goes into history first (it is never lost); the cloud version
    // lands on the regular path, atomically, so a crash in the middle leaves one of them
    // intact.
    static void WriteFromCloud(string path, byte[] file)
    {
        if (File.Exists(path))
        {
            var backups = ProjectStorage.BackupDirectory(path);
            Directory.CreateDirectory(backups);
            // The name starts with the UTC time to the tick, so backups sort by time as plain
            // text. overwrite covers two copies made in the same tick.
            File.Copy(path, System.IO.Path.Combine(backups, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff") + "_cloud" + System.IO.Path.GetExtension(path)), overwrite: true);
        }
        // The temp file sits next to the target, so the move below is a rename on one volume. The
        // GUID keeps two concurrent writes from sharing a temp name.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, file);
        File.Move(temp, path, overwrite: true);
    }

    // Loads an already-downloaded copy as the open project. False when the file could not
    // be read.
    bool OpenProjectFile(string path)
    {
        try
        {
            var data = ReadProject(path);
            // Recovery is deleted only after ReadProject succeeded. A file that fails to read
            // leaves the recovery data in place.
            DeleteRecovery();
            LoadProject(data, path);
            _settings.Remember(path);
            RefreshRecentFiles();
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) { Diagnostics.Log(ex); ShowModernDialog("Ошибка открытия", $"{TranslateUi("Не удалось открыть проект:")}\n{ex.Message}", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
    }

    void Cloud_Click(object sender, RoutedEventArgs e)
    {
        OpenFromCloudWindow();
    }

    void OpenFromCloudWindow()
    {
        var path = ShowCloudWindow();
        if (path != null) OpenProjectFile(path);
    }

    /// <summary>
    /// Examples: 300 bytes rounds to 0 KB and is shown as 1 КБ; 1 048 575 bytes shows as 1024 КБ; 1
    /// 572 864 bytes shows as 1.5 МБ, with the current culture's decimal separator.
    /// </summary>
    static string CloudSize(long bytes) => bytes >= 1048576 ? (bytes / 1048576.0).ToString("0.#") + " МБ" : Math.Max(1, (int)Math.Round(bytes / 1024.0)) + " КБ";

    // The cloud browser (CloudDialog): the path of the copy it downloaded, or null.
    string? ShowCloudWindow() => new CloudDialog(this).Show();

    // Shared-project session: present whenever the open project is a collaborative one.
    bool CollabActive => _collab != null && _project.Collab != null;

    void StartCollabIfShared()
    {
        // Any earlier session is stopped first, which also releases the scene lock it held.
        StopCollab();
        EnsureSocialPolling();
        if (_project.Collab == null) { UpdateCollabPill(); return; }
        if (!Account.SignedIn)
        {
            SetSaveState(TranslateUi("Совместный проект: войдите в аккаунт, чтобы получать правки соавторов"), true);
            UpdateCollabPill();
            return;
        }
        _collab = new CollabSession(_project) { Mutate = WithUnfilteredScenes };
        _collabTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(3) };
        _collabTimer.Tick -= CollabTick;
        _collabTimer.Tick += CollabTick;
        _collabTimer.Start();
        CollabSceneOpened();
        // The first sync runs now rather than after the first 3-second tick.
        _ = CollabSyncAsync();
    }

    void StopCollab()
    {
        _collabTimer?.Stop();
        // The release is not awaited, so the fields are cleared at once. ReleaseQuietlyAsync
        // swallows the network errors itself.
        if (_collab is { } session && _collabScene is { } scene) ReleaseQuietlyAsync(session, scene);
        _collab = null; _collabScene = null;
        SetCollabReadOnly();
    }

    static async Task ReleaseQuietlyAsync(CollabSession session, string scene)
    {
        try { await session.ReleaseAsync(scene); }
        catch (Exception ex) when (ex is CollabException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { }
        // A lock nobody let go of expires by itself inside the server's window.
    }

    // The project arrives complete, which is wrong mid-session: a scene the server tracks
    // and this writer does not hold keeps its live object, and such a scene missing from
    // the new copy is put back at roughly its own position. False when nothing could be
    // carried over.
    bool CollabCarryOver(ProjectData next)
    {
        if (!CollabActive || ReferenceEquals(next, _project)) return false;
        var session = _collab!;
        var link = session.Link;
        // The key is the scene Id. ToDictionary throws if two scenes in the open project share an
        // Id.
        var heldBySceneKey = _project.Scenes.ToDictionary(x => x.Id, StringComparer.Ordinal);
        // A scene is treated as a co-author's when the server tracks it and this session does not
        // hold its lock.
        bool Theirs(string id) => link.ItemRevs.ContainsKey(CollabEngine.SceneKey(id)) && !session.Held.Contains(CollabEngine.SceneKey(id));
        for (var i = 0; i < next.Scenes.Count; i++)
            if (Theirs(next.Scenes[i].Id) && heldBySceneKey.TryGetValue(next.Scenes[i].Id, out var kept)) next.Scenes[i] = kept;
        var keptIds = next.Scenes.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        for (var i = 0; i < _project.Scenes.Count; i++)
        {
            var scene = _project.Scenes[i];
            if (!Theirs(scene.Id) || keptIds.Contains(scene.Id)) continue;
            // The old index is clamped to the new length. For example, a scene that was at index 5
            // goes in at index 3 when the new copy has 3 scenes.
            next.Scenes.Insert(Math.Min(i, next.Scenes.Count), scene);
        }
        // The session has to track the new project object from here on.
        session.Rebind(next);
        return true;
    }

    void CollabTick(object? sender, EventArgs e) => _ = CollabSyncAsync();

    // Every 3 seconds: the co-authors' changes and locks come in, ours go out, then the marks; the pill shows the state.
    async Task CollabSyncAsync()
    {
        // _collabBusy keeps a slow sync from overlapping the next 3-second tick.
        if (!CollabActive || _collabBusy) return;
        var session = _collab!;
        _collabBusy = true;
        try
        {
            // The editor text is written into the project first, so the sync pushes what is on
            // screen.
            CaptureCurrent();
            // A scene nobody typed in for a while is given back, so that a co-author can write it.
            if (_collabScene is { } held && DateTime.Now - _collabTyped > CollabIdle)
            {
                // The scene becomes read-only before the release is awaited, so no keystroke lands
                // in a scene that is being given up.
                _collabScene = null;
                SetCollabReadOnly();
                await session.ReleaseAsync(held);
            }
            var applied = await session.SyncAsync(CancellationToken.None);
            // The project was switched or the session stopped during the sync, so its results are
            // dropped.
            if (session != _collab) return;
            // This is the last successful contact. The pill reports no connection after 15 seconds
            // without one.
            _collabOnline = DateTime.Now;
            var lost = session.LostWork;
            // The scene being written is no longer held (a push conflict, or its lock ran out and a co-author took it): it is read-only now.
            if (_collabScene is { } writing && !session.Held.Contains(CollabEngine.SceneKey(writing)))
            { _collabScene = null; SetCollabReadOnly(); lost = writing; }
            CollabApply(applied, lost);
            await MarksSyncAsync();
        }
        catch (CollabException ex) when (ex.Code is "gone" or "not_member" or "removed")
        {
            // The room was closed or this writer was removed: the file stays as an ordinary project.
            StopCollab();
            // With Collab cleared and the project marked dirty, the next save writes it as an
            // ordinary file.
            _project.Collab = null;
            SetCollabReadOnly();
            MarkDirty(true);
            SetSaveState(TranslateUi(ex.Message), true);
        }
        catch (Exception ex) when (ex is CollabException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // Offline or the server struck: the pill turns stale, the next tick tries again.
        }
        finally { _collabBusy = false; UpdateCollabPill(); }
    }

    void CollabApply(CollabEngine.Applied applied, string? lost)
    {
        // Nothing arrived and no work was lost, so the re-render below is skipped.
        if (!applied.MetaChanged && !applied.OrderChanged && applied.ScenesChanged.Count == 0 && applied.ScenesRemoved.Count == 0 && lost == null) return;
        if (_current != null && applied.ScenesRemoved.Contains(_current.Id))
        {
            _current = _project.Scenes.FirstOrDefault();
            if (_current != null)
            {
                _loading = true; SceneList.SelectedItem = _current; _loading = false;
                LoadCurrentDocument();
            }
        }
        else if (_current != null && (applied.ScenesChanged.Contains(_current.Id) || lost == _current.Id))
        {
            // A scene this writer only reads is reloaded in place, keeping its scroll.
            if (_collabScene != _current.Id)
            {
                // The offset is read before the reload and written back after it, replacing
                // whatever position the reload stored for the scene.
                var offset = EditorScroll.VerticalOffset;
                // While this flag is set, CollabSceneOpened does not try to take a lock for the
                // reloaded scene.
                _collabReloading = true;
                try { LoadCurrentDocument(); }
                finally { _collabReloading = false; }
                _sceneScroll[_current.Id] = offset;
                EditorScroll.ScrollToVerticalOffset(offset);
            }
        }
        if (applied.MetaChanged)
        {
            ProjectTitle.Content = _project.Title;
            SidebarTitle.Text = _project.Title;
            ProjectNotes.Text = _project.Notes;
        }
        // Cached word counts of changed scenes are dropped so they are counted again.
        foreach (var id in applied.ScenesChanged) _wordCounts.Remove(id);
        Renumber();
        if (!string.IsNullOrEmpty(SceneFilterBox?.Text)) ApplySceneFilter();
        SceneList.Items.Refresh();
        // These revisions are bumped or reset so the script, timing and timeline caches recompute
        // from the merged project.
        _scriptRevision++;
        _timingRevision = -1;
        _sceneTimingCache.Invalidate();
        _timelineRenderRevision = -1;
        RenderTimeline();
        UpdateStats();
        // The local file is marked dirty so that co-authors' changes also reach it on the next
        // save.
        MarkDirty(affectsScript: true);
        if (lost != null)
        {
            var who = _collab?.LockedByOther(lost)?.Name ?? TranslateUi("соавтор");
            SetSaveState(TranslateUi("Эту сцену уже пишет") + " " + who + " — " + TranslateUi("ваша последняя правка в ней не сохранилась"), true);
        }
    }

    // A scene became the one being written (opened, or the project loaded).
    void CollabSceneOpened()
    {
        if (!CollabActive || _current == null) { UpdateCollabPill(); return; }
        MarksSceneOpened();
        if (_collabReloading) { SetCollabReadOnly(); return; }     // our own reload refreshing the view
        var session = _collab!;
        var scene = _current.Id;
        if (_collabScene == scene) { SetCollabReadOnly(); return; }
        var previous = _collabScene;
        // Nothing is editable until TryLockAsync confirms the lock.
        _collabScene = null;               // read-only until the lock is actually held
        SetCollabReadOnly();
        _ = TakeSceneAsync(session, previous, scene);
    }

    async Task TakeSceneAsync(CollabSession session, string? previous, string scene)
    {
        try
        {
            // The previous scene's lock is released before the next one is requested, so this
            // writer holds at most one.
            if (previous != null) await session.ReleaseAsync(previous);
            // A null holder means the lock was granted to this session.
            var holder = await session.TryLockAsync(scene);
            // After the awaits, the open scene or the session may have changed. A lock granted for
            // a scene that is no longer open is handed back.
            if (_current?.Id != scene || _collab != session)
            {
                // The writer moved on while the lock was being taken: give it back.
                if (holder == null) await session.ReleaseAsync(scene);
                return;
            }
            if (holder == null)
            {
                _collabScene = scene;
                _collabTyped = DateTime.Now;
            }
            // The view is refreshed in both outcomes. When someone else holds the scene, it stays
            // read-only.
            SetCollabReadOnly();
        }
        catch (Exception ex) when (ex is CollabException or HttpRequestException or TaskCanceledException)
        {
            // A scene the server does not track yet: edit it anyway and count it as held.
            if (_current?.Id == scene && !session.Link.ItemRevs.ContainsKey(CollabEngine.SceneKey(scene)))
            { _collabScene = scene; session.Held.Add(CollabEngine.SceneKey(scene)); SetCollabReadOnly(); }
        }
        // This also runs after a caught failure, so the pill reflects the outcome.
        UpdateCollabPill();
    }

    bool CollabSceneReadOnly => CollabActive && _current != null && _collabScene != _current.Id;

    void SetCollabReadOnly()
    {
        // An edit-locked project is read-only whatever the lock state.
        bool reject = _project.EditLocked || CollabSceneReadOnly;
        ScriptEditor.IsReadOnly = reject;
        ScriptEditor.IsReadOnlyCaretVisible = reject;
        if (SceneNotes != null) SceneNotes.IsReadOnly = reject;
        if (InspectorTitle != null) InspectorTitle.IsReadOnly = reject;
        if (InspectorSummary != null) InspectorSummary.IsReadOnly = reject;
        UpdateCollabPill();
    }

    void NoteCollabTyping() { if (CollabActive) _collabTyped = DateTime.Now; }

    // Removing a scene that someone else is writing would destroy their text on the next
    // save — so in a shared project only the scene whose lock we hold may go.
    bool CollabCanDelete(SceneData scene)
    {
        // A scene the server does not track yet, such as one just added here, can always be
        // deleted.
        if (!CollabActive || !_collab!.Link.ItemRevs.ContainsKey(CollabEngine.SceneKey(scene.Id))) return true;
        if (_collabScene == scene.Id) return true;
        ShowModernDialog("Совместный проект", "Удалить сцену можно, когда она ваша: откройте её и дождитесь, пока её не пишет никто другой.", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    void UpdateCollabPill()
    {
        if (!CollabActive || _current == null)
        {
            if (_collabPill != null) _collabPill.Visibility = Visibility.Collapsed;
            return;
        }
        if (_collabPill == null)
        {
            // The pill is built once, in the Grid that hosts BreakToast. Until that Grid exists,
            // nothing is shown and the next call tries again.
            if (BreakToast?.Parent is not Grid overlayHost) return;
            _collabPillText = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            _collabPillText.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
            _collabPillButton = new Button { Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(10, 0, 0, 0), FontSize = 12, Cursor = Cursors.Hand, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
            _collabPillButton.SetResourceReference(WpfControl.BackgroundProperty, "AccentSoft");
            _collabPillButton.SetResourceReference(WpfControl.ForegroundProperty, "Accent");
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(_collabPillText);
            row.Children.Add(_collabPillButton);
            _collabPill = new Border
            {
                CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 6, 8, 6), BorderThickness = new Thickness(1),
                Child = row, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                MaxWidth = 620, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.12, Color = Colors.Black },
                Cursor = Cursors.Hand
            };
            _collabPill.SetResourceReference(Border.BackgroundProperty, "Surface");
            _collabPill.SetResourceReference(Border.BorderBrushProperty, "Line");
            // Text opens the team card; the sub-button handles its own click and is skipped.
            _collabPill.MouseLeftButtonUp += (_, me) => { if (me.OriginalSource is not Button) ShowCollabWindow(); };
            // This draws the pill above siblings in that Grid with a lower z-index.
            Panel.SetZIndex(_collabPill, 900);
            overlayHost.Children.Add(_collabPill);
        }
        var session = _collab!;
        var online = session.Members.Count(m => m.Online && !m.Me);
        // Only one member means this writer is alone in the room.
        var peers = session.Members.Count <= 1
            ? TranslateUi("Пока вы одни — отправьте код соавтору")
            : online > 0
                ? TranslateUi("Онлайн:") + " " + string.Join(", ", session.Members.Where(m => m.Online && !m.Me).Select(m => m.Name))
                : TranslateUi("Соавторы не в сети");
        // MinValue means no sync has succeeded yet, which does not count as stale.
        var stale = DateTime.Now - _collabOnline > TimeSpan.FromSeconds(15) && _collabOnline != DateTime.MinValue;
        var holder = session.LockedByOther(_current.Id);
        // The button is hidden by default and shown only while the scene is free.
        _collabPillButton!.Visibility = Visibility.Collapsed;
        string status;
        if (_collabScene == _current.Id) status = TranslateUi("Эту сцену пишете вы");
        else if (holder != null) status = TranslateUi("Сцену пишет") + " " + holder.Name + " — " + TranslateUi("текст обновляется сам");
        else
        {
            status = TranslateUi("Сцена свободна");
            _collabPillButton.Content = TranslateUi("Писать эту сцену");
            _collabPillButton.Visibility = Visibility.Visible;
            // The handler is removed before it is added, so repeated updates leave one
            // subscription.
            _collabPillButton.Click -= TakeSceneClick;
            _collabPillButton.Click += TakeSceneClick;
        }
        // Without a connection, the stale notice takes the place of the scene status, but the
        // member list stays.
        _collabPillText!.Text = (stale ? TranslateUi("Нет связи — изменения уйдут позже") : status) + "  ·  " + peers;
        // The pill sits lower when the project is edit-locked.
        _collabPill.Margin = new Thickness(16, _project.EditLocked ? 50 : 10, 16, 0);
        _collabPill.Visibility = Visibility.Visible;
    }

    void TakeSceneClick(object? sender, RoutedEventArgs e)
    {
        if (!CollabActive || _current == null) return;
        // The typing time is reset so the idle check does not hand the scene back right after it
        // is taken.
        _collabTyped = DateTime.Now;
        _ = TakeSceneAsync(_collab!, null, _current.Id);
    }

    void Collab_Click(object sender, RoutedEventArgs e)
    {
        ShowCollabWindow();
    }

    void JoinCollab_Click(object sender, RoutedEventArgs e)
    {
        ShowJoinWindow();
    }

    // Joining by invite code (SFJ1-…): the room's project opens here and gets its own file.
    void ShowJoinWindow(string code = "")
    {
        if (!Account.SignedIn)
        {
            if (ShowModernDialog("Присоединиться к проекту", "Совместная работа доступна после входа в аккаунт ValvoLor.",
                    MessageBoxButton.OKCancel, MessageBoxImage.Information, "Войти", "Отмена") == MessageBoxResult.OK)
                ShowSignIn(false);
            return;
        }
        if (!Usage.IsPro)
        {
            OfferPro(TranslateUi("Присоединиться к проекту"), TranslateUi("Соавторство входит в ValvoLor Pro — он нужен вам и каждому соавтору."));
            return;
        }
        // Joining replaces the open project, so unsaved work is settled before the window opens.
        if (!ConfirmLeave()) return;
        var window = NewToolWindow("Присоединиться к проекту", 520, 340);
        window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(UiText(TranslateUi("Код приглашения"), 16, false, true));
        var hint = UiText("Вставьте код, который прислал автор проекта. Он начинается с «SFJ1-».", 12.5, true);
        hint.TextWrapping = TextWrapping.Wrap; hint.Margin = new Thickness(0, 4, 0, 10);
        panel.Children.Add(hint);
        var box = new TextBox { Text = code, TextWrapping = TextWrapping.Wrap, Height = 64, FontFamily = new FontFamily("Consolas"), Padding = new Thickness(8, 6, 8, 6) };
        panel.Children.Add(box);
        var status = UiText("", 12.5, true); status.TextWrapping = TextWrapping.Wrap; status.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(status);
        CollabSession? joined = null;
        Button? join = null;
        // join is declared first so the click handler can disable and re-enable its own button.
        join = UiButton(TranslateUi("Присоединиться"), async () =>
        {
            join!.IsEnabled = false;
            status.Text = TranslateUi("Подключаемся к проекту…");
            try
            {
                joined = await CollabSession.JoinAsync(box.Text, CancellationToken.None);
                if (window.IsVisible) window.DialogResult = true;     // closed while joining: DialogResult would throw
            }
            catch (Exception ex) when (ex is CollabException or HttpRequestException or TaskCanceledException or JsonException)
            {
                status.Text = ex is CollabException ? TranslateUi(ex.Message) : TranslateUi("Нет связи с сервером соавторства. Проверьте интернет и попробуйте ещё раз.");
                join.IsEnabled = true;
            }
        }, true);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var cancel = UiButton(TranslateUi("Отмена"), window.Close);
        cancel.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(cancel);
        row.Children.Add(join);
        panel.Children.Add(row);
        window.Content = panel;
        window.Loaded += (_, _) => box.Focus();
        // Cancel, closing the window, or a failed join all leave the current project open.
        if (window.ShowDialog() != true || joined == null) return;
        DeleteRecovery();
        // The path is null: the room's project has no file of its own yet.
        LoadProject(joined.Project, null);     // starts the 3-second sync of the room
        MarkDirty(true);
        // MarkDirty and SaveProject give the joined project its own file straight away.
        SaveProject();
    }

    // The collaboration window (CollabDialog on the CollabRoomScope/ShareScope/MemberScope/RemovalScope scopes).
    void ShowCollabWindow() => new CollabDialog(this).Show();

    /// <summary>
    /// This restarts the 3-second sync timer without creating a new session. The removal before the
    /// add keeps a single Tick handler.
    /// </summary>
    void StartTimerOnly()
    {
        _collabTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(3) };
        _collabTimer.Tick -= CollabTick;
        _collabTimer.Tick += CollabTick;
        _collabTimer.Start();
        SetCollabReadOnly();
    }
}
