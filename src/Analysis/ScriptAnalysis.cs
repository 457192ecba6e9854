/*
 * Lays scene timings out as proportional horizontal slots on a zoomable timeline and converts
 * between pixel positions, times and insertion indices; it also parses clock strings and defines
 * the per-scene and per-location statistic records. TimelineMap builds every slot once in its
 * constructor, and its lookups binary-search those slots, which are stored in increasing X order.
 */
using System.Globalization;

namespace ValvoLor;

/// <summary>Position and duration of one scene on the timeline.</summary>
public sealed record TimelineSlot(string SceneId, double Start, double Seconds, double X, double Width)
{ public double End => Start + Seconds;
}

/// <summary>Immutable positions and durations for a whole-screenplay timeline.</summary>
public sealed class TimelineMap
{ public IReadOnlyList<TimelineSlot> Slots { get; }
  public double Width { get; }
  public double Scale { get; }
  public double Total => Slots.Count == 0 ? 0 : Slots[^1].End;
  public TimelineMap(IReadOnlyList<SceneTiming> times, double viewport, double zoom)
  { viewport = Math.Max(100, double.IsFinite(viewport) ? viewport : 100);
    zoom = Math.Clamp(double.IsFinite(zoom) ? zoom : 1, 1, 64);
    // Each scene gets a fixed 18 pixels plus a share of the remaining width in proportion to its
    // seconds; for example, a 500 viewport at zoom 1 with 10 scenes totalling 100 s gives wanted
    // 492 and Scale (492-180)/100 = 3.12.
    double wanted = Math.Max(viewport * zoom - 8, times.Count * 18); double total = times.Sum(t => Math.Max(0, t.Seconds));
    // Slots start at a 4-pixel margin, which the constructor mirrors on the right when it sets
    // Width.
    Scale = Math.Max(.01, (wanted - times.Count * 18) / Math.Max(1, total)); var slots = new List<TimelineSlot>(times.Count); double x = 4;
    foreach (var t in times) { double w = 18 + Math.Max(0, t.Seconds) * Scale; slots.Add(new(t.SceneId, t.Start, t.Seconds, x, w)); x += w; }
    Slots = slots; Width = Math.Max(viewport, x + 4); }
  public double TimeAt(double x)
  { if (Slots.Count == 0) return 0; int lo = 0, hi = Slots.Count - 1;
    // Finds the first slot whose right edge reaches x; an x beyond the end lands on the last slot,
    // and the clamp then pins the result to that slot's end.
    while (lo < hi) { int m = (lo + hi) / 2; if (x > Slots[m].X + Slots[m].Width) lo = m + 1; else hi = m; }
    var slot = Slots[lo]; return slot.Start + Math.Clamp((x - slot.X) / slot.Width, 0, 1) * slot.Seconds; }
  public double XAt(double seconds)
  { if (Slots.Count == 0) return 4; if (!double.IsFinite(seconds) || seconds <= 0) return Slots[0].X;
    if (seconds >= Total) return Slots[^1].X + Slots[^1].Width;
    int lo = 0, hi = Slots.Count - 1;
    // Finds the first slot whose End is greater than seconds.
    while (lo < hi) { int m = (lo + hi) / 2; if (seconds >= Slots[m].End) lo = m + 1; else hi = m; }
    int index = lo; var s = Slots[Math.Clamp(index, 0, Slots.Count - 1)];
    // A zero-length slot maps to its left edge.
    return s.X + (s.Seconds > 0 ? Math.Clamp((seconds - s.Start) / s.Seconds, 0, 1) * s.Width : 0); }
  public int InsertionAt(double x)
  { int lo = 0, hi = Slots.Count; while (lo < hi) { int m = (lo + hi) / 2; if (x < Slots[m].X + Slots[m].Width / 2) hi = m; else lo = m + 1; } return lo; }
  public static bool TryTime(string value, out double seconds)
  { seconds = 0; var parts = value.Trim().Replace(',', '.').Split(':'); if (parts.Length is < 1 or > 3) return false;
    // Only the last part may have a fraction, and every part after the first must be below 60.
    for (int i = 0; i < parts.Length; i++) if (!double.TryParse(parts[i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double part) || !double.IsFinite(part) || part < 0 || i > 0 && part >= 60 || i < parts.Length - 1 && part != Math.Floor(part)) return false; else seconds = seconds * 60 + part;
    return double.IsFinite(seconds); }
}

/// <summary>Recomputed production metrics for one scene card.</summary>
public sealed record SceneStatistic(string Id, string Number, string Title, int Phase, string Status, int Words, int BodyWords, int Characters, int DialogueWords, int Turns, int OrphanDialogues, double Seconds, bool Manual, string Place, string Time, string Setting, IReadOnlyList<string> Issues)
{ public string Duration => (Manual ? "" : "≈ ") + RuntimeEstimate.Clock(Seconds);
  public string Detail => $"{Words} слов · {Turns} реплик · {Status}";
  public string Warning => string.Join(" · ", Issues);
}

/// <summary>Screen footprint of one location within the screenplay.</summary>
public sealed record LocationStatistic(string Name, int Scenes, double Seconds);
