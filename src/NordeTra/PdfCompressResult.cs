namespace NordeTra;

// Niveau de rastérisation PDF : résolution (DPI) et qualité JPEG.
internal sealed record PdfLevel(int Dpi, int Quality);

/// <summary>
/// Positional record, so reordering parameters changes deconstruction order for callers.
/// </summary>
internal sealed record PdfCompressResult(string Path, long Before, long After, bool Skipped, bool Reached);
