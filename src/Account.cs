/*
 * Signs the player in against the web API, keeps the bearer token and turns wallet replies into
 * formatted dashboard properties that the UI reads through PropertyChanged. On startup, Restore
 * takes a session from the DPAPI-protected session file, or else from the game's
 * GameUserSettings.ini. Refresh then checks that session against /wallet, and a 401 or 403 clears
 * everything through Forget. SignIn, SetAvatar and ChangePassword build their JSON bodies by hand
 * with Quote, send them through Call, and turn failures into localised text with ErrorText. The
 * last wallet reply is kept in Last, so Fill can rebuild the texts when the language changes or
 * the avatar catalogue arrives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ProtocolRiftLauncher
{
    // The same account the game logs in with. The launcher signs in against the website API,
    // keeps the bearer token and shows coins / level / ranks in the home dashboard.

    [DataContract]
    class Rating
    {
        /// <summary>
        /// Fill shows Mmr only when Rank is non-null; while placing, Played feeds the placement
        /// text, capped at 10.
        /// </summary>
        [DataMember(Name = "mmr")]    public int    Mmr;
        [DataMember(Name = "played")] public int    Played;
        [DataMember(Name = "rank")]   public string Rank;  // null below the ten placement games
    }

    /// <summary>
    /// Level data for the level bar: Fill divides XpInLevel by XpForNext, so 450 of 1000 gives a
    /// progress of 0.45.
    /// </summary>
    [DataContract]
    class Profile
    {
        [DataMember(Name = "level")]    public int    Level;
        [DataMember(Name = "xpInLevel")] public int   XpInLevel;  // xp above this level's threshold
        [DataMember(Name = "xpForNext")] public int   XpForNext;  // 0 once max level is reached
        [DataMember(Name = "mmr")]      public Dictionary<string, Rating> Mmr;  // per mode id
    }

    /// <summary>
    /// Body of both GET /wallet and POST /profile/avatar; Fill treats an empty Avatar string the
    /// same as no avatar.
    /// </summary>
    [DataContract]
    class WalletReply
    {
        [DataMember(Name = "coins")]   public int      Coins;
        [DataMember(Name = "profile")] public Profile  Profile;
        [DataMember(Name = "avatar")]  public string   Avatar;
        [DataMember(Name = "email")]   public string   Email;
    }

    /// <summary>
    /// ErrorText also uses this type to read the error field from any failing reply, not only from
    /// login replies.
    /// </summary>
    [DataContract]
    class LoginReply
    {
        [DataMember(Name = "token")]    public string Token;
        [DataMember(Name = "username")] public string Username;
        [DataMember(Name = "error")]    public string Error;
    }

    /// <summary>
    /// Display-only strings built by Fill, one row per mode in the profile's mmr map; Mmr stays
    /// empty while placing.
    /// </summary>
    public class RankRow
    {
        public string Mode     { get; set; }   // "1v1"
        public string RankName { get; set; }   // "Platinum II", or placement progress
        public string Icon     { get; set; }   // rank badge url, null while placing
        public string Mmr      { get; set; }
    }

    // One avatar of the picker: the portrait URL and whether it is the account's pick.
    public class AvatarChoice
    {
        public string Id       { get; set; }
        public string Url      { get; set; }
        public bool   Selected { get; set; }
    }

    /// <summary>
    /// One shared instance, I; the constructor is private, so every part of the launcher sees the
    /// same session and dashboard state.
    /// </summary>
    public class Account : INotifyPropertyChanged
    {
        public static readonly Account I = new Account();

        /// <summary>
        /// Call appends paths such as "/wallet" directly to this base, so the base must not end
        /// with a slash.
        /// </summary>
        internal static readonly string Api =
            Environment.GetEnvironmentVariable("PROTOCOLRIFT_API") ?? "https://api.game-site.example";
        /// <summary>
        /// PROTOCOLRIFT_SITE overrides the website that serves the avatar catalogue, the avatar
        /// pictures and the rank badges.
        /// </summary>
        static readonly string Site = Environment.GetEnvironmentVariable("PROTOCOLRIFT_SITE") ?? "https://game-site.example";
        static readonly string RankIcons = Site + "/ranks/";
        internal static readonly string AvatarBase = Site + "/avatars/";
        /// <summary>
        /// One client for all requests; the 10 second timeout makes a stalled call throw, and the
        /// callers catch that and treat it as offline.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // DPAPI blob in the launcher home folder, alongside the game's own config.
        static readonly string SessionFile = Path.Combine(App.Home, "session.dat");
        /// <summary>
        /// When PROTOCOLRIFT_HOME is set, the game's ini is looked for inside that home instead of
        /// the game's LocalApplicationData config, so FromGame then reads nothing from the
        /// installed game.
        /// </summary>
        static readonly string GameSettings = Environment.GetEnvironmentVariable("PROTOCOLRIFT_HOME") != null
            ? Path.Combine(App.Home, "GameUserSettings.ini")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Protocol_FPS\\Saved\\Config\\Windows\\GameUserSettings.ini");

        /// <summary>
        /// A null Token means signed out; LoggedIn and LoggedOut derive from it, and Call sends it
        /// as the Bearer header.
        /// </summary>
        string Token;
        public string Username { get; private set; }
        public string Email { get; private set; }
        public bool   LoggedIn  => Token != null;
        public bool   LoggedOut => Token == null;
        /// <summary>
        /// Keeps the first two characters in upper case, e.g. "bob" gives "BO" and "a" gives "A"; a
        /// null or empty name gives "?".
        /// </summary>
        public string Initials => String.IsNullOrEmpty(Username) ? "?" : Username.Substring(0, Math.Min(2, Username.Length)).ToUpperInvariant();

        public int    Level  { get; private set; }
        public double LevelProgress { get; private set; }
        public string LevelText { get; private set; } = "";
        public string Coins { get; private set; } = "";
        public List<RankRow> Ranks { get; private set; } = new List<RankRow>();
        public string Avatar { get; private set; }                       // chosen avatar id
        public string AvatarUrl => Avatar == null ? null : $"{AvatarBase}{Avatar}.png";
        public List<AvatarChoice> Avatars { get; private set; } = new List<AvatarChoice>();
        /// <summary>
        /// Stays empty until LoadAvatars succeeds; Fill builds Avatars only from this list, so the
        /// picker is empty before then.
        /// </summary>
        List<string> AvatarIds = new List<string>();                      // the catalogue, from list.json

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The refill runs only once a wallet reply exists; after Forget, Last is null and a
        /// language change does nothing here.
        /// </summary>
        Account()
        {
            // Rebuild the localised dashboard texts when the launcher language changes.
            Loc.I.PropertyChanged += (_, __) => { if (Last != null) Fill(Last); };
        }

        /// <summary>
        /// Each name raises its own event, and nothing happens while there is no subscriber.
        /// </summary>
        void Raise(params string[] Names)
        {
            foreach (string N in Names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(N));
        }

        /// <summary>
        /// Fill and Forget change many properties at once, so every bindable property is announced
        /// together.
        /// </summary>
        void RaiseAll() => Raise("Username", "LoggedIn", "LoggedOut", "Initials", "Email", "Level", "LevelProgress",
                                 "LevelText", "Coins", "Ranks", "Avatar", "AvatarUrl", "Avatars");

        public string GameToken => Token;   // handed to the game before it launches

        // Reconnects the player on launcher startup. The launcher's own session wins; otherwise
        // the game's saved session is adopted.
        public async Task Restore()
        {
            var Stored = LoadSaved() ?? FromGame();
            if (Stored == null) return;
            Token = Stored.Value.Token;
            Username = Stored.Value.Username;
            // Refresh returns false only for a missing token or a 401/403; on network errors or
            // other statuses it returns true, so an unverified session is still kept and saved.
            if (!await Refresh()) return;   // token rejected: stay out
            Save();
            Log.Info("account: session restored for " + Username);
        }

        (string Username, string Token)? LoadSaved()
        {
            try
            {
                // CurrentUser scope means only the same Windows user can decrypt it; a missing
                // file, another user or a corrupt blob all end in the catch below and give null.
                byte[] Data = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), null, DataProtectionScope.CurrentUser);
                string[] Parts = Encoding.UTF8.GetString(Data).Split('\n');
                // The blob holds "username\ntoken", e.g. "bob\nabc" gives ("bob","abc"); anything
                // not splitting into exactly two parts, or an empty token, is rejected.
                return Parts.Length == 2 && Parts[1].Length > 0 ? (Parts[0], Parts[1]) : null;
            }
            catch { return null; }
        }

        static (string Username, string Token)? FromGame()
        {
            try
            {
                // Tracks the current ini section; keys count only inside [ProtocolRift.Account]
                // and must start at the beginning of the line, and the substrings skip the
                // "UserName=" and "Token=" prefixes.
                string Section = null, User = null, Token = null;
                foreach (string L in File.ReadAllLines(GameSettings))
                {
                    if (L.StartsWith("[")) Section = L.Trim('[', ']', ' ');
                    else if (Section == "ProtocolRift.Account" && L.StartsWith("UserName=")) User = L.Substring(9).Trim();
                    else if (Section == "ProtocolRift.Account" && L.StartsWith("Token=")) Token = L.Substring(6).Trim();
                }
                // Both values must be present; a token without a user name, or the reverse, adopts
                // nothing.
                return String.IsNullOrEmpty(User) || String.IsNullOrEmpty(Token) ? null : (User, Token);
            }
            catch { return null; }
        }

        void Save()
        {
            try
            {
                // File.WriteAllBytes does not create folders, so the home folder is made first.
                Directory.CreateDirectory(App.Home);
                // Same "username\ntoken" layout that LoadSaved splits on.
                byte[] Data = Encoding.UTF8.GetBytes(Username + "\n" + Token);
                File.WriteAllBytes(SessionFile, ProtectedData.Protect(Data, null, DataProtectionScope.CurrentUser));
            }
            catch (Exception Ex) { Log.Error("account save", Ex); }
        }

        void Forget()
        {
            // Clearing Last as well stops the language handler and LoadAvatars from refilling the
            // dashboard with the old account's data.
            Token = null; Username = null; Email = null; Last = null; Avatar = null;
            Avatars = new List<AvatarChoice>();
            Level = 0; LevelProgress = 0; LevelText = ""; Coins = "";
            Ranks = new List<RankRow>();
            // Best effort: a failed delete is ignored, and the in-memory state is cleared
            // regardless.
            try { File.Delete(SessionFile); } catch { }
            RaiseAll();
        }

        /// <summary>
        /// Throws on malformed JSON or a type mismatch; every caller wraps it in a try.
        /// </summary>
        internal static T Parse<T>(string Json)
        {
            // The rank map is a plain JSON object keyed by mode id, hence the simple dictionary format.
            var S = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var M = new MemoryStream(Encoding.UTF8.GetBytes(Json))) return (T)S.ReadObject(M);
        }

        /// <summary>
        /// Same settings as Parse, so dictionaries are written as plain JSON objects.
        /// </summary>
        internal static string Json<T>(T Value)
        {
            var S = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var M = new MemoryStream()) { S.WriteObject(M, Value); return Encoding.UTF8.GetString(M.ToArray()); }
        }

        // One API round trip; returns the HTTP status and body, throws when the server cannot be reached.
        internal async Task<(int Code, string Body)> Call(HttpMethod Method, string Path, string JsonBody = null)
        {
            // Path is appended to Api as is, so each caller passes it with a leading slash.
            var Req = new HttpRequestMessage(Method, Api + Path);
            // Without a token, as before the first sign-in, the request goes out with no
            // Authorization header.
            if (Token != null) Req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            if (JsonBody != null) Req.Content = new StringContent(JsonBody, Encoding.UTF8, "application/json");
            // Any HTTP status is returned to the caller, not thrown; only transport failures and
            // the timeout throw.
            using (HttpResponseMessage R = await Http.SendAsync(Req))
                return ((int)R.StatusCode, await R.Content.ReadAsStringAsync());
        }

        // JSON string literal.
        internal static string Quote(string S)
        {
            var B = new StringBuilder("\"");
            foreach (char C in S)
                if (C == '"' || C == '\\') B.Append('\\').Append(C);
                else if (C == '\n') B.Append("\\n");
                else if (C == '\r') B.Append("\\r");
                else if (C == '\t') B.Append("\\t");
                else if (C < 0x20) B.Append("\\u").Append(((int)C).ToString("x4"));
                else B.Append(C);
            return B.Append('"').ToString();
        }

        // The server's error code mapped to the launcher's own wording.
        internal static string ErrorText(int Code, string Body)
        {
            string Error = null;
            // A body that is not JSON, or has no error field, leaves Error null and falls to the
            // generic message below.
            try { Error = Parse<LoginReply>(Body).Error; } catch { }
            switch (Error)
            {
                case "invalid_credentials": return Loc.T("ErrCredentials");
                case "banned":              return Loc.T("ErrBanned");
                case "username_taken":      return Loc.T("ErrTaken");
                case "invalid_username":    return Loc.T("ErrUsername");
                case "invalid_password":    return Loc.T("ErrPassword");
                case "terms_required":      return Loc.T("TermsRequired");
                case "invalid_email":       return Loc.T("ErrEmail");
                case "email_taken":         return Loc.T("ErrEmailTaken");
                case "wrong_password":      return Loc.T("ErrWrongPassword");
                case "too_many_requests":
                case "chat_rate_limited":   return Loc.T("ErrTooMany");
                case "user_not_found":      return Loc.T("ErrUserNotFound");
                case "cannot_whisper_self":
                case "cannot_friend_self":
                case "cannot_invite_self":  return Loc.T("ErrSelf");
                case "already_friends":     return Loc.T("ErrAlreadyFriends");
                case "request_already_sent": return Loc.T("ErrRequestSent");
                case "blocked":             return Loc.T("ErrBlocked");
                case "not_friends":         return Loc.T("ErrNotFriends");
                case "target_offline":      return Loc.T("ErrOfflineFriend");
                case "party_full":          return Loc.T("ErrPartyFull");
                case "already_in_party":    return Loc.T("ErrInParty");
                case "no_pending_invite":
                case "party_unavailable":   return Loc.T("ErrInviteGone");
                // Unknown codes show the status, e.g. a 502 becomes Loc.F("ErrServer", 502); a 2xx
                // reply without a token also lands here.
                default:                    return Loc.F("ErrServer", Code);
            }
        }

        /// <summary>
        /// Sent as the "terms" field of every registration body.
        /// </summary>
        public const string TermsVersion = "2026-10-25";   // terms version accepted on registration

        // Sign in or create an account. Returns null on success; otherwise the error to show,
        // in the launcher's language.
        public async Task<string> SignIn(string User, string Password, bool Register, string Email = null)
        {
            try
            {
                // A login sends {"username":...,"password":...}; a registration also sends terms
                // and email, with "" when no email was given.
                var (Code, Body) = await Call(HttpMethod.Post, Register ? "/register" : "/login",
                    "{\"username\":" + Quote(User) + ",\"password\":" + Quote(Password)
                    + (Register ? ",\"terms\":" + Quote(TermsVersion) + ",\"email\":" + Quote(Email ?? "") : "") + "}");
                if (Code < 200 || Code >= 300) return ErrorText(Code, Body);
                LoginReply R = Parse<LoginReply>(Body);
                // A success status is not enough: a reply with no token is reported as an error
                // too.
                if (String.IsNullOrEmpty(R.Token)) return ErrorText(Code, Body);
                Token = R.Token;
                // The server's spelling of the name is preferred, and the typed name is the
                // fallback.
                Username = R.Username ?? User;
                Save();
                Log.Info("account: signed in as " + Username);
                // The result is not checked, so sign-in reports success even when this first
                // wallet fetch fails.
                await Refresh();
                return null;
            }
            catch (Exception Ex) { Log.Error("account sign in", Ex); return Loc.T("ErrOffline"); }
        }

        public async Task SignOut()
        {
            // Logout on the server is best effort: errors are swallowed and the local session is
            // cleared in every case.
            try { if (Token != null) await Call(HttpMethod.Post, "/logout", "{}"); } catch { }
            Log.Info("account: signed out");
            Forget();
        }

        // Pulls the current profile. Returns false when the session is no longer valid.
        public async Task<bool> Refresh()
        {
            if (Token == null) return false;
            try
            {
                var (Code, Body) = await Call(HttpMethod.Get, "/wallet");
                // The server no longer accepts the token: the session file is deleted and the
                // dashboard is emptied.
                if (Code == 401 || Code == 403) { Log.Info("account: session expired"); Forget(); return false; }
                // Other statuses keep the current values; the raise still lets the UI pick up the
                // name set by Restore or SignIn.
                if (Code != 200) { RaiseAll(); return true; }   // server hiccup: keep what we have
                // Kept so that language changes and a late avatar catalogue can rebuild the texts
                // without another request.
                Last = Parse<WalletReply>(Body);
                Fill(Last);
                return true;
            }
            catch (Exception Ex) { Log.Error("account refresh", Ex); RaiseAll(); return true; }
        }

        WalletReply Last;

        // Fills the dashboard from a wallet reply: avatar picker rows, coins, level and ranks.
        void Fill(WalletReply W)
        {
            Profile P = W.Profile;
            // An empty or missing avatar becomes null, which also makes AvatarUrl null.
            Avatar = String.IsNullOrEmpty(W.Avatar) ? null : W.Avatar;
            Email = W.Email;
            Avatars = new List<AvatarChoice>();
            // The picker rows are rebuilt on every fill, and Selected marks the row whose id
            // equals the account's avatar.
            foreach (string Id in AvatarIds)
                Avatars.Add(new AvatarChoice { Id = Id, Url = AvatarBase + Id + ".png", Selected = Id == Avatar });
            // Only "fr" uses French grouping; any other language uses en-US, e.g. 12345 becomes
            // "12,345".
            Coins = W.Coins.ToString("N0", CultureInfo.GetCultureInfo(Settings.Current.Language == "fr" ? "fr-FR" : "en-US"));
            // A reply without a profile leaves the previous level and ranks as they were.
            if (P != null)
            {
                Level = P.Level;
                // Example: 450 of 1000 gives 0.45; XpForNext of 0 shows a full bar and avoids
                // dividing by zero.
                LevelProgress = P.XpForNext > 0 ? (double)P.XpInLevel / P.XpForNext : 1.0;   // max level: full bar
                LevelText = P.XpForNext > 0 ? Loc.F("LevelXp", P.XpInLevel, P.XpForNext) : Loc.T("LevelMax");
                Ranks = new List<RankRow>();
                // A missing mmr map gives no rank rows; rows follow the dictionary's enumeration
                // order.
                foreach (KeyValuePair<string, Rating> Kv in P.Mmr ?? new Dictionary<string, Rating>())
                    Ranks.Add(new RankRow
                    {
                        Mode = ModeName(Kv.Key),
                        RankName = Kv.Value.Rank != null ? RankName(Kv.Value.Rank) : Loc.F("Placement", Math.Min(Kv.Value.Played, 10), 10),
                        Icon = Kv.Value.Rank != null ? RankIcons + Kv.Value.Rank + ".png" : null,
                        Mmr = Kv.Value.Rank != null ? Kv.Value.Mmr + " MMR" : "",
                    });
            }
            RaiseAll();
        }

        /// <summary>
        /// Known ids get display names; any other id is just upper-cased, e.g. "duel" becomes
        /// "DUEL".
        /// </summary>
        static string ModeName(string Id) => Id == "ego" ? "EGO 1v1" : Id == "combo" ? "COMBO 2v2" : Id == "elite" ? "ELITE 3v3" : Id.ToUpperInvariant();
        static string RankName(string Id)
        {
            string[] P = Id.Split('_');
            // Example: "Platinum_2" gives Loc.T("RankPlatinum") + " II"; tiers are clamped to
            // 1..3, so "Gold_7" ends in " III" and "Gold_0" in " I"; a rank without a numeric tier
            // gets no suffix, and "Rift" always reads "Rift Master".
            return (P[0] == "Rift" ? "Rift Master" : Loc.T("Rank" + P[0])) + (P.Length == 2 && int.TryParse(P[1], out int Tier) ? " " + new[] { "I", "II", "III" }[Math.Max(0, Math.Min(2, Tier - 1))] : "");
        }

        // The avatar catalogue rarely changes: fetched once.
        public async Task LoadAvatars()
        {
            // A non-empty catalogue is never fetched again; a failed or empty fetch leaves Count
            // at 0, so the next call tries again.
            if (AvatarIds.Count > 0) return;
            try
            {
                // list.json is a JSON array of avatar ids, each also used as its picture's file
                // name.
                AvatarIds = Parse<List<string>>(await Http.GetStringAsync(AvatarBase + "list.json"));
                // Refills so the picker rows appear as soon as the catalogue arrives, if a wallet
                // reply is already known.
                if (Last != null) Fill(Last);
            }
            catch (Exception Ex) { Log.Error("avatars list", Ex); }
        }

        // Picks an avatar as the account's (or removes it with null). Null result on success,
        // otherwise the error to show.
        public async Task<string> SetAvatar(string Id)
        {
            try
            {
                // A null id is sent as "" in the body.
                var (Code, Body) = await Call(HttpMethod.Post, "/profile/avatar",
                    "{\"avatarId\":" + Quote(Id ?? "") + "}");
                // Only 200 counts as success; the reply is a full wallet reply and refreshes the
                // whole dashboard.
                if (Code != 200) return ErrorText(Code, Body);
                Last = Parse<WalletReply>(Body);
                Fill(Last);
                Log.Info("account: avatar " + (Id ?? "none"));
                return null;
            }
            catch (Exception Ex) { Log.Error("account avatar", Ex); return Loc.T("ErrOffline"); }
        }

        // Change the account password; null on success, the error to show otherwise.
        public async Task<string> ChangePassword(string Current, string Next)
        {
            try
            {
                // Needs the current password; only a 200 counts, and the stored token and session
                // file are left unchanged.
                var (Code, Body) = await Call(HttpMethod.Post, "/web/password",
                    "{\"current\":" + Quote(Current) + ",\"next\":" + Quote(Next) + "}");
                if (Code == 200) { Log.Info("account: password changed"); return null; }
                return ErrorText(Code, Body);
            }
            catch (Exception Ex) { Log.Error("account password", Ex); return Loc.T("ErrOffline"); }
        }
    }
}
