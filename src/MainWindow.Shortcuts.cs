/*
 * Routes window-level keyboard shortcuts, handles dragging and maximizing the custom title bar,
 * and builds the modal about dialog. Window_PreviewKeyDown tests chords in a fixed order: global
 * Ctrl+Shift and function-key chords first, then heading keys, scene moves and navigation, and
 * finally a Ctrl switch. The first match marks the key handled and returns, so earlier checks
 * shadow later ones for the same chord. The title-bar handler skips clicks that land on buttons
 * and otherwise toggles maximize or starts a drag. The about dialog is a three-row grid: a card, a
 * list of new items, and action buttons, with per-window data kept in an AboutWindowState
 * instance.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
namespace ValvoLor;

public partial class MainWindow : Window
{
    void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Modifiers are read once and compared by exact equality, so a chord with an extra
        // modifier (for example Ctrl+Alt+K) matches none of the Ctrl-only or Ctrl+Shift branches.
        var modifiers = Keyboard.Modifiers;
        // While the screen is locked no shortcut runs, and the key is left unhandled so it still
        // reaches the focused control.
        if (_screenLocked) return;
        if (modifiers == ModifierKeys.Control && e.Key == Key.K)
        {
            ShowCommandPalette();
            e.Handled = true;
            return;
        }
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.L)
        {
            LockScreenOrExplain();
            e.Handled = true;
            return;
        }
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.R)
        {
            ShowWorkdayReport();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F11 && modifiers == ModifierKeys.None)
        {
            SetEditorFullscreen(!_editorFullscreen);
            e.Handled = true;
            return;
        }
        // Escape is consumed only in fullscreen; otherwise it falls through and reaches dialogs or
        // text boxes as usual.
        if (e.Key == Key.Escape && modifiers == ModifierKeys.None && _editorFullscreen)
        {
            SetEditorFullscreen(false);
            e.Handled = true;
            return;
        }
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.T)
        {
            ApplyTypewriterMode(!_settings.Typewriter, true);
            e.Handled = true;
            return;
        }
        // This check runs before the Ctrl switch below, so Ctrl+Shift+F formats the scene and
        // never reaches the Ctrl+F search case.
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.F)
        {
            SmartFormatScene_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.M)
        {
            ShowMeditation();
            e.Handled = true;
            return;
        }
        // Heading keys are consumed only when HandleHeadingKeys returns true, and that check comes
        // after the fixed chords above.
        if (HandleHeadingKeys(e))
        {
            e.Handled = true;
            return;
        }
        // Applies only in the editor view; Ctrl+Alt+Up passes -1 and Ctrl+Alt+Down passes 1 to
        // MoveScene.
        if ((_view is "Editor") && modifiers == (ModifierKeys.Control | ModifierKeys.Alt) && e.Key is Key.Up or Key.Down)
        {
            MoveScene(e.Key == Key.Up ? -1 : 1);
            e.Handled = true;
            return;
        }
        // Plain F6 steps to the next scene (+1) and Shift+F6 to the previous one (-1).
        if (e.Key == Key.F6 && (modifiers == ModifierKeys.None || modifiers == ModifierKeys.Shift))
        {
            NavigateToAdjacentScene(modifiers == ModifierKeys.Shift ? -1 : 1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F1 && modifiers == ModifierKeys.None)
        {
            SettingsWorkspace(true, -1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F2 && modifiers == ModifierKeys.None)
        {
            Bookmark_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        switch (modifiers)
        {
            // Plain Ctrl always enters the switch, but Ctrl+Shift enters only for S or Z, so
            // Ctrl+Shift+S and Ctrl+Shift+Z reach their cases while other Ctrl+Shift chords are
            // ignored here.
            case ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift) when !modifiers.HasFlag(ModifierKeys.Shift) || e.Key is Key.S or Key.Z:
            {
            var focusedTextBox = Keyboard.FocusedElement as System.Windows.Controls.TextBox;
            // The project and scene notes boxes are left out on purpose, so the project-wide undo,
            // redo and other Ctrl shortcuts still work while one of those boxes has focus.
            bool typingInTextBox = focusedTextBox is not null && focusedTextBox != ProjectNotes && focusedTextBox != SceneNotes;
            // In any other text box, Ctrl+Y and Ctrl+Z (with or without Shift) return unhandled so
            // the box runs its own undo and redo instead of the project's.
            if (typingInTextBox && e.Key is Key.Y or Key.Z)
                return;
            switch (e.Key)
            {
                // Ctrl+Enter adds a scene only when no ordinary text box has focus; otherwise no
                // case matches and the key stays unhandled.
                case Key.Enter when !typingInTextBox:
                    AddScene_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.H:
                    // Ctrl+H opens the same search view as Ctrl+F and then moves focus to the
                    // replace field.
                    Navigate("Search");
                    ReplaceText.Focus();
                    e.Handled = true;
                    break;
                case Key.G when !typingInTextBox:
                    GoToScene_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Space when ScriptEditor.IsKeyboardFocusWithin:
                    CharacterCompletion();
                    e.Handled = true;
                    break;
                case Key.P:
                    Preview_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.E:
                    if (_view == "Materials")
                        MaterialExport_Click(this, new RoutedEventArgs());
                    else
                        Export_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                // The digit cases apply only while focus is inside the script editor; elsewhere
                // the Ctrl+digit key is left unhandled.
                case Key.D6 or Key.NumPad6 when ScriptEditor.IsKeyboardFocusWithin:
                    ApplyType(BlockKind.Transition);
                    e.Handled = true;
                    break;
                case Key.D7 or Key.NumPad7 when ScriptEditor.IsKeyboardFocusWithin:
                    ApplyType(BlockKind.Shot);
                    e.Handled = true;
                    break;
                case Key.S:
                    // Shift is checked again here because Ctrl+S and Ctrl+Shift+S share this case;
                    // the flag tells SaveProject which of the two was pressed.
                    SaveProject(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                    e.Handled = true;
                    break;
                case Key.O:
                    OpenProject_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.N:
                    NewProject_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.F:
                    Navigate("Search");
                    e.Handled = true;
                    break;
                case Key.D:
                    // Inside a text box Ctrl+D is not marked handled, so the box receives it
                    // unchanged.
                    if (!typingInTextBox)
                    {
                        DuplicateScene_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                    }
                    break;
                case Key.D1 or Key.NumPad1 when ScriptEditor.IsKeyboardFocusWithin:
                    ApplyType(BlockKind.Heading);
                    e.Handled = true;
                    break;
                case Key.D2 or Key.NumPad2 when ScriptEditor.IsKeyboardFocusWithin:
                    ApplyType(BlockKind.Action);
                    e.Handled = true;
                    break;
                case Key.D3 or Key.NumPad3 when ScriptEditor.IsKeyboardFocusWithin:
                    ApplyType(BlockKind.Character);
                    e.Handled = true;
                    break;
                case Key.D4 or Key.NumPad4 when ScriptEditor.IsKeyboardFocusWithin:
                    ApplyType(BlockKind.Dialogue);
                    e.Handled = true;
                    break;
                case Key.D5 or Key.NumPad5 when ScriptEditor.IsKeyboardFocusWithin:
                    ApplyType(BlockKind.Parenthetical);
                    e.Handled = true;
                    break;
                case Key.Z:
                    // Ctrl+Shift+Z redoes and Ctrl+Z undoes, so redo is reachable through both
                    // this chord and Ctrl+Y.
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) RedoProject_Click(this, new RoutedEventArgs());
                    else UndoProject_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Y:
                    RedoProject_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
            break;
            }
        }
    }

    void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Climbs from the clicked element to the root, using the visual parent for visuals and the
        // logical parent for content elements such as text runs that have no visual parent; if any
        // ancestor is a button, the title bar ignores the click so the button's own click still
        // works.
        for (var element = e.OriginalSource as DependencyObject; element is not null; element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
        {
            if (element is WpfButton) return;
        }
        // A double click toggles maximize instead of starting a drag.
        if (e.ClickCount == 2) Maximize_Click(this, e);
        else if (e.ButtonState == MouseButtonState.Pressed)
        {
            // When dragging from the maximized state, the window is restored first and then placed
            // under the cursor so the drag continues from where the user grabbed it.
            if (WindowState == WindowState.Maximized)
            {
                // PointToScreen returns device pixels, while Left and Top are device-independent
                // units, so the position is divided by the DPI scale. Example: a cursor at x =
                // 1920 px with scale 1.5 is 1280 units, and a 1000-unit-wide window gets Left =
                // 780, centred on the cursor; Top puts the cursor 18 units below the window's top
                // edge.
                var position = PointToScreen(e.GetPosition(this));
                WindowState = WindowState.Normal;
                Left = position.X / VisualTreeHelper.GetDpi(this).DpiScaleX - ActualWidth / 2;
                Top = position.Y / VisualTreeHelper.GetDpi(this).DpiScaleY - 18;
            }
            DragMove();
        }
    }
    void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void Maximize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    void Close_Click(object sender, RoutedEventArgs e) => Close();
    void About_Click(object sender, RoutedEventArgs e) => ShowAboutWindow();

    void ShowAboutWindow()
    {
        var window = NewToolWindow("О программе · ValvoLor 2.4.1", 700, 690);
        // The window cannot be resized by the user, so the minimum size only acts as a floor for
        // the size NewToolWindow applies.
        window.ResizeMode = System.Windows.ResizeMode.NoResize;
        window.MinWidth = 520;
        window.MinHeight = 560;

        var root = new Grid { Margin = new Thickness(26, 22, 26, 22) };
        // The first row takes all remaining height for the card, and the news list and button row
        // size to their content.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var mono = WriterFont;
        // AboutWindowState holds the font, owner, root and window so its Text helper and click
        // handlers can reach them after this method returns.
        var state = new AboutWindowState { mono = mono, owner = this, root = root, window = window };

        var hero = new Grid();
        hero.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        hero.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var center = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var presents = state.Text("SelvaRel представляет", 12.5, false, false, 0);
        var title = state.Text("VALVOLOR", 46, true, false, 16);
        var subtitle = state.Text("редактор сценариев для Windows", 13.5, false, false, 14);
        var based = state.Text("по мотивам тысячи пустых страниц", 11.5, false, true, 26);
        based.Foreground = new SolidColorBrush(Color.FromRgb(74, 74, 80));
        foreach (var part in new[] { presents, title, subtitle, based }) center.Children.Add(part);
        hero.Children.Add(center);

        var corners = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        // The transparent background makes the whole block hit-testable, including the gaps
        // between glyphs, so clicks anywhere on the version text reach the handler.
        var version = new TextBlock { Text = "Версия 2.4.1\nBrownie", FontFamily = mono, FontSize = 11.5, Foreground = System.Windows.Media.Brushes.Black, TextAlignment = TextAlignment.Right, Background = System.Windows.Media.Brushes.Transparent };
        // The click counter is reset before the handler is attached so each opening of the dialog
        // starts from zero.
        state.candyClicks = 0;
        version.MouseLeftButtonUp += state.Candy_MouseDown;
        // The version block is docked right and added first, so the author text added next, as the
        // last child, fills the remaining space on the left.
        DockPanel.SetDock(version, Dock.Right);
        corners.Children.Add(version);
        corners.Children.Add(new TextBlock { Text = "Алексей Смирнов\nselvarel.example", FontFamily = mono, FontSize = 11.5, Foreground = System.Windows.Media.Brushes.Black });
        Grid.SetRow(corners, 1);
        hero.Children.Add(corners);

        var board = new Border { Child = hero, Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(6), Padding = new Thickness(34, 40, 34, 26), MinHeight = 330, BorderBrush = new SolidColorBrush(Color.FromArgb(26, 0, 0, 0)), BorderThickness = new Thickness(1) };
        root.Children.Add(board);

        var news = new StackPanel { Margin = new Thickness(4, 20, 4, 0) };
        news.Children.Add(UiText("Что нового в 2.4.1", 14, false, true));
        foreach (var item in new[] { "Новые настройки — без задержек и с плавными переходами", "Новое окно «Проекты»", "Меньше памяти и исправленный совет дня", "Музыка убрана, внутри — секрет" })
        {
            var line = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
            var dot = new Border { Width = 5, Height = 5, CornerRadius = new CornerRadius(2.5), Margin = new Thickness(2, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            // The accent brush is set as a resource reference rather than read once, so the dots
            // follow theme changes while the dialog is open.
            dot.SetResourceReference(Border.BackgroundProperty, "Accent");
            DockPanel.SetDock(dot, Dock.Left);
            line.Children.Add(dot);
            line.Children.Add(UiText(item, 12.5, true, false));
            news.Children.Add(line);
        }
        Grid.SetRow(news, 1);
        root.Children.Add(news);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        var website = new System.Windows.Controls.Button { Content = "selvarel.example", Height = 38, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), BorderThickness = new Thickness(1) };
        website.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Line");
        website.Click += (_, _) =>
        {
            try
            {
                // Shell execution lets the operating system open the address in the default
                // handler; the two exception types it can raise when no handler is available are
                // logged instead of closing the dialog.
                Process.Start(new ProcessStartInfo("https://selvarel.example") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                Diagnostics.Log(ex);
            }
        };
        // Being both default and cancel, the close button responds to Enter and to Escape.
        var close = new System.Windows.Controls.Button { Content = "Закрыть", Style = (Style)FindResource("PrimaryButton"), Height = 38, MinWidth = 120, IsDefault = true, IsCancel = true };
        close.Click += (_, _) => window.Close();
        var notes = new System.Windows.Controls.Button { Content = "Что нового…", Height = 38, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), BorderThickness = new Thickness(1) };
        notes.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Line");
        notes.Click += state.WhatsNew_Click;
        var updates = new System.Windows.Controls.Button { Content = "Проверить обновления", Height = 38, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), BorderThickness = new Thickness(1) };
        updates.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Line");
        updates.Click += (_, _) => CheckForUpdates();
        // The right-aligned row keeps insertion order, so the close button ends up rightmost.
        actions.Children.Add(updates);
        actions.Children.Add(notes);
        actions.Children.Add(website);
        actions.Children.Add(close);
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);

        // The entrance animation is started on Loaded, once the children exist in the visual tree.
        window.Loaded += (_, _) => AnimateChildrenIn(root, 0, 22);
        window.Content = root;
        // ShowDialog makes the dialog modal and blocks this method until it closes.
        window.ShowDialog();
    }
}
