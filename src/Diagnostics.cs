using System.IO;

namespace ValvoLor;

/// Faults kept away from the writer's eyes. The interface must not break just
/// because the disk refused a preference file; the details go to a log instead.
public static class Diagnostics
{
    public static string LogPath => Path.Combine(UserSettings.DataFolder, "errors.log");

    public static void Log(Exception exception)
    {
        try
        {
            Directory.CreateDirectory(UserSettings.DataFolder);
            // Past 2 MB (2,097,152 bytes) the log moves to errors.log.old and overwrites the
            // previous one, so disk use stays near twice that.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 2 * 1024 * 1024)
            {
                File.Move(LogPath, LogPath + ".old", true);
            }
            File.AppendAllText(LogPath, DateTimeOffset.Now.ToString("O") + "\n" + exception + "\n\n");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Nowhere left to write; the interface goes on.
        }
    }
}
