/*
 * Reads and rewrites descriptive metadata for four families of files, chosen only by extension:
 * raster images through Magick.NET, SVG through its XML, PDF through PdfPig, and audio/video
 * through ffmpeg's text output. Read collects every raw entry as a group/name/value triple. It
 * then fills the four human fields by taking, for each field, the first non-empty entry whose name
 * appears in that field's preference list. Apply chooses a destination in the output folder and
 * hands off to the writer for that kind, which replaces the four fields or, when the fields
 * argument is null, strips metadata. If the writer throws, Apply deletes the partial copy.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ImageMagick;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;

namespace NordeTra;

/// <summary>
/// Métadonnées des images (Magick.NET), des SVG (leur XML), des PDF (PdfPig) et des
/// audios/vidéos (ffmpeg) :
///   - lecture de chaque entrée telle qu’elle est trouvée, plus les quatre champs humains ;
///   - écriture d’une copie modifiée ou nettoyée : jamais le fichier d’origine.
/// </summary>
internal static class MetadataTools
{
    // Formats dont on sait lire ET réécrire les métadonnées (HEIC et TIFF : Magick ne les réécrit pas).
    private static readonly HashSet<string> ImageExt = new() { "jpg", "png", "webp", "avif" };
    /// <summary>
    /// Extensions ffmpeg both describes (ReadMedia) and rewrites with stream copy (WriteMedia).
    /// </summary>
    private static readonly HashSet<string> MediaExt = new()
    {
        "mp3", "m4a", "wav", "flac", "ogg", "opus", "oga", "aiff", "wma", "mka",
        "mp4", "mov", "m4v", "mkv", "webm", "avi", "wmv",
    };

    // Noms des entrées qui alimentent chaque champ, par ordre de préférence (sans casse).
    // L’EXIF passe en tête : c’est lui que la copie modifiée écrit toujours.
    private static readonly string[] TitleNames = { "XPTitle", "Title", "dc:title" };
    /// <summary>
    /// Matching ignores case, so ffmpeg's "artist" and AIFF's "author" keys land here as well as
    /// EXIF Artist and IPTC Byline.
    /// </summary>
    private static readonly string[] AuthorNames = { "Artist", "XPAuthor", "Byline", "Author", "dc:creator" };
    /// <summary>
    /// "comment" catches ffmpeg's comment key and the image comment attribute, "desc" the SVG
    /// element, and "Subject" the PDF key that WritePdf fills from the description.
    /// </summary>
    private static readonly string[] DescNames =
        { "ImageDescription", "XPComment", "Caption", "comment", "Description", "desc", "Subject", "dc:description" };
    private static readonly string[] CopyNames = { "Copyright", "CopyrightNotice", "dc:rights" };

    /// <summary>
    /// Leaves uses these to recognise RDF property elements; SetXmp uses the Dc namespace to find
    /// the dc: properties it rewrites.
    /// </summary>
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    private static string T(string fr, string en) => EngineState.T(fr, en);

    /// <summary>
    /// Only the normalised extension decides the kind; the file's content is never inspected, and
    /// any other extension (HEIC, TIFF…) gives None.
    /// </summary>
    private static MetaKind KindOf(string path)
    {
        string e = Converter.NormExt(path);
        return ImageExt.Contains(e) ? MetaKind.Image
            : e == "svg" ? MetaKind.Svg
            : e == "pdf" ? MetaKind.Pdf
            : MediaExt.Contains(e) ? MetaKind.Media
            : MetaKind.None;
    }

    public static bool IsSupported(string path) => KindOf(path) != MetaKind.None;

    public static MetaEditable EditableFor(MetaKind kind) => kind switch
    {
        MetaKind.Image or MetaKind.Media => new(true, true, true, true),
        MetaKind.Pdf => new(true, true, true, false),   // l’information d’un PDF n’a pas de copyright
        MetaKind.Svg => new(true, false, true, false),  // <title> et <desc>
        _ => new(false, false, false, false),
    };

    public static MetaInfo Read(string path)
    {
        var kind = KindOf(path);
        var list = new List<MetaEntry>();
        switch (kind)
        {
            // An unsupported file gives an empty result with a message instead of an exception,
            // unlike Apply, which throws.
            case MetaKind.None: return new(kind, list, new MetaFields(), Lx.T("it_type"));
            case MetaKind.Image: ReadImage(path, list); break;
            case MetaKind.Svg: ReadSvg(path, list); break;
            case MetaKind.Pdf: ReadPdf(path, list); break;
            case MetaKind.Media: ReadMedia(path, list); break;
        }

        var fields = new MetaFields
        {
            Title = Pick(list, TitleNames),
            Author = Pick(list, AuthorNames),
            Description = Pick(list, DescNames),
            Copyright = Pick(list, CopyNames),
        };
        return new(kind, list, fields, null);   // le dialogue montre EmptyText et les champs non modifiables
    }

    /// <summary>
    /// Name order wins over list order. Example: entries PNG "Title"="B" and XMP "dc:title"="A"
    /// with TitleNames {XPTitle, Title, dc:title} give "B". Empty values are skipped, the group is
    /// ignored, and the result is "" when nothing matches.
    /// </summary>
    private static string Pick(List<MetaEntry> list, string[] names) =>
        names.Select(n => list.FirstOrDefault(x => x.Value.Length > 0
            && x.Name.Equals(n, StringComparison.OrdinalIgnoreCase))?.Value).FirstOrDefault(v => v != null) ?? "";

    /// <summary>Copie modifiée (champs) ou nettoyée (null) dans le dossier de sortie ; rend son chemin.</summary>
    public static string Apply(string path, MetaFields? fields, AppSettings s)
    {
        var kind = KindOf(path);
        if (kind == MetaKind.None) throw new NotSupportedException(Lx.T("it_type"));
        // The copy keeps the source extension so the same writer format applies; the suffix tells
        // a stripped copy ("_clean") from an edited one ("_metadata").
        string dest = Converter.UniquePath(Converter.OutputDirFor(path, false, s),
            Path.GetFileNameWithoutExtension(path) + (fields is null ? "_clean" : "_metadata"), Converter.NormExt(path));
        try
        {
            switch (kind)
            {
                case MetaKind.Image: WriteImage(path, fields, dest); break;
                case MetaKind.Svg: WriteSvg(path, fields, dest); break;
                case MetaKind.Pdf: WritePdf(path, fields, dest); break;
                case MetaKind.Media: WriteMedia(path, fields, dest); break;
            }
        }
        catch
        {
            // Pas de copie à moitié écrite.
            try { if (File.Exists(dest)) File.Delete(dest); } catch { }
            // The bare throw keeps the writer's original exception; a failed delete is swallowed
            // so it cannot replace it.
            throw;
        }
        return dest;
    }

    // ---------------------------------------------------------------- Images

    private static void ReadImage(string path, List<MetaEntry> list)
    {
        // Entries are appended in a fixed group order: EXIF, IPTC, XMP, then the file's own text
        // attributes under the format name (e.g. "PNG").
        using var im = MagickHelper.OpenImage(path);
        if (im.GetExifProfile() is { } exif)
            foreach (var v in exif.Values) list.Add(new("EXIF", v.Tag.ToString(), ExifText(v.Tag.ToString(), v.GetValue())));
        if (im.GetIptcProfile() is { } iptc)
            foreach (var v in iptc.Values) list.Add(new("IPTC", v.Tag.ToString(), v.Value));
        // The XMP packet is flattened by Leaves, so RDF properties appear under names like
        // "dc:title".
        if (im.GetXmpProfile() is { } xmp && xmp.ToXDocument()?.Root is { } root) Leaves(root, "XMP", list);
        // Textes du fichier (PNG tEXt/iTXt, commentaire JPEG) ; les attributs « png:… », « date:… » sont de Magick.
        string group = im.Format.ToString().ToUpperInvariant();
        foreach (var n in im.AttributeNames.Where(n => !n.Contains(':')))
            list.Add(new(group, n, im.GetAttribute(n) ?? ""));
    }

    /// <summary>
    /// Turns an EXIF value into display text. XP* byte arrays are UTF-16, with trailing NULs cut.
    /// Other byte arrays become text only if every byte is NUL or printable ASCII (32–126):
    /// {65,66,0} gives "AB" once the NUL turned space is trimmed. Otherwise only their size is
    /// shown. Other arrays, such as rationals, are joined with spaces in invariant culture.
    /// </summary>
    private static string ExifText(string tag, object? value) => value switch
    {
        null => "",
        string s => s.TrimEnd('\0').Trim(),
        byte[] b when tag.StartsWith("XP") => Encoding.Unicode.GetString(b).TrimEnd('\0'), // XPTitle… : UTF-16 de Windows
        byte[] b => b.All(x => x is 0 or >= 32 and < 127) ? Encoding.ASCII.GetString(b).Replace('\0', ' ').Trim() : Fmt.Size(b.Length),
        Array a => string.Join(" ", a.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>
    /// Every frame is edited the same way, then the whole collection is written to dest, so an
    /// animation keeps all of its frames.
    /// </summary>
    private static void WriteImage(string path, MetaFields? f, string dest)
    {
        string e = Converter.NormExt(path);
        using var all = new MagickImageCollection(path);   // toutes les images d’une animation
        foreach (var im in all.Cast<MagickImage>())
        {
            // The clean copy drops all profiles and comments from each frame.
            if (f is null) im.Strip();
            else
            {
                var exif = im.GetExifProfile() ?? new ExifProfile();
                SetExif(exif, ExifTag.ImageDescription, f.Description);
                SetExif(exif, ExifTag.Artist, f.Author);
                SetExif(exif, ExifTag.Copyright, f.Copyright);
                SetXp(exif, ExifTag.XPTitle, f.Title);
                SetXp(exif, ExifTag.XPAuthor, f.Author);
                SetXp(exif, ExifTag.XPComment, f.Description);
                im.SetProfile(exif);

                // IPTC et XMP déjà présents : mêmes valeurs, pour ne pas laisser les anciennes à côté.
                if (im.GetIptcProfile() is { } iptc)
                {
                    SetIptc(iptc, IptcTag.Title, f.Title);
                    SetIptc(iptc, IptcTag.Byline, f.Author);
                    SetIptc(iptc, IptcTag.Caption, f.Description);
                    SetIptc(iptc, IptcTag.CopyrightNotice, f.Copyright);
                    im.SetProfile(iptc);
                }
                if (im.GetXmpProfile()?.ToXDocument() is { } x)
                {
                    SetXmp(x, "title", f.Title);
                    SetXmp(x, "creator", f.Author);
                    SetXmp(x, "description", f.Description);
                    SetXmp(x, "rights", f.Copyright);
                    im.SetProfile(XmpProfile.FromXDocument(x));
                }
                // PNG text chunks are attributes; an empty field removes the chunk so an old value
                // is not read back later under the PNG group.
                if (e == "png")
                    foreach (var (name, value) in new[] { ("Title", f.Title), ("Author", f.Author), ("Description", f.Description), ("Copyright", f.Copyright) })
                    {
                        if (value.Length == 0) im.RemoveAttribute(name);
                        else im.SetAttribute(name, value);
                    }
            }
            // Re-applies the output quality settings to every format except JPEG.
            if (e != "jpg") ImageTools.ApplyQuality(im, e); // le JPEG garde la qualité lue dans le fichier
        }
        all.Write(dest);
    }

    /// <summary>
    /// An empty field removes the tag rather than storing an empty string, so Pick falls through to
    /// other names on the next read.
    /// </summary>
    private static void SetExif(IExifProfile p, ExifTag<string> tag, string value)
    {
        if (value.Length == 0) p.RemoveValue(tag);
        else p.SetValue(tag, value);
    }

    /// <summary>
    /// XP tags hold UTF-16LE with a terminating NUL, the form ExifText decodes: "Hi" is written as
    /// 6 bytes.
    /// </summary>
    private static void SetXp(IExifProfile p, ExifTag<byte[]> tag, string value)
    {
        if (value.Length == 0) p.RemoveValue(tag);
        else p.SetValue(tag, Encoding.Unicode.GetBytes(value + "\0"));
    }

    /// <summary>
    /// Same rule as SetExif: empty removes the dataset.
    /// </summary>
    private static void SetIptc(IIptcProfile p, IptcTag tag, string value)
    {
        if (value.Length == 0) p.RemoveValue(tag);
        else p.SetValue(tag, value);
    }

    // XMP : la propriété dc:… garde sa forme (Alt, Seq) avec la seule nouvelle valeur ; vide, elle disparaît.
    private static void SetXmp(XDocument x, string name, string value)
    {
        // Only dc:* properties already present are changed; none are added. ToList avoids
        // modifying the tree while enumerating it.
        foreach (var p in x.Descendants(Dc + name).ToList())
        {
            if (value.Length == 0) { p.Remove(); continue; }
            // For an rdf:Alt holding two rdf:li (say x-default and fr), both are leaves: the first
            // takes the new value and the second is removed. A plain property with no children is
            // its own single leaf.
            var leaves = p.DescendantsAndSelf().Where(l => !l.HasElements).ToList();
            leaves[0].Value = value;
            foreach (var l in leaves.Skip(1)) l.Remove();
        }
    }

    // Valeurs d’un arbre XML (XMP, <metadata> d’un SVG), chacune sous le nom de sa propriété RDF
    // (dc:creator/…/rdf:li → « dc:creator ») ; hors RDF, sous le nom de l’élément.
    private static void Leaves(XElement root, string group, List<MetaEntry> list)
    {
        // Each element is examined once; it may contribute attribute entries, text entries, or
        // both.
        foreach (var e in root.DescendantsAndSelf())
        {
            // Children of rdf:RDF (usually rdf:Description) may carry properties as shorthand
            // attributes; these are reported by qualified name, and rdf:* attributes such as
            // rdf:about are skipped.
            if (e.Parent?.Name == Rdf + "RDF")
                foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace != Rdf))
                    list.Add(new(group, QName(e, a.Name), a.Value));
            // Walking up from a text leaf: for rdf:RDF/rdf:Description/dc:creator/rdf:Seq/rdf:li
            // "Ann", the li and the Seq fail the test, and dc:creator, whose grandparent is
            // rdf:RDF, names the entry. Outside RDF no ancestor matches and the leaf keeps its own
            // name.
            if (!e.HasElements && e.Value.Trim().Length > 0)
            {
                var prop = e;
                for (var p = e; p.Parent != null; p = p.Parent)
                    if (p.Parent.Parent?.Name == Rdf + "RDF") { prop = p; break; }
                list.Add(new(group, QName(e, prop.Name), e.Value.Trim()));
            }
        }
    }

    /// <summary>
    /// The prefix is looked up where the element sits, so the "dc:" names Pick looks for only
    /// appear when the document binds that namespace to the prefix "dc"; an unprefixed namespace
    /// yields the bare local name.
    /// </summary>
    private static string QName(XElement at, XName n)
    {
        string? prefix = at.GetPrefixOfNamespace(n.Namespace);
        return string.IsNullOrEmpty(prefix) ? n.LocalName : prefix + ":" + n.LocalName;
    }

    // ---------------------------------------------------------------- SVG

    private static bool IsSvgMeta(XElement e) => e.Name.LocalName is "title" or "desc" or "metadata";

    /// <summary>
    /// Only direct children of the root are read, so titles attached to shapes inside the drawing
    /// are ignored. title/desc are matched by local name whatever their namespace.
    /// </summary>
    private static void ReadSvg(string path, List<MetaEntry> list)
    {
        var root = XDocument.Load(path).Root!;
        foreach (var e in root.Elements().Where(IsSvgMeta))
        {
            if (e.Name.LocalName == "metadata") Leaves(e, "SVG", list);
            else if (e.Value.Trim().Length > 0) list.Add(new("SVG", e.Name.LocalName, e.Value.Trim()));
        }
    }

    /// <summary>
    /// Loading with PreserveWhitespace and saving with DisableFormatting keeps the rest of the
    /// markup's layout as it was.
    /// </summary>
    private static void WriteSvg(string path, MetaFields? f, string dest)
    {
        var doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
        var root = doc.Root!;
        // The clean copy removes every direct title, desc and metadata child, including any RDF
        // inside metadata.
        if (f is null) root.Elements().Where(IsSvgMeta).Remove();
        else
        {
            // <title> reste le premier enfant, <desc> le suit.
            SetSvg(root, root.Name.Namespace + "desc", f.Description);
            // Desc is set before title on purpose. If neither exists, desc is first added at the
            // top, then title is added first ahead of it. If title already exists, desc is
            // inserted right after it.
            SetSvg(root, root.Name.Namespace + "title", f.Title);
        }
        doc.Save(dest, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Only the first matching direct child in the root's namespace is updated; an empty value
    /// removes it.
    /// </summary>
    private static void SetSvg(XElement root, XName name, string value)
    {
        var e = root.Element(name);
        if (value.Length == 0) { e?.Remove(); return; }
        if (e is null)
        {
            e = new XElement(name);
            if (root.Element(root.Name.Namespace + "title") is { } title && title.Name != name) title.AddAfterSelf(e);
            else root.AddFirst(e);
        }
        e.Value = value;
    }

    // ---------------------------------------------------------------- PDF

    private static PdfDocument OpenPdf(string path)
    {
        // Any opening failure is rethrown with the explanation PdfInspector builds for that file,
        // losing the original exception type.
        try { return PdfDocument.Open(path); }
        catch (Exception ex) { throw new InvalidOperationException(PdfInspector.Explain(path, ex)); }
    }

    /// <summary>
    /// Each raw entry of the Info dictionary becomes one entry. Known keys take PdfPig's decoded
    /// values; other keys show string data, or the token's text form when they are not strings.
    /// </summary>
    private static void ReadPdf(string path, List<MetaEntry> list)
    {
        using var doc = OpenPdf(path);
        var info = doc.Information;
        foreach (var (key, token) in info.DocumentInformationDictionary!.Data)
        {
            // Les champs connus sont déjà résolus par PdfPig (références indirectes comprises).
            string? value = key switch
            {
                "Title" => info.Title, "Author" => info.Author, "Subject" => info.Subject,
                "Keywords" => info.Keywords, "Creator" => info.Creator, "Producer" => info.Producer,
                "CreationDate" => info.CreationDate, "ModDate" => info.ModifiedDate,
                _ => (token as IDataToken<string>)?.Data,
            };
            list.Add(new("PDF", key, value ?? token.ToString() ?? ""));
        }
    }

    // Le PDF est reconstruit page par page : le catalogue (XMP compris) ne suit pas ;
    // l’information n’est écrite que pour une copie modifiée.
    private static void WritePdf(string path, MetaFields? f, string dest)
    {
        // Pages are copied into a new builder, so only what is set here survives in the document
        // information.
        using var doc = OpenPdf(path);
        // A clean copy gets no Info dictionary at all.
        using var b = new PdfDocumentBuilder { IncludeDocumentInformation = f != null };
        if (f != null)
        {
            var info = doc.Information;
            var d = b.DocumentInformation;
            d.Title = NullIfEmpty(f.Title);
            d.Author = NullIfEmpty(f.Author);
            // The description goes to Subject, which is what Read picks back into Description.
            d.Subject = NullIfEmpty(f.Description);
            // The remaining standard entries are carried over unchanged from the source.
            d.Keywords = info.Keywords;
            d.Creator = info.Creator;
            // The builder keeps its own Producer when the source has none.
            d.Producer = info.Producer ?? d.Producer;
            d.CreationDate = info.CreationDate;
            d.ModifiedDate = info.ModifiedDate;
            // Custom string entries are copied over; custom entries of other token types are
            // dropped.
            foreach (var (key, token) in info.DocumentInformationDictionary!.Data)
                if (key is not ("Title" or "Author" or "Subject" or "Keywords" or "Creator" or "Producer" or "CreationDate" or "ModDate")
                    && token is IDataToken<string> t)
                    d.CustomMetadata[key] = t.Data;
        }
        // PdfPig pages are numbered from 1.
        for (int p = 1; p <= doc.NumberOfPages; p++) b.AddPage(doc, p);
        File.WriteAllBytes(dest, b.Build());
    }

    private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;

    // ---------------------------------------------------------------- Audio / vidéo

    // ffmpeg -i sans sortie : il décrit le fichier puis s’arrête (code 1). Chaque bloc « Metadata: »
    // appartient au conteneur, à un flux ou à un chapitre ; une ligne « : suite » prolonge la valeur.
    private static void ReadMedia(string path, List<MetaEntry> list)
    {
        // A small state machine over ffmpeg's description. depth holds the indentation of the
        // current "Metadata:" line, and each more-indented line is a key: value pair. Example: "
        // Metadata:" at depth 4, then "      title : Song" gives title=Song, then "      : more"
        // appends "\nmore". A line that is not more indented ends the block.
        string[] lines = VideoTools.InputInfo(FfmpegManager.Ensure(), path).Split('\n');

        string? group = null;
        int depth = -1;
        bool found = false;
        foreach (var raw in lines)
        {
            string line = raw.TrimEnd('\r'), t = line.TrimStart();
            int indent = line.Length - t.Length;
            if (depth >= 0 && indent > depth)
            {
                int c = t.IndexOf(':');
                // Inside a block, lines without a colon are skipped.
                if (c < 0) continue;
                string key = t[..c].Trim(), value = t[(c + 1)..].Trim();
                if (key.Length == 0 && list.Count > 0) list[^1] = list[^1] with { Value = list[^1].Value + "\n" + value };
                else list.Add(new(group!, key, value));
                continue;
            }
            depth = -1;
            Match m;
            // Example: "Stream #0:1(eng): Audio: aac" gives group "Stream 0:1 (Audio)"; "[^:]*"
            // skips the language tag.
            if (t.StartsWith("Input #")) { group = T("Conteneur", "Container"); found = true; }
            else if ((m = Regex.Match(t, @"^Stream #(\d+:\d+)[^:]*: (\w+)")).Success)
                group = T("Flux ", "Stream ") + m.Groups[1].Value + " (" + m.Groups[2].Value + ")";
            else if ((m = Regex.Match(t, @"^Chapter #(\d+:\d+)")).Success)
                group = T("Chapitre ", "Chapter ") + m.Groups[1].Value;
            else if (t == "Metadata:" && group != null) depth = indent;
        }
        // With no "Input #" line ffmpeg could not open the file, so its last non-empty output line
        // becomes the error.
        if (!found)
            throw new InvalidOperationException(lines.Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? Lx.T("cv_ffmpeg"));
    }

    // Flux copiés tels quels (les pistes de données propres à un appareil ne se recopient pas toujours).
    private static void WriteMedia(string path, MetaFields? f, string dest)
    {
        string e = Converter.NormExt(path);
        // The "?" maps make each stream type optional, and "-c copy" avoids re-encoding; "-y" lets
        // ffmpeg overwrite dest.
        var args = new List<string> { "-y", "-i", path, "-map", "0:v?", "-map", "0:a?", "-map", "0:s?", "-map", "0:t?", "-c", "copy" };
        // -map_metadata -1 drops the source tags, and +bitexact stops the muxer writing its own
        // encoder tag.
        if (f is null) args.AddRange(new[] { "-map_metadata", "-1", "-fflags", "+bitexact" });
        else
        {
            // Ogg range ses commentaires dans le flux audio ; AIFF nomme l’auteur « author ».
            string opt = e is "ogg" or "opus" or "oga" ? "-metadata:s:a" : "-metadata";
            // Only these four keys are set; the source's other tags are copied, since no
            // -map_metadata is given for an edited copy.
            foreach (var (key, value) in new[] { ("title", f.Title), (e == "aiff" ? "author" : "artist", f.Author), ("comment", f.Description), ("copyright", f.Copyright) })
                args.AddRange(new[] { opt, key + "=" + value });
        }
        // ffmpeg takes the output path as its last argument.
        args.Add(dest);
        VideoTools.RunFfmpeg(FfmpegManager.Ensure(), args);
    }
}
