/*
 * Builds the wheel's entries for a set of dropped paths and runs the entry the user picks.
 * ConvertItems and ToolItems turn the files' types into item keys, then pass them through the
 * user's wheel settings; Preview estimates resize results on a sample of files. Execute reads the
 * chosen key: its prefix picks the tool and its suffix carries the parameters. It runs that tool
 * file by file and totals sizes and outputs. Execute, RunEdit and MergeAndLog all end in Finish,
 * which builds the returned state and raises the completion notification through AppEvents.Notify.
 */
using System.Collections.Concurrent;

namespace NordeTra;

// Filtre et exécution des items de la roue.
internal static class Actions {
    // Convertir(<racine ext>) : formats cibles selon le type.
    public static WheelItem[] ConvertItems(string? path) {
        // A null path, or a type with no known targets, falls back to the default format list
        // before the settings filter runs.
        string[] t = path is null ? Converter.DefaultFormats : Converter.TargetFormats(path);
        if (t.Length == 0) t = Converter.DefaultFormats;
        t = WheelConfig.FilterConvert(t, path);
        // The key stays the bare format string and only the label is upper-cased, e.g. "webp"
        // shown as "WEBP"; Execute treats any key without a "tool:" prefix as such a conversion
        // target.
        return t.Select(x => new WheelItem(x, x.ToUpperInvariant())).ToArray();
    }

    // Items "Outils" de base, ciblés par type pour ne pas proposer d'absurdités :
    // PDF = compresser (+ fusion si plusieurs), audio = compresser + découper,
    // vidéo = compresser + découper (+ recadrer si 1 fichier), image = compresser/redimensionner (+ recadrer si 1 fichier).
    // L'item Métadonnées et le filtre des paramètres sont ajoutés par ToolItems.
    public static WheelItem[] ToolItemsBase(IReadOnlyList<string> paths, AppSettings s) {
        // Paths that are not existing files, folders included, are dropped; with none left, no
        // tool is offered.
        List<string> valid = paths.Where(File.Exists).ToList();
        if (valid.Count == 0) return Array.Empty<WheelItem>();

        // Multi-fichiers (>=2) tous PDF → Fusionner PDF + Compresser.
        // 1 seul PDF → Compresser uniquement.
        if (valid.All(x => Converter.NormExt(x) == "pdf")) {
            // One PDF gets compression only; two or more get merge first, then compression.
            return valid.Count < 2
                ? new[] { new WheelItem("tool:compress-window", Lx.T("wheel_compress")) }
                : new[] { new WheelItem("tool:pdf-merge", Lx.T("wheel_merge")), new WheelItem("tool:compress-window", Lx.T("wheel_compress")) };
        }
        // Audio (mono ou multi) → Compresser + Découper (pas de redimensionnement).
        // Priorité à l'audio pour le type mixte audio+vidéo.
        if (valid.All(AudioTools.IsAudio))
            return new[] { new WheelItem("tool:compress-window", Lx.T("wheel_compress")), new WheelItem("tool:edit-window", Lx.T("wheel_split")) };
        // Vidéo : multi-fichiers = compresser + découper ; 1 fichier = compresser + recadrer + découper.
        if (valid.All(Converter.IsVideoCompressible)) {
            // Crop is offered only when exactly one video is dropped; several videos get compress
            // and split only.
            return valid.Count != 1
                ? new[] { new WheelItem("tool:vcompress-window", Lx.T("wheel_compress")), new WheelItem("tool:edit-window", Lx.T("wheel_split")) }
                : new[] { new WheelItem("tool:vcompress-window", Lx.T("wheel_compress")), new WheelItem("tool:vcrop-window", Lx.T("wheel_crop")), new WheelItem("tool:edit-window", Lx.T("wheel_split")) };
        }
        // Any set that matched none of the PDF, audio or video checks reaches here, mixed types
        // included; unless every file can be resized, no tool is offered.
        if (!valid.All(ImageTools.CanResize)) return Array.Empty<WheelItem>();
        // For compressible images, a single file gets compress, crop and the resize menu, and
        // several files lose crop.
        if (valid.All(ImageTools.CanCompress)) // compressible : compresser + menu, plus crop en plus si 1 seule
            return valid.Count == 1
                ? new[] { new WheelItem("tool:compress-window", Lx.T("wheel_compress")), new WheelItem("tool:crop-window", Lx.T("wheel_crop")), new WheelItem("menu:resize", Lx.T("wheel_resize")) }
                : new[] { new WheelItem("tool:compress-window", Lx.T("wheel_compress")), new WheelItem("menu:resize", Lx.T("wheel_resize")) };
        // Resizable but not compressible: the size entries themselves are returned instead of a
        // "menu:resize" entry that opens them.
        return SubItems("menu:resize"); // non compressible → menu de tailles direct (pas compresser)
    }

