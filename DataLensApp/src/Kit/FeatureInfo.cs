namespace DataLens.App.Kit;

/// <summary>Intro card data for a page: what it shows, where its data comes from, and where it lives.</summary>
public sealed record FeatureInfo(
    string Key,
    string Title,
    string Glyph,
    Windows.UI.Color Color,
    string Summary,
    string Reads,
    string Tabs);
