using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;

namespace NordeTra;

// Fenêtre principale : crée et relie les parties que rien d'autre ne démarre (roue globale,
// notifications, FFmpeg, mises à jour, accueil, icône de la zone de notification) et porte
// les pages Fonctionnalités, Historique, Options, Moteurs et À propos.
public sealed class MainWindow : Window
{
    private readonly AppSettings settings;
    private readonly StackPanel nav = new() { Width = 200, Margin = new Thickness(8) };
    private readonly Grid pages = new() { Margin = new Thickness(32, 24, 32, 24) };
    private readonly List<(Button button, TextBlock label, FrameworkElement page)> navItems = new();
    private readonly TextBlock status = Text("", 12, "MutedBrush");
    private readonly StackPanel history = new();
    private readonly StackPanel options = new();
    /// <summary>
    /// This is created in a field initializer, before WheelConfig.Settings is assigned below.
    /// </summary>
    private readonly LibreOfficeCard office = new();
    private readonly TextBlock ffState = Text("", 12), ffPath = Text("", 13, "MutedBrush"), ffStatus = Text("", 13, "MutedBrush");
    private readonly Border ffBadge = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(12, 0, 0, 0) };
    private readonly ProgressBar ffBar = new() { Height = 8, Maximum = 100, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
    private Button ffInstall = null!, ffRestore = null!, ffRemove = null!, ffCancel = null!;
    private CancellationTokenSource? ffCts;
    private FrameworkElement enginesPage = null!;
    /// <summary>
    /// Null when the drag hook could not be created, and after PrepareQuit.
    /// </summary>
    private DragWheelController? dragWheel;
    private System.Windows.Forms.NotifyIcon? tray;
    /// <summary>
    /// The most recent history entry. Notify reads it to offer the FFmpeg download on an error
    /// toast.
    /// </summary>
    private LogEntry? last;
    /// <summary>
    /// quitting lets a close go through. hinted makes the tray hint appear only once per run.
    /// </summary>
    private bool quitting, hinted;

    private static string T(string fr, string en) => EngineState.T(fr, en);

    public MainWindow(AppSettings settings)
    {
        this.settings = settings;
        Ui.Prepare(this);
        Width = 1000;
        Height = 700;
        MinWidth = 720;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // This must be set before anything reads WheelConfig.Settings, including the drag wheel
        // controller and the LibreOffice card.
        WheelConfig.Settings = settings;
        LegacyCleanup.Run();
        // These callbacks can arrive from worker threads. BeginInvoke moves the toast to the UI
        // thread without blocking the caller.
        AppEvents.Notify = (title, text, folder, error) => Dispatcher.BeginInvoke(() => Notify(title, text, folder, error));
        // Invoke, not BeginInvoke: the calling thread waits for the user's answer to the install
        // consent.
        FfmpegManager.Confirm = consent => Dispatcher.Invoke(() =>
            MessageDialog.Ask(this, Lx.T("ffmpeg_title"), consent, Lx.T("btn_install"), Lx.T("btn_cancel")));
        FfmpegManager.Log = text => Log(LogEntry.Info(text));
        FfmpegManager.Changed = () => Dispatcher.BeginInvoke(RefreshFfmpeg);
        // If the global drag wheel cannot start, the status line says so and the rest of the
        // window still works.
        try
        {
            dragWheel = new DragWheelController(settings, Log);
            status.Text = Lx.T("ready");
        }
        catch (Exception ex)
        {
            status.Text = Lx.T("wheel_unavailable", ex.Message);
        }
        // Accepting restarts now, and PrepareQuit runs first so the hook and tray icon are gone
        // beforehand. Declining applies the update on exit.
        Updater.Ready += info => Dispatcher.BeginInvoke(() =>
        {
            if (MessageDialog.Ask(this, Lx.T("upd_title"), Lx.T("upd_ready", Updater.VersionOf(info)), Lx.T("restart_btn"), Lx.T("later")))
            {
                PrepareQuit();
                Updater.ApplyAndRestart(info);
            }
            else Updater.ApplyOnExit(info);
        });
        Updater.StartBackground();
        // Options are rebuilt on a theme change because the system chip's label depends on the
        // current system theme.
        Theme.Changed += () => Dispatcher.BeginInvoke(BuildOptions);
        // If creating the icon fails, tray stays null and closing the window quits instead of
        // hiding.
        CreateTray();

        // Barre latérale + pages.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        var side = new Border { Child = nav };
        side.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        root.Children.Add(side);
        Grid.SetColumn(pages, 1);
        root.Children.Add(pages);
        Content = root;

        var collapse = new Button { Content = Glyph("\uE700"), Style = S("GhostButton"), BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
        collapse.Click += (_, _) => { settings.SidebarCollapsed = !settings.SidebarCollapsed; settings.Save(); ApplySidebarState(); };
        nav.Children.Add(collapse);
        AddPage("\uE80F", Lx.T("feat_title"), FeaturesPage());
        AddPage("\uE81C", Lx.T("hist_title"), Scroll(history));
        AddPage("\uE713", Lx.T("opt_title"), Scroll(options));
        enginesPage = AddPage("\uE90F", T("Moteurs", "Engines"), Scroll(EnginesPage()));
        AddPage("\uE946", T("À propos", "About"), Scroll(AboutPage()));
        BuildOptions();
        ApplySidebarState();
        ShowPage(navItems[0].page);
        Loaded += (_, _) => FirstShown();
    }

    // Arrêt du hook, retrait de l'icône ; la fenêtre peut alors se fermer pour de bon.
    public void PrepareQuit()
    {
        // Set first so OnClosing lets the close proceed during shutdown.
        quitting = true;
        dragWheel?.Dispose();
        dragWheel = null;
        if (tray is not null)
        {
            tray.Visible = false;
            tray.Dispose();
            tray = null;
        }
        // Running downloads are cancelled so their tasks end with the app.
        office.CancelDownload();
        ffCts?.Cancel();
    }

    // Fermer la fenêtre la cache dans la zone de notification.
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (quitting) return;
        // Without a tray icon a hidden window could not be brought back, so closing quits.
        // Shutdown is posted so the current close finishes first.
        if (tray is null)
        {
            PrepareQuit();
            Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
            return;
        }
        // The close is cancelled; the window only hides, and the app keeps running from the tray.
        e.Cancel = true;
        Hide();
        if (!hinted)
        {
            hinted = true;
            ToastNotification.Show("Clémentine", Lx.T("tray_hint"), "info", null, null);
        }
    }

    private void CreateTray()
    {
        try
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add(Lx.T("tray_open"), null, (_, _) => ShowMain());
            menu.Items.Add(Lx.T("tray_dest"), null, (_, _) => OpenDestination());
            menu.Items.Add(Lx.T("tray_quit"), null, (_, _) => { PrepareQuit(); Application.Current.Shutdown(); });
            tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
                Text = "Clémentine",
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.DoubleClick += (_, _) => ShowMain();
        }
        catch (Exception ex)
        {
            // A partly built icon is disposed so no stray icon is left in the tray.
            tray?.Dispose();
            tray = null;
            Log(LogEntry.Error(Lx.T("err_tray", ex.Message)));
        }
    }

    private void ShowMain()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    // Premier affichage : l'accueil une fois, sinon les nouveautés une fois par version.
    private async void FirstShown()
    {
        // Leading V and dots are trimmed so the value compares with LastSeenVersion and
        // news.Version.
        string version = Updater.CurrentVersion.TrimStart('V', 'v', '.');
        if (!Onboarding.Done)
        {
            // After onboarding, the current version counts as seen, so the news dialog is not
            // shown as well. Options are rebuilt because onboarding can change settings.
            new OnboardingWindow(settings) { Owner = this }.ShowDialog();
            settings.LastSeenVersion = version;
            settings.Save();
            BuildOptions();
            return;
        }
        if (settings.LastSeenVersion == version) return;
        var news = await Updater.FetchNewsAsync();
        // News is shown only for the running version. A failed fetch or news for another version
        // leaves the version unmarked, so it is tried again on the next launch.
        if (news is null || news.Version != version) return;
        // Marked before asking, so the dialog appears once per version whatever the answer.
        settings.LastSeenVersion = version;
        settings.Save();
        string body = Lx.T("new_version", news.Version) + "\n\n" + string.Join("\n", news.Items.Select(i => "• " + i));
        if (MessageDialog.Ask(this, Lx.T("new_title"), body, Lx.T("new_more"), Lx.T("btn_close"))) Open(news.Url);
    }

    // ---------- journal, notifications ----------

    private void Log(LogEntry e) => Dispatcher.BeginInvoke(() => AddHistory(e));

    private void Fail(string text)
    {
        Log(LogEntry.Error(text));
        ToastNotification.Show(text, "", "error", null, null);
    }

    private void Notify(string title, string text, string? folder, bool error)
    {
        if (error)
        {
            // The download button appears only when the latest history entry is an error that
            // needs FFmpeg.
            bool ffmpeg = last is { Kind: "error", NeedsFfmpeg: true };
            ToastNotification.Show(title, text, "error", ffmpeg ? Lx.T("hist_ffmpeg_dl") : null, ffmpeg ? InstallFromHistory : null);
        }
        else
            ToastNotification.Show(title, text, "ok", folder is null ? null : Lx.T("btn_open"), folder is null ? null : () => Open(folder));
    }

    private void AddHistory(LogEntry e)
    {
        last = e;
        bool result = e.Kind == "result" && e.Path is not null;
        var item = new HistoryItem
        {
            Kind = e.Kind,
            Title = result ? Path.GetFileName(e.Path!) : e.Text,
            Subtitle = (result ? e.Text + " · " : "") + e.Time.ToString("t"),
            Path = e.Path ?? "",
            Tooltip = e.Path ?? e.Text,
            Detail = !result ? "" : e.Before > 0 ? $"{Fmt.Size(e.Before)} → {Fmt.Size(e.After)} ({Fmt.Delta(e.Before, e.After)})" : Fmt.Size(e.After),
            ActionLabel = e.Kind == "error" && e.NeedsFfmpeg ? Lx.T("hist_ffmpeg_dl") : "",
        };
        // Newest entries go on top.
        history.Children.Insert(0, HistoryRow(item));
        if (result)
            _ = ThumbnailProvider.GetAsync(item.Path, 96).ContinueWith(t =>
            {
                if (t.Result is not null) Dispatcher.BeginInvoke(() => item.Thumb = t.Result);
            });
    }

    private FrameworkElement HistoryRow(HistoryItem item)
    {
        var thumb = new Image { Width = 40, Height = 40, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        // Bound rather than set, because the thumbnail usually arrives after the row is built.
        thumb.SetBinding(Image.SourceProperty, new Binding(nameof(HistoryItem.Thumb)) { Source = item });
        var title = Text(item.Title, 14, item.Kind == "error" ? "ErrorBrush" : "TextBrush");
        var row = new DockPanel();
        DockPanel.SetDock(thumb, Dock.Left);
        row.Children.Add(thumb);
        if (item.ActionLabel.Length > 0)
        {
            var action = Btn(item.ActionLabel, "SecondaryButton", InstallFromHistory);
            action.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
        }
        // Added last, so it fills the space between the thumbnail and the action button, as a
        // DockPanel's last child does.
        row.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { title, Text(item.Subtitle + item.DetailText, 12, "MutedBrush") } });
        var card = new Border { Child = row, CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8), ToolTip = item.Tooltip };
        card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        // Only entries with a path open on click.
        if (item.Path.Length > 0)
        {
            card.Cursor = System.Windows.Input.Cursors.Hand;
            card.MouseLeftButtonUp += (_, _) => Open(item.Path);
        }
        return card;
    }

    // ---------- Fonctionnalités ----------

    private FrameworkElement FeaturesPage()
    {
        var buttons = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(Heading(Lx.T("feat_title"), 24));
        foreach (var (key, style, action) in new (string, string, Action)[]
        {
            ("btn_convert", "PrimaryButton", () => PickAndWheel(false)),
            ("btn_tools", "SecondaryButton", () => PickAndWheel(true)),
            ("btn_merge", "SecondaryButton", Merge),
            ("btn_folder", "SecondaryButton", ZipFolder),
        })
        {
            var b = Btn(Lx.T(key), style, action);
            b.Width = 260;
            b.Margin = new Thickness(0, 0, 0, 12);
            buttons.Children.Add(b);
        }
        var grid = new Grid();
        grid.Children.Add(new WheelWatermark { Width = 420, Height = 420 });
        grid.Children.Add(buttons);
        var page = new DockPanel();
        DockPanel.SetDock(status, Dock.Bottom);
        page.Children.Add(status);
        page.Children.Add(grid);
        return page;
    }

    // Roue de conversion (ou d'outils) sur les fichiers choisis ; Alt bascule de l'une à l'autre.
    private void PickAndWheel(bool tools)
    {
        var dlg = new OpenFileDialog { Filter = Lx.T(tools ? "filter_tools" : "filter_all"), Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        string[] files = dlg.FileNames;
        // Conversion items depend only on the first file; tool items depend on all of them.
        WheelItem[] Items(bool t) => t ? Actions.ToolItems(files, settings) : Actions.ConvertItems(files[0]);
        string Label(bool t) => Lx.T(t ? "wheel_options" : "wheel_convert");
        var items = Items(tools);
        if (items.Length == 0)
        {
            Fail(tools ? Lx.T("err_notool") : Lx.T("err_format", Path.GetExtension(files[0])));
            return;
        }
        var wheel = new WheelWindow(files, items, settings, Log, dragMode: false, Label(tools)) { ToolsMode = tools };
        // Alt switches between conversion and tools. Returning null keeps the current wheel when
        // the other set is empty.
        wheel.AltSwitch = t =>
        {
            var next = Items(t);
            return next.Length == 0 ? null : (next, Label(t));
        };
        NativeMethods.GetCursorPos(out var p);
        wheel.ShowAt(p.X, p.Y);
    }

    private async void Merge()
    {
        var dlg = new OpenFileDialog { Filter = Lx.T("pdf_filter"), Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var merge = new PdfMergeDialog(dlg.FileNames) { Owner = this };
            if (merge.ShowDialog() != true) return;
            var chosen = merge.Result;
            string name = merge.OutputName;
            await ProgressWindow.RunAsync<ExecResult>(sink => Actions.MergeAndLog(chosen, settings, name, Log, sink));
        }
        catch (Exception ex)
        {
            Fail(Lx.T("err_merge", ex.Message));
        }
    }

    private async void ZipFolder()
    {
        var dlg = new OpenFolderDialog { Title = Lx.T("folder_pick") };
        if (dlg.ShowDialog(this) != true) return;
        string folder = dlg.FolderName;
        await ProgressWindow.RunAsync<ExecResult>(sink => Actions.Execute([folder], "zip", settings, Log, sink));
    }

    // ---------- Options ----------

    private void BuildOptions()
    {
        // The page is cleared and rebuilt, so this can run again after a theme change or
        // onboarding.
        options.Children.Clear();
        options.Children.Add(Heading(Lx.T("opt_title"), 24));
        options.Children.Add(Heading(Lx.T("opt_theme")));
        options.Children.Add(Chips(settings.ThemeMode, v => { settings.ThemeMode = v; settings.Save(); Theme.Init(v); },
            ("system", Lx.T(!Theme.SystemLight() ? "theme_system_dark" : "theme_system_light")), ("light", Lx.T("theme_light")), ("dark", Lx.T("theme_dark"))));
        options.Children.Add(Heading(Lx.T("opt_lang")));
        options.Children.Add(Chips(settings.Language, v =>
        {
            settings.Language = v;
            settings.Save();
            // A new language only takes effect after a restart.
            if (MessageDialog.Ask(this, Lx.T("restart_title"), Lx.T("restart_msg"), Lx.T("restart_btn"), Lx.T("later"))) Restart();
        }, ("auto", Lx.T("lang_auto")), ("fr", Lx.T("lang_fr")), ("en", Lx.T("lang_en"))));

        options.Children.Add(Switch(Lx.T("opt_wheel"), () => settings.WheelOnDrag, v => settings.WheelOnDrag = v));
        options.Children.Add(Switch(Lx.T("opt_alt"), () => settings.AltOpensOptions, v => settings.AltOpensOptions = v));
        options.Children.Add(Switch(Lx.T("opt_original"), () => settings.UseOriginalFolder, v => settings.UseOriginalFolder = v));
        // Autostart is read from and written to AutoStart itself, not to settings.
        options.Children.Add(Switch(Lx.T("opt_startup"), AutoStart.IsEnabled, AutoStart.Set));

        options.Children.Add(Heading(Lx.T("opt_dest")));
        var dest = Text(settings.OutputFolder, 13, "MutedBrush");
        dest.Margin = new Thickness(0, 0, 0, 8);
        options.Children.Add(dest);
        options.Children.Add(new WrapPanel
        {
            Children =
            {
                Btn(Lx.T("btn_change"), "SecondaryButton", () =>
                {
                    var dlg = new OpenFolderDialog { Title = Lx.T("folder_dest") };
                    if (Directory.Exists(settings.OutputFolder)) dlg.InitialDirectory = settings.OutputFolder;
                    if (dlg.ShowDialog(this) != true) return;
                    settings.OutputFolder = dlg.FolderName;
                    settings.Save();
                    dest.Text = settings.OutputFolder;
                    Log(LogEntry.Info(Lx.T("log_dest", settings.OutputFolder)));
                }),
                Btn(Lx.T("btn_open"), "SecondaryButton", OpenDestination)
            }
        });

        // Actions de la roue : un clic coche ou décoche, un glisser réordonne.
        var wheels = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        foreach (var point in WheelConfig.Points()) wheels.Children.Add(WheelPoint(point.Key, point.Label, point.Items));
        options.Children.Add(wheels);
    }

    private FrameworkElement WheelPoint(string key, string label, IReadOnlyList<WheelItem> items)
    {
        var box = new Border { Margin = new Thickness(0, 0, 8, 8) };
        var all = items.Select(i => i.Key).ToList();
        void Draw()
        {
            // Enabled keys come first in their saved order, then the disabled ones in their
            // default order. Enabled items get a check mark.
            var on = WheelConfig.Filter(key, all.ToArray(), k => k).ToList();
            var order = on.Concat(all.Where(k => !on.Contains(k))).ToList();
            var shown = order.Select(k => items.First(i => i.Key == k))
                .Select(i => on.Contains(i.Key) ? i with { Label = "✓ " + i.Label } : i).ToList();
            void Save(List<string> chosen)
            {
                settings.Wheel[key] = chosen;
                settings.WheelKnown[key] = all;
                settings.Save();
                Draw();
            }
            var wheel = WheelWindow.BuildPreview(shown, label,
                item => Save(on.Contains(item.Key) ? on.Where(k => k != item.Key).ToList() : on.Append(item.Key).ToList()),
                (from, to) =>
                {
                    // A drag reorders the full list, but only the enabled keys are saved in their
                    // new order. Disabled keys keep no position.
                    var moved = order[from];
                    order.RemoveAt(from);
                    order.Insert(to, moved);
                    Save(order.Where(on.Contains).ToList());
                });
            // LayoutTransform, unlike RenderTransform, makes the panel reserve the smaller 60 %
            // size.
            wheel.LayoutTransform = new ScaleTransform(0.6, 0.6);
            box.Child = wheel;
        }
        Draw();
        return box;
    }

    private void Restart()
    {
        // The new instance is started first. If that fails, this one keeps running and reports the
        // error.
        try { Process.Start(Environment.ProcessPath!, "--restarted"); }
        catch (Exception ex) { Fail(ex.Message); return; }
        PrepareQuit();
        Application.Current.Shutdown();
    }

    // ---------- Moteurs ----------

    private FrameworkElement EnginesPage()
    {
        var title = Text("FFmpeg (audio, vidéo, GIF)", 16);
        title.FontFamily = Fonts.InterMedium;
        var head = new WrapPanel { Children = { title } };
        ffBadge.Child = ffState;
        head.Children.Add(ffBadge);
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        actions.Children.Add(ffInstall = Btn(Lx.T("btn_install"), "PrimaryButton", InstallFfmpeg));
        actions.Children.Add(ffRestore = Btn(EngineState.Restore, "PrimaryButton", () => { EngineState.SetFfmpeg(true); RefreshFfmpeg(); }));
        actions.Children.Add(ffRemove = Btn(EngineState.Remove, "EngineRemoveButton", RemoveFfmpeg));
        actions.Children.Add(ffCancel = Btn(Lx.T("btn_cancel"), "SecondaryButton", () => ffCts?.Cancel()));
        var links = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        links.Children.Add(Link(T("Licence LGPL 2.1", "LGPL 2.1 license"), AppInfo.LgplUrl));
        links.Children.Add(Link(T("Code source", "Source code"), AppInfo.FfmpegSourceUrl));
        var card = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(32, 24, 32, 24),
            Child = new StackPanel { Children = { head, ffPath, links, ffStatus, ffBar, actions } }
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        ffPath.Margin = new Thickness(0, 8, 0, 0);
        RefreshFfmpeg();
        return new StackPanel { Children = { Heading(T("Moteurs", "Engines"), 24), office, card } };
    }

    private void RefreshFfmpeg()
    {
        // While busy, Install, Restore and Remove are hidden and only Cancel shows.
        bool enabled = EngineState.FfmpegEnabled, busy = ffCts is not null;
        string? path = FfmpegManager.Find();
        ffState.Text = !enabled ? EngineState.Disabled : path is not null ? T("Installé", "Installed") : T("Non installé", "Not installed");
        ffBadge.SetResourceReference(Border.BackgroundProperty, path is not null ? "NavActiveBrush" : "NavHoverBrush");
        ffState.SetResourceReference(TextBlock.ForegroundProperty, path is not null ? "NavActiveTextBrush" : "MutedBrush");
        ffPath.Text = path ?? "";
        ffInstall.Visibility = enabled && path is null && !busy ? Visibility.Visible : Visibility.Collapsed;
        ffRestore.Visibility = !enabled && !busy ? Visibility.Visible : Visibility.Collapsed;
        ffRemove.Visibility = enabled && path is not null && !busy ? Visibility.Visible : Visibility.Collapsed;
        ffCancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FfStatus(string text)
    {
        ffStatus.Text = text;
        ffStatus.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void InstallFromHistory()
    {
        ShowMain();
        ShowPage(enginesPage);
        InstallFfmpeg();
    }

    private async void InstallFfmpeg()
    {
        // A running download or a found copy just refreshes the card.
        if (ffCts is not null || FfmpegManager.Find() is not null) { RefreshFfmpeg(); return; }
        if (!MessageDialog.Ask(this, Lx.T("ffmpeg_title"), FfmpegManager.Consent, Lx.T("btn_install"), Lx.T("btn_cancel"))) return;
        // A local copy, disposed in finally; ffCts doubles as the busy flag.
        var cts = ffCts = new CancellationTokenSource();
        RefreshFfmpeg();
        ffBar.Value = 0;
        ffBar.IsIndeterminate = true;
        ffBar.Visibility = Visibility.Visible;
        try
        {
            // The install runs on a worker thread, and each progress report is posted to the UI
            // thread.
            await Task.Run(() => FfmpegManager.InstallWithProgress((got, total) => Dispatcher.BeginInvoke(() =>
            {
                // A null or zero total shows an indeterminate bar. The lifted comparison total > 0
                // is false for null, which also avoids dividing by zero.
                ffBar.IsIndeterminate = total is null or <= 0;
                // For example, 40 MB of 80 MB gives 50.
                if (total > 0) ffBar.Value = got * 100.0 / total.Value;
                FfStatus(total > 0 ? $"{Fmt.Size(got)} / {Fmt.Size(total.Value)} ({ffBar.Value:0} %)" : Fmt.Size(got));
            }), cts.Token));
            FfStatus("");
        }
        catch (OperationCanceledException)
        {
            FfStatus(Lx.T("prog_cancelled"));
        }
        catch (Exception ex)
        {
            FfStatus(Lx.T("err_ffmpeg", ex.Message));
            Log(LogEntry.Error(Lx.T("err_ffmpeg", ex.Message)));
        }
        finally
        {
            // Cleared before RefreshFfmpeg so the buttons leave the busy state.
            ffCts = null;
            cts.Dispose();
            ffBar.Visibility = Visibility.Collapsed;
            RefreshFfmpeg();
        }
    }

    private void RemoveFfmpeg()
    {
        if (!MessageDialog.Ask(this, "FFmpeg", T("Sans FFmpeg, tu ne pourras plus convertir ni modifier tes vidéos et audios dans Clémentine. Tu pourras le réactiver ici.",
            "Without FFmpeg, you will no longer be able to convert or edit video and audio in Clémentine. You can enable it here again."), EngineState.Remove, null)) return;
        // An error is shown, and the refresh still reflects whatever state remains.
        try { FfmpegManager.Remove(); }
        catch (Exception ex) { FfStatus(Lx.T("err_ffmpeg", ex.Message)); }
        RefreshFfmpeg();
    }

    // ---------- À propos ----------

    private FrameworkElement AboutPage()
    {
        var page = new StackPanel { Children = { Heading(T("À propos", "About"), 24), Text(Lx.T("upd_current", Updater.CurrentVersion)) } };
        var update = Btn(Lx.T("upd_title"), "SecondaryButton", () => new UpdateDialog { Owner = this }.ShowDialog());
        update.HorizontalAlignment = HorizontalAlignment.Left;
        update.Margin = new Thickness(0, 12, 0, 0);
        page.Children.Add(update);
        page.Children.Add(Heading(T("Moteurs", "Engines")));
        foreach (var e in AboutData.Engines) page.Children.Add(Text($"{e.Name} {e.Version} — {e.Role}", 13));
        page.Children.Add(Heading(T("Licences", "Licenses")));
        foreach (var t in AboutData.ThirdParties) page.Children.Add(Link($"{t.Name} — {t.License}", t.Url));
        page.Children.Add(Heading(T("Liens", "Links")));
        foreach (var (fr, en, url) in new[]
        {
            ("Site web", "Website", AppInfo.SiteUrl),
            ("Journal des mises à jour", "Changelog", AppInfo.ChangelogUrl),
            ("Proposer une fonctionnalité", "Suggest a feature", AppInfo.FeatureRequestUrl),
            ("Signaler un bug", "Report a bug", AppInfo.BugReportUrl),
            ("Soutenir Clémentine", "Support Clémentine", AppInfo.SupportUrl),
            ("Mentions légales", "Legal notice", AppInfo.LegalUrl),
        })
            page.Children.Add(Link(T(fr, en), url));
        return page;
    }

    // ---------- pièces communes ----------

    private FrameworkElement AddPage(string glyph, string name, FrameworkElement page)
    {
        var label = Text(name, 14);
        label.Margin = new Thickness(12, 0, 0, 0);
        var button = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { Glyph(glyph), label } },
            Style = S("GhostButton"), BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 4), ToolTip = name
        };
        button.Click += (_, _) => ShowPage(page);
        navItems.Add((button, label, page));
        nav.Children.Add(button);
        // Each page joins the grid once, and ShowPage only toggles visibility, so a hidden page
        // keeps its state.
        pages.Children.Add(page);
        return page;
    }

    private void ShowPage(FrameworkElement page)
    {
        foreach (var (button, _, p) in navItems)
        {
            p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
            if (p == page) button.SetResourceReference(BackgroundProperty, "NavActiveBrush");
            else button.ClearValue(BackgroundProperty);
        }
    }

    private void ApplySidebarState()
    {
        // At 56 px only the glyphs fit, so the labels are collapsed.
        nav.Width = settings.SidebarCollapsed ? 56 : 200;
        foreach (var (_, label, _) in navItems) label.Visibility = settings.SidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenDestination()
    {
        // The folder is created if missing. If that fails, Open reports the error.
        try { Directory.CreateDirectory(settings.OutputFolder); }
        catch { }
        Open(settings.OutputFolder);
    }

    private void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Fail(Lx.T("err_open", ex.Message)); }
    }

    private Style S(string key) => (Style)FindResource(key);

    private Button Btn(string text, string style, Action click)
    {
        var b = new Button { Content = text, Style = S(style), Margin = new Thickness(0, 0, 8, 8) };
        b.Click += (_, _) => click();
        return b;
    }

    private Button Link(string text, string url)
    {
        var b = new Button { Content = text, Style = S("LinkButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 16, 6) };
        b.Click += (_, _) => Open(url);
        return b;
    }

    private WrapPanel Chips(string current, Action<string> set, params (string value, string label)[] choices)
    {
        var panel = new WrapPanel();
        foreach (var (value, label) in choices)
        {
            var chip = new ToggleButton { Content = label, Style = S("RatioChip"), IsChecked = value == current, Margin = new Thickness(0, 0, 8, 8) };
            chip.Click += (_, _) =>
            {
                // Clicking the checked chip unchecks it, so changed is false and set is skipped,
                // and the loop checks it again. The chips act as radio buttons that can never all
                // be clear.
                bool changed = chip.IsChecked == true;
                foreach (ToggleButton c in panel.Children) c.IsChecked = c == chip;
                if (changed) set(value);
            };
            panel.Children.Add(chip);
        }
        return panel;
    }

    private FrameworkElement Switch(string text, Func<bool> get, Action<bool> set)
    {
        var toggle = new ToggleButton { Style = S("SwitchToggle"), IsChecked = get(), VerticalAlignment = VerticalAlignment.Center };
        toggle.Click += (_, _) =>
        {
            set(toggle.IsChecked == true);
            settings.Save();
            // The toggle is read back after saving, so it shows what get returns even if set did
            // not take effect.
            toggle.IsChecked = get();
        };
        var label = Text(text, 14);
        label.Margin = new Thickness(12, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        return new DockPanel { Margin = new Thickness(0, 12, 0, 0), Children = { toggle, label } };
    }

    private static TextBlock Text(string text, double size = 14, string brush = "TextBrush")
    {
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    private static TextBlock Heading(string text, double size = 16)
    {
        var t = Text(text, size);
        t.FontFamily = Fonts.InterMedium;
        // Page titles, larger than 16, get no top margin; section headings get 24 px.
        t.Margin = new Thickness(0, size > 16 ? 0 : 24, 0, 8);
        return t;
    }

    private static TextBlock Glyph(string glyph) =>
        new() { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16, VerticalAlignment = VerticalAlignment.Center };

    private static ScrollViewer Scroll(FrameworkElement content) =>
        new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
}
