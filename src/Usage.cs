using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace ValvoLor;

/// <summary>A registered project: its stable id and, once one is known, where it lives on disk.</summary>
public sealed class UsageEntry
{
    public string Id { get; set; } = "";
    public string? Path { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
}

/// <summary>What the counters keep on disk. Plan and allowance live here too, so one signed file is the
/// single source of truth instead of two files that can drift or be given different stories.</summary>
public sealed class UsageData
{
    public string Plan { get; set; } = "Free";

    public List<UsageEntry> Projects { get; set; } = [];
    public Dictionary<string, int> Exports { get; set; } = [];

    /// <summary>High-water mark of the months count has seen. Bookkeeping for export caps only — free-project limits
    /// no longer depend on it.</summary>
    public string LastMonth { get; set; } = "";
}

/// <summary>Counts how many projects and exports the current user has actually made.
///
/// Two kinds of limits live here. The FREE project cap counts distinct project files that still exist on disk.
/// Exports are counted per month. PRO removes both ceilings.
///
/// A signed file in the user's data folder can be restored wholesale from a saved copy and the signature still
/// verifies. So the signed blob is also mirrored under a HKCU registry key, and on every load the two are
/// reconciled: projects from both are kept and the higher count wins per export month. Clearing one place no
/// longer clears the limit; to reset, both must go. HKCU is not tamper-proof against an administrator — the
/// counters are a gentle nudge, not a vault.</summary>
public static class Usage
{
    private static readonly object Gate = new();
    private static UsageData? _data;

    private const string RegistryKey = "Software\\SelvaRel\\ValvoLor\\Usage";
    private const string BlobValue = "State";
    private const string SaltValue = "Seed";
    private static string? _salt;

    /// <summary>Where the writable state lives, unless a test has pointed it somewhere else. Per-user Local AppData, never
    /// the install folder — see <see cref="UserSettings.DataFolder"/>.</summary>
    public static string FilePath => Path.Combine(UserSettings.DataFolder, "usage.json");

    /// <summary>Non-null only under test. Production always uses <see cref="FilePath"/>.</summary>
    public static string? OverridePath { get; set; }

    private static string StorePath => OverridePath ?? FilePath;

    /// <summary>Mirroring is skipped under test so the suite cannot touch the real machine's registry.</summary>
    private static bool UseRegistry => OverridePath is null && OperatingSystem.IsWindows();

    public static bool IsPro => Data.Plan == "Pro";

    /// <summary>Exports counted in the current export month.</summary>
    public static int ExportsThisMonth
    {
        get { lock (Gate) return CollectionExtensions.GetValueOrDefault(Data.Exports, MonthKey); }
    }

    /// <summary>The month exports are counted against — the later of the real month and anything already recorded, so the rule survives a calendar looking backwards.</summary>
    public static string MonthKey => EffectiveMonth(Data);

    private static string EffectiveMonth(UsageData data)
    {
        var now = Clock().ToString("yyyy-MM");
        // "yyyy-MM" is fixed-width and zero-padded, so ordinal order is calendar order. If the
        // clock reads a month earlier than LastMonth, exports still count against LastMonth.
        return string.CompareOrdinal(now, data.LastMonth) < 0 ? data.LastMonth : now;
    }

    /// <summary>The signing key: bound to this machine, this user and a random per-install salt.</summary>
    private static byte[] Key
        => SHA256.HashData(Encoding.UTF8.GetBytes(
            "ValvoLor·usage·v2·" + Environment.MachineName + "·" + Environment.UserName + "·" + InstallSalt));

    private static string InstallSalt
    {
        get
        {
            if (_salt is not null) return _salt;
            if (!UseRegistry) return _salt = "";

            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
                // A stored salt shorter than 16 characters is replaced. A new salt changes Key, so
                // blobs signed before it no longer verify.
                if (key.GetValue(SaltValue) is string existing && existing.Length >= 16) return _salt = existing;

                // 16 random bytes become a 32-character hex string, which passes the length check
                // above on later reads.
                var fresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                key.SetValue(SaltValue, fresh, RegistryValueKind.String);
                return _salt = fresh;
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
            {
                // The salt is cached, so the registry is not tried again until Reload.
                return _salt = "";
            }
        }
    }

