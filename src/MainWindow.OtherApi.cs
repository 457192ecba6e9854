// Окна облака, соавторов и входа, написанные для другого API (CloudDrive.Entry с Guid, BackStrip, MakeSharedAsync,
// LocalizationRuntime, Account.BeginSignInAsync, Urls ...), как они стояли в MainWindow.Collaboration.cs,
// MainWindow.CloudDialogs.cs и MainWindow.AccountWindow.cs. Не собираются: окна строятся на CloudDialog
// и CollabDialog (MainWindow.CloudDialogs.cs) и на SignInDialog (ShowSignIn в MainWindow.AccountWindow.cs).
using System.Windows;
using System.Windows.Controls;
namespace ValvoLor;

public partial class MainWindow
{
    /// <summary>
    /// Opens a modal window with the user's cloud files and returns the name picked in it, or null
    /// when the window is closed without a pick.
    /// </summary>
    string? ShowCloudWindow()
    {
        var window = NewToolWindow("Облако", 720, 640);
        // Set only by the pick callback that AddList receives. It is read after ShowDialog
        // returns.
        string? chosen = null;
        var list = new StackPanel { Margin = new Thickness(32, 26, 32, 24) };
        var status = UiText("", 12.5, muted: true); status.TextWrapping = TextWrapping.Wrap; status.Margin = new Thickness(2, 8, 0, 0);
        // Versions are reached from a file's own row — never fetched or shown on their own.
        System.Action? files = null, space = null;
        // The project whose versions are on screen. A reply that arrives after the user has gone
        // back, or has opened another file, fails the openVersions check and is dropped.
        Guid? openVersions = null;
        List<CloudDrive.Entry>? versions = null;     // the open file's saved copies, newest first
        // Each call takes a new _cloudSeq number, and its result is applied only while no later
        // call has started. For example, opening file A takes 5 and then file B takes 6; when A's
        // reply comes back, 5 ≠ 6, so it is ignored.
        async Task Versions(Guid project)
        {
            var mine = ++_cloudSeq;
            versions = null;
            try
            {
                var versionEntries = await CloudDrive.VersionsAsync(project);
                if (mine != _cloudSeq || openVersions != project) return;
                versions = new List<CloudDrive.Entry>(versionEntries);
            }
            catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException)
            {
                // A failure becomes a one-entry placeholder list, but only for the latest request.
                // files() then shows its title instead of version rows.
                if (mine == _cloudSeq) versions = FailedGhosts();
            }
            if (mine == _cloudSeq) files?.Invoke();
        }
        List<CloudDrive.Entry> FailedGhosts() => [new CloudDrive.Entry { Project = Guid.Empty, Title = TranslateUi("Не удалось загрузить список") }];
        // Draws one of two views. When versions is set, it shows that file's copies with a back
        // strip; otherwise it shows the file list.
        files = () =>
        {
            list.Children.Clear();
            if (versions != null)
            {
                var versionList = versions;
                // The back strip clears both openVersions and versions before redrawing, so the
                // file list returns and any late version reply is discarded.
                list.Children.Add(new BackStrip(TranslateUi("Все файлы"), () => { openVersions = null; versions = null; files(); }));
                // An empty list shows "Копий нет" and a placeholder shows its error text.
                // Otherwise each row gets the newest copy (the first one) for comparison, plus
                // chosen by ref so a row can record the pick.
                if (versionList.Count == 0 || versionList[0].Project == Guid.Empty)
                    list.Children.Add(UiText(versionList.Count == 0 ? TranslateUi("Копий нет") : versionList[0].Title, 13.5));
                else foreach (var version in versionList)
                    list.Children.Add(CloudVersionRow(version, versionList.First(), ref chosen, window));
                // In the versions view the file list is not drawn at all.
                return;
            }
            _cloudFolders = null;
            // Picking a name stores it and closes the dialog with a true result. Opening a file's
            // versions sets openVersions before the fetch starts; the fetch is not awaited and
            // redraws the window itself when it finishes.
            AddList(list, window, name => { chosen = name; window.DialogResult = true; }, () => { }, space, file => { openVersions = file.Id; _ = Versions(file.Id); }, null);
        };
        space = () =>
        {
            list.Children.Clear();
            AddSpaceRow(list);
        };
        // The first draw happens before the cloud list has been loaded. The Loaded handler draws
        // again after EnsureCloudListAsync.
        files();
        window.Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.Loaded += async (_, _) =>
        {
            await TimedAsync(lastOnly: true, () => EnsureCloudListAsync(true), () => { space(); files(); });   // usage row late, never stale
        };
        // ShowDialog blocks until the window closes; only after that is chosen returned.
        window.ShowDialog();
        return chosen;
    }

    /// <summary>
    /// A modal window for the shared-project state. With an active session it shows the members,
    /// the invite code and the actions the user's role allows; without one it offers ways to start
    /// a shared project, or a sign-in hint.
    /// </summary>
    void ShowCollabWindow()
    {
        var window = NewToolWindow("Соавторство", 600, 640);
        var list = new StackPanel { Margin = new Thickness(32, 26, 32, 24) };
        // One status line sits below the list, outside it, so it survives the
        // list.Children.Clear() in Render.
        var status = UiText("", 12.5, muted: true); status.TextWrapping = TextWrapping.Wrap; status.Margin = new Thickness(0, 10, 0, 0);
        // Rebuilds the whole list from the current session each time, so it can be called again
        // after a code rotation or a role change.
        void Render()
        {
            list.Children.Clear();
            if (CollabActive)
            {
                // CollabActive is taken to mean that _collab is set, hence the null-forgiving
                // operator.
                var session = _collab!;
                list.Children.Add(UiText(session.Term.Plural + " — " + session.RoleText(), 13.5));
                // A member who is you, offline and the owner appears as the name followed by "
                // (вы)", " · не в сети" and " · " plus the term's title. A session with no member
                // data shows the placeholder sentence instead.
                var members = session.Members.Count == 0 ? TranslateUi("Пока нет информации об участниках") :
                    string.Join(", ", session.Members.Select(m => $"{m.Name}{(m.Me ? " (" + TranslateUi("вы") + ")" : "")}{(m.Online ? "" : " · " + TranslateUi("не в сети"))}{(m.IsOwner ? " · " + TranslateUi(session.Term.Title) : "")}"));
                list.Children.Add(UiText(TranslateUi("Участники:") + " " + members, 13));
                // The code is shown only while nobody else has joined. An empty code shows a
                // waiting text and starts RefreshCodeAsync without awaiting it.
                if (session.Members.Count <= 1)
                {
                    list.Children.Add(UiText(TranslateUi("Код, который можно передать автору:"), 13, top: 12));
                    AddCodeRow(list, window, session.Link.Code.Length == 0 ? TranslateUi("Получаем код…") : session.Link.Code);
                    if (session.Link.Code.Length == 0) _ = RefreshCodeAsync(window);
                }
                else if (session.IAmOwner)
                {
                    // Rotating the code is offered only to an owner with other members present.
                    list.Children.Add(UiButton(TranslateUi("Сбросить код"), async (_, _) =>
                    {
                        // The owner_only filter is checked before the general catch: losing the
                        // owner role meanwhile redraws the list for the new role, while
                        // network-level failures only set the status text.
                        try { await session.RotateCodeAsync(); Render(); }
                        catch (CollabException ex) when (ex.Code == "owner_only") { Render(); }   // left the team in the meantime
                        catch (Exception ex) when (ex is CollabException or HttpRequestException or TaskCanceledException) { status.Text = TranslateUi("Связь с сервером прервалась — попробуйте ещё раз позже."); }
                    }, top: 10));
                }
                // Non-owners can only leave. The confirmation must return Yes, and then the local
                // project is left and the dialog closes with a true result.
                if (!session.IAmOwner)
                {
                    list.Children.Add(UiButton(TranslateUi("Выйти из проекта"), (_, _) =>
                    {
                        if (ConfirmDanger(TranslateUi("Выйти из проекта?"), TranslateUi("Что уже написано — остаётся у всех, кто в проекте. Свой файл на этом компьютере удаляется (резервные копии остаются)."), TranslateUi("Выйти"), TranslateUi("Остаться")) != MessageBoxResult.Yes) return;
                        LeaveSharedProject();
                        window.DialogResult = true;
                    }, top: 14));
                }
                else if (session.Members.Count <= 1)
                {
                    // An owner who is alone can delete the project. UnshareAsync is started
                    // without awaiting it, so the window closes before the server answers.
                    list.Children.Add(UiButton(TranslateUi("Удалить проект безвозвратно"), (_, _) =>
                    {
                        if (ConfirmDanger(TranslateUi("Удалить проект?"), TranslateUi("Проект со всеми у всех удаляется безвозвратно. Код перестаёт работать. Отменить это действие нельзя."), TranslateUi("Удалить безвозвратно"), TranslateUi("Оставить")) != MessageBoxResult.Yes) return;
                        _ = UnshareAsync();
                        window.DialogResult = true;
                    }, top: 14));
                }
                return;
            }
            // Without an active session, the options depend on whether an account is signed in.
            if (Account.SignedIn)
            {
                list.Children.Add(UiText(TranslateUi("Соавторство и иерархия проектов работают в облаке (бета). Файл остаётся на этом компьютере. Резервные копии сохраняются локально на клиенте."), 13.5, lh: 1.4));
                list.Children.Add(UiButton(TranslateUi("Сделать совместным…"), (_, _) => _ = BetaPipelineStep(MakeShared), top: 14));
                // The window closes only when CreateOwnedProject reports success.
                list.Children.Add(UiButton(TranslateUi("Маркетинговый сайт…"), (_, _) => { if (CreateOwnedProject(CloudAccount.BetaKindMarketing)) window.DialogResult = true; }, top: 8));
            }
            else
            {
                list.Children.Add(UiText(TranslateUi("Соавторство и иерархия проектов доступны при работе в облаке. Войдите в аккаунт (СписокВыберитеi → Аккаунт → «Войти…»)."), 13.5, lh: 1.4));
            }
        }
        // b is declared before the lambda is created, so the click handler can disable and
        // re-enable its own button.
        UiButton MakeShared(UIElement? parent)
        {
            UiButton? b = null;
            b = UiButton(TranslateUi("Продолжить →"), async (_, _) =>
            {
                // The button is disabled at once so that a second click cannot start a second
                // share while the first one is running.
                b!.IsEnabled = false; status.Text = ""; status.Foreground = Brushes.Transparent;
                try
                {
                    // The current file is uploaded before the share call, so the cloud holds the
                    // latest text when the project becomes shared.
                    await UploadSaveAsync();
                    // _toolSeq works like _cloudSeq: if another tool action started while
                    // MakeSharedAsync was running, this result is not applied.
                    var mine = ++_toolSeq;
                    var made = await CloudDrive.MakeSharedAsync(_project.ProjectId);
                    if (mine != _toolSeq) return;
                    window.Close();       // the window closes once the call has answered
                    // The project is marked as owned and shared and the returned revision is saved
                    // in settings before StartCollabIfShared runs. After that the mode, the view,
                    // the deadline line and the stats are refreshed.
                    _project.Collab = new CollabState { Role = CollabRole.Owner };
                    _settings.CloudRevs[_project.ProjectId] = made.Rev; _settings.Save();
                    StartCollabIfShared();
                    SetClosingInterface(false);
                    SavePreservingScroll(() => { UpdateProjectModeUI(); RenderCurrentView(); UpdateCalendarDeadlineLine(); });
                    UpdateStats();
                    // With no code in the reply the message only says that the project now lives
                    // in the cloud; otherwise it includes the code to pass on.
                    ShowModernDialog(TranslateUi("Проект общий"),
                        made.Code == null
                            ? TranslateUi("С этого момента проект читается и пишется напрямую в облаке: дальнейших вручную сохранений, выбора имени или импорта пенала больше не нужно.")
                            : TranslateUi("Код для соавтора:") + " " + made.Code + ". " +
                              TranslateUi("Передайте его — тогда соавтор сможет присоединиться к этому проекту онлайн. Пока соавтора нет, правки пишутся напрямую в облако."),
                        MessageBoxButton.OK, MessageBoxImage.Information, Theme.BrandBlue);
                }
                catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
                {
                    // On failure the error is logged and shown, and the button is enabled again so
                    // the user can retry.
                    Diagnostics.Log(ex);
                    status.Foreground = Theme.BrandBlue;
                    status.Text = TranslateUi("Проект не сделан общим:") + " " + TranslateUi(ex.Message);
                    b!.IsEnabled = true;
                }
            }, parent);
            return b;
        }
        Render();
        // Render has already filled list, so the window opens with content; status is stacked
        // under it.
        window.Content = new ScrollViewer { Content = new StackPanel { Children = { list, status } }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Once the window is loaded, an active session fetches the current code.
        window.Loaded += async (_, _) => { if (CollabActive) await RefreshCodeAsync(window); };
        window.ShowDialog();
    }

    /// <summary>
    /// Runs when the collaboration submenu opens: it records the content key for the UI language in
    /// the menu's Tag and applies that language to every child MenuItem. Separators and other item
    /// types are skipped by OfType.
    /// </summary>
    private void CollaborationMenu_SubmenuOpened(object sender, System.Windows.RoutedEventArgs e)
    {
        // Events that arrive before initialization, or from a sender that is not a MenuItem, are
        // ignored.
        if (!IsInitialized || sender is not MenuItem menu)
            return;

        var contentKey = LocalizationRuntime.ContentKey(_uiLang);
        menu.Tag = contentKey;

        foreach (var child in menu.Items.OfType<MenuItem>())
            LocalizationRuntime.ApplyLanguage(child, _uiLang);
    }

    /// <summary>
    /// Sign-in window. firstRun closes the main window if the user leaves without signing in,
    /// preview shows the layout without signing in, and again starts sign-in as soon as the window
    /// loads.
    /// </summary>
    private void ShowSignIn(bool firstRun, bool preview = false, bool again = false)
    {
        var window = NewToolWindow("Вход в ValvoLor", 560, 600);
        window.ResizeMode = ResizeMode.NoResize;
        // Shared by the Closed handler and the sign-in button; each new attempt cancels the
        // previous one.
        CancellationTokenSource? cts = null;

        // Row 0 takes the remaining height and centres the body; row 1 keeps the footer at the
        // bottom.
        var content = new Grid { Margin = new Thickness(40, 34, 40, 26) };
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(body);
        var foot = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetRow(foot, 1); content.Children.Add(foot);
        window.Content = content;
        window.Closed += (_, _) =>
        {
            // Закрыл, пока вход ещё идёт, — не оставляем поток слушать и блокировать порт до таймаута.
            cts?.Cancel();
            // A preview only reloads the settings into the UI, and only if the main window is
            // loaded.
            if (preview) { if (IsLoaded) LoadSettingsIntoUi(); return; }
            if (Account.SignedIn) return;
            // On first run, closing this window without an account also closes the main window.
            // Otherwise a fresh Pro entitlement triggers a plan refresh.
            if (firstRun) Close();
            else if (_settings.Entitlement is { IsFresh: true, IsPro: true }) RefreshPlanAsync();
        };

        // The content is built in Loaded, so it is created only when the window is shown.
        window.Loaded += (_, _) =>
        {
            AnimateChildrenIn(body, 38, 55, 9);
            var title = UiText(again && !preview ? "Войти ещё раз" : "Войдите, чтобы начать",
                               25, bold: true);
            title.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
            body.Children.Add(title);
            var lead = UiText(again && !preview
                ? "Откроется браузер. Войдите там в этот же аккаунт — откроем ValvoLor сами."
                : "Откроется браузер. Когда войдёте — вернёмся сюда сами, ничего переносить не придётся.",
                13.5, muted: true);
            lead.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(lead);

            var wait = UiText("", 13, muted: true);
            wait.Margin = new Thickness(0, 16, 0, 10);
            body.Children.Add(wait);

            Button? signIn = null;
            // In preview the button just closes the window. Otherwise it disables itself, cancels
            // any earlier attempt and starts a new one with its own token.
            signIn = UiButton(preview ? "Войти (пример)" : "Войти", async () =>
            {
                if (preview) { window.Close(); return; }
                if (signIn is not null) signIn.IsEnabled = false;
                cts?.Cancel();
                cts = new CancellationTokenSource();
                wait.Text = "Возьмите JSON здесь и проверьте браузер: если он снова открыл Play, сделайте его браузером по умолчанию.";
                try
                {
                    // On success the window closes before the confirmation is shown.
                    await Account.BeginSignInAsync(cts.Token);
                    window.Close();
                    Info("Вы вошли. Открывается ValvoLor.");
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    // Cancellation clears the wait text without logging. Other errors are logged
                    // and shown as Account.PublicText gives them. In both cases the button is
                    // enabled again.
                    if (e is OperationCanceledException) { wait.Text = ""; }
                    else { Diagnostics.Log(e); wait.Text = Account.PublicText(e); }
                    if (signIn is not null) signIn.IsEnabled = true;
                }
            }, primary: true);
            body.Children.Add(signIn);

            var links = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 28, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            links.Children.Add(TermsLink(TranslateUi("Условия", false), Urls.Terms));
            links.Children.Add(UiText("  ·  ", 12, muted: true));
            links.Children.Add(TermsLink(TranslateUi("Конфиденциальность", false), Urls.Privacy));
            links.Children.Add(UiText("  ·  ", 12, muted: true));
            links.Children.Add(TermsLink(TranslateUi("site.example", false), Urls.Site));
            body.Children.Add(links);

            var ver = UiText(CheckUpdates.CurrentDisplay, 11, muted: true);
            ver.Margin = new Thickness(0, 10, 0, 0);
            ver.Opacity = 0.7;
            ver.ToolTip = TranslateUi("Нажмите, чтобы проверить обновления", false);
            ver.Cursor = System.Windows.Input.Cursors.Hand;
            // The version label doubles as a button that opens the updates window.
            ver.MouseLeftButtonUp += (_, _) => ShowUpdatesWindow(false);
            body.Children.Add(ver);

            var foot2 = UiButton("Скопировать ссылку на вход", () =>
            {
                var account = Account.Current;
                // Without an account there is nothing to copy, so the click does nothing.
                if (account is null) return;
                try { System.Windows.Clipboard.SetText(AccountApi.OpenUrl(account.Key).AbsoluteUri); }
                catch (Exception e) when (e is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException) { }
                wait.Text = "Ссылка скопирована.";
            });
            foot2.Height = 28; foot2.MinWidth = 0; foot2.Padding = new Thickness(12, 0, 12, 0);
            foot2.FontSize = 11.5; foot2.Foreground = ByKey("Subtle");
            foot2.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(foot2);

            // There is no cancel button on first run; closing the window is the only way out.
            if (!firstRun)
            {
                var back = UiButton("Отмена", window.Close);
                back.HorizontalAlignment = HorizontalAlignment.Center;
                back.Margin = new Thickness(0, 14, 0, 0);
                body.Children.Add(back);
            }

            foot.Children.Add(StatusBarBorder());
            AddThemeSwitcher(foot);

            // A second attempt clicks the sign-in button programmatically, so the browser opens
            // without the user having to press it.
            if (again && !preview)
                signIn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        };

        // Blocks until the window closes; the Closed handler has run by the time this returns.
        window.ShowDialog();
    }
}
