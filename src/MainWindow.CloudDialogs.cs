/*
 * Builds two modal tool windows for the main window: one lists cloud-stored projects and downloads
 * one to open, and one manages a live co-authoring session. Each dialog keeps its state in local
 * variables and fields, and rebuilds its whole panel through a local Render function whenever that
 * state changes. In the cloud dialog, async handlers for list, versions, open and delete update
 * files, space and the status line, then call Render. Open writes the downloaded bytes to disk,
 * records the path in settings and closes the window, so Show can return that path after
 * ShowDialog ends.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using SystemColors = System.Windows.SystemColors;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace ValvoLor;

public partial class MainWindow
{
    /// <summary>
    /// Holds the per-invocation state of the cloud window, so a new instance is needed for each
    /// time the window is shown.
    /// </summary>
    private sealed class CloudDialog
    {
        private readonly MainWindow main;
        /// <summary>
        /// Null until the first list request finishes, then the projects that Render draws as
        /// cards.
        /// </summary>
        private List<CloudFile>? files;
        /// <summary>
        /// Used and quota figures for the storage meter, replaced by list and delete responses.
        /// </summary>
        private CloudDrive.Space? space;
        /// <summary>
        /// Project id whose version history is expanded, or null; only one card can be expanded at
        /// a time.
        /// </summary>
        private string? openVersions;
        /// <summary>
        /// History of the expanded project: null while the request is in flight, empty after a
        /// failure or when there are no snapshots.
        /// </summary>
        private List<CloudVersion>? versions;
        /// <summary>
        /// Local path of the downloaded copy, set only by a successful Open and returned by Show.
        /// </summary>
        private string? chosen;

        public CloudDialog(MainWindow main) => this.main = main;

        // Returns the path of the downloaded copy to open, or null.
        public string? Show()
        {
            // Signed-out users get a prompt instead of the window, and Show returns null whether
            // or not they choose to sign in.
            if (!Account.SignedIn)
            {
                if (main.ShowModernDialog(
                        main.TranslateUi("Нужен аккаунт ValvoLor", false),
                        main.TranslateUi("Облако проектов доступно после входа в аккаунт ValvoLor. Сохранение на свой компьютер не требует регистрации.", false),
                        MessageBoxButton.OKCancel, MessageBoxImage.Information, "Войти", "Отмена") == MessageBoxResult.OK)
                    main.ShowSignIn(false, false);
                return null;
            }

            var list = new StackPanel();
            var window = main.UiModal("Облако ValvoLor", list, 720, 600);
            var status = new TextBlock { Margin = new Thickness(0, 16, 0, 0) };

            var meter = new Grid { Height = 4, Background = main.ThemeBrush("Line") };
            var fill = new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Background = main.ThemeBrush("Accent") };
            meter.Children.Add(fill);
            // Sizes the fill once the meter has a real ActualWidth, because RenderMeter may run
            // before layout. Example: used 25 of quota 100 on a 400 px meter gives 100 px. Any
            // nonzero usage gets at least 4 px so it stays visible, and a zero quota gives 0 and
            // avoids a division.
            meter.Loaded += (_, _) => fill.Width = space == null || space.Quota == 0 ? 0
                : Math.Max(space.Used > 0 ? 4 : 0, meter.ActualWidth * Math.Clamp((double)space.Used / space.Quota, 0, 1));
            var auto = new CheckBox
            {
                Content = main.TranslateUi("Автоматическая синхронизация", false),
                IsChecked = main._settings.CloudAuto,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // Persists the auto-sync toggle straight away. Turning it off also drops any pending
            // cloud upload and stops the timer.
            auto.Click += (_, _) =>
            {
                main._settings.CloudAuto = auto.IsChecked == true;
                main._settings.Save();
                if (!main._settings.CloudAuto)
                {
                    main._cloudPending = null;
                    main._cloudTimer?.Stop();
                }
            };

            async Task LoadAsync()
            {
                // If the user signed out while the window was open, this returns without loading
                // or rendering.
                if (!Account.SignedIn) return;
                try
                {
                    var listed = await CloudDrive.ListAsync(CancellationToken.None);
                    files = listed.Files;
                    space = listed.Space;
                    status.Text = "";
                }
                catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException)
                {
                    // After a failed first load the list becomes empty, so Render shows the
                    // empty-state text beside the error. After a failed reload the earlier list is
                    // kept.
                    files ??= [];
                    // Server errors show their own translated message, and network or timeout
                    // errors show a fixed connection message.
                    status.Text = ex is CloudException ? main.TranslateUi(ex.Message, false) : main.TranslateUi("Нет связи с selvarel.kz. Проверьте интернет и попробуйте ещё раз.", false);
                }
                Render();
            }

            async Task OpenVersions(CloudFile file)
            {
                // Clicking the history button of the project that is already expanded collapses it
                // instead of fetching the history again.
                if (openVersions == file.Project) { openVersions = null; Render(); return; }
                openVersions = file.Project;
                versions = null;
                // Renders once with versions null so the card shows the loading text while the
                // request runs.
                Render();
                try
                {
                    versions = await CloudDrive.VersionsAsync(file.Project, CancellationToken.None);
                }
                catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException)
                {
                    versions = [];
                    status.Text = main.TranslateUi(ex.Message, false);
                }
                Render();
            }

            async Task Open(CloudFile file, int rev)
            {
                // With unsaved changes, the user must confirm leaving the current document, or
                // nothing is downloaded.
                if (main._dirty && !main.ConfirmLeave()) return;
                status.Text = main.TranslateUi("Скачиваем проект…", false);
                try
                {
                    var doc = await CloudDrive.GetAsync(file.Project, rev, CancellationToken.None);
                    string dest;
                    // Revision 0 means the current copy. It goes to the tracked local file,
                    // reusing the remembered path if that file still exists, or else a new path
                    // built from the title and extension.
                    if (rev == 0)
                    {
                        dest = main._settings.CloudPaths.TryGetValue(file.Project, out var known) && File.Exists(known)
                            ? known : CloudDrive.LocalPath(doc.Title, doc.Ext, null);
                        WriteFromCloud(dest, doc.File);
                        // Remembers where this project lives locally and which revision was
                        // written there.
                        main._settings.CloudPaths[file.Project] = dest;
                        main._settings.CloudRevs[file.Project] = doc.Rev;
                    }
                    else
                    {
                        // An older revision gets its own file, named with its timestamp, or the
                        // current time when the server gives none. It is not recorded in
                        // CloudPaths, so the tracked copy is left untouched.
                        dest = CloudDrive.LocalPath(doc.Title, doc.Ext,
                            $"{main.TranslateUi("версия от", false)} {doc.Updated?.ToString("dd.MM HH-mm") ?? DateTime.Now.ToString("dd.MM HH-mm")}");
                        File.WriteAllBytes(dest, doc.File);
                    }
                    main._settings.Save();
                    chosen = dest;
                    // Setting DialogResult closes the modal window, which makes ShowDialog return
                    // so that Show can hand back chosen.
                    window.DialogResult = true;
                }
                catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException
                    or IOException or UnauthorizedAccessException)
                {
                    // Only HttpRequestException gets the fixed connection text; every other caught
                    // error shows its translated message.
                    status.Text = ex is HttpRequestException ? main.TranslateUi("Нет связи с selvarel.kz. Проверьте интернет и попробуйте ещё раз.", false) : main.TranslateUi(ex.Message, false);
                }
            }

            async Task Delete(CloudFile file)
            {
                // Nothing is deleted unless the user answers Yes in the confirmation dialog.
                if (main.ShowModernDialog("Удалить из облака",
                    main.TranslateUi("Удалить из облака проект", false) + " «" + file.Title + "» " +
                    main.TranslateUi("и все его версии? Файлы на компьютерах останутся. Если сохранить проект снова, его копия появится опять.", false),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, "Удалить", "Отмена") != MessageBoxResult.Yes) return;
                try
                {
                    // The delete response carries the updated storage figures, which feed the
                    // meter on the next Render.
                    space = await CloudDrive.DeleteAsync(file.Project, CancellationToken.None);
                    files?.Remove(file);
                    // The stored revision for the project is forgotten. The remembered local path
                    // stays in settings.
                    main._settings.CloudRevs.Remove(file.Project);
                    main._settings.Save();
                }
                catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException)
                {
                    status.Text = main.TranslateUi(ex.Message, false);
                }
                Render();
            }

            void RenderMeter()
            {
                if (space != null)
                {
                    meter.Visibility = Visibility.Visible;
                    // Same sizing rule as the Loaded handler, applied again on each rebuild after
                    // the data changes.
                    fill.Width = space.Quota == 0 ? 0
                        : Math.Max(space.Used > 0 ? 4 : 0, meter.ActualWidth * Math.Clamp((double)space.Used / space.Quota, 0, 1));
                }
                else meter.Visibility = Visibility.Collapsed;
            }

            void Render()
            {
                // Every render starts from an empty panel and rebuilds all cards, so handlers only
                // change state and then call Render.
                list.Children.Clear();
                RenderMeter();
                AddHeader(list, main, "Облако ValvoLor", "Хранение и синхронизация · даже Free-аккаунт хранит 50 МБ в облаке");

                if (files == null)
                {
                    // A button that runs the list request again; its task is discarded, and any
                    // errors land in status inside LoadAsync.
                    list.Children.Add(main.UiButton("Обновить список", () => _ = LoadAsync(), true));
                    list.Children.Add(status);
                    return;
                }
                if (files.Count == 0)
                {
                    var empty = main.UiText(main.TranslateUi("В облаке пока нет проектов. Сохраняйте проект через меню «Файл» — он появится здесь с полной историей версий.", false), 13, true, false);
                    empty.TextWrapping = TextWrapping.Wrap;
                    list.Children.Add(empty);
                    list.Children.Add(status);
                    return;
                }

                foreach (var file in files)
                {
                    var card = new StackPanel();
                    var head = new DockPanel();
                    // The main Open button always requests revision 0, the current copy.
                    var open = main.UiButton(main.TranslateUi("Открыть", false), () => _ = Open(file, 0), true);
                    open.Padding = new Thickness(28, 10, 28, 10);
                    open.Margin = new Thickness(0, 0, 10, 0);
                    DockPanel.SetDock(open, Dock.Right);
                    head.Children.Add(open);

                    var info = new StackPanel();
                    // One specific extension is labelled as a protected project, and any other
                    // shows the app name.
                    string format = file.Ext == ".valvolorx" ? main.TranslateUi("защищённый проект", false) : "ValvoLor";
                    string subtitle = $"{format} · {main.AgoText(file.Updated).ToLower()} · {CloudSize(file.Size)}" +
                                      (file.Versions > 1 ? $" · {file.Versions} {main.TranslateUi("версии", false)}" : "");
                    info.Children.Add(main.UiText(file.Title + file.Ext, 15, false, true));
                    info.Children.Add(main.UiText(subtitle, 12, true, false));
                    head.Children.Add(info);
                    card.Children.Add(head);

                    var links = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
                    // The arrow glyph shows whether this card's history is currently expanded.
                    var versionsButton = main.UiButton(openVersions == file.Project
                        ? main.TranslateUi("▾ История версий", false)
                        : main.TranslateUi("▸ История версий", false), () => _ = OpenVersions(file));
                    versionsButton.Margin = new Thickness(0, 0, 8, 0);
                    links.Children.Add(versionsButton);
                    var delete = new Button
                    {
                        Content = main.TranslateUi("Удалить из облака", false),
                        Margin = new Thickness(0, 0, 8, 0)
                    };
                    delete.Click += (_, _) => _ = Delete(file);
                    links.Children.Add(delete);
                    card.Children.Add(links);

                    if (openVersions == file.Project)
                    {
                        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 2) };
                        if (versions == null)
                            panel.Children.Add(main.UiText(main.TranslateUi("Загружаем историю…", false), 13, true, false));
                        else if (versions.Count == 0)
                            panel.Children.Add(main.UiText(main.TranslateUi("Независимых снимков пока нет — каждое сохранение перезаписывает текущую версию.", false), 13, true, false));
                        else
                        {
                            panel.Children.Add(main.UiText(main.TranslateUi("Сохранённые версии проекта. Если что-то пошло не так, откройте любую из них — она скачается байт-в-байт, как была.", false), 13, true, true));
                            var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                            var seen = new HashSet<string>();
                            // Versions whose timestamps format to the same minute would produce
                            // the same local file name, so only the first of each such group gets
                            // a button.
                            var unique = versions.Where(v => seen.Add(CloudDrive.LocalPath(file.Title, file.Ext, $"{main.TranslateUi("версия от", false)} {v.Updated:dd.MM HH-mm}"))).ToList();
                            foreach (var version in unique)
                            {
                                // The version whose revision equals the project's current revision
                                // is marked as current.
                                bool latest = version.Rev == file.Rev;
                                string label = $"{version.Updated:dd.MM · HH:mm}" + (latest ? " " + main.TranslateUi("(текущая)", false) : "");
                                // The current version opens as revision 0, so it goes through the
                                // tracked-file path, while older ones are saved as separate
                                // timestamped copies.
                                var b = main.UiButton(label, () => _ = Open(file, latest ? 0 : version.Rev));
                                b.Margin = new Thickness(0, 0, 6, 6);
                                row.Children.Add(b);
                            }
                            panel.Children.Add(row);
                        }
                        card.Children.Add(panel);
                    }
                    list.Children.Add(main.UiCard(card, 16));
                    list.Children.Add(new Border { Height = 8 });
                }
                // Meter, auto-sync toggle and note are added only below a non-empty list; the
                // early returns above skip them.
                list.Children.Add(meter);
                list.Children.Add(auto);
                list.Children.Add(new Border { Height = 10 });
                list.Children.Add(main.UiText(main.TranslateUi("Сервер хранит по каждому проекту несколько последних версий — по ним же сверяется синхронизация: если ваш компьютер был не в сети, проект подтянется сам. Объём занятого места не показываем по принципу.", false), 12, true, false));
                list.Children.Add(status);
            }

            window.Loaded += (_, _) => main.AnimateChildrenIn(list, 40);
            // Starts the load without awaiting it. Its continuations run on the UI dispatcher
            // while the modal loop below is running.
            _ = LoadAsync();
            // Blocks until the window closes, either through Open setting DialogResult or through
            // the user closing it.
            window.ShowDialog();
            return chosen;
        }
    }

    // A tool window whose content scrolls (cloud and collaboration windows).
    private Window UiModal(string title, FrameworkElement content, double width, double height)
    {
        // Puts the content inside an auto vertical ScrollViewer so that long lists scroll inside a
        // fixed-size tool window.
        var window = NewToolWindow(title, width, height);
        content.Margin = new Thickness(32, 26, 32, 24);
        window.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return window;
    }

    // Title and a muted line under it.
    private static void AddHeader(StackPanel list, MainWindow owner, string title, string sub)
    {
        // Both the title and the subtitle pass through translation before display.
        var heading = owner.UiText(owner.TranslateUi(title, false), 24, false, true);
        heading.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI");
        list.Children.Add(heading);
        var note = owner.UiText(owner.TranslateUi(sub, false), 13, true, false);
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 6, 0, 18);
        list.Children.Add(note);
    }

    /// <summary>
    /// Case-insensitive property matching, with an encoder that leaves Basic Latin and Cyrillic
    /// text unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions CloudJson = new()
    {
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic)
    };

    /// <summary>
    /// Window for starting, joining details and managing a co-authoring session; it redraws from
    /// the main window's live session each time Render runs.
    /// </summary>
    private sealed class CollabDialog
    {
        private readonly MainWindow main;

        public CollabDialog(MainWindow main) => this.main = main;

        public void Show()
        {
            var list = new StackPanel();
            var window = main.UiModal("Совместная работа", list, 720, 600);
            var status = new TextBlock { Margin = new Thickness(0, 16, 0, 0) };
            // Shared scope that gives the helper scope objects the main window and status line;
            // setting Refresh lets them rebuild this window after they act.
            var view = new CollabWindowScope { window = main, status = status };
            view.Refresh = Render;

            void Render()
            {
                list.Children.Clear();
                var kicker = main.UiText(main.TranslateUi("Совместная работа", false), 13, false, true);
                // A resource reference, not a fixed brush, so the colour follows theme changes.
                kicker.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                list.Children.Add(kicker);
                var title = main.UiText(main.CollabActive
                    ? main.TranslateUi("Проект открыт для соавторов", false)
                    : main.TranslateUi("Пишите сценарий вместе", false), 24, false, true);
                title.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI");
                title.TextWrapping = TextWrapping.Wrap;
                title.Margin = new Thickness(0, 6, 0, 0);
                list.Children.Add(title);

                // With no active session, the window shows an introduction, three steps and either
                // a licence prompt or the share button.
                if (!main.CollabActive)
                {
                    var about = main.UiText("Соавторы работают над одним проектом из разных городов и стран. Каждую сцену пишет один человек — остальные видят её текст через пару секунд. Сценарий шифруется на вашем компьютере: ключ есть только у соавторов, сервер SelvaRel прочитать текст не может.", 13, true, false);
                    about.TextWrapping = TextWrapping.Wrap;
                    about.LineHeight = 20;
                    about.Margin = new Thickness(0, 8, 0, 18);
                    list.Children.Add(about);

                    var steps = new StackPanel();
                    foreach (var (number, text) in new[]
                    {
                        ("1", "Откройте доступ — появится код приглашения."),
                        ("2", "Отправьте код соавтору в мессенджер или на почту."),
                        ("3", "Соавтор: Файл → «Присоединиться к проекту…» и вставляет код.")
                    })
                    {
                        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                        var index = main.UiText(number, 13, false, true);
                        index.Width = 22;
                        index.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                        DockPanel.SetDock(index, Dock.Left);
                        row.Children.Add(index);
                        var body = main.UiText(main.TranslateUi(text, false), 13, false, false);
                        body.TextWrapping = TextWrapping.Wrap;
                        row.Children.Add(body);
                        steps.Children.Add(row);
                    }
                    list.Children.Add(main.UiCard(steps, 16));

                    // Signed-out users are told an account and Pro plan are needed, signed-in
                    // non-Pro users that Pro is needed, and only Pro users get null and therefore
                    // the share button.
                    string? licenceNote = !Account.SignedIn
                        ? "Для соавторства нужен аккаунт ValvoLor и тариф Pro — у каждого соавтора."
                        : !Usage.IsPro ? "Соавторство входит в ValvoLor Pro — он нужен вам и каждому соавтору."
                        : null;

                    var accessRow = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
                    if (licenceNote != null)
                    {
                        var note = main.UiText(main.TranslateUi(licenceNote, false), 13, false, true);
                        note.TextWrapping = TextWrapping.Wrap;
                        note.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                        list.Children.Add(note);
                        // Both buttons close this window before opening the plan or sign-in
                        // window.
                        var upgrade = Account.SignedIn
                            ? main.UiButton(main.TranslateUi("Тариф и лимиты…", false), () => { window.Close(); main.ShowPlanWindow(); }, true)
                            : main.UiButton(main.TranslateUi("Войти", false), () => { window.Close(); main.ShowSignIn(false, false, false); }, true);
                        upgrade.Margin = new Thickness(0, 0, 8, 0);
                        accessRow.Children.Add(upgrade);
                    }
                    else
                    {
                        // Комната, ключ и первая отправка — CollabSession.ShareAsync.
                        var sharing = new ShareScope { dashboard = new CollabRoomScope { view = view } };
                        sharing.share = main.UiButton(main.TranslateUi("Открыть доступ соавторам", false), sharing.Share, true);
                        accessRow.Children.Add(sharing.share);
                    }
                    list.Children.Add(accessRow);
                    list.Children.Add(status);
                    return;
                }

                // The active branch assumes a session exists whenever CollabActive is true.
                var session = main._collab!;
                // Owner-only controls, the new-code button and member removal, depend on the role
                // string being exactly "owner".
                var isOwner = session.Link.Role == "owner";
                var room = new CollabRoomScope { view = view, session = session, isOwner = isOwner };
                string code = session.Link.Code;     // CollabCrypto.MakeCode: комната, приглашение и ключ

                var inviteBody = new StackPanel();
                inviteBody.Children.Add(main.UiText(main.TranslateUi("Код приглашения", false), 14, false, true));
                var inviteNote = main.UiText("Отправьте его соавтору. Он открывает ValvoLor → Файл → «Присоединиться к проекту…» и вставляет код. В коде — ключ шифрования: передавайте его только тем, кому доверяете.", 12, true, false);
                inviteNote.TextWrapping = TextWrapping.Wrap;
                inviteNote.Margin = new Thickness(0, 4, 0, 10);
                inviteBody.Children.Add(inviteNote);
                var box = new TextBox { Text = code, IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(10, 8, 10, 8) };
                inviteBody.Children.Add(box);
                var actionRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
                var copy = main.UiButton(main.TranslateUi("Скопировать код", false), () =>
                {
                    // Clipboard access can throw when another process holds the clipboard. In that
                    // case the code is selected in the read-only box so it can be copied by hand.
                    try { Clipboard.SetText(code); status.Text = main.TranslateUi("Код скопирован.", false); }
                    catch (Exception) { box.SelectAll(); box.Focus(); }
                }, true);
                copy.Margin = new Thickness(0, 0, 8, 0);
                actionRow.Children.Add(copy);
                if (isOwner)
                    actionRow.Children.Add(main.UiButton(main.TranslateUi("Новый код", false), room.IssueNewCode, false));
                inviteBody.Children.Add(actionRow);
                list.Children.Add(new Border { Height = 14 });
                list.Children.Add(main.UiCard(inviteBody, 16));

                var people = new StackPanel();
                people.Children.Add(main.UiText(main.TranslateUi("Соавторы", false), 14, false, true));
                foreach (var m in session.Members)
                {
                    var memberScope = new MemberScope { member = m, dashboard = room };
                    // Finds the lock, if any, held by this member; it is used for the scene note
                    // and passed to removal.
                    var writingScope = new WritingScope { memberScope = memberScope, writing = session.Locks.FirstOrDefault(memberScope.HoldsLock) };
                    var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
                    // The modulo wraps the member's colour index into the palette. Example: with 8
                    // colours, index 10 picks entry 2.
                    var color = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Margin = new Thickness(0, 0, 10, 0), Background = (Brush)new BrushConverter().ConvertFromString(CollabColors[m.Color % CollabColors.Length])! };
                    // The avatar shows the upper-cased first character of the name, or "?" for an
                    // empty name.
                    color.Child = new TextBlock { Text = m.Name.Length > 0 ? m.Name.Substring(0, 1).ToUpperInvariant() : "?", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(color, Dock.Left);
                    row.Children.Add(color);
                    // Owners can remove other members but not themselves.
                    if (isOwner && !m.Me)
                    {
                        var remove = main.UiButton(main.TranslateUi("Убрать", false), new RemovalScope { name = m.Name, id = m.Id, writingScope = writingScope }.Remove, false);
                        DockPanel.SetDock(remove, Dock.Right);
                        row.Children.Add(remove);
                    }
                    var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    texts.Children.Add(main.UiText(m.Name + (m.Me ? " (" + main.TranslateUi("вы", false) + ")" : ""), 13.5, false, true));
                    // A custom member title takes priority over the role label, and online status
                    // is appended after it.
                    string line = (m.Title.Length > 0 ? m.Title : (m.Role == "owner" ? main.TranslateUi("автор проекта", false) : main.TranslateUi("соавтор", false))) + " · " + (m.Online ? main.TranslateUi("в сети", false) : main.TranslateUi("не в сети", false));

                    if (writingScope.writing != null)
                    {
                        // The scene number is added only if the locked scene is found in the open
                        // project.
                        var scene = main._project.Scenes.FirstOrDefault(writingScope.IsWritingScene);
                        if (scene != null)
                            line += " · " + main.TranslateUi("пишет сцену", false) + " " + scene.Number;
                    }
                    texts.Children.Add(main.UiText(line, 12, true, false));
                    row.Children.Add(texts);
                    people.Children.Add(row);
                }
                list.Children.Add(new Border { Height = 14 });
                list.Children.Add(main.UiCard(people, 16));

                // After a title edit the window rebuilds, and it re-localizes the new list only
                // once the window is loaded.
                list.Children.Add(main.UiCard(main.BuildTitleEditor(session, status, () =>
                {
                    Render();
                    if (window.IsLoaded) main.LocalizeUi(list);
                }), 16));

                var chatRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                chatRow.Children.Add(main.UiButton(main.TranslateUi("Чат проекта…", false), () => main.ShowProjectChat(), false));
                chatRow.Children.Add(main.UiButton(main.TranslateUi("Друзья и сообщения…", false), () => main.ShowFriendsWindow(), false));
                list.Children.Add(chatRow);

                var finish = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
                // The same Leave handler serves both roles; only the label differs between closing
                // the session for owners and leaving for others.
                finish.Children.Add(main.UiButton(main.TranslateUi(isOwner ? "Закрыть совместную работу" : "Выйти из проекта", false), room.Leave, false));
                list.Children.Add(finish);
                list.Children.Add(status);
            }

            // Renders before showing so the window opens with content. The entrance animation then
            // runs on Loaded.
            Render();
            window.Loaded += (_, _) => main.AnimateChildrenIn(list, 40, 50, 8);
            window.ShowDialog();
        }
    }
}
