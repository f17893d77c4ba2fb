/*
 * Loads the Home page news from Account's GET /news into Items and raises the change. A non-200
 * code or any exception is logged, and the previous list stays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace ProtocolRiftLauncher
{
    /// <summary>
    /// Maps one entry of the /news JSON array through its title, date and link fields.
    /// </summary>
    [DataContract]
    public class NewsItem
    {
        [DataMember(Name = "title")] public string Title { get; set; }
        [DataMember(Name = "date")]  public string Date  { get; set; }
        [DataMember(Name = "link")]  public string Link  { get; set; }
    }

    // The news column of the Home page.
    public class News : INotifyPropertyChanged
    {
        public static readonly News I = new News();

        public event PropertyChangedEventHandler PropertyChanged;

        public List<NewsItem> Items { get; private set; } = new List<NewsItem>();

        // On failure the old items stay.
        public async Task Refresh()
        {
            try
            {
                var (Code, Body) = await Account.I.Call(HttpMethod.Get, "/news");
                if (Code != 200) throw new HttpRequestException("news: HTTP " + Code);
                // Items is replaced as a whole rather than edited, so a binding sees a single
                // change.
                Items = Account.Parse<List<NewsItem>>(Body);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Items)));
            }
            catch (Exception Ex) { Log.Error("news", Ex); }
        }
    }
}