    private static string Sign(string json)
        => Convert.ToHexString(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(json)));

    private static string Wrap(UsageData data)
    {
        var json = JsonSerializer.Serialize(data);
        // The data JSON is embedded verbatim because Verify re-signs the raw text of "data". Any
        // reformatting between here and there breaks the signature.
        return "{\"data\":" + json + ",\"sig\":\"" + Sign(json) + "\"}";
    }

    /// <summary>The counters inside a signed blob, or null when the blob is missing, malformed or its signature does not match.</summary>
    private static UsageData? Verify(string? wrapped)
    {
        if (string.IsNullOrWhiteSpace(wrapped)) return null;

        try
        {
            using var document = JsonDocument.Parse(wrapped);
            var json = document.RootElement.GetProperty("data").GetRawText();
            var signature = document.RootElement.GetProperty("sig").GetString() ?? "";
            // Sign produces uppercase hex, so only an uppercase signature matches. A length
            // mismatch also returns false.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(json)), Encoding.ASCII.GetBytes(signature)))
                return null;

            var data = JsonSerializer.Deserialize<UsageData>(json);
            if (data is null) return null;

            // An explicit JSON null can leave these null after deserializing, and later code
            // enumerates them without checks.
            data.Projects ??= [];
            data.Exports ??= [];
            data.LastMonth ??= "";
            return data;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Projects whose files still exist, each distinct file counted once.</summary>
    public static int ActiveProjects
    {
        get
        {
            // Entries with no path or a deleted file are not counted. Two ids pointing at the same
            // file, in any letter case, count once.
            lock (Gate)
                return Data.Projects.Where(p => p.Path is { } path && File.Exists(path))
                                    .Select(p => Normalize(p.Path!))
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .Count();
        }
    }

    /// <summary>
    /// With 2 active projects this gives 1. With 5 it gives 0, never a negative number.
    /// </summary>
    public static int ProjectsLeft => IsPro ? int.MaxValue : Math.Max(0, 3 - ActiveProjects);
    public static bool CanCreateProject => IsPro || ActiveProjects < 3;

    /// <summary>
    /// With 7 exports this month this gives 3.
    /// </summary>
    public static int ExportsLeft => IsPro ? int.MaxValue : Math.Max(0, 10 - ExportsThisMonth);
    public static bool CanExport => IsPro || ExportsThisMonth < 10;

    /// <summary>The first day of the next calendar month.</summary>
    public static DateTime NextReset
    {
        get
        {
            var now = Clock();
            // This follows the clock, not EffectiveMonth.
            return new DateTime(now.Year, now.Month, 1).AddMonths(1);
        }
    }

    /// <summary>The clock the counters see. Production reads the real one; a test swaps this for a frozen or
    /// advancing clock, and the month rule — the one the rollback hardening depends on — is exercised rather
    /// than merely described.</summary>
    public static Func<DateTime> Clock { get; set; } = static () => DateTime.Now;

    public static void ApplyServerPlan(bool pro)
    {
        lock (Gate)
        {
            var before = Data; var target = pro ? "Pro" : "Free";
            if (before.Plan == target) return;
            // Callers of Save hold Gate. Monitor locks are reentrant, so Save's own reads of Data
            // do not deadlock.
            before.Plan = target; Save();
        }
    }
    public static void RegisterProject(string projectId)
    {
        if (string.IsNullOrEmpty(projectId)) return;
        lock (Gate)
        {
            // A duplicate id is ignored and nothing is written.
            if (Data.Projects.Any(p => p.Id == projectId)) return;
            Data.Projects.Add(new UsageEntry { Id = projectId, Created = Clock() });
            Save();
        }
    }

    public static void AttachPath(string projectId, string? path)
    {
        if (string.IsNullOrEmpty(projectId)) return;
        lock (Gate)
        {
            var entry = Data.Projects.FirstOrDefault(p => p.Id == projectId);
            if (entry is null) return;

            // A null path stays null, because GetFullPath's ArgumentNullException is an
            // ArgumentException.
            var normalized = Normalize(path);
            // An unchanged path skips the write.
            if (string.Equals(entry.Path, normalized, StringComparison.OrdinalIgnoreCase)) return;

            entry.Path = normalized;
            Save();
        }
    }

    public static bool IsTracked(string projectId)
    {
        lock (Gate) return Data.Projects.Any(p => p.Id == projectId);
    }

    public static void CountExport()
    {
        lock (Gate)
        {
            var month = EffectiveMonth(Data);
            // The export counts against the effective month, so a backwards clock cannot land it
            // in an earlier, emptier month.
            Data.Exports[month] = CollectionExtensions.GetValueOrDefault(Data.Exports, month) + 1;
            Save();
        }
    }

    private static UsageData Data
    {
        get
        {
            // The state loads lazily on first use. After that, every read shares the same cached
            // instance.
            lock (Gate) return _data ??= Load();
        }
    }

    /// <summary>Forgets the cached counters and salt so the next read goes back to the file and the registry.</summary>
    public static void Reload()
    {
        lock (Gate)
        {
            // The salt is cleared together with the data, so the next Key derivation reads the
            // registry again.
            _salt = null;
            _data = null;
        }
    }

    private static UsageData Load()
    {
        UsageData? fromFile = null;
        try
        {
            if (File.Exists(StorePath))
                fromFile = Verify(File.ReadAllText(StorePath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        var fromRegistry = Verify(ReadRegistryBlob());

        var merged = new UsageData { Plan = "Free", LastMonth = "" };
        // The file comes first, so on a duplicate id the file's entry and its Path are the ones
        // kept.
        foreach (var source in new[] { fromFile, fromRegistry })
        {
            if (source is null) continue;

            // Either source saying Pro is enough.
            if (source.Plan == "Pro") merged.Plan = "Pro";
            if (string.CompareOrdinal(source.LastMonth, merged.LastMonth) > 0) merged.LastMonth = source.LastMonth;

            // The higher count wins per month. For example, counts of 4 and 6 for the same month
            // merge to 6.
            foreach (var (month, count) in source.Exports)
                merged.Exports[month] = Math.Max(CollectionExtensions.GetValueOrDefault(merged.Exports, month), count);

            foreach (var entry in source.Projects)
                if (!merged.Projects.Any(p => p.Id == entry.Id))
                    merged.Projects.Add(entry);
        }

        if (string.CompareOrdinal(Clock().ToString("yyyy-MM"), merged.LastMonth) > 0 && fromFile is null && fromRegistry is null)
            merged.LastMonth = "";

        return merged;
    }

    private static void Save()
    {
        var data = Data;
        // Save moves LastMonth forward, so a clock that later goes backwards still counts against
        // this month.
        data.LastMonth = EffectiveMonth(data);

        // Months before the current one are kept only as far back as the twelve most recent.
        foreach (var stale in data.Exports.Keys.Where(k => string.CompareOrdinal(k, data.LastMonth) < 0)
                                               .OrderByDescending(k => k)
                                               .Skip(12)
                                               .ToList())
            data.Exports.Remove(stale);

        var wrapped = Wrap(data);
        try
        {
            ProjectStorage.AtomicWrite(StorePath, wrapped, false, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed file write is only logged. The registry copy below is still written, so one
            // copy survives.
            Diagnostics.Log(e);
        }

        WriteRegistryBlob(wrapped);
    }

    private static string? ReadRegistryBlob()
    {
        if (!UseRegistry) return null;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            return key?.GetValue(BlobValue) as string;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static void WriteRegistryBlob(string wrapped)
    {
        if (!UseRegistry) return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            key.SetValue(BlobValue, wrapped, RegistryValueKind.String);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException) { }
    }

    private static string? Normalize(string? path)
    {
        try
        {
            return Path.GetFullPath(path!);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }
}
