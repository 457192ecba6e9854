using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoLor;

/// <summary>User preferences shared by every window.</summary>
public sealed class UserSettings
{
    public int InterfaceStyleVersion { get; set; }

    public string UiLanguage { get; set; } = "ru";

    public string DefaultAuthor { get; set; } = "";

    public string DefaultPaperSize { get; set; } = "A4";

    public double EditorZoom { get; set; } = 1.0;

    public bool HeadingSuggestions { get; set; } = true;

    public bool TimelineExpanded { get; set; } = true;

    public bool AutoFitEditor { get; set; } = true;

    public bool AutoFormat { get; set; } = true;

    public bool AutoCorrect { get; set; } = true;

    public bool Typewriter { get; set; }

    public bool TypewriterSound { get; set; } = true;

    public bool SmartEnter { get; set; } = true;

    public bool ShowTimeline { get; set; } = true;

    public bool ShowSceneCards { get; set; } = true;

    public bool PreviewAutoRefresh { get; set; } = true;

    public bool SpellCheck { get; set; }

    public bool AutoSave { get; set; } = true;

    public int AutoSaveSeconds { get; set; } = 120;

    public string AccentColor { get; set; } = "Indigo";

    public int DesignVersion { get; set; }

    public int FocusGoalWords { get; set; } = 300;

    public bool WelcomeShown { get; set; }

    public string WelcomeVersion { get; set; } = "";

    public bool BreakReminders { get; set; } = true;

    public int MeditationMinutes { get; set; } = 3;

    public int MeditationPattern { get; set; }

    /// <summary>
    /// UTC time of the last automatic version check. A throttle only: a late
    /// or failed check must say the same thing as one just made.
    /// </summary>
    public DateTime? LastUpdateCheck { get; set; }

    /// <summary>Lock after this many idle minutes; 0 turns it off.</summary>
    public int AutoLockMinutes { get; set; }

    /// <summary>
    /// The one-time sign-in offer was already made. It is here, not in the
    /// project, deliberately: it is the author's choice, not the work's.
    /// </summary>
    public bool SignInOffered { get; set; }

    /// <summary>Check for updates once a day, sending nothing about the author.</summary>
    public bool AutoCheckUpdates { get; set; } = true;

    /// <summary>A version the author said to skip; later ones are still offered.</summary>
    public string SkippedUpdateVersion { get; set; } = "";

    /// <summary>
    /// The version whose changed integrity value was already explained.
    /// One explanation per build, never one per launch.
    /// </summary>
    public string IntegrityAckVersion { get; set; } = "";

    /// <summary>The animated splash at startup; off shows the logo at once.</summary>
    public bool ShowSplash { get; set; } = true;

    /// <summary>
    /// A version the current check has already brought to the author's
    /// attention. A later launch still sees the persistent update mark, but
    /// does not treat the same release as newly discovered again.
    /// </summary>
    public string KnownUpdateVersion { get; set; } = "";

    /// <summary>
    /// The window in which the transient banner or its fallback dialog
    /// already explained this exact release. A later window can still use
    /// the title-bar mark without interrupting the author.
    /// </summary>
    public string UpdateBannerShown { get; set; } = "";

    public bool DarkTheme { get; set; }

    /// <summary>The day a nearing Pro local end was announced, so once a day.</summary>
    public string ProEndWarned { get; set; } = "";

    /// <summary>The AI provider the author already agreed to.</summary>
    public string AiConsentProvider { get; set; } = "";

    /// <summary>Pull newer copies of open cloud projects on their own.</summary>
    public bool CloudAuto { get; set; } = true;

    /// <summary>Remote revision each open cloud project was last synced at.</summary>
    public Dictionary<string, int> CloudRevs { get; set; } = new();

    /// <summary>Local book folder of each open cloud project, so a crash
    /// can reopen the same copy instead of downloading a second one.</summary>
    public Dictionary<string, string> CloudPaths { get; set; } = new();

    public bool AvatarAnimate { get; set; } = true;

    public string LastTipDay { get; set; } = "";

    public string? LastFile { get; set; }

    public int WordGoal { get; set; } = 500;

    public int RecoverySeconds { get; set; } = 20;

    /// <summary>
    /// Newest first. Remember keeps it at 30 entries or fewer, but a loaded file can hold more.
    /// </summary>
    public List<string> RecentFiles { get; set; } = new();

    /// <summary>Reads what <see cref="Save"/> wrote; defaults when there is no file or it is damaged.</summary>
    public static UserSettings Load()
    {
        // Only missing files, access errors and bad JSON fall back to defaults; any other
        // exception reaches the caller. A file that holds just null also gives defaults.
        // Properties absent from the file keep their initializer values, so older files still
        // load.
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath)) ?? new UserSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            Diagnostics.Log(exception);
        }
        return new UserSettings();
    }

    /// <summary>Writes atomically through the project storage.</summary>
    public void Save()
    {
        try
        {
            // Every public property is written under its C# name with default serializer options.
            // Renaming a property makes the stored value unreadable, so it reverts to its default.
            ProjectStorage.AtomicWrite(SettingsPath, JsonSerializer.Serialize(this), false, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Losing a preference must never block starting up or closing.
            Diagnostics.Log(exception);
        }
    }

    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvoLor");

    /// <summary>
    /// Changing this file name makes the next Load find no file, so every preference starts over
    /// from its defaults.
    /// </summary>
    private static string SettingsPath => Path.Combine(DataFolder, "settings_1_3_amaretti.json");

    /// <summary>
    /// Moves the path to the front of the recent list and saves at once. A match that differs only
    /// in letter case is replaced, and the new spelling is kept. For example, "D:\a.txt" at index 4
    /// becomes "d:\A.txt" at index 0, and the count stays the same.
    /// </summary>
    public void Remember(string path)
    {
        LastFile = path;
        RecentFiles.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        // The trim comes after the insert, so a 31st entry drops the oldest one.
        RecentFiles = RecentFiles.Take(30).ToList();
        Save();
    }
}
