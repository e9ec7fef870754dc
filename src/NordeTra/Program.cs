/*
 * Starts the WPF tray-style application as a single instance per session and records crashes. Main
 * lets Velopack handle its install and update hooks first, loads settings and language, and takes
 * a named mutex, waiting for it only after an updater restart. It then installs crash handlers,
 * loads the shared styles and theme, and runs the main window, which may start hidden. CrashLog
 * appends timestamped exception text to a file under the user's AppData folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace NordeTra
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Velopack's Run is called before anything else so that it can handle its own
            // command-line hooks before settings, the mutex or any window are touched.
            Velopack.VelopackApp.Build().Run();

            // --background starts hidden; --restarted comes from the updater.
            bool startHidden = args.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase));
            bool restarted   = args.Any(a => a.Equals("--restarted",  StringComparison.OrdinalIgnoreCase));

            var settings = AppSettings.Load();
            Lx.Init(settings.Language);

            // The "Local\" prefix limits the mutex to the current logon session. It stays owned
            // for the life of Main, and a second launch sees first == false.
            using var mutex = new Mutex(true, @"Local\NordeTra_Instance", out bool first);
            if (!first && restarted)
            {
                // Covers updater restarts that land before the old instance lets go.
                try { first = mutex.WaitOne(8000); }
                catch (AbandonedMutexException) { first = true; }
            }
            if (!first)
            {
                MessageBox.Show(Lx.T("app_running"), "Clémentine", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashLog.Write(e.ExceptionObject as Exception);

            // Closing windows does not end the process. This lets a hidden start and a hidden main
            // window keep running until shutdown is requested explicitly.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Resources.MergedDictionaries.Add(new ResourceDictionary
                { Source = new Uri("pack://application:,,,/NordeTra;component/Styles.xaml", UriKind.Absolute) });
            app.DispatcherUnhandledException += (_, e) =>
            {
                CrashLog.Write(e.Exception);
                MessageBox.Show(e.Exception.Message, "Clémentine", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the app alive after a UI-thread exception
                // has been logged and shown.
                e.Handled = true;
            };

            Theme.Init(settings.ThemeMode);

            // Keep the autostart entry pointing at the current exe (portability).
            if (AutoStart.IsEnabled()) AutoStart.Refresh();

            var main = new MainWindow(settings);
            app.MainWindow = main;
            app.SessionEnding += (_, _) => main.PrepareQuit();    // let logoff proceed
            if (!startHidden)
                main.Show();
            app.Run();
            // Keeps the mutex reachable until app.Run returns, so the single-instance lock is held
            // for the whole session.
            GC.KeepAlive(mutex);
        }
    }

    public static class CrashLog
    {
        public static void Write(Exception e)
        {
            if (e == null) return;
            try
            {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NordeTra");
                Directory.CreateDirectory(dir);
                File.AppendAllText(System.IO.Path.Combine(dir, "crash.txt"),
                    DateTime.Now + Environment.NewLine + e + Environment.NewLine);
            }
            catch { }
        }
    }
}
