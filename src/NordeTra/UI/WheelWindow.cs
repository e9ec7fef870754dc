/*
 * Builds a transparent, topmost radial menu window for a set of files. Draw lays out one ring
 * slice per item; hovering a slice reuses or starts a background estimate job whose result appears
 * in the hub; a click or file drop runs the chosen action, first through its dialog if it has one,
 * then through ProgressWindow. Menu items open a submenu by redrawing the same canvas, and Alt
 * swaps the whole item list through the AltSwitch callback. The window is meant to appear through
 * ShowAt, which sets the shown flag so later redraws replay the entry animation, and CloseSafe is
 * the close path that plays the exit animation. A shared hoverToken counter drops estimate results
 * that arrive after the pointer has moved on, and BuildPreview reuses the same drawing helpers for
 * a static, reorderable wheel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Brushes = System.Windows.Media.Brushes;

namespace NordeTra;

// rueda radial de acciones sobre los archivos. al pasar el mouse por una herramienta
// el centro muestra la estimacion (calculada off-thread); al click o drop corre la
// accion (con su dialogo si lo tiene) y la ventana de progreso.
public sealed class WheelWindow : Window
{
    /// <summary>
    /// Set to true when Run starts and never set back to false. While it is set, hover, navigation,
    /// Alt switching and closing on deactivation are all ignored.
    /// </summary>
    public bool Busy { get; private set; }
    /// <summary>
    /// Raised at the start of Run, before the wheel hides or any dialog opens.
    /// </summary>
    public event Action? Suspended;
    readonly AppSettings settings;
    readonly Action<LogEntry> log;
    /// <summary>
    /// True when the wheel was opened during a drag. Clicks are then ignored, only drops run an
    /// action, and the window does not take activation.
    /// </summary>
    readonly bool drag;
    readonly IReadOnlyList<string>? files;   // lista real (input)
    readonly IReadOnlyList<string>? preview; // misma lista, o la que se usa para estimar

    // geometria (baked), coords en wheel-space (viewbox 400x400 centrado 200,200)
    const double S = 400, C = 200, RO = 188.8, RI = 61.4, RC = 54.2, GAP = 10.6, RIN = 7.6, ROUT = 14, RD = 196, RR = 195.5;
    /// <summary>
    /// Window size in device-independent units. The cached shadow bitmaps are rendered at this same
    /// size.
    /// </summary>
    const double W = 530, H = 459;
    /// <summary>
    /// Wheel centre inside the window. OX and OY shift the 400-unit wheel canvas so that its own
    /// centre (200,200) lands on (CX, CY).
    /// </summary>
    const double CX = 218.047, CY = 229.049, OX = CX - 200, OY = CY - 200;

    /// <summary>
    /// One estimate task per item key, shared by prefetch and hover so each key is computed at most
    /// once per window. It is always accessed under its own lock.
    /// </summary>
    readonly Dictionary<string, Task<PreviewResult>> jobs = new();
    readonly ConcurrentDictionary<string, ImageSession> sessions = new(); // decode cacheado de UNA imagen
    /// <summary>
    /// At most three estimate jobs run Actions.Preview at the same time; the others wait inside
    /// their own task.
    /// </summary>
    readonly SemaphoreSlim gate = new(3);
    /// <summary>
    /// Set by ShowAt. Before that, Draw only prepares the hidden starting state; after it, Draw
    /// replays the intro itself.
    /// </summary>
    bool shown;
    Image outerShadow = null!;
    /// <summary>
    /// Rendered once per process and reused by every wheel and by BuildPreview.
    /// </summary>
    static ImageSource? outerShadowImg;
    Canvas canvas = null!;
    TextBlock? center;
    Path spinner = null!;
    /// <summary>
    /// Rotates the spinner around the wheel centre; Draw replaces it on every frame.
    /// </summary>
    RotateTransform spin = new(0, C, C);
    /// <summary>
    /// Set by CloseSafe before the exit animation starts, so late callbacks and animation
    /// completions stop touching the visual tree.
    /// </summary>
    bool closed;
    /// <summary>
    /// Incremented on every hover, leave, redraw and navigation. An async estimate paints the hub
    /// only if the token it captured is still current.
    /// </summary>
    int hoverToken;
    // animacion de entrada (pop)
    readonly ScaleTransform openScale = new(1, 1, C, C);
    /// <summary>
    /// Scale transforms for each slice and its label, in item order. PlayIntro pops them forward
    /// and PlayOutro shrinks them in reverse.
    /// </summary>
    readonly List<(ScaleTransform Slice, ScaleTransform Text, TextBlock Label)> intro = new();
    readonly List<UIElement> fade = new();        // siempre-visible que aparece al abrir
    readonly List<UIElement> baseEls = new();     // anillo, hub y sombra del frame actual
    /// <summary>
    /// Milliseconds for the pop length, the delay between slices on entry, the exit length, and the
    /// delay between slices on exit.
    /// </summary>
    const int PopMs = 240, StaggerMs = 28, OutMs = 170, OutStaggerMs = 18;

    IReadOnlyList<WheelItem> rootItems;           // raiz (Convertir/Herramientas) para volver
    string rootLabel;
    string currentLabel = "";                     // label del centro, fuente de verdad
    DispatcherTimer? navTimer;                    // navegacion a un menu tras dwell

    // alt apila menu <-> herramientas. lo maneja App (reconstruye con la lista).
    public Func<bool, (IReadOnlyList<WheelItem> Items, string Label)?>? AltSwitch;
    /// <summary>
    /// Records which list Alt last switched to. AltSwitch receives its negation, and it flips only
    /// when the callback returns a list.
    /// </summary>
    public bool ToolsMode;

    /// <summary>
    /// Sets up the borderless window, the layered canvas with the cached outer shadow, and the
    /// first frame. The window stays hidden until ShowAt.
    /// </summary>
    public WheelWindow(IReadOnlyList<string> input, IReadOnlyList<WheelItem> items, AppSettings s,
                       Action<LogEntry> logger, bool dragMode, string label,
                       IReadOnlyList<string>? previewFiles = null)
    {
        files = input;
        // Estimates run on previewFiles when given, otherwise on the real input.
        preview = previewFiles ?? input;
        settings = s; log = logger; drag = dragMode; rootItems = items; rootLabel = label;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        Width = W; Height = H;
        // drag activa: NO activa (no roba foco; el drop al Explorer lo necesita, y activar cancela el drag).
        ShowActivated = !dragMode;
        FontFamily = Fonts.InterMedium;

        canvas = new Canvas { Width = S, Height = S, RenderTransform = openScale };
        Canvas.SetLeft(canvas, OX); Canvas.SetTop(canvas, OY);
        // The background is nearly transparent rather than fully transparent, so the layered
        // window still receives mouse and drag input over its empty area.
        var layer = new Canvas { Width = W, Height = H, Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) };
        outerShadow = new Image { Source = OuterShadow(), Width = W, Height = H, IsHitTestVisible = false };
        layer.Children.Add(outerShadow); layer.Children.Add(canvas);
        Content = layer;
        // At this point shown is still false, so slices start at scale 0 and base elements start
        // at opacity 0.
        Draw(items, label);

        KeyDown += (_, e) => { if (e.Key == Key.Escape) CloseSafe(); };
        // Alt apila: alterna menu <-> herramientas (key down+repeat, up se traga
        // para no ejecutar el item bajo el cursor).
        PreviewKeyDown += (_, e) =>
        {
            // Alt arrives as Key.System, with the real key in SystemKey.
            if (e.Key != Key.System) return;
            if (e.SystemKey != Key.LeftAlt && e.SystemKey != Key.RightAlt) return;
            // Every Alt press is marked handled, including repeats and presses that end up
            // ignored.
            e.Handled = true;
            if (e.IsRepeat || Busy || closed || AltSwitch == null) return;
            // AltSwitch may return null to refuse the switch; ToolsMode is then left unchanged.
            var next = AltSwitch(!ToolsMode);
            if (next == null) return;
            ToolsMode = !ToolsMode;
            SetItems(next.Value.Items, next.Value.Label);
        };
        PreviewKeyUp += (_, e) =>
        {
            if (e.Key != Key.System) return;
            if (e.SystemKey != Key.LeftAlt && e.SystemKey != Key.RightAlt) return;
            e.Handled = true;
        };
        // A normal wheel closes as soon as it loses activation, unless an action is running. A
        // drag wheel is never activated, so it does not register this handler.
        if (!dragMode) Deactivated += (_, _) => { if (!Busy) CloseSafe(); };
        SourceInitialized += (_, _) =>
        {
            // Runs once the native handle exists. WS_EX_TOOLWINDOW keeps the window off the
            // taskbar and out of Alt+Tab; in drag mode, WS_EX_NOACTIVATE also keeps clicks from
            // activating it.
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int ex = NativeMethods.GetWindowLong(h, NativeMethods.GWL_EXSTYLE);
            ex |= NativeMethods.WS_EX_TOOLWINDOW;
            if (dragMode) ex |= NativeMethods.WS_EX_NOACTIVATE;
            NativeMethods.SetWindowLong(h, NativeMethods.GWL_EXSTYLE, ex);
        };
    }

    /// <summary>
    /// Public way to close; it goes through CloseSafe so the exit animation can play.
    /// </summary>
    public void Dismiss() => CloseSafe();

    /// <summary>
    /// Running jobs still use the decode sessions, so the sessions are disposed on the thread pool
    /// only after the jobs snapshotted here finish. The continuation runs whatever the task
    /// outcome.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // los jobs de prefetch pueden seguir corriendo: las sesiones se liberan cuando terminan todos.
        Task[] pending;
        // Snapshot taken under the lock; jobs started after this point are not waited for.
        lock (jobs) pending = [.. jobs.Values];
        Task.WhenAll(pending).ContinueWith(_ =>
        {
            foreach (var s in sessions.Values) s.Dispose();
            sessions.Clear();
        }, TaskScheduler.Default);
    }

    string CenterLabel => currentLabel;

    // reemplaza el contenido vivo (Alt tambien durante el drag): rootItems nuevo,
    // children del hover anterior descartados, vuelta a la raiz.
    public void SetItems(IReadOnlyList<WheelItem> items, string label)
    {
        // Ignored once an action is running or the window is closing.
        if (Busy || closed) return;
        rootItems = items; rootLabel = label;
        // Invalidates any pending estimate for the previous list.
        hoverToken++;
        CancelNav();
        Draw(items, label);
    }

    /// <summary>
    /// Redraws the canvas with the submenu of a menu key. The hub label comes from the wheel_resize
    /// string whatever the key.
    /// </summary>
    void Navigate(string key)
    {
        if (Busy || closed) return;
        CancelNav();
        hoverToken++;
        Draw(Actions.SubItems(key), Lx.T("wheel_resize"));
    }

    // dwell antes de navegar al menu: si el cursor sigue ahi. se difiere FUERA
    // del evento de drag (el frame se reemplaza).
    void ScheduleNav(Action a)
    {
        // Only one navigation can be pending; a new dwell replaces the old one.
        CancelNav();
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        navTimer = t;
        // Clears navTimer only if it still points to this timer, then runs the action on the
        // dispatcher, outside the drag event that scheduled it.
        t.Tick += (_, _) => { t.Stop(); if (navTimer == t) navTimer = null; a(); };
        t.Start();
    }

    void CancelNav() { navTimer?.Stop(); navTimer = null; }

    // apertura: la rueda se desdifumina mientras aparece.
    void PlayOpenAnimation()
    {
        // The blur radius animates from 8 to 0 over 280 ms. The effect is removed when the
        // animation completes, so the settled wheel renders without it.
        if (closed) return;
        var blur = new BlurEffect { Radius = 8, RenderingBias = RenderingBias.Performance };
        canvas.Effect = blur;
        var b = new DoubleAnimation(8.0, 0.0, new Duration(TimeSpan.FromMilliseconds(280)))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        b.Completed += (_, _) => { if (!closed) canvas.Effect = null; };
        blur.BeginAnimation(BlurEffect.RadiusProperty, b);
    }

    // entran los items escalonados, con fade de la base.
    void PlayIntro()
    {
        // Fades in everything in fade, and pops each slice and label 40 ms after the call plus
        // StaggerMs per index. For example, with 6 items the last slice starts at 40 + 5*28 = 180
        // ms and ends at 420 ms.
        if (closed) return;
        foreach (var u in fade)
        {
            var a = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { BeginTime = TimeSpan.FromMilliseconds(20) };
            // When the animation completes it is removed and the local value is set to 1.
            // Otherwise the held animation value would override later Opacity writes.
            a.Completed += (_, _) => { if (closed) return; u.BeginAnimation(OpacityProperty, null); u.Opacity = 1; };
            u.BeginAnimation(OpacityProperty, a);
        }
        for (int i = 0; i < intro.Count; i++)
        {
            // sx scales the slice path and sy its label; both scale around the wheel centre.
            var (sx, sy, lab) = intro[i];
            var begin = TimeSpan.FromMilliseconds(40 + i * StaggerMs);
            Pop(sx, begin);
            Pop(sy, begin);
            var op = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)) { BeginTime = begin };
            op.Completed += (_, _) => { if (closed) return; lab.BeginAnimation(OpacityProperty, null); lab.Opacity = 1; };
            lab.BeginAnimation(OpacityProperty, op);
        }
    }

    /// <summary>
    /// Animates both axes of one transform from 0 to 1 with a slight overshoot, then removes the
    /// animations and sets the scale to exactly 1.
    /// </summary>
    static void Pop(ScaleTransform st, TimeSpan begin)
    {
        DoubleAnimation Make()
        {
            var a = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(PopMs)) { BeginTime = begin };
            a.EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 };
            a.Completed += (_, _) => { st.BeginAnimation(ScaleTransform.ScaleXProperty, null); st.BeginAnimation(ScaleTransform.ScaleYProperty, null); st.ScaleX = 1; st.ScaleY = 1; };
            return a;
        }
        st.BeginAnimation(ScaleTransform.ScaleXProperty, Make());
        st.BeginAnimation(ScaleTransform.ScaleYProperty, Make());
    }

    // salida: porcion por porcion (ultima a la primera), mas rapido que la
    // entrada, con la rueda difuminandose a la vez para que se
    // vea como una sola rueda reversando.
    void PlayOutro(Action done)
    {
        var blur = new BlurEffect { Radius = 0, RenderingBias = RenderingBias.Performance };
        canvas.Effect = blur;
        blur.BeginAnimation(BlurEffect.RadiusProperty,
            new DoubleAnimation(8, TimeSpan.FromMilliseconds(OutMs))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } });
        // Shrinks slices from the last to the first, each OutStaggerMs after the previous one;
        // each label fades out over 120 ms.
        int n = intro.Count;
        for (int i = 0; i < n; i++)
        {
            var (sx, sy, lab) = intro[n - 1 - i];
            var begin = TimeSpan.FromMilliseconds(i * OutStaggerMs);
            Shrink(sx, begin);
            Shrink(sy, begin);
            lab.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(OutMs - 50)) { BeginTime = begin });
        }
        // Time when the last slice starts shrinking. For example, 6 items give 5*18 = 90 ms: base
        // elements start fading at 45 ms, and done runs at 90 + 170 + 30 = 290 ms. One item gives
        // 0 and 200 ms.
        int total = Math.Max(0, n - 1) * OutStaggerMs;
        foreach (var u in FadeElements())
            u.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(OutMs))
            { BeginTime = TimeSpan.FromMilliseconds(total / 2) });
        // A single timer sized to the whole sequence drives done, firing 30 ms after the last
        // shrink ends.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(total + OutMs + 30) };
        timer.Tick += (_, _) => { timer.Stop(); done(); };
        timer.Start();
    }

    /// <summary>
    /// Base elements of the current frame, the window-level outer shadow and the hub label.
    /// </summary>
    IEnumerable<UIElement> FadeElements()
    {
        foreach (var b in baseEls) yield return b;
        yield return outerShadow!;
        if (center != null) yield return center;
    }

    /// <summary>
    /// Animates from the current scale to 0. There is no completion cleanup, so the scale stays
    /// held at 0.
    /// </summary>
    static void Shrink(ScaleTransform st, TimeSpan begin)
    {
        DoubleAnimation Make()
        {
            var a = new DoubleAnimation(0, TimeSpan.FromMilliseconds(OutMs)) { BeginTime = begin };
            a.EasingFunction = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.2 };
            return a;
        }
        st.BeginAnimation(ScaleTransform.ScaleXProperty, Make());
        st.BeginAnimation(ScaleTransform.ScaleYProperty, Make());
    }

    // pre-calcula las estimaciones de lo visible (y de los submenus) mientras la
    // rueda abre, para que el hover las encuentre listas.
    public void Prefetch(IEnumerable<WheelItem> items)
    {
        // Nothing is estimated without preview files or once the window is closing.
        if (preview == null || preview.Count == 0 || closed) return;
        var targets = new List<string>();
        foreach (var it in items)
        {
            if (it.Key.StartsWith("menu:")) targets.AddRange(Actions.SubItems(it.Key).Select(x => x.Key));
            else if (it.Key.StartsWith("tool:")) targets.Add(it.Key);
        }
        // Only keys that Actions.IsEstimateKey accepts are used, each once. The stable OrderBy
        // starts tool:resize-custom after all the others.
        foreach (var k in targets.Where(Actions.IsEstimateKey).Distinct().OrderBy(k => k == "tool:resize-custom" ? 2 : 0))
            _ = Job(k); // acotado por gate
    }

    /// <summary>
    /// Returns the cached task for a key, or starts a new one. The new task copies the preview list
    /// and captures the settings now, waits on the gate on the thread pool, and turns any exception
    /// into the wheel_unavail message, so the task itself completes normally.
    /// </summary>
    Task<PreviewResult> Job(string key)
    {
        lock (jobs)
        {
            if (jobs.TryGetValue(key, out var t0)) return t0;
            var srcList = preview!.ToList();
            var st = settings;
            var t = Task.Run(async () =>
            {
                await gate.WaitAsync();
                try { return Actions.Preview(srcList, key, st, sessions); }
                catch { return PreviewResult.Msg(Lx.T("wheel_unavail")); }
                finally { gate.Release(); }
            });
            jobs[key] = t;
            return t;
        }
    }

    // spinner: sin texto, el arco rotando; al cargar vuelve el texto normal.
    void StartLoading()
    {
        SetCenterText("");
        spinner.Visibility = Visibility.Visible;
        // One full turn every 850 ms, repeated until StopLoading clears the animation.
        spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(850))) { RepeatBehavior = RepeatBehavior.Forever });
    }

    void StopLoading()
    {
        spinner.Visibility = Visibility.Collapsed;
        spin.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    // achica la fuente hasta que la etiqueta entra en el ancho (nunca agranda).
    static double FitSize(TextBlock t, string text, double width, double max = ROUT, double min = 10.5)
    {
        // Multi-line text keeps the max size and relies on wrapping. Otherwise the size steps down
        // by 0.5 until the measured width fits within width minus 2, or min is reached. For
        // example, with max 14 and min 10.5, sizes 14 down to 11 are measured, and text still too
        // wide returns 10.5 unmeasured.
        if (string.IsNullOrEmpty(text) || text.Contains('\n')) return max;
        var tf = new Typeface(t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch);
        double size = max;
        while (size > min)
        {
            var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, tf, size, Brushes.Black, 1.0);
            if (ft.WidthIncludingTrailingWhitespace <= width - 2) break;
            size -= 0.5;
        }
        return size;
    }

    void SetCenterText(string text)
    {
        center!.Inlines.Clear();
        center.Inlines.Add(new System.Windows.Documents.Run(text));
        center.FontSize = FitSize(center, text, center.Width);
    }

    /// <summary>
    /// Message results go through normal text fitting. Size results always use ROUT and show
    /// "before → after", with the after value in the Hover brush and the delta on a second line.
    /// </summary>
    void SetCenterResult(PreviewResult r)
    {
        if (r.Message != null) { SetCenterText(r.Message); return; }
        center!.FontSize = ROUT;
        center.Inlines.Clear();
        center.Inlines.Add(new System.Windows.Documents.Run(Fmt.Size(r.Before) + " → "));
        center.Inlines.Add(new System.Windows.Documents.Run(Fmt.Size(r.After)) { Foreground = Theme.Brush("Hover") });
        center.Inlines.Add(new System.Windows.Documents.LineBreak());
        center.Inlines.Add(new System.Windows.Documents.Run(Fmt.Delta(r.Before, r.After)));
    }

    // el centro muestra el label o la estimacion del item bajo el mouse.
    void OnHover(WheelItem item)
    {
        if (Busy || closed) return;
        string key = item.Key;
        // menus y herramientas sin estimate: el centro no cambia.
        if (key.StartsWith("menu:") || (key.StartsWith("tool:") && !Actions.IsEstimateKey(key))) return;
        // Items that are not tools show their own label in the hub instead of an estimate.
        if (!key.StartsWith("tool:")) { hoverToken++; StopLoading(); SetCenterText(item.Label); return; }
        if (preview == null || preview.Count == 0) return; // sin archivos para estimar
        // The token captured here is compared when the result arrives. Any later hover, leave or
        // redraw bumps hoverToken, and that result is then dropped.
        int token = ++hoverToken;
        var t = Job(key);
        // A task that has already finished, usually thanks to prefetch, is shown at once without
        // flashing the spinner.
        if (t.IsCompleted) { StopLoading(); SetCenterResult(t.Result); return; }
        StartLoading();
        // The continuation runs on the pool and marshals back to the dispatcher; any status other
        // than success shows the unavailable message.
        t.ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (token != hoverToken || Busy || closed) return; // el mouse ya se fue / click
            StopLoading();
            SetCenterResult(t.Status == TaskStatus.RanToCompletion ? t.Result : PreviewResult.Msg(Lx.T("wheel_unavail")));
        })), TaskScheduler.Default);
    }

    void OnLeave()
    {
        hoverToken++; // descarta un resultado que llegue tarde
        // Restores the current frame's label, which differs from the root label inside a submenu.
        if (!Busy && !closed && center != null) { StopLoading(); SetCenterText(CenterLabel); }
    }

    // arco del spinner: 3/4 de circulo de radio 18 alrededor del centro.
    static Geometry ArcGeometry()
    {
        // Starts 18 units right of the centre and ends 18 units above it; the large clockwise arc
        // between these points covers three quarters of the circle.
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(218, C), isFilled: false, isClosed: false);
            c.ArcTo(new Point(C, 182), new Size(18, 18), 0, isLargeArc: true,
                    sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        g.Freeze();
        return g;
    }

    // dibuja la rueda de `items` con el label central. lo comparten menu, preview y drag.
    void Draw(IReadOnlyList<WheelItem> items, string label)
    {
        // Rebuilds the whole canvas: base layer, one slice and label per item, hub text and
        // spinner. Each slice's handlers capture its own item, and the label passed here is what
        // OnLeave restores.
        currentLabel = label;
        canvas.Children.Clear();
        intro.Clear(); fade.Clear();
        // Entry fades are needed only for the first frame. Later frames, such as a submenu or an
        // Alt switch, keep the base visible and only pop the slices.
        bool anim = !shown;
        int n = items.Count;
        var (ring, track, hub, shadow) = AddBase(canvas, n);
        baseEls.Clear(); baseEls.AddRange(new UIElement[] { ring, track, hub, shadow });
        // The slice shadow depends on the item count, so it is rebuilt and faded in on every
        // frame.
        shadow.Opacity = 0; fade.Add(shadow);
        if (anim) foreach (var b in new UIElement[] { ring, track, hub, outerShadow! }) { b.Opacity = 0; fade.Add(b); }
        var fill = SliceFill(Theme.IsDark);
        for (int i = 0; i < n; i++)
        {
            var item = items[i]; var key = item.Key; bool menu = key.StartsWith("menu:");
            var (slice, t) = MakeSlice(i, n, item.Label, fill);
            slice.AllowDrop = true;
            // pop desde el centro de la rueda (el texto, en sus propias coords).
            var sx = new ScaleTransform(0, 0, C, C);
            slice.RenderTransform = sx;
            var sy = new ScaleTransform(0, 0, C - Canvas.GetLeft(t), C - Canvas.GetTop(t));
            t.RenderTransform = sy; t.Opacity = 0;
            intro.Add((sx, sy, t));
            slice.MouseEnter += (_, _) => { Highlight(true); OnHover(item); };
            slice.MouseLeave += (_, _) => { Highlight(false); OnLeave(); };
            // During a drag, a menu slice waits out the dwell before navigating, while a tool
            // slice just shows its estimate. Copy is set on both enter and over.
            slice.DragEnter += (_, e) => { e.Effects = System.Windows.DragDropEffects.Copy; e.Handled = true; Highlight(true);
                if (menu) ScheduleNav(() => Navigate(key)); else OnHover(item); };
            slice.DragOver += (_, e) => { e.Effects = System.Windows.DragDropEffects.Copy; e.Handled = true; };
            slice.DragLeave += (_, _) => { Highlight(false); CancelNav(); OnLeave(); };
            // Dropping on a menu navigates immediately. Dropping on a tool runs it on the dropped
            // paths, not on the files the wheel was opened with.
            slice.Drop += (_, e) => { e.Handled = true; CancelNav(); if (menu) Navigate(key); else if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] ds) Run(ds, key); };
            // Clicks act only outside drag mode and only when input files exist.
            slice.MouseLeftButtonUp += (_, e) => { if (!drag && files != null) { e.Handled = true; if (menu) Navigate(key); else Run(files, key); } };
            canvas.Children.Add(slice); canvas.Children.Add(t);
            // Per-slice highlight that swaps the fill and the label brush.
            void Highlight(bool on) { slice.Fill = on ? HoverFill() : fill; t.Foreground = Theme.Brush(on ? "HoverText" : "WheelText"); }
        }
        center = new TextBlock
        {
            Width = 100.4, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Foreground = Theme.Brush("WheelText"), FontFamily = Fonts.InterMedium, FontWeight = FontWeights.Medium,
            FontSize = ROUT, IsHitTestVisible = false,
        };
        center.Inlines.Add(new System.Windows.Documents.Run(label));
        center.FontSize = FitSize(center, label, center.Width);
        // Re-centres the hub text vertically once its real height is known, since a second line
        // changes the height; C - 10 is only the initial position.
        center.Loaded += (_, _) => Canvas.SetTop(center, C - center.ActualHeight / 2);
        center.SizeChanged += (_, _) => Canvas.SetTop(center, C - center.ActualHeight / 2);
        Canvas.SetLeft(center, C - center.Width / 2); Canvas.SetTop(center, C - 10);
        canvas.Children.Add(center);
        if (anim) { center.Opacity = 0; fade.Add(center); }
        // Uses a fresh transform because Children.Clear removed the previous spinner.
        spin = new RotateTransform(0, C, C);
        spinner = new Path { Data = ArcGeometry(), Stroke = Theme.Brush("Hover"), StrokeThickness = 4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false, Visibility = Visibility.Collapsed, RenderTransform = spin };
        canvas.Children.Add(spinner);
        // Before ShowAt, the intro is left to ShowAt itself.
        if (shown) PlayIntro();
        // Starts estimates for this frame's items and their submenus.
        Prefetch(items);
    }

    /// <summary>
    /// Point at distance s along direction u and t along normal n, measured from the wheel centre.
    /// </summary>
    static Point Pt(double s, double t, double ux, double uy, double nx, double ny) =>
        new(C + s * ux + t * nx, C + s * uy + t * ny);

    // porcion i de n: anillo RI..RO con un gap de 2*gR entre porciones y esquinas
    // redondeadas (radio ROUT contra el borde exterior, RIN contra el interior).
    static Geometry Sector(int i, int n)
    {
        // A single item becomes a full annulus between RI and RO, with no gap and no rounded
        // corners.
        if (n == 1)
        {
            var ring = new GeometryGroup { FillRule = FillRule.EvenOdd };
            ring.Children.Add(new EllipseGeometry(new Point(C, C), RO, RO));
            ring.Children.Add(new EllipseGeometry(new Point(C, C), RI, RI));
            ring.Freeze(); return ring;
        }
        // Slice i is centred at -90° + i*theta, so slice 0 points straight up and the others
        // follow clockwise. For example, n = 4 gives centres at -90°, 0°, 90° and 180°, each
        // spanning 90°.
        double theta = 2 * Math.PI / n;
        double ctr = -Math.PI / 2 + i * theta, a0 = ctr - theta / 2, a1 = ctr + theta / 2;
        // Half the gap: each side edge runs parallel to its boundary ray, offset gR into the
        // slice.
        double gR = 5.3;
        // distancia sobre el borde lateral hasta la tangencia de cada redondeo
        double yOut = Math.Sqrt((RO - ROUT) * (RO - ROUT) - (gR + ROUT) * (gR + ROUT));
        // The inner corner circle touches the inner circle from outside, so its centre lies RI+RIN
        // from C.
        double yIn = Math.Sqrt((RI + RIN) * (RI + RIN) - (gR + RIN) * (gR + RIN));
        // centro del redondeo -> punto de tangencia sobre el circulo
        double kOut = RO / (RO - ROUT);
        double kIn = RI / (RI + RIN);
        double u0x = Math.Cos(a0), u0y = Math.Sin(a0), n0x = -Math.Sin(a0), n0y = Math.Cos(a0);
        // n1 points opposite to n0, so a positive t moves into the slice from either side edge.
        double u1x = Math.Cos(a1), u1y = Math.Sin(a1), n1x = Math.Sin(a1), n1y = -Math.Cos(a1);
        Point A(double s, double t) => Pt(s, t, u0x, u0y, n0x, n0y);
        Point B(double s, double t) => Pt(s, t, u1x, u1y, n1x, n1y);

        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // lado izquierdo, de adentro hacia afuera
            ctx.BeginFigure(A(yIn, gR), isFilled: true, isClosed: true);
            ctx.LineTo(A(yOut, gR), isStroked: true, isSmoothJoin: false);
            ctx.ArcTo(A(yOut * kOut, (gR + ROUT) * kOut), new Size(ROUT, ROUT), 0,
                      isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            // borde exterior
            ctx.ArcTo(B(yOut * kOut, (gR + ROUT) * kOut), new Size(RO, RO), 0,
                      isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            ctx.ArcTo(B(yOut, gR), new Size(ROUT, ROUT), 0,
                      isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            // lado derecho, de afuera hacia adentro
            ctx.LineTo(B(yIn, gR), isStroked: true, isSmoothJoin: false);
            ctx.ArcTo(B(yIn * kIn, (gR + RIN) * kIn), new Size(RIN, RIN), 0,
                      isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            // borde interior
            ctx.ArcTo(A(yIn * kIn, (gR + RIN) * kIn), new Size(RI, RI), 0,
                      isLargeArc: false, sweepDirection: SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
            ctx.ArcTo(A(yIn, gR), new Size(RIN, RIN), 0,
                      isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        g.Freeze(); return g;
    }

    // relleno del sector: degrade radial claro u oscuro segun el tema.
    static Brush SliceFill(bool dark)
    {
        // Absolute mapping makes every slice sample one shared gradient laid out in wheel
        // coordinates. The brush is frozen so all slices can share it.
        var pos = new Point(222.276, 212.168);
        var b = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = pos, GradientOrigin = pos, RadiusX = 498.364, RadiusY = 464.517 };
        if (dark)
        {
            b.GradientStops.Add(new GradientStop(Colors.Black, 0));
            b.GradientStops.Add(new GradientStop(Color.FromRgb(37, 37, 37), 0.49569));
            b.GradientStops.Add(new GradientStop(Color.FromRgb(37, 37, 37), 1));
        }
        else
        {
            // claro: #f0f0f2 -> blanco
            b.GradientStops.Add(new GradientStop(Color.FromRgb(240, 240, 242), 0));
            b.GradientStops.Add(new GradientStop(Colors.White, 0.49569));
            b.GradientStops.Add(new GradientStop(Colors.White, 1));
        }
        b.Freeze(); return b;
    }

    static Brush HoverFill() => Theme.Brush("Hover");

    // base compartida: disco + borde + hub + sombra de las porciones. devuelve las 4
    // para los fades.
    static (Ellipse ring, Ellipse track, Ellipse hub, Image shadow) AddBase(Canvas cv, int n)
    {
        // Adds the translucent disc, its 1-unit outline, the hub behind the centre text and the
        // slice shadow. They are added before any slice, so they sit underneath the slices and
        // ignore the mouse.
        bool dark = Theme.IsDark;
        var ring = new Ellipse { Width = 392, Height = 392, Fill = new SolidColorBrush(dark ? Color.FromArgb(87, 37, 37, 37) : Color.FromArgb(87, 250, 249, 249)), IsHitTestVisible = false };
        Canvas.SetLeft(ring, 4); Canvas.SetTop(ring, 4); cv.Children.Add(ring);
        var track = new Ellipse { Width = 391, Height = 391, Stroke = new SolidColorBrush(dark ? Color.FromArgb(128, 0, 0, 0) : Color.FromArgb(128, 255, 255, 255)), StrokeThickness = 1, IsHitTestVisible = false };
        Canvas.SetLeft(track, 4.5); Canvas.SetTop(track, 4.5); cv.Children.Add(track);
        var hub = new Ellipse { Width = 108.4, Height = 108.4, Fill = new SolidColorBrush(dark ? Color.FromRgb(13, 13, 13) : Color.FromRgb(250, 249, 249)), IsHitTestVisible = false };
        Canvas.SetLeft(hub, 145.8); Canvas.SetTop(hub, 145.8); cv.Children.Add(hub);
        var shadow = new Image { Source = ShadowSlices(n), Width = W, Height = H, IsHitTestVisible = false };
        // The shadow bitmap is window-sized, so it is shifted back by the canvas offset to line up
        // with the window.
        Canvas.SetLeft(shadow, -OX); Canvas.SetTop(shadow, -OY); cv.Children.Add(shadow);
        return (ring, track, hub, shadow);
    }

    // un slice completo (path + label).
    static (Path slice, TextBlock t) MakeSlice(int i, int n, string label, Brush fill)
    {
        var slice = new Path { Data = Sector(i, n), Fill = fill, Cursor = System.Windows.Input.Cursors.Hand };
        double ctr = -Math.PI / 2 + i * 2 * Math.PI / n;
        // The label centre sits on the mid radius at the slice's centre angle.
        double rt = (RO + RI) / 2;
        int lines = label.Split('\n').Length;
        // caja de texto: ancha con pocas porciones, si no la cuerda de la porcion.
        // sin saltos de linea: una sola linea y la fuente se achica hasta entrar.
        double tw = n <= 3 ? 170 : n <= 8 ? 100 : Math.Floor(2 * rt * Math.Sin(Math.PI / n)) - 2;
        var t = new TextBlock
        {
            Text = label, Width = tw, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Foreground = Theme.Brush("WheelText"), FontFamily = Fonts.InterMedium, FontWeight = FontWeights.Medium,
            FontSize = ROUT, IsHitTestVisible = false,
        };
        // Single-line labels never wrap, and they shrink down to 8.5 with more than eight slices,
        // or to 10.5 otherwise.
        if (!label.Contains('\n')) { t.FontSize = FitSize(t, label, tw, ROUT, n > 8 ? 8.5 : 10.5); t.TextWrapping = TextWrapping.NoWrap; }
        // The top is raised 10 units per line of the label.
        Canvas.SetLeft(t, C + rt * Math.Cos(ctr) - tw / 2); Canvas.SetTop(t, C + rt * Math.Sin(ctr) - (10 * lines));
        return (slice, t);
    }

    // sombras de las porciones, cacheadas por cantidad de porciones
    static readonly Dictionary<int, ImageSource> shadowSliceImgs = new();

    /// <summary>
    /// Lays out an off-screen canvas at window size and rasterises it at 96 DPI into a frozen
    /// bitmap.
    /// </summary>
    static ImageSource RenderLayer(Canvas cv)
    {
        cv.Measure(new Size(W, H)); cv.Arrange(new Rect(0, 0, W, H));
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)W, (int)H, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(cv); rtb.Freeze();
        return rtb;
    }

    // sombra exterior de la rueda, cacheada: halo calido desplazado en capas
    // + sombra negra difusa recortada fuera del disco.
    static ImageSource OuterShadow()
    {
        if (outerShadowImg != null) return outerShadowImg;
        var cv = new Canvas { Width = W, Height = H };
        // Four layers, each shifted further right with a stronger blur and equal or lower opacity.
        foreach (var (off, blur, op) in new[] { (5.0, 5.5, 0.04), (20.0, 10.0, 0.04), (46.0, 14.0, 0.02), (82.0, 16.5, 0.01) })
        {
            var el = new Ellipse { Width = 386, Height = 386, Fill = new SolidColorBrush(Color.FromRgb(106, 38, 15)),
                Opacity = op, Effect = new BlurEffect { Radius = 2 * blur, RenderingBias = RenderingBias.Quality } };
            Canvas.SetLeft(el, CX + off - 386 / 2); Canvas.SetTop(el, CY - 386 / 2);
            cv.Children.Add(el);
        }
        // The clip removes everything within RD of the wheel centre, so this blur shows only
        // outside the disc.
        var outsideDisc = new Canvas { Width = W, Height = H, Clip = new CombinedGeometry(
            GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, W, H)),
            new EllipseGeometry(new Point(CX, CY), RD, RD)) };
        var ring = new Ellipse { Width = RD * 2, Height = RD * 2, Fill = Brushes.Black, Opacity = 0.08,
            Effect = new BlurEffect { Radius = 22, RenderingBias = RenderingBias.Quality } };
        Canvas.SetLeft(ring, 22.047); Canvas.SetTop(ring, 37.049); outsideDisc.Children.Add(ring);
        cv.Children.Add(outsideDisc);
        return outerShadowImg = RenderLayer(cv);
    }

    // sombra difusa de las porciones, desplazada 4px hacia abajo.
    static ImageSource ShadowSlices(int n)
    {
        // Cached per slice count, since the geometry depends only on n.
        if (shadowSliceImgs.TryGetValue(n, out var img)) return img;
        var cv = new Canvas { Width = W, Height = H };
        var g = new GeometryGroup();
        for (int i = 0; i < n; i++) g.Children.Add(Sector(i, n));
        var ring = new Path { Data = g, Fill = Brushes.Black, Opacity = 0.08,
            Effect = new BlurEffect { Radius = 22, RenderingBias = RenderingBias.Quality },
            RenderTransform = new TranslateTransform(OX, OY + 4) };
        cv.Children.Add(ring);
        img = RenderLayer(cv);
        shadowSliceImgs[n] = img;
        return img;
    }

    // rueda quieta para la ventana de preferencias. reusa AddBase + MakeSlice de la
    // rueda animada; el hover muestra el label al centro y arrastrar una porcion la reordena.
    public static Canvas BuildPreview(IReadOnlyList<WheelItem> items, string label, Action<WheelItem> onClick,
        Action<int, int>? onReorder = null)
    {
        // mismo margen a cada lado del centro de la rueda
        double padX = W - CX;

        var host = new Canvas
        {
            Width = 2 * padX, Height = H, Background = Brushes.Transparent,
        };
        var shadow = new Image { Source = OuterShadow(), Width = W, Height = H, IsHitTestVisible = false };
        // Shifted so the wheel centre CX lands at padX.
        Canvas.SetLeft(shadow, padX - CX);
        host.Children.Add(shadow);

        var cv = new Canvas { Width = S, Height = S };
        Canvas.SetLeft(cv, padX - C); Canvas.SetTop(cv, OY);
        host.Children.Add(cv);
        int n = items.Count;
        AddBase(cv, n);
        var fill = SliceFill(Theme.IsDark);
        var center = new TextBlock
        {
            Width = 100.4, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Foreground = Theme.Brush("WheelText"), FontFamily = Fonts.InterMedium, FontWeight = FontWeights.Medium,
            FontSize = ROUT, IsHitTestVisible = false,
        };
        center.Text = label;

        var parts = new List<(Path slice, TextBlock t)>();
        // Shared by every slice's handlers: which slice was pressed, which slot the pointer is
        // over, and whether the drag threshold has been crossed.
        int dragIdx = -1, target = -1;
        bool dragging = false;
        var down = new Point();
        Border? ghost = null;

        // Angle measured clockwise from straight up and rounded to the nearest slice centre. For
        // example, n = 4 and a point right of C gives ang = π/2 and theta = π/2, so slot 1. A
        // negative result wraps by adding n.
        int Slot(Point p)
        {
            double ang = Math.Atan2(p.Y - C, p.X - C) + Math.PI / 2;
            double theta = 2 * Math.PI / n;
            int s = (int)Math.Round(ang / theta) % n;
            if (s < 0) s += n;
            return s;
        }
        // While dragging, only the target slot is highlighted and the dragged slice is dimmed;
        // otherwise every slice reverts.
        void Restyle()
        {
            for (int i = 0; i < parts.Count; i++)
            {
                bool hot = dragging && i == target;
                parts[i].slice.Fill = hot ? HoverFill() : fill;
                parts[i].slice.Opacity = dragging && i == dragIdx ? 0.45 : 1;
                parts[i].t.Foreground = Theme.Brush(hot ? "HoverText" : "WheelText");
            }
        }
        void SizeCenter(string text)
        {
            center.FontSize = FitSize(center, text, center.Width);
        }

        for (int i = 0; i < n; i++)
        {
            int idx = i;
            var item = items[idx];
            var (slice, t) = MakeSlice(idx, n, item.Label, fill);
            parts.Add((slice, t));
            // Hover highlight plus hub text. It is suppressed during a drag, so that Restyle alone
            // controls appearance then.
            void Edge(bool on) { if (!dragging) { slice.Fill = on ? HoverFill() : fill; t.Foreground = Theme.Brush(on ? "HoverText" : "WheelText"); string txt = on ? item.Label : label; center.Text = txt; SizeCenter(txt); } }
            slice.MouseEnter += (_, _) => Edge(true);
            slice.MouseLeave += (_, _) => Edge(false);
            slice.MouseLeftButtonDown += (_, e) =>
            {
                // Without onReorder, a press does nothing and the click is handled on button up.
                if (onReorder == null) return;
                dragIdx = idx; down = e.GetPosition(cv); dragging = false;
                // Mouse capture keeps MouseMove and button up on this slice even after the pointer
                // leaves it.
                slice.CaptureMouse(); e.Handled = true;
            };
            slice.MouseMove += (_, e) =>
            {
                if (dragIdx != idx || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
                var p = e.GetPosition(cv);
                if (!dragging)
                {
                    // A movement under 8 units, counted as |dx| + |dy|, still counts as a click.
                    if (Math.Abs(p.X - down.X) + Math.Abs(p.Y - down.Y) < 8) return;
                    dragging = true; slice.Cursor = System.Windows.Input.Cursors.SizeAll;
                    var gt = new TextBlock { Text = item.Label.Replace("\n", " "), Foreground = Theme.Brush("AccentText"), FontFamily = Fonts.InterMedium, FontSize = 13 };
                    ghost = new Border { Background = Theme.Brush("Accent"), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6, 12, 6), Child = gt, IsHitTestVisible = false, Opacity = 0.92 };
                    cv.Children.Add(ghost);
                }
                target = Slot(p);
                if (ghost != null)
                {
                    // Measured on every move so the ghost stays centred 10 units above the
                    // pointer.
                    ghost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Canvas.SetLeft(ghost, p.X - ghost.DesiredSize.Width / 2);
                    Canvas.SetTop(ghost, p.Y - ghost.DesiredSize.Height - 10);
                }
                Restyle();
            };
            slice.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                // The drag state is read before being reset. onReorder receives slot indices only
                // if a real drag ended on a different slot.
                bool wasDrag = dragging; int from = dragIdx, to = target;
                slice.ReleaseMouseCapture(); dragIdx = -1; dragging = false; target = -1;
                slice.Cursor = System.Windows.Input.Cursors.Hand;
                if (ghost != null) { cv.Children.Remove(ghost); ghost = null; }
                Restyle();
                if (wasDrag) { if (to >= 0 && from >= 0 && to != from) onReorder?.Invoke(from, to); }
                else onClick?.Invoke(item);
            };
            cv.Children.Add(slice); cv.Children.Add(t);
        }

        // Re-centres the hub text on size changes, as Draw does.
        Canvas.SetLeft(center, C - center.Width / 2); Canvas.SetTop(center, C - 10);
        center.SizeChanged += (_, _) => Canvas.SetTop(center, C - center.ActualHeight / 2);
        cv.Children.Add(center);
        return host;
    }

    // muestra la rueda centrada en (x,y) en pixeles fisicos, sin que el disco
    // salga de la pantalla virtual. primero fuera de pantalla para tener handle y DPI.
    public void ShowAt(int x, int y)
    {
        Left = -20000; Top = -20000;
        Show();
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Only the X scale is read, and it is used for both axes.
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        int w = (int)Math.Round(W * dpi);
        int h = (int)Math.Round(H * dpi);
        int cx = (int)Math.Round(CX * dpi);
        int cy = (int)Math.Round(CY * dpi);
        int r = (int)Math.Round(RD * dpi);
        int vx = NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
        int vy = NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
        int vw = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN);
        int vh = NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN);
        // Clamps so the disc of radius RD stays within the virtual screen. For example, at 100%
        // DPI, cx = 218 and r = 196; a point at the screen's left edge x = vx gives left = vx -
        // 22, which puts the disc edge on the screen edge.
        int left = Math.Max(vx - (cx - r), Math.Min(x - cx, vx + vw - (cx + r)));
        int top = Math.Max(vy - (cy - r), Math.Min(y - cy, vy + vh - (cy + r)));
        // HWND_TOPMOST
        NativeMethods.SetWindowPos(hwnd, new IntPtr(-1), left, top, w, h, NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
        // From here on, Draw replays the intro itself.
        shown = true;
        PlayOpenAnimation();
        PlayIntro();
    }

    void CloseSafe()
    {
        // Repeat calls do nothing. A window never shown, or hidden for a dialog, closes at once
        // without the exit animation.
        if (closed) return;
        closed = true;
        CancelNav();
        if (!shown || !IsVisible)
        {
            try { Close(); } catch { }
            return;
        }
        PlayOutro(() => { try { Close(); } catch { } });
    }

    // ejecuta la accion elegida: las que tienen dialogo lo abren primero (con la
    // rueda oculta) y pueden cambiar la clave; el resto va directo al progreso.
    async void Run(IReadOnlyList<string> source, string key)
    {
        // Busy is never cleared, so a second click or drop on this wheel is ignored.
        if (Busy || closed) return;
        Busy = true;
        CancelNav();
        StopLoading();
        Suspended?.Invoke();
        // The source list is copied before any dialog opens.
        var list = source.ToList();
        try
        {
            // In drag mode, waits 150 ms before continuing.
            if (drag) await Task.Delay(150);
            if (key == "tool:pdf-merge")
            {
                // The wheel is hidden while the dialog is up, so CloseSafe then closes it without
                // the exit animation.
                Hide();
                var merge = new PdfMergeDialog(list);
                if (merge.ShowDialog() != true) { CloseSafe(); return; }
                var pages = merge.Result;
                string name = merge.OutputName;
                CloseSafe();
                // Merging runs and returns here without going through Actions.Execute.
                await ProgressWindow.RunAsync<ExecResult>(sink => Actions.MergeAndLog(pages, settings, name, log, sink));
                return;
            }
            if (key == "tool-meta-window")
            {
                Hide();
                new MetadataDialog(list, settings).ShowDialog();
                CloseSafe();
                return;
            }
            if (key == "tool:resize-custom")
            {
                string? first = list.FirstOrDefault(System.IO.File.Exists);
                // Custom resize needs an existing file to open its dialog; the exception is logged
                // by the catch below.
                if (first == null) throw new System.IO.FileNotFoundException(Lx.T("err_notfound"));
                Hide();
                var size = new SizeDialog(first, list.Count, settings.CustomResizeWidth, settings.CustomResizeHeight);
                if (size.ShowDialog() != true) { CloseSafe(); return; }
                // The chosen size is saved as the new default and folded into a resize-box key.
                settings.CustomResizeWidth = size.W;
                settings.CustomResizeHeight = size.H;
                settings.Save();
                key = $"tool:resize-box-{size.W}x{size.H}";
            }
            else if (key == "tool:crop-window")
            {
                Hide();
                // Only the first file is passed to the crop dialog.
                var crop = new CropDialog(list[0]);
                if (crop.ShowDialog() != true) { CloseSafe(); return; }
                key = crop.Key;
            }
            else if (key == "tool:vsplit-window")
            {
                Hide();
                var split = new SplitDialog(list[0]);
                if (split.ShowDialog() != true) { CloseSafe(); return; }
                key = split.Key;
            }
            else if (key == "tool:edit-window")
            {
                Hide();
                var edit = new EditDialog(list);
                if (edit.ShowDialog() != true) { CloseSafe(); return; }
                key = edit.Key;
            }
            else if (key == "tool:vcrop-window")
            {
                Hide();
                var vcrop = new VideoCropDialog(list[0]);
                if (vcrop.ShowDialog() != true) { CloseSafe(); return; }
                key = vcrop.Key;
            }
            else if (key == "tool:compress-window" || key == "tool:vcompress-window")
            {
                Hide();
                var compress = new CompressDialog(list, key == "tool:vcompress-window");
                if (compress.ShowDialog() != true) { CloseSafe(); return; }
                key = compress.Key;
            }
            // Every branch that reaches here closes the wheel before the progress window runs.
            CloseSafe();
            string finalKey = key;
            await ProgressWindow.RunAsync<ExecResult>(sink => Actions.Execute(list, finalKey, settings, log, sink));
        }
        catch (Exception ex)
        {
            // Any failure, from a dialog or from the action, becomes one error log entry.
            log(LogEntry.Error(ex.Message, null, false));
        }
        // Also closes the wheel after an error; when the wheel is already closing, the call does
        // nothing.
        CloseSafe();
    }
}
