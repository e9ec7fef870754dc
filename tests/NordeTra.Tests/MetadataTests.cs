/*
 * Exercises MetadataTools on JPEG, PDF, MP3 and SVG files built on the fly, plus one unsupported
 * text file. Each format test reads fields from a generated source and has Apply write an edited
 * copy. It reads that copy back, then calls Apply with null fields and expects the re-read copy to
 * list no entries. Apply returns the path of its output, which lands in the output folder of the
 * settings passed in, so TestEnv.Settings runs first. A text file reads as MetaKind.None and makes
 * Apply throw NotSupportedException.
 */
using ImageMagick;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace NordeTra.Tests;

// Métadonnées par MetadataTools : lecture des champs, copie modifiée, copie nettoyée ; l’original ne bouge pas.
public class MetadataTests
{
    /// <summary>
    /// Sets only Title and Author; the PDF and MP3 tests check just those two fields after Apply.
    /// </summary>
    static MetaFields Fields(string title, string author) => new() { Title = title, Author = author };

    [Fact]
    public void Jpeg_FieldsRead_EditedAndStrippedCopies()
    {
        var s = TestEnv.Settings();
        string src = Path.Combine(TestEnv.Dir(), "photo.jpg");
        using (var im = new MagickImage(MagickColors.Orange, 32, 32))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Artist, "Ana");
            exif.SetValue(ExifTag.Copyright, "© Ana");
            im.SetProfile(exif);
            im.Write(src);
        }
        // The byte snapshot is compared after the edit to show Apply writes a copy and leaves the
        // source unchanged.
        byte[] before = File.ReadAllBytes(src);

        var info = MetadataTools.Read(src);
        Assert.Equal(MetaKind.Image, info.Kind);
        Assert.Equal(("Ana", "© Ana"), (info.Fields.Author, info.Fields.Copyright));

        string edited = MetadataTools.Apply(src, new MetaFields { Title = "Été", Author = "Ana", Copyright = "© Ana" }, s);
        // The copy is named after the source plus "_metadata", keeps the .jpg extension and goes
        // in OutputFolder, e.g. photo.jpg becomes photo_metadata.jpg.
        Assert.Equal(Path.Combine(s.OutputFolder, "photo_metadata.jpg"), edited);
        var again = MetadataTools.Read(edited).Fields;
        Assert.Equal(("Été", "Ana"), (again.Title, again.Author));
        Assert.Equal(before, File.ReadAllBytes(src));

        // Null fields ask for a stripped copy, which must have no EXIF profile and no entries
        // listed by Read.
        string clean = MetadataTools.Apply(src, null, s);
        using var stripped = new MagickImage(clean);
        Assert.Null(stripped.GetExifProfile());
        Assert.Empty(MetadataTools.Read(clean).Entries);
    }

    [Fact]
    public void Pdf_TitleAndAuthor_ReadAndRewritten()
    {
        var s = TestEnv.Settings();
        string src = Path.Combine(TestEnv.Dir(), "doc.pdf");
        var b = new PdfDocumentBuilder();
        b.DocumentInformation.Title = "Rapport";
        b.DocumentInformation.Author = "Ana";
        b.AddPage(PageSize.A4);
        File.WriteAllBytes(src, b.Build());

        var info = MetadataTools.Read(src);
        Assert.Equal(("Rapport", "Ana"), (info.Fields.Title, info.Fields.Author));
        Assert.False(MetadataTools.EditableFor(info.Kind).Copyright);
        Assert.Null(info.Note);   // le dialogue peindrait une note en erreur

        string edited = MetadataTools.Apply(src, Fields("Bilan", "Léo"), s);
        using (var doc = PdfDocument.Open(edited))
            Assert.Equal(("Bilan", "Léo", 1), (doc.Information.Title, doc.Information.Author, doc.NumberOfPages));
        Assert.Empty(MetadataTools.Read(MetadataTools.Apply(src, null, s)).Entries);
    }

    [Fact]
    public void Mp3_Title_ReadEditedAndStripped()
    {
        var s = TestEnv.Settings();
        // Builds a one-second sine MP3 with a title tag and a two-line comment tag; the comment is
        // expected back as Description with its newline kept.
        string src = TestEnv.Ffmpeg(Path.Combine(TestEnv.Dir(), "song.mp3"),
            "-f", "lavfi", "-i", "sine=d=1", "-metadata", "title=Chanson", "-metadata", "comment=l1\nl2");

        var info = MetadataTools.Read(src);
        Assert.Equal(MetaKind.Media, info.Kind);
        Assert.Equal(("Chanson", "l1\nl2"), (info.Fields.Title, info.Fields.Description));

        var edited = MetadataTools.Read(MetadataTools.Apply(src, Fields("Refrain", "Ana"), s)).Fields;
        // The source had no author, so this shows Apply can add a field as well as replace one.
        Assert.Equal(("Refrain", "Ana"), (edited.Title, edited.Author));
        Assert.Empty(MetadataTools.Read(MetadataTools.Apply(src, null, s)).Entries);
    }

    [Fact]
    public void Svg_Title_ReadAndEdited()
    {
        var s = TestEnv.Settings();
        string src = Path.Combine(TestEnv.Dir(), "logo.svg");
        File.WriteAllText(src, """<svg xmlns="http://www.w3.org/2000/svg" width="8" height="8"><title>Logo</title><rect width="4" height="4"/></svg>""");

        var info = MetadataTools.Read(src);
        Assert.Equal((MetaKind.Svg, "Logo"), (info.Kind, info.Fields.Title));

        var edited = MetadataTools.Read(MetadataTools.Apply(src, new MetaFields { Title = "Marque", Description = "Bleu" }, s));
        Assert.Equal(("Marque", "Bleu"), (edited.Fields.Title, edited.Fields.Description));
        // The entries must come in the order title then desc.
        Assert.Equal(["title", "desc"], edited.Entries.Select(e => e.Name));   // <title> reste le premier enfant
        Assert.Empty(MetadataTools.Read(MetadataTools.Apply(src, null, s)).Entries);
    }

    [Fact]
    public void OtherKind_NotSupported()
    {
        string txt = Path.Combine(TestEnv.Dir(), "notes.txt");
        File.WriteAllText(txt, "x");
        Assert.False(MetadataTools.IsSupported(txt));
        Assert.Equal(MetaKind.None, MetadataTools.Read(txt).Kind);
        // Apply refuses unsupported kinds before any settings matter.
        Assert.Throws<NotSupportedException>(() => MetadataTools.Apply(txt, null, TestEnv.Settings()));
    }
}
