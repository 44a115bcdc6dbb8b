namespace SoundBoard.App.Services;

/// <summary>One randomized card and its public number.</summary>
public sealed record BingoCard(int Number, IReadOnlyList<string> Cells);

/// <summary>Cards generated from one playlist snapshot.</summary>
public sealed record BingoBatch(string PlaylistName, string Code, IReadOnlyList<BingoCard> Cards);
