/*
 * Nested data types that the main window's partial class uses for playback, settings, chat, script
 * statistics, breathing steps and reports; all are passive holders except for StatAnimation's
 * default Apply delegate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ValvoLor;

public partial class MainWindow : Window {
    private sealed record PlaybackSpan(Paragraph First, Paragraph Last, double Start, double End);

    // ====================================================================
    // Settings.
    // ====================================================================

    private sealed record SettingRow(int Page, string Title, string Description, FrameworkElement Element);
    /// <summary>
    /// As a record, two chat lines are equal only when every field matches, so equal Id values
    /// alone do not make them equal.
    /// </summary>
    private sealed record ChatLine(long Id, int User, DateTime At, string Text, string Scene, bool Unreadable);

    // ====================================================================
    // Script statistics.
    // ====================================================================

    private sealed record StatisticsResult(
        ScriptStatistics Data,
        IReadOnlyList<SceneTiming> Times,
        int Pages);

    /// <summary>
    /// SceneId defaults to null, so a row can be built from just its three text values.
    /// </summary>
    private sealed record StatisticsRow(
        string Title, string Detail, string Extra, string? SceneId = null);

    /// <summary>
    /// A mutable class rather than a record, so its fields can be reassigned in place.
    /// </summary>
    private sealed class StatAnimation {
        public double Start;
        public double Duration;
        /// <summary>
        /// The default no-op lets Apply be called safely before any action is assigned.
        /// </summary>
        public Action<double> Apply = _ => { };
    }

    private sealed record StatisticScenePoint(SceneData Scene, int Index, double Seconds);
    private sealed record BreathStep(string Word, double Seconds, int Motion);
    private sealed partial record ReportData(
        WorkdaySummary Day, IReadOnlyList<WorkdaySummary> Week);
}
