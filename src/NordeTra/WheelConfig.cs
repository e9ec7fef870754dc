namespace NordeTra;

// Filtre des roues (Paramètres › Actions). Un « point » est un type de source, une fois pour la roue Convertir
// et une fois pour la roue Outils ; AppSettings.Wheel[point] garde les items cochés dans l’ordre de l’utilisateur,
// AppSettings.WheelKnown[point] les items qui existaient à son dernier enregistrement.
internal static class WheelConfig
{
    public static AppSettings? Settings { get; set; } // posé au démarrage par MainWindow

    public sealed record Point(string Key, string Label, WheelItem[] Items);

    static string T(string fr, string en) => EngineState.T(fr, en);

    // Tous les points avec TOUS leurs items, dans l’ordre du code (Paramètres › Actions).
    // Les formats viennent de Converter.TargetFormats sur un nom représentatif dont l’extension n’est pas une cible.
    public static IReadOnlyList<Point> Points()
    {
        string conv = Lx.T("wheel_convert"), tools = Lx.T("wheel_options");
        var meta = new WheelItem("tool-meta-window", T("Métadonnées", "Metadata"));
        WheelItem compress = new("tool:compress-window", Lx.T("wheel_compress")), edit = new("tool:edit-window", Lx.T("wheel_split"));
        Point Convert(string kind, string sample, string label) =>
            new("convert:" + kind, $"{conv} · {label}", Converter.TargetFormats(sample).Select(x => new WheelItem(x, x.ToUpperInvariant())).ToArray());
        return new[]
        {
            Convert("image", "x.svg", T("Images", "Images")),
            Convert("audio", "x.aac", T("Audio", "Audio")),
            Convert("video", "x.m4v", T("Vidéos", "Videos")),
            Convert("pdf", "x.pdf", "PDF"),
            Convert("text", "x.txt", T("Texte", "Text")),
            // Outils : l’union de ce qu’Actions.ToolItemsBase / ToolItems proposent pour ce type.
            new Point("tools:image", $"{tools} · {T("Images", "Images")}", new[] { compress, new WheelItem("tool:crop-window", Lx.T("wheel_crop")), new WheelItem("menu:resize", Lx.T("wheel_resize")), meta }),
            new Point("tools:pdf", $"{tools} · PDF", new[] { new WheelItem("tool:pdf-merge", Lx.T("wheel_merge")), compress, meta }),
            new Point("tools:audio", $"{tools} · {T("Audio", "Audio")}", new[] { compress, edit, meta }),
            new Point("tools:video", $"{tools} · {T("Vidéos", "Videos")}", new[] { new WheelItem("tool:vcompress-window", Lx.T("wheel_compress")), new WheelItem("tool:vcrop-window", Lx.T("wheel_crop")), edit, meta }),
        };
    }

    // Formats de la roue Convertir pour ce fichier. Les types à format unique (dossier, bureautique, RAR, Google Docs) ne sont pas filtrés.
    public static string[] FilterConvert(string[] formats, string? path)
    {
        if (path is null || Directory.Exists(path)) return formats;
        string e = Converter.NormExt(path);
        string? point = e == "svg" || Converter.IsImage(path) ? "convert:image"
            : AudioTools.IsAudio(path) ? "convert:audio"
            : e == "gif" || Converter.IsVideoCompressible(path) ? "convert:video"
            : e == "pdf" ? "convert:pdf"
            : e == "txt" ? "convert:text" : null;
        return point is null ? formats : Filter(point, formats, x => x);
    }

    // Items de la roue Outils : le type suit l’ordre d’Actions.ToolItemsBase (tout PDF, tout audio, toute vidéo, sinon image).
    public static WheelItem[] FilterTools(WheelItem[] items, List<string> files)
    {
        if (files.Count == 0) return items;
        string point = files.All(x => Converter.NormExt(x) == "pdf") ? "tools:pdf"
            : files.All(AudioTools.IsAudio) ? "tools:audio"
            : files.All(Converter.IsVideoCompressible) ? "tools:video"
            : "tools:image";
        return Filter(point, items, x => x.Key);
    }

    // Sans choix enregistré pour le point : tout, dans l’ordre du code. Sinon les cochés dans l’ordre de l’utilisateur,
    // puis les items jamais vus (absents de WheelKnown, ou hors du point comme les tailles directes d’un BMP).
    public static TItem[] Filter<TItem>(string point, TItem[] items, Func<TItem, string> key)
    {
        if (Settings is not { } s || !s.Wheel.TryGetValue(point, out var on)) return items;
        var known = s.WheelKnown.TryGetValue(point, out var k) ? k : new List<string>();
        var checkedItems = on.Select(c => items.FirstOrDefault(x => key(x) == c)).Where(x => x is not null).Select(x => x!);
        var fresh = items.Where(x => !on.Contains(key(x)) && !known.Contains(key(x)));
        return checkedItems.Concat(fresh).ToArray();
    }
}
