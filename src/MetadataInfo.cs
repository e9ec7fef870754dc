namespace NordeTra;

/// <summary>Une métadonnée affichée dans la fenêtre, telle quelle (pas d'interprétation).</summary>
internal sealed record MetaEntry(string Group, string Name, string Value)
{
    public string Label => Group + " · " + Name;
}

/// <summary>Les champs humains éditables, communs à tous les formats.</summary>
internal sealed class MetaFields
{
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public string Copyright { get; set; } = "";
}

internal sealed record MetaInfo(MetaKind Kind, List<MetaEntry> Entries, MetaFields Fields, string? Note);

/// <summary>Champs réellement modifiables pour un format donné.</summary>
internal readonly record struct MetaEditable(bool Title, bool Author, bool Description, bool Copyright);
