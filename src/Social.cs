/*
 * Keeps the signed-in player's social state by polling the server. Start runs PollSlow every 15
 * seconds to post presence and reload friends, requests and the party invite. It also runs
 * PollFast every 3 seconds to fetch whispers newer than LastId. Select replaces Lines with a
 * freshly loaded conversation. The friend, party and chat actions post through Act, which then
 * either applies the reply or reloads through PollSlow. Notify reports new requests, invites and
 * whispers, and signing out resets everything, including LastId.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace ProtocolRiftLauncher
{
    // A friend, a friend request or an outgoing request.
    [DataContract]
    public class Friend
    {
        [DataMember(Name = "username")] public string Username { get; set; }
        [DataMember(Name = "status")]   public string Status   { get; set; }   // online, away, playing, offline
        /// <summary>
        /// Any status other than online, away or playing, including null, shows as Offline.
        /// </summary>
        public string StatusText => Loc.T(Status == "online" ? "Online" : Status == "away" ? "Away" : Status == "playing" ? "Playing" : "Offline");
    }

    // One whisper.
    [DataContract]
    public class ChatLine
    {
        [DataMember(Name = "id")]   public long   Id   { get; set; }
        [DataMember(Name = "from")] public string From { get; set; }
        [DataMember(Name = "to")]   public string To   { get; set; }
        [DataMember(Name = "text")] public string Text { get; set; }
    }

    /// <summary>
    /// One shape parses both /social and /chat replies: PollSlow reads the lists and the invite,
    /// while the chat calls read only Messages.
    /// </summary>
    [DataContract]
    class SocialReply
    {
        [DataMember(Name = "friends")]  public List<Friend> Friends;
        [DataMember(Name = "requests")] public List<Friend> Requests;
        [DataMember(Name = "outgoing")] public List<Friend> Outgoing;
        [DataMember(Name = "invite")]   public Invite Invite;
        [DataMember(Name = "messages")] public List<ChatLine> Messages;   // the /chat reply
    }

    [DataContract]
    class Invite
    {
        [DataMember(Name = "from")] public string From;
    }

    // The Social page: friends, requests, whispers and party invites, polled while signed in.
    public class Social : INotifyPropertyChanged
    {
        public static readonly Social I = new Social();

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<string> Notify;

        /// <summary>
        /// Set by the owner to report whether a game runs; while it returns true, presence is sent
        /// as playing, ahead of ManualAway.
        /// </summary>
        public Func<bool> Playing = () => false;
        public bool Viewing { get; set; }        // the Social page is on screen
        public bool ManualAway { get; set; }

        public List<Friend> Friends  { get; private set; } = new List<Friend>();
        public List<Friend> Requests { get; private set; } = new List<Friend>();
        public List<Friend> Outgoing { get; private set; } = new List<Friend>();
        public string InviteFrom { get; private set; }
        public bool HasInvite => InviteFrom != null;
        public Friend Selected { get; private set; }
        public ObservableCollection<ChatLine> Lines { get; private set; } = new ObservableCollection<ChatLine>();

        /// <summary>
        /// The newest whisper id seen; null until the first fast poll, which only catches up and
        /// notifies nothing.
        /// </summary>
        long? LastId;

        Social()
        {
            // Signing out empties the page.
            Account.I.PropertyChanged += (_, E) =>
            {
                // Only a LoggedOut change while really signed out clears the page; other account
                // changes are ignored.
                if (E.PropertyName != "LoggedOut" || Account.I.LoggedIn) return;
                Friends = new List<Friend>(); Requests = new List<Friend>(); Outgoing = new List<Friend>();
                // LastId goes back to null so the first fast poll after the next sign-in catches
                // up without notifying old whispers.
                InviteFrom = null; LastId = null; Selected = null; Lines = new ObservableCollection<ChatLine>();
                Raise("Friends", "Requests", "Outgoing", "InviteFrom", "HasInvite", "Selected", "Lines");
            };
        }

        void Raise(params string[] Names)
        {
            foreach (string N in Names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(N));
        }

        // The two polls run as long as the launcher and do nothing while signed out.
        public void Start()
        {
            // Both tasks are discarded because Every never ends, and each poll catches its own
            // errors, so the loops keep running.
            _ = Every(TimeSpan.FromSeconds(15), PollSlow);
            _ = Every(TimeSpan.FromSeconds(3), PollFast);
        }

        /// <summary>
        /// The delay starts after the poll finishes, so two polls of one kind never overlap and a
        /// slow call stretches the interval.
        /// </summary>
        static async Task Every(TimeSpan Interval, Func<Task> Poll)
        {
            while (true)
            {
                await Poll();
                await Task.Delay(Interval);
            }
        }

        // Sends the player's presence, then reloads friends, requests and the party invite.
        public async Task PollSlow()
        {
            if (Account.I.LoggedOut) return;
            try
            {
                // The presence reply is not checked; only an exception stops the social reload
                // that follows.
                await Account.I.Call(HttpMethod.Post, "/presence",
                    "{\"status\":" + Account.Quote(Playing() ? "playing" : ManualAway ? "away" : "online") + "}");
                var (Code, Body) = await Account.I.Call(HttpMethod.Get, "/social");
                if (Code != 200) return;
                SocialReply R = Account.Parse<SocialReply>(Body);
                // A request is new when its username was not in the previous Requests. After
                // sign-in the list starts empty, so the first poll notifies every pending request.
                foreach (Friend F in R.Requests.Where(F => !Requests.Any(O => O.Username == F.Username)))
                    Notify?.Invoke(Loc.F("NewRequest", F.Username));
                // An invite notifies only when its sender differs from the last one seen, so the
                // same pending invite stays quiet on later polls.
                if (R.Invite != null && R.Invite.From != InviteFrom) Notify?.Invoke(Loc.F("NewInvite", R.Invite.From));
                Friends = R.Friends; Requests = R.Requests; Outgoing = R.Outgoing; InviteFrom = R.Invite?.From;
                Raise("Friends", "Requests", "Outgoing", "InviteFrom", "HasInvite");
            }
            catch (Exception Ex) { Log.Error("social poll", Ex); }
        }

        // New whispers: into Lines when they belong to the selected conversation, and a
        // notification unless that conversation is on screen.
        internal async Task PollFast()
        {
            if (Account.I.LoggedOut) return;
            try
            {
                // On the first poll after=0 asks for all whispers; these only set LastId and fill
                // an open conversation.
                var (Code, Body) = await Account.I.Call(HttpMethod.Get, "/chat?after=" + (LastId ?? 0));
                if (Code != 200) return;
                bool CatchingUp = LastId == null;
                LastId = LastId ?? 0;
                foreach (ChatLine L in Account.Parse<SocialReply>(Body).Messages)
                {
                    // LastId keeps the largest id, so ids 41 and 42 leave 42 and the next poll
                    // asks after=42. The player's own lines still advance it before being skipped.
                    LastId = Math.Max(LastId.Value, L.Id);
                    if (L.From == Account.I.Username) continue;
                    // Whispers from the open conversation are added even while catching up; Add
                    // drops any already loaded by Select.
                    if (Selected?.Username == L.From) Add(Lines, L);
                    // With friend A selected and the page on screen, A's whisper only joins Lines;
                    // whispers from anyone else, or while the page is hidden, raise a
                    // notification.
                    if (!CatchingUp && !(Viewing && Selected?.Username == L.From)) Notify?.Invoke(Loc.F("NewWhisper", L.From, L.Text));
                }
            }
            catch (Exception Ex) { Log.Error("chat poll", Ex); }
        }

        /// <summary>
        /// Deduplicates by Id with a linear scan, because Select, PollFast and Send can each
        /// deliver the same line.
        /// </summary>
        static void Add(ObservableCollection<ChatLine> Into, ChatLine L)
        {
            if (!Into.Any(O => O.Id == L.Id)) Into.Add(L);
        }

        // Opens a conversation (or none) in a new Lines.
        public async Task Select(Friend F)
        {
            Selected = F;
            // Into keeps this selection's collection, so a slow load for an earlier friend fills
            // that friend's discarded collection, not the current one.
            var Into = Lines = new ObservableCollection<ChatLine>();
            Raise("Selected", "Lines");
            if (F == null) return;
            try
            {
                var (Code, Body) = await Account.I.Call(HttpMethod.Get, "/chat?with=" + Uri.EscapeDataString(F.Username));
                if (Code == 200) foreach (ChatLine L in Account.Parse<SocialReply>(Body).Messages) Add(Into, L);
            }
            catch (Exception Ex) { Log.Error("chat load", Ex); }
        }

        // Each action returns null on success, otherwise the error to show.
        async Task<string> Act(string Path, string Json, Action<string> Done = null)
        {
            try
            {
                var (Code, Body) = await Account.I.Call(HttpMethod.Post, Path, Json);
                // A non-200 reply becomes display text through Account.ErrorText, and the lists
                // are not reloaded.
                if (Code != 200) return Account.ErrorText(Code, Body);
                // Done takes the reply body itself, as Send does. Every other action reloads the
                // lists through PollSlow so the change shows at once.
                if (Done != null) Done(Body);
                else await PollSlow();
                return null;
            }
            catch (Exception Ex) { Log.Error("social " + Path, Ex); return Loc.T("ErrOffline"); }
        }

        /// <summary>
        /// Builds the {"username":...} body, with Account.Quote supplying the quoted value.
        /// </summary>
        static string User(string Name) => "{\"username\":" + Account.Quote(Name) + "}";

        public Task<string> AddFriend(string Name) => Act("/friends/request", User(Name));
        public Task<string> Accept(string Name) => Act("/friends/accept", User(Name));
        // Declines a request, cancels an outgoing one or removes a friend.
        public Task<string> Remove(string Name) => Act("/friends/remove", User(Name));
        public Task<string> Block(string Name) => Act("/friends/block", User(Name));
        /// <summary>
        /// With no friend chosen, the caller gets the SelectFriend text and no request is sent.
        /// </summary>
        public Task<string> InviteToParty(string Name) =>
            Name == null ? Task.FromResult(Loc.T("SelectFriend")) : Act("/party/invite", User(Name));
        public Task<string> AcceptInvite() => Act("/party/accept", "{}");
        public Task<string> DeclineInvite() => Act("/party/decline", "{}");

        public Task<string> Send(string Text)
        {
            if (Selected == null) return Task.FromResult(Loc.T("SelectFriend"));
            // The reply carries the sent line, which is added to Lines at once. PollFast skips the
            // player's own lines, and Add skips repeated ids, so it appears only once.
            return Act("/chat/send", "{\"to\":" + Account.Quote(Selected.Username) + ",\"text\":" + Account.Quote(Text) + "}",
                Body => Add(Lines, Account.Parse<ChatLine>(Body)));
        }
    }
}
