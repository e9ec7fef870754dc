/*
 * Checks for an application update when the dialog loads and drives one action button through the
 * state held in mode. CheckAsync sets that state to "site" when the app is not installed, to
 * "none" while checking or when up to date, to "download" when an update is found, or to "retry"
 * on failure. Action_Click dispatches on it, and a successful download ends in
 * Updater.ApplyAndRestart.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Velopack;

namespace NordeTra;

public partial class UpdateDialog : Window
{
    /// <summary>
    /// Update found by the last successful check; the download step uses it.
    /// </summary>
    private UpdateInfo? info;
    /// <summary>
    /// One of "site", "retry", "download" or "none"; Action_Click reads it to decide what the
    /// button does.
    /// </summary>
    private string mode = "retry";

    public UpdateDialog()
    {
        InitializeComponent();
        Ui.Prepare(this);
        VersionText.Text = Lx.T("upd_current", Updater.CurrentVersion);
        Loaded += async (_, _) => await CheckAsync();
    }

    /// <summary>
    /// A null action hides the button, so "none" states offer nothing to click.
    /// </summary>
    private void SetState(string status, string? action, string newMode)
    {
        StatusText.Text = status;
        mode = newMode;
        ActionButton.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        if (action is not null)
        {
            ActionButton.Content = action;
        }
    }

    private async Task CheckAsync()
    {
        Bar.Visibility = Visibility.Collapsed;
        if (!Updater.IsInstalled)
        {
            SetState(Lx.T("upd_notinstalled"), Lx.T("upd_site"), "site");
            return;
        }

        SetState(Lx.T("upd_checking"), null, "none");
        try
        {
            info = await Updater.CheckAsync();
            if (info is null)
            {
                SetState(Lx.T("upd_latest"), null, "none");
            }
            else
            {
                SetState(Lx.T("upd_available", Updater.VersionOf(info)), Lx.T("upd_download"), "download");
            }
        }
        catch (Exception ex)
        {
            SetState(Lx.T("upd_error", ex.Message), Lx.T("upd_retry"), "retry");
        }
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (mode == "site")
        {
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(AppInfo.SiteUrl) { UseShellExecute = true });
            }
            catch
            {
            }
            return;
        }
        if (mode == "retry")
        {
            await CheckAsync();
            return;
        }
        if (mode == "download" && info is not null)
        {
            ActionButton.IsEnabled = false;
            Bar.Visibility = Visibility.Visible;
            Bar.Value = 0;
            StatusText.Text = Lx.T("upd_downloading", 0);
            try
            {
                // The progress callback may run off the UI thread, so each value is posted to the
                // dispatcher before the bar and text are touched.
                await Updater.DownloadAsync(info, p => Dispatcher.BeginInvoke(new Action(() =>
                {
                    Bar.Value = p;
                    StatusText.Text = Lx.T("upd_downloading", p);
                })));
                StatusText.Text = Lx.T("upd_installing");
                Bar.Value = 100;
                // Short pause so the full bar and the installing message render before the restart
                // call.
                await Task.Delay(400);
                Updater.ApplyAndRestart(info);
            }
            catch (Exception ex)
            {
                // On failure the button is re-enabled and the state falls back to retry, which
                // reruns the check.
                ActionButton.IsEnabled = true;
                Bar.Visibility = Visibility.Collapsed;
                SetState(Lx.T("upd_error", ex.Message), Lx.T("upd_retry"), "retry");
            }
        }
    }
}