    // Complète avec l'item Métadonnées si tous les fichiers le prennent en charge.
    // Le filtre (Paramètres › Actions) couvre aussi ces items.
    public static WheelItem[] ToolItems(IReadOnlyList<string> paths, AppSettings s) {
        // Type-based items come first, then Metadata is appended only when every existing file is
        // supported; FilterTools then applies the settings to the whole list, Metadata included.
        var list = ToolItemsBase(paths, s).ToList();
        List<string> valid = paths.Where(File.Exists).ToList();
        if (valid.Count > 0 && valid.All(MetadataTools.IsSupported))
            list.Add(new WheelItem("tool-meta-window", Lx.Lang == "en" ? "Metadata" : "Métadonnées"));
        return WheelConfig.FilterTools(list.ToArray(), valid);
    }

    // Sous-menu Redimensionner : taille personnalisée + tailles max fixes 1920/1280/720/480.
    public static WheelItem[] SubItems(string menu) {
        // Each fixed size is carried in the key suffix, e.g. "tool:resize-max-720", and the key is
        // handed unchanged to ImageTools when estimating or running.
        return new[] {
                new WheelItem("tool:resize-custom", Lx.T("wheel_custom")),
                new WheelItem("tool:resize-max-1920", "1920px"),
                new WheelItem("tool:resize-max-1280", "1280px"),
                new WheelItem("tool:resize-max-720", "720px"),
                new WheelItem("tool:resize-max-480", "480px"),
            };
    }

    // Clés de redimensionnement (et leurs sous-formats).
    public static bool IsEstimateKey(string key) => key.StartsWith("tool:resize");

    // Aperçu estimé (échantillon de 6 fichiers) : somme sur un échantillon des fichiers compatibles.
    public static PreviewResult Preview(IReadOnlyList<string> files, string key, AppSettings s, ConcurrentDictionary<string, ImageSession> sessions) {
        // A custom resize with neither width nor height above zero has nothing to estimate, so the
        // user is asked to choose a size instead.
        if (key == "tool:resize-custom" && s.CustomResizeWidth <= 0 && s.CustomResizeHeight <= 0)
            return PreviewResult.Msg(Lx.T("wheel_choose"));
        var candidates = files.Where(File.Exists).Where(ImageTools.CanResize).ToList();
        if (candidates.Count == 0) return PreviewResult.Msg(Lx.T("wheel_unavail"));
        // Only the first six resizable files are estimated, which bounds the cost when many files
        // are dropped.
        var sample = candidates.Take(6).ToList();
        long before = 0, after = 0; int ok = 0, already = 0;
        foreach (var f in sample) {
            try {
                // Sessions are keyed by path in the caller's dictionary, so a file's session is
                // created once and reused by later Preview calls for other wheel items.
                ImageSession session = sessions.GetOrAdd(f, p => new ImageSession(p));
                var est = ImageTools.Estimate(f, key, s, session);
                // A file whose estimate throws is left out of both sums and of ok, so the totals
                // cover only files that succeeded.
                before += est.Before; after += est.After; ok++;
                if (est.AlreadySmaller) already++;
            } catch { }
        }
        if (ok == 0) return PreviewResult.Msg(Lx.T("wheel_unavail"));
        // When every successful estimate reports the file as already smaller, a message replaces
        // the sizes.
        if (already == ok) return PreviewResult.Msg(Lx.T("wheel_already"));
        // Échantillon d'estimation : extrapolation proportionnelle (les fichiers sont les mêmes pour tous les items → comparaison cohérente).
        if (candidates.Count > sample.Count && before > 0) {
            // Example: the sample gives 6 MB before and 3 MB after, so the ratio is 0.5; with ten
            // candidates totalling 10 MB on disk, the result is 10 MB before and 5 MB after.
            double ratio = (double)after / before;
            before = candidates.Sum(x => new FileInfo(x).Length);
            after = (long)(before * ratio);
        }
        // A null message means the result carries the before and after sizes.
        return new PreviewResult(null, before, after);
    }

