/*
 * Small helper classes hold the state and event handlers behind the settings window's controls,
 * and each one reaches the main window and its `_settings` through a `SettingsWindowScope`. A
 * typical handler writes a value into the owner's settings, reapplies appearance or localization
 * on the owner where that is needed, and then reports the change through `scope.Saved` with the
 * row's title. Search helpers match both the stored Russian text and its translation. Search hits
 * and page links clear the search box before switching pages. Numeric rows check their input,
 * revert bad values and show the allowed range in `scope.savedNote`.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace ValvoLor;

public partial class MainWindow : Window
{
    private sealed class AppearanceSection
    {
        /// <summary>
        /// Each theme tile is paired with the `DarkTheme` value it selects, and each accent ring
        /// with the accent key it selects.
        /// </summary>
        public List<(Border, bool)> tiles;
        public List<(Border, string)> accentRings;
        public ComboBox langBox;
        public SettingsWindowScope scope;
        public void RefreshThemeTiles()
        {
            // The tile whose flag equals the current `DarkTheme` gets the Accent brush and a
            // 2-unit border, and the others get Line at 1. Resource references let these brushes
            // follow later theme changes.
            foreach ((var b, bool dark) in tiles)
            {
                bool on = dark == scope.owner._settings.DarkTheme;
                b.SetResourceReference(Border.BorderBrushProperty, on ? "Accent" : "Line");
                b.BorderThickness = new Thickness(on ? 2 : 1);
            }
        }
        public void RefreshAccentRings()
        {
            // A stored "Teal" is matched against the ring key "Mint", so that ring still shows as
            // selected. The matching ring gets a 2-unit border and all others get 0, which hides
            // them.
            foreach ((var b, var key) in accentRings)
                b.BorderThickness = new Thickness(key == (scope.owner._settings.AccentColor == "Teal" ? "Mint" : scope.owner._settings.AccentColor) ? 2 : 0);
        }
        public void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 maps to "kk" and 2 to "en". Any other index, including -1 for no selection,
            // falls back to "ru".
            scope.owner._settings.UiLanguage = langBox.SelectedIndex == 1 ? "kk" : langBox.SelectedIndex == 2 ? "en" : "ru";
            // The language code becomes the window's `XmlLanguage`, and an unexpected code falls
            // back to ru-RU, the same as "ru".
            scope.owner.Language = System.Windows.Markup.XmlLanguage.GetLanguage(scope.owner._settings.UiLanguage switch { "kk" => "kk-KZ", "en" => "en-US", _ => "ru-RU" });
            // Both the main window and the separate settings window are re-localized before
            // visuals and the account button are refreshed.
            scope.owner.LocalizeUi(scope.owner);
            scope.owner.LocalizeUi(scope.window);
            scope.owner.RefreshVisuals();
            scope.owner.UpdateAccountButton();
            scope.Saved(null);
        }
    }

    private sealed class ThemeTileHandler
    {
        public bool isDark;
        public AppearanceSection section;
        public void OnTileClick(object? sender, MouseButtonEventArgs e)
        {
            // Clicking the tile for the theme already in use returns early, so nothing is
            // reapplied or reported.
            if (section.scope.owner._settings.DarkTheme == isDark) return;
            section.scope.owner._settings.DarkTheme = isDark;
            section.scope.owner.ApplyAppearance();
            section.scope.owner.RefreshVisuals();
            // After the new appearance is applied, the owner navigates to its current `_view`
            // again.
            section.scope.owner.Navigate(section.scope.owner._view);
            section.RefreshThemeTiles();
            section.scope.Saved("Тема");
        }
    }

    private sealed class AccentHandler
    {
        public string key;
        public AppearanceSection section;
        public void OnAccentClick(object? sender, MouseButtonEventArgs e)
        {
            // There is no early return here, so clicking the active accent applies and reports it
            // a second time.
            section.scope.owner._settings.AccentColor = key;
            section.scope.owner.ApplyAppearance();
            section.scope.owner.RefreshVisuals();
            section.scope.owner.Navigate(section.scope.owner._view);
            section.RefreshAccentRings();
            section.scope.Saved("Цвет акцента");
        }
    }

    private sealed class FocusChoices
    {
        /// <summary>
        /// `goals` and `lengths` are indexed by the chosen option's position, so their order must
        /// match the order of the options shown.
        /// </summary>
        public int[] goals;
        public int[] lengths;
        public SettingsWindowScope scope;
        public void SetFocusGoal(int i)
        {
            scope.owner._settings.FocusGoalWords = goals[i];
            // Only a goal change calls `UpdateFocusSession`; the meditation length below is just
            // stored.
            scope.owner.UpdateFocusSession(false);
        }
        public void SetMeditationLength(int i) => scope.owner._settings.MeditationMinutes = lengths[i];
    }

    private sealed class AuthorField
    {
        public TextBox authorBox;
        public SettingsWindowScope scope;
        public void OnAuthorLostFocus(object? sender, KeyboardFocusChangedEventArgs e)
        {
            // The comparison uses trimmed text, so adding or removing spaces around an unchanged
            // name does not save or report anything.
            if (authorBox.Text.Trim() != scope.owner._settings.DefaultAuthor)
            {
                scope.owner._settings.DefaultAuthor = authorBox.Text.Trim();
                scope.Saved("Автор по умолчанию");
            }
        }
    }

    private sealed class AccountSection
    {
        public ContentControl accountBody;
        public ContentControl cloudBody;
        public SettingsWindowScope scope;
        /// <summary>
        /// The section is built in one of three states: signed in, not signed in while some sign-in
        /// provider is enabled, or no provider enabled. In a `DockPanel` the last child added fills
        /// the remaining space, so docked items are added before the text they surround.
        /// </summary>
        public void Rebuild()
        {
            var acc = Account.Current;
            var body = new DockPanel();
            if (acc != null)
            {
                var avatar = scope.owner.AccountAvatar(acc, 40, scope.owner.AccountIsPro);
                avatar.Margin = new Thickness(0, 0, 14, 0);
                DockPanel.SetDock(avatar, System.Windows.Controls.Dock.Left);
                body.Children.Add(avatar);

                var signOut = new Button { Content = scope.owner.TranslateUi("Выйти"), Height = 36, MinWidth = 100, BorderThickness = new Thickness(1) };
                signOut.SetResourceReference(Control.BorderBrushProperty, "Line");
                signOut.Click += OnSignOut;
                DockPanel.SetDock(signOut, System.Windows.Controls.Dock.Right);
                body.Children.Add(signOut);

                var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var nameRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                nameRow.Children.Add(scope.owner.UiText(acc.Display, 14, bold: true));
                var pill = scope.owner.PlanPill(scope.owner.AccountIsPro);
                pill.Margin = new Thickness(8, 0, 0, 0);
                nameRow.Children.Add(pill);
                who.Children.Add(nameRow);
                // When `Email` is empty the " · " separator is dropped, leaving only the
                // translated phrase and `ProviderName`.
                who.Children.Add(scope.owner.UiText((acc.Email.Length > 0 ? acc.Email + " · " : "") + scope.owner.TranslateUi("вход через") + " " + acc.ProviderName,
                    12, muted: true));
                body.Children.Add(who);
            }
            else if (AuthConfig.AnyEnabled)
            {
                var signIn = new Button { Content = scope.owner.TranslateUi("Войти…"), Style = (Style)scope.owner.FindResource("PrimaryButton"), Height = 36, MinWidth = 120 };
                signIn.Click += OnSignIn;
                DockPanel.SetDock(signIn, System.Windows.Controls.Dock.Right);
                body.Children.Add(signIn);
                var hint = scope.owner.UiText("Вы не вошли. Войдите через Google или Apple — это нужно для ValvoLor Pro.", 12.5, muted: true);
                hint.TextWrapping = TextWrapping.Wrap;
                hint.VerticalAlignment = VerticalAlignment.Center;
                hint.Margin = new Thickness(0, 0, 14, 0);
                body.Children.Add(hint);
            }
            else
            {
                var note = scope.owner.UiText(
                    "Вход через Google и Apple появится, когда его подключат в этой сборке. Без аккаунта ValvoLor работает полностью.",
                    12.5, muted: true);
                note.TextWrapping = TextWrapping.Wrap;
                body.Children.Add(note);
            }
            accountBody.Content = body;
            // Content built before the window has loaded is not passed to `LocalizeUi` here.
            if (scope.window.IsLoaded) scope.owner.LocalizeUi(body);
            cloudBody.Content = scope.owner.CloudSettingsBlock();   // слой облака зависит от того, вошёл ли
            if (scope.window.IsLoaded) scope.owner.LocalizeUi(cloudBody);
        }
        public void OnSignOut(object? sender, RoutedEventArgs e)
        {
            scope.owner.SignOutAccount();
            // Rebuild reads `Account.Current` again, so the section reflects the state after
            // sign-out.
            Rebuild();
        }
        public void OnSignIn(object? sender, RoutedEventArgs e)
        {
            scope.owner.ShowSignIn(false, false, false);
            // Rebuild runs right after `ShowSignIn` returns and shows whatever `Account.Current`
            // holds at that moment.
            Rebuild();
        }
    }

    private sealed class PageLoader
    {
        /// <summary>
        /// `i` indexes `scope.pages`, the page this loader prepares.
        /// </summary>
        public int i;
        public SettingsWindowScope scope;
        public void Load()
        {
            // The dark theme tree is applied only when dark mode is on, and `RestoreFixedPaint`
            // runs in both cases.
            if (scope.owner._settings.DarkTheme) scope.owner.ApplyDarkThemeTree(scope.pages[i]);
            scope.RestoreFixedPaint();
        }
    }

    private sealed class AutoLockChoices
    {
        public int[] lockChoices;
        public SettingsWindowScope scope;
        public void SetAutoLock(int i)
        {
            // The index selects a value from `lockChoices`, so their order must match the order of
            // the options shown.
            scope.owner._settings.AutoLockMinutes = lockChoices[i];
        }
    }

    private sealed class SearchQuery
    {
        public string q;
        public SettingsWindowScope scope;
        /// <summary>
        /// A string matches if it contains the query, or its translation does, ignoring case under
        /// the current culture. For example, the query "тем" finds "Тема", and an English query can
        /// find the same row through its translated title.
        /// </summary>
        public bool Matches(string s) => s.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                    || scope.owner.TranslateUi(s).Contains(q, StringComparison.CurrentCultureIgnoreCase);
        public bool RowMatches(SettingRow r) => Matches(r.Title) || Matches(r.Description);
    }

    private sealed class SettingsSearchHit
    {
        public SettingRow r;
        public SearchQuery query;
        public void OnHitClick(object? sender, RoutedEventArgs e)
        {
            // The search box is cleared before the page is shown.
            query.scope.search.Text = "";
            query.scope.ShowPage(r.Page);
            r.Element.BringIntoView();
            // подсветка найденной строки: смена фона, которая плавно гаснет.
            var highlight = new SolidColorBrush((query.scope.owner.ThemeBrush("AccentSoft") as SolidColorBrush)?.Color ?? Colors.Transparent);
            // Only rows whose element is a `Panel` get the highlight. The brush copies the
            // AccentSoft colour, or Transparent if that resource is not a `SolidColorBrush`. Its
            // opacity fades from 1 to 0 over 1600 ms after a 400 ms delay, and the animation then
            // holds opacity 0.
            if (r.Element is Panel p) { p.Background = highlight; highlight.BeginAnimation(Brush.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(1600)) { BeginTime = TimeSpan.FromMilliseconds(400) }); }
        }
    }

    private sealed class PageLink
    {
        public int index;
        public SettingsWindowScope scope;
        public void OnClick(object? sender, RoutedEventArgs e)
        {
            scope.search.Text = "";
            scope.ShowPage(index);
        }
    }

    private sealed class CellHover
    {
        public Border cell;
        /// <summary>
        /// Enter uses a resource reference to Hover, while Leave sets Transparent directly, which
        /// replaces that reference.
        /// </summary>
        public void OnEnter(object? sender, MouseEventArgs e) => cell.SetResourceReference(Border.BackgroundProperty, "Hover");
        public void OnLeave(object? sender, MouseEventArgs e) => cell.Background = Brushes.Transparent;
    }

    private sealed class ToggleRow
    {
        public Action<bool> changed;
        public string rowTitle;
        public SettingsWindowScope scope;
        /// <summary>
        /// The setting is changed before `Saved` reports it, in both the checked and unchecked
        /// handlers.
        /// </summary>
        public void OnChecked(object? sender, RoutedEventArgs e)
        {
            changed(true);
            scope.Saved(rowTitle);
        }
        public void OnUnchecked(object? sender, RoutedEventArgs e)
        {
            changed(false);
            scope.Saved(rowTitle);
        }
    }

    private sealed class ChoiceRow
    {
        public ComboBox box;
        public Action<int> changed;
        public string rowTitle;
        public SettingsWindowScope scope;
        /// <summary>
        /// A `SelectedIndex` of -1, meaning the selection was cleared, is ignored and not reported.
        /// </summary>
        public void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (box.SelectedIndex >= 0) { changed(box.SelectedIndex); scope.Saved(rowTitle); } }
    }

    private sealed class NumberRow
    {
        public TextBox box;
        public double min;
        public double max;
        public double last;
        public string format;
        public string unit;
        public Action<double> changed;
        public string rowTitle;
        public SettingsWindowScope scope;
        public void Commit()
        {
            // Commas are turned into dots and the text is parsed with the invariant culture, so
            // "2,5" and "2.5" both give 2.5. NaN and infinities are rejected, and `min` and `max`
            // are themselves allowed.
            if (!double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                || !double.IsFinite(v) || v < min || v > max)
            {
                // Bad input restores the last accepted value. For example, with `min` 0.5, `max` 3
                // and `format` "0.0", the note reads the translated "Допустимо: 0.5–3.0" followed
                // by the translated unit, in the Danger colour.
                box.Text = last.ToString(format, CultureInfo.InvariantCulture);
                scope.savedNote.Text = scope.owner.TranslateUi("Допустимо") + $": {min.ToString(format, CultureInfo.InvariantCulture)}–{max.ToString(format, CultureInfo.InvariantCulture)} {scope.owner.TranslateUi(unit)}";
                scope.savedNote.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
                return;
            }
            // Any valid entry resets the note colour to Muted, even when the value has not
            // changed.
            scope.savedNote.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            // Values within 1e-9 of `last` count as unchanged, so re-entering the same number
            // neither calls `changed` nor reports a save.
            if (Math.Abs(v - last) < 1e-9) return;
            last = v;
            changed(v);
            scope.Saved(rowTitle);
        }
        public void OnLostFocus(object? sender, KeyboardFocusChangedEventArgs e) => Commit();
        public void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Enter commits at once and marks the key handled. Losing focus later commits again,
            // but an unchanged value stops at the check above.
            if (e.Key == Key.Enter) { Commit(); e.Handled = true; }
        }
    }
}
