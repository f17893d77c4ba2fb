/*
 * Exercises GameSession against the server's files and API, along with Support.I and News.I,
 * checking the texts and notifications the Home and Help pages show. Each test gets its own
 * GameSession for the first game, with its folder set to a fresh path under Home, and collects its
 * Notify texts in Notes. The constructor sets Updater.PublicKey to the key from UpdaterTests, so
 * manifests published by UpdaterTests.Publish pass the check. Installed publishes 1.0 and runs a
 * full install; the tests that need an installed game start from it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using ProtocolRiftStandIn;
using Xunit;

namespace ProtocolRiftLauncher.Tests
{
    // The Home and Help pages, through GameSession, Support.I and News.I as MainWindow calls them.
    public class HomeTests : Harness
    {
        readonly GameSession Session = new GameSession(Games.All[0]);
        readonly List<string> Notes = new List<string>();

        public HomeTests()
        {
            Updater.PublicKey = UpdaterTests.PublicKey;
            // Folders is keyed by game id; a new folder per test keeps an earlier install from
            // making the game look installed.
            Settings.Current.Folders[Session.Game.Id] = Path.Combine(Home, "home-" + NewName());
            Session.Notify += Notes.Add;
        }

        async Task Installed()
        {
            UpdaterTests.Publish("1.0");
            await Session.Check();
            // Before the install, the action is Install and the status names the version on offer.
            Assert.Equal(("Install", "Not installed · version 1.0 available"), (Session.ActionText, Session.StatusText));
            var Seen = new List<double>();
            // Progress values are recorded to check that at least one partial value is reported
            // and the last is exactly 1.0.
            Session.PropertyChanged += (_, E) => { if (E.PropertyName == "Progress") Seen.Add(Session.Progress); };
            await Session.Run(false);
            Assert.Equal(1.0, Seen.Last());
            Assert.Contains(Seen, P => P > 0 && P < 1);
            // IsBusy is false again once Run completes.
            Assert.False(Session.IsBusy);
        }

        [Fact]
        public async Task InstallThenPlayThenUpdate()
        {
            await Installed();
            Assert.Equal("game 1", File.ReadAllText(Path.Combine(Session.Folder, "Protocol_FPS.exe")));
            Assert.Equal(("Play", "Ready to play · version 1.0"), (Session.ActionText, Session.StatusText));
            // The install registers the game under the per-user Uninstall key, with the session
            // folder as InstallLocation.
            using (RegistryKey K = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProtocolRift." + Session.Game.Id))
                Assert.Equal(Session.Folder, K.GetValue("InstallLocation"));
            // The finished install gives exactly one ready notification.
            Assert.Equal(new[] { "Protocol Rift 1.0 is ready to play" }, Notes);

            UpdaterTests.Publish("1.1", "game 2");
            await Session.Check();
            // Check runs twice, yet Notes gains a single 1.1 notice, so each new version is
            // announced once.
            await Session.Check();
            Assert.Equal(("Update", "Update available: 1.0 → 1.1"), (Session.ActionText, Session.StatusText));
            Assert.Equal(new[] { "Protocol Rift 1.0 is ready to play", "Protocol Rift 1.1 is available" }, Notes);
        }

        [Fact]
        public async Task PlayHandsTheTokenToTheGameAndWaitsForItsExit()
        {
            await Registered();
            string Exe = Path.Combine(Session.Folder, "Protocol_FPS.exe");
            Directory.CreateDirectory(Session.Folder);
            // A script stands in for the game: it records its arguments, then runs a moment.
            File.WriteAllText(Exe, "#!/bin/sh\necho \"$@\" > handed.txt\nsleep 1\n");
            // chmod makes the script executable so Process can start it; the test thus needs a
            // host with sh and chmod.
            System.Diagnostics.Process.Start("chmod", "+x " + Exe).WaitForExit();
            var Events = new List<string>();
            Session.GameStarted += S => Events.Add("started " + S.IsPlaying);
            Session.GameExited += S => Events.Add("exited " + S.IsPlaying);
            Task Playing = Session.Play();
            // Play raises GameStarted before its task completes, so the event is recorded and Idle
            // is false while the game still runs.
            Assert.Equal(new[] { "started True" }, Events);
            Assert.False(Session.Idle);
            await Playing;
            // GameExited fires after the process ends, with IsPlaying already false.
            Assert.Equal(new[] { "started True", "exited False" }, Events);
            // The game gets GameToken as one -token= argument; handed.txt lands in Session.Folder,
            // so the game runs with the install folder as its working directory.
            Assert.Equal("-token=" + Account.I.GameToken, File.ReadAllText(Path.Combine(Session.Folder, "handed.txt")).Trim());
        }

        [Fact]
        public async Task AnInstalledGameStaysPlayableOffline()
        {
            await Installed();
            Server.Unreachable = true;
            try { await Session.Check(); }
            finally { Server.Unreachable = false; }
            // With the server unreachable, Check keeps Play available and reports the installed
            // version as offline.
            Assert.Equal(("Play", "Offline · version 1.0 installed"), (Session.ActionText, Session.StatusText));
        }

        [Fact]
        public async Task ServerStatusOkAndUnreachable()
        {
            await Support.I.RefreshStatus();
            // Each status text comes with a hex colour string for its brush.
            Assert.Equal(("Servers online", "#3AE8FF"), (Support.I.StatusText, Support.I.StatusBrush));
            Server.Unreachable = true;
            try { await Support.I.RefreshStatus(); }
            finally { Server.Unreachable = false; }
            Assert.Equal(("Servers unreachable", "#FF4D6A"), (Support.I.StatusText, Support.I.StatusBrush));
        }

        [Fact]
        public async Task AReportCarriesTheDiagnosticAndGetsATicket()
        {
            await Installed();
            string Diagnostic = Support.Diagnostic(new[] { Session });
            Assert.Contains("launcher 1.1.9", Diagnostic);
            // The diagnostic holds the launcher version from App.Version and each session's folder
            // with its installed version.
            Assert.Contains(Session.Folder + ", installed 1.0", Diagnostic);
            // Send returns an error text or null together with a ticket, and the ticket finds the
            // stored report on the server.
            var (Error, Ticket) = await Support.I.Send("bug", "it crashed", Diagnostic);
            Assert.Null(Error);
            StandInReport R = Server.Reports.Single(O => O.Ticket == Ticket);
            Assert.Equal(("bug", "it crashed", Diagnostic), (R.Category, R.Text, R.Diagnostic));
            await Support.I.Send("other", "2", null);
            await Support.I.Send("other", "3", null);
            // The fourth report in a row is refused with the too-many-requests text and a null
            // ticket.
            Assert.Equal(("Too many requests, try again in a moment.", null), await Support.I.Send("other", "4", null));
        }

        [Fact]
        public async Task NewsAreListedAndKeptWhenTheServerFails()
        {
            Server.News.Add(new StandInNews { Title = "Season 2", Date = "2026-12-01", Link = "https://example.test/s2" });
            await News.I.Refresh();
            // Each item keeps the title, date and link the server sent.
            Assert.Equal(new[] { "Season 2|2026-12-01|https://example.test/s2" }, News.I.Items.Select(N => N.Title + "|" + N.Date + "|" + N.Link));
            Server.Unreachable = true;
            try { await News.I.Refresh(); }
            finally { Server.Unreachable = false; }
            // A failed refresh keeps the previous list instead of clearing it.
            Assert.Equal("Season 2", News.I.Items.Single().Title);
        }
    }
}
