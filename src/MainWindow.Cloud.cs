/*
 * Builds the cloud page inside a given window's panel: how much space is used, the automatic-copy
 * switch, the projects in the cloud and the past versions of one project. Local functions share
 * captured state: space, files, the expanded project and its versions. Every change rebuilds the
 * whole panel from that state through RefreshCloudManage. The page is drawn once at the end with
 * placeholders, and the window's Loaded event then fetches space and files. Opening a project
 * downloads its bytes into a Cloud folder under the settings folder, closes the window, opens the
 * copy and puts it first in the recent files.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValvoLor;

public partial class MainWindow
{
    // --- ValvoLor Cloud: проекты аккаунта на любом компьютере под ним ---

    /// <summary>Управление облаком: место, автоматические копии, проекты и их версии.</summary>
    private void ShowCloudManage(Window window, StackPanel list)
    {
        // Null until LoadCloud returns; while null the quota line shows a counting message and the
        // meter stays empty.
        CloudDrive.Space? space = null;
        // Null means the list is still loading and an empty list means nothing is stored; the page
        // draws each case differently.
        List<CloudFile>? files = null;
        // The same block is added again at the end of every rebuild, after the panel has been
        // cleared.
        TextBlock status = new() { Margin = new Thickness(0, 12, 0, 0) };
        // Project of the one card whose versions are expanded, or null when none is; only one card
        // can be expanded at a time.
        string? openVersions = null;
        // Null while the versions of the expanded project are loading.
        List<CloudVersion>? versions = null;

        // Every rebuild calls this first, so the header stays above the other content.
        void BuildHeader()
        {
            TextBlock hero = UiText(TranslateUi("Облако ValvoLor"), 13, false, true);
            hero.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            list.Children.Add(hero);
            TextBlock title = UiText(TranslateUi("Ваши проекты на любом компьютере"), 24, false, true);
            title.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
            title.Margin = new Thickness(0, 6, 0, 0);
            list.Children.Add(title);
            TextBlock desc = UiText("После каждого сохранения копия проекта уходит на selvarel.kz. "
                + "Войдите в тот же аккаунт на другом компьютере — проект будет здесь. Для каждого проекта "
                + "хранятся 10 прошлых версий.", 13, true, false);
            desc.TextWrapping = TextWrapping.Wrap;
            desc.LineHeight = 20;
            desc.Margin = new Thickness(0, 8, 0, 16);
            list.Children.Add(desc);
        }

        // Clears the panel and draws it again from the captured state, stopping early at each
        // stage that still lacks data.
        void BuildCloudManage()
        {
            list.Children.Clear();
            BuildHeader();

            // A signed-out user sees only the sign-in prompt; the button closes this window before
            // opening sign-in.
            if (!Account.SignedIn)
            {
                TextBlock noSign = UiText(TranslateUi("Облако работает с аккаунтом ValvoLor: войдите через Google или Apple. Бесплатно — 50 МБ, в Pro — 500 МБ."), 13, false, true);
                noSign.TextWrapping = TextWrapping.Wrap;
                list.Children.Add(noSign);
                Button signIn = UiButton(TranslateUi("Войти"), () =>
                {
                    window.Close();
                    ShowSignIn(false, false, false);
                }, true);
                signIn.HorizontalAlignment = HorizontalAlignment.Left;
                signIn.Margin = new Thickness(0, 14, 0, 0);
                list.Children.Add(signIn);
                return;
            }

            StackPanel quota = new();
            DockPanel row = new();
            TextBlock get = UiText(space == null
                ? TranslateUi("Считаем место…")
                : TranslateUi("Занято") + " " + CloudSize(space.Used) + " " + TranslateUi("из") + " " + CloudSize(space.Quota), 13, false, true);
            row.Children.Add(get);
            quota.Children.Add(row);
            Grid meter = new() { Height = 6, Margin = new Thickness(0, 8, 0, 12) };
            Border track = new() { CornerRadius = new CornerRadius(3) };
            track.SetResourceReference(Border.BackgroundProperty, "Line");
            Border fill = new() { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
            fill.SetResourceReference(Border.BackgroundProperty, "Accent");
            meter.Children.Add(track);
            meter.Children.Add(fill);
            // Width is set on Loaded because ActualWidth is zero before layout. Example: 5 MB used
            // of 50 MB in a 400 px meter gives 0.1 × 400 = 40 px. 1 KB used would round to almost
            // nothing, so Max raises it to 4 px. A zero quota gives 0 instead of dividing, and
            // Clamp stops use above the quota at full width.
            meter.Loaded += (_, _) => fill.Width = space == null || space.Quota == 0
                ? 0
                : Math.Max(space.Used > 0 ? 4 : 0, meter.ActualWidth * Math.Clamp((double)space.Used / space.Quota, 0, 1));
            quota.Children.Add(meter);

            CheckBox auto = new() { Content = TranslateUi("Сохранять копии проектов в облако автоматически"), IsChecked = _settings.CloudAuto, FontSize = 13 };
            // The setting is saved on every click; turning it off also drops the pending copy and
            // stops the timer.
            auto.Click += (_, _) =>
            {
                _settings.CloudAuto = auto.IsChecked == true;
                _settings.Save();
                if (!_settings.CloudAuto)
                {
                    _cloudPending = null;
                    _cloudTimer?.Stop();
                }
            };
            quota.Children.Add(auto);
            list.Children.Add(UiCard(quota, 16));

            // While the list has not arrived, the page ends after the quota card.
            if (files == null)
            {
                list.Children.Add(UiText(TranslateUi("Загружаем список…"), 13, true, false));
                list.Children.Add(status);
                return;
            }
            if (files.Count == 0)
            {
                TextBlock none = UiText(TranslateUi("В облаке пока пусто. Сохраните проект — и его копия появится здесь."), 13, true, false);
                none.TextWrapping = TextWrapping.Wrap;
                none.Margin = new Thickness(2, 6, 0, 0);
                list.Children.Add(none);
                list.Children.Add(status);
                return;
            }

            TextBlock filesTitle = UiText(TranslateUi("Проекты в облаке"), 15, false, true);
            filesTitle.Margin = new Thickness(2, 6, 0, 10);
            list.Children.Add(filesTitle);

            foreach (var file in files)
            {
                StackPanel card = new();
                DockPanel head = new();
                StackPanel actions = new() { Orientation = Orientation.Horizontal };
                // Revision 0 tells OpenCloudFile to download the latest copy.
                Button openButton = UiButton(TranslateUi("Открыть"), () => _ = OpenCloudFile(file, 0), true);
                openButton.Margin = new Thickness(0, 0, 6, 0);
                actions.Children.Add(openButton);
                // The label depends on whether this card is the expanded one.
                Button versionsButton = UiButton(TranslateUi(openVersions == file.Project ? "Скрыть версии" : "Версии"), () => _ = ToggleCloudVersions(file), false);
                versionsButton.Margin = new Thickness(0, 0, 6, 0);
                actions.Children.Add(versionsButton);
                Button delete = new() { Content = "\uE74D", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), Width = 34, Height = 34, ToolTip = TranslateUi("Удалить из облака"), Cursor = System.Windows.Input.Cursors.Hand };
                delete.Click += (_, _) => _ = DeleteCloudFile(file);
                actions.Children.Add(delete);
                DockPanel.SetDock(actions, Dock.Right);
                head.Children.Add(actions);

                StackPanel info = new() { VerticalAlignment = VerticalAlignment.Center };
                // Files with the .valvolorx extension get a lock marker after the title.
                TextBlock name = UiText(file.Title + (file.Ext == ".valvolorx" ? "  🔒" : ""), 14, false, true);
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                info.Children.Add(name);
                // Shows "this computer" when Here is set, otherwise the device name, or nothing
                // when the name is empty.
                string device = file.Here ? TranslateUi("на этом компьютере") : (file.DeviceName.Length > 0 ? TranslateUi("на") + " " + file.DeviceName : "");
                info.Children.Add(UiText(HubWhen(file.Updated) + (device.Length > 0 ? " · " + device : "") + " · " + CloudSize(file.Size)
                                         + (file.Versions > 0 ? " · " + TranslateUi("версий:") + " " + file.Versions : ""),
                12, true, false));
                head.Children.Add(info);
                card.Children.Add(head);

                if (openVersions == file.Project)
                {
                    StackPanel vers = new() { Margin = new Thickness(0, 10, 0, 0) };
                    if (versions == null)
                        vers.Children.Add(UiText(TranslateUi("Загружаем версии…"), 12, true, false));
                    else
                        foreach (var version in versions)
                        {
                            DockPanel line = new() { Margin = new Thickness(0, 4, 0, 0) };
                            // The entry whose Rev matches the file's Rev is the current one; it
                            // opens with revision 0, the latest download, not with its own number.
                            bool latest = version.Rev == file.Rev;
                            Button rv = UiButton(TranslateUi(latest ? "Открыть" : "Открыть эту версию"), () => _ = OpenCloudFile(file, latest ? 0 : version.Rev), false);
                            DockPanel.SetDock(rv, Dock.Right);
                            line.Children.Add(rv);
                            line.Children.Add(UiText((latest ? TranslateUi("Сейчас") + " · " : "") + version.Updated.ToString("d MMMM, HH:mm", Culture)
                                                     + (version.DeviceName.Length > 0 ? " · " + version.DeviceName : "") + " · " + CloudSize(version.Size),
                                12.5, !latest, false));
                            vers.Children.Add(line);
                        }
                    card.Children.Add(vers);
                }

                Border cardLine = UiCard(card, 14);
                cardLine.Margin = new Thickness(0, 0, 0, 8);
                list.Children.Add(cardLine);
            }
            list.Children.Add(status);
        }

        // Localization runs only once the window has loaded; before that the first build is left
        // as it is.
        void RefreshCloudManage()
        {
            BuildCloudManage();
            if (window.IsLoaded)
                LocalizeUi(list);
        }

        // Space and then files are requested one after the other; the page is redrawn only if the
        // window is still loaded, since it may have closed meanwhile.
        async Task LoadCloud()
        {
            if (!Account.SignedIn)
                return;
            space = await Cloud.SpaceAsync();
            files = await Cloud.FilesAsync();
            if (window.IsLoaded)
                RefreshCloudManage();
        }

        // Clicking the expanded card collapses it and clicking another card switches to it.
        // Versions are cleared and the page redrawn first, so the loading text shows while the
        // request runs.
        async Task ToggleCloudVersions(CloudFile file)
        {
            openVersions = openVersions == file.Project ? null : file.Project;
            versions = null;
            RefreshCloudManage();
            if (openVersions == null)
                return;
            versions = await Cloud.VersionsAsync(file.Project);
            // Redraws only if the same project is still expanded and the window is still loaded.
            if (openVersions == file.Project && window.IsLoaded)
                RefreshCloudManage();
        }

        // С rev открывается прошлая версия вместо последней.
        async Task OpenCloudFile(CloudFile file, int rev)
        {
            // If the current document is not saved or the user does not choose to go on, nothing
            // is downloaded.
            if (!await EnsureSavedOrChoose())
                return;
            NetResult result = rev > 0 ? await Cloud.DownloadVersionAsync(file.Project, rev) : await Cloud.DownloadAsync(file.Project);
            // Any status other than 200 counts as a failure, even if bytes came back.
            byte[]? bytes = result.Code == 200 ? result.Raw : null;
            if (bytes == null)
            {
                await ShowAppMessageAsync(window, "Скрипт открылся", "Облако не отдало файл — попробуйте ещё раз через минуту.");
                return;
            }
            string folder = Path.Combine(SettingsManager.FolderPath, "Cloud");
            Directory.CreateDirectory(folder);
            // The name joins project, revision and extension: project "abc" with revision 0 and
            // ".valvolorx" gives "abc0.valvolorx", and revision 7 gives "abc7.valvolorx". Each
            // past version gets its own local copy, and the latest download always writes to the
            // revision-0 name.
            string cloudFile = Path.Combine(folder, file.Project + rev + file.Ext);
            try
            {
                await File.WriteAllBytesAsync(cloudFile, bytes);
            }
            catch (Exception exc)
            {
                await ShowAppMessageAsync(window, "Скрипт открылся", Cleanprogram(exc.Message) ?? "Не удалось сохранить копию");
                return;
            }
            // The window closes before the unlock prompt; if unlocking is declined, the downloaded
            // copy stays on disk and nothing opens.
            window.Close();
            if (!await PromptUnlockAsync(cloudFile))
                return;
            // The path is set before opening and cleared again if opening throws.
            SetDocumentPath(cloudFile);
            try
            {
                OpenDocument(cloudFile);
            }
            catch (Exception exc)
            {
                SetDocumentPath(null);
                await ShowAppMessageAsync(null, "Скрипт открылся", Cleanprogram(exc.Message) ?? "Не получилось открыть файл из облака");
                return;
            }
            // Moves the copy to the front, removes earlier entries for the same path ignoring
            // case, and keeps at most 12 entries.
            _recent = [cloudFile, .. _recent.Where(path => !path.Equals(cloudFile, StringComparison.OrdinalIgnoreCase))];
            _recent = _recent.Take(12).ToList();
            _settings.RecentFiles = _recent;
            _settings.Save();
        }

        async Task DeleteCloudFile(CloudFile file)
        {
            if (!await ConfirmDialog(window, file.Title, "Проект и все его версии будут удалены из облака. Файл на этом компьютере останется. Это нельзя отменить."))
                return;
            // After a successful delete, both space and files are reloaded, so the quota reflects
            // the removal.
            if (await Cloud.DeleteAsync(file.Project))
                _ = LoadCloud();
        }

        // The initial build below draws placeholders, and loading starts only once the window has
        // loaded.
        window.Loaded += (_, _) => _ = LoadCloud();
        RefreshCloudManage();
    }
}
