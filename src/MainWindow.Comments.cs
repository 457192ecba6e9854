/*
 * Shows the comment thread of one publication and refreshes it. RunPublish awaits a posting task
 * and then calls ReloadComments. ReloadComments fetches Social.Comments for view.Id and rebuilds
 * root, so the list after a post always comes from the server.
 */
using System.Windows;
using System.Windows.Controls;
namespace ValvoLor;

// Комментарии к публикациям (Social.Comments): ветка, которую ничто не создаёт; вынесена из MainWindow.SettingsScopes.cs и не собирается.
public partial class MainWindow
{
    private sealed partial class CommentThread
    {
        public TextBlock status;
        public MainWindow owner;
        public SocialReply view;
        public TextBox addBox;
        public string typed;
        public StackPanel root;
        public Window window;
        public async void RunPublish(Func<Task> work)
        {
            if (status is not null) status.Text = owner.TranslateUi("Публикуем…");
            // An async void method has no caller that could catch its exceptions, so failures of
            // the post and of the reload are both caught here and shown in status.
            try { await work(); await ReloadComments(); if (status is not null) status.Text = ""; }
            catch (Exception ex) { if (status is not null) status.Text = owner.TranslateUi("Ошибка:") + " " + ex.Message; }
        }

        public async Task ReloadComments()
        {
            var comments = await Social.Comments(view.Id);
            // The list is cleared first so that each reload replaces the rows instead of adding to
            // them.
            root.Children.Clear();
            if (comments.Count == 0)
                root.Children.Add(owner.UiText(owner.TranslateUi("Ещё без комментариев. Начните разговор."), 12.5, muted: true));
            // Math.Min keeps a Created value shorter than 10 characters whole instead of throwing.
            // A longer value is cut to its first 10 characters.
            foreach (var c in comments)
                root.Children.Add(new Border
                {
                    Background = owner.ThemeBrush("Surface"), BorderBrush = owner.ThemeBrush("Line"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 7),
                    Child = new DockPanel
                    {
                        Children =
                        {
                            owner.ChipList(c.Mine && Social.NickIsFeatured ? Social.Nick : c.AuthorName, initial:
                                c.Mine ? ((Account.Current?.Display ?? Social.Nick) + " ✓") : c.AuthorName, rank: c.Rank, middle: Social.IsClan),
                            owner.UiText(c.Created[..Math.Min(10, c.Created.Length)], 11, muted: true, margin: new Thickness(10, 1, 0, 0)),
                        },
                    },
                });
        }
    }
}
