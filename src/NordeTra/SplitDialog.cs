/*
 * Lets the user place split points on a video timeline, delete or restore the resulting clips, and
 * then produce an engine key describing the cut. Init probes the duration on a background thread
 * and loads the file into the Player preview. Opened marks the media ready; before that, playback
 * calls do nothing and seeking moves only the timeline. The Line control owns the points and the
 * removed-clip state. The dialog keeps undo and redo stacks of Line snapshots and calls Refresh
 * after each change to sync the buttons and the clip counts. During playback, an 80 ms clock keeps
 * Line in step with the player and skips removed clips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NordeTra;

/// <summary>Cut a video in several points: a new MP4 clip is produced for each point.</summary>
public partial class SplitDialog : Window
{
    /// <summary>Engine key "tool:vsplit-MODE-SEC_SEC[-xA_B]" (A_B: indices of deleted clips).</summary>
    public string Key { get; private set; } = "";
    private readonly string file;
    private readonly DispatcherTimer clock;
    /// <summary>
    /// Snapshots come from Line.Capture. Any new edit clears redo, so redo only replays states that
    /// were undone.
    /// </summary>
    private readonly Stack<TimelineState> undo = new(), redo = new();
    private double duration;
    /// <summary>
    /// ready is set by Opened. closed is checked after the await in Init, so a dialog closed during
    /// loading is not touched.
    /// </summary>
    private bool playing, ready, closed;

    public SplitDialog(string path)
    {
        file = path;
        InitializeComponent();
        Ui.Prepare(this);
        // keeps the bottom buttons on screen
        Height = Math.Min(720, SystemParameters.WorkArea.Height);
        Line.SeekRequested += (sender, args) => { Seek(args.Seconds); Refresh(); };
        Line.Changed += (s, e) => Refresh();
        // BeforeEdit runs before Line changes, so the pushed snapshot is the state the edit will
        // replace.
        Line.BeforeEdit += (s, e) => { undo.Push(Line.Capture()); redo.Clear(); };
        clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        clock.Tick += (s, e) => { if (playing) OnTick(); };
        Loaded += async (s, e) => await Init();
        Closed += (s, e) =>
        {
            closed = true;
            clock.Stop();
            // The window is closing, so any exception while releasing the media is ignored.
            try { Player.Stop(); Player.Source = null; } catch { }
        };
        Refresh();
    }

    private void OnTick()
    {
        Line.Set(Player.Position.TotalSeconds);
        // Playback has entered a removed clip. It jumps 0.02 s past the start of the next kept
        // clip so the position lands inside that clip; if no kept clip follows, playback stops and
        // rewinds.
        if (Line.CurrentClipRemoved)
        {
            var next = Line.NextKeptStart();
            if (next == null) { SetPlaying(false); Seek(0); }
            else Seek(next.Value + 0.02);
        }
        UpdateTime();
        Refresh();
    }

    private async Task Init()
    {
        try
        {
            // A null duration becomes 0, and the check below turns it into a localized error.
            duration = await Task.Run(() => VideoTools.Duration(FfmpegManager.Ensure(), file) ?? 0);
            if (closed) return;
            if (duration <= 0) throw new InvalidOperationException(Lx.T("vid_noduration"));
            Line.Duration = duration;
            Player.Source = new Uri(Path.GetFullPath(file));
            Player.Play(); // preview of the buffered first image; then we wait
            Player.Pause();
            UpdateTime();
        }
        catch (Exception e)
        {
            if (closed) return;
            Load.Visibility = Visibility.Collapsed;
            ErrorText.Text = e.Message;
        }
    }

    private void Opened(object sender, RoutedEventArgs e)
    {
        ready = true;
        Load.Visibility = Visibility.Collapsed;
        PlayButton.IsEnabled = true;
        Player.Pause();
        Refresh();
    }

    private void Failed(object sender, ExceptionRoutedEventArgs e)
    {
        Load.Visibility = Visibility.Collapsed;
        // ready stays false here, so play requests are ignored, while placing points and exporting
        // still work because they use only Line.
        playing = false;
        clock.Stop();
        ErrorText.Text = Lx.Lang == "en"
            ? "Windows cannot preview this format. You can still position split points and export with FFmpeg."
            : "Windows ne peut pas lire cet aperçu. Tu peux toujours placer des points et exporter avec FFmpeg.";
        Refresh();
    }

    private void Ended(object sender, RoutedEventArgs e)
    {
        SetPlaying(false);
        Seek(0);
    }

    private void SetPlaying(bool state)
    {
        if (!ready) return;
        playing = state;
        PlayButton.Content = state ? "Ⅱ" : "▶";
        if (state) { Player.Play(); clock.Start(); } else { Player.Pause(); clock.Stop(); }
    }

    private void Play(object sender, RoutedEventArgs e) => SetPlaying(!playing);

    private void Seek(double seconds)
    {
        Line.Set(seconds);
        // Line always moves; the player is repositioned only once the media has opened.
        if (ready) Player.Position = TimeSpan.FromSeconds(seconds);
        UpdateTime();
    }

    private void UpdateTime()
    {
        TimeText.Text = Time(Line.Position) + " / " + Time(duration);
    }

    private static string Time(double t)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, t));
        // Example: 75.5 s shows as "01:15.50". From 3600 s on, hours are added. Negative times are
        // clamped to 0.
        return ts.ToString(t >= 3600 ? @"hh\:mm\:ss\.ff" : @"mm\:ss\.ff");
    }

    private void Refresh()
    {
        // Example: 3 points make 4 clips; with a KeptCount of 3, removed is 1.
        int total = Line.Points.Count + 1, removed = total - Line.KeptCount;
        Info.Text = removed > 0 ? Lx.T("split_clips_removed", total, removed) : Lx.T("split_clips", total);
        UndoButton.IsEnabled = undo.Count > 0;
        RedoButton.IsEnabled = redo.Count > 0;
        // With no point there is one clip, so it cannot be deleted.
        ClipButton.IsEnabled = duration > 0 && Line.Points.Count > 0;
        ClipButton.Content = Lx.T(Line.CurrentClipRemoved ? "split_restoreclip" : "split_delclip");
        ExportButton.IsEnabled = duration > 0 && Line.Points.Count > 0 && Line.KeptCount > 0;
    }

    private void Undo(object sender, RoutedEventArgs e)
    {
        if (undo.Count == 0) return;
        // The current state goes onto the opposite stack before restoring, so undo and redo mirror
        // each other.
        redo.Push(Line.Capture());
        Line.Restore(undo.Pop());
        Refresh();
    }

    private void Redo(object sender, RoutedEventArgs e)
    {
        if (redo.Count == 0) return;
        undo.Push(Line.Capture());
        Line.Restore(redo.Pop());
        Refresh();
    }

    private void Add(object sender, RoutedEventArgs e) { Line.Add(); Refresh(); }

    private void Remove(object sender, RoutedEventArgs e) { Line.Remove(); Refresh(); }

    private void DeleteClip(object sender, RoutedEventArgs e) { Line.ToggleClip(); Refresh(); }

    /// <summary>SPACE play/pause, DEL removes the selected point, CTRL+Z/CTRL+Y undo/redo, S places a point,
    /// D deletes or restores the current clip, arrows move 1 s (SHIFT: 5 s).</summary>
    private void Keys(object sender, KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Space) { Play(sender, e); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.Delete) { Remove(sender, e); e.Handled = true; return; }
        // Modifiers must match exactly, so Ctrl+Shift+Z does not undo.
        if (e.Key == System.Windows.Input.Key.Z && Keyboard.Modifiers == ModifierKeys.Control) { Undo(sender, e); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.Y && Keyboard.Modifiers == ModifierKeys.Control) { Redo(sender, e); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.S && Keyboard.Modifiers == ModifierKeys.None) { Add(sender, e); e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.D && Keyboard.Modifiers == ModifierKeys.None) { DeleteClip(sender, e); e.Handled = true; return; }
        if (e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right)
        {
            int step = Keyboard.Modifiers == ModifierKeys.Shift ? 5 : 1;
            // The result is clamped to [0, duration]. Example: at 3 s, Shift+Left gives -2, which
            // becomes 0.
            Seek(Math.Clamp(Line.Position + (e.Key == System.Windows.Input.Key.Left ? -step : step), 0, duration));
            Refresh();
            e.Handled = true;
        }
    }

    private void Go(object sender, RoutedEventArgs e)
    {
        if (Line.Points.Count == 0) { ErrorText.Text = Lx.T("split_none"); return; }
        if (Line.KeptCount == 0) { ErrorText.Text = Lx.T("split_allremoved"); return; }
        // Invariant culture keeps the decimal separator as "." in every locale, with up to three
        // decimals, for example 12.5 and 30 become "12.5_30".
        var points = string.Join("_", Line.Points.Select(p => p.ToString("0.###", CultureInfo.InvariantCulture)));
        var removed = Line.RemovedClips.ToList();
        // Example: fast mode with points 12.5 and 30 and clip 1 removed gives
        // "tool:vsplit-fast-12.5_30-x1".
        Key = "tool:vsplit-" + (Precise.IsChecked == true ? "precise" : "fast") + "-" + points
            + (removed.Count > 0 ? "-x" + string.Join("_", removed) : "");
        DialogResult = true;
    }
}
