/*
 * Immutable diagnostic with title, detail, severity and an optional location.
 */
namespace ValvoLor;

public sealed record SmartDiagnosticItem(string Title, string Detail, string Severity, string? SceneId = null, int? BlockIndex = null);
