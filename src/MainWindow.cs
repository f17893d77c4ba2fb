/*
 * Builds one GameSession per entry in Games.All and binds them to the library and settings lists.
 * Button handlers act on the session behind the clicked element, or on the selected one. Shared
 * singletons (Account.I, Social.I, Support.I, News.I, Loc.I) are wired to their pages, and
 * refreshes are scheduled at startup, every 30 minutes and when the window is reactivated. The
 * window also owns a tray icon. Game start and exit events set the window state and process
 * priority according to Settings.Current.WhenPlaying, and every close is routed through
 * QuitLauncher, which cancels updates before App.Quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace ProtocolRiftLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// The session shown on the home page. It stays null until a library entry is selected, and
    /// SessionOf falls back to it.
    /// </summary>
    GameSession? Current;
    /// <summary>
    /// Built once, in Games.All order. Library, GameSettings and the last-game reselection all
    /// index into this same array.
    /// </summary>
    readonly GameSession[] Sessions = Games.All.Select(G => new GameSession(G)).ToArray();
    /// <summary>
    /// Created by CreateTray during construction. Later members dereference it with !, so they rely
    /// on the constructor having run.
    /// </summary>
    Forms.NotifyIcon? Tray;
    /// <summary>
    /// Limits the hidden-to-tray hint balloon to one showing per run.
    /// </summary>
    bool TrayHintShown;
    /// <summary>
    /// True only while the window is hidden because a game started under the Tray choice.
    /// OnGameExited uses it to bring the window back, and HideToTray uses it to skip the hint.
    /// </summary>
    bool HiddenForGame;
    /// <summary>
    /// Starts true so the settings handlers ignore the Checked events raised while LoadSettings
    /// fills the controls. Without it they would save partly loaded values.
    /// </summary>
    bool Loading = true;
    /// <summary>
    /// Selects account-creation mode on the sign-in form. OnToggleRegister flips it, and OnSignIn
    /// passes it to Account.I.SignIn.
    /// </summary>
    bool Registering;

    /// <summary>
    /// The order matters: sessions exist before the lists bind, and CreateTray runs before the
    /// handlers that touch Tray. Network work is queued with Dispatcher.BeginInvoke, so it runs
    /// after the constructor returns. When StartHidden is set, nothing here shows the window;
    /// ShowFromTray does that later.
    /// </summary>
    public MainWindow(bool StartHidden)
    {
        InitializeComponent();
        LauncherVersionText.Text = "launcher " + App.Version;
        AboutVersion.Text = Loc.F("LauncherVersion", App.Version);

        Library.ItemsSource = Sessions;
        GameSettings.ItemsSource = Sessions;
        foreach (var S in Sessions)
        {
            S.GameStarted += OnGameStarted;
            S.GameExited += OnGameExited;
            S.Notify += ShowNotification;
        }
        LoadSettings();
        CreateTray();
        ProfilePage.DataContext = Account.I;
        SocialPage.DataContext = Social.I;
        HelpPage.DataContext = Support.I;
        // The news, status and avatar refreshes run one after another on the UI thread, each
        // awaited before the next starts.
        _ = Dispatcher.BeginInvoke(async () =>
        {
            await News.I.Refresh();
            await Support.I.RefreshStatus();
            await Account.I.LoadAvatars();
        });
        // A callback rather than a value, so Social.I reads the current play state each time it
        // asks.
        Social.I.Playing = () => Sessions.Any(S => S.IsPlaying);
        Social.I.Notify += ShowNotification;
        Social.I.Start();
        // Keep the conversation pinned to its newest line.
        Social.I.PropertyChanged += (_, E) =>
        {
            // The scroll handler is attached whenever Lines is replaced, because a handler on the
            // previous collection does not follow the new one.
            if (E.PropertyName == "Lines")
                Social.I.Lines.CollectionChanged += (__, ___) => ChatScroll.ScrollToEnd();
        };
        AvatarButton.DataContext = Account.I;
        _ = Dispatcher.BeginInvoke(async () => await Account.I.Restore());

        // Deferred to Loaded because ActualWidth is still 0 before layout.
        Loaded += (_, __) => DrawFloor();
        Loc.I.PropertyChanged += (_, __) =>
        {
            AboutVersion.Text = Loc.F("LauncherVersion", App.Version);
            BuildTrayMenu();
        };
        // Reselect the game the player had open last time.
        Library.Loaded += (_, __) =>
        {
            // FindIndex returns -1 when LastGame matches no game, and Math.Max turns that into the
            // first entry.
            var Index = Math.Max(0, Array.FindIndex(Sessions, S => S.Game.Id == Settings.Current.LastGame));
            // ContainerFromIndex returns null if the item container is not generated yet. In that
            // case nothing is selected.
            var Container = Library.ItemContainerGenerator.ContainerFromIndex(Index) as ContentPresenter;
            if (Container != null)
            {
                var Button = VisualChild<RadioButton>(Container);
                if (Button != null) Button.IsChecked = true;
            }
        };
        // Hiding the icon before disposing it removes it from the notification area when the app
        // exits.
        Application.Current.Exit += (_, __) => { Tray!.Visible = false; Tray.Dispose(); };

        _ = Dispatcher.BeginInvoke(async () =>
        {
            // Games are checked one at a time, in library order.
            foreach (var S in Sessions) await S.Check();
        });

        // Re-check every game and the account once in a while: a new version may be
        // published while the launcher stays open.
        var Timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        Timer.Tick += async (_, __) =>
        {
            // Sessions whose Idle is false are skipped on each timer tick.
            foreach (var S in Sessions.Where(S => S.Idle)) await S.Check();
            await Account.I.Refresh();
            await News.I.Refresh();
            await Support.I.RefreshStatus();
        };
        Timer.Start();
        // Coming back to the launcher: recheck, but not more than once per two
        // minutes - the window gathers focus often enough to flood the server.
        var LastFocusCheck = DateTime.UtcNow;
        Activated += async (_, __) =>
        {
            // LastFocusCheck starts at construction, so activations in the first two minutes are
            // ignored. For example, an activation at 1:30 returns, while one at 2:10 checks and
            // resets the clock.
            if (DateTime.UtcNow - LastFocusCheck < TimeSpan.FromMinutes(2)) return;
            LastFocusCheck = DateTime.UtcNow;
            foreach (var S in Sessions.Where(S => S.Idle)) await S.Check();
        };
        if (StartHidden)
        {
            TrimMemory(); // nothing is on screen yet
        }
        else
        {
            Show();
        }
    }

    /// <summary>
    /// Draws a perspective grid into Floor: lines converging toward the top centre, crossed by
    /// horizontal rows spaced closer near the top.
    /// </summary>
    void DrawFloor()
    {
        var W = ActualWidth;
        var H = Floor.Height;
        // Bottom ends are 72 units apart and span from 1.5 widths left of centre to 1.5 widths
        // right, so many start off-screen.
        var Cx = W / 2;
        // Each top end is pulled toward the centre by Far/(Far+H) = 0.7/1.7, about 0.41. With
        // W=1000, a line starting at X=0 ends at 500 - 500*0.41, about 294.
        var Far = H * 0.7;
        var Radial = new StreamGeometry();
        using (var C = Radial.Open())
            for (var X = Cx - W * 1.5; X <= Cx + W * 1.5; X += 72)
            {
                C.BeginFigure(new Point(X, H), false, false);
                C.LineTo(new Point(Cx + (X - Cx) * Far / (Far + H), 0), true, false);
            }
        var Rings = new StreamGeometry();
        using (var C = Rings.Open())
            for (var I = 1; I <= 9; I++)
            {
                // Y = H*(I/9)^1.8, so rows bunch near the top: I=1 gives about 0.019H and I=9
                // gives exactly H.
                var Y = H * Math.Pow(I / 9.0, 1.8);
                C.BeginFigure(new Point(0, Y), false, false);
                C.LineTo(new Point(W, Y), true, false);
            }
        // Frozen geometries are read-only, so WPF does no change tracking for them.
        Radial.Freeze(); Rings.Freeze();
        Floor.Children.Add(new System.Windows.Shapes.Path { Data = Radial, Stroke = new SolidColorBrush(Color.FromArgb(0x50, 0x3A, 0xE8, 0xFF)), StrokeThickness = 1 });
        Floor.Children.Add(new System.Windows.Shapes.Path { Data = Rings, Stroke = new SolidColorBrush(Color.FromArgb(0x50, 0x8B, 0x5C, 0xFF)), StrokeThickness = 1 });
    }

    // ---- Navigation ----

    static T? VisualChild<T>(DependencyObject Parent) where T : DependencyObject
    {
        // Depth-first search in child order. It returns the first descendant of type T, never
        // Parent itself, or null if there is none.
        for (var I = 0; I < System.Windows.Media.VisualTreeHelper.GetChildrenCount(Parent); I++)
        {
            var Child = System.Windows.Media.VisualTreeHelper.GetChild(Parent, I);
            if (Child is T Found) return Found;
            var Deeper = VisualChild<T>(Child);
            if (Deeper != null) return Deeper;
        }
        return null;
    }

    void OnGameSelected(object Sender, RoutedEventArgs E)
    {
        // The sender's DataContext is the session of the clicked library entry.
        Current = (GameSession)((FrameworkElement)Sender).DataContext;
        HomePage.DataContext = Current;
        HomeTab.IsChecked = true;
        // Settings are written only when the selection actually changes, so reselecting the same
        // game causes no save.
        if (Settings.Current.LastGame != Current.Game.Id)
        {
            Settings.Current.LastGame = Current.Game.Id;
            Settings.Current.Save();
        }
    }

    void OnTab(object Sender, RoutedEventArgs E)
    {
        // Returns while any page field is still null, as happens when a tab's checked state is
        // applied before every page is built.
        if (HomePage == null || ProfilePage == null || SettingsPage == null || SocialPage == null || HelpPage == null) return;
        HelpPage.Visibility = Sender == HelpTab ? Visibility.Visible : Visibility.Collapsed;
        if (Sender == HelpTab) _ = Support.I.RefreshStatus();
        SocialPage.Visibility = Sender == SocialTab ? Visibility.Visible : Visibility.Collapsed;
        // Tells Social.I whether the chat page is on screen. On entering it, the current friend is
        // passed back through Select.
        Social.I.Viewing = Sender == SocialTab;
        if (Sender == SocialTab && Social.I.Selected != null) Social.I.Select(Social.I.Selected);
        HomePage.Visibility = Sender == HomeTab ? Visibility.Visible : Visibility.Collapsed;
        ProfilePage.Visibility = Sender == ProfileTab ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = Sender == SettingsTab ? Visibility.Visible : Visibility.Collapsed;
        if (Sender == ProfileTab) _ = Account.I.Refresh();
    }

    // ---- Actions ----

    GameSession SessionOf(object Sender) =>
        ((FrameworkElement)Sender).DataContext as GameSession ?? Current!;

    /// <summary>
    /// Buttons inside per-game templates carry their own session as DataContext. Other buttons fall
    /// back to Current, and the ! assumes one is selected.
    /// </summary>
    async void OnAction(object Sender, RoutedEventArgs E) => await SessionOf(Sender).DoAction(this);
    async void OnVerify(object Sender, RoutedEventArgs E) => await SessionOf(Sender).Run(true);
    void OnOpenFolder(object Sender, RoutedEventArgs E) => SessionOf(Sender).OpenFolder();
    void OnPatchNotes(object Sender, RoutedEventArgs E) => SessionOf(Sender).OpenPatchNotes();

    async void OnChooseFolder(object Sender, RoutedEventArgs E)
    {
        var S = SessionOf(Sender);
        // The session is rechecked only when ChooseFolder returns true.
        if (S.ChooseFolder(this, false))
        {
            await S.Check();
        }
    }

    void OnAvatar(object Sender, RoutedEventArgs E) => ProfileTab.IsChecked = true;

    async void OnAvatarPick(object Sender, RoutedEventArgs E)
    {
        var Key = (string)((FrameworkElement)Sender).Tag;
        // An empty Tag is sent as null.
        var Error = await Account.I.SetAvatar(Key == "" ? null : Key);
        if (Error != null) Log.Info("avatar: " + Error);
    }

    // ---- Account ----

    void OnToggleRegister(object Sender, RoutedEventArgs E)
    {
        // Each label is reread through Loc, so it follows the current language. A stale error is
        // hidden on every switch.
        Registering = !Registering;
        SignInKicker.Content = Loc.T(Registering ? "RegisterTitle" : "SignInTitle");
        SignInButton.Content = Loc.T(Registering ? "CreateAccount" : "SignIn");
        ToggleRegister.Content = Loc.T(Registering ? "HaveAccount" : "NoAccount");
        SignInHint.Text = Loc.T("UsernameHint") + " · " + Loc.T("PasswordHint");
        SignInHint.Visibility = Registering ? Visibility.Visible : Visibility.Collapsed;
        TermsRow.Visibility = Registering ? Visibility.Visible : Visibility.Collapsed;
        EmailRow.Visibility = Registering ? Visibility.Visible : Visibility.Collapsed;
        ForgotLink.Visibility = Registering ? Visibility.Collapsed : Visibility.Visible;
        SignInError.Visibility = Visibility.Collapsed;
    }

    void OnTermsLink(object Sender, RoutedEventArgs E)
    {
        try { Process.Start(new ProcessStartInfo("https://game-portal.example/cgu.html") { UseShellExecute = true }); } catch (Exception Error) { Log.Error("terms link", Error); }
    }

    void OnForgotLink(object Sender, RoutedEventArgs E)
    {
        try { Process.Start(new ProcessStartInfo("https://game-portal.example/compte.html#oubli") { UseShellExecute = true }); } catch (Exception Error) { Log.Error("forgot link", Error); }
    }

    void OnSignInKey(object Sender, System.Windows.Input.KeyEventArgs E)
    {
        // null! is passed because OnSignIn never reads its event arguments.
        if (E.Key == System.Windows.Input.Key.Return) OnSignIn(Sender, null!);
    }

    async void OnSignIn(object Sender, RoutedEventArgs E)
    {
        // An empty username or password returns silently.
        if (UserBox.Text.Trim().Length == 0 || PassBox.Password.Length == 0) return;

        var Email = EmailBox.Text.Trim();
        if (Registering && (!Email.Contains("@") || !Email.Contains(".")))
        {
            SignInError.Text = Loc.T("EmailRequired");
            SignInError.Visibility = Visibility.Visible;
            return;
        }
        if (Registering && TermsBox.IsChecked != true)
        {
            SignInError.Text = Loc.T("TermsRequired");
            SignInError.Visibility = Visibility.Visible;
            return;
        }
        // The button is disabled during the call, so a second click cannot start another sign-in.
        SignInButton.IsEnabled = false;
        var Error = await Account.I.SignIn(UserBox.Text.Trim(), PassBox.Password, Registering, Email);
        SignInButton.IsEnabled = true;
        // The password is cleared whether or not the call succeeded. A null Error means success
        // and hides the message.
        PassBox.Clear();
        SignInError.Text = Error ?? "";
        SignInError.Visibility = Error == null ? Visibility.Collapsed : Visibility.Visible;
    }

    async void OnSignOut(object Sender, RoutedEventArgs E) => await Account.I.SignOut();

    async void OnChangePassword(object Sender, RoutedEventArgs E)
    {
        // A mismatch is reported locally without calling Account.I.ChangePassword.
        var Error = NewPass.Password != ConfirmPass.Password
            ? Loc.T("PasswordMismatch")
            : await Account.I.ChangePassword(CurrentPass.Password, NewPass.Password);
        // Fields are cleared only on success, so after a failure the entries stay in place to
        // correct.
        if (Error == null) { CurrentPass.Clear(); NewPass.Clear(); ConfirmPass.Clear(); }
        PasswordMessage.Text = Error ?? Loc.T("PasswordChanged");
        PasswordMessage.Foreground = Error == null ? (Brush)FindResource("Cyan") : new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x6A));
        PasswordMessage.Visibility = Visibility.Visible;
    }

    // ---- Society ----

    void ShowSocialMessage(string? Error, string? Done = null)
    {
        // Error takes precedence over Done, and with neither the label hides. For example,
        // OnAcceptRequest passes no Done, so a success clears the message.
        SocialMessage.Text = Error ?? Done ?? "";
        SocialMessage.Foreground = Error != null ? new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x6A)) : (Brush)FindResource("Cyan");
        SocialMessage.Visibility = SocialMessage.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    static string? TagOf(object Sender) => ((FrameworkElement)Sender).Tag as string;

    async void OnAddFriend(object Sender, RoutedEventArgs E)
    {
        var Name = AddFriendBox.Text.Trim();
        if (Name.Length == 0) return;
        var Error = await Social.I.AddFriend(Name);
        if (Error == null) AddFriendBox.Clear();
        // On success, shows RequestSent with the name.
        ShowSocialMessage(Error, Loc.F("RequestSent", Name));
    }

    void OnAddFriendKey(object Sender, System.Windows.Input.KeyEventArgs E)
    {
        if (E.Key == System.Windows.Input.Key.Return) OnAddFriend(Sender, null!);
    }

    async void OnAcceptRequest(object Sender, RoutedEventArgs E) => ShowSocialMessage(await Social.I.Accept(TagOf(Sender)));
    async void OnDeclineRequest(object Sender, RoutedEventArgs E) => ShowSocialMessage(await Social.I.Remove(TagOf(Sender)));

    async void OnAcceptInvite(object Sender, RoutedEventArgs E)
    {
        // Captured before AcceptInvite runs, so the success text names the inviter read at click
        // time.
        var From = Social.I.InviteFrom;
        ShowSocialMessage(await Social.I.AcceptInvite(), Loc.F("Joined", From));
    }

    async void OnDeclineInvite(object Sender, RoutedEventArgs E) => ShowSocialMessage(await Social.I.DeclineInvite());

    void OnFriendClick(object Sender, RoutedEventArgs E)
    {
        Social.I.Select((Friend)((FrameworkElement)Sender).Tag);
    }

    async void OnInviteFriend(object Sender, RoutedEventArgs E)
    {
        var Name = Social.I.Selected?.Username;
        ShowSocialMessage(await Social.I.InviteToParty(Name), Loc.F("InviteSent", Name!));
    }

    async void OnRemoveFriend(object Sender, RoutedEventArgs E)
    {
        var Name = Social.I.Selected?.Username;
        // Nothing happens without a selected friend or a Yes answer.
        if (Name == null || MessageBox.Show(this, Loc.T("RemoveFriend") + " " + Name + " ?", "Protocol Rift", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        var Error = await Social.I.Remove(Name);
        // The selection is cleared only when removal succeeded.
        if (Error == null) Social.I.Select(null);
        ShowSocialMessage(Error);
    }

    async void OnBlockFriend(object Sender, RoutedEventArgs E)
    {
        var Name = Social.I.Selected?.Username;
        if (Name == null || MessageBox.Show(this, Loc.T("Block") + " " + Name + " ?", "Protocol Rift", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var Error = await Social.I.Block(Name);
        if (Error == null) Social.I.Select(null);
        ShowSocialMessage(Error);
    }

    async void OnSendMessage(object Sender, RoutedEventArgs E)
    {
        var Text = ChatInput.Text;
        if (string.IsNullOrWhiteSpace(Text)) return;
        // The input is cleared before the await and restored on failure, so the typed text is not
        // lost.
        ChatInput.Clear();
        var Error = await Social.I.Send(Text);
        if (Error != null) { ChatInput.Text = Text; ShowSocialMessage(Error); }
    }

    void OnMessageKey(object Sender, System.Windows.Input.KeyEventArgs E)
    {
        if (E.Key == System.Windows.Input.Key.Return) OnSendMessage(Sender, null!);
    }

    async void OnMyStatus(object Sender, RoutedEventArgs E)
    {
        if (MeAway == null) return; // fires while the page is still building
        Social.I.ManualAway = MeAway.IsChecked == true;
        await Social.I.PollSlow();
    }

    // ---- Help ----

    void OnNewsLink(object Sender, RoutedEventArgs E)
    {
        var Link = TagOf(Sender);
        // Only absolute http or https links are opened. Any other Tag value is ignored.
        if (Link != null && Uri.TryCreate(Link, UriKind.Absolute, out var Target)
            && (Target.Scheme == Uri.UriSchemeHttp || Target.Scheme == Uri.UriSchemeHttps))
            Process.Start(Target.AbsoluteUri);
    }

    void OnWebsite(object Sender, RoutedEventArgs E) => Process.Start("https://game-portal.example/");

    void OnStatusDot(object Sender, MouseButtonEventArgs E) => HelpTab.IsChecked = true;

    async void OnRefreshStatus(object Sender, RoutedEventArgs E) => await Support.I.RefreshStatus();

    void OnCopyDiagnostic(object Sender, RoutedEventArgs E)
    {
        Clipboard.SetText(Support.Diagnostic(Sessions));
        DiagnosticMessage.Text = Loc.T("Copied");
        DiagnosticMessage.Visibility = Visibility.Visible;
    }

    async void OnSendReport(object Sender, RoutedEventArgs E)
    {
        // Category is the Tag of the checked category button. The diagnostic is attached only when
        // its box is checked.
        var Category = ReportCategories.Children.OfType<RadioButton>().First(R => R.IsChecked == true).Tag as string;
        SendReportButton.IsEnabled = false;
        var (Error, Summary) = await Support.I.Send(Category, ReportText.Text,
            AttachDiagnostic.IsChecked == true ? Support.Diagnostic(Sessions) : null);
        SendReportButton.IsEnabled = true;
        if (Error == null) ReportText.Clear();
        // On success, ReportSent is formatted with the Summary that Support.I.Send returned.
        ReportMessage.Text = Error ?? Loc.F("ReportSent", Summary);
        ReportMessage.Foreground = Error != null ? new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x6A)) : (Brush)FindResource("Cyan");
        ReportMessage.Visibility = Visibility.Visible;
    }

    // ---- Settings ----

    void LoadSettings()
    {
        // Copies Settings.Current into the controls while Loading is still true.
        var S = Settings.Current;
        (S.Language == "fr" ? LangFr : LangEn).IsChecked = true;
        StartWithWindowsBox.IsChecked = S.StartWithWindows;
        StartMinimizedBox.IsChecked = S.StartMinimized;
        CloseToTrayBox.IsChecked = S.CloseToTray;
        NotificationsBox.IsChecked = S.Notifications;
        (S.WhenPlaying == OnGameLaunch.Close ? PlayClose : S.WhenPlaying == OnGameLaunch.Keep ? PlayKeep : PlayTray).IsChecked = true;
        (SpeedChoices.Children.OfType<RadioButton>().FirstOrDefault(R => (string)R.Tag == S.DownloadLimitMBps.ToString())
            ?? (RadioButton)SpeedChoices.Children[0]).IsChecked = true;
        // The speed button whose Tag equals DownloadLimitMBps as text is checked, or the first
        // child when none matches. Loading is cleared only after every control is set.
        Loading = false;
    }

    void OnSettingChanged(object Sender, RoutedEventArgs E)
    {
        if (Loading) return;
        var S = Settings.Current;
        S.StartWithWindows = StartWithWindowsBox.IsChecked == true;
        S.StartMinimized = StartMinimizedBox.IsChecked == true;
        S.CloseToTray = CloseToTrayBox.IsChecked == true;
        S.Notifications = NotificationsBox.IsChecked == true;
        // Tray is chosen when neither Close nor Keep is checked.
        S.WhenPlaying = PlayClose.IsChecked == true ? OnGameLaunch.Close : PlayKeep.IsChecked == true ? OnGameLaunch.Keep : OnGameLaunch.Tray;
        S.Save();
    }

    void OnSpeed(object Sender, RoutedEventArgs E)
    {
        if (Loading) return;
        // The button's Tag must hold an integer string, which becomes the download limit.
        Settings.Current.DownloadLimitMBps = int.Parse((string)((FrameworkElement)Sender).Tag);
        Settings.Current.Save();
    }

    async void OnUninstall(object Sender, RoutedEventArgs E) => await SessionOf(Sender).Uninstall(this);

    void OnLanguage(object Sender, RoutedEventArgs E)
    {
        if (Loading) return;
        Settings.Current.Language = Sender == LangFr ? "fr" : "en";
        Settings.Current.Save();
        // Loc.I.Changed raises the change the constructor listens to, which rewrites the version
        // text and rebuilds the tray menu.
        Loc.I.Changed();
    }

    /// <summary>
    /// The folder is created first so explorer opens an existing path.
    /// </summary>
    void OnOpenLogs(object Sender, RoutedEventArgs E) { Directory.CreateDirectory(Log.Folder); Process.Start("explorer.exe", Log.Folder); }

    // ---- Tray and launch behaviour ----

    void CreateTray()
    {
        // The icon is taken from the running executable's file.
        Tray = new Forms.NotifyIcon
        {
            Icon = Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName)!,
            Text = "Protocol Rift",
            Visible = true
        };
        // A left click opens the window; the context menu handles other clicks.
        Tray.MouseClick += (_, E) => { if (E.Button == Forms.MouseButtons.Left) ShowFromTray(); };
        BuildTrayMenu();
    }

    void BuildTrayMenu()
    {
        var Menu = new Forms.ContextMenuStrip();
        Menu.Items.Add(Loc.T("TrayOpen"), null, (_, __) => ShowFromTray());
        Menu.Items.Add(Loc.T("TrayQuit"), null, (_, __) => QuitLauncher(true));
        // BuildTrayMenu reruns on every language change, so the previous menu is disposed before
        // it is replaced.
        Tray!.ContextMenuStrip?.Dispose();
        Tray.ContextMenuStrip = Menu;
    }

    void ShowNotification(string Message)
    {
        // A balloon appears only when notifications are enabled and the window is hidden or
        // minimized.
        if (Settings.Current.Notifications && (!IsVisible || WindowState == WindowState.Minimized))
            Tray!.ShowBalloonTip(4000, "Protocol Rift", Message, Forms.ToolTipIcon.Info);
    }

    void HideToTray()
    {
        Hide();
        // The hint appears at most once per run, and never when hiding for a game.
        if (!TrayHintShown && Settings.Current.Notifications && !HiddenForGame)
        {
            TrayHintShown = true;
            Tray!.ShowBalloonTip(3000, "Protocol Rift", Loc.T("TrayHint"), Forms.ToolTipIcon.None);
        }
        TrimMemory();
    }

    public void ShowFromTray()
    {
        Show();
        // Show alone does not restore a minimized window.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    static void TrimMemory()
    {
        // A full collection followed by pending finalizers, run while the window is hidden or
        // minimized.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    void OnGameStarted(GameSession S)
    {
        // Leave the processor to the game while it runs.
        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
        // Keep is the default branch: it minimizes and trims memory.
        switch (Settings.Current.WhenPlaying)
        {
            case OnGameLaunch.Tray: HiddenForGame = true; HideToTray(); break;
            case OnGameLaunch.Close: QuitLauncher(false); break;
            default:
                WindowState = WindowState.Minimized;
                TrimMemory();
                break;
        }
    }

    void OnGameExited(GameSession S)
    {
        // Normal priority returns only when no session is still playing, for example after the
        // second of two games exits.
        if (!Sessions.Any(O => O.IsPlaying))
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
        // A window hidden for a game comes back; one minimized under Keep is restored instead.
        if (HiddenForGame)
        {
            HiddenForGame = false;
            ShowFromTray();
        }
        else if (WindowState == WindowState.Minimized && Settings.Current.WhenPlaying == OnGameLaunch.Keep)
        {
            WindowState = WindowState.Normal;
        }
    }

    void QuitLauncher(bool Ask)
    {
        // Confirmation is asked only when Ask is true and some session is busy. OnGameStarted
        // passes false, so choosing Close quits without asking.
        if (Ask && Sessions.Any(S => S.IsBusy))
        {
            ShowFromTray();
            if (MessageBox.Show(this, Loc.T("QuitDuringUpdate"), "Protocol Rift", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
        }
        // Every session's update is cancelled before App.Quit.
        foreach (var S in Sessions) S.CancelUpdate();
        App.Quit();
    }

    // ---- Window chrome ----

    void OnDrag(object S, MouseButtonEventArgs E) { if (E.ButtonState == MouseButtonState.Pressed) DragMove(); }
    void OnMinimize(object S, RoutedEventArgs E) => WindowState = WindowState.Minimized;
    void OnClose(object S, RoutedEventArgs E)
    {
        // With CloseToTray set, the close button only hides the window.
        if (Settings.Current.CloseToTray) { HideToTray(); return; }
        QuitLauncher(true);
    }
    protected override void OnClosing(System.ComponentModel.CancelEventArgs E)
    {
        // Once App.Quitting is set, the close proceeds. Otherwise it is cancelled and routed
        // through OnClose, so the system close obeys CloseToTray too.
        if (App.Quitting) return;
        E.Cancel = true; // every exit goes through QuitLauncher
        OnClose(this, null!);
    }

}
