using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace NordeTra
{
    public sealed record NewsInfo(string Version, System.Collections.Generic.List<string> Items, string Url);

    /// <summary>
    /// Gestion des mises à jour via Velopack : vérification des nouveautés, téléchargement
    /// en arrière-plan, puis application à la fermeture ou au redémarrage de l'application.
    /// </summary>
    internal static class Updater
    {
        private static Velopack.UpdateManager? mgr;
        private static bool started;
        private static string? lastNotified;

        /// <summary>Délai entre deux vérifications, ou avant une nouvelle tentative quand la recherche échoue (hors-ligne…).</summary>
        static readonly TimeSpan RetryDelay = TimeSpan.FromHours(4);

        /// <summary>Levé dès qu'une vérification semble pertinente : retour du réseau.</summary>
        static readonly SemaphoreSlim netWake = new(0);

        /// <summary>
        /// Created on first use; the getters below catch exceptions, including from construction.
        /// </summary>
        private static Velopack.UpdateManager Manager =>
            mgr ??= new Velopack.UpdateManager(AppInfo.UpdateUrl);

        /// <summary>Vrai si l'application tourne depuis un package Velopack (installée via le setup).</summary>
        public static bool IsInstalled
        {
            get { try { return Manager.IsInstalled; } catch { return false; } }
        }

        /// <summary>Version réellement déployée (celle du package Velopack), sinon la version du build.</summary>
        public static string CurrentVersion
        {
            get
            {
                try
                {
                    var v = Manager.CurrentVersion;
                    if (v != null) return "V." + v;
                }
                catch { }
                return AppInfo.VersionLabel;
            }
        }
        /// <summary>Vérifie s'il existe une mise à jour ; renvoie null sinon.</summary>
        public static async Task<UpdateInfo?> CheckAsync() => await Manager.CheckForUpdatesAsync();

        /// <summary>Télécharge le paquet de mise à jour, en signalant la progression (0-100).</summary>
        public static Task DownloadAsync(UpdateInfo info, System.Action<int> progress) =>
            Manager.DownloadUpdatesAsync(info, progress);

        /// <summary>Applique la mise à jour (redémarre l'application).</summary>
        public static void ApplyAndRestart(UpdateInfo info) => Manager.ApplyUpdatesAndRestart(info);

        /// <summary>Libellé de version d'une mise à jour, au format "V.x.y.z".</summary>
        public static string VersionOf(UpdateInfo info)
        {
            // Gives "" if the target release cannot be read; that still differs from the initial
            // null lastNotified.
            try { return "V." + info.TargetFullRelease.Version; } catch { return ""; }
        }

        /// <summary>Levé quand une nouvelle version est prête à être appliquée.</summary>
        public static event System.Action<UpdateInfo>? Ready;

        /// <summary>
        /// Boucle de fond : après une vérification réussie, recommence toutes RetryDelay ;
        /// en cas d'échec, relance dès que le réseau (re)devient disponible ou à défaut après RetryDelay.
        /// </summary>
        public static void StartBackground()
        {
            // Runs only from an installed package; later calls do nothing, so the handler is
            // attached once.
            if (started || !IsInstalled) return;
            started = true;

            // Réveil sur retour du réseau.
            NetworkChange.NetworkAvailabilityChanged += (_, e) =>
            {
                // Each availability event adds one permit; bursts pile up until drained at the top
                // of the loop.
                if (e.IsAvailable) { try { netWake.Release(); } catch { } }
            };

            _ = Task.Run(BackgroundLoopAsync);
        }

        private static async Task BackgroundLoopAsync()
        {
            // Léger délai : laisser l'UI démarrer avant les premiers appels réseau.
            await Task.Delay(TimeSpan.FromSeconds(5));
            while (true)
            {
                // Vidage anti-rafale des releases accumulées avant l'itération.
                while (netWake.CurrentCount > 0) netWake.Wait(0);

                bool checkedOk = false;
                try
                {
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        var info = await CheckAsync();
                        if (info != null)
                        {
                            string ver = VersionOf(info);
                            if (ver != lastNotified)
                            {
                                // Téléchargement silencieux en arrière-plan.
                                await DownloadAsync(info, _ => { });
                                // Recorded only after the download succeeds, so a failed download
                                // retries the same version next pass, while an already announced
                                // version is neither downloaded nor announced again.
                                lastNotified = ver;
                                Ready?.Invoke(info);
                            }
                        }
                        // Reached only when the network was up and nothing threw, even if no
                        // update exists; any exception takes the shorter wake-or-RetryDelay path.
                        checkedOk = true;
                    }
                }
                catch { }

                if (checkedOk)
                {
                    await Task.Delay(RetryDelay);
                    continue;
                }

                // Retentera plus tard ; un réveil réseau relance plus tôt (10 s après).
                using var cts = new CancellationTokenSource();
                // Waits for whichever comes first, a network wake or RetryDelay; the shared token
                // lets the loser be cancelled so it does not linger into the next pass.
                var wake = netWake.WaitAsync(cts.Token);
                var timer = Task.Delay(RetryDelay, cts.Token);
                await Task.WhenAny(wake, timer);
                // Read before Cancel: a completed wait means a netWake permit was taken, and only
                // that case earns the extra 10 s pause.
                bool woken = wake.IsCompletedSuccessfully;
                cts.Cancel();
                // Awaits both tasks so their cancellation is observed; Task.Delay's
                // TaskCanceledException derives from OperationCanceledException.
                try { await Task.WhenAll(wake, timer); } catch (OperationCanceledException) { }

                if (woken)
                    await Task.Delay(TimeSpan.FromSeconds(10)); // laisse aux DNS/proxy le temps d'être joignables
            }
        }

        /// <summary>Prépare la mise à jour pour s'appliquer à la fermeture de l'application.</summary>
        public static void ApplyOnExit(UpdateInfo info)
        {
            try { Manager.WaitExitThenApplyUpdates(info, false, false, null); } catch { }
        }

        /// <summary>
        /// Récupère la fiche des nouveautés publiée sur le CDN (nouveautes.json) et sélectionne
        /// la liste correspondant à la langue courante (items_fr / items_en, repli sur items).
        /// </summary>
        public static async Task<NewsInfo?> FetchNewsAsync()
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("NordeTra/" + AppInfo.VersionNumber);
                var json = await http.GetStringAsync(
                    AppInfo.NewsUrl);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                string version = root.TryGetProperty("version", out var v) ? (v.GetString() ?? "") : "";
                string url = root.TryGetProperty("url", out var u)
                    ? (u.GetString() ?? AppInfo.SiteUrl)
                    : AppInfo.SiteUrl;
                var items = new System.Collections.Generic.List<string>();
                // Any language other than "en" uses items_fr; "items" is used only when that key
                // is absent, not when it is empty.
                string key = Lx.Lang == "en" ? "items_en" : "items_fr";
                if (!root.TryGetProperty(key, out var arr))
                    if (!root.TryGetProperty("items", out arr)) return null;
                foreach (var el in arr.EnumerateArray())
                {
                    // A non-string element makes GetString throw, so the whole result becomes
                    // null.
                    var s = el.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) items.Add(s);
                }
                // A missing or null "version" gives "", which also returns null.
                if (items.Count == 0 || string.IsNullOrWhiteSpace(version)) return null;
                // Strips any leading run of 'V', 'v' or '.', e.g. "V.1.2" gives "1.2".
                return new NewsInfo(version.TrimStart('V', 'v', '.'), items, url);
            }
            catch { return null; }
        }
    }
}
