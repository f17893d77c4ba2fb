using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Microsoft.Win32;

namespace ProtocolRiftLauncher
{
    // What happens to the launcher window when a game starts.
    public enum OnGameLaunch { Tray, Close, Keep }

    // The player's settings, kept as settings.json in the launcher home folder.
    [DataContract]
    public class Settings
    {
        static readonly string SettingsFile = Path.Combine(App.Home, "settings.json");
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunValue = "ProtocolRiftLauncher";
        internal static string LauncherPath => Process.GetCurrentProcess().MainModule.FileName;

        /// <summary>
        /// Loaded once. A missing or unreadable file gives the defaults.
        /// </summary>
        public static readonly Settings Current = Load();

        [DataMember(Name = "language")]         public string Language;
        [DataMember(Name = "startWithWindows")] public bool StartWithWindows;
        [DataMember(Name = "startMinimized")]   public bool StartMinimized;
        [DataMember(Name = "closeToTray")]      public bool CloseToTray;
        [DataMember(Name = "notifications")]    public bool Notifications;
        [DataMember(Name = "whenPlaying")]      public OnGameLaunch WhenPlaying;
        [DataMember(Name = "downloadLimitMBps")] public int DownloadLimitMBps;   // 0 = unlimited
        [DataMember(Name = "lastGame")]         public string LastGame;
        [DataMember(Name = "folders")]          public Dictionary<string, string> Folders;   // per game id

        Settings() => Defaults(default);

        // The serializer runs no constructor: the defaults are set before the file's values.
        [OnDeserializing]
        void Defaults(StreamingContext _)
        {
            Language = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";
            Notifications = true;
            Folders = new Dictionary<string, string>();
        }

        static Settings Load()
        {
            try { return Account.Parse<Settings>(File.ReadAllText(SettingsFile)) ?? new Settings(); }
            catch { return new Settings(); }
        }

        // The folder chosen for the game, else one under the launcher home.
        public string InstallDir(GameDef G) =>
            Folders.TryGetValue(G.Id, out string Dir) ? Dir : Path.Combine(App.Home, "games", G.Id);

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(App.Home);
                File.WriteAllText(SettingsFile, Account.Json(this));
            }
            catch (Exception Ex) { Log.Error("settings save", Ex); }
            StartEntry();
        }

        // The language becomes the process's culture, and the Windows start entry follows the
        // setting.
        public void Apply()
        {
            CultureInfo C = CultureInfo.GetCultureInfo(Language == "fr" ? "fr-FR" : "en-US");
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = C;
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = C;
            StartEntry();
        }

        void StartEntry()
        {
            try
            {
                using (RegistryKey Run = Registry.CurrentUser.CreateSubKey(RunKey))
                    if (StartWithWindows) Run.SetValue(RunValue, "\"" + LauncherPath + "\" --autostart");
                    else Run.DeleteValue(RunValue, false);
            }
            catch (Exception Ex) { Log.Error("start entry", Ex); }
        }
    }
}
