using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ValvoLor;

/// A working day's journal — one JSON file per day. A day with nothing recorded has no file at all.
public static class WorkdayLog
{
    /// A slot of the per-minute workday summary, minutes.
    public const int SlotMinutes = 15;

    /// An idle gap counts as a break only from this long upward, minutes.
    public const int BreakMinutes = 10;

    /// One minute's word delta above this is a jump, not writing — a paste or an undo/redo of a large amount — and is not counted.
    public const int MaxWordsPerMinute = 600;

    public static string? OverrideFolder { get; set; }

    /// The folder of the day files; OverrideFolder takes precedence over the data folder.
    public static string Folder => OverrideFolder ?? Path.Combine(UserSettings.DataFolder, "Workday");

    /// A workday's file by its date.
    private static string FileFor(DateOnly day) => Path.Combine(Folder, day.ToString("yyyy-MM-dd") + ".json");

    /// The day's record, or an empty one. Corruption and a missing file are the same answer. Minutes are deduplicated and sorted.
    /// Files of 2 MB or more are not read.
    public static WorkDay Load(DateOnly day)
    {
        try
        {
            var path = FileFor(day);
            if (File.Exists(path) && new FileInfo(path).Length < 2_000_000)
            {
                var loaded = JsonSerializer.Deserialize<WorkDay>(File.ReadAllText(path));
                if (loaded is not null)
                {
                    loaded.Projects ??= new List<string>();
                    loaded.Minutes ??= new List<WorkMinute>();
                    loaded.Events ??= new List<WorkEvent>();
                    // Keeps minutes 0..1439 only, one per M: for duplicates the later entry wins.
                    // Record looks a minute up by M, so duplicates would split its counts.
                    loaded.Minutes = loaded.Minutes
                        .Where(m => m.M is >= 0 and < 1440)
                        .GroupBy(m => m.M).Select(g => g.Last())
                        .OrderBy(m => m.M).ToList();
                    // The date comes from the requested day, not the file body, and Save names the
                    // file by this Date.
                    loaded.Date = day.ToString("yyyy-MM-dd");
                    return loaded;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new WorkDay { Date = day.ToString("yyyy-MM-dd") };
    }

    /// Writes a day's record. Nothing recorded → no empty file. Writes go through ProjectStorage.AtomicWrite; a failure to write is
    /// recorded in the log.
    public static void Save(WorkDay day)
    {
        // This keeps the rule that a day with nothing recorded has no file, so Days lists only
        // days with data.
        if (day.Minutes.Count == 0 && day.Events.Count == 0) return;
        try
        {
            ProjectStorage.AtomicWrite(Path.Combine(Folder, day.Date + ".json"), JsonSerializer.Serialize(day));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diagnostics.Log(ex); }
    }

    /// The days with files, newest first, not more than 400.
    public static IReadOnlyList<DateOnly> Days()
    {
        try
        {
            if (!Directory.Exists(Folder)) return Array.Empty<DateOnly>();
            return Directory.EnumerateFiles(Folder, "????-??-??.json")
                .Select(f => DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyy-MM-dd", out var d) ? (DateOnly?)d : null)
                .Where(d => d is not null).Select(d => d!.Value)
                .OrderByDescending(d => d).Take(400).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<DateOnly>(); }
    }

    /// Records the passing minute in the day's record.
    /// `active`: whether work happened during the minute.
    /// `delta`: word delta over the minute; jumps above the per-minute limit are discarded.
    /// `project`: the project the minute belongs to.
    public static void Record(WorkDay day, int minute, bool active, int delta, string project)
    {
        if (minute is < 0 or >= 1440) return;
        // An active minute with a jump is still kept as active, with no words. An inactive one is
        // dropped below.
        if (Math.Abs(delta) > MaxWordsPerMinute) delta = 0;
        if (!active && delta == 0) return;
        var p = day.Projects.IndexOf(project);
        if (p < 0) { day.Projects.Add(project); p = day.Projects.Count - 1; }
        var record = day.Minutes.FirstOrDefault(m => m.M == minute);
        if (record is null)
        {
            record = new WorkMinute { M = minute };
            day.Minutes.Add(record);
        }
        // OR-ing means repeated calls for one minute never turn an active minute back to idle.
        record.A |= active;
        if (delta > 0) record.Add += delta;
        else record.Del += -delta;
        // The project of the last call for the minute wins.
        record.P = p;
    }

    /// Records an event. The event log is bounded at 2000 entries.
    public static void Note(WorkDay day, int minute, string kind)
    {
        if (minute is < 0 or >= 1440) return;
        day.Events.Add(new WorkEvent { M = minute, K = kind });
        // The oldest entries are dropped, so the newest 2000 remain.
        if (day.Events.Count > 2000) day.Events.RemoveRange(0, day.Events.Count - 2000);
    }

    /// The day's summary.
    public static WorkdaySummary Summarize(WorkDay day)
    {
        var date = DateOnly.TryParseExact(day.Date, "yyyy-MM-dd", out var d) ? d : DateOnly.FromDateTime(DateTime.Today);
        int Count(string kind) => day.Events.Count(e => e.K == kind);
        var minutes = day.Minutes.OrderBy(m => m.M).ToList();
        if (minutes.Count == 0) return new WorkdaySummary(date, -1, -1, 0, 0, 0, Array.Empty<WorkSlot>(), Array.Empty<WorkProject>(), Array.Empty<WorkBreak>(), -1, Count("focus"), Count("meditation"), Count("export"), Count("save"));
        var first = minutes[0].M;
        var last = minutes[^1].M;

        var slots = new List<WorkSlot>();
        // The first slot starts at first rounded down to a multiple of 15: first 547 starts slots
        // at 540, 555, and so on, up to the slot holding last.
        for (var s = first / SlotMinutes * SlotMinutes; s <= last; s += SlotMinutes)
        {
            var inside = minutes.Where(m => m.M >= s && m.M < s + SlotMinutes).ToList();
            slots.Add(new WorkSlot(s, inside.Sum(m => m.Add), inside.Sum(m => m.Del), inside.Count(m => m.A)));
        }

        var activeAt = minutes.Where(m => m.A).Select(m => m.M).ToList();
        var breaks = new List<WorkBreak>();
        for (var i = 1; i < activeAt.Count; i++)
        {
            // Only active minutes bound a gap. Active 600 and 615 give gap 14 and a break starting
            // at 601.
            var gap = activeAt[i] - activeAt[i - 1] - 1;
            if (gap >= BreakMinutes) breaks.Add(new WorkBreak(activeAt[i - 1] + 1, gap));
        }

        // A project index outside Projects is shown as a dash.
        var projects = minutes.GroupBy(m => m.P)
            .Select(g => new WorkProject(g.Key >= 0 && g.Key < day.Projects.Count ? day.Projects[g.Key] : "—", g.Count(m => m.A), g.Sum(m => m.Add), g.Sum(m => m.Del)))
            .OrderByDescending(p => p.Active).ThenByDescending(p => p.Added).ToList();

        // Hours are grouped in ascending order, so a tie goes to the earliest hour. The result is
        // -1 when no words were added.
        var bestHour = minutes.Where(m => m.Add > 0).GroupBy(m => m.M / 60).OrderByDescending(g => g.Sum(m => m.Add)).Select(g => g.Key).FirstOrDefault(-1);
        return new WorkdaySummary(date, first, last, activeAt.Count, minutes.Sum(m => m.Add), minutes.Sum(m => m.Del), slots, projects, breaks, bestHour, Count("focus"), Count("meditation"), Count("export"), Count("save"));
    }

    /// Minute of the day as HH:mm, or a dash for none.
    public static string Clock(int minute) => minute >= 0 ? $"{minute / 60:00}:{minute % 60:00}" : "—";

    /// <summary>
    /// 90 gives "1 ч 30 мин", 120 gives "2 ч".
    /// </summary>
    public static string Duration(int minutes) => minutes < 60 ? minutes + " мин" : minutes % 60 == 0 ? $"{minutes / 60} ч" : $"{minutes / 60} ч {minutes % 60} мин";
}
