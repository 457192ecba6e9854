/*
 * Gives the main window a Ctrl+K command palette, plus small scope objects that hold state for
 * collaboration, export and dialog handlers. The palette runs as a modal window: typing filters
 * and ranks a fixed command list, arrow keys, Enter or a double-click pick an item, and only after
 * ShowDialog returns is that title moved to the front of the recent list and its action run. The
 * collaboration scopes form a chain (window scope, room scope, member, writing lock, removal), so
 * each handler reaches the owning window and session through it. Each collaboration handler asks
 * for confirmation with a modal dialog, then calls the server, and shows server, network and
 * cancellation failures in the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValvoLor
{
    public partial class MainWindow : Window
    {
        // The collaboration window: its owner, status line and redraw.
        private sealed class CollabWindowScope
        {
            public MainWindow window;
            public TextBlock status;
            /// <summary>
            /// Invoked after each successful server call below so the collaboration window redraws
            /// from the session's current state.
            /// </summary>
            public Action Refresh;
        }

        private sealed partial class CollabRoomScope
        {
            public CollabWindowScope view;
            public CollabSession session;
            /// <summary>
            /// Only chooses the title, text and button label of the leave dialog; both branches
            /// make the same LeaveAsync call.
            /// </summary>
            public bool isOwner;

            /// <summary>
            /// Being async void, any exception other than the three filtered types escapes to the
            /// dispatcher rather than to a caller. Once the user confirms, the room's new invite
            /// replaces the one on session.Link, the project is marked dirty and the window is
            /// redrawn to show it.
            /// </summary>
            internal async void IssueNewCode()
            {
                if (view.window.ShowModernDialog("Новый код",
                        "Старый код перестанет работать: по нему больше никто не сможет присоединиться. Соавторы, которые уже в проекте, останутся.",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, "Выдать новый код", "Отмена") != MessageBoxResult.Yes)
                    return;
                try
                {
                    CollabReply reply = await CollabClient.NewInviteAsync(session.Link.RoomId, CancellationToken.None);
                    session.Link.Invite = reply.Invite;
                    view.window.MarkDirty(true);
                    view.Refresh();
                }
                catch (Exception error) when (error is CollabException or HttpRequestException or TaskCanceledException)
                {
                    // Server, network and cancellation errors all land here, and their raw message
                    // is passed through TranslateUi before it is shown.
                    view.status.Text = view.window.TranslateUi(error.Message, false);
                }
            }

            /// <summary>
            /// The confirmation text depends on isOwner, but the steps after it are the same for
            /// owner and co-author.
            /// </summary>
            internal async void Leave()
            {
                string body = isOwner
                    ? "Совместная копия на сервере будет удалена, соавторы перестанут получать изменения. У каждого останется его файл."
                    : "Вы перестанете получать изменения соавторов. Ваш файл останется у вас как обычный проект.";
                if (view.window.ShowModernDialog(isOwner ? "Закрыть совместную работу" : "Выйти из проекта", body,
                        MessageBoxButton.YesNo, MessageBoxImage.Question, isOwner ? "Закрыть" : "Выйти", "Отмена") != MessageBoxResult.Yes)
                    return;
                try
                {
                    // Capture runs first so the final sync works from what is in the editor now;
                    // leaving the room comes only after that sync.
                    view.window.CaptureCurrent();
                    await session.SyncAsync(CancellationToken.None);
                    await CollabClient.LeaveAsync(session.Link.RoomId, CancellationToken.None);
                }
                catch (Exception error) when (error is CollabException or HttpRequestException or TaskCanceledException)
                {
                    // A failed sync or leave still ends the session on this side.
                }
                // This teardown runs whether the sync and leave calls succeeded or were swallowed
                // above. _collabScene is cleared before StopCollab and the project's Collab is
                // removed before the read-only state is reapplied and the window redrawn.
                view.window._collabScene = null;
                view.window.StopCollab();
                view.window._project.Collab = null;
                view.window.SetCollabReadOnly();
                view.window.MarkDirty(true);
                view.Refresh();
            }
        }

        /// <summary>
        /// The share button is disabled for the whole request and re-enabled only on failure; on
        /// success the refreshed dashboard takes over.
        /// </summary>
        private sealed class ShareScope
        {
            public Button share;
            public CollabRoomScope dashboard;

            internal async void Share()
            {
                MainWindow window = dashboard.view.window;
                share.IsEnabled = false;
                dashboard.view.status.Text = window.TranslateUi("Шифруем и отправляем проект…", false);
                try
                {
                    window.CaptureCurrent();
                    // The current scene id may be null when no scene is open. The new session is
                    // then installed with WithUnfilteredScenes as its Mutate hook, the current
                    // scene is remembered, the typing time is reset to now and the timer is
                    // started.
                    CollabSession session = await CollabSession.ShareAsync(window._project, window._current?.Id, CancellationToken.None);
                    window._collab = session;
                    window._collab.Mutate = window.WithUnfilteredScenes;
                    window._collabScene = window._current?.Id;
                    window._collabTyped = DateTime.Now;
                    window.StartTimerOnly();
                    window.MarkDirty(true);
                    // Saved only when the project already has a file path; an unsaved project is
                    // just left marked dirty.
                    if (window._filePath is not null) window.SaveProject(false, true);
                    dashboard.view.status.Text = "";
                    dashboard.view.Refresh();
                }
                catch (Exception error) when (error is CollabException or HttpRequestException or TaskCanceledException)
                {
                    // The project's Collab is cleared so a failed share leaves no room link on it.
                    window._project.Collab = null;
                    // A CollabException shows the server's own message; network failures and
                    // cancellation get a fixed connection message instead.
                    dashboard.view.status.Text = error is CollabException
                        ? window.TranslateUi(error.Message, false)
                        : window.TranslateUi("Нет связи с sync.example. Проверьте интернет и попробуйте ещё раз.", false);
                    share.IsEnabled = true;
                }
            }
        }

        private sealed class MemberScope
        {
            public CollabMember member;
            public CollabRoomScope dashboard;
            /// <summary>
            /// A member holds a lock when the lock's User equals the member's Id.
            /// </summary>
            internal bool HoldsLock(CollabLock l) => l.User == member.Id;
        }

        private sealed class WritingScope
        {
            public CollabLock writing;
            public MemberScope memberScope;
            /// <summary>
            /// A scene is the one being written when its key from CollabEngine.SceneKey equals the
            /// lock's Key.
            /// </summary>
            internal bool IsWritingScene(SceneData s) => CollabEngine.SceneKey(s.Id) == writing.Key;
        }

        private sealed class RemovalScope
        {
            /// <summary>
            /// name is used only in the confirmation text, untranslated and placed before the
            /// translated remainder; id is what the server receives.
            /// </summary>
            public string name;
            public int id;
            public WritingScope writingScope;

            internal async void Remove()
            {
                CollabRoomScope dashboard = writingScope.memberScope.dashboard;
                MainWindow window = dashboard.view.window;
                if (window.ShowModernDialog("Убрать соавтора",
                        name + " " + window.TranslateUi("больше не увидит новые изменения. Его копия файла останется у него.", false),
                        MessageBoxButton.YesNo, MessageBoxImage.Question, "Убрать", "Отмена") != MessageBoxResult.Yes)
                    return;
                try
                {
                    await CollabClient.RemoveAsync(dashboard.session.Link.RoomId, id, CancellationToken.None);
                    // The room is synced before Refresh so the redraw uses state fetched after the
                    // removal.
                    await window.CollabSyncAsync();
                    dashboard.view.Refresh();
                }
                catch (Exception error) when (error is CollabException or HttpRequestException or TaskCanceledException)
                {
                    dashboard.view.status.Text = window.TranslateUi(error.Message, false);
                }
            }
        }

        private void CommandPalette_Click(object sender, RoutedEventArgs e) => ShowCommandPalette();

        // Ctrl+K: любое действие по словам названия, группы или клавиш; без запроса недавние идут первыми.
        private void ShowCommandPalette()
        {
            // One RoutedEventArgs instance is shared by every click-handler lambda below, each
            // called with this window as sender.
            var e = new RoutedEventArgs();
            // Each command is title, group, shortcut text and action. An empty shortcut shows no
            // key column. Titles are source strings translated only for display, and recent
            // commands are stored by the untranslated title.
            var palette = new CommandPaletteScope
            {
                main = this, window = NewToolWindow("Палитра команд", 620, 460),
                box = new TextBox { Height = 44, FontSize = 15, Padding = new Thickness(12, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center },
                listBox = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, Margin = new Thickness(0, 10, 0, 0) },
                commands =
                [
                    new("Новый проект", "Файл", "Ctrl+N", () => NewProject_Click(this, e)),
                    new("Открыть проект", "Файл", "Ctrl+O", () => OpenProject_Click(this, e)),
                    new("Сохранить", "Файл", "Ctrl+S", () => SaveProject()),
                    new("Сохранить как", "Файл", "Ctrl+Shift+S", () => SaveProject(true)),
                    new("Экспорт", "Файл", "Ctrl+E", () => OpenExchange(false)),
                    new("Импорт сценария", "Файл", "", () => OpenExchange(true)),
                    new("Экспорт в PDF", "Файл", "", () => ExportOne(".pdf", this)),
                    new("Предпросмотр", "Файл", "Ctrl+P", () => Preview_Click(this, e)),
                    new("Печать", "Файл", "", () => Print_Click(this, e)),
                    new("История версий", "Файл", "", () => History_Click(this, e)),
                    new("Поиск и замена", "Правка", "Ctrl+H", () => Navigate("Search")),
                    new("Новая сцена", "Сцены", "Ctrl+Enter", () => AddScene_Click(this, e)),
                    new("Перейти к сцене", "Сцены", "Ctrl+G", () => GoToScene_Click(this, e)),
                    new("Титульный лист", "Сценарий", "", () => TitlePage_Click(this, e)),
                    new("Автоформат сцены", "Сценарий", "Ctrl+Shift+F", () => SmartFormatScene_Click(this, e)),
                    new("Режим фокуса", "Фокус", "Ctrl+Shift+T", () => ApplyTypewriterMode(!_settings.Typewriter, true)),
                    new("Полный экран", "Фокус", "F11", () => SetEditorFullscreen(!_editorFullscreen)),
                    new("Медитация", "Фокус", "Ctrl+Shift+M", () => ShowMeditation()),
                    new("Заблокировать экран", "Защита", "Ctrl+Shift+L", LockScreenOrExplain),
                    new("Защита сценария", "Защита", "", ShowProtectionWindow),
                    new("Отчёт за рабочий день", "Отчёты", "Ctrl+Shift+R", ShowWorkdayReport),
                    new("Статистика CSV", "Отчёты", "", () => ExportStats_Click(this, e)),
                    new("Настройки", "ValvoLor", "", () => SettingsWorkspace()),
                    new("Горячие клавиши", "ValvoLor", "F1", () => SettingsWorkspace(true, -1)),
                    new("Советы", "ValvoLor", "", ShowTipsWindow),
                    new("Проверить обновления", "ValvoLor", "", CheckForUpdates),
                    new("О программе", "ValvoLor", "", () => About_Click(this, e)),
                ],
            };
            palette.window.ResizeMode = ResizeMode.NoResize;
            palette.box.TextChanged += palette.Box_TextChanged;
            palette.box.PreviewKeyDown += palette.Box_KeyDown;
            palette.listBox.MouseDoubleClick += palette.ListBox_MouseDoubleClick;
            DockPanel.SetDock(palette.box, Dock.Top);
            palette.card = new Border { Padding = new Thickness(16), Child = new DockPanel { Children = { palette.box, palette.listBox } } };
            palette.window.Content = palette.card;
            palette.window.Loaded += palette.Window_Loaded;
            palette.window.Deactivated += palette.Window_Deactivated;
            // Blocks until the palette closes; chosen is set only by Choose, so Escape,
            // deactivation or closing without a pick leave it null.
            palette.window.ShowDialog();
            if (palette.chosen is null) return;
            // Remove-then-insert keeps each title at most once and puts it at index 0. With eight
            // recents already stored, inserting a ninth makes Count 9 and the entry at index 8,
            // the oldest, is dropped.
            _recentCommands.Remove(palette.chosen.Title);
            _recentCommands.Insert(0, palette.chosen.Title);
            if (_recentCommands.Count > 8) _recentCommands.RemoveAt(8);
            // The action runs only after the palette window has closed, wrapped in RunSafely under
            // its title.
            palette.RunChosen();
        }

        private sealed class CommandPaletteScope
        {
            public TextBox box;
            public MainWindow main;
            public List<PaletteCommand> commands;
            public ListBox listBox;
            public PaletteCommand chosen;
            public Window window;
            public Border card;

            /// <summary>
            /// A command matches when every space-separated word occurs, case-insensitively, in its
            /// translated title, source title, translated group or shortcut; "ctrl s" matches both
            /// "Ctrl+S" and "Ctrl+Shift+S". A secret entry is placed ahead of the list when
            /// IsBrownieQuery accepts the text. With an empty query, recents sort by their recent
            /// index and all others get 100; OrderBy is stable, so with recents "Печать" then
            /// "Сохранить" those two come first and the rest keep declaration order. With a query,
            /// titles whose translation starts with the first word rise to the top. At most 60 rows
            /// are kept.
            /// </summary>
            internal void Refresh()
            {
                string[] words = box.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                List<PaletteCommand> matches = (IsBrownieQuery(box.Text)
                        ? new[] { new PaletteCommand("Испечь брауни", "Секрет", "", BakeBrownie) }
                        : Array.Empty<PaletteCommand>())
                    .Concat(commands.Where(c =>
                    {
                        string hay = (main.TranslateUi(c.Title, false) + " " + c.Title + " " + main.TranslateUi(c.Group, false) + " " + c.Keys).ToLowerInvariant();
                        return words.All(w => hay.Contains(w.ToLowerInvariant()));
                    }))
                    .OrderBy(c => words.Length == 0 ? (main._recentCommands.Contains(c.Title) ? main._recentCommands.IndexOf(c.Title) : 100) : 0)
                    .ThenBy(c => words.Length != 0 && main.TranslateUi(c.Title, false).StartsWith(words[0], StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
                    .Take(60).ToList();
                listBox.Items.Clear();
                foreach (PaletteCommand command in matches)
                {
                    // DockPanel fills with its last child, so the shortcut is added first and
                    // docked right, the group is docked left at a fixed 92 width, and the title
                    // added last takes the remaining space.
                    DockPanel row = new() { Margin = new Thickness(4, 2, 4, 2) };
                    if (command.Keys.Length > 0)
                    {
                        TextBlock keys = main.UiText(command.Keys, 11.5, true, false);
                        keys.FontFamily = new FontFamily("Consolas, Segoe UI");
                        keys.VerticalAlignment = VerticalAlignment.Center;
                        DockPanel.SetDock(keys, Dock.Right);
                        row.Children.Add(keys);
                    }
                    TextBlock group = main.UiText(main.TranslateUi(command.Group, false), 11.5, true, false);
                    group.Width = 92;
                    group.VerticalAlignment = VerticalAlignment.Center;
                    DockPanel.SetDock(group, Dock.Left);
                    row.Children.Add(group);
                    TextBlock title = main.UiText(main.TranslateUi(command.Title, false), 13.5, false, false);
                    title.VerticalAlignment = VerticalAlignment.Center;
                    row.Children.Add(title);
                    listBox.Items.Add(new ListBoxItem { Content = row, Tag = command, Padding = new Thickness(8, 7, 8, 7) });
                }
                // The first match is preselected so Enter runs it at once. An empty result gets a
                // disabled placeholder with no Tag, which Choose ignores.
                if (listBox.Items.Count > 0) listBox.SelectedIndex = 0;
                else listBox.Items.Add(new ListBoxItem { Content = main.UiText(main.TranslateUi("Ничего не нашлось", false), 13, true, false), IsEnabled = false, Padding = new Thickness(8) });
            }

            internal void BakeBrownie() => main.BakeBrownie();

            internal void Choose()
            {
                // Only items tagged with a PaletteCommand count; closing the window hands control
                // back to ShowCommandPalette, which then runs the choice.
                if (listBox.SelectedItem is ListBoxItem { Tag: PaletteCommand c })
                {
                    chosen = c;
                    window.Close();
                }
            }

            internal void Box_TextChanged(object sender, TextChangedEventArgs e) => Refresh();
            internal void Box_KeyDown(object sender, KeyEventArgs e)
            {
                int count = listBox.Items.Count;
                // Handled in PreviewKeyDown so arrows move the list selection instead of the text
                // caret. Selection wraps around: with 5 items Down from 4 gives (4+1)%5 = 0, and
                // Up from 0 gives (0-1+5)%5 = 4.
                if (e.Key == Key.Down && count > 0) { listBox.SelectedIndex = (listBox.SelectedIndex + 1) % count; listBox.ScrollIntoView(listBox.SelectedItem); e.Handled = true; }
                else if (e.Key == Key.Up && count > 0) { listBox.SelectedIndex = (listBox.SelectedIndex - 1 + count) % count; listBox.ScrollIntoView(listBox.SelectedItem); e.Handled = true; }
                else if (e.Key == Key.Enter) { Choose(); e.Handled = true; }
                else if (e.Key == Key.Escape) { window.Close(); e.Handled = true; }
            }

            internal void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Choose();
            // Closing (Enter, Esc) deactivates the window too: Close again inside it throws, so it waits until that close is over.
            internal void Window_Deactivated(object sender, EventArgs e) => window.Dispatcher.BeginInvoke(() => { if (window.IsVisible) window.Close(); });
            internal void Window_Loaded(object sender, RoutedEventArgs e)
            {
                // Refresh is called here because the box starts empty and TextChanged has not
                // fired, so without it the list would be blank until the first keystroke.
                Refresh(); box.Focus(); Keyboard.Focus(box); main.LocalizeUi(card);
            }

            /// <summary>
            /// Called only after ShowCommandPalette has checked that chosen is not null.
            /// </summary>
            internal void RunChosen() => main.RunSafely(chosen.Title, chosen.Run);
        }

        private sealed class DialogScope
        {
            public MainWindow main;
            /// <summary>
            /// Left at its default unless a button is clicked, so closing the dialog another way
            /// leaves the default value for the caller to read.
            /// </summary>
            public MessageBoxResult result;
            public Window window;
            public StackPanel buttons;

            /// <summary>
            /// A primary button is the default for Enter and gets the PrimaryButton style; others
            /// use the window's implicit Button style. isCancel marks the button as the Escape
            /// button.
            /// </summary>
            internal void AddButton(string label, MessageBoxResult value, bool primary = false, bool isCancel = false)
            {
                var button = new Button
                {
                    Content = label,
                    MinWidth = 104,
                    Height = 42,
                    Margin = new Thickness(8, 0, 0, 0),
                    IsDefault = primary,
                    IsCancel = isCancel,
                    Style = primary
                        ? (Style)main.FindResource("PrimaryButton")
                        : (Style)main.FindResource(typeof(Button))
                };
                // Setting DialogResult closes the modal window, after the clicked button's value
                // has been stored in result for the caller.
                button.Click += (_, _) => { result = value; window.DialogResult = true; };
                buttons.Children.Add(button);
            }
        }

        private sealed partial class ExportDialogScope
        {
            public MainWindow main;
            public ExportFormat chosen;
            /// <summary>
            /// One entry per format tile, holding the parts whose colours and borders SelectFormat
            /// restyles.
            /// </summary>
            public List<(ExportFormat format, Border border, Border glyphFrame, TextBlock glyph)> tiles;
            public Button primary;
            public Window window;
            public int pages;
            public TextBlock paper;
            public ProjectData pending;
            public StackPanel staged;
            public Border stagedCard;
            public WrapPanel actions;
            public System.Windows.Shapes.Rectangle dash;
            public bool? selected;
            public ScrollViewer importPane;
            public Grid exportPane;
            public Button importTab;
            public Button exportTab;
            public bool importing;
            public StackPanel exportList;
            public ProjectData layoutSnapshot;
            public TextBlock facts;
            public Action updateTabs;
            public Action updateStaged;
            public Action updatePaper;
            public Func<int> countPages;

            /// <summary>
            /// Builds a two-column button: a 30-wide column for the icon-font glyph and a stack of
            /// title and smaller hint beside it. No click handler is attached here.
            /// </summary>
            internal Button MakeActionButton(string glyph, string title, string hint)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                var glyphBlock = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 15,
                    VerticalAlignment = VerticalAlignment.Center
                };
                grid.Children.Add(glyphBlock);
                var stack = new StackPanel();
                stack.Children.Add(main.UiText(title, 13.5, false, true));
                stack.Children.Add(main.UiText(hint, 11, true, false));
                Grid.SetColumn(stack, 1); grid.Children.Add(stack);
                return new Button
                {
                    Content = grid,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(10, 9, 10, 9),
                    Margin = new Thickness(0, 0, 0, 6),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent
                };
            }

            /// <summary>
            /// Tiles are matched by reference, so only the exact ExportFormat instance stored in
            /// tiles is highlighted. The selected tile gets border 2 and padding 11, others border
            /// 1 and padding 12, so both measure 13 per side and the layout does not shift.
            /// Resource references are used so colours follow theme changes.
            /// </summary>
            internal void SelectFormat(ExportFormat format)
            {
                chosen = format;
                foreach (var entry in tiles)
                {
                    var match = ReferenceEquals(entry.format, format);
                    entry.border.SetResourceReference(Border.BorderBrushProperty, match ? "Accent" : "Line");
                    entry.border.BorderThickness = new Thickness(match ? 2 : 1);
                    entry.border.Padding = new Thickness(match ? 11 : 12);
                    entry.border.SetResourceReference(Border.BackgroundProperty, match ? "AccentSoft" : "Surface");
                    entry.glyphFrame.SetResourceReference(Border.BorderBrushProperty, match ? "Accent" : "InputBorder");
                    entry.glyph.SetResourceReference(TextBlock.ForegroundProperty, match ? "Accent" : "Muted");
                }
                // The primary button names the chosen format, for example "Экспорт в" plus the
                // format label and an ellipsis.
                primary.Content = main.TranslateUi("Экспорт в", false) + " " + format.Label + "…";
            }

            internal void OpenStats() => main.ExportStats_Click(main, new RoutedEventArgs());
            internal void OpenTitlePage() => main.TitlePage_Click(main, new RoutedEventArgs());
            internal void TitlePageOn_Click(object sender, RoutedEventArgs e) => main.SetExportTitlePage(true);
            internal void TitlePageOff_Click(object sender, RoutedEventArgs e) => main.SetExportTitlePage(false);
            /// <summary>
            /// For paper size A4 and 12 pages this gives "Формат страницы A4 · 12 стр. · " followed
            /// by ExportsLine; with pages at 0 the page segment is left out.
            /// </summary>
            internal string PaperLine() => main.TranslateUi("Формат страницы", false) + " " + main._project.PaperSize
                + (pages > 0 ? $" · {pages} " + main.TranslateUi("стр.", false) : "") + " · " + main.ExportsLine();
        }
    }
}
