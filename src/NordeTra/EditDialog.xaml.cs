/*
 * Runs a clip editor dialog in which the user builds an ordered timeline of segments taken from
 * audio or video files, previews it, and returns an export plan. The constructor keeps only files
 * that exist, chooses video or audio mode once, and wires the timeline, media and timer events.
 * Init then probes each file through EditMedia.Prepare and turns it into one full-length clip.
 * ShowClip maps a timeline position onto the player, and the clock's OnTick steps playback across
 * clip boundaries. The loaded, ready, pendingSeek and resume fields carry a seek and play request
 * across an asynchronous player open, and each editing command pushes a snapshot of the clip list
 * before it changes it, so undo and redo work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NordeTra;

public partial class EditDialog : Window
{
    /// <summary>
    /// Set only in Go, to the key returned by EditPlans.Put; it stays empty if the dialog closes
    /// any other way.
    /// </summary>
    public string Key { get; private set; } = "";
    // True when the sources are videos; false for pure audio.
    private readonly bool video;

    /// <summary>
    /// Ordered timeline. Each clip is a Start–End range of seconds in one source file, and its
    /// global position is the sum of the lengths of the clips before it.
    /// </summary>
    private readonly List<EditClip> clips = new();
    /// <summary>
    /// Undo and redo hold copies of the clip list taken with ToList; any new edit clears the redo
    /// stack through Push.
    /// </summary>
    private readonly Stack<List<EditClip>> undo = new();
    private readonly Stack<List<EditClip>> redo = new();
    /// <summary>
    /// While playing, drives OnTick every 80 ms to follow the player and switch clips.
    /// </summary>
    private readonly DispatcherTimer clock;
    /// <summary>
    /// Held in a field so that Closed can unsubscribe this handler from the EditMedia.Updated
    /// event.
    /// </summary>
    private readonly System.Action mediaUpdated;
    private readonly AudioPlayer? audio;
    /// <summary>
    /// Audio files whose preview failed and now play from a proxy. Paths are compared
    /// case-insensitively, like everywhere else in this class.
    /// </summary>
    private readonly HashSet<string> useProxy = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Times each audio open; OnPlayerOpened shows the elapsed seconds in the audio label.
    /// </summary>
    private readonly Stopwatch openWatch = new();
    /// <summary>
    /// Path currently opened in the player. Setting it to null forces ShowClip to reopen the
    /// source.
    /// </summary>
    private string? loaded;
    private bool playing;
    private bool ready;
    private bool closed;
    /// <summary>
    /// waitingPreview, with waitIndex, waitLocal and waitPlay, records a ShowClip request that is
    /// waiting for a proxy; OnMediaUpdated replays it.
    /// </summary>
    private bool waitingPreview;
    private bool waitPlay;
    /// <summary>
    /// pendingSeek and resume hold the seek and play state that OnPlayerOpened applies once the
    /// player has finished opening.
    /// </summary>
    private double? pendingSeek;
    private bool resume;
    /// <summary>
    /// Index of the clip the player is currently showing.
    /// </summary>
    private int cur;
    private int waitIndex;
    private double waitLocal;

    public EditDialog(IReadOnlyList<string> input)
    {
        // Paths that do not exist are dropped silently. Video mode needs at least one remaining
        // file, and every remaining file must be video-compressible; an empty list ends up in
        // audio mode.
        var files = input.Where(File.Exists).ToList();
        video = files.Count > 0 && files.All(Converter.IsVideoCompressible);
        InitializeComponent();
        Ui.Prepare(this);
        // The editor needs more room than a plain dialog: give it a workable
        // height within the work area.
        Height = Math.Min(760, SystemParameters.WorkArea.Height);
        Line.IsVideo = video;
        AudioLabel.Visibility = video ? Visibility.Collapsed : Visibility.Visible;
        if (!video)
        {
            audio = new AudioPlayer();
            // Audio player events are posted to the dispatcher, so their handlers run on the UI
            // thread.
            audio.Opened += () => Dispatcher.BeginInvoke(OnPlayerOpened);
            audio.Failed += msg => Dispatcher.BeginInvoke(() => OnPlayerFailed(msg));
        }
        Line.SeekRequested += (_, a) => { SeekGlobal(a.Seconds); Refresh(); };
        Line.SelectionChanged += (_, _) => Refresh();
        Line.ReorderRequested += (fromIndex, toIndex) =>
        {
            // MoveClip does not record undo state itself, so a drag reorder pushes here first to
            // stay undoable.
            Push();
            MoveClip(fromIndex, toIndex);
        };
        mediaUpdated = OnMediaUpdated;
        EditMedia.Updated += mediaUpdated;
        clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        clock.Tick += (_, _) => OnTick();
        // Probing starts only after Loaded, when the named controls exist.
        Loaded += async (_, _) => await Init(files);
        Closed += (_, _) =>
        {
            // Set first so that awaits still pending in Init or AddFiles, and late player
            // callbacks, stop without touching the UI.
            closed = true;
            clock.Stop();
            EditMedia.Updated -= mediaUpdated;
            EditMedia.Cancel();
            try { Player.Stop(); Player.Source = null; } catch { }
            audio?.Dispose();
            EditMedia.Cleanup();
        };
        Refresh();
    }

    // ---------- player wrappers ----------
    private void PlayerOpen(string src)
    {
        if (video)
        {
            // The URI needs an absolute path, so relative input is resolved first.
            Player.Source = new Uri(Path.GetFullPath(src));
            // Paint the first frame at t=0 then pause (WPF doesn't do that
            // automatically; otherwise a black preview shows until playback).
            Player.Play();
            Player.Pause();
        }
        else
        {
            openWatch.Restart();
            audio!.Open(src);
        }
    }

    private void PlayerPlay() { if (video) Player.Play(); else audio?.Play(); }
    private void PlayerPause() { if (video) Player.Pause(); else audio?.Pause(); }
    /// <summary>
    /// Position in seconds on the source file, not on the timeline. It is 0 in audio mode if no
    /// player exists.
    /// </summary>
    private double PlayerSeconds => video ? Player.Position.TotalSeconds : audio?.Position ?? 0;
    private void PlayerSeek(double seconds)
    {
        if (video)
            Player.Position = TimeSpan.FromSeconds(seconds);
        else if (audio != null)
            audio.Position = seconds;
    }

    /// <summary>Probe each file; a file without duration is rejected up front.</summary>
    private async Task Init(List<string> files)
    {
        try
        {
            EditMedia.Reset();                         // clear any previous session
            foreach (var f in files)
            {
                // Probing runs off the UI thread and returns the file's duration. Each file
                // becomes one clip covering 0 to that duration.
                var dur = await Task.Run(() => EditMedia.Prepare(f, video));
                if (closed) return;
                // One file without a duration stops loading: later files are not probed, the
                // timeline is never filled, and the exception message is shown.
                if (dur <= 0)
                    throw new InvalidOperationException(Lx.T("vid_noduration"));
                clips.Add(new EditClip(f, 0, dur));
            }
            // Selects the first clip and opens it paused at its start.
            Sync(0);
            ShowClip(0, 0, false);
        }
        catch (Exception ex)
        {
            if (!closed)
            {
                Load.Visibility = Visibility.Collapsed;
                ErrorText.Text = ex.Message;
            }
        }
    }

    /// <summary>Source to display. Audio uses the original file, unless the
    /// player cannot decode it and a proxy exists.</summary>
    private string? SourceFor(string file)
    {
        // A null return means "wait": the proxy is still being built or its media info is not
        // known yet.
        if (video || !useProxy.Contains(file)) return file;
        var info = EditMedia.Get(file);
        if (info == null) return null;
        if (info.Proxy != null) return info.Proxy;
        if (info.ProxyFailed) return file;     // proxy unavailable: best effort
        return null;                           // proxy still being built
    }

    /// <summary>
    /// Called when EditMedia reports new data. It redraws the timeline and, if a preview is waiting
    /// for a proxy that now exists, replays the deferred ShowClip, playing it if play was requested
    /// or playback is already on.
    /// </summary>
    private void OnMediaUpdated()
    {
        Line.InvalidateVisual();
        if (!waitingPreview || closed) return;
        // The waited-for clip may have been deleted in the meantime, so the index is checked
        // against the list.
        var c = waitIndex < clips.Count ? clips[waitIndex] : null;
        if (c != null && SourceFor(c.File) != null)
        {
            waitingPreview = false;
            ShowClip(waitIndex, waitLocal, waitPlay || playing);
        }
    }

    // ---------- clip/time mapping ----------
    private double Total => clips.Sum(c => c.Length);

    /// <summary>
    /// Start of a clip on the timeline. For example, with lengths 10, 5 and 8, Offset(2) = 15.
    /// </summary>
    private double Offset(int index)
    {
        double start = 0;
        for (int j = 0; j < index && j < clips.Count; j++) start += clips[j].Length;
        return start;
    }

    /// <summary>Clip index and local offset for a global position; past the end, the last clip.</summary>
    private (int Index, double Local) Locate(double global)
    {
        // Example with lengths 10 and 5: global 12 fails 12 < 10, start becomes 10, then 12 < 15
        // gives (1, 2). Global 20 reaches the last clip and is clamped to (1, 5). An empty list
        // gives (0, 0).
        double start = 0;
        for (int i = 0; i < clips.Count; i++)
        {
            if (global < start + clips[i].Length || i == clips.Count - 1)
                return (i, Math.Clamp(global - start, 0, clips[i].Length));
            start += clips[i].Length;
        }
        return (0, 0);
    }

    private void ShowClip(int index, double local, bool play)
    {
        if (clips.Count == 0) return;
        // Every ShowClip call updates cur, including calls that end up waiting for a proxy.
        cur = Math.Clamp(index, 0, clips.Count - 1);
        var c = clips[cur];
        var src = c.Start + local;        // on the source file: identical for clips of one file

        var path = SourceFor(c.File);
        if (path == null)                 // proxy en cours: on attend
        {
            // Remembers the request for OnMediaUpdated. Clearing loaded makes the replayed call
            // open the proxy.
            waitingPreview = true; waitIndex = cur; waitLocal = local; waitPlay = play;
            loaded = null;
            ready = false;
            AudioLabel.Text = Lx.T("edit_preparing");
            Load.Visibility = Visibility.Visible;
            return;
        }
        waitingPreview = false;

        // Seek() refuses when the player is not ready and that can also make it
        // skip MediaOpened. Queue the seek; OnPlayerOpened applies it exactly once.
        if (!string.Equals(loaded, path, StringComparison.OrdinalIgnoreCase))
        {
            // A different source: open it and queue the seek and play state until OnPlayerOpened
            // runs.
            loaded = path;
            ready = false;
            pendingSeek = src;
            resume = play;
            Load.Visibility = Visibility.Visible;
            PlayerOpen(path);
        }
        else if (ready)
        {
            // Same source, already open: seek directly and leave the play or pause state as it is.
            PlayerSeek(src);
        }
        else
        {
            // Same source, still opening: replace the queued seek, so the latest request wins.
            pendingSeek = src;
            resume = play;
        }
    }

    private void SeekGlobal(double global)
    {
        // Arrow keys can ask for positions outside the timeline, so the value is clamped first.
        global = Math.Clamp(global, 0, Total);
        var (i, local) = Locate(global);
        Line.SetPosition(global);
        // Keeps playing if playback was on; otherwise it only moves the paused preview.
        ShowClip(i, local, playing);
        UpdateTime();
    }

    private void OnTick()
    {
        if (!playing || !ready || clips.Count == 0) return;
        var c = clips[cur];
        double s = PlayerSeconds;
        // Moment to jump to the next clip.
        if (s >= c.End - 0.03)
        {
            if (cur + 1 < clips.Count)
            {
                var nxt = clips[cur + 1];
                // Same file and contiguous: pass without reloading the source.
                if (string.Equals(nxt.File, c.File, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(nxt.Start - c.End) < 0.05)
                    cur++;
                else
                    ShowClip(cur + 1, 0, true);
            }
            else { SetPlaying(false); SeekGlobal(0); }
            Refresh();
        }
        else
            Line.SetPosition(Offset(cur) + Math.Max(0, s - c.Start));
        UpdateTime();
    }

    private void OnPlayerOpened()
    {
        if (closed) return;
        ready = true;
        Load.Visibility = Visibility.Collapsed;
        if (!video)
            AudioLabel.Text = Lx.T("edit_audio_preview")
                + $" · {openWatch.Elapsed.TotalSeconds:0.0} s";
        // Applies the queued seek once, then clears it so a later open does not repeat it.
        if (pendingSeek is double start)
        {
            PlayerSeek(start);
            pendingSeek = null;
        }
        if (resume) { PlayerPlay(); resume = false; }
        else PlayerPause();                  // draw the first frame
        Refresh();
    }

    /// <summary>
    /// Sends the video player's opened event to the same handler the audio player uses.
    /// </summary>
    private void Opened(object sender, RoutedEventArgs e) => OnPlayerOpened();

    /// <summary>Playback error. For audio, the preview switches to a decoded proxy.</summary>
    private void Failed(object sender, ExceptionRoutedEventArgs e) => OnPlayerFailed(e.ErrorException?.Message ?? "");

    private void OnPlayerFailed(string message)
    {
        if (closed) return;
        // Usually an audio format Windows cannot open. One Opus/Vorbis file no
        // longer disables editing for the whole session; decode a WAV preview
        // for that source and keep every real attachment intact at export.
        if (!video && cur < clips.Count && useProxy.Add(clips[cur].File))
        {
            var clip = clips[cur];
            // Keeps the requested point. With pendingSeek 42 and Start 30, the proxy reopens 12 s
            // into the clip; with no pending seek, it reopens at the clip start.
            double local = Math.Max(0, (pendingSeek ?? clip.Start) - clip.Start);
            loaded = null;
            ready = false;
            ShowClip(cur, local, resume || playing);
            return;
        }

        // Preview is abandoned: playback state is reset and a message is shown, while editing and
        // export stay available.
        Load.Visibility = Visibility.Collapsed;
        playing = false;
        clock.Stop();
        PlayButton.Content = "▶";
        ErrorText.Text = Lx.Lang == "en"
            ? "Windows cannot preview this format. You can still edit and export with FFmpeg."
            : "Windows ne peut pas lire cet aperçu. Tu peux toujours modifier et exporter avec FFmpeg.";
        Refresh();
    }

    private void Ended(object sender, RoutedEventArgs e) { }

    private void SetPlaying(bool state)
    {
        playing = state;
        PlayButton.Content = state ? "Ⅱ" : "▶";
        // The player is not open yet, so only the intent is recorded; OnPlayerOpened or
        // OnMediaUpdated acts on it later.
        if (!ready)                          // click before MediaOpened
        {
            resume = state;
            waitPlay = state;                // if false, the preview shows without playing
            if (state) clock.Start(); else clock.Stop();
            return;
        }
        if (state)
        {
            PlayerPlay();
            clock.Start();
        }
        else
        {
            PlayerPause();
            clock.Stop();
        }
    }

    private void Play(object sender, RoutedEventArgs e)
    {
        if (clips.Count > 0) SetPlaying(!playing);
    }

    // ---------- clip editing ----------
    private static string Time(double t)
    {
        // Negative times show as zero, and hours appear only from 3600 s, so 75.5 shows as
        // 01:15.50.
        var ts = TimeSpan.FromSeconds(Math.Max(0, t));
        return ts.ToString(t >= 3600 ? @"hh\:mm\:ss\.ff" : @"mm\:ss\.ff");
    }

    private void UpdateTime() => TimeText.Text = Time(Line.Position) + " / " + Time(Total);

    private void Push()
    {
        // Called before each change; it saves the current list and clears redo.
        undo.Push(clips.ToList());
        redo.Clear();
    }

    private void Sync(int selected)
    {
        Line.SetClips(clips, selected);
        UpdateTime();
        Refresh();
    }

    private void Restore(List<EditClip> state)
    {
        clips.Clear();
        clips.AddRange(state);
        // The selection is clamped to the new list, and the playhead is kept within the restored
        // total length.
        Sync(Math.Min(Line.Selected, clips.Count - 1));
        SeekGlobal(Math.Min(Line.Position, Total));
    }

    private void Undo(object sender, RoutedEventArgs e)
    {
        if (undo.Count == 0) return;
        // The current state goes onto the redo stack before the undo state replaces it; Redo
        // mirrors this.
        redo.Push(clips.ToList());
        Restore(undo.Pop());
    }

    private void Redo(object sender, RoutedEventArgs e)
    {
        if (redo.Count == 0) return;
        undo.Push(clips.ToList());
        Restore(redo.Pop());
    }

    /// <summary>Split the clip under the playhead, at the exact preview position.</summary>
    private void Cut(object sender, RoutedEventArgs e)
    {
        if (clips.Count == 0) return;
        var (i, local) = Locate(Line.Position);
        var c = clips[i];
        // Both pieces must be at least 0.1 s long, otherwise nothing happens and no undo entry is
        // recorded.
        if (local < 0.1 || c.Length - local < 0.1) return;     // too short a piece
        Push();
        // Both halves keep the same file; only their Start/End seconds differ.
        clips[i] = new EditClip(c.File, c.Start, c.Start + local);
        clips.Insert(i + 1, new EditClip(c.File, c.Start + local, c.End));
        // Selects the second half and makes it current; its source position matches the player's,
        // so no seek is needed.
        Sync(i + 1);
        cur = i + 1;
    }

    private void DeleteClip(object sender, RoutedEventArgs e)
    {
        // The timeline always keeps at least one clip.
        if (clips.Count <= 1) { ErrorText.Text = Lx.T("edit_nonekept"); return; }
        ErrorText.Text = "";
        // Delete the selected clip, otherwise the one under the playhead.
        int i = Line.Selected >= 0 ? Line.Selected : Locate(Line.Position).Index;
        Push();
        clips.RemoveAt(i);
        Sync(Math.Min(i, clips.Count - 1));
        // After deletion the playhead is clamped to the shorter total and the preview moves to
        // whichever clip now covers it.
        SeekGlobal(Math.Min(Line.Position, Total));
    }

    /// <summary>Move a clip in the list and put the playhead at its new start.</summary>
    private void MoveClip(int fromIndex, int toIndex)
    {
        // Does not push undo state; callers must call Push first.
        if (fromIndex < 0 || fromIndex >= clips.Count) return;
        toIndex = Math.Clamp(toIndex, 0, clips.Count - 1);
        if (fromIndex == toIndex) return;
        var c = clips[fromIndex];
        clips.RemoveAt(fromIndex);
        clips.Insert(toIndex, c);
        Sync(toIndex);
        // The playhead moves to the start of the moved clip in its new slot.
        SeekGlobal(Offset(toIndex));
    }

    private void MoveLeft(object sender, RoutedEventArgs e)
    {
        int i = Line.Selected;
        if (i <= 0) return;
        Push();
        MoveClip(i, i - 1);
    }

    private void MoveRight(object sender, RoutedEventArgs e)
    {
        int i = Line.Selected;
        if (i < 0 || i >= clips.Count - 1) return;
        Push();
        MoveClip(i, i + 1);
    }

    /// <summary>Add pieces (at the end of the list): "segment just after the song".</summary>
    private async void AddFiles(object sender, RoutedEventArgs e)
    {
        var open = new OpenFileDialog { Multiselect = true, Filter = Lx.T(video ? "edit_filter_video" : "edit_filter_audio") };
        if (open.ShowDialog() != true) return;
        ErrorText.Text = "";
        var added = new List<EditClip>();
        foreach (var f in open.FileNames)
        {
            // A file of the wrong type or with a failed probe sets an error but does not stop the
            // others; only the last error stays visible.
            if (!(video ? Converter.IsVideoCompressible(f) : AudioTools.IsAudio(f)))
            { ErrorText.Text = Lx.T("edit_badfile", Path.GetFileName(f)); continue; }
            try
            {
                var dur = await Task.Run(() => EditMedia.Prepare(f, video));
                if (dur > 0) added.Add(new EditClip(f, 0, dur));
            }
            catch (Exception ex) { ErrorText.Text = ex.Message; }
        }
        // Checked once after all probes, so a dialog closed mid-way adds nothing; files without a
        // duration are skipped.
        if (closed || added.Count == 0) return;
        Push();
        clips.AddRange(added);
        // Selects the first newly added clip.
        Sync(clips.Count - added.Count);
    }

    private void ModeChanged(object sender, RoutedEventArgs e) => Refresh();

    private void Refresh()
    {
        // Returns early while named controls are still null, as they can be before
        // InitializeComponent finishes.
        if (Line == null || UndoButton == null || ExportButton == null || HintText == null || Precise == null) return;
        Info.Text = Lx.T("edit_clips", clips.Count, Time(Total));
        PlayButton.IsEnabled = clips.Count > 0;
        UndoButton.IsEnabled = undo.Count > 0;
        RedoButton.IsEnabled = redo.Count > 0;
        CutButton.IsEnabled = clips.Count > 0;
        DeleteButton.IsEnabled = clips.Count > 1;
        // Left and Right stay disabled with no selection (-1) and at the ends of the list.
        LeftButton.IsEnabled = Line.Selected > 0;
        RightButton.IsEnabled = Line.Selected >= 0 && Line.Selected < clips.Count - 1;
        ExportButton.IsEnabled = clips.Count > 0;
        // Merging several distinct files needs a re-encode.
        bool multi = clips.Select(c => c.File).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        bool merge = ModeMerge.IsChecked == true && multi;
        Precise.IsEnabled = !merge;                // merging is already exact per clip
        HintText.Text = merge ? Lx.T("edit_hint_reencode") : "";
        HintText.Visibility = merge ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- keyboard ----------
    private void Keys(object sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        // Each shortcut marks the key handled so no other control acts on it.
        if (e.Key == System.Windows.Input.Key.Space) { Play(sender, e); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.Delete) { DeleteClip(sender, e); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.Z && mods == ModifierKeys.Control) { Undo(sender, e); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.Z && mods == (ModifierKeys.Control | ModifierKeys.Shift)) { Redo(sender, e); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.Y && mods == ModifierKeys.Control) { Redo(sender, e); e.Handled = true; return; }
        // S with no modifiers cuts at the playhead.
        if (e.Key == System.Windows.Input.Key.S && mods == ModifierKeys.None) { Cut(sender, e); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right)
        {
            // Left and Right move the playhead by 1 s, or by 5 s with Shift.
            SeekGlobal(Line.Position + (e.Key == System.Windows.Input.Key.Left ? -1 : 1) * (mods == ModifierKeys.Shift ? 5 : 1));
            Refresh();
            e.Handled = true;
        }
    }

    private void Go(object sender, RoutedEventArgs e)
    {
        if (clips.Count == 0) { ErrorText.Text = Lx.T("edit_nonekept"); return; }
        // Merging several distinct files is always exact.
        bool multi = clips.Select(c => c.File).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        // Precise is forced on when merging several distinct files, matching the box disabled by
        // Refresh. The plan gets its own copy of the clip list.
        var plan = new EditPlan
        {
            Merge = ModeMerge.IsChecked == true,
            Precise = Precise.IsChecked == true || (ModeMerge.IsChecked == true && multi),
            Video = video,
            Clips = clips.ToList()
        };
        Key = EditPlans.Put(plan);
        // Setting DialogResult closes the dialog, which runs the Closed cleanup.
        DialogResult = true;
    }
}
