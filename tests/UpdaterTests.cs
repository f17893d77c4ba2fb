/*
 * Exercises Publisher and Updater end to end: Publish builds a small game folder (executable text,
 * a 300000-byte pak and an optional readme), signs a manifest with a private key and writes
 * everything to the server's files folder for the first game, and Updater fetches that manifest
 * over HTTP and brings an install folder in line with it. The key pair is made once through
 * Publisher.KeyGen, and the constructor gives Updater its public half, which HomeTests also uses.
 * Each test installs into a fresh folder from NewDir, while the published folder is shared and
 * replaced by every Publish. Update returns the files the Status callback reported downloading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace ProtocolRiftLauncher.Tests
{
    // Publishing and updating, through Publisher and Updater as Program.cs's commands call them.
    public class UpdaterTests : Harness
    {
        static readonly string PrivateKey = Path.Combine(Home, "private.xml");
        /// <summary>
        /// Static fields initialise in declaration order, so PrivateKey holds its path before
        /// KeyGen runs once per process.
        /// </summary>
        internal static readonly string PublicKey = KeyGen(PrivateKey);
        static GameDef Game => Games.All[0];
        static string Cdn => Path.Combine(Home, "cdn", Game.Id);
        /// <summary>
        /// A fixed 300000-byte payload, compared byte for byte after each install.
        /// </summary>
        static readonly byte[] Pak = Enumerable.Range(0, 300000).Select(I => (byte)(I * 7)).ToArray();

        public UpdaterTests() => Updater.PublicKey = PublicKey;

        // --keygen: the private key goes to the file, the public key to the console.
        static string KeyGen(string File)
        {
            TextWriter Console0 = Console.Out;
            var Out = new StringWriter();
            Console.SetOut(Out);
            // KeyGen prints the public key, so the console is captured; the finally restores it
            // even if KeyGen throws.
            try { Publisher.KeyGen(File); } finally { Console.SetOut(Console0); }
            return Out.ToString().Trim();
        }

        internal static void Publish(string Version, string Exe = "game 1", bool WithReadme = true, string Key = null)
        {
            // A new build folder each time keeps files of an earlier publish out.
            string Build = Path.Combine(Home, "build-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Build, "Content", "Paks"));
            File.WriteAllText(Path.Combine(Build, Game.Exe), Exe);
            File.WriteAllBytes(Path.Combine(Build, "Content", "Paks", "data.pak"), Pak);
            if (WithReadme) File.WriteAllText(Path.Combine(Build, "Content", "readme.txt"), "read me");
            File.WriteAllText(Path.Combine(Home, "notes.txt"), "notes of " + Version);
            // The published folder is cleared first so it holds only this version's manifest and
            // files.
            if (Directory.Exists(Cdn)) Directory.Delete(Cdn, true);
            Publisher.Run(Build, Cdn, Version, Key ?? PrivateKey, Path.Combine(Home, "notes.txt"));
        }

        static string NewDir() => Path.Combine(Home, "install-" + Guid.NewGuid().ToString("N"));

        static async Task<List<string>> Update(string Dir, bool Verify = false, CancellationToken Cancel = default)
        {
            var Downloads = new List<string>();
            // Status texts starting with "Downloading " have that 12-character prefix cut off,
            // leaving the relative path.
            var U = new Updater(Dir, Game.BaseUrl) { Status = S => { if (S.StartsWith("Downloading ")) Downloads.Add(S.Substring(12)); } };
            await U.Update(await Updater.FetchManifest(Game.BaseUrl), Verify, Cancel);
            return Downloads;
        }

        [Fact]
        public async Task PublishThenUpdateAnEmptyFolder()
        {
            Publish("1.0");
            Assert.Equal("notes of 1.0", File.ReadAllText(Path.Combine(Cdn, "notes.txt")));
            string Dir = NewDir();
            Manifest M = await Updater.FetchManifest(Game.BaseUrl);
            var Calls = new List<(long, long)>();
            var U = new Updater(Dir, Game.BaseUrl) { Progress = (D, T) => Calls.Add((D, T)) };
            await U.Update(M, false, CancellationToken.None);
            // Registers the game under the Uninstall key with the version Installed reports.
            WindowsApps.Register(Game, Dir, U.Installed());

            Assert.Equal(Pak, File.ReadAllBytes(Path.Combine(Dir, "Content", "Paks", "data.pak")));
            Assert.Equal("read me", File.ReadAllText(Path.Combine(Dir, "Content", "readme.txt")));
            Assert.Equal("game 1", File.ReadAllText(Path.Combine(Dir, Game.Exe)));
            Assert.True(U.UpToDate(M));
            // Total bytes are the pak plus "read me" (7) plus "game 1" (6), so progress counts
            // file sizes; the last call has done equal to total.
            Assert.Equal(Pak.Length + 7 + 6, Calls.Last().Item2);
            Assert.Equal(Calls.Last().Item1, Calls.Last().Item2);
            using (RegistryKey K = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProtocolRift." + Game.Id))
            {
                Assert.Equal(("Protocol Rift", "1.0", Dir), (K.GetValue("DisplayName"), K.GetValue("DisplayVersion"), K.GetValue("InstallLocation")));
                // The uninstall command is the quoted launcher path followed by --uninstall and
                // the game id.
                Assert.EndsWith("\" --uninstall " + Game.Id, (string)K.GetValue("UninstallString"));
            }
        }

        [Fact]
        public async Task ANewVersionDownloadsOnlyWhatChanged()
        {
            string Dir = NewDir();
            Publish("1.0");
            await Update(Dir);
            Publish("1.1", "game 2", WithReadme: false);
            Assert.False(new Updater(Dir, Game.BaseUrl).UpToDate(await Updater.FetchManifest(Game.BaseUrl)));
            // Only the changed executable downloads; the pak, whose content is the same, is kept.
            Assert.Equal(new[] { Game.Exe }, await Update(Dir));
            Assert.Equal("game 2", File.ReadAllText(Path.Combine(Dir, Game.Exe)));
            // A file left out of the new manifest is deleted from the install.
            Assert.False(File.Exists(Path.Combine(Dir, "Content", "readme.txt")));
            Assert.Equal("1.1", new Updater(Dir, Game.BaseUrl).Installed());
        }

        [Fact]
        public async Task OnlyVerifyRepairsAFileCorruptedInPlace()
        {
            string Dir = NewDir(), Readme = Path.Combine(Dir, "Content", "readme.txt");
            Publish("1.0");
            await Update(Dir);
            File.WriteAllText(Readme, "READ ME");
            // A plain update does not notice a file changed in place and downloads nothing.
            Assert.Empty(await Update(Dir));
            Assert.Equal("READ ME", File.ReadAllText(Readme));
            // Verify finds and re-downloads only the readme, named by its forward-slash relative
            // path.
            Assert.Equal(new[] { "Content/readme.txt" }, await Update(Dir, Verify: true));
            Assert.Equal("read me", File.ReadAllText(Readme));
        }

        [Fact]
        public async Task AManifestNotSignedByTheLaunchersKeyIsRefused()
        {
            string Other = Path.Combine(Home, "other.xml");
            KeyGen(Other);
            Publish("6.6", Key: Other);
            // A manifest signed by another key is refused with InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater.FetchManifest(Game.BaseUrl));
            Publish("1.0");
            string Json = Path.Combine(Cdn, "manifest.json");
            File.WriteAllText(Json, File.ReadAllText(Json).Replace("1.0", "1.9"));
            // Editing the version in a properly signed manifest fails the same way.
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater.FetchManifest(Game.BaseUrl));
        }

        [Fact]
        public async Task UninstallLeavesThePlayersOwnFiles()
        {
            string Dir = NewDir();
            Publish("1.0");
            await Update(Dir);
            WindowsApps.Register(Game, Dir, "1.0");
            Directory.CreateDirectory(Path.Combine(Dir, "Saved"));
            File.WriteAllText(Path.Combine(Dir, "Saved", "player.cfg"), "mine");
            new Updater(Dir, Game.BaseUrl).Uninstall();
            WindowsApps.Unregister(Game);
            // Only the player's Saved/player.cfg remains as a file; installed files and the
            // Content folder are gone.
            Assert.Equal(new[] { Path.Combine(Dir, "Saved", "player.cfg") }, Directory.GetFileSystemEntries(Dir, "*", SearchOption.AllDirectories).Where(F => File.Exists(F)));
            Assert.False(Directory.Exists(Path.Combine(Dir, "Content")));
            // Unregister removes the Uninstall key.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProtocolRift." + Game.Id));
        }

        [Fact]
        public async Task ACancelledUpdateIsCompletedByTheNextOne()
        {
            string Dir = NewDir();
            Publish("1.0");
            var Cancel = new CancellationTokenSource();
            // Cancels as soon as any bytes are reported, stopping the update partway.
            var U = new Updater(Dir, Game.BaseUrl) { Progress = (D, T) => { if (D > 0) Cancel.Cancel(); } };
            Manifest M = await Updater.FetchManifest(Game.BaseUrl);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => U.Update(M, false, Cancel.Token));
            // A cancelled update records no installed version.
            Assert.Null(U.Installed());
            await Update(Dir);
            // A second Updater completed the install, and U now reports 1.0, so Installed reads
            // the folder rather than the instance.
            Assert.Equal("1.0", U.Installed());
            Assert.Equal(Pak, File.ReadAllBytes(Path.Combine(Dir, "Content", "Paks", "data.pak")));
        }
    }
}
