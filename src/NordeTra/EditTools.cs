namespace NordeTra;

/// <summary>
/// Export du plan de montage :
///   - assembler : un seul fichier des extraits dans leur ordre ;
///   - séparer : un nouveau dossier, un fichier par extrait ;
/// « Precise » réencode ; sinon les flux sont copiés quand les extraits le permettent.
/// Vidéo en MP4 (H.264 + AAC) ; l’audio garde son format (voir AudioTools.OutFormat).
/// Sur échec ou annulation, rien n’est laissé.
/// </summary>
internal static class EditTools
{
    /// <summary>
    /// Returns the written file, or the new folder when clips are kept separate. The output name
    /// and the audio format come from the first clip's file, so the plan must hold at least one
    /// clip; an empty plan throws here.
    /// </summary>
    public static string Run(EditPlan plan, string outDir, Action<double> progress)
    {
        var ff = FfmpegManager.Ensure();
        var clips = plan.Clips;
        string name = Path.GetFileNameWithoutExtension(clips[0].File), ext = "mp4";
        string? enc = null;                                   // encodeur audio ; null pour la vidéo
        // Audio keeps the first clip's container and gets an encoder. enc stays null for video,
        // and every later branch uses that null to pick the video path.
        if (!plan.Video) (ext, enc) = AudioTools.OutFormat(ff, clips[0].File);
        if (!plan.Merge)
            return Separate(ff, clips.Select((c, i) => (c, i + 1)).ToList(), enc, plan.Precise,
                Converter.UniqueDir(outDir, name + "_edit"), name, ext, progress);

        string dest = Converter.UniquePath(outDir, name + "_edit", ext);
        // This scratch folder is unique per call, so concurrent joins never share list.txt. The
        // finally block removes it whether the join succeeded, failed or was cancelled.
        string tmp = Path.Combine(Path.GetTempPath(), "cc_edit_" + Guid.NewGuid().ToString("N"));
        try
        {
            // Extraits d’un seul fichier : copiés puis mis bout à bout, sans réencodage quand ses flux le permettent.
            if (!plan.Precise && clips.Select(c => c.File).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
            {
                // Any failure other than cancellation falls through to re-encoding below. Every
                // ffmpeg call passes -y, so a partial dest is simply overwritten.
                try { CopyJoin(ff, clips, enc == null, tmp, ext, dest, progress); return dest; }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
            if (enc == null) VideoTools.EncodeJoin(ff, clips, dest, progress);
            else
            {
                List<string> args = ["-y"];
                for (int i = 0; i < clips.Count; i++) args.AddRange(Range(clips[i]));
                // There is one input per clip, so pad i is the first audio stream of input i. For
                // example, three clips give "[0:a:0][1:a:0][2:a:0]concat=n=3:v=0:a=1[a]".
                string pads = string.Concat(clips.Select((_, i) => $"[{i}:a:0]"));
                args.AddRange(["-filter_complex", $"{pads}concat=n={clips.Count}:v=0:a=1[a]", "-map", "[a]", .. Codec(enc), dest]);
                VideoTools.RunFfmpeg(ff, args, clips.Sum(c => c.Length), progress);
            }
            return dest;
        }
        catch { try { File.Delete(dest); } catch { } throw; }
        finally { try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { } }
    }

    /// <summary>
    /// Un fichier par extrait (« nom_numéro.ext ») dans le dossier <paramref name="dir"/>, créé ici
    /// et effacé sur échec ou annulation. Sert aussi à la découpe vidéo.
    /// </summary>
    internal static string Separate(string ff, IReadOnlyList<(EditClip Clip, int No)> clips, string? audioEncoder, bool precise,
        string dir, string name, string ext, Action<double>? progress)
    {
        Directory.CreateDirectory(dir);
        try
        {
            double total = clips.Sum(x => x.Clip.Length), done = 0;
            foreach (var (c, no) in clips)
            {
                // This maps the clip's own 0..1 progress onto the whole run. With lengths 10 and
                // 30, halfway through the second clip reports (10 + 0.5 × 30) / 40 = 0.625.
                Cut(ff, c, Path.Combine(dir, $"{name}_{no}.{ext}"), audioEncoder, precise, p => progress?.Invoke((done + p * c.Length) / total));
                done += c.Length;
            }
            return dir;
        }
        catch { try { Directory.Delete(dir, true); } catch { } throw; }
    }

    static string[] Range(EditClip c) => ["-ss", VideoTools.N(c.Start), "-t", VideoTools.N(c.Length), "-i", c.File];

    /// <summary>
    /// Lossless encoders take no bitrate. Lossy ones get a fixed 192k.
    /// </summary>
    static string[] Codec(string enc) => AudioTools.Lossless(enc) ? ["-c:a", enc] : ["-c:a", enc, "-b:a", "192k"];

    // Copie des flux d’un extrait : rapide, coupe à l’image clé la plus proche.
    static List<string> Copy(EditClip c, string dest, bool video) =>
        ["-y", .. Range(c), .. video ? new[] { "-map", "0:v:0", "-map", "0:a:0?" } : new[] { "-map", "0:a:0" },
            "-c", "copy", "-avoid_negative_ts", "make_zero", dest];

    static void Cut(string ff, EditClip c, string dest, string? enc, bool precise, Action<double> progress)
    {
        if (!precise)
        {
            // Stream copy is tried first. Cancellation still propagates, so the caller deletes the
            // folder.
            try { VideoTools.RunFfmpeg(ff, Copy(c, dest, enc == null), c.Length, progress); return; }
            catch (OperationCanceledException) { throw; }
            catch { }                              // flux que ce conteneur ne prend pas tels quels : réencodés
        }
        if (enc == null) VideoTools.EncodeClip(ff, c, dest, progress);
        else VideoTools.RunFfmpeg(ff, ["-y", .. Range(c), "-map", "0:a:0", .. Codec(enc), dest], c.Length, progress);
    }

    static void CopyJoin(string ff, IReadOnlyList<EditClip> clips, bool video, string tmp, string ext, string dest, Action<double> progress)
    {
        Directory.CreateDirectory(tmp);
        double total = clips.Sum(c => c.Length), done = 0;
        var list = new List<string>();
        for (int i = 0; i < clips.Count; i++)
        {
            var c = clips[i];
            string part = $"{i + 1}.{ext}";
            VideoTools.RunFfmpeg(ff, Copy(c, Path.Combine(tmp, part), video), c.Length, p => progress((done + p * c.Length) / total));
            done += c.Length;
            // The concat demuxer resolves relative names against list.txt's folder, so only the
            // part name is written.
            list.Add($"file '{part}'");
        }
        string txt = Path.Combine(tmp, "list.txt");
        File.WriteAllLines(txt, list);
        // Streams are copied again. The caller only comes here when all clips share one source
        // file, so the parts share codec parameters.
        VideoTools.RunFfmpeg(ff, ["-y", "-f", "concat", "-i", txt, "-c", "copy", dest]);
    }
}
