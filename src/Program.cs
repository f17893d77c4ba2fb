using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace ProtocolRiftLauncher
{
    public class App : Application
    {
        public const string Version = "1.1.9";

        public static readonly string Home =
            Environment.GetEnvironmentVariable("PROTOCOLRIFT_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProtocolRift");

        // Test runs with their own PROTOCOLRIFT_HOME get their own instance, otherwise an installed
        // launcher would receive the test's show requests and raise its window.
        static readonly string InstanceKey = Environment.GetEnvironmentVariable("PROTOCOLRIFT_HOME") == null
            ? "" : "." + Home.ToLowerInvariant().Replace('\\', '_').Replace(':', '_');
        /// <summary>
        /// PROTOCOLRIFT_HOME "C:\Test\Home" gives ".c__test_home". A backslash in a kernel object
        /// name would be read as a namespace prefix.
        /// </summary>
        static readonly string MutexName = "ProtocolRiftLauncher.Single" + InstanceKey;
        static readonly string ShowEventName = "ProtocolRiftLauncher.Show" + InstanceKey;
        static Mutex Single;

        [DllImport("kernel32.dll")] static extern bool AttachConsole(int Pid);

        [STAThread]
        public static int Main(string[] Args)
        {
            // Uninstall and shot commands are checked first, because the general "--" test below
            // would otherwise send them to RunCommand.
            if (Args.Length > 1 && Args[0] == "--uninstall") return UninstallFromWindows(Args[1]);
            if (Args.Length != 0 && Args[0] == "--uninstall-games") return UninstallGames();
            if (Args.Length > 1 && Args[0] == "--shot") return Shot(Args[1], Args.Length > 2 ? Args[2] : null);
            // Build tools (--keygen/--publish/--update) run from the same binary.
            if (Args.Length > 0 && Args[0].StartsWith("--") && !new[] { "--autostart", "--updated" }.Contains(Args[0]))
                return RunCommand(Args);

            // Settings are applied before any window or message box, so the chosen language is
            // used.
            Settings.Current.Apply();

            // Left over by a self-update: we are the new version running, the old image can go.
            string Self = Process.GetCurrentProcess().MainModule.FileName;
            // If the old image is still locked, deletion fails quietly and is retried on the next
            // start.
            try { File.Delete(Self + ".old"); } catch { }

            // After a self-update the old instance may still be on its way out: wait for it instead
            // of exiting.
            Single = new Mutex(false, MutexName);
            bool First;
            // A zero timeout makes a plain second start give up at once. After an update it waits
            // up to 15 s for the old instance to let go.
            try { First = Single.WaitOne(Args.Contains("--updated") ? TimeSpan.FromSeconds(15) : TimeSpan.Zero); }
            catch (AbandonedMutexException) { First = true; }   // the previous instance died without releasing it
            if (!First)
            {
                // A later start is only here to ask for the window: hand it over and exit.
                try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
                return 0;
            }

            AppDomain.CurrentDomain.UnhandledException += (_, E) => Log.Error("unhandled", E.ExceptionObject as Exception ?? new Exception("?"));

            // The upper 16 bits of Tier hold the rendering tier. Tier 0 means no hardware
            // acceleration, so WPF is forced to software rendering.
            if (RenderCapability.Tier >> 16 == 0)
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            Log.Info($"launcher {Version} started ({string.Join(" ", Args)}), render tier {RenderCapability.Tier >> 16}");

            // Closing the main window does not end the process. Only Quit ends it.
            App A = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Marking UI exceptions handled keeps the launcher running after logging them.
            A.DispatcherUnhandledException += (_, E) => { Log.Error("ui", E.Exception); E.Handled = true; };
            // The window starts minimized only for an autostart with StartMinimized enabled.
            ListenForShow(new MainWindow(Args.Contains("--autostart") && Settings.Current.StartMinimized));
            return A.Run();
        }

        // Render the main window to a PNG and exit: UI check without showing or screenshotting
        // the user's desktop.
        static int Shot(string File, string Tab)
        {
            Settings.Current.Apply();
            App A = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // The window is placed far off-screen, not activated and not in the taskbar, so
            // nothing appears on the desktop.
            MainWindow W = new MainWindow(false) { WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false };
            W.Show();
            if (Tab != null && W.FindName(Tab + "Tab") is RadioButton Btn) Btn.IsChecked = true;
            // The capture waits 4 s after Show, giving layout and bindings time to settle.
            DispatcherTimer Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            Timer.Tick += (_, __) =>
            {
                Timer.Stop();
                FrameworkElement E = (FrameworkElement)W.Content;
                Rect Bounds = new Rect(0, 0, E.ActualWidth, E.ActualHeight);
                DrawingVisual Canvas = new DrawingVisual();
                using (DrawingContext Ctx = Canvas.RenderOpen())
                {
                    Ctx.DrawRectangle(W.Background, null, Bounds);      // window area behind the rounded corners
                    Ctx.DrawRectangle(new VisualBrush(E), null, Bounds);
                }
                // At 96 DPI, pixel size equals the element's layout size.
                RenderTargetBitmap Bmp = new RenderTargetBitmap((int)Bounds.Width, (int)Bounds.Height, 96, 96, PixelFormats.Pbgra32);
                Bmp.Render(Canvas);
                PngBitmapEncoder Png = new PngBitmapEncoder();
                Png.Frames.Add(BitmapFrame.Create(Bmp));
                using (FileStream Out = System.IO.File.Create(File)) Png.Save(Out);
                // With OnExplicitShutdown, Run would never return, so the process exits here with
                // 0.
                Environment.Exit(0);
            };
            Timer.Start();
            return A.Run();
        }

        // Build tool: --keygen <private.xml> | --publish <build> <out> <version> <private.xml> [notes.txt]
        // | --update <dir> [game id] [--verify]. Runs attached to the parent console, exits 0/1.
        static int RunCommand(string[] Args)
        {
            AttachConsole(-1);     // no-op when there is none (e.g. test runs capturing stdout)
            Settings.Current.Apply();

            try
            {
                switch (Args[0])
                {
                    case "--keygen":
                        Publisher.KeyGen(Args[1]);
                        break;

                    case "--publish":
                        Publisher.Run(Args[1], Args[2], Args[3], Args[4], Args.Length > 5 ? Args[5] : null);
                        break;

                    case "--update":
                        // The game id may appear anywhere in the arguments. Without a match, the
                        // first game is used.
                        GameDef G = Games.All.FirstOrDefault(Def => Args.Contains(Def.Id)) ?? Games.All[0];
                        Manifest R = Updater.FetchManifest(G.BaseUrl).GetAwaiter().GetResult();
                        Updater U = new Updater(Args[1], G.BaseUrl) { Status = Console.WriteLine };
                        // Only the final progress call prints. Shifting by 20 turns bytes into MB:
                        // 52428800 gives 50.
                        U.Progress = (D, T) => { if (D == T) Console.WriteLine($"downloaded {D >> 20} MB"); };
                        U.Update(R, Args.Contains("--verify"), CancellationToken.None).GetAwaiter().GetResult();
                        WindowsApps.Register(G, Args[1], U.Installed());
                        Console.WriteLine("up to date: " + U.UpToDate(R));
                        break;

                    default:
                        Console.WriteLine("usage: --keygen <private.xml> | --publish <build> <out> <version> <private.xml> [notes.txt] | --update <dir> [game id] [--verify]");
                        // Exit code 2 means unknown command. A missing argument throws and exits
                        // with 1 through the catch.
                        return 2;
                }
                return 0;
            }
            catch (Exception Ex) { Console.WriteLine("ERROR: " + Ex); return 1; }
        }

        // Removal from Windows (the apps entry carries --uninstall <gameId>): asks for
        // confirmation, then deletes the installed game and its Windows entry.
        static int UninstallFromWindows(string GameId)
        {
            GameDef G = Games.All.FirstOrDefault(Def => Def.Id == GameId);
            // Exit codes: 2 for an unknown game id, 1 when declined or failed, 0 when removed.
            if (G == null) return 2;
            string Dir = Settings.Current.InstallDir(G);
            if (MessageBox.Show(Loc.F("UninstallConfirm", G.Name, Dir), G.Name,
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                return 1;
            try
            {
                new Updater(Dir, G.BaseUrl).Uninstall();
                WindowsApps.Unregister(G);
                Log.Info(G.Id + ": uninstalled from Windows (" + Dir + ")");
                MessageBox.Show(Loc.F("Uninstalled", G.Name), G.Name);
                return 0;
            }
            catch (Exception Ex)
            {
                Log.Error(G.Id + " uninstall", Ex);
                MessageBox.Show(Ex.Message, G.Name);
                return 1;
            }
        }

        // Dev/test cleanup: offers to remove every installed game found at the configured folders;
        // the Windows entry goes even when the removal is declined or fails.
        static int UninstallGames()
        {
            foreach (GameDef G in Games.All)
            {
                string Dir = Settings.Current.InstallDir(G);
                // Nonzero means declined or failed, so the entry is removed here. A successful
                // uninstall already unregistered it.
                if (new Updater(Dir, G.BaseUrl).Installed() != null && UninstallFromWindows(G.Id) != 0)
                    WindowsApps.Unregister(G);
            }
            return 0;
        }

        // Another launcher instance only signals, then exits: the visible one raises its window.
        static void ListenForShow(MainWindow Window)
        {
            // Auto-reset: each Set wakes the listener once.
            EventWaitHandle Show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            // A background thread does not keep the process alive. BeginInvoke moves the window
            // call onto the UI thread.
            new Thread(() => { while (Show.WaitOne()) Window.Dispatcher.BeginInvoke(new Action(Window.ShowFromTray)); }) { IsBackground = true }.Start();
        }

        public static bool Quitting { get; private set; }

        public static void Quit()
        {
            // Set before Shutdown, so code running during shutdown already sees it true.
            Quitting = true;
            Log.Info("launcher quit");
            Current.Shutdown();
        }
    }
}
