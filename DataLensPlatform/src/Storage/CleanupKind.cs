/*
 * Declares two enums: five cleanup kinds and three risk levels.
 */
namespace DataLens.Platform.Storage;

public enum CleanupKind { TrashContents, TrashPaths, EmptyRecycleBin, RevealOnly, Command }

/// <summary>
/// Underlying values run 0 to 2, Safe lowest, Caution highest.
/// </summary>
public enum Risk { Safe, Review, Caution }
