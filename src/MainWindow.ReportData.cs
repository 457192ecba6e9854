/*
 * Pairs one day's summary with that week's summaries.
 */
using System.Collections.Generic;

namespace ValvoLor;

public partial class MainWindow
{
    private sealed record ReportData(WorkdaySummary Day, IReadOnlyList<WorkdaySummary> Week);
}
