// STAND-IN SERVER. The game's own web API cannot be had here, so this small HTTP server on
// 127.0.0.1 plays its part for the launcher's tests and for trying the launcher out. It keeps its
// state in memory and does the real work of each call from its input: accounts, passwords and
// tokens, friends, requests, blocks, presence, parties, whispers, support reports, news, the avatar
// catalogue, and the game files of a folder given at start (served under /games/<id>/ as the
// publisher lays them out).
// Run on its own: dotnet run --project stubs/StandIn.csproj -- <port> [games folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ProtocolRiftStandIn
{
    public class StandInRating { public int Mmr, Played; public string Rank; }

    public class StandInUser
    {
        public string Name, Password, Email, Terms, Avatar, InviteFrom;
        public string Status = "offline";
        public bool Banned;
        public int Coins, Level = 1, XpInLevel, XpForNext = 1000;
        public Dictionary<string, StandInRating> Modes = new Dictionary<string, StandInRating>();
        public HashSet<string> Friends = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Incoming = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public List<StandInUser> Party;
        public List<DateTime> Whispers = new List<DateTime>();
    }

    public class StandInReport { public string Ticket, From, Category, Text, Diagnostic; public DateTime At; }
    public class StandInMessage { public long Id; public string From, To, Text; }
    public class StandInNews { public string Title, Date, Link; }

    public class StandInServer : IDisposable
    {
        public readonly string Url;
        public readonly string GamesFolder;
        public string Status = "ok";
        public bool Unreachable;   // drops every connection, as a server that cannot be reached
        public readonly Dictionary<string, StandInUser> Users = new Dictionary<string, StandInUser>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, StandInUser> Tokens = new Dictionary<string, StandInUser>();
        public readonly List<StandInReport> Reports = new List<StandInReport>();
        public readonly List<StandInMessage> Messages = new List<StandInMessage>();
        public readonly List<StandInNews> News = new List<StandInNews>();
        public readonly List<string> Avatars = new List<string>();   // the avatar catalogue's ids
        readonly HttpListener Listener = new HttpListener();
        readonly object Gate = new object();

        public static void Main(string[] Args)
        {
            using (var S = new StandInServer(int.Parse(Args[0]), Args.Length > 1 ? Args[1] : "games"))
            {
                Console.WriteLine("stand-in server on " + S.Url + ", games from " + S.GamesFolder);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public StandInServer(int Port, string GamesFolder)
        {
            Url = "http://127.0.0.1:" + Port;
            this.GamesFolder = Path.GetFullPath(GamesFolder);
            Listener.Prefixes.Add(Url + "/");
            Listener.Start();
            _ = Serve();
        }

        public void Dispose() => Listener.Close();

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext C;
                try { C = await Listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(C));
            }
        }

        void Handle(HttpListenerContext C)
        {
            if (Unreachable) { C.Response.Abort(); return; }
            try
            {
                string PathText = C.Request.Url.AbsolutePath;
                if (PathText.StartsWith("/games/")) { ServeFile(C, Uri.UnescapeDataString(PathText.Substring(7))); return; }
                string Body = new StreamReader(C.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string Auth = C.Request.Headers["Authorization"];
                int Code; string Reply;
                lock (Gate) (Code, Reply) = Route(C.Request.HttpMethod, PathText, C.Request.QueryString,
                    Auth != null && Auth.StartsWith("Bearer ") ? Auth.Substring(7) : null, Body);
                Write(C, Code, Encoding.UTF8.GetBytes(Reply), "application/json");
            }
            catch (Exception Ex) { Write(C, 500, Encoding.UTF8.GetBytes("{\"error\":" + Q(Ex.Message) + "}"), "application/json"); }
        }

        void ServeFile(HttpListenerContext C, string Rel)
        {
            string File = Path.Combine(GamesFolder, Rel.Replace('/', Path.DirectorySeparatorChar));
            if (System.IO.File.Exists(File)) Write(C, 200, System.IO.File.ReadAllBytes(File), "application/octet-stream");
            else Write(C, 404, Encoding.UTF8.GetBytes("{\"error\":\"not_found\"}"), "application/json");
        }

        static void Write(HttpListenerContext C, int Code, byte[] Bytes, string Type)
        {
            C.Response.StatusCode = Code;
            C.Response.ContentType = Type;
            C.Response.ContentLength64 = Bytes.Length;
            C.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
            C.Response.Close();
        }

        // A JSON string literal, or null.
        static string Q(string S)
        {
            if (S == null) return "null";
            using (var M = new MemoryStream()) { new DataContractJsonSerializer(typeof(string)).WriteObject(M, S); return Encoding.UTF8.GetString(M.ToArray()); }
        }

        static Dictionary<string, string> Fields(string Body)
        {
            if (string.IsNullOrWhiteSpace(Body)) return new Dictionary<string, string>();
            var S = new DataContractJsonSerializer(typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var M = new MemoryStream(Encoding.UTF8.GetBytes(Body))) return (Dictionary<string, string>)S.ReadObject(M);
        }

        static (int, string) Fail(int Code, string Error) => (Code, "{\"error\":" + Q(Error) + "}");
        static readonly (int, string) Ok = (200, "{}");

        (int, string) Route(string Method, string PathText, System.Collections.Specialized.NameValueCollection Query, string Token, string Body)
        {
            var B = Fields(Body);
            string Arg(string Key) => B.TryGetValue(Key, out string V) ? V : null;
            Tokens.TryGetValue(Token ?? "", out StandInUser Me);
            switch (Method + " " + PathText)
            {
                case "GET /status": return (200, "{\"status\":" + Q(Status) + "}");
                case "GET /news": return (200, "[" + string.Join(",", News.Select(N => "{\"title\":" + Q(N.Title) + ",\"date\":" + Q(N.Date) + ",\"link\":" + Q(N.Link) + "}")) + "]");
                case "GET /avatars/list.json": return (200, "[" + string.Join(",", Avatars.Select(Q)) + "]");
                case "POST /login": return Login(Arg("username"), Arg("password"));
                case "POST /register": return Register(Arg("username"), Arg("password"), Arg("terms"), Arg("email"));
                case "POST /support/report": return Report(Me?.Name ?? "", Arg("category"), Arg("text"), Arg("diagnostic"));
            }
            if (Me == null) return Fail(401, "unauthorized");
            StandInUser Other = Arg("username") != null && Users.TryGetValue(Arg("username"), out StandInUser O) ? O : null;
            switch (Method + " " + PathText)
            {
                case "POST /logout": Tokens.Remove(Token); Me.Status = "offline"; return Ok;
                case "GET /wallet": return (200, Wallet(Me));
                case "POST /profile/avatar": Me.Avatar = Arg("avatarId") == "" ? null : Arg("avatarId"); return (200, Wallet(Me));
                case "POST /web/password":
                    if (Arg("current") != Me.Password) return Fail(400, "wrong_password");
                    if ((Arg("next") ?? "").Length < 8) return Fail(400, "invalid_password");
                    Me.Password = Arg("next");
                    return Ok;
                case "GET /social": return (200, SocialOf(Me));
                case "POST /presence": Me.Status = Arg("status"); return Ok;
                case "POST /friends/request": return Request(Me, Other);
                case "POST /friends/accept":
                    if (Other == null || !Me.Incoming.Remove(Other.Name)) return Fail(404, "user_not_found");
                    Me.Friends.Add(Other.Name); Other.Friends.Add(Me.Name);
                    return Ok;
                case "POST /friends/remove":
                    if (Other == null || !(Me.Friends.Remove(Other.Name) | Other.Friends.Remove(Me.Name) | Me.Incoming.Remove(Other.Name) | Other.Incoming.Remove(Me.Name)))
                        return Fail(400, "not_friends");
                    return Ok;
                case "POST /friends/block":
                    if (Other == null) return Fail(404, "user_not_found");
                    Me.Blocked.Add(Other.Name);
                    Me.Friends.Remove(Other.Name); Other.Friends.Remove(Me.Name); Me.Incoming.Remove(Other.Name); Other.Incoming.Remove(Me.Name);
                    return Ok;
                case "POST /party/invite": return InviteTo(Me, Other, Arg("username"));
                case "POST /party/accept": return JoinParty(Me);
                case "POST /party/decline":
                    if (Me.InviteFrom == null) return Fail(400, "no_pending_invite");
                    Me.InviteFrom = null;
                    return Ok;
                case "POST /chat/send": return Whisper(Me, Arg("to"), Arg("text"));
                case "GET /chat":
                    long.TryParse(Query["after"], out long After);
                    string With = Query["with"];
                    return (200, "{\"messages\":[" + string.Join(",", Messages
                        .Where(M => M.Id > After && (M.From == Me.Name || M.To == Me.Name) && (With == null || string.Equals(M.From == Me.Name ? M.To : M.From, With, StringComparison.OrdinalIgnoreCase)))
                        .Select(MessageJson)) + "]}");
            }
            return Fail(404, "not_found");
        }

        (int, string) Login(string Name, string Password)
        {
            if (Name == null || !Users.TryGetValue(Name, out StandInUser U) || U.Password != Password) return Fail(401, "invalid_credentials");
            if (U.Banned) return Fail(403, "banned");
            return SignedIn(U);
        }

        (int, string) SignedIn(StandInUser U)
        {
            string Token = Guid.NewGuid().ToString("N");
            Tokens[Token] = U;
            return (200, "{\"token\":" + Q(Token) + ",\"username\":" + Q(U.Name) + "}");
        }

        (int, string) Register(string Name, string Password, string Terms, string Email)
        {
            if (Name == null || !Regex.IsMatch(Name, "^[A-Za-z0-9_]{3,16}$")) return Fail(400, "invalid_username");
            if (Password == null || Password.Length < 8) return Fail(400, "invalid_password");
            if (Email == null || !Regex.IsMatch(Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Fail(400, "invalid_email");
            if (string.IsNullOrEmpty(Terms)) return Fail(400, "terms_required");
            if (Users.ContainsKey(Name)) return Fail(409, "username_taken");
            if (Users.Values.Any(U => string.Equals(U.Email, Email, StringComparison.OrdinalIgnoreCase))) return Fail(409, "email_taken");
            var New = new StandInUser { Name = Name, Password = Password, Email = Email, Terms = Terms };
            Users[Name] = New;
            return SignedIn(New);
        }

        static string Wallet(StandInUser U) =>
            "{\"coins\":" + U.Coins + ",\"avatar\":" + Q(U.Avatar) + ",\"email\":" + Q(U.Email)
            + ",\"profile\":{\"level\":" + U.Level + ",\"xpInLevel\":" + U.XpInLevel + ",\"xpForNext\":" + U.XpForNext
            + ",\"mmr\":{" + string.Join(",", U.Modes.Select(M => Q(M.Key) + ":{\"mmr\":" + M.Value.Mmr + ",\"played\":" + M.Value.Played
                + ",\"rank\":" + Q(M.Value.Played < 10 ? null : M.Value.Rank) + "}")) + "}}}";

        string SocialOf(StandInUser Me)
        {
            string Names(IEnumerable<string> L) => string.Join(",", L.Select(N => "{\"username\":" + Q(N) + "}"));
            return "{\"friends\":[" + string.Join(",", Me.Friends.Select(N => "{\"username\":" + Q(N) + ",\"status\":" + Q(Users[N].Status) + "}"))
                + "],\"requests\":[" + Names(Me.Incoming) + "],\"outgoing\":[" + Names(Users.Values.Where(U => U.Incoming.Contains(Me.Name)).Select(U => U.Name))
                + "],\"invite\":" + (Me.InviteFrom == null ? "null" : "{\"from\":" + Q(Me.InviteFrom) + "}") + "}";
        }

        (int, string) Request(StandInUser Me, StandInUser Other)
        {
            if (Other == null) return Fail(404, "user_not_found");
            if (Other == Me) return Fail(400, "cannot_friend_self");
            if (Me.Friends.Contains(Other.Name)) return Fail(409, "already_friends");
            if (Other.Incoming.Contains(Me.Name)) return Fail(409, "request_already_sent");
            if (Me.Blocked.Contains(Other.Name) || Other.Blocked.Contains(Me.Name)) return Fail(403, "blocked");
            Other.Incoming.Add(Me.Name);
            return Ok;
        }

        (int, string) InviteTo(StandInUser Me, StandInUser Other, string Name)
        {
            if (Other == Me) return Fail(400, "cannot_invite_self");
            if (Other == null || !Me.Friends.Contains(Other.Name)) return Fail(400, "not_friends");
            if (Other.Status == "offline") return Fail(409, "target_offline");
            if (Me.Party != null && Me.Party.Count >= 3) return Fail(409, "party_full");
            if (Other.Party != null && Other.Party.Count > 1) return Fail(409, "already_in_party");
            Other.InviteFrom = Me.Name;
            return Ok;
        }

        (int, string) JoinParty(StandInUser Me)
        {
            if (Me.InviteFrom == null) return Fail(400, "no_pending_invite");
            StandInUser Host = Users[Me.InviteFrom];
            Me.InviteFrom = null;
            if (Host.Status == "offline" || Host.Party != null && Host.Party.Count >= 3) return Fail(409, "party_unavailable");
            Host.Party = Host.Party ?? new List<StandInUser> { Host };
            Host.Party.Add(Me);
            Me.Party = Host.Party;
            return Ok;
        }

        // At most five whispers in five seconds.
        (int, string) Whisper(StandInUser Me, string To, string Text)
        {
            if (string.Equals(To, Me.Name, StringComparison.OrdinalIgnoreCase)) return Fail(400, "cannot_whisper_self");
            if (To == null || !Me.Friends.Contains(To)) return Fail(400, "not_friends");
            Me.Whispers.RemoveAll(T => DateTime.UtcNow - T > TimeSpan.FromSeconds(5));
            if (Me.Whispers.Count >= 5) return Fail(429, "chat_rate_limited");
            Me.Whispers.Add(DateTime.UtcNow);
            var M = new StandInMessage { Id = Messages.Count + 1, From = Me.Name, To = Users[To].Name, Text = Text ?? "" };
            Messages.Add(M);
            return (200, MessageJson(M));
        }

        static string MessageJson(StandInMessage M) =>
            "{\"id\":" + M.Id + ",\"from\":" + Q(M.From) + ",\"to\":" + Q(M.To) + ",\"text\":" + Q(M.Text) + "}";

        // At most three reports a minute from one account (or from everyone signed out).
        (int, string) Report(string From, string Category, string Text, string Diagnostic)
        {
            if (Reports.Count(R => R.From == From && DateTime.UtcNow - R.At < TimeSpan.FromMinutes(1)) >= 3) return Fail(429, "too_many_requests");
            var R = new StandInReport { Ticket = "#" + (Reports.Count + 1), From = From, Category = Category, Text = Text, Diagnostic = Diagnostic, At = DateTime.UtcNow };
            Reports.Add(R);
            return (200, "{\"ticket\":" + Q(R.Ticket) + "}");
        }
    }
}
