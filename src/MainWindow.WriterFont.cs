/*
 * Supplies the monospaced font for preview pages: the bundled Liberation Mono when its file sits
 * under the application folder, otherwise Courier New.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ValvoLor;

public partial class MainWindow
{
    private static FontFamily WriterFont
    {
        get
        {
            // Liberation Mono Regular (рус+лат, метрически совместим с Courier New).
            var embedded = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "LiberationMono-Regular.ttf");
            // The file is checked on every access, and a new FontFamily is built each time. The
            // "#Liberation Mono" fragment names the family inside the fonts folder.
            return File.Exists(embedded)
                ? new FontFamily(new Uri(AppContext.BaseDirectory), "./Assets/Fonts/#Liberation Mono")
                : new FontFamily("Courier New");
        }
    }
}
