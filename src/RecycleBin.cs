using System.IO;
using System.Runtime.InteropServices;

namespace ValvoLor;

/// Deletion through the Windows Recycle Bin, so a mistaken click costs a few
/// keystrokes rather than the project.
public static class RecycleBin
{
    private const uint FoDelete = 0x0003;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofAllowUndo = 0x0040;
    private const ushort FofNoErrorUi = 0x0400;
    private const ushort FofWantNukeWarning = 0x4000;

    /// <summary>
    /// Field order and types must match the native SHFILEOPSTRUCTW layout, and Unicode pairs with
    /// the W entry point.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOperation
    {
        public nint Window;
        public uint Function;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? From;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool AnyOperationsAborted;
        public nint NameMappings;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOperation operation);

    /// True on success and fills error with words for the author on failure.
    public static bool Send(IEnumerable<string> paths, out string? error)
    {
        error = null;
        // Paths that no longer exist are dropped, and the rest are made absolute because the shell
        // only allows undo for full paths.
        var items = paths.Where(p => File.Exists(p) || Directory.Exists(p))
                         .Select(Path.GetFullPath).ToArray();
        // An empty or fully vanished selection counts as success, with no shell call.
        if (items.Length == 0)
        {
            return true;
        }
        // No confirmation, progress or error dialogs, but the shell still warns before anything
        // would be deleted for good instead of recycled.
        var operation = new ShFileOperation
        {
            Function = FoDelete,
            // SHFileOperation wants a list that ends with two zero bytes.
            From = string.Join("\0", items) + "\0\0",
            Flags = FofAllowUndo | FofNoConfirmation | FofNoErrorUi | FofSilent | FofWantNukeWarning
        };

        int result = SHFileOperation(ref operation);
        // Checked before the return code so that a cancelled operation is reported as a cancel
        // rather than as a failure code.
        if (operation.AnyOperationsAborted)
        {
            error = "Удаление отменено.";
            return false;
        }
        if (result != 0)
        {
            error = $"Windows не удалось переместить файл в Корзину (код 0x{result:X}). "
                  + "Возможно, он открыт в другой программе.";
            return false;
        }
        // The shell may report success while a file it could not move stays behind.
        if (items.Any(File.Exists))
        {
            error = "Файл остался на месте — возможно, он открыт в другой программе.";
            return false;
        }
        return true;
    }
}
