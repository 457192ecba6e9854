namespace ValvoLor;

/// Одна точка активности: день, слова, сцены.
public sealed record ActivityPoint(DateOnly Day, int Words, int Scenes);
