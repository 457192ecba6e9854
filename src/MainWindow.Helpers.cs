using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ValvoLor;

public partial class MainWindow : Window
{
    /// <summary>Interpolates one colour channel between two values.</summary>
    private static byte LerpByte(byte from, byte to, double t) =>
        (byte)Math.Round(from + (to - from) * t);

    internal static RoutedEventArgs NewRoutedArgs() => new();

    /// <summary>Opens Explorer with the given file selected.</summary>
    internal static void RevealInExplorer(string path)
    {
        try
        {
            // The path is quoted so spaces survive the /select argument.
            Process.Start(new ProcessStartInfo(
                "explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // Only launch failures are logged. Any other exception propagates.
            Diagnostics.Log(exception);
        }
    }

    /// <summary>Copies a timing block into a fresh instance, so the editor's
    /// working copy can never alias the user's saved settings.</summary>
    internal static TimingPreferences CloneTiming(TimingPreferences t) => new()
    {
        Automatic = t.Automatic,
        DialogueWordsPerMinute = t.DialogueWordsPerMinute,
        ActionWordsPerMinute = t.ActionWordsPerMinute,
        PausePerCueSeconds = t.PausePerCueSeconds,
    };

    /// <summary>Captures the editor and refreshes live timing once the
    /// timer fires.</summary>
    private void OnLiveTimerTick(object? sender, EventArgs e)
    {
        // One-shot: the timer stops itself, so each restart yields exactly one tick.
        _liveTimer.Stop();
        if (_loading)
        {
            return;
        }
        CaptureCurrent();
        RefreshLiveTiming();
        // The timeline is redrawn only when it is actually on screen and the editor is not
        // fullscreen.
        if (!_editorFullscreen && _settings.ShowTimeline && _settings.TimelineExpanded
            && TimelinePanel?.Visibility == Visibility.Visible)
        {
            RenderTimeline();
        }
    }

    /// <summary>The timeline's keys: ← / → step one second, Home / End travel
    /// to the ends, Space plays.</summary>
    private void TimelineKeyDown(object? sender, KeyEventArgs e)
    {
        // Left and Right step relative to the playhead. End falls back to 0 when there are no
        // scenes.
        var target = e.Key switch
        {
            Key.Home => 0.0,
            Key.End => Timings().LastOrDefault()?.End ?? 0,
            Key.Left => _playheadSeconds - 1,
            Key.Right => _playheadSeconds + 1,
            _ => (double?)null,
        };
        if (target is { } seconds)
        {
            // Playback is paused first so the seek is not overtaken by the running playhead.
            PauseTimeline();
            SeekTimeline(seconds, true);
            e.Handled = true;
        }
        else if (e.Key == Key.Space)
        {
            PlayTimeline_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void PlaceOnTimeline(UIElement item, double x, double y)
    {
        Canvas.SetLeft(item, x);
        Canvas.SetTop(item, y);
        TimelineCanvas.Children.Add(item);
    }

    /// <summary>A call-out: its text over a pill, white when strong and
    /// translucent otherwise.</summary>
    internal static Border Callout(string text, bool strong) => new()
    {
        Child = new TextBlock
        {
            Text = text,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = strong ? new SolidColorBrush(Color.FromRgb(0x3F, 0x3E, 0xB8)) : Brushes.White,
        },
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(14, 6, 14, 7),
        Background = strong ? Brushes.White : new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
    };

    /// <summary>Whether a value is one of the app's own tags.</summary>
    internal static bool IsBuiltInTag(string value) =>
        value == TipCraft || value == TipApp;

    internal static Color Rgb(byte r, byte g, byte b) =>
        Color.FromRgb(r, g, b);

    /// <summary>A colour with its own alpha.</summary>
    internal static Color WithAlpha(Color c, byte a) =>
        Color.FromArgb(a, c.R, c.G, c.B);

    /// <summary>A flat push button with a tooltip.</summary>
    internal static Button FlatButton(string text, string? tip = null)
    {
        var button = new Button
        {
            Content = text,
            Height = 36,
            MinWidth = 36,
            Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(0, 0, 6, 0),
            BorderThickness = new Thickness(1),
            ToolTip = tip,
        };
        // A resource reference so the border follows a theme switch.
        button.SetResourceReference(Control.BorderBrushProperty, "Line");
        return button;
    }

    /// <summary>A TextBlock carrying the app's default look.</summary>
    internal static TextBlock MakeText(
        string text, double size, Brush brush, bool bold = false, FontFamily? family = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = brush,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontFamily = family ?? new FontFamily("Segoe UI Variable Text, Segoe UI"),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>A page section heading, translated for the UI language.</summary>
    private TextBlock SectionHeading(string text, Brush ink)
    {
        var heading = MakeText(TranslateUi(text, false), 13, ink, bold: true);
        heading.Margin = new Thickness(0, 28, 0, 10);
        return heading;
    }

    /// <summary>One billing row, as a Grid cell grid.</summary>
    private void BillingRow(Grid table, int row, string a, string b, string c, string d,
        bool header, Brush ink, Brush muted, Brush line, FontFamily mono)
    {
        // Each call appends one Auto row. The row argument should be that new row's index.
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var values = new[] { a, b, c, d };
        for (var i = 0; i < 4; i++)
        {
            var cell = MakeText(
                values[i],
                13,
                header ? muted : ink,
                family: i == 0 ? null : mono);
            if (header)
            {
                cell.FontSize = 11.5;
            }
            cell.TextAlignment = i == 0 ? TextAlignment.Left : TextAlignment.Right;
            var box = new Border
            {
                Child = cell,
                Padding = new Thickness(0, 7, i == 3 ? 0 : 4, 7),
                BorderBrush = line,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            Grid.SetRow(box, row);
            Grid.SetColumn(box, i);
            table.Children.Add(box);
        }
    }

    /// <summary>Encodes text for an HTML body.</summary>
    internal static string HtmlText(string t) => WebUtility.HtmlEncode(t);

    /// <summary>Autosaves while none of the app's windows is active.</summary>
    private void AutosaveWhenInactive()
    {
        // With no Application, the comparison with true fails, so autosave still runs.
        if (Application.Current?.Windows.OfType<Window>().Any(w => w.IsActive) == true)
        {
            return;
        }
        TryAutosave();
    }

    /// <summary>A flat title-bar button: just the content on no fill and
    /// no border.</summary>
    internal static Button TitleBarButton(string text, string tip, Action onClick, double minWidth = 28)
    {
        var button = new Button
        {
            Content = text,
            ToolTip = tip,
            MinWidth = minWidth,
            Height = 27,
            Padding = new Thickness(7, 2, 7, 2),
            FontSize = 12,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Whether a colour is off-white enough to need a dark value-swatch mark.</summary>
    internal static bool IsNearWhite(Brush brush) =>
        brush is SolidColorBrush b && b.Color.A > 0
        && b.Color.R >= 0xEB && b.Color.G >= 0xEB && b.Color.B >= 0xEB;

    /// <summary>Whether a colour sits in the light-grey family.</summary>
    internal static bool IsLightGrey(Brush brush) =>
        brush is SolidColorBrush b && b.Color.A > 0
        && b.Color.R >= 0xBE && b.Color.G >= 0xBE && b.Color.B >= 0xBE;

    /// <summary>Whether a colour is too dark for dark markers to read, so
    /// those markers take white instead.</summary>
    internal static bool IsDark(Brush brush) =>
        brush is SolidColorBrush b && b.Color.A > 0
        && b.Color.R < 0x73 && b.Color.G < 0x73 && b.Color.B < 0x7D;

    /// <summary>Whether a colour lies in the mid-grey range.</summary>
    internal static bool IsMidGrey(Brush brush) =>
        brush is SolidColorBrush b
        && b.Color.R is >= 0x69 and < 0xB4
        && b.Color.G is >= 0x69 and < 0xB4
        && b.Color.B is >= 0x69 and < 0xBE;

    /// <summary>Reads a file from the given folder, plus a GCHandle that keeps
    /// the managed bytes pinned. Returns (null, default) when the file does
    /// not exist.</summary>
    private static (byte[]? Bytes, GCHandle Pin) ReadPinned(string folder, string file)
    {
        var path = Path.Combine(folder, file);
        if (!File.Exists(path))
        {
            // The default handle is not allocated and must not be freed.
            return (null, default);
        }
        var bytes = File.ReadAllBytes(path);
        // The caller owns this handle and must free it. Until then the bytes cannot be collected.
        return (bytes, GCHandle.Alloc(bytes, GCHandleType.Pinned));
    }

    /// <summary>Places one run of text on a fixed page at a position in points.</summary>
    private static void PlaceText(
        FixedPage page,
        string text,
        double x,
        double y,
        bool bold = false,
        bool italic = false,
        bool underline = false)
    {
        var run = new TextBlock
        {
            Text = text,
            FontFamily = WriterFont,
            FontSize = 16,
            Foreground = Brushes.Black,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            TextDecorations = underline ? System.Windows.TextDecorations.Underline : null,
        };
        // Coordinates arrive in points and are converted before placement.
        FixedPage.SetLeft(run, ScreenplayLayout.Pixels(x));
        FixedPage.SetTop(run, ScreenplayLayout.Pixels(y));
        page.Children.Add(run);
    }

    private sealed record CloudJob(string Project, string Path, string Title);

    private sealed record PaletteCommand(string Title, string Group, string Keys, Action Run);

    private sealed record ExportFormat(string Name, string Extension, string Label, string Description);

    private sealed class UiTextState
    {
        public string Original = "";
        public string Last = "";
    }

    private sealed partial record ScriptTemplate(string Name, string Meta, string Description, string Glyph, int Scenes);
}
