/*
 * Tests Social.I's friends, requests, whispers, presence, party invites and blocking, with the
 * signed-in player, Me, on one side and extra accounts on the other, acting through raw HTTP calls
 * to Server.Url. Join registers Me once per test instance through Registered, then registers
 * another account through /register and keeps its bearer token. Friend adds that account, has it
 * accept and polls, so Social.I sees the friendship. Social.I only learns of changes made by other
 * players when PollSlow or PollFast runs, so each such action is followed by a poll before the
 * asserts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ProtocolRiftLauncher.Tests
{
    // The Social page, through Social.I as MainWindow calls it. The other players act through the
    // stand-in server's API directly.
    public class SocialTests : Harness
    {
        /// <summary>
        /// One client for all players; each request sets its own Authorization header, so players
        /// never share a token through client defaults.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();
        readonly List<string> Notes = new List<string>();
        /// <summary>
        /// xUnit builds a new instance for each test, so Me starts null in each one and is filled
        /// by the first Join.
        /// </summary>
        string Me;

        public SocialTests() => Social.I.Notify += Notes.Add;

        class Player
        {
            public string Name, Token;

            /// <summary>
            /// Sends a GET when Json is null and a POST with a JSON body otherwise, with a bearer
            /// header when a token is set, and returns status and body; SendAsync does not throw on
            /// error codes, so refusals can be asserted.
            /// </summary>
            public async Task<(int Code, string Body)> Call(string Path, string Json = null)
            {
                var Req = new HttpRequestMessage(Json == null ? HttpMethod.Get : HttpMethod.Post, Server.Url + Path);
                if (Token != null) Req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                if (Json != null) Req.Content = new StringContent(Json, Encoding.UTF8, "application/json");
                HttpResponseMessage R = await Http.SendAsync(Req);
                return ((int)R.StatusCode, await R.Content.ReadAsStringAsync());
            }

            /// <summary>
            /// Posts {"username": ...} to Path, quoting the name with Account.Quote.
            /// </summary>
            public Task<(int Code, string Body)> To(string Path, string User) => Call(Path, "{\"username\":" + Account.Quote(User) + "}");
        }

        async Task<Player> Join(bool Online = true)
        {
            Me = Me ?? await Registered();
            var P = new Player { Name = NewName() };
            // The register reply is parsed as LoginReply to take the token; terms is sent as a
            // fixed value.
            P.Token = Account.Parse<LoginReply>((await P.Call("/register", $"{{\"username\":\"{P.Name}\",\"password\":\"password1\",\"terms\":\"t\",\"email\":\"{P.Name}@mail.test\"}}")).Body).Token;
            // Only players that post an online presence count as online; Online false skips it.
            if (Online) await P.Call("/presence", "{\"status\":\"online\"}");
            return P;
        }

        async Task<Player> Friend(bool Online = true)
        {
            Player P = await Join(Online);
            Assert.Null(await Social.I.AddFriend(P.Name));
            // The other player accepts Me's request straight through the API.
            Assert.Equal(200, (await P.To("/friends/accept", Me)).Code);
            await Social.I.PollSlow();
            return P;
        }

        [Fact]
        public async Task FriendRequestsBothWays()
        {
            Player B = await Join();
            Assert.Null(await Social.I.AddFriend(B.Name));
            // A sent request stays in Outgoing until it is accepted.
            Assert.Equal(new[] { B.Name }, Social.I.Outgoing.Select(F => F.Username));
            Assert.Contains("\"requests\":[{\"username\":\"" + Me + "\"}]", (await B.Call("/social")).Body);
            Assert.Equal(200, (await B.To("/friends/accept", Me)).Code);
            await Social.I.PollSlow();
            // Once accepted and polled, the friend is listed with its status text.
            Assert.Equal(new[] { B.Name + " Online" }, Social.I.Friends.Select(F => F.Username + " " + F.StatusText));
            Assert.Contains("{\"username\":\"" + Me + "\",\"status\":\"online\"}", (await B.Call("/social")).Body);

            // Adding yourself, an unknown name or an existing friend each returns its own text.
            Assert.Equal("You cannot do that with yourself.", await Social.I.AddFriend(Me));
            Assert.Equal("No such player.", await Social.I.AddFriend("nobody_here"));
            Assert.Equal("You are already friends.", await Social.I.AddFriend(B.Name));

            Player C = await Join(), D = await Join();
            await C.To("/friends/request", Me);
            await Social.I.PollSlow();
            // The poll that finds C's request raises one notification.
            Assert.Equal(new[] { C.Name + " wants to be your friend" }, Notes);
            // Remove declines an incoming request and cancels an outgoing one, leaving both lists
            // empty.
            Assert.Null(await Social.I.Remove(C.Name));
            Assert.Null(await Social.I.AddFriend(D.Name));
            Assert.Null(await Social.I.Remove(D.Name));
            Assert.Empty(Social.I.Requests);
            Assert.Empty(Social.I.Outgoing);
        }

        [Fact]
        public async Task WhispersGoToTheConversationOrToANotification()
        {
            Player B = await Friend();
            await Social.I.PollFast();
            await Social.I.Select(Social.I.Friends.Single());
            // Viewing marks the selected conversation as on screen, which sends incoming whispers
            // into Lines rather than Notes.
            Social.I.Viewing = true;
            Assert.Null(await Social.I.Send("hi"));
            await B.Call("/chat/send", $"{{\"to\":\"{Me}\",\"text\":\"hello\"}}");
            await Social.I.PollFast();
            // Lines sent by Me carry Me as the sender.
            Assert.Equal(new[] { Me + " hi", B.Name + " hello" }, Social.I.Lines.Select(L => L.From + " " + L.Text));
            Assert.Empty(Notes);

            Social.I.Viewing = false;
            await B.Call("/chat/send", $"{{\"to\":\"{Me}\",\"text\":\"still there?\"}}");
            await Social.I.PollFast();
            // With Viewing false, a whisper becomes a notification of the form name: text.
            Assert.Equal(new[] { B.Name + ": still there?" }, Notes);
            await Social.I.Select(Social.I.Friends.Single());
            // Selecting again reloads the conversation, now with all three lines.
            Assert.Equal(3, Social.I.Lines.Count);
        }

        [Fact]
        public async Task PresenceFollowsAwayAndPlaying()
        {
            Player B = await Friend();
            try
            {
                // ManualAway and Playing feed the status that PollSlow sends; playing wins while
                // away is still set.
                Social.I.ManualAway = true;
                await Social.I.PollSlow();
                Assert.Contains("\"status\":\"away\"", (await B.Call("/social")).Body);
                Social.I.Playing = () => true;
                await Social.I.PollSlow();
                Assert.Contains("\"status\":\"playing\"", (await B.Call("/social")).Body);
            }
            finally { Social.I.ManualAway = false; Social.I.Playing = () => false; }
        }

        [Fact]
        public async Task PartyInvites()
        {
            // E never posts a presence, so it counts as offline.
            Player B = await Friend(), C = await Friend(), E = await Friend(Online: false);
            await C.To("/party/invite", Me);
            await Social.I.PollSlow();
            Assert.Equal(C.Name, Social.I.InviteFrom);
            Assert.Null(await Social.I.DeclineInvite());
            Assert.False(Social.I.HasInvite);
            // Declining removes the invite, so declining again finds no valid one.
            Assert.Equal("This invite is no longer valid.", await Social.I.DeclineInvite());

            Assert.Equal(200, (await B.To("/party/invite", Me)).Code);
            await Social.I.PollSlow();
            Assert.True(Social.I.HasInvite);
            Assert.Equal(B.Name, Social.I.InviteFrom);
            Assert.Equal(B.Name + " invites you to their party", Notes.Last());
            Assert.Null(await Social.I.AcceptInvite());
            // Accepting puts Me into B's party, making two members.
            Assert.Equal(2, Server.Users[B.Name].Party.Count);
            // Me is now in a party, so C's invite is refused with already_in_party.
            Assert.Contains("already_in_party", (await C.To("/party/invite", Me)).Body);

            Assert.Equal("This friend is offline.", await Social.I.InviteToParty(E.Name));
            // Offline friends and a null selection each get their own text.
            Assert.Equal("Select a friend first.", await Social.I.InviteToParty(null));
        }

        [Fact]
        public async Task BlockAndRemoveEndTheFriendship()
        {
            Player B = await Friend(), C = await Friend();
            Assert.Null(await Social.I.Block(B.Name));
            Assert.Null(await Social.I.Remove(C.Name));
            Assert.Empty(Social.I.Friends);
            // After blocking, B's request to Me is refused with blocked in the body, and Me cannot
            // add B either.
            Assert.Contains("\"blocked\"", (await B.To("/friends/request", Me)).Body);
            Assert.Equal("This player cannot be added.", await Social.I.AddFriend(B.Name));
            // Removing a former friend again gives the not-friends text.
            Assert.Equal("You are not friends.", await Social.I.Remove(C.Name));
        }

        [Fact]
        public async Task SignOutEmptiesThePage()
        {
            Player B = await Friend();
            await B.To("/party/invite", Me);
            await Social.I.PollSlow();
            await Social.I.Select(Social.I.Friends.Single());
            await Social.I.Send("bye");
            // Sign-out must clear friends, conversation, selection and invite, each filled just
            // before.
            await Account.I.SignOut();
            Assert.Empty(Social.I.Friends);
            Assert.Empty(Social.I.Lines);
            Assert.Null(Social.I.Selected);
            Assert.False(Social.I.HasInvite);
        }
    }
}
