/*
 * Builds the account-related parts of the main window in code: the browser sign-in dialog, the
 * round avatar with its plan badge, the FREE/PRO pill, the cloud block in settings, and the "Мой
 * аккаунт" window with its card and button helpers. The account window is held in _accountWindow
 * and _accountList, so only one is shown at a time and later refreshes can tell whether it is
 * still open. ShowAccountWindow opens it and starts LoadAccountProfileAsync, which fetches
 * profile, cloud space and AI usage, copies server changes into the saved sign-in, and redraws the
 * page if it is still visible. Avatar changes reach the account button and the open page through a
 * single AvatarStore.Changed subscription that is marshalled to the UI thread. Pro styling
 * everywhere follows AccountIsPro, which needs both a signed-in account and Usage.IsPro.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ValvoLor;

public partial class MainWindow
{
    // ----------------------------------------------------- Общий экран входа

    /// <summary>
    /// Единый экран входа — и при первом запуске, и когда войти нужно заново. Вход идёт через браузер.
    /// </summary>
    private void ShowSignIn(bool firstRun, bool preview = false, bool again = false)
    {
        // The sign-in window has a fixed size because its layout is a fixed grid.
        var window = NewToolWindow("Вход в ValvoLor", 560, 600);
        window.ResizeMode = ResizeMode.NoResize;
        // Row 0 takes all the remaining height and centers the body vertically, and row 1 sizes to
        // fit the footer, so the footer stays at the bottom whatever the body holds.
        var content = new Grid { Margin = new Thickness(40, 34, 40, 26) };
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(body);
        var foot = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetRow(foot, 1); content.Children.Add(foot);
        window.Content = content;
        // Google/Apple в браузере, затем регистрация на сервере (SignInDialog.LogIn → CloudAccount.RegisterAsync):
        // без подписанной сервером лицензии вход не сохраняет сессию, тариф остаётся бесплатным.
        var dialog = new SignInDialog { owner = this, body = body, foot = foot, window = window, firstRun = firstRun, preview = preview, again = again };
        // Handlers must be attached before ShowDialog, because ShowDialog raises Loaded and does
        // not return until the window is closed.
        window.Loaded += dialog.Window_Loaded;
        window.Closed += dialog.Window_Closed;   // закрыл, пока вход ещё идёт, — не оставляем поток слушать порт
        // The window is modal, so ShowSignIn returns only after the window closes, whether or not
        // the sign-in succeeded.
        window.ShowDialog();
    }

    // -------------------------------------------------------------------------------------- Аккаунт

    /// <summary>
    /// Есть ли Pro у вошедшего пользователя. Без входа Free и Pro не бывает.
    /// </summary>
    private bool AccountIsPro => Account.SignedIn && Usage.IsPro;

    /// <summary>Фиолетово-розовый градиент бейджа PRO.</summary>
    private static LinearGradientBrush ProGradient(double angle = 1.0)
    {
        // The end point (1, angle) sets the direction of the gradient: the default of 1 gives a
        // diagonal for the round avatar, and 0 gives a horizontal gradient for the pill and the
        // cloud meter.
        var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, angle) };
        gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x5B, 0x5B, 0xD6), 0.0));
        gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x9B, 0x4D, 0xE0), 0.55));
        gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0xE4, 0x5C, 0x8A), 1.0));
        // Freezing makes the brush immutable, so each caller gets its own finished brush that can
        // be shared freely.
        gradient.Freeze();
        return gradient;
    }

    /// <summary>
    /// Кружок с фото, а без него — с первой буквой; значок справа снизу, золотой для Pro.
    /// </summary>
    private FrameworkElement AccountAvatar(AccountInfo account, double size, bool pro)
    {
        // The outer grid is 18% larger than the circle, which leaves room for the badge to hang
        // past the circle's bottom-right edge. For example, size 40 gives a 47.2 by 47.2 grid.
        var avatar = new Grid { Width = size + size * 0.18, Height = size + size * 0.18 };

        // The circle is pinned to the top-left and the badge to the bottom-right of the same grid,
        // so the two overlap only at the corner.
        var circle = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
                                  HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        var letter = new TextBlock { Text = account.Initial, FontSize = size * 0.45, FontWeight = FontWeights.SemiBold,
                                     HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The Pro look uses fixed brushes and a purple glow. The free look uses theme resource
        // references, so it follows a theme change without being rebuilt.
        if (pro)
        {
            circle.Background = ProGradient();
            circle.BorderBrush = Gold;
            // The border grows with the circle but never gets thinner than 1.5. For example, size
            // 40 gives 2.5 and size 16 gives 1.5.
            circle.BorderThickness = new Thickness(Math.Max(1.5, size / 16));
            circle.Effect = new DropShadowEffect
            {
                BlurRadius = size / 3, ShadowDepth = 0, Opacity = 0.45, Color = Color.FromRgb(0x9B, 0x4D, 0xE0),
            };
            letter.Foreground = Brushes.White;
        }
        else
        {
            // SetResourceReference binds the brush dynamically to the "Surface" theme key instead
            // of copying its current value.
            circle.SetResourceReference(Border.BackgroundProperty, "Surface");
            circle.SetResourceReference(Border.BorderBrushProperty, "Line");
            circle.BorderThickness = new Thickness(Math.Max(1.2, size / 20));
            letter.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        }

        // The photo must fit inside the border, so its size is the circle size minus both border
        // widths, with a floor of 8. For example, a Pro circle of 40 with a 2.5 border gives 35.
        var photo = AvatarPhoto(account, Math.Max(8, size - circle.BorderThickness.Left * 2));
        if (photo is not null)
        {
            photo.HorizontalAlignment = HorizontalAlignment.Center; photo.VerticalAlignment = VerticalAlignment.Center;
            var disc = new Grid();
            disc.Children.Add(letter);   // буква остаётся подложкой до того, как подгрузится фото
            disc.Children.Add(photo);
            circle.Child = disc;
        }
        else circle.Child = letter;
        avatar.Children.Add(circle);

        // The badge is 46% of the circle but at least 11 wide. For example, size 40 gives 18.4.
        var badgeSize = Math.Max(11, size * 0.46);
        var badge = new Border { Width = badgeSize, Height = badgeSize, CornerRadius = new CornerRadius(badgeSize / 2),
                                 HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                                 BorderThickness = new Thickness(Math.Max(1.5, badgeSize / 8)) };
        // Обводка в цвет фона окна — так бейдж «выходит» из кружка.
        badge.SetResourceReference(Border.BorderBrushProperty, "SurfaceAlt");
        // The glyph depends on the plan, and the font list falls back to Segoe MDL2 Assets when
        // Segoe Fluent Icons is not installed.
        var crown = new TextBlock {
            Text = pro ? "\uE735" : "\uE734", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = badgeSize * 0.52, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The Pro badge uses the shared Gold brush with a dark brown glyph. The free badge uses
        // the "Line" and "Muted" theme keys, like the free circle.
        if (pro) { badge.Background = Gold; crown.Foreground = Frozen(Color.FromRgb(0x5A, 0x34, 0x00)); }
        else { badge.SetResourceReference(Border.BackgroundProperty, "Line"); crown.SetResourceReference(TextBlock.ForegroundProperty, "Muted"); }
        badge.Child = crown;
        avatar.Children.Add(badge);
        return avatar;
    }

    /// <summary>Плашка FREE/PRO: градиент и белые буквы для Pro, а у бесплатного — рамка.</summary>
    private Border PlanPill(bool pro)
    {
        var label = new TextBlock { Text = pro ? "PRO" : "FREE", FontSize = 10.5, FontWeight = FontWeights.Bold };
        var pill = new Border { Child = label, CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 1, 8, 2),
                                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        // The Pro pill has a horizontal gradient and no border. The free pill has only a one-pixel
        // "Line" border and muted text.
        if (pro) { pill.Background = ProGradient(0); label.Foreground = Brushes.White; }
        else
        {
            pill.BorderThickness = new Thickness(1);
            pill.SetResourceReference(Border.BorderBrushProperty, "Line");
            label.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        }
        return pill;
    }

    /// <summary>После входа поднимаем облако сами — иначе узнавали бы о нём только на странице аккаунта.</summary>
    private void CloudOnSignIn()
    {
        var account = Account.Current;
        // An empty _cloudSignedFor means nobody is signed in. Resetting it on sign-out makes the
        // next sign-in count as a first sign-in again.
        if (account is null) { _cloudSignedFor = ""; return; }

        // Provider and subject together identify the account, so signing in to a different account
        // also starts the cloud again.
        var key = account.Provider + ":" + account.Subject;
        if (key == _cloudSignedFor) return;          // вход не менялся — облако уже поднято
        // This is a first sign-in only when no account was active before and no project is being
        // loaded. While loading, the open file is not uploaded.
        var first = _cloudSignedFor.Length == 0 && !_loading;
        _cloudSignedFor = key;

        // При первом входе сразу выкладываем открытый сохранённый проект.
        if (first && _filePath is not null && !_dirty)
            QueueCloudUpload(_filePath);
    }

    /// <summary>
    /// With no space data the line reads just "Облако". Otherwise the used space and the quota are
    /// appended, for example "Облако · 12 МБ из 50 МБ", in the form CloudSize produces.
    /// </summary>
    private string CloudLine(CloudDrive.Space? space)
        => space is null ? TranslateUi("Облако", false)
                         : TranslateUi("Облако", false) + " · " + CloudSize(space.Used) + " " + TranslateUi("из", false) + " " + CloudSize(space.Quota);

    // --------------------------------------------------------- Настройки → Облако

    /// <summary>
    /// Блок облака в настройках: занятое место, шкала и автосохранение копий. Без входа — одна подсказка.
    /// </summary>
    private FrameworkElement CloudSettingsBlock()
    {
        var block = new StackPanel();
        // Without an account, the block holds only a single wrapped hint and none of the controls
        // below.
        if (!Account.SignedIn)
        {
            var line = UiText("Облако работает с аккаунтом ValvoLor: войдите через Google или Apple. Бесплатно — 50 МБ, в Pro — 500 МБ.", 12.5, muted: true);
            line.TextWrapping = TextWrapping.Wrap; block.Children.Add(line);
            return block;
        }

        // The panel keeps references to the usage label, meter, fill bar and checkbox. Its
        // handlers update these controls after the block is on screen.
        var panel = new CloudPanel { owner = this };
        var head = new DockPanel();
        var open = UiButton(TranslateUi("Открыть облако…", false), panel.OpenFromCloud, true);
        open.Margin = new Thickness(12, 0, 0, 0); DockPanel.SetDock(open, Dock.Right); head.Children.Add(open);
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The label is created with a placeholder text and is stored on the panel so that the real
        // figures can replace it later.
        var usedLabel = panel.used = UiText(TranslateUi("Считаем место…", false), 13.5, false, true);
        texts.Children.Add(usedLabel);
        var hint = UiText("Копия каждого сохранённого проекта и 10 прошлых версий. Откройте их на любом компьютере, где вы вошли в этот аккаунт.",
                          12, muted: true);
        hint.TextWrapping = TextWrapping.Wrap; hint.Margin = new Thickness(0, 2, 0, 0); texts.Children.Add(hint);
        head.Children.Add(texts); block.Children.Add(head);

        var meter = panel.meter = new Grid { Height = 5, Margin = new Thickness(0, 10, 0, 10) };
        var track = new Border { CornerRadius = new CornerRadius(3) };
        track.SetResourceReference(Border.BackgroundProperty, "Line");
        // The fill starts at zero width and is aligned left, so its Width alone shows how much of
        // the track is used.
        var fill = panel.fill = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        if (AccountIsPro) fill.Background = ProGradient(0);
        else fill.SetResourceReference(Border.BackgroundProperty, "Accent");
        meter.Children.Add(track); meter.Children.Add(fill); block.Children.Add(meter);

        var auto = panel.auto = new System.Windows.Controls.CheckBox { Content = TranslateUi("Сохранять копии проектов в облако автоматически", false),
                                                         IsChecked = _settings.CloudAuto, FontSize = 13 };
        // Click is used rather than Checked or Unchecked, so the handler runs only when the user
        // toggles the box, not when IsChecked is set in code.
        auto.Click += panel.OnAutoChanged;
        block.Children.Add(auto);

        // The panel's work starts only when the block is loaded into a visual tree.
        block.Loaded += panel.OnLoaded;
        return block;
    }

    /// <summary>
    /// Фото аватара, обрезанное кругом. Готовый кадр нужного размера показываем сразу, иначе строим его в фоне.
    /// </summary>
    private FrameworkElement? AvatarPhoto(AccountInfo account, double size)
    {
        // A null from AvatarStore means there is no photo, and AccountAvatar then shows just the
        // initial letter.
        var loaded = AvatarStore.For(account);
        if (loaded is null) return null;

        var (data, _, crop, rev) = loaded.Value;
        // The target size in pixels accounts for the monitor DPI, never below 1, plus a 25% margin
        // for sharpness. For example, size 35 at 150% scaling gives ceil(35 × 1.5 × 1.25) =
        // ceil(65.625) = 66.
        var px = (int)Math.Ceiling(size * Math.Max(1.0, VisualTreeHelper.GetDpi(this).DpiScaleX) * 1.25);

        var image = new Image { Width = size, Height = size, Stretch = System.Windows.Media.Stretch.UniformToFill,
                               Clip = new EllipseGeometry(new Point(size / 2, size / 2), size / 2, size / 2) };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        var loader = new AvatarLoader { image = image, owner = this, data = data, crop = crop, rev = rev, px = px };
        // Ready frames are looked up by crop, revision and pixel size, so a new photo revision or
        // a different DPI builds a new frame.
        var cached = AvatarFrames.Ready(crop, rev, px);
        if (cached is not null) loader.Apply(cached);
        else
        {
            image.Opacity = 0;                          // вместо кружка — пусто, не мигнёт полупрозрачным
            // The load is fire-and-forget: the image is returned at once, and the loader fills it
            // in when the frame is ready.
            _ = loader.LoadAsync();
        }
        return image;
    }

    /// <summary>Один раз подписываемся на смену аватара: обновляем кнопку аккаунта и открытую страницу.</summary>
    private void HookAvatarChanges()
    {
        // The flag prevents duplicate handlers on the static-style AvatarStore.Changed event.
        // Without it, each opening of the account page would add another refresh.
        if (_avatarHooked) return;
        _avatarHooked = true;
        // The event can be raised off the UI thread, so the work is queued on the Dispatcher
        // before touching any controls.
        AvatarStore.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            // Once the window is closing, nothing is redrawn.
            if (_closing) return;
            UpdateAccountButton();
            if (_accountWindow?.IsVisible == true) RenderAccountPage();
        });
    }

    /// <summary>
    /// Подтягивает фото аватара с сервера. Сбой только пишем в журнал.
    /// </summary>
    private async Task SyncAvatarAsync()
    {
        HookAvatarChanges();
        // Only I/O, access and JSON failures are logged here. Any other exception stays on the
        // returned task.
        try { await AvatarStore.SyncAsync(CancellationToken.None); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        { Diagnostics.Log(e); }
    }

    private void AccountPage_Click(object? sender, RoutedEventArgs e) => ShowAccountWindow();

    private void ShowAccountWindow()
    {
        // Without an account, the sign-in screen opens instead of the account page.
        if (Account.Current is null) { ShowSignIn(false); return; }

        // A window that is already visible is brought to the front rather than opened a second
        // time.
        if (_accountWindow is { IsVisible: true }) { _accountWindow.Activate(); return; }

        HookAvatarChanges();
        var window = NewToolWindow("Мой аккаунт", 860, 780);
        _accountWindow = window;
        // Узкий столбец: карточки не растягиваются на всё широкое окно.
        _accountList = new StackPanel { Margin = new Thickness(36, 28, 36, 30), MaxWidth = 780 };
        window.Content = new ScrollViewer { Content = _accountList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The fields are cleared only if they still belong to this window. A window that closes
        // later must not drop a newer one.
        window.Closed += (_, _) => { if (_accountWindow == window) { _accountWindow = null; _accountList = null; } };

        RenderAccountPage();
        // After the page is first drawn, its rows are animated in and the server data is
        // requested. That data then triggers a second render.
        window.Loaded += (_, _) => { if (_accountList is not null) AnimateChildrenIn(_accountList, 30, 45, 8); _ = LoadAccountProfileAsync(); };

        window.Show();
    }

    /// <summary>
    /// Полный профиль, место в облаке и расход ИИ для страницы аккаунта; после загрузки страница перерисовывается.
    /// </summary>
    private async Task LoadAccountProfileAsync()
    {
        // The guard keeps a second call from starting its own requests while the first is still
        // running, for example when the page is closed and reopened quickly.
        if (_profileLoading) return;
        _profileLoading = true;
        _profileError = null;
        try
        {
            // All three requests start before any await, so they run in parallel and the total
            // wait is roughly the slowest one.
            var profileTask = AccountApi.ProfileAsync(CancellationToken.None);
            var cloudTask = CloudDrive.UsageAsync(CancellationToken.None);
            // AI usage is requested only on the Pro plan. Otherwise _accountAi keeps its old
            // value.
            var aiTask = Usage.IsPro ? AiClient.UsageAsync(CancellationToken.None) : null;
            // An AccountException message is translated and shown to the user. Other failures are
            // logged and their raw message is shown, except OutOfMemoryException, which
            // propagates.
            try { _profile = await profileTask; }
            catch (AccountException e) { _profileError = TranslateUi(e.Message, false); }
            catch (Exception e) when (e is not OutOfMemoryException) { Diagnostics.Log(e); _profileError = e.Message; }
            // Cloud and AI failures of these kinds are dropped silently, so the page shows the
            // last values it had.
            try { _accountCloud = await cloudTask; }
            catch (Exception e) when (e is CloudException or HttpRequestException or TaskCanceledException) { }
            if (aiTask is not null)
            {
                try { _accountAi = await aiTask; }
                catch (Exception e) when (e is AiException or HttpRequestException or TaskCanceledException) { }
            }

            // Ник и фото могли смениться на сервере — переносим их в сохранённый вход.
            if (_profile is not null && Account.Current is { } now)
            {
                var changed = false;
                // An empty name from the server does not overwrite the saved one, but any
                // difference in the avatar revision, including a change to empty, is copied.
                if (_profile.Name.Length > 0 && now.Name != _profile.Name) { now.Name = _profile.Name; changed = true; }
                if (now.AvatarRev != _profile.Avatar) { now.AvatarRev = _profile.Avatar; changed = true; }
                if (changed)
                {
                    Account.Save(now);
                    UpdateAccountButton();
                    _ = SyncAvatarAsync();
                }
                // Сверяем тариф с сервером при каждом открытии «Мой аккаунт».
                if (_profile.IsPro != Usage.IsPro) _ = RefreshPlanAsync(false, false);
            }
        }
        finally { _profileLoading = false; }
        // The page is redrawn only if its window is still open. Success or failure both show up
        // through _profile, _profileError and the other fields.
        if (_accountWindow is { IsVisible: true }) RenderAccountPage();
    }

    /// <summary>
    /// The date formatting below follows the culture of the interface, not the system.
    /// </summary>
    private CultureInfo Culture => UiCultureInfo();

    /// <summary>
    /// A null time gives an empty string, so callers can use the result as is.
    /// </summary>
    private string AgoText(DateTime? when)
    {
        if (when is null) return "";
        // The age is measured against local time, so the value passed in must be local time too. A
        // time in the future gives a negative age and falls into "сейчас".
        var age = DateTime.Now - when.Value;
        // Each branch shows the whole number of the largest unit below its limit. For example, 90
        // minutes is under a day, so it shows "1 ч назад", and 3.5 days shows 3 with the word form
        // from Days(3).
        if (age.TotalMinutes < 2) return TranslateUi("сейчас", false);
        if (age.TotalHours < 1) return ((int)age.TotalMinutes).ToString() + " " + TranslateUi("мин назад", false);
        if (age.TotalDays < 1) return ((int)age.TotalHours).ToString() + " " + TranslateUi("ч назад", false);
        if (age.TotalDays < 7)
            return ((int)age.TotalDays).ToString() + " " + TranslateUi(Days((int)age.TotalDays), false) + " " + TranslateUi("назад", false);
        // From 7 days on, the full date is shown, with the month name in the interface culture.
        return when.Value.ToString("d MMMM yyyy", Culture);
    }

    // ------------------------------------------------------------------ Общее оформление страницы

    /// <summary>Карточка страницы аккаунта: заголовок, необязательная подсказка и содержимое.</summary>
    private Border AccountCard(string title, UIElement body, string? hint = null, bool accent = false)
    {
        var stack = new StackPanel();
        var head = UiText(TranslateUi(title, false), 16, false, true);
        head.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
        stack.Children.Add(head);
        if (hint is not null)
        {
            var note = UiText(TranslateUi(hint, false), 12.5, muted: true);
            note.Margin = new Thickness(0, 3, 0, 0);
            stack.Children.Add(note);
        }
        // Only a FrameworkElement has a Margin, so any other body goes in without the gap below
        // the heading.
        if (body is FrameworkElement fe) fe.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(body);

        var card = UiCard(stack, 22);
        // Accent cards switch both fill and border to the theme's soft accent keys, so the card
        // stands out among ordinary cards.
        if (accent) { card.SetResourceReference(Border.BackgroundProperty, "AccentSoft"); card.SetResourceReference(Border.BorderBrushProperty, "AccentLine"); }
        return card;
    }

    /// <summary>Кнопка страницы: на время действия выключается, ошибку показывает сообщением.</summary>
    private Button SmallButton(string text, Func<Task> action, bool primary = false, bool danger = false)
    {
        var button = new Button
        {
            Content = TranslateUi(text, false), Height = 34, MinWidth = 96, Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(0, 0, 8, 8), Cursor = System.Windows.Input.Cursors.Hand,
        };
        // The Style comes from the window resources, so the "PrimaryButton" key must exist there
        // or FindResource throws.
        if (primary) button.Style = (Style)FindResource("PrimaryButton");
        else { button.BorderThickness = new Thickness(1); button.SetResourceReference(Control.BorderBrushProperty, "Line"); }
        if (danger) button.SetResourceReference(Control.ForegroundProperty, "Danger");

        button.Click += async (_, _) =>
        {
            // The button stays disabled while the action runs, so a repeated click cannot start it
            // a second time.
            button.IsEnabled = false;
            // An AccountException shows just its translated message. Any other failure except
            // OutOfMemoryException is logged and shown after the "Не получилось:" prefix. In every
            // case the button is enabled again.
            try { await action(); }
            catch (AccountException e) { Info(TranslateUi(e.Message, false)); }
            catch (Exception e) when (e is not OutOfMemoryException)
            { Diagnostics.Log(e); Info(TranslateUi("Не получилось:", false) + " " + e.Message); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }
}
