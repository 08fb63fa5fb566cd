namespace OBMENIA.SoundMachine.Catalog;

/// <summary>A station as listed by the catalog.</summary>
public sealed record SmStation(string Id, string Name, string? Description, string? ArtworkUrl);

/// <summary>A mix or a schedule of the account: its id and display name.</summary>
public sealed record SmSource(string Id, string Name);