    // Taille d'un fichier, ou somme récursive d'un dossier ; 0 si introuvable.
    static long SizeOf(string p) {
        // Missing paths and any I/O error give 0, so callers' sums keep going, and an unreadable
        // output simply counts as zero bytes.
        try {
            if (File.Exists(p)) return new FileInfo(p).Length;
            if (Directory.Exists(p)) return new DirectoryInfo(p).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        } catch { }
        return 0;
    }

    /// <summary>
    /// Picks the history label from the key family: "tool:resize-max-720" gives hist_resize,
    /// compress, pcompress and acompress keys give hist_compress, and anything else gives
    /// hist_tool; only the ImageTools branch of Execute uses it.
    /// </summary>
    static string HistKey(string key) => key.StartsWith("tool:resize") ? "hist_resize" : (key.StartsWith("tool:compress") || key.StartsWith("tool:pcompress") || key.StartsWith("tool:acompress")) ? "hist_compress" : "hist_tool";

    /// <summary>
    /// A folder gets the zip label with the target; a file gets its extension, an arrow, then the
    /// target, e.g. "PNG → JPG".
    /// </summary>
    static string ConvTitle(string f, string key) => Directory.Exists(f)
        ? Lx.T("hist_folder_zip", key.ToUpperInvariant())
        : $"{Converter.NormExt(f).ToUpperInvariant()} → {key.ToUpperInvariant()}";

    // Barre de progression de l'opération `key` lors de l'exécution réelle.
    static string TitleFor(string key) =>
        key.StartsWith("tool:vsplit") ? Lx.T("prog_split")
        : key.StartsWith("tool:edit") ? Lx.T("prog_edit")
        : key.StartsWith("tool:vcrop") ? Lx.T("prog_vcrop")
        : key.StartsWith("tool:crop") ? Lx.T("prog_crop")
        : key.StartsWith("tool:vcompress") ? Lx.T("prog_vcompress")
        : key.StartsWith("tool:compress") || key.StartsWith("tool:pcompress") || key.StartsWith("tool:acompress") ? Lx.T("prog_compress")
        : key.StartsWith("tool:resize") ? Lx.T("prog_resize")
        : Lx.T("prog_convert", key.ToUpperInvariant());

