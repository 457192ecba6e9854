// Окна облака и соавторов, написанные для другого API (CloudDrive.Entry с Guid, BackStrip, MakeSharedAsync,
// LocalizationRuntime ...), как они стояли в ValvoLor/MainWindow.xaml.cs и Sources/MainWindow.xaml.cs.
// Не собираются: окна строятся на CloudDialog и CollabDialog (Sources/MainWindow.xaml.cs).
using System.Windows;
using System.Windows.Controls;
namespace ValvoLor;

public partial class MainWindow
{
    string? ShowCloudWindow()
    {
        var window = NewToolWindow("Облако", 720, 640);
        string? chosen = null;
        var list = new StackPanel { Margin = new Thickness(32, StatusBarHeight, 32, 24) };
        var status = UiText("", 12.5, muted: true); status.TextWrapping = TextWrapping.Wrap; status.Margin = new Thickness(2, 8, 0, 0);
        // Versions are reached from a file's own row — never fetched or shown on their own.
        System.Action? files = null, space = null;
        Guid? openVersions = null;
        List<CloudDrive.Entry>? versions = null;     // the open file's saved copies, newest first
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
                if (mine == _cloudSeq) versions = FailedGhosts();
            }
            if (mine == _cloudSeq) files?.Invoke();
        }
        List<CloudDrive.Entry> FailedGhosts() => [new CloudDrive.Entry { Project = Guid.Empty, Title = TranslateUi("Не удалось загрузить список") }];
        files = () =>
        {
            list.Children.Clear();
            if (versions != null)
            {
                var versionList = versions;
                list.Children.Add(new BackStrip(TranslateUi("Все файлы"), () => { openVersions = null; versions = null; files(); }));
                if (versionList.Count == 0 || versionList[0].Project == Guid.Empty)
                    list.Children.Add(UiText(versionList.Count == 0 ? TranslateUi("Копий нет") : versionList[0].Title, 13.5));
                else foreach (var version in versionList)
                    list.Children.Add(CloudVersionRow(version, versionList.First(), ref chosen, window));
                return;
            }
            _cloudFolders = null;
            AddList(list, window, name => { chosen = name; window.DialogResult = true; }, () => { }, space, file => { openVersions = file.Id; _ = Versions(file.Id); }, null);
        };
        space = () =>
        {
            list.Children.Clear();
            AddSpaceRow(list);
        };
        files();
        window.Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.Loaded += async (_, _) =>
        {
            await TimedAsync(lastOnly: true, () => EnsureCloudListAsync(true), () => { space(); files(); });   // usage row late, never stale
        };
        window.ShowDialog();
        return chosen;
    }

    void ShowCollabWindow()
    {
        var window = NewToolWindow("Соавторство", 600, 640);
        var list = new StackPanel { Margin = new Thickness(32, StatusBarHeight, 32, 24) };
        var status = UiText("", 12.5, muted: true); status.TextWrapping = TextWrapping.Wrap; status.Margin = new Thickness(0, 10, 0, 0);
        void Render()
        {
            list.Children.Clear();
            if (CollabActive)
            {
                var session = _collab!;
                list.Children.Add(UiText(session.Term.Plural + " — " + session.RoleText(), 13.5));
                var members = session.Members.Count == 0 ? TranslateUi("Пока нет информации об участниках") :
                    string.Join(", ", session.Members.Select(m => $"{m.Name}{(m.Me ? " (" + TranslateUi("вы") + ")" : "")}{(m.Online ? "" : " · " + TranslateUi("не в сети"))}{(m.IsOwner ? " · " + TranslateUi(session.Term.Title) : "")}"));
                list.Children.Add(UiText(TranslateUi("Участники:") + " " + members, 13));
                if (session.Members.Count <= 1)
                {
                    list.Children.Add(UiText(TranslateUi("Код, который можно передать автору:"), 13, top: 12));
                    AddCodeRow(list, window, session.Link.Code.Length == 0 ? TranslateUi("Получаем код…") : session.Link.Code);
                    if (session.Link.Code.Length == 0) _ = RefreshCodeAsync(window);
                }
                else if (session.IAmOwner)
                {
                    list.Children.Add(UiButton(TranslateUi("Сбросить код"), async (_, _) =>
                    {
                        try { await session.RotateCodeAsync(); Render(); }
                        catch (CollabException ex) when (ex.Code == "owner_only") { Render(); }   // left the team in the meantime
                        catch (Exception ex) when (ex is CollabException or HttpRequestException or TaskCanceledException) { status.Text = TranslateUi("Связь с сервером прервалась — попробуйте ещё раз позже."); }
                    }, top: 10));
                }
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
                    list.Children.Add(UiButton(TranslateUi("Удалить проект безвозвратно"), (_, _) =>
                    {
                        if (ConfirmDanger(TranslateUi("Удалить проект?"), TranslateUi("Проект со всеми у всех удаляется безвозвратно. Код перестаёт работать. Отменить это действие нельзя."), TranslateUi("Удалить безвозвратно"), TranslateUi("Оставить")) != MessageBoxResult.Yes) return;
                        _ = UnshareAsync();
                        window.DialogResult = true;
                    }, top: 14));
                }
                return;
            }
            if (Account.SignedIn)
            {
                list.Children.Add(UiText(TranslateUi("Соавторство и иерархия проектов работают в облаке (бета). Файл остаётся на этом компьютере. Резервные копии сохраняются локально на клиенте."), 13.5, lh: 1.4));
                list.Children.Add(UiButton(TranslateUi("Сделать совместным…"), (_, _) => _ = BetaPipelineStep(MakeShared), top: 14));
                list.Children.Add(UiButton(TranslateUi("Маркетинговый сайт…"), (_, _) => { if (CreateOwnedProject(CloudAccount.BetaKindMarketing)) window.DialogResult = true; }, top: 8));
            }
            else
            {
                list.Children.Add(UiText(TranslateUi("Соавторство и иерархия проектов доступны при работе в облаке. Войдите в аккаунт (СписокВыберитеi → Аккаунт → «Войти…»)."), 13.5, lh: 1.4));
            }
        }
        UiButton MakeShared(UIElement? parent)
        {
            UiButton? b = null;
            b = UiButton(TranslateUi("Продолжить →"), async (_, _) =>
            {
                b!.IsEnabled = false; status.Text = ""; status.Foreground = Brushes.Transparent;
                try
                {
                    await UploadSaveAsync();
                    var mine = ++_toolSeq;
                    window.Close();       // the window is gone by the time the call answers
                    var made = await CloudDrive.MakeSharedAsync(_project.ProjectId);
                    if (mine != _toolSeq) return;
                    _project.Collab = new CollabState { Role = CollabRole.Owner };
                    _settings.CloudRevs[_project.ProjectId] = made.Rev; _settings.Save();
                    StartCollabIfShared();
                    SetClosingInterface(false);
                    SavePreservingScroll(() => { UpdateProjectModeUI(); RenderCurrentView(); UpdateCalendarDeadlineLine(); });
                    UpdateStats();
                    ShowModernDialog(TranslateUi("Проект общий"),
                        made.Code == null
                            ? TranslateUi("С этого момента проект читается и пишется напрямую в облаке: дальнейших вручную сохранений, выбора имени или импорта пенала больше не нужно.")
                            : TranslateUi("Код для соавтора:") + " " + made.Code + ". " +
                              TranslateUi("Передайте его — тогда соавтор сможет присоединиться к этому проекту онлайн. Пока соавтора нет, правки пишутся напрямую в облако."),
                        MessageBoxButton.OK, MessageBoxImage.Information, Theme.BrandBlue);
                }
                catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
                {
                    Diagnostics.Log(ex);
                    status.Foreground = Theme.BrandBlue;
                    status.Text = TranslateUi("Проект не сделан общим:") + " " + TranslateUi(ex.Message);
                    b!.IsEnabled = true;
                }
            }, parent);
            return b;
        }
        Render();
        window.Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.Loaded += async (_, _) => { if (CollabActive) await RefreshCodeAsync(window); };
        window.ShowDialog();
    }

    private void CollaborationMenu_SubmenuOpened(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!IsInitialized || sender is not MenuItem menu)
            return;

        var contentKey = LocalizationRuntime.ContentKey(_uiLang);
        menu.Tag = contentKey;

        foreach (var child in menu.Items.OfType<MenuItem>())
            LocalizationRuntime.ApplyLanguage(child, _uiLang);
    }
}
