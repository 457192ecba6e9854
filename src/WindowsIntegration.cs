using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ValvoLor;

/// <summary>The parts of ValvoLor that exist only because it is a Windows desktop program. Every one of them is
/// optional: a Windows build that does not offer a particular DWM feature keeps ValvoLor working.</summary>
public static class WindowsIntegration
{
    private const int WmGetMinMaxInfo = 0x0024;
    private const uint MonitorDefaultToNearest = 2;
    private const int DwmWindowCornerPreference = 33;
    private const int DwmSystemBackdropType = 38;

    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>A maximized window may not be any larger than the monitor's work area. Without these limits a
    /// borderless window maximizes to the whole screen and slides under the taskbar — though only on the side the
    /// taskbar occupies, which is what makes it look intermittent.</summary>
    public static void FitMaximizedToWorkArea(Window window)
    {
        // Needs the window handle, so it only works once one exists. The hook is removed when the window closes.
        var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        if (source is null) return;
        source.AddHook(WindowProc);
        window.Closed += (_, _) =>
        {
            // After disposal the hook cannot be removed, so removal is attempted only while the
            // source is alive.
            if (!source.IsDisposed) source.RemoveHook(WindowProc);
        };
    }

    /// <summary>On Windows 11 asks DWM for rounded corners and, from build 22621, the system backdrop. Older Windows
    /// keeps its usual frame.</summary>
    public static void Apply(Window window)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;

        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            // There is no handle before the window's source is created, so the call is skipped
            // rather than failing.
            if (handle == 0) return;

            var corners = 2;
            DwmSetWindowAttribute(handle, DwmWindowCornerPreference, ref corners, sizeof(int));

            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621))
            {
                var backdrop = 2;
                DwmSetWindowAttribute(handle, DwmSystemBackdropType, ref backdrop, sizeof(int));
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    internal static nint WindowProc(nint hWnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != WmGetMinMaxInfo || lParam == 0) return 0;

        // The nearest monitor is used so a window straddling two screens still gets limits.
        var monitor = MonitorFromWindow(hWnd, MonitorDefaultToNearest);
        // GetMonitorInfo needs Size filled in before the call.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // Returning without setting handled leaves the message to default processing.
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) return 0;

        var minMax = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        // MaxPosition is relative to the monitor's own origin, not the virtual screen. With the
        // taskbar 48 px wide on the left of a 1920 px monitor: X = 48, width = 1872.
        minMax.MaxPosition.X = info.Work.Left - info.Monitor.Left;
        minMax.MaxPosition.Y = info.Work.Top - info.Monitor.Top;
        minMax.MaxSize.X = info.Work.Right - info.Work.Left;
        minMax.MaxSize.Y = info.Work.Bottom - info.Work.Top;
        // This keeps the minimum track size from exceeding the new maximum on a small work area.
        minMax.MinTrackSize.X = Math.Min(minMax.MinTrackSize.X, minMax.MaxSize.X);
        minMax.MinTrackSize.Y = Math.Min(minMax.MinTrackSize.Y, minMax.MaxSize.Y);
        Marshal.StructureToPtr(minMax, lParam, false);
        handled = true;
        return 0;
    }

    /// <summary>
    /// Fields are marshaled in declaration order to match the native layout. Reordering them
    /// corrupts the values read and written.
    /// </summary>
    private struct MinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
