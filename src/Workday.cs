/*
 * Carries one day's computed work totals; Summarize fills it and passes -1 for First when no
 * minutes were recorded.
 */
using System;
using System.Collections.Generic;

#nullable disable warnings
namespace ValvoLor;

/// Summary of the workday.
public sealed record WorkdaySummary(DateOnly Day, int First, int Last, int ActiveMinutes,
    int Added, int Removed, IReadOnlyList<WorkSlot> Slots, IReadOnlyList<WorkProject> Projects,
    IReadOnlyList<WorkBreak> Breaks, int BestHour, int FocusSessions, int Meditations, int Exports, int Saves)
{
    public bool IsEmpty => First < 0;
    /// <summary>
    /// Counts both ends inclusively, so First 540 and Last 599 give 60.
    /// </summary>
    public int Span => IsEmpty ? 0 : Last - First + 1;
    public int Net => Added - Removed;
}
