/*
 * Tracks one game for the UI, from deciding what it needs next to updating it and running it.
 * Check compares the installed version from an Updater with the published manifest and picks the
 * next action. DoAction sends that action to Play, to ChooseFolder and then Run, or to cancelling.
 * Run drives an Updater with progress callbacks and then calls Check again. State, IsBusy and
 * IsPlaying together decide CanAct and ActionText, and every change reaches bindings through
 * PropertyChanged. Cancel holds the current Run's token source, which CancelUpdate uses to stop
 * it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace ProtocolRiftLauncher
{
    // One game on the Home page and in Settings: what it needs next (install, update, play), the
    // update in progress and the running game. WPF and Windows Forms appear only in the methods
    // that take the window.
    class GameSession : INotifyPropertyChanged
    {
        /// <summary>
        /// Checking is the starting value, and CanAct stays false during it unless an update is
        /// busy; Check replaces it with Install, Update or Play.
        /// </summary>
        enum Next { Checking, Install, Update, Play }

        public GameDef Game { get; }
        public event Action<GameSession> GameStarted, GameExited;
        public event Action<string> Notify;
        public event PropertyChangedEventHandler PropertyChanged;

        Next State = Next.Checking;
        string Announced;                    // the version whose update was already notified
        /// <summary>
        /// Each Run creates a new source here; CancelUpdate does nothing while it is still null.
        /// </summary>
        CancellationTokenSource Cancel;

        public string StatusText { get; private set; } = "";
        public double Progress { get; private set; }      // 0 to 1
        public bool IsBusy { get; private set; }
        public bool IsPlaying { get; private set; }
        /// <summary>
        /// Run and Uninstall return without doing anything unless the session is Idle.
        /// </summary>
        public bool Idle => !IsBusy && !IsPlaying;
        // While busy the action cancels the update.
        public bool CanAct => IsBusy || !IsPlaying && State != Next.Checking;
        /// <summary>
        /// Busy gives the Cancel text and playing gives Playing; otherwise the state's name is the
        /// key itself, so Checking, Install, Update and Play must exist in Loc's tables.
        /// </summary>
        public string ActionText => Loc.T(IsBusy ? "Cancel" : IsPlaying ? "Playing" : State.ToString());
        /// <summary>
        /// Read from the settings on every access, so a folder chosen in ChooseFolder applies to
        /// the next Check or Run without being stored here.
        /// </summary>
        public string Folder => Settings.Current.InstallDir(Game);

        public GameSession(GameDef Game)
        {
            this.Game = Game;
            // A language switch raises only ActionText, because StatusText was formatted when it
            // was set and keeps the old language until the next Set.
            Loc.I.PropertyChanged += (_, __) => Raise(nameof(ActionText));
        }

        void Raise(params string[] Names)
        {
            foreach (string N in Names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(N));
        }

        /// <summary>
        /// Changes the next action and the status together and raises the three properties that
        /// depend on State; IsBusy and IsPlaying are left unchanged.
        /// </summary>
        void Set(Next To, string Status)
        {
            State = To;
            StatusText = Status;
            Raise(nameof(StatusText), nameof(ActionText), nameof(CanAct));
        }

        // Compares the published version with the installed one.
        public async Task Check()
        {
            var U = new Updater(Folder, Game.BaseUrl);
            // A null Have means nothing is installed, and every branch below then offers Install.
            string Have = U.Installed();
            try
            {
                Manifest M = await Updater.FetchManifest(Game.BaseUrl);
                if (Have == null) Set(Next.Install, Loc.F("StatusNotInstalled", M.Version));
                else if (U.UpToDate(M)) Set(Next.Play, Loc.F("StatusReady", Have));
                else
                {
                    Set(Next.Update, Loc.F("StatusUpdate", Have, M.Version));
                    // Announced makes the notification fire once per published version: later
                    // checks of the same version only refresh the status, and a newer version
                    // notifies again.
                    if (Announced != M.Version) Notify?.Invoke(Loc.F("UpdateAvailable", Game.Name, M.Version));
                    Announced = M.Version;
                }
            }
            catch (Exception Ex)
            {
                // Unreachable: an installed game can still be played.
                Log.Error(Game.Id + " check", Ex);
                // With nothing installed, the action stays Install and shows the offline error.
                // With a version installed, it falls back to Play and says that version is
                // offline.
                Set(Have == null ? Next.Install : Next.Play, Have == null ? Loc.T("ErrOffline") : Loc.F("StatusOffline", Have));
            }
        }

        public async Task DoAction(Window Owner)
        {
            // While busy the button reads Cancel, so the same action stops the running update.
            if (IsBusy) { CancelUpdate(); return; }
            if (State == Next.Play) { await Play(); return; }
            // A first install asks for the parent folder, and dismissing the dialog stops before
            // anything downloads; an update reuses Folder without asking.
            if (State == Next.Install && !ChooseFolder(Owner, true)) return;
            await Run(false);
        }

        // Installs, updates or (with Verify) repairs the game. Errors end in the status and the log.
        public async Task Run(bool Verify)
        {
            // Not Idle means an update is running or the game is playing; returning here also
            // keeps a running Update's Cancel from being replaced.
            if (!Idle) return;
            Cancel = new CancellationTokenSource();
            IsBusy = true;
            Progress = 0;
            Raise(nameof(IsBusy), nameof(Progress), nameof(ActionText), nameof(CanAct));
            // Progress is Done/Total, so 30 of 120 gives 0.25; a Total of zero is shown as
            // complete (1).
            var U = new Updater(Folder, Game.BaseUrl)
            {
                Status = S => { StatusText = S; Raise(nameof(StatusText)); },
                Progress = (Done, Total) => { Progress = Total > 0 ? (double)Done / Total : 1; Raise(nameof(Progress)); },
            };
            // The error is held until after the Check below, because Check overwrites StatusText.
            string Error = null;
            try
            {
                Manifest M = await Updater.FetchManifest(Game.BaseUrl);
                await U.Update(M, Verify, Cancel.Token);
                // Registration happens only after Update returns without throwing.
                WindowsApps.Register(Game, Folder, M.Version);
                Log.Info($"{Game.Id}: {M.Version} installed in {Folder}");
                Notify?.Invoke(Loc.F("UpdateDone", Game.Name, M.Version));
            }
            catch (OperationCanceledException) { Error = Loc.T("StatusCancelled"); }
            catch (Exception Ex) { Log.Error(Game.Id + " update", Ex); Error = Loc.F("StatusFailed", Ex.Message); }
            IsBusy = false;
            Raise(nameof(IsBusy), nameof(ActionText), nameof(CanAct));
            // Check reads the installed version again, so after a cancelled or failed update the
            // action matches what is on disk.
            await Check();
            // The error replaces Check's status text, and the State that Check chose stays.
            if (Error != null) { StatusText = Error; Raise(nameof(StatusText)); }
        }

        public void CancelUpdate() => Cancel?.Cancel();

        // Starts the game with the account's token and waits for it to exit without blocking.
        internal async Task Play()
        {
            Process P;
            try
            {
                // The token argument is added only when the account has one. Starting in Folder
                // resolves the game's relative paths against its install folder.
                P = Process.Start(new ProcessStartInfo(Path.Combine(Folder, Game.Exe),
                    Account.I.GameToken == null ? "" : "-token=" + Account.I.GameToken) { WorkingDirectory = Folder, UseShellExecute = false });
            }
            catch (Exception Ex)
            {
                // A failed start leaves IsPlaying false and State unchanged, so Play stays on
                // offer.
                Log.Error(Game.Id + " launch", Ex);
                StatusText = Loc.F("StatusLaunchFailed", Ex.Message);
                Raise(nameof(StatusText));
                return;
            }
            Log.Info(Game.Id + ": started");
            IsPlaying = true;
            Raise(nameof(IsPlaying), nameof(ActionText), nameof(CanAct));
            GameStarted?.Invoke(this);
            while (!P.HasExited) await Task.Delay(500);
            // Reached once the 500 ms HasExited loop sees the process gone, which keeps the
            // caller's thread free while the game runs; ExitCode is read only after that.
            Log.Info(Game.Id + ": exited with " + P.ExitCode);
            IsPlaying = false;
            Raise(nameof(IsPlaying), nameof(ActionText), nameof(CanAct));
            GameExited?.Invoke(this);
        }

        // Installing puts the game in a folder named after it inside the chosen one.
        public bool ChooseFolder(Window Owner, bool Installing)
        {
            using (var Dialog = new Forms.FolderBrowserDialog { Description = Loc.T("ChooseFolder"), SelectedPath = Folder })
            {
                // NativeWindow wraps the WPF window's handle so the Windows Forms dialog can take
                // it as owner.
                var Handle = new Forms.NativeWindow();
                Handle.AssignHandle(new WindowInteropHelper(Owner).Handle);
                if (Dialog.ShowDialog(Handle) != Forms.DialogResult.OK) return false;
                // When installing, a chosen folder C is stored as C\Protocol Rift, using the
                // game's Name; otherwise the chosen folder itself is stored.
                Settings.Current.Folders[Game.Id] = Installing ? Path.Combine(Dialog.SelectedPath, Game.Name) : Dialog.SelectedPath;
            }
            // Save also rewrites the Windows start entry.
            Settings.Current.Save();
            Raise(nameof(Folder));
            return true;
        }

        public async Task Uninstall(Window Owner)
        {
            // When busy or playing, this returns without asking; otherwise only Yes continues.
            if (!Idle || MessageBox.Show(Owner, Loc.F("UninstallConfirm", Game.Name, Folder), Game.Name,
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                return;
            try
            {
                // If removing the files throws, Unregister is skipped and the error is logged and
                // shown.
                new Updater(Folder, Game.BaseUrl).Uninstall();
                WindowsApps.Unregister(Game);
                Log.Info(Game.Id + ": uninstalled (" + Folder + ")");
            }
            catch (Exception Ex)
            {
                Log.Error(Game.Id + " uninstall", Ex);
                MessageBox.Show(Owner, Ex.Message, Game.Name);
            }
            // Check runs even after a failure, so the action matches what remains on disk.
            await Check();
        }

        public void OpenFolder() => Process.Start("explorer.exe", Folder);

        /// <summary>
        /// notes.txt sits next to the manifest; the concatenation relies on BaseUrl ending with a
        /// slash, as the game definitions do.
        /// </summary>
        public void OpenPatchNotes() => Process.Start(Game.BaseUrl + "notes.txt");
    }
}
