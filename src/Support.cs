/*
 * Asks the server for its state, turns the reply into a localized label and a colour, and raises
 * PropertyChanged for both so bound views update. Diagnostic builds plain text from the launcher
 * and Windows versions, the signed-in user, each session's installed version and the last lines of
 * the log. Send posts a report as hand-built JSON through Account.I.Call and returns either an
 * error text or the ticket from the reply, never both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace ProtocolRiftLauncher
{
    /// <summary>
    /// Serves both replies: RefreshStatus reads only Status, and Send reads only Ticket.
    /// </summary>
    [DataContract]
    class SupportReply
    {
        [DataMember(Name = "status")] public string Status;
        [DataMember(Name = "ticket")] public string Ticket;
    }

    // The Help page: server status, the diagnostic and support reports.
    public class Support : INotifyPropertyChanged
    {
        /// <summary>
        /// One shared instance, so status bindings and the help page use the same state.
        /// </summary>
        public static readonly Support I = new Support();

        public event PropertyChangedEventHandler PropertyChanged;

        public string StatusText  { get; private set; } = "";
        /// <summary>
        /// Stays grey until the first RefreshStatus has finished.
        /// </summary>
        public string StatusBrush { get; private set; } = "#808080";   // a colour the binding converts

        public async Task RefreshStatus()
        {
            // Stays null on a thrown call, a non-200 code or a reply with no status, and null
            // falls through to ServerDown in red; "degraded", for example, gives ServerDegraded
            // with #FFB020.
            string Status = null;
            try
            {
                var (Code, Body) = await Account.I.Call(HttpMethod.Get, "/status");
                if (Code == 200) Status = Account.Parse<SupportReply>(Body).Status;
            }
            catch (Exception Ex) { Log.Error("status", Ex); }
            (StatusText, StatusBrush) =
                Status == "ok"          ? (Loc.T("ServerOk"), "#3AE8FF") :
                Status == "degraded"    ? (Loc.T("ServerDegraded"), "#FFB020") :
                Status == "maintenance" ? (Loc.T("ServerMaintenance"), "#8B5CFF") :
                                          (Loc.T("ServerDown"), "#FF4D6A");
            // Raised only after both values are set, so a listener never sees a new label with the
            // old colour.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusBrush)));
        }

        // What a player pastes into a report: versions, account, games, then the log's tail.
        internal static string Diagnostic(IEnumerable<GameSession> Sessions)
        {
            var B = new StringBuilder();
            B.AppendLine("launcher " + App.Version);
            B.AppendLine("windows " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : ""));
            B.AppendLine("user " + (Account.I.Username ?? "-"));
            // An Updater is built only to read the folder's installed manifest; "-" is written
            // when it is missing or unreadable.
            foreach (GameSession S in Sessions)
                B.AppendLine($"{S.Game.Id}: {S.Folder}, installed {new Updater(S.Folder, S.Game.BaseUrl).Installed() ?? "-"}, {S.StatusText}");
            B.AppendLine("log:");
            // Reverse, Take(40), Reverse keeps the last 40 lines in file order; a missing or
            // locked log leaves nothing after "log:".
            try { foreach (string L in File.ReadLines(Log.FileName).Reverse().Take(40).Reverse()) B.AppendLine(L); }
            catch { }
            return B.ToString();
        }

        // The error to show, or the ticket the server opened.
        public async Task<(string Error, string Summary)> Send(string Category, string Text, string Diagnostic)
        {
            try
            {
                // The diagnostic key is left out entirely when Diagnostic is null, rather than
                // being sent as null.
                var (Code, Body) = await Account.I.Call(HttpMethod.Post, "/support/report",
                    "{\"category\":" + Account.Quote(Category) + ",\"text\":" + Account.Quote(Text)
                    + (Diagnostic != null ? ",\"diagnostic\":" + Account.Quote(Diagnostic) : "") + "}");
                // A non-200 reply yields Account.ErrorText with no summary; a thrown call or reply
                // parse is reported as ErrOffline instead.
                if (Code != 200) return (Account.ErrorText(Code, Body), null);
                return (null, Account.Parse<SupportReply>(Body).Ticket);
            }
            catch (Exception Ex) { Log.Error("support report", Ex); return (Loc.T("ErrOffline"), null); }
        }
    }
}
