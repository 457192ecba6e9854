/*
 * Holds per-scene data. SceneData carries identity, blocks, runtime and card settings plus a
 * SceneProductionData record, and CardPalette maps card color keys to display names and hex
 * values. Only RuntimeLabel and CardColor raise PropertyChanged, and only when the value actually
 * changes; changes to other properties aren't announced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using static ValvoLor.OdtExport;

namespace ValvoLor;

public sealed class SceneProductionData
{
    public string Costumes { get; set; } = "";
    public string Props { get; set; } = "";
    public string ObjectPositions { get; set; } = "";
    public string CharacterState { get; set; } = "";
    public string TimeOfDay { get; set; } = "";
    public string Takes { get; set; } = "";
    public string ShootStatus { get; set; } = "Не снято";
    public bool HasExtras { get; set; }
    public bool HasTransport { get; set; }
    public bool HasVfx { get; set; }
    public bool IsNight { get; set; }
    public long EstimatedCostKzt { get; set; }
    public string DnaGoal { get; set; } = "";
    public string DnaConflict { get; set; } = "";
    public string DnaObstacle { get; set; } = "";
    public string DnaChange { get; set; } = "";
    public string DnaEnding { get; set; } = "";
    public List<string> PlotThreads { get; set; } = [];
    /// <summary>
    /// These default dictionaries compare keys ignoring case, so "Key" and "KEY" address the same
    /// entry.
    /// </summary>
    public Dictionary<string, string> KnowledgeByCharacter { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ObjectStates { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> CharacterStates { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string RewriteText { get; set; } = "";
    public string RevisionColor { get; set; } = "Белая";
    public Dictionary<string, string> Translations { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class SceneData : INotifyPropertyChanged
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Number { get; set; } = "01";
    public string Title { get; set; } = "Новая сцена";
    public string Summary { get; set; } = "";
    public string Notes { get; set; } = "";
    public int Minutes { get; set; } = 2;
    /// <summary>
    /// Left out of JSON serialization; it is display state that starts as "≈ 00:00" and notifies
    /// listeners when it changes.
    /// </summary>
    [JsonIgnore]
    public string RuntimeLabel
    {
        get => _runtimeLabel;
        set { if (_runtimeLabel == value) return; _runtimeLabel = value; PropertyChanged?.Invoke(this, new(nameof(RuntimeLabel))); }
    }
    private string _runtimeLabel = "≈ 00:00";
    public double? RuntimeOverrideSeconds { get; set; }
    public string Status { get; set; } = "Черновик";
    public string CardColor
    {
        get => _cardColor;
        // A null assignment is stored as "Default"; any other string is kept as given, even one
        // that CardPalette.IsKnown rejects.
        set { value ??= "Default"; if (_cardColor == value) return; _cardColor = value; PropertyChanged?.Invoke(this, new(nameof(CardColor))); }
    }
    private string _cardColor = "Default";
    public bool Bookmarked { get; set; }
    public int Phase { get; set; }
    public List<BlockData> Blocks { get; set; } = [];
    public SceneProductionData Production { get; set; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;
}

public static class CardPalette
{
    public static readonly (string Key, string Name, string Hex)[] Colors = [
        ("Default","Без цвета",""),("Ruby","Красный","#D0505F"),("Copper","Оранжевый","#D9774A"),
        ("Amber","Жёлтый","#D2A033"),("Mint","Зелёный","#3FA27F"),("Teal","Бирюзовый","#2B9CB0"),
        ("Blue","Синий","#5B7FDB"),("Purple","Фиолетовый","#9473CF"),("Pink","Розовый","#D46BA6"),
        ("Graphite","Серый","#7C8494")];
    /// <summary>
    /// A null key returns false without searching.
    /// </summary>
    public static bool IsKnown(string key) => key is not null && Array.Exists(Colors, c => c.Key == key);
    /// <summary>
    /// Array.Find returns a default tuple when no key matches, and its null Hex becomes "":
    /// Hex("Ruby") gives "#D0505F", while Hex("Unknown") gives "". Name falls back the same way to
    /// the Default entry's name.
    /// </summary>
    public static string Hex(string key) => Array.Find(Colors, c => c.Key == key).Hex ?? "";
    public static string Name(string key) => Array.Find(Colors, c => c.Key == key).Name ?? "Без цвета";
}
