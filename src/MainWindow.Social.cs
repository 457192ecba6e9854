using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValvoLor
{
    // Личные диалоги с друзьями — окраска ответа по полю Mine.
    public partial class MainWindow
    {
        /// <summary>
        /// Opens one chat window per friend: a second call for the same friendId brings the
        /// existing window to the front instead of opening another.
        /// </summary>
        void StartFriendChat(int friendId, string name)
        {
            if (_dmWindows.ContainsKey(friendId))
            {
                _dmWindows[friendId].Activate();
                return;
            }
            var list = new StackPanel();
            // Highest message id shown so far. HistoryAsync receives it so the server only needs
            // to send newer messages.
            long lastId = 0;
            // Guards against overlapping reloads from the 3-second timer, from sending and from
            // loading. A reload that finds it set is skipped, not queued.
            bool busy = false;
            // The controls are declared null here and created further down, because the local
            // functions capture them before they exist.
            Window window = null;
            ScrollViewer scroll = null;
            TextBlock status = null;
            TextBox input = null;

            void AddMessage(FriendMessage m)
            {
                var bubble = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(11, 7, 11, 7),
                    MaxWidth = 320,
                    Margin = new Thickness(0, 3, 0, 3),
                    HorizontalAlignment = m.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left
                };
                bubble.SetResourceReference(Border.BackgroundProperty, m.Mine ? "AccentSoft" : "Surface");
                var stack = new StackPanel();
                // Текст выделяется мышью — копировать фразу без посредников.
                var msgText = UiText(m.Body, 13.5);
                msgText.Cursor = Cursors.IBeam;
                stack.Children.Add(msgText);
                stack.Children.Add(new TextBlock
                {
                    Text = TimeText(m.At),
                    FontSize = 10.5,
                    Opacity = 0.6,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = ThemeBrush("PrimaryText")
                });
                bubble.Child = stack;
                list.Children.Add(bubble);
                // Max, not assignment, so a message that arrives out of order never moves the
                // cursor backwards.
                lastId = Math.Max(lastId, m.Id);
            }

            async Task Reload()
            {
                // No reload before the window is loaded; the Loaded handler does the first one.
                if (busy || !window.IsLoaded) return;
                busy = true;
                try
                {
                    var reply = await SocialClient.HistoryAsync(friendId, lastId);
                    // Measured before the new bubbles are added. Being within 24 px of the bottom
                    // counts as "at the end", so the view follows new messages only if the reader
                    // was already at the bottom.
                    var atEnd = scroll.VerticalOffset >= scroll.ScrollableHeight - 24;
                    // Drops anything at or below lastId, so a message the server repeats is not
                    // shown twice.
                    foreach (var m in reply.Messages.Where(m => m.Id > lastId)) AddMessage(m);
                    if (reply.Messages.Count > 0 && atEnd) scroll.ScrollToEnd();
                    status.Text = "";
                    // Переписка прочитана — индикатор непрочитанного обновляется.
                    _ = SocialPollAsync();
                }
                catch (Exception x) when (SocialNetworkError(x)) { status.Text = TranslateUi(SocialError(x)); }
                finally { busy = false; }
            }

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += async (_, _) => await Reload();

            async void Send()
            {
                var text = input.Text.Trim();
                if (text.Length == 0) return;
                // Disabled during the send so Enter cannot post the same text twice.
                input.IsEnabled = false;
                try
                {
                    await SocialClient.SendAsync(friendId, text);
                    // Cleared only after the server accepted the message; on a network error the
                    // text stays for another try.
                    input.Text = "";
                    // Clears the guard so this reload is not skipped when a timer reload is still
                    // in flight, and the sent message shows at once.
                    busy = false;
                    await Reload();
                    scroll.ScrollToEnd();
                }
                catch (Exception x) when (SocialNetworkError(x)) { status.Text = TranslateUi(SocialError(x)); }
                finally { input.IsEnabled = true; input.Focus(); }
            }

            window = NewToolWindow(TranslateUi("Диалог с") + " " + name, 440, 600);
            list.Margin = new Thickness(18, 14, 18, 8);
            scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            status = UiText("", 12, true);
            status.Margin = new Thickness(18, 0, 18, 10);
            input = new TextBox { TextWrapping = TextWrapping.Wrap, MaxLength = 2000, MinHeight = 36, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(18, 6, 18, 6) };
            var root = new DockPanel();
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);
            DockPanel.SetDock(input, Dock.Bottom);
            root.Children.Add(input);
            root.Children.Add(scroll);
            window.Content = root;
            // Plain Enter sends and is marked handled so the TextBox never sees it. With Ctrl
            // held, the key is left to the TextBox.
            input.KeyDown += (s, e) => { if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == 0) { e.Handled = true; Send(); } };
            // The timer starts only after the first load, so polling never runs ahead of the
            // initial history.
            window.Loaded += async (_, _) =>
            {
                await Reload();
                scroll.ScrollToEnd();
                input.Focus();
                timer.Start();
            };
            // Stops polling, frees the slot so the next StartFriendChat opens a fresh window, and
            // polls once to refresh the unread badge.
            window.Closed += (_, _) => { timer.Stop(); _dmWindows.Remove(friendId); _ = SocialPollAsync(); };
            // Registered before Show so a repeated call during opening finds this window.
            _dmWindows[friendId] = window;
            window.Show();
        }

        SocialReply? _social;     // the last overview of social.php

        void Friends_Click(object sender, RoutedEventArgs e) => ShowFriendsWindow();

        // Once signed in, the friends overview is polled: requests, project invites and unread messages for the badge.
        void EnsureSocialPolling()
        {
            // On sign-out the cached overview is dropped and the public key is marked unpublished,
            // so it is sent again after the next sign-in.
            if (!Account.SignedIn) { _socialTimer?.Stop(); _social = null; _prekeyPublished = false; return; }
            if (_socialTimer == null)
            {
                _socialTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(30) };
                _socialTimer.Tick += (_, _) => _ = SocialPollAsync();
            }
            // Already running: starting again would add nothing and fire an extra poll.
            if (_socialTimer.IsEnabled) return;
            _socialTimer.Start();
            _ = SocialPollAsync();
        }

        async Task SocialPollAsync()
        {
            // Overlapping polls are skipped, not queued; the next tick catches up.
            if (_socialBusy || !Account.SignedIn) return;
            _socialBusy = true;
            try
            {
                // The key that opens sealed project invites stays on this computer; the server gets its public half.
                _identity ??= SocialIdentity.LoadOrCreate(System.IO.Path.Combine(UserSettings.DataFolder, "social.key"));
                // Published once per sign-in. The flag is set only after the call succeeds, so a
                // failed upload is retried on the next poll.
                if (!_prekeyPublished)
                {
                    await SocialClient.PrekeyPutAsync(_identity.PublicKey, CancellationToken.None);
                    _prekeyPublished = true;
                }
                _social = await SocialClient.OverviewAsync(CancellationToken.None);
                _socialUnread = _social.Friends.Sum(f => f.Unread);
                _socialInvites = _social.Invites.Count;
                _socialRequests = _social.Incoming.Count;
                var count = _socialUnread + _socialInvites + _socialRequests;
                // The menu badge adds up unread messages, pending invites and incoming requests,
                // e.g. 2 + 1 + 0 shows "(3)".
                if (FriendsMenuItem != null) FriendsMenuItem.Header = TranslateUi("Друзья и сообщения…") + (count > 0 ? " (" + count + ")" : "");
                // Re-renders the friends window only while it is open; the window clears this
                // delegate when it closes.
                _friendsRefresh?.Invoke();
            }
            catch (Exception x) when (SocialNetworkError(x)) { }
            finally { _socialBusy = false; }
        }

        // Friends: own code, adding by code or e-mail, requests, sealed project invites, and a chat with each friend.
        void ShowFriendsWindow()
        {
            if (!Account.SignedIn) { ShowSignIn(false); return; }
            if (_friendsWindow != null) { _friendsWindow.Activate(); return; }
            var window = NewToolWindow("Друзья", 560, 640);
            _friendsWindow = window;
            var list = new StackPanel { Margin = new Thickness(28, 26, 28, 24) };
            window.Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var status = UiText("", 12.5, true);
            status.TextWrapping = TextWrapping.Wrap;
            status.Margin = new Thickness(0, 12, 0, 0);
            // None: calls already started keep running after the window closes.
            var ct = CancellationToken.None;

            // Every button: the call, then a fresh overview; a refusal or no network shows under the list.
            Button Small(string text, Func<Task> action, bool primary = false)
            {
                // Clears the old message, runs the action, then polls. The poll re-renders the
                // list through _friendsRefresh.
                var button = UiButton(TranslateUi(text), async () =>
                {
                    status.Text = "";
                    try { await action(); await SocialPollAsync(); }
                    catch (Exception x) when (SocialNetworkError(x)) { status.Text = TranslateUi(SocialError(x)); }
                }, primary);
                button.Margin = new Thickness(8, 0, 0, 0);
                return button;
            }
            void Row(string text, string note, params Button[] buttons)
            {
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                // Right-docked children stack from the right edge, so adding them in reverse keeps
                // the buttons in the order they were passed.
                foreach (var button in buttons.Reverse()) { DockPanel.SetDock(button, Dock.Right); row.Children.Add(button); }
                var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                texts.Children.Add(UiText(text, 13.5, false, true));
                if (note.Length > 0) texts.Children.Add(UiText(note, 12, true));
                row.Children.Add(texts);
                list.Children.Add(row);
            }
            void Section(string title)
            {
                var head = UiText(TranslateUi(title), 14, false, true);
                head.Margin = new Thickness(0, 18, 0, 2);
                list.Children.Add(head);
            }
            var add = new TextBox { Height = 36, Padding = new Thickness(8, 6, 8, 6), Tag = TranslateUi("Код друга или e-mail") };
            // The add row is built once, outside Render, so text typed into it survives every
            // re-render.
            var addRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var addButton = Small("Добавить", async () =>
            {
                var value = add.Text.Trim();
                if (value.Length == 0) return;
                await SocialClient.AddAsync(value.Contains('@') ? "email" : "code", value, ct);
                add.Text = "";
                status.Text = TranslateUi("Запрос отправлен.");
            }, true);
            DockPanel.SetDock(addButton, Dock.Right);
            addRow.Children.Add(addButton);
            // Added last, so the text box fills whatever width the button leaves.
            addRow.Children.Add(add);

            void Render()
            {
                list.Children.Clear();
                list.Children.Add(UiText(TranslateUi("Друзья"), 24, false, true));
                // Local snapshot: the closures below keep using this overview even if a poll
                // replaces _social meanwhile.
                var overview = _social;
                // Before the first poll there is no overview yet. The status line is still added
                // so errors stay visible.
                if (overview == null) { list.Children.Add(UiText(TranslateUi("Загружаем…"), 13, true)); list.Children.Add(status); return; }
                Row(TranslateUi("Ваш код:") + " " + overview.Code, TranslateUi("Передайте его другу — он добавит вас по нему."),
                    Small("Скопировать", () => { Clipboard.SetText(overview.Code ?? ""); return Task.CompletedTask; }),
                    Small("Новый код", () => SocialClient.NewCodeAsync(ct)));
                list.Children.Add(addRow);
                if (overview.Invites.Count > 0) Section("Приглашения в проекты");
                foreach (var invite in overview.Invites)
                {
                    var id = invite.Id;
                    InvitePayload? payload = null;
                    // Null if there is no identity, Open returns nothing, or the JSON does not
                    // parse; such an invite only gets a button to remove it.
                    try { payload = _identity?.Open(invite.Room, invite.Blob) is { } json ? JsonSerializer.Deserialize<InvitePayload>(json) : null; }
                    catch (JsonException) { }
                    if (payload == null) { Row(invite.Name, TranslateUi("Приглашение не открывается на этом компьютере."), Small("Убрать", () => SocialClient.InviteDoneAsync(id, ct))); continue; }
                    var code = payload.Code;
                    // An empty sender name in the payload falls back to the name on the invite.
                    Row("«" + payload.Title + "»", (payload.From.Length > 0 ? payload.From : invite.Name) + " " + TranslateUi("приглашает в проект"),
                        Small("Присоединиться", async () => { await SocialClient.InviteDoneAsync(id, ct); window.Close(); ShowJoinWindow(code); }, true),
                        Small("Отклонить", () => SocialClient.InviteDoneAsync(id, ct)));
                }
                if (overview.Incoming.Count > 0) Section("Хотят добавить вас в друзья");
                foreach (var request in overview.Incoming)
                {
                    var id = request.Id;
                    Row(request.Name, "", Small("Принять", () => SocialClient.AcceptAsync(id, ct), true), Small("Отклонить", () => SocialClient.DeclineAsync(id, ct)));
                }
                if (overview.Outgoing.Count > 0) Section("Ждут ответа");
                foreach (var request in overview.Outgoing)
                {
                    var id = request.Id;
                    Row(request.Name, "", Small("Отменить", () => SocialClient.CancelAsync(id, ct)));
                }
                Section("Друзья");
                if (overview.Friends.Count == 0) list.Children.Add(UiText(TranslateUi("Пока никого. Добавьте друга по его коду."), 13, true));
                foreach (var friend in overview.Friends)
                {
                    var id = friend.Id;
                    var name = friend.Name;
                    // Friends with unread messages get the primary button and the count in its
                    // label.
                    var write = Small("Написать", () => { StartFriendChat(id, name); return Task.CompletedTask; }, friend.Unread > 0);
                    if (friend.Unread > 0) write.Content = TranslateUi("Написать") + " · " + friend.Unread;
                    var buttons = new List<Button> { write };
                    // Inviting is offered only while a collaboration is active, since it sends the
                    // current collaboration link.
                    if (CollabActive)
                        buttons.Add(Small("Пригласить в проект", async () =>
                        {
                            await SocialClient.InviteFriendAsync(id, _collab!.Link, _project.Title, Account.Current?.Display ?? "", ct);
                            status.Text = TranslateUi("Приглашение отправлено.");
                        }));
                    // Choosing "Отмена" returns a completed task, so nothing is removed but the
                    // overview is still refreshed.
                    buttons.Add(Small("Удалить", () => ShowModernDialog("Удалить из друзей", TranslateUi("Удалить из друзей") + " " + name + "?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, "Удалить", "Отмена") == MessageBoxResult.Yes ? SocialClient.RemoveAsync(id, ct) : Task.CompletedTask));
                    Row(name, TranslateUi(friend.Online ? "в сети" : "не в сети"), buttons.ToArray());
                }
                list.Children.Add(status);
            }

            // Set before the first Render so a poll finishing early already redraws this window.
            _friendsRefresh = Render;
            window.Closed += (_, _) => { _friendsWindow = null; _friendsRefresh = null; };
            Render();
            // The first Render may show cached data; this poll brings it up to date once the
            // window is shown.
            window.Loaded += (_, _) => _ = SocialPollAsync();
            window.Show();
        }
    }
}
