/*
 * Builds the feature cards for the main window. Each card has an icon tile in a fixed 46-pixel
 * column and, beside it, a stack holding a title row with an on/off status label, a wrapped
 * description and an action row supplied by the caller, all wrapped by UiCard. CardButton makes
 * the buttons meant for that action row.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CommandManager = System.Windows.Input.CommandManager;
using Threading = System.Threading;
using Documents = System.Windows.Documents;
using Input = System.Windows.Input;
using Linq = System.Linq;
using PdfSharp.Drawing;
using RegistryKey = Microsoft.Win32.RegistryKey;

namespace ValvoLor;

public partial class MainWindow
{
    Border Card(string glyph, string title, string text, bool on, UIElement actions)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var icon = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(10), VerticalAlignment = VerticalAlignment.Top };
        // The on flag chooses every accent in the card. The icon tile, glyph colour and status
        // text each switch between accent and muted resources, and SetResourceReference keeps them
        // following later resource changes.
        icon.SetResourceReference(Border.BackgroundProperty, on ? "AccentSoft" : "SurfaceSubtle");
        var iconGlyph = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        iconGlyph.SetResourceReference(TextBlock.ForegroundProperty, on ? "Accent" : "Muted");
        icon.Child = iconGlyph;
        grid.Children.Add(icon);
        var copy = new StackPanel();
        var head = new DockPanel();
        var status = UiText(on ? "Включено" : "Выключено", 12, !on, true);
        if (on) status.SetResourceReference(TextBlock.ForegroundProperty, "Success");
        // The status is docked right and added before the title, so the title, as the DockPanel's
        // last child, fills the space to its left.
        DockPanel.SetDock(status, Dock.Right);
        head.Children.Add(status);
        head.Children.Add(UiText(title, 15, bold: true));
        copy.Children.Add(head);
        var desc = UiText(text, 12.5, muted: true);
        desc.TextWrapping = TextWrapping.Wrap;
        desc.LineHeight = 19;
        desc.Margin = new Thickness(0, 4, 0, 12);
        copy.Children.Add(desc);
        // The actions element is inserted as given, so the caller decides how its buttons are laid
        // out under the description.
        copy.Children.Add(actions);
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        return UiCard(grid, 18);
    }

    Button CardButton(string text, Action action, bool primary = false)
    {
        var btn = UiButton(text, action, primary);
        // The 8-pixel right margin spaces buttons placed side by side in a card's action row. Only
        // non-primary buttons get a 1-pixel outline in the Line brush.
        btn.Margin = new Thickness(0, 0, 8, 0);
        if (!primary) { btn.BorderThickness = new Thickness(1); btn.SetResourceReference(Control.BorderBrushProperty, "Line"); }
        return btn;
    }
}
