/*
 * Backs the start hub and the plan card. It builds the action buttons, shows free-plan usage as a
 * meter, and shows the hint only when it fits. It also opens, filters and removes recent projects.
 * Removing a recent row, whether by deleting the file or only dropping it from the list, goes
 * through AnimateRemoval. That hands a HubRemoval to the collapse animation, and when the
 * animation finishes ForgetRecent updates the owner's settings, the local paths list and the
 * owner's recent-file view together. A successful open sets chosen and DialogResult on the hub
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValvoLor;

public partial class MainWindow : Window
{
    private sealed partial class ProCardScope
    {
        internal void AddButton(Button button)
        {
            // Leaves an 8-unit gap to the right of and below each button added to the card.
            button.Margin = new Thickness(0.0, 0.0, 8.0, 8.0);
            buttons.Children.Add(button);
        }

        internal void CloseAndSignIn()
        {
            // Closes the card window first, then asks the owner for the sign-in screen with all
            // three flags false.
            window.Close();
            owner.ShowSignIn(false, false, false);
        }
    }

    private sealed class PlanCheck
    {
        public Button button;

        public ProCardScope card;

        /// <summary>
        /// Disables the button while the check runs so repeated clicks cannot start overlapping
        /// refreshes. The status first shows translated progress text and is then replaced by the
        /// string RefreshPlanAsync returns.
        /// </summary>
        internal async void Run()
        {
            button.IsEnabled = false;
            card.status.Text = card.owner.TranslateUi("Проверяем тариф…", false);
            card.status.Visibility = Visibility.Visible;
            card.status.Text = await card.owner.RefreshPlanAsync(true, false);
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Holds the hub and path for one row so an animation's Completed event can forget the right
    /// entry after the row has collapsed.
    /// </summary>
    private sealed class HubRemoval
    {
        public HubScope hub;

        public string path;

        internal void Remove() => hub.ForgetRecent(path);

        internal void OnCollapsed(object? sender, EventArgs e) => Remove();
    }

    private sealed partial class HubScope
    {
        public MainWindow owner;

        public TextBlock planLine;

        public Grid meter;

        public Border fill;

        public Border hint;

        public Grid leftGrid;

        public DockPanel brand;

        public StackPanel hello;

        public StackPanel actions;

        /// <summary>
        /// Set to true only after OpenProject has loaded a project successfully.
        /// </summary>
        public bool chosen;

        public Window window;

        public string dataFolder;

        /// <summary>
        /// Local list of recent paths, kept in step with the settings list by ForgetRecent.
        /// </summary>
        public List<string> paths;

        public StackPanel recentStack;

        public TextBlock countText;

        public Border count;

        public TextBlock footer;

        public Button create;

        public Button demo;

        public ContentControl logoHost;

        public Grid shell;

        /// <summary>
        /// Primary buttons use the PrimaryButton style, white text, no border and a translucent
        /// dark badge. Other buttons bind to theme resources through SetResourceReference, so they
        /// follow later theme changes. Title and note pass through TranslateUi first.
        /// </summary>
        internal Button CreateActionButton(string glyph, string title, string note, bool primary)
        {
            TextBlock icon = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16.0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Border badge = new Border
            {
                Width = 38.0,
                Height = 38.0,
                CornerRadius = new CornerRadius(11.0)
            };
            badge.Child = icon;
            badge.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
            if (primary)
            {
                badge.Background = new SolidColorBrush(Color.FromArgb(42, 0, 0, 0));
                icon.Foreground = Brushes.White;
            }
            else
            {
                badge.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
                icon.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            }
            StackPanel texts = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            TextBlock titleText = new TextBlock
            {
                Text = owner.TranslateUi(title, false),
                FontSize = 14.0,
                FontWeight = FontWeights.SemiBold
            };
            TextBlock noteText = new TextBlock
            {
                Text = owner.TranslateUi(note, false),
                FontSize = 11.5,
                Margin = new Thickness(0.0, 1.0, 0.0, 0.0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            if (primary)
            {
                titleText.Foreground = Brushes.White;
                noteText.Foreground = new SolidColorBrush(Color.FromArgb(216, 255, 255, 255));
            }
            else
            {
                titleText.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
                noteText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            }
            texts.Children.Add(titleText);
            texts.Children.Add(noteText);
            DockPanel content = new DockPanel();
            // The DockPanel's last child fills the remaining space, so the texts take the width
            // beside the badge and a long note is trimmed with an ellipsis.
            DockPanel.SetDock(badge, Dock.Left);
            content.Children.Add(badge);
            content.Children.Add(texts);
            Button button = new Button
            {
                Content = content,
                Height = 56.0,
                Padding = new Thickness(12.0, 0.0, 12.0, 0.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 7.0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(primary ? 0 : 1)
            };
            if (primary)
            {
                button.Style = (Style)owner.FindResource("PrimaryButton");
            }
            else
            {
                button.SetResourceReference(Control.BackgroundProperty, "Surface");
                button.SetResourceReference(Control.BorderBrushProperty, "Line");
            }
            return button;
        }

        internal void UpdatePlan()
        {
            planLine.Text = owner.ProjectsLine();
            meter.Visibility = (Usage.IsPro ? Visibility.Collapsed : Visibility.Visible);
            // Free-plan share of a 3-project limit, clamped to 0–1. For example, 1 active project
            // gives 0.333 and a width of 84, while 5 projects clamp to 252. A nonzero share never
            // drops below 6 wide, and Pro hides the meter with zero fill.
            double share = (Usage.IsPro ? 0.0 : Math.Clamp((double)Usage.ActiveProjects / 3.0, 0.0, 1.0));
            fill.Width = Math.Max((share > 0.0) ? 6 : 0, 252.0 * share);
        }

        internal void OnPlanLineClick(object sender, MouseButtonEventArgs e)
        {
            owner.ShowPlanWindow();
        }

        internal void UpdateHintVisibility()
        {
            // The hint is made visible before measuring because a collapsed element measures to
            // zero size. Measuring at the left column's width with unbounded height gives its real
            // wrapped height.
            hint.Visibility = Visibility.Visible;
            hint.Measure(new Size(Math.Max(0.0, leftGrid.ActualWidth), double.PositiveInfinity));
            // Height already taken by the brand, the greeting including its margins, and the
            // actions. For example, with a 600-high grid, 480 used and a 100-high hint, the hint
            // stays visible; at 130 it collapses.
            double used = brand.ActualHeight + hello.ActualHeight + hello.Margin.Top + hello.Margin.Bottom + actions.ActualHeight;
            hint.Visibility = ((leftGrid.ActualHeight - used >= hint.DesiredSize.Height) ? Visibility.Visible : Visibility.Collapsed);
        }

        internal void OnLeftGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateHintVisibility();
        }

        internal bool OpenProject(string path)
        {
            try
            {
                // The project is read before the recovery data is deleted and the load starts, so
                // a read failure leaves the current state untouched.
                ProjectData project = owner.ReadProject(path);
                owner.DeleteRecovery();
                owner.LoadProject(project, path, false);
                owner._settings.Remember(path);
                owner.RefreshRecentFiles();
                chosen = true;
                window.DialogResult = true;
                return true;
            }
            catch (OperationCanceledException)
            {
                // A cancelled open returns false quietly, with no error dialog.
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and reported, and the hub stays open.
                Diagnostics.Log(ex);
                owner.ShowModernDialog("Ошибка открытия", "Не удалось открыть проект:\n" + ex.Message, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        internal bool IsProjectFile(string path)
        {
            // A path passes only if the file exists and has a non-blank name. It must not lie
            // under dataFolder or inside a ".backups" folder, and it must end in .valvolor or
            // .valvolorx, compared case-insensitively. A file named just ".valvolor" fails the
            // name check.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(path)))
            {
                return false;
            }
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return false;
            }
            // Any full path whose text begins with dataFolder is rejected.
            if (fullPath.StartsWith(dataFolder, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (fullPath.Contains(".backups" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // ".valvolor" does not match the end of ".valvolorx", so the second extension is
            // tested separately.
            if (!fullPath.EndsWith(".valvolor", StringComparison.OrdinalIgnoreCase))
            {
                return fullPath.EndsWith(".valvolorx", StringComparison.OrdinalIgnoreCase);
            }
            return true;
        }

        internal void ForgetRecent(string path)
        {
            // Removes every case-insensitive match, duplicates included. Matching is on the raw
            // string, not a normalised full path.
            owner._settings.RecentFiles.RemoveAll((string p) => p.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (string.Equals(owner._settings.LastFile, path, StringComparison.OrdinalIgnoreCase))
            {
                owner._settings.LastFile = null;
            }
            // Settings are saved before the local list and the owner's view are refreshed, so the
            // stored list already excludes the path.
            owner._settings.Save();
            paths.RemoveAll((string p) => p.Equals(path, StringComparison.OrdinalIgnoreCase));
            owner.RefreshRecentFiles();
        }

        internal void AnimateRemoval(FrameworkElement host, string path)
        {
            HubRemoval removal = new HubRemoval();
            removal.hub = this;
            removal.path = path;
            // With menu animations turned off, the row collapses and is forgotten at once.
            if (!SystemParameters.MenuAnimation)
            {
                host.Visibility = Visibility.Collapsed;
                removal.Remove();
                return;
            }
            // Hit testing is disabled so the fading row cannot be clicked. Its height is pinned to
            // the current value so the collapse starts from an explicit size.
            host.IsHitTestVisible = false;
            host.Height = host.ActualHeight;
            CubicEase ease = new CubicEase
            {
                EasingMode = EasingMode.EaseIn
            };
            DoubleAnimation collapse = new DoubleAnimation(host.ActualHeight, 0.0, TimeSpan.FromMilliseconds(240.0))
            {
                BeginTime = TimeSpan.FromMilliseconds(80.0)
            };
            collapse.EasingFunction = ease;
            // The entry is forgotten only when the height collapse completes, about 320 ms in. The
            // opacity fade ends at 160 ms, and the height and margin run together from 80 ms to
            // 320 ms.
            collapse.Completed += removal.OnCollapsed;
            host.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(160.0)));
            host.BeginAnimation(FrameworkElement.HeightProperty, collapse);
            host.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(host.Margin, default(Thickness), TimeSpan.FromMilliseconds(240.0))
            {
                BeginTime = TimeSpan.FromMilliseconds(80.0)
            });
        }

        internal void RemoveFromList(FrameworkElement host, string path)
        {
            // Drops the row from the list only; the file on disk is not touched.
            AnimateRemoval(host, path);
        }

        internal void DeleteProject(FrameworkElement host, string path)
        {
            // Deletion is refused when this file is the project currently open, compared by full
            // path and ignoring case.
            if (owner._filePath != null && string.Equals(Path.GetFullPath(owner._filePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            {
                owner.ShowModernDialog("Проект открыт", "Этот проект сейчас открыт в ValvoLor. Закройте его или откройте другой проект, затем удалите.", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            string name = Path.GetFileNameWithoutExtension(path);
            string backups = ProjectStorage.BackupDirectory(path);
            bool hasBackups = Directory.Exists(backups);
            string value = "«" + name + "»";
            // Yes sends the project to the Recycle Bin, together with its backup folder when one
            // exists. No only removes it from the list. Cancel does nothing.
            MessageBoxResult answer = owner.ShowModernDialog("Удалить проект?", value + " будет перемещён в Корзину" + ((!hasBackups) ? "" : " вместе с историей сохранений") + ". При необходимости его можно восстановить из Корзины.\n\n" + path, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, "Удалить в Корзину", "Только убрать из списка");
            if (answer == MessageBoxResult.Cancel)
            {
                return;
            }
            if (answer == MessageBoxResult.Yes && !RecycleBin.Send(hasBackups ? new string[2] { path, backups } : new string[1] { path }, out var error))
            {
                // A failed Recycle Bin move keeps the row and shows the error, or generic text
                // when the error is null.
                owner.ShowModernDialog("Не удалось удалить", (error ?? "Неизвестная ошибка.") + "\n\n" + path, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                AnimateRemoval(host, path);
            }
        }
    }
}
