namespace ValvoLor;

/// <summary>
/// What the author actually did each minute, so the statistics are *their*
/// statistics rather than anyone else's guess. One compact line per minute of
/// writing, never a keystroke log.
/// </summary>
public sealed class WorkDay
{
    public string Date { get; set; } = "";

    /// <summary>Projects worked on that day, by name.</summary>
    public List<string> Projects { get; set; } = new();

    public List<WorkMinute> Minutes { get; set; } = new();

    /// <summary>Things like a deleted scene; shown in the timeline.</summary>
    public List<WorkEvent> Events { get; set; } = new();
}

/// <summary>
/// A minute at 14:30 has M = 870. P stays -1, which indexes nothing in the day's Projects, until a
/// project is assigned.
/// </summary>
public sealed class WorkMinute
{
    /// <summary>Minutes since local midnight.</summary>
    public int M { get; set; }

    /// <summary>Index into the day's projects list.</summary>
    public int P { get; set; } = -1;

    /// <summary>Whether the author actually typed in that minute.</summary>
    public bool A { get; set; }

    public int Add { get; set; }

    public int Del { get; set; }
}

public sealed class WorkEvent
{
    public int M { get; set; }

    public string K { get; set; } = "";
}

/// <summary>A row of the work timeline, nothing written in it.</summary>
public sealed record WorkSlot(int Start, int Added, int Removed, int Active);

public sealed record WorkProject(string Name, int Active, int Added, int Removed);

public sealed record WorkBreak(int Start, int Length);