    /// <summary>
    /// Runs one key over the files in order and returns the Finish state; per-file failures are
    /// counted and the loop goes on, while cancellation stops it.
    /// </summary>
    public static ExecResult Execute(IReadOnlyList<string> files, string key, AppSettings s, Action<LogEntry> log, ProgressSink? sink = null) {
        // Mode édition : exécute le plan de coupe enregistré par la fenêtre vidéo/audio.
        if (key.StartsWith("tool:edit-"))
            return RunEdit(key, s, log, sink);
        long before = 0, after = 0; int ok = 0, failed = 0, skipped = 0; bool cancelled = false;
        var outputs = new List<string>();
        // Images multiples + Convertir en PDF -> un seul PDF fusionné (ordre alphanumérique).
        if (key == "pdf" && files.Count > 1 && files.All(Converter.IsImage)) {
            // The progress title shows the first file as given, before the sort below.
            sink?.Begin?.Invoke(Lx.T("prog_images_pdf"), Path.GetFileName(files[0]));
            try {
                // StrCmpLogicalW compares digit runs as numbers, so "img2" comes before "img10" in
                // the merged PDF.
                var sorted = files.OrderBy(p => Path.GetFileName(p), Comparer<string>.Create(NativeMethods.StrCmpLogicalW)).ToList();
                string outDir = Converter.OutputDirFor(sorted[0], false, s);
                // The output is named after the first sorted image plus the count of the others,
                // e.g. four images starting with "a.png" give "a_+3".
                string pdf = Converter.ImagesToPdf(sorted, outDir, $"{Path.GetFileNameWithoutExtension(sorted[0])}_+{sorted.Count - 1}",
                    (i, n) => { CancelContext.Token.ThrowIfCancellationRequested(); sink?.File?.Invoke(Path.GetFileName(sorted[i - 1]), i, n); });
                long sizeIn = sorted.Sum(x => SizeOf(x)), sizeOut = SizeOf(pdf);
                log(LogEntry.Result(pdf, Lx.T("hist_images_pdf"), sizeIn, sizeOut));
                outputs.Add(pdf); ok = 1; before = sizeIn; after = sizeOut;
            } catch (OperationCanceledException) { log(LogEntry.Info(Lx.T("prog_cancelled"))); return Finish(0, 0, 0, 0, 0, outputs); }
            catch (Exception ex) { failed = 1; log(LogEntry.Error(ex.Message)); }
            // A cancelled build returns earlier with all counts zero, so Finish gives the error
            // message and sends no notification; a failure counts as one bad result.
            return Finish(ok, failed, skipped, before, after, outputs);
        }
        // With no files, the progress title gets an empty file name.
        sink?.Begin?.Invoke(TitleFor(key), files.Count>0? Path.GetFileName(files[0]) : "");
        for (int fi = 0; fi < files.Count; fi++) {
            // Cancellation is checked before each file; files already done keep their counts and
            // outputs.
            if (CancelContext.Token.IsCancellationRequested) { cancelled = true; break; }
            string f = files[fi];
            sink?.File?.Invoke(Path.GetFileName(f), fi + 1, files.Count);
            try {
                if (key.StartsWith("tool:vsplit-")) {
                    // tool:vsplit-<precise|fast>-<bornes a_b…>[-x<extraits sautés i_j…>]
                    var parts = key["tool:vsplit-".Length..].Split("-", 2);
                    var tail = parts[1].Split("-");
                    // Invariant culture keeps "12.5" parsing as a decimal whatever the user's
                    // locale.
                    IReadOnlyList<double> bounds = tail[0].Split("_", StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                    HashSet<int> skip = tail.Length > 1 ? tail[1].TrimStart('x').Split("_", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet() : new HashSet<int>(); // "x" = extrait sauté
                    // Any mode other than "precise" is passed as false.
                    string outp = VideoTools.Split(f, bounds, parts[0] == "precise", Converter.OutputDirFor(f, false, s), p => sink?.Fraction?.Invoke(p), skip);
                    long sizeIn = SizeOf(f), sizeOut = SizeOf(outp);
                    log(LogEntry.Result(outp, Lx.T("hist_split"), sizeIn, sizeOut)); outputs.Add(outp); ok++; before += sizeIn; after += sizeOut;
                    continue;
                }
                if (key.StartsWith("tool:vcrop-")) { // tool:vcrop-<4 entiers séparés par '-'>
                    // Example: "tool:vcrop-10-20-640-360" passes the four integers in that order
                    // to VideoTools.Crop.
                    var c = key["tool:vcrop-".Length..].Split('-');
                    string outp = VideoTools.Crop(f, int.Parse(c[0]), int.Parse(c[1]), int.Parse(c[2]), int.Parse(c[3]),
                        Converter.OutputDirFor(f, false, s), p => sink?.Fraction?.Invoke(p));
                    long sizeIn = SizeOf(f), sizeOut = SizeOf(outp);
                    log(LogEntry.Result(outp, Lx.T("hist_vcrop"), sizeIn, sizeOut)); outputs.Add(outp); ok++; before += sizeIn; after += sizeOut;
                    continue;
                }
                if (key.StartsWith("tool:crop-")) {
                    // CropTools parses its parameters from the full key itself.
                    var o = CropTools.Run(f, key, s);
                    log(LogEntry.Result(o.Path, Lx.T("hist_crop"), o.Before, o.After)); outputs.Add(o.Path); ok++; before += o.Before; after += o.After;
                    continue;
                }
                if (key.StartsWith("tool:pcompress-")) {
                    string outDir = Converter.OutputDirFor(f, false, s);
                    // Example: "tool:pcompress-strong" gives level strong with no target, while
                    // "tool:pcompress-target-5000000" gives level target and 5000000 bytes.
                    string level = key.EndsWith("strong") ? "strong" : key.EndsWith("balanced") ? "balanced" : "target";
                    long targetBytes = level == "target" ? long.Parse(key["tool:pcompress-target-".Length..]) : 0;
                    var r = PdfCompress.Run(f, level, targetBytes, outDir, p => sink?.Fraction?.Invoke(p));
                    // A skipped result produced no useful output, so only a note is logged and it
                    // is counted apart from successes.
                    if (r.Skipped) { skipped++; log(LogEntry.Info(Lx.T("act_nogain", Path.GetFileName(f)))); continue; }
                    log(LogEntry.Result(r.Path, Lx.T("hist_compress"), r.Before, r.After));
                    // The output is kept even when the size target was missed; the note reports
                    // the size actually reached.
                    if (!r.Reached) log(LogEntry.Info(Lx.T("act_unreached", Path.GetFileName(f), Fmt.Size(r.After))));
                    outputs.Add(r.Path); ok++; before += r.Before; after += r.After;
                    continue;
                }
                if (key.StartsWith("tool:acompress-")) {
                    string outDir = Converter.OutputDirFor(f, false, s);
                    string level = key.EndsWith("strong") ? "strong" : key.EndsWith("balanced") ? "balanced" : "target";
                    long targetBytes = level == "target" ? long.Parse(key["tool:acompress-target-".Length..]) : 0;
                    var r = AudioTools.Compress(f, level, targetBytes, outDir, p => sink?.Fraction?.Invoke(p));
                    if (r.Skipped) { skipped++; log(LogEntry.Info(Lx.T("act_nogain", Path.GetFileName(f)))); continue; }
                    log(LogEntry.Result(r.Path, Lx.T("hist_compress"), r.Before, r.After));
                    if (!r.Reached) log(LogEntry.Info(Lx.T("act_unreached", Path.GetFileName(f), Fmt.Size(r.After))));
                    outputs.Add(r.Path); ok++; before += r.Before; after += r.After;
                    continue;
                }
                if (key.StartsWith("tool:vcompress-")) {
                    string outDir = Converter.OutputDirFor(f, false, s);
                    string level = key.EndsWith("strong") ? "strong" : key.EndsWith("balanced") ? "balanced" : "target";
                    long targetBytes = level == "target" ? long.Parse(key["tool:vcompress-target-".Length..]) : 0;
                    // Video compression has no skipped outcome, and sizes are read from disk
                    // rather than returned by the tool.
                    string outp = VideoTools.Compress(f, level, targetBytes, outDir, p => sink?.Fraction?.Invoke(p));
                    long sizeIn = SizeOf(f), sizeOut = SizeOf(outp);
                    log(LogEntry.Result(outp, Lx.T("hist_vcompress"), sizeIn, sizeOut)); outputs.Add(outp); ok++; before += sizeIn; after += sizeOut;
                    continue;
                }
                // Every other "tool:" key, such as resizes and image compression, goes to
                // ImageTools.
                if (key.StartsWith("tool:")) {
                    var o = ImageTools.Run(f, key, s);
                    if (o.Skipped) {
                        skipped++; log(LogEntry.Info(Lx.T("act_skipped", Path.GetFileName(f))));
                        continue;
                    }
                    log(LogEntry.Result(o.Path, Lx.T(HistKey(key)), o.Before, o.After));
                    if (o.Note != null) log(LogEntry.Info(o.Note));
                    outputs.Add(o.Path); ok++; before += o.Before; after += o.After;
                } else {
                    // Without the "tool:" prefix the key is a target format from ConvertItems.
                    string outp = Converter.Convert(f, key, s, p => sink?.Fraction?.Invoke(p));
                    long sizeIn = SizeOf(f), sizeOut = SizeOf(outp);
                    log(LogEntry.Result(outp, ConvTitle(f, key), sizeIn, sizeOut));
                    outputs.Add(outp); ok++; before += sizeIn; after += sizeOut;
                }
            } catch (OperationCanceledException) { cancelled = true; break; }
            catch (Exception ex) { failed++; log(LogEntry.Error($"{Path.GetFileName(f)} : {ex.Message}")); }
        }
        // Cancellation is only logged here; Finish still reports the files completed before it.
        if (cancelled) log(LogEntry.Info(Lx.T("prog_cancelled")));
        return Finish(ok, failed, skipped, before, after, outputs);
    }

    // Notif de fin + état de retour unifiés (convert/outils/fusion PDF). skipped = déjà optimaux.
    static ExecResult Finish(int ok, int bad, int skipped, long before, long after, List<string> outputs) {
        PreviewResult preview;
        // With no success, skipped files mean the files were already optimal; otherwise the state
        // is an error message.
        if (ok == 0) preview = skipped > 0 ? PreviewResult.Msg(Lx.T("wheel_already")) : PreviewResult.Msg(Lx.T("wheel_error"));
        else if (bad > 0) preview = PreviewResult.Msg(Lx.T("wheel_partial", ok, bad));
        else preview = new PreviewResult(null, before, after);

        // Notification de fin : échec total, ou résumé (fichier unique avec gain, ou nombre de fichiers).
        if (ok > 0 || bad > 0) {
            // The notification's folder is the first output itself when it is a folder, otherwise
            // the folder that contains it.
            string? folder = outputs.Count > 0 ? (Directory.Exists(outputs[0]) ? outputs[0] : Path.GetDirectoryName(outputs[0])) : null;
            if (bad > 0 && ok == 0) // en erreur totale, l'état de retour donne déjà le détail
                AppEvents.Notify?.Invoke(Lx.T("notif_failed"), Lx.T("wheel_error"), null, true);
            else {
                // Example: one output with before at 2 MB and after at 1 MB shows name, both sizes
                // and the change; with before at 0 only the output size is shown, and several
                // outputs show a count.
                string body = ok == 1 && outputs.Count > 0
                    ? (before > 0 ? $"{Path.GetFileName(outputs[0])} · {Fmt.Size(before)} → {Fmt.Size(after)} ({Fmt.Delta(before, after)})"
                                  : Path.GetFileName(outputs[0]) + " · " + Fmt.Size(after))
                    : Lx.T("notif_files", ok);
                // Partial failure uses the errors title and raises the error flag, even though
                // outputs exist.
                AppEvents.Notify?.Invoke(bad > 0 ? Lx.T("notif_errors") : Lx.T("notif_done"), body, folder, bad > 0);
            }
        }
        return new ExecResult(preview, outputs, ok, bad);
    }

    // Mode édition : exécute le plan de coupe enregistré pour la clé.
    static ExecResult RunEdit(string key, AppSettings s, Action<LogEntry> log, ProgressSink? sink) {
        // The edit plan is looked up by the same key the edit window stored it under.
        var plan = EditPlans.Take(key);
        var outputs = new List<string>();
        int ok = 0, bad = 0; long before = 0, after = 0;
        // A missing or empty plan counts as one failure, so Finish sends the failure notification.
        if (plan == null || plan.Clips.Count == 0) { log(LogEntry.Error(Lx.T("edit_nonekept"))); return Finish(0, 1, 0, 0, 0, outputs); }
        var first = plan.Clips[0].File; // premier fichier du plan : nom affiché et dossier de sortie
        sink?.Begin?.Invoke(Lx.T("prog_edit"), Path.GetFileName(first));
        try {
            string outDir = Converter.OutputDirFor(first, false, s);
            string outp = EditTools.Run(plan, outDir, p => sink?.Fraction?.Invoke(p));
            // Source sizes are summed over distinct files, ignoring case, so a file used by
            // several clips counts once.
            before = plan.Clips.Select(c => c.File).Distinct(StringComparer.OrdinalIgnoreCase).Sum(x => SizeOf(x)); after = SizeOf(outp);
            log(LogEntry.Result(outp, Lx.T("hist_edit"), before, after));
            outputs.Add(outp); ok = 1;
        } catch (OperationCanceledException) { log(LogEntry.Info(Lx.T("prog_cancelled"))); return Finish(0, 0, 0, 0, 0, outputs); }
        catch (Exception ex) { bad = 1; log(LogEntry.Error($"{Path.GetFileName(first)} : {ex.Message}")); }
        return Finish(ok, bad, 0, before, after, outputs);
    }

    // Fusionne les pages (groupées par fichier), journalise, gère l'erreur. Utilisé par la fenêtre PDF.
    public static ExecResult MergeAndLog(IReadOnlyList<PageItem> pages, AppSettings s, string name, Action<LogEntry> log, ProgressSink? sink = null) {
        sink?.Begin?.Invoke(Lx.T("prog_merge"), name + ".pdf");
        sink?.Cancellable?.Invoke(false); // fusion PDF non annulable (opération indivisible)
        var outputs = new List<string>();
        int ok = 0, bad = 0; long before = 0, after = 0;
        try {
            // No cancellation is caught here; any exception counts as one failure.
            string outp = PdfTools.Merge(pages, s, name);
            after = new FileInfo(outp).Length;
            // Pages are grouped back to their distinct source files, ignoring case, so a file
            // giving several pages is counted once in before.
            before = pages.Select(p => p.File).Distinct(StringComparer.OrdinalIgnoreCase).Sum(x => SizeOf(x));
            log(LogEntry.Result(outp, Lx.T("hist_merge"), before, after));
            outputs.Add(outp); ok = 1;
        } catch (Exception ex) { bad = 1; log(LogEntry.Error("PDF : " + ex.Message)); }
        // The same Finish path as Execute gives the PDF window the same state and notification.
        return Finish(ok, bad, 0, before, after, outputs);
    }
}
