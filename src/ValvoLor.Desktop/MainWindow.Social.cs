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
        void StartFriendChat(int friendId, string name)
        {
            if (_dmWindows.ContainsKey(friendId))
            {
                _dmWindows[friendId].Activate();
                return;
            }
            var list = new StackPanel();
            long lastId = 0;
            bool busy = false;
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
                lastId = Math.Max(lastId, m.Id);
            }

            async Task Reload()
            {
                if (busy || !window.IsLoaded) return;
                busy = true;
                try
                {
                    var reply = await SocialClient.HistoryAsync(friendId, lastId);
                    var atEnd = scroll.VerticalOffset >= scroll.ScrollableHeight - 24;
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
                input.IsEnabled = false;
                try
                {
                    await SocialClient.SendAsync(friendId, text);
                    input.Text = "";
                    busy = false;
                    await Reload();
                    scroll.ScrollToEnd();
                }
                catch (Exception x) when (SocialNetworkError(x)) { status.Text = TranslateUi(SocialError(x)); }
                finally { input.IsEnabled = true; input.Focus(); }
            }

            window = Frame(148, BuildFriendFrameTitle(name));
            _ = LoadXamlContent(window, "Dialogs/Workspace/FriendChat/FriendChatDialog.xaml", Tag("FriendChatDialog"));
            var root = (FrameworkElement)window.Content;
            root.FindName("Title").CheckedCast<TextBlock>().Text = TranslateUi("Диалог с") + " " + FriendName(friendId, name);
            scroll = root.FindName("Scroll").CheckedCast<ScrollViewer>();
            list = root.FindName("List").CheckedCast<StackPanel>();
            status = root.FindName("Status").CheckedCast<TextBlock>();
            input = root.FindName("Input").CheckedCast<TextBox>();
            input.KeyDown += (s, e) => { if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == 0) { e.Handled = true; Send(); } };
            window.Loaded += async (_, _) =>
            {
                await Reload();
                scroll.ScrollToEnd();
                input.Focus();
                timer.Start();
            };
            window.Closed += (_, _) => { timer.Stop(); _dmWindows.Remove(friendId); _ = SocialPollAsync(); };
            _dmWindows[friendId] = window;
        }
    }
}
