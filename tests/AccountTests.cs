/*
 * Drives Account, Settings and Loc against the local server that Harness starts, checking sign-in,
 * session restore, sign-out, the profile dashboard, avatars, password change, saved settings and
 * the translation tables. Each test starts signed out with English texts, because the Harness
 * constructor signs out and resets the language. Most tests get a fresh account from Registered,
 * which registers with password1 and an email built from the name. Tests edit the server's shared
 * state (Users, Tokens, Avatars, Unreachable) directly and reset the Unreachable flag in finally
 * blocks so that later tests see a reachable server.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using ProtocolRiftStandIn;
using Xunit;

namespace ProtocolRiftLauncher.Tests
{
    // The Profile page and the AvatarButton, through Account.I as MainWindow calls it.
    public class AccountTests : Harness
    {
        /// <summary>
        /// The launcher's saved session under Home; it must appear after a sign-in or an adopted
        /// session and disappear after sign-out or a refused token.
        /// </summary>
        static readonly string SessionFile = Path.Combine(Home, "session.dat");

        [Fact]
        public async Task RegisterThenSignInKeepsTheServersSpelling()
        {
            string Name = await Registered();
            // Registration stores the current Account.TermsVersion and the email passed by
            // Registered on the server's user.
            Assert.Equal(Account.TermsVersion, Server.Users[Name].Terms);
            Assert.Equal(Name + "@mail.test", Server.Users[Name].Email);
            await Account.I.SignOut();
            // NewName only yields lower-case names, so signing in with the upper-cased form still
            // succeeds and Username comes back in the server's spelling rather than the typed one.
            Assert.Null(await Account.I.SignIn(Name.ToUpperInvariant(), "password1", false));
            Assert.True(Account.I.LoggedIn);
            Assert.Equal(Name, Account.I.Username);
            Assert.Equal(Name + "@mail.test", Account.I.Email);
        }

        [Fact]
        public async Task RefusedAndOfflineSignInsShowTheLaunchersTexts()
        {
            string Name = await Registered();
            await Account.I.SignOut();
            // SignIn returns null on success and a player-facing text otherwise; with true and an
            // email it registers instead, so a name that exists gives the taken text.
            Assert.Equal("Wrong username or password.", await Account.I.SignIn(Name, "not-it-at-all", false));
            Assert.Equal("This username is taken.", await Account.I.SignIn(Name, "password1", true, "x@y.z"));
            // Unreachable is shared by every test, so the finally turns it off even if the assert
            // fails.
            Server.Unreachable = true;
            try { Assert.Equal("The server cannot be reached.", await Account.I.SignIn(Name, "password1", false)); }
            finally { Server.Unreachable = false; }
            // None of the three failed attempts leaves a partial sign-in behind.
            Assert.True(Account.I.LoggedOut);
        }

        [Fact]
        public async Task RestoreAdoptsTheGamesSessionThenPrefersItsOwn()
        {
            // Both accounts and their t-<name> tokens are put straight on the server without
            // registering, so Restore can learn them only from the ini.
            string First = NewName(), Second = NewName();
            Server.Users[First] = new StandInUser { Name = First, Password = "password1" };
            Server.Users[Second] = new StandInUser { Name = Second, Password = "password1" };
            Server.Tokens["t-" + First] = Server.Users[First];
            Server.Tokens["t-" + Second] = Server.Users[Second];
            string Ini = Path.Combine(Home, "GameUserSettings.ini");
            try
            {
                // The [Other] section also holds a Token key; signing in as First shows Restore
                // reads only the ProtocolRift.Account section.
                File.WriteAllText(Ini, $"[Other]\nToken=nope\n[ProtocolRift.Account]\nUserName={First}\nToken=t-{First}\n");
                await Account.I.Restore();
                Assert.Equal(First, Account.I.Username);
                // Adopting the ini's session also writes the launcher's own session file.
                Assert.True(File.Exists(SessionFile));

                // The launcher's saved session wins over another one in the ini.
                File.WriteAllText(Ini, $"[ProtocolRift.Account]\nUserName={Second}\nToken=t-{Second}\n");
                await Account.I.Restore();
                // Still First, because session.dat holds First's token.
                Assert.Equal(First, Account.I.Username);

                // A token the server refuses leaves the player signed out.
                File.Delete(SessionFile);
                // With session.dat gone, Restore falls back to the ini, whose token is not in
                // Server.Tokens.
                File.WriteAllText(Ini, $"[ProtocolRift.Account]\nUserName={Second}\nToken=revoked\n");
                await Account.I.Restore();
                Assert.True(Account.I.LoggedOut);
                // A refused token also leaves no session file behind.
                Assert.False(File.Exists(SessionFile));
            }
            finally { File.Delete(Ini); }
        }

        [Fact]
        public async Task SignOutEndsTheSessionOnTheServer()
        {
            await Registered();
            // The token is kept before sign-out so it can be looked up on the server afterwards.
            string Token = Account.I.GameToken;
            Assert.True(File.Exists(SessionFile));
            await Account.I.SignOut();
            Assert.False(Server.Tokens.ContainsKey(Token));
            Assert.False(File.Exists(SessionFile));
            Assert.True(Account.I.LoggedOut);
        }

        [Fact]
        public async Task DashboardFollowsTheWalletAndTheLanguage()
        {
            StandInUser U = Server.Users[await Registered()];
            // Set on the server after registering; Refresh pulls them in. Worked: 250 of 1000 xp
            // gives LevelProgress 0.25, and 12345 coins show as 12,345 in English.
            U.Coins = 12345; U.Level = 7; U.XpInLevel = 250; U.XpForNext = 1000;
            U.Modes["ego"] = new StandInRating { Mmr = 1520, Played = 14, Rank = "Platinum_2" };
            U.Modes["combo"] = new StandInRating { Mmr = 1000, Played = 3, Rank = "Gold_1" };
            U.Modes["elite"] = new StandInRating { Mmr = 2400, Played = 30, Rank = "Rift" };
            Assert.True(await Account.I.Refresh());
            Assert.Equal("12,345", Account.I.Coins);
            Assert.Equal(7, Account.I.Level);
            Assert.Equal("250 / 1000 xp", Account.I.LevelText);
            Assert.Equal(0.25, Account.I.LevelProgress);
            // Ranks come in ego, combo, elite order: Platinum_2 shows as Platinum II, Rift as Rift
            // Master, and combo with 3 games played shows placement progress out of 10 with an
            // empty MMR.
            Assert.Equal(new[] { "EGO 1v1|Platinum II|1520 MMR", "COMBO 2v2|Placement 3 of 10 games|", "ELITE 3v3|Rift Master|2400 MMR" },
                Account.I.Ranks.Select(R => R.Mode + "|" + R.RankName + "|" + R.Mmr));
            // A rank still in placement has no icon.
            Assert.Null(Account.I.Ranks[1].Icon);

            Settings.Current.Language = "fr";
            // After Changed, the texts already held by Account are in French with no Refresh in
            // between.
            Loc.I.Changed();
            Assert.Equal("Platine II", Account.I.Ranks[0].RankName);
            Assert.Equal("Placement 3 sur 10 parties", Account.I.Ranks[1].RankName);
            // French digit grouping may use U+202F or U+00A0 depending on the runtime's culture
            // data; the Replace folds both into U+00A0.
            Assert.Equal("12\u00a0345", Account.I.Coins.Replace('\u202f', '\u00a0'));

            // XpForNext of 0 marks the top level: LevelText becomes the translated maximum-level
            // text and LevelProgress reads 1.0.
            U.XpForNext = 0;
            await Account.I.Refresh();
            Assert.Equal("Niveau maximum", Account.I.LevelText);
            Assert.Equal(1.0, Account.I.LevelProgress);
        }

        // The picker's rows come from the stand-in's catalogue. LoadAvatars fetches once a
        // process, so no other test calls it.
        [Fact]
        public async Task AvatarCatalogueFillsThePicker()
        {
            Server.Avatars.AddRange(new[] { "fox", "owl" });
            string Name = await Registered();
            Server.Users[Name].Avatar = "owl";
            await Account.I.Refresh();
            await Account.I.LoadAvatars();
            // Each row's Url is Server.Url plus /avatars/<id>.png, and Selected marks the user's
            // avatar, owl after the Refresh.
            Assert.Equal(new[] { "fox|" + Server.Url + "/avatars/fox.png|False", "owl|" + Server.Url + "/avatars/owl.png|True" },
                Account.I.Avatars.Select(A => A.Id + "|" + A.Url + "|" + A.Selected));
            Assert.Null(await Account.I.SetAvatar("fox"));
            // After SetAvatar, fox is marked and owl no longer is.
            Assert.Equal(new[] { true, false }, Account.I.Avatars.Select(A => A.Selected));
        }

        [Fact]
        public async Task AvatarPickAndPasswordChange()
        {
            string Name = await Registered();
            Assert.Null(await Account.I.SetAvatar("a3"));
            Assert.Equal("a3", Account.I.Avatar);
            // AvatarUrl is Account.AvatarBase plus the id plus .png.
            Assert.Equal(Account.AvatarBase + "a3.png", Account.I.AvatarUrl);
            // Null clears the avatar, and AvatarUrl with it.
            Assert.Null(await Account.I.SetAvatar(null));
            Assert.Null(Account.I.AvatarUrl);

            // A wrong current password is refused with a text; the new password is then checked by
            // a later sign-in.
            Assert.Equal("The current password is wrong.", await Account.I.ChangePassword("password0", "newpass12"));
            Assert.Null(await Account.I.ChangePassword("password1", "newpass12"));
            await Account.I.SignOut();
            Assert.Null(await Account.I.SignIn(Name, "newpass12", false));
        }

        [Fact]
        public void SettingsAreSavedAndKeepTheStartEntry()
        {
            const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Reads the launcher's value under the per-user Run key; K? gives null when the key
            // itself is missing.
            string StartEntry() { using (RegistryKey K = Registry.CurrentUser.OpenSubKey(Run)) return K?.GetValue("ProtocolRiftLauncher") as string; }
            var S = Settings.Current;
            S.DownloadLimitMBps = 20;
            S.WhenPlaying = OnGameLaunch.Keep;
            S.StartWithWindows = true;
            // Save writes settings.json under Home and adds or removes the Run entry to match
            // StartWithWindows.
            S.Save();
            var Read = Account.Parse<Settings>(File.ReadAllText(Path.Combine(Home, "settings.json")));
            // Notifications is not set here and is expected true; Language is en from the Harness
            // constructor.
            Assert.Equal((20, OnGameLaunch.Keep, true, "en"), (Read.DownloadLimitMBps, Read.WhenPlaying, Read.Notifications, Read.Language));
            // The entry is the quoted executable path followed by --autostart.
            Assert.EndsWith("\" --autostart", StartEntry());

            S.StartWithWindows = false;
            S.Save();
            // Turning the option off and saving removes the value.
            Assert.Null(StartEntry());
        }

        [Fact]
        public void EveryTextInTheSourcesExistsInBothLanguages()
        {
            // Src is reached by climbing four folders up from the test binaries' folder.
            string Src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src");
            // Collects capitalised string literals inside Loc.T(...) and Loc.F(...) calls,
            // skipping those followed by + (keys built by joining), the [Key] bindings to Loc.I in
            // MainWindow.xaml, RankBronze to RankDiamond, which are built at run time, and the
            // names of GameSession's private nested enum Next.
            var Keys = Directory.GetFiles(Src, "*.cs")
                .SelectMany(F => Regex.Matches(File.ReadAllText(F), @"Loc\.[TF]\(([^)]*)\)").Cast<Match>())
                .SelectMany(M => Regex.Matches(M.Groups[1].Value, "\"([A-Z][A-Za-z]+)\"(?!\\s*\\+)").Cast<Match>().Select(K => K.Groups[1].Value))
                .Concat(Regex.Matches(File.ReadAllText(Path.Combine(Src, "MainWindow.xaml")), @"\[(\w+)\], Source=\{x:Static local:Loc.I\}").Cast<Match>().Select(M => M.Groups[1].Value))
                .Concat(new[] { "Bronze", "Silver", "Gold", "Platinum", "Diamond" }.Select(T => "Rank" + T))
                .Concat(Enum.GetNames(typeof(GameSession).GetNestedType("Next", System.Reflection.BindingFlags.NonPublic)))
                .Distinct().ToList();
            // The floor makes the test fail if the patterns stop matching, which would otherwise
            // let the next assert pass on an empty list.
            Assert.True(Keys.Count > 100);
            // Comparing with an empty array makes a failure list every key missing from En or Fr.
            Assert.Equal(new string[0], Keys.Where(K => !Loc.En.ContainsKey(K) || !Loc.Fr.ContainsKey(K)).ToArray());
            // Both tables must also hold exactly the same keys, so no text exists in only one
            // language.
            Assert.Equal(Loc.En.Keys.OrderBy(K => K), Loc.Fr.Keys.OrderBy(K => K));
        }
    }
}
