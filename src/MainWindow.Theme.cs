/*
 * Applies the colour theme by writing brushes into the application resources under keys such as
 * PrimaryText and Accent, derived from the accent setting and the dark-theme flag. ThemeBrush
 * reads those keys back and falls back to a transparent brush. ApplyRevisionPaper tints the editor
 * page with the revision colour. ApplyToolWindowTheme and ApplyDarkThemeTree walk the visual tree
 * of a separate window and, in dark mode, swap light fixed brushes for theme brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValvoLor;

public partial class MainWindow
{
    /// <summary>
    /// A missing key, or a resource that is not a Brush, gives Transparent.
    /// </summary>
    private Brush ThemeBrush(string key) => Application.Current.TryFindResource(key) as Brush ?? Brushes.Transparent;

    private void ApplyAppearance()
    {
        System.Windows.Media.Color Parse(string hex) => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        string Mix(string a, string b, double t)
        {
            // Linear mix per channel, with alpha dropped. Mix("#FFFFFF", "#5B5BD6", .24) gives R =
            // 255 + (91 − 255) × .24 ≈ 216, G the same, and B ≈ 245, so the result is "#D8D8F5".
            byte M(byte p, byte q) => (byte)Math.Round(p + (q - p) * t);
            var ca = Parse(a); var cb = Parse(b);
            return $"#{M(ca.R, cb.R):X2}{M(ca.G, cb.G):X2}{M(ca.B, cb.B):X2}";
        }
        // Puts the alpha byte in front, giving the #AARRGGBB form.
        string Alpha(string hex, byte alpha) { var c = Parse(hex); return $"#{alpha:X2}{c.R:X2}{c.G:X2}{c.B:X2}"; }
        // An unfrozen brush already under the key has its Color changed in place, so every element
        // holding that brush instance updates. A frozen or missing brush is replaced with a new
        // one, which reaches only elements that use the key as a dynamic resource.
        void Set(string key, string value)
        {
            var c = Parse(value);
            if (Application.Current.Resources[key] is SolidColorBrush existing && !existing.IsFrozen)
                existing.Color = c;
            else
                Application.Current.Resources[key] = new System.Windows.Media.SolidColorBrush(c);
        }

        // An unknown accent name falls through to the default triple; Mint and Teal share one
        // triple.
        var (primary, hover, accent) = _settings.AccentColor switch
        {
            "Copper" => ("#C2552F", "#A54523", "#F2A689"),
            "Amber" => ("#B7700F", "#985C0B", "#F5C469"),
            "Mint" or "Teal" => ("#138A6D", "#0F725A", "#5FD4B4"),
            "Ruby" => ("#C0344F", "#A12A42", "#F38BA0"),
            "Slate" => ("#475569", "#334155", "#A9B6C9"),
            _ => ("#5B5BD6", "#4B4BC0", "#A3A6FF")
        };
        var dark = _settings.DarkTheme;
        // Dark mode uses the lighter third colour as the accent; light mode uses the primary.
        var accentColor = dark ? accent : primary;
        var surface = dark ? "#12151C" : "#FFFFFF";
        Set("PrimaryFill", primary); Set("PrimaryHover", hover); Set("Accent", accentColor); Set("AccentHover", hover);
        Set("AccentSoft", Alpha(accentColor, dark ? (byte)0x24 : (byte)0x1A));
        Set("AccentLine", Alpha(accentColor, dark ? (byte)0x80 : (byte)0x66));
        Set("FocusBand", Alpha(primary, 0x10));
        Set("AppBackground", dark ? "#0B0D12" : "#F4F5F9"); Set("Surface", surface); Set("SurfaceAlt", dark ? "#0F1218" : "#F9FAFC");
        Set("SurfaceSubtle", dark ? "#1A1E27" : "#EEF0F5");
        Set("EditorBackdrop", dark ? "#08090D" : "#ECEEF3");
        Set("PrimaryText", dark ? "#ECEEF4" : "#111827"); Set("Muted", dark ? "#8B93A7" : "#6B7280");
        Set("Canvas", dark ? "#0B0D12" : "#F4F5F9"); Set("Ink", dark ? "#ECEEF4" : "#111827");
        Set("Line", dark ? "#222734" : "#E5E7EE"); Set("InputBackground", dark ? "#151922" : "#FFFFFF");
        // В тёмном режиме контур заметно светлее фона — иначе инпуты визуально
        // сливаются с поверхностью, даже если их border нарисован.
        Set("InputBorder", dark ? "#2B3141" : "#D6DAE3");
        Set("ReadOnlyBackground", dark ? "#10131A" : "#F3F4F7");
        // Pressed mixes the surface toward the accent, by 20% in dark mode and 13% in light mode.
        // Selection starts from the dark surface or from white.
        Set("Hover", dark ? "#1B1F2A" : "#F0F1F7"); Set("Pressed", Mix(surface, accentColor, dark ? 0.20 : 0.13));
        Set("MenuBackground", dark ? "#161A23" : "#FFFFFF"); Set("Selection", Mix(dark ? surface : "#FFFFFF", accentColor, dark ? 0.38 : 0.24));
        Set("Success", dark ? "#4ADE80" : "#16A34A"); Set("Warning", dark ? "#FBBF24" : "#D97706"); Set("Danger", dark ? "#F87171" : "#DC2626");
        Set("ChartTeal", dark ? "#2DD4BF" : "#14B8A6"); Set("ChartAmber", dark ? "#FBBF24" : "#F59E0B"); Set("ChartPink", dark ? "#F472B6" : "#EC4899");
        // The editor selection brush always uses white mixed 24% toward the primary, whatever the
        // theme; with the default accent that is "#D8D8F5".
        if (ScriptEditor != null) ScriptEditor.SelectionBrush = new System.Windows.Media.SolidColorBrush(Parse(Mix("#FFFFFF", primary, .24)));
        // A brush read here is assigned as an instance. It follows later changes made in place by
        // Set, but not a later replacement of the brush.
        Background = ThemeBrush("AppBackground");
        Foreground = ThemeBrush("PrimaryText");
        // Page tint, block-type state and the typewriter toggle are refreshed after the palette is
        // set, so they read the new brushes.
        ApplyRevisionPaper();
        SyncBlockType(false);
        if (ToolbarTypewriterButton != null)
        {
            ToolbarTypewriterButton.Background = _settings.Typewriter ? ThemeBrush("Pressed") : System.Windows.Media.Brushes.Transparent;
            ToolbarTypewriterButton.Foreground = ThemeBrush(_settings.Typewriter ? "Accent" : "PrimaryText");
        }
        if (_previewScroll != null) _previewScroll.Background = ThemeBrush("EditorBackdrop");
    }

    /// <summary>Лист в редакторе — цвета бумаги правки (ревизии по WGA: белая, голубая, розовая…) текущей сцены.</summary>
    private void ApplyRevisionPaper()
    {
        // Nothing happens before the editor page exists. The current scene's revision colour takes
        // precedence over the project's, and an unknown name gives white.
        if (EditorPaper == null) return;
        var paper = HexBrush((_current?.Production.RevisionColor ?? _project.RevisionColor) switch
        {
            "Голубая" => "#E3EEFB", "Розовая" => "#FBE4EC", "Жёлтая" => "#FBF6D9", "Зелёная" => "#E4F4E1",
            "Золотистая" => "#F6E7C1", "Бежевая" => "#F3EADB", "Лососевая" => "#FBE1D6", "Вишнёвая" => "#F4D3D8",
            _ => "#FFFFFF"
        });
        EditorPaper.Background = paper;
        // The document background is set too, so the text area matches the page.
        if (ScriptEditor?.Document != null) ScriptEditor.Document.Background = paper;
    }

    /// <summary>Подгоняет отдельные окна (предпросмотр, настройки, выбор блока, таймлайн) под тёмную палитру.</summary>
    private void ApplyToolWindowTheme(System.Windows.Window window)
    {
        // Background and foreground are always set; the tree walk runs only in dark mode and only
        // when the window has content.
        window.Background = ThemeBrush("AppBackground");
        window.Foreground = ThemeBrush("PrimaryText");
        if (!_settings.DarkTheme || window.Content == null)
            return;
        ApplyDarkThemeTree(window.Content as DependencyObject);
    }

    private void ApplyDarkThemeTree(DependencyObject? root)
    {
        // The listed controls and preview pages are skipped together with their entire subtrees,
        // because the method returns before recursing.
        if (root is null || root is System.Windows.Controls.DocumentViewer or System.Windows.Controls.RichTextBox
            or System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox or System.Windows.Controls.ComboBox
            or System.Windows.Controls.CheckBox or ScreenplayPreviewPage)
            return;
        // Checks only the red channel of solid brushes. A Border or Panel background above 0xA0
        // becomes Surface, and a Border brush above 0xA0 becomes Line. TextBlock text below 0x60
        // becomes PrimaryText, and text between 0xB0 and 0xD0 (both excluded) becomes Muted.
        // Buttons change only when their background is light. For example, #F4F5F9 (red 0xF4) is
        // replaced, while #5B5BD6 (red 0x5B) is kept.
        switch (root)
        {
            case System.Windows.Controls.Border border:
                if (border.Background is System.Windows.Media.SolidColorBrush { Color.R: > 0xA0 })
                    border.Background = ThemeBrush("Surface");
                if (border.BorderBrush is System.Windows.Media.SolidColorBrush { Color.R: > 0xA0 })
                    border.BorderBrush = ThemeBrush("Line");
                break;
            case System.Windows.Controls.Panel panel:
                if (panel.Background is System.Windows.Media.SolidColorBrush { Color.R: > 0xA0 })
                    panel.Background = ThemeBrush("Surface");
                break;
            case System.Windows.Controls.TextBlock textBlock:
                if (textBlock.Foreground is System.Windows.Media.SolidColorBrush { Color.R: < 0x60 })
                    textBlock.Foreground = ThemeBrush("PrimaryText");
                else if (textBlock.Foreground is System.Windows.Media.SolidColorBrush { Color.R: > 0xB0 and < 0xD0 })
                    textBlock.Foreground = ThemeBrush("Muted");
                break;
            case System.Windows.Controls.Button button when button.Background is System.Windows.Media.SolidColorBrush { Color.R: > 0xA0 }:
                button.Background = ThemeBrush("Surface");
                if (button.Foreground is System.Windows.Media.SolidColorBrush { Color.R: < 0x60 })
                    button.Foreground = ThemeBrush("PrimaryText");
                break;
        }
        // Recursion follows visual children, so the parts of a control template are visited only
        // once that template has been applied.
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
            ApplyDarkThemeTree(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
    }
}
