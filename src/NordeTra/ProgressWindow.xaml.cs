/*
 * Shows a small borderless progress panel for background work. RunAsync opens the window, runs the
 * work on a thread-pool thread, and passes it a ProgressSink whose callbacks marshal to the UI
 * thread through BeginInvoke. The Begin, File and Fraction callbacks share the index and total
 * fields to turn per-file progress into an overall percentage and an ETA. Cancel flips a
 * CancellationTokenSource whose token the worker receives through CancelContext. The window is
 * closed and the token source disposed once the work ends or throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace NordeTra
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Both start at 1, so the file counter stays hidden until File reports more than one file.
        /// </summary>
        int index = 1, total = 1;
        readonly System.Threading.CancellationTokenSource cts = new();
        readonly Stopwatch clock = Stopwatch.StartNew();
        double smoothedEta = -1;
        string etaText = "";

        public ProgressWindow()
        {
            InitializeComponent();
            Ui.PrepareBare(this);
            Title = "Clémentine";
            CancelButton.Content = Lx.T("prog_cancel");
            MinButton.ToolTip = Lx.T("prog_minimize");
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Starts far off-screen so it is never seen at a default spot. PlaceAboveCursor moves
            // it into view once its size is known.
            Left = Top = -20000;    // offscreen until first measure
        }

        // Above the pointer (below it when there is no room), clamped to the
        // virtual screen.
        void PlaceAboveCursor()
        {
            try
            {
                UpdateLayout();
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                NativeMethods.GetCursorPos(out var c);
                double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
                // WPF sizes are in device-independent units, while the cursor and screen metrics
                // are physical pixels, so the sizes are scaled by the DPI factor.
                int ww = (int)Math.Round(ActualWidth * dpi), wh = (int)Math.Round(ActualHeight * dpi);
                int lift = (int)Math.Round(36 * dpi);
                int mx = NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
                int my = NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
                int vw = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN);
                int vh = NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN);
                // Centres the window on the cursor horizontally, clamped to the virtual screen.
                // For example, a cursor at x = 500 with a 300-pixel-wide window gives x = 350.
                int x = Math.Max(mx, Math.Min(c.X - ww / 2, mx + vw - ww));
                int y = c.Y - wh - lift;
                // For example, a cursor at y = 100 with a 120-pixel window and a 36-pixel lift
                // gives -56, which is above the top, so the window moves to y = 136 below the
                // cursor instead.
                if (y < my) y = Math.Min(c.Y + lift, my + vh - wh);
                // An IntPtr of -1 is HWND_TOPMOST. The window stays above others without taking
                // focus, and its size is left unchanged.
                NativeMethods.SetWindowPos(hwnd, new IntPtr(-1), x, y, 0, 0,
                    NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
            }
            catch { }
        }

        void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // DragMove throws if the button is no longer down, so a failed drag is ignored.
            try { DragMove(); } catch { }
        }

        void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Lingers while anything already running finishes.
            CancelButton.IsEnabled = false;
            CancelButton.Content = Lx.T("prog_cancelling");
            etaText = "";
            RefreshInfo();
            // Once cancelled, UpdateEta returns early, so the cleared ETA stays hidden.
            try { cts.Cancel(); } catch { }
        }

        /// <summary>
        /// Tick count at the last ETA update, used for the one-second throttle.
        /// </summary>
        long lastEtaTick;

        // From measured speed over the completed fraction; updated at most once
        // a second, tiny fractions skipped, ETA itself smoothed. All on the UI thread.
        void UpdateEta(double done)
        {
            if (cts.IsCancellationRequested) return;
            double elapsed = clock.Elapsed.TotalSeconds;
            if (done < 0.02 || done >= 1 || elapsed < 3) return;
            if (Environment.TickCount64 - lastEtaTick < 1000) return;
            lastEtaTick = Environment.TickCount64;
            // Remaining time is extrapolated from the pace so far. For example, 30 s elapsed at
            // done = 0.25 gives 90 s.
            double raw = elapsed * (1 - done) / done;
            // The first estimate is taken as-is. Later ones blend 70% of the old value with 30% of
            // the new one, so 120 s then a raw 90 s gives 111 s.
            smoothedEta = smoothedEta < 0 ? raw : smoothedEta * 0.7 + raw * 0.3;
            etaText = Lx.T("prog_eta", "≈ " + FormatSpan(smoothedEta));
            RefreshInfo();
        }

        static string FormatSpan(double seconds)
        {
            // Rounds to whole seconds with a minimum of 1. For example, 45 gives "45 s", 125 gives
            // "2 min 5 s", 757 gives "12 min" and 3725 gives "1 h 2 min".
            int s = (int)Math.Max(1, Math.Round(seconds));
            if (s < 60)   return s + " s";
            if (s < 3600)
            {
                int m = s / 60, r = s % 60;
                if (m >= 10) r = 0;                 // "12 min", not "12 min 37 s"
                return r == 0 ? m + " min" : m + " min " + r + " s";
            }
            int h = s / 3600, rm = (s % 3600) / 60;
            return rm == 0 ? h + " h" : h + " h " + rm + " min";
        }

        void RefreshInfo()
        {
            var parts = new List<string>();
            if (total > 1) parts.Add(Lx.T("prog_files", index, total));
            if (etaText.Length > 0) parts.Add(etaText);
            CountText.Text = string.Join("  ·  ", parts);
            CountText.Visibility = parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each read builds a new sink. Every callback posts to the dispatcher, so the sink can be
        /// called from the worker thread.
        /// </summary>
        public ProgressSink Sink => new()
        {
            Cancellable = v => Dispatcher.BeginInvoke(() =>
                CancelButton.Visibility = v ? Visibility.Visible : Visibility.Collapsed),
            Begin = (title, file) => Dispatcher.BeginInvoke(() =>
            {
                TitleText.Text = title;
                FileText.Text = file;
                PlaceAboveCursor();
            }),
            File = (file, i, n) => Dispatcher.BeginInvoke(() =>
            {
                index = i; total = n;
                FileText.Text = file;
                // The bar shows the files already finished. For example, i = 3 of n = 4 gives 50.
                if (!Bar.IsIndeterminate) Bar.Value = (i - 1) * 100.0 / n;
                if (i > 1) UpdateEta((i - 1.0) / n);
                RefreshInfo();
            }),
            Fraction = p => Dispatcher.BeginInvoke(() =>
            {
                // The current file's fraction, clamped to 0–1, is added to the finished files. For
                // example, index 3, total 4 and p = 0.5 give 0.625.
                double overall = (index - 1 + Math.Max(0, Math.Min(1, p))) / Math.Max(1, total);
                // The first fractional report switches the bar from indeterminate to a real value.
                Bar.IsIndeterminate = false;
                Bar.Value = Math.Min(100, overall * 100);
                UpdateEta(overall);
            })
        };

        // Runs `work` off the UI thread with live progress; returns its result.
        public static async System.Threading.Tasks.Task<T> RunAsync<T>(Func<ProgressSink, T> work)
        {
            var pw = new ProgressWindow();
            pw.Show();
            pw.PlaceAboveCursor();    // again once the panel is real, for long titles
            try
            {
                var sink = pw.Sink;
                var ct = pw.cts.Token;
                return await System.Threading.Tasks.Task.Run(() =>
                {
                    // The token is set inside the worker delegate so the work running on that
                    // thread sees it.
                    CancelContext.Token = ct;
                    return work(sink);
                });
            }
            finally
            {
                pw.Close();
                pw.cts.Dispose();
            }
        }
    }
}
