/*
 * Reads, checks and writes screenplay projects as JSON, and keeps rolling backups beside each
 * project file. Load and Deserialize go through a size check, parsing and Validate. Save and
 * Serialize run Validate before writing. Validate repairs the object in place and throws
 * InvalidDataException only for damage it cannot repair. AtomicWrite writes to a temporary file
 * and then moves it over the target. It can first copy the old file into a ".backups" folder, and
 * HistoryDue and Backups read that folder back through its timestamped file names.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;

namespace ValvoLor;

public static class ProjectStorage
{
    /// <summary>
    /// Enums are written as their names rather than numbers, so a reordered enum does not change
    /// what saved files mean. Output is compact to keep files under the size cap.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// 80 × 1024 × 1024 = 83,886,080 bytes. The cap is compared against UTF-8 byte counts and file
    /// lengths, not string lengths.
    /// </summary>
    public const long MaxBytes = 80 * 1024 * 1024;
    public const long MaxFileBytes = MaxBytes;

    public static string Serialize(ProjectData project)
    {
        // Validation runs before serializing, so the saved JSON always has FormatVersion 2 and has
        // no null collections.
        Validate(project);
        var json = JsonSerializer.Serialize(project, Options);
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new InvalidDataException("Проект превышает 80 МБ.");
        return json;
    }

    public static ProjectData Deserialize(string json)
    {
        // The size is checked before parsing, so an oversized string is rejected without building
        // the object graph.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new InvalidDataException("Проект превышает 80 МБ.");
        var p = JsonSerializer.Deserialize<ProjectData>(json, Options) ?? throw new InvalidDataException("Пустой проект.");
        Validate(p);
        return p;
    }

    public static ProjectData Load(string path)
    {
        // Checks the length on disk before reading the file into memory. Deserialize then checks
        // the decoded text again.
        if (new FileInfo(path).Length > MaxBytes) throw new InvalidDataException("Проект превышает 80 МБ.");
        return Deserialize(File.ReadAllText(path, System.Text.Encoding.UTF8));
    }

    /// <summary>
    /// Mutates the project in place. It fills nulls with defaults, clamps numbers and replaces bad
    /// IDs. It throws only for null list entries, unknown block kinds, a bad version, a bad scene
    /// count, too many blocks or an oversized vault file.
    /// </summary>
    public static void Validate(ProjectData p)
    {
        if (p.FormatVersion is not (1 or 2)) throw new InvalidDataException("Неподдерживаемая версия проекта.");
        if (p.Scenes == null || p.Scenes.Count == 0 || p.Scenes.Count > 2000) throw new InvalidDataException("Неверный список сцен.");
        p.Title = string.IsNullOrWhiteSpace(p.Title) ? "Новый сценарий" : p.Title;
        p.Notes ??= ""; p.Characters ??= new(); p.Timing ??= new();
        // Out-of-range values are pulled to the nearest bound rather than rejected. For example,
        // 400 dialogue words per minute becomes 300 and 20 becomes 60.
        p.Timing.DialogueWordsPerMinute = Math.Clamp(p.Timing.DialogueWordsPerMinute, 60, 300);
        p.Timing.ActionWordsPerMinute = Math.Clamp(p.Timing.ActionWordsPerMinute, 60, 360);
        // NaN or infinity cannot be clamped meaningfully, so it is reset to 0.7 s. A finite 9
        // becomes 5.
        p.Timing.PausePerCueSeconds = double.IsFinite(p.Timing.PausePerCueSeconds) ? Math.Clamp(p.Timing.PausePerCueSeconds, 0, 5) : .7;
        p.Materials ??= new StoryMaterials();
        p.Materials.Normalize();
        p.TitlePage ??= new TitlePageData();
        p.TitlePage.Author ??= ""; p.TitlePage.Subtitle ??= ""; p.TitlePage.BasedOn ??= ""; p.TitlePage.Draft ??= ""; p.TitlePage.Contact ??= ""; p.TitlePage.Copyright ??= "";
        p.PaperSize = p.PaperSize == "Letter" ? "Letter" : "A4";
        p.WriterComments ??= new(); p.DialogueProposals ??= new(); p.Relations ??= new(); p.ResearchVault ??= new(); p.WorldRules ??= new(); p.DeletedScenes ??= new();
        // This must run before the scene loop, because scenes without their own revision colour
        // inherit this value.
        p.RevisionColor = string.IsNullOrWhiteSpace(p.RevisionColor) ? "Белая" : p.RevisionColor;
        // Missing IDs and IDs over 64 characters get a fresh 32-character hex GUID.
        if (string.IsNullOrWhiteSpace(p.ProjectId) || p.ProjectId.Length > 64) p.ProjectId = Guid.NewGuid().ToString("N");
        p.Watermark = (p.Watermark ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (p.Watermark.Length > 80) p.Watermark = p.Watermark[..80];
        p.BudgetLimitKzt = Math.Clamp(p.BudgetLimitKzt, 0, 10_000_000_000);
        // Scene IDs must be unique across both live and deleted scenes. The block limit also
        // counts both lists together.
        var ids = new HashSet<string>(); int blocks = 0;
        foreach (var s in p.Scenes.Concat(p.DeletedScenes))
        {
            if (s == null) throw new InvalidDataException("Повреждённая сцена.");
            // If an ID is empty or already seen, it is regenerated and registered. The first scene
            // with a given ID keeps it, and later duplicates get new IDs.
            if (string.IsNullOrEmpty(s.Id) || !ids.Add(s.Id)) { s.Id = Guid.NewGuid().ToString("N"); ids.Add(s.Id); }
            s.Title ??= "Новая сцена"; s.Summary ??= ""; s.Notes ??= ""; s.Number ??= "01";
            s.Minutes = Math.Clamp(s.Minutes, 1, 240);
            s.Phase = Math.Clamp(s.Phase, 0, 3);
            s.Status = s.Status is "Готово" or "На правку" ? s.Status : "Черновик";
            s.CardColor = CardPalette.IsKnown(s.CardColor) ? s.CardColor : "Default";
            // A NaN override is dropped to null. A finite one is kept within 1 s to 4 h, so 20000
            // becomes 14400.
            if (s.RuntimeOverrideSeconds is double manual) s.RuntimeOverrideSeconds = double.IsFinite(manual) ? Math.Clamp(manual, 1, 4 * 3600) : null;
            s.Production ??= new SceneProductionData();
            s.Production.Costumes ??= ""; s.Production.Props ??= ""; s.Production.ObjectPositions ??= ""; s.Production.CharacterState ??= "";
            s.Production.TimeOfDay ??= ""; s.Production.Takes ??= ""; s.Production.ShootStatus ??= "Не снято";
            s.Production.DnaGoal ??= ""; s.Production.DnaConflict ??= ""; s.Production.DnaObstacle ??= ""; s.Production.DnaChange ??= ""; s.Production.DnaEnding ??= "";
            s.Production.PlotThreads ??= new(); s.Production.PlotThreads.RemoveAll(string.IsNullOrWhiteSpace);
            s.Production.EstimatedCostKzt = Math.Clamp(s.Production.EstimatedCostKzt, 0, 10_000_000_000);
            s.Production.KnowledgeByCharacter = NormalizeMap(s.Production.KnowledgeByCharacter);
            s.Production.ObjectStates = NormalizeMap(s.Production.ObjectStates);
            s.Production.CharacterStates = NormalizeMap(s.Production.CharacterStates);
            s.Production.RewriteText ??= ""; s.Production.RevisionColor ??= p.RevisionColor;
            s.Production.Translations = NormalizeMap(s.Production.Translations);
            s.Blocks ??= new();
            // An empty scene gets a single empty Action block, so later code can assume every
            // scene has at least one block.
            if (s.Blocks.Count == 0) s.Blocks.Add(BlockData.TextBlock(BlockKind.Action, ""));
            blocks += s.Blocks.Count; if (blocks > 50000) throw new InvalidDataException("Слишком много абзацев в проекте.");
            foreach (var b in s.Blocks)
            {
                if (b == null || !Enum.IsDefined(b.Kind)) throw new InvalidDataException("Повреждённый тип абзаца.");
                b.Runs ??= new();
                // Version 1 files store explicit false flags. These become null, so the runs match
                // version 2 files, where an unset flag is null.
                foreach (var r in b.Runs) { if (r == null) throw new InvalidDataException("Повреждённый текст."); r.Text ??= ""; if (p.FormatVersion == 1) { if (r.Bold == false) r.Bold = null; if (r.Italic == false) r.Italic = null; if (r.Underline == false) r.Underline = null; } }
            }
        }
        foreach (var c in p.Characters) { if (c == null) throw new InvalidDataException("Повреждённый персонаж."); c.Name ??= ""; c.Role ??= ""; c.Description ??= ""; }
        foreach (var c in p.WriterComments) { if (c == null) throw new InvalidDataException("Повреждённые данные: WriterComments."); c.SceneId ??= ""; c.Author ??= "Автор"; c.Text ??= ""; }
        foreach (var v in p.DialogueProposals) { if (v == null) throw new InvalidDataException("Повреждённые данные: DialogueProposals."); v.SceneId ??= ""; v.Author ??= "Автор"; v.Original ??= ""; v.Alternative ??= ""; }
        foreach (var r in p.Relations) { if (r == null) throw new InvalidDataException("Повреждённые данные: Relations."); r.From ??= ""; r.To ??= ""; r.Type ??= "Связь"; r.FromSceneId ??= ""; r.ToSceneId ??= ""; }
        foreach (var r in p.ResearchVault)
        {
            if (r == null) throw new InvalidDataException("Повреждённые данные: ResearchVault.");
            r.Title ??= ""; r.Type ??= "Заметка"; r.Reference ??= ""; r.Notes ??= ""; r.FileName ??= "";
            if (r.EmbeddedData is { Length: > 20 * 1024 * 1024 }) throw new InvalidDataException("Один файл Research Vault не может превышать 20 МБ.");
        }
        foreach (var r in p.WorldRules) { if (r == null) throw new InvalidDataException("Повреждённые данные: WorldRules."); r.Rule ??= ""; r.ContradictionPhrase ??= ""; }
        // This is set last, so version-1-specific fixes above still see the original version.
        p.FormatVersion = 2;
    }

    /// <summary>
    /// Returns a case-insensitive map with no null values. When the input already meets both
    /// conditions, the same instance is returned, so nothing is copied.
    /// </summary>
    private static Dictionary<string, string> NormalizeMap(Dictionary<string, string>? source)
    {
        if (source == null) return new(StringComparer.OrdinalIgnoreCase);
        if (StringComparer.OrdinalIgnoreCase.Equals(source.Comparer) && source.Values.All(v => v != null)) return source;
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys that differ only in case collapse into one entry. Whichever key is enumerated later
        // overwrites the other.
        foreach (var pair in source) map[pair.Key] = pair.Value ?? "";
        return map;
    }

    /// <summary>
    /// Passes no history gap. HistoryDue treats that as due, so every Save over an existing file
    /// makes a backup.
    /// </summary>
    public static void Save(string path, ProjectData project, bool keepHistory = true)
    {
        var json = Serialize(project);
        AtomicWrite(path, json, keepHistory);
    }

    public static string BackupDirectory(string path) => Path.GetFullPath(path) + ".backups";

    public static string CreateManualVersion(string path, ProjectData project)
    {
        // Refuses plaintext snapshots of private projects and of files without the .valvolor
        // extension.
        if (project.PrivateModeEnabled || !path.EndsWith(".valvolor", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Снимки защищённых проектов в открытом виде запрещены.");
        var dir = BackupDirectory(path); Directory.CreateDirectory(dir);
        // The "manual_" prefix keeps these files out of automatic pruning and out of HistoryDue.
        // The random suffix avoids name collisions within the same tick.
        var target = Path.Combine(dir, "manual_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff") + "_" + Guid.NewGuid().ToString("N")[..6] + ".valvolor");
        // History is off here, so writing a snapshot neither backs itself up nor prunes.
        AtomicWrite(target, Serialize(project), false);
        return target;
    }

    public static bool HistoryDue(string path, TimeSpan? gap)
    {
        // Интервал считается по UTC-метке снимка. Локальное время нельзя использовать:
        // смена UTC+5/Астана, ручная смена календаря или перенос файла менялятся местами,
        // поэтому <c>last</c> становится в будущем, а Save навсегда пропускает создание резерва.
        if (gap is null or { TotalSeconds: <= 0 }) return true;
        // Backups are sorted in descending order, so "manual_" names come first and fail the digit
        // test. The first automatic name found is the newest one, because its timestamp sorts
        // lexically.
        foreach (var backup in Backups(path))
        {
            var name = Path.GetFileName(backup);
            if (name.Length >= 15 && char.IsDigit(name[0])
                && DateTime.TryParseExact(name[..15], "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var last))
                return DateTime.UtcNow - last >= gap.Value;
        }
        return true;
    }

    /// <summary>
    /// Only files with the project's extension count. Newest-first order depends on the fixed-width
    /// UTC timestamps in the names.
    /// </summary>
    public static IReadOnlyList<string> Backups(string path)
    {
        var dir = BackupDirectory(path); if (!Directory.Exists(dir)) return Array.Empty<string>();
        return Directory.GetFiles(dir, "*" + Path.GetExtension(path)).OrderByDescending(x => x, StringComparer.Ordinal).ToArray();
    }

    public static void AtomicWrite(string path, string text, bool keepHistory = false, TimeSpan? historyGap = null)
    {
        var full = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // A GUID name plus CreateNew means two writers never share a temporary file.
        var tmp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var b = new System.Text.UTF8Encoding(false).GetBytes(text);
                // Flush(true) pushes the bytes to disk before the move, so a crash leaves either
                // the old file or the complete new one. The encoder writes no BOM.
                fs.Write(b); fs.Flush(true);
            }
            // The old file is copied before it is replaced. Otherwise its last contents would be
            // lost.
            if (keepHistory && File.Exists(full) && HistoryDue(full, historyGap))
            {
                var dir = BackupDirectory(full); Directory.CreateDirectory(dir);
                var dest = Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff") + "_" + Guid.NewGuid().ToString("N")[..6] + Path.GetExtension(full));
                File.Copy(full, dest, false);
            }
            // Replaces the target in one move. If anything earlier throws, the target is untouched
            // and the finally block removes the temporary file.
            File.Move(tmp, full, true);
            // Keeps the 20 newest automatic backups and deletes the rest. Delete failures are
            // ignored so that a successful save is not reported as failed.
            if (keepHistory)
                foreach (var old in Backups(full).Where(f => !Path.GetFileName(f).StartsWith("manual_", StringComparison.OrdinalIgnoreCase)).Skip(20))
                    try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// Makes a deep copy by round-tripping through JSON. The copy then gets a new ID so it does not
    /// collide with the original in Validate.
    /// </summary>
    public static SceneData Duplicate(SceneData original)
    {
        var copy = JsonSerializer.Deserialize<SceneData>(JsonSerializer.Serialize(original, Options), Options)!;
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Title += " — копия";
        return copy;
    }
}

/// <summary>
/// Locates a match inside a scene block by start offset and length, and carries preview text for
/// display.
/// </summary>
public sealed record SearchHit(string SceneId, string SceneTitle, int BlockIndex, int Start, int Length, string Preview)
{
    public override string ToString() => $"{SceneTitle}  ·  {Preview}";
}
