/*
 * Contract for components that build an AnalysisReport from a ProjectData asynchronously, taking a
 * cancellation token.
 */
namespace ValvoLor;

public interface IScriptAnalyzer
{
    string Name { get; }
    bool NeedsNetwork { get; }
    Task<AnalysisReport> AnalyzeAsync(ProjectData project, CancellationToken token);
}
