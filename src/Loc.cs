/*
 * Holds the launcher's texts as two key-to-text tables and picks one from
 * Settings.Current.Language on every lookup, so a language switch needs no reload, only a Changed
 * call. T looks a key up and falls back to the key itself. F fills the looked-up text's
 * placeholders with string.Format, and the indexer lets XAML bind by key. Changed raises the
 * indexer's change on the shared instance I, so every binding reads its text again; GameSession
 * listens to the same event to refresh its action text.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace ProtocolRiftLauncher
{
    // The launcher's texts in English and French. The XAML binds them through the indexer
    // ({Binding [Key], Source={x:Static local:Loc.I}}), the code reads them with T and F.
    public class Loc : INotifyPropertyChanged
    {
        /// <summary>
        /// The single instance that bindings and listeners attach to; the lookups are static and
        /// need no instance.
        /// </summary>
        public static readonly Loc I = new Loc();

        /// <summary>
        /// Raised only by Changed, always with the indexer's name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// XAML bindings come through here and simply forward to T, so bound text and code text
        /// share the same fallback to the key.
        /// </summary>
        public string this[string Key] => T(Key);

        // The text in the launcher's language. An unknown key shows as itself.
        public static string T(string Key) =>
            (Settings.Current.Language == "fr" ? Fr : En).TryGetValue(Key, out string Text) ? Text : Key;

        /// <summary>
        /// Args fill the text's {n} placeholders by position, so StatusUpdate with 1.2 installed
        /// and 1.3 published reads "Update available: 1.2 → 1.3". A missing key is formatted as the
        /// key, which has no placeholders. string.Format throws if a text names a placeholder
        /// beyond the Args given.
        /// </summary>
        public static string F(string Key, params object[] Args) => string.Format(T(Key), Args);

        /// <summary>
        /// "Item[]" is the indexer's change, so every [Key] binding reads its text again.
        /// </summary>
        public void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));

        /// <summary>
        /// The English table. A key absent from the active table shows as the raw key. Checking,
        /// Install, Update and Play double as the names of GameSession's next action, and Playing
        /// serves both the action button and a friend's status. Placeholders are filled in the
        /// order callers pass them: StatusUpdate takes installed then published version,
        /// UpdateAvailable and UpdateDone take game name then version, and NewWhisper takes sender
        /// then text.
        /// </summary>
        internal static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            ["Home"] = "Home", ["Social"] = "Social", ["Profile"] = "Profile", ["Help"] = "Help", ["Settings"] = "Settings",
            ["PatchNotes"] = "Patch notes", ["Verify"] = "Verify files", ["OpenFolder"] = "Open folder",
            ["ChooseFolder"] = "Choose folder", ["Uninstall"] = "Uninstall",
            ["Install"] = "Install", ["Update"] = "Update", ["Play"] = "Play", ["Cancel"] = "Cancel", ["Checking"] = "Checking…",
            ["StatusNotInstalled"] = "Not installed · version {0} available", ["StatusUpdate"] = "Update available: {0} → {1}",
            ["StatusReady"] = "Ready to play · version {0}", ["StatusOffline"] = "Offline · version {0} installed",
            ["StatusCancelled"] = "Update cancelled", ["StatusFailed"] = "Update failed: {0}",
            ["StatusLaunchFailed"] = "The game could not start: {0}", ["StatusVerifying"] = "Checking files…",
            ["StatusDownloading"] = "Downloading {0}", ["UpdateAvailable"] = "{0} {1} is available",
            ["UpdateDone"] = "{0} {1} is ready to play",
            ["UninstallConfirm"] = "Uninstall {0} from {1}?", ["Uninstalled"] = "{0} has been uninstalled.",
            ["Online"] = "Online", ["Away"] = "Away", ["Playing"] = "Playing", ["Offline"] = "Offline",
            ["AddFriend"] = "Add", ["Accept"] = "Accept", ["Decline"] = "Decline", ["Invite"] = "Invite to party",
            ["RemoveFriend"] = "Remove", ["Block"] = "Block", ["Send"] = "Send", ["SelectFriend"] = "Select a friend first.",
            ["RequestSent"] = "Friend request sent to {0}.", ["InviteSent"] = "Party invite sent to {0}.", ["Joined"] = "You joined {0}'s party.",
            ["NewRequest"] = "{0} wants to be your friend", ["NewInvite"] = "{0} invites you to their party", ["NewWhisper"] = "{0}: {1}",
            ["SignInTitle"] = "Sign in", ["RegisterTitle"] = "Create an account", ["SignIn"] = "Sign in",
            ["CreateAccount"] = "Create account", ["NoAccount"] = "No account yet?", ["HaveAccount"] = "I already have an account",
            ["ForgotPassword"] = "Forgot password?", ["Username"] = "Username", ["Password"] = "Password", ["Email"] = "Email",
            ["UsernameHint"] = "3 to 16 letters, digits or _", ["PasswordHint"] = "at least 8 characters",
            ["AcceptTerms"] = "I accept the terms of use", ["Terms"] = "Terms", ["EmailRequired"] = "Enter a valid email address.",
            ["TermsRequired"] = "You must accept the terms of use.", ["SignOut"] = "Sign out", ["Avatar"] = "Avatar",
            ["ChangePassword"] = "Change password", ["CurrentPassword"] = "Current password", ["NewPassword"] = "New password",
            ["ConfirmPassword"] = "Confirm new password", ["PasswordMismatch"] = "The new passwords do not match.",
            ["PasswordChanged"] = "Password changed.",
            ["LevelXp"] = "{0} / {1} xp", ["LevelMax"] = "Max level", ["Placement"] = "Placement {0} of {1} games",
            ["RankBronze"] = "Bronze", ["RankSilver"] = "Silver", ["RankGold"] = "Gold", ["RankPlatinum"] = "Platinum", ["RankDiamond"] = "Diamond",
            ["ErrCredentials"] = "Wrong username or password.", ["ErrBanned"] = "This account is banned.",
            ["ErrTaken"] = "This username is taken.", ["ErrUsername"] = "Invalid username.", ["ErrPassword"] = "Invalid password.",
            ["ErrEmail"] = "Invalid email address.", ["ErrEmailTaken"] = "This email address is already used.",
            ["ErrWrongPassword"] = "The current password is wrong.", ["ErrTooMany"] = "Too many requests, try again in a moment.",
            ["ErrUserNotFound"] = "No such player.", ["ErrSelf"] = "You cannot do that with yourself.",
            ["ErrAlreadyFriends"] = "You are already friends.", ["ErrRequestSent"] = "A request is already pending.",
            ["ErrBlocked"] = "This player cannot be added.", ["ErrNotFriends"] = "You are not friends.",
            ["ErrOfflineFriend"] = "This friend is offline.", ["ErrPartyFull"] = "The party is full.",
            ["ErrInParty"] = "This player is already in a party.", ["ErrInviteGone"] = "This invite is no longer valid.",
            ["ErrServer"] = "Server error ({0}).", ["ErrOffline"] = "The server cannot be reached.",
            ["ServerOk"] = "Servers online", ["ServerDegraded"] = "Servers degraded", ["ServerMaintenance"] = "Maintenance",
            ["ServerDown"] = "Servers unreachable", ["Refresh"] = "Refresh", ["CopyDiagnostic"] = "Copy diagnostic",
            ["Copied"] = "Diagnostic copied to the clipboard.", ["OpenLogs"] = "Open logs", ["Website"] = "Website",
            ["Report"] = "Report a problem", ["ReportBug"] = "Bug", ["ReportAccount"] = "Account", ["ReportPlayer"] = "Player",
            ["ReportOther"] = "Other", ["AttachDiagnostic"] = "Attach the diagnostic", ["SendReport"] = "Send report",
            ["ReportSent"] = "Report sent: {0}",
            ["Language"] = "Language", ["StartWithWindows"] = "Start with Windows", ["StartMinimized"] = "Start minimized",
            ["CloseToTray"] = "Closing keeps the launcher in the tray", ["Notifications"] = "Notifications",
            ["WhenPlaying"] = "When a game starts", ["PlayTray"] = "Hide to tray", ["PlayClose"] = "Close the launcher",
            ["PlayKeep"] = "Minimize", ["DownloadLimit"] = "Download limit", ["Unlimited"] = "Unlimited",
            ["LauncherVersion"] = "Launcher version {0}", ["TrayOpen"] = "Open", ["TrayQuit"] = "Quit",
            ["TrayHint"] = "The launcher keeps running in the tray.", ["QuitDuringUpdate"] = "An update is running. Quit anyway?",
        };

        /// <summary>
        /// The French table uses the same keys. T never falls back to English, so a key missing
        /// here shows as the raw key while French is selected. Each text must keep the placeholder
        /// numbers of its English pair, because callers pass the same arguments whatever the
        /// language. For instance, StatusUpdate here also uses {0} for the installed version and
        /// {1} for the published one.
        /// </summary>
        internal static readonly Dictionary<string, string> Fr = new Dictionary<string, string>
        {
            ["Home"] = "Accueil", ["Social"] = "Social", ["Profile"] = "Profil", ["Help"] = "Aide", ["Settings"] = "Paramètres",
            ["PatchNotes"] = "Notes de version", ["Verify"] = "Vérifier les fichiers", ["OpenFolder"] = "Ouvrir le dossier",
            ["ChooseFolder"] = "Choisir le dossier", ["Uninstall"] = "Désinstaller",
            ["Install"] = "Installer", ["Update"] = "Mettre à jour", ["Play"] = "Jouer", ["Cancel"] = "Annuler", ["Checking"] = "Vérification…",
            ["StatusNotInstalled"] = "Non installé · version {0} disponible", ["StatusUpdate"] = "Mise à jour disponible : {0} → {1}",
            ["StatusReady"] = "Prêt à jouer · version {0}", ["StatusOffline"] = "Hors ligne · version {0} installée",
            ["StatusCancelled"] = "Mise à jour annulée", ["StatusFailed"] = "Échec de la mise à jour : {0}",
            ["StatusLaunchFailed"] = "Le jeu n'a pas pu démarrer : {0}", ["StatusVerifying"] = "Vérification des fichiers…",
            ["StatusDownloading"] = "Téléchargement de {0}", ["UpdateAvailable"] = "{0} {1} est disponible",
            ["UpdateDone"] = "{0} {1} est prêt",
            ["UninstallConfirm"] = "Désinstaller {0} de {1} ?", ["Uninstalled"] = "{0} a été désinstallé.",
            ["Online"] = "En ligne", ["Away"] = "Absent", ["Playing"] = "En jeu", ["Offline"] = "Hors ligne",
            ["AddFriend"] = "Ajouter", ["Accept"] = "Accepter", ["Decline"] = "Refuser", ["Invite"] = "Inviter dans le groupe",
            ["RemoveFriend"] = "Retirer", ["Block"] = "Bloquer", ["Send"] = "Envoyer", ["SelectFriend"] = "Choisissez d'abord un ami.",
            ["RequestSent"] = "Demande d'ami envoyée à {0}.", ["InviteSent"] = "Invitation envoyée à {0}.", ["Joined"] = "Vous avez rejoint le groupe de {0}.",
            ["NewRequest"] = "{0} veut devenir votre ami", ["NewInvite"] = "{0} vous invite dans son groupe", ["NewWhisper"] = "{0} : {1}",
            ["SignInTitle"] = "Connexion", ["RegisterTitle"] = "Créer un compte", ["SignIn"] = "Se connecter",
            ["CreateAccount"] = "Créer le compte", ["NoAccount"] = "Pas encore de compte ?", ["HaveAccount"] = "J'ai déjà un compte",
            ["ForgotPassword"] = "Mot de passe oublié ?", ["Username"] = "Nom d'utilisateur", ["Password"] = "Mot de passe", ["Email"] = "E-mail",
            ["UsernameHint"] = "3 à 16 lettres, chiffres ou _", ["PasswordHint"] = "au moins 8 caractères",
            ["AcceptTerms"] = "J'accepte les conditions d'utilisation", ["Terms"] = "CGU", ["EmailRequired"] = "Saisissez une adresse e-mail valide.",
            ["TermsRequired"] = "Vous devez accepter les conditions d'utilisation.", ["SignOut"] = "Se déconnecter", ["Avatar"] = "Avatar",
            ["ChangePassword"] = "Changer le mot de passe", ["CurrentPassword"] = "Mot de passe actuel", ["NewPassword"] = "Nouveau mot de passe",
            ["ConfirmPassword"] = "Confirmer le nouveau mot de passe", ["PasswordMismatch"] = "Les nouveaux mots de passe diffèrent.",
            ["PasswordChanged"] = "Mot de passe changé.",
            ["LevelXp"] = "{0} / {1} xp", ["LevelMax"] = "Niveau maximum", ["Placement"] = "Placement {0} sur {1} parties",
            ["RankBronze"] = "Bronze", ["RankSilver"] = "Argent", ["RankGold"] = "Or", ["RankPlatinum"] = "Platine", ["RankDiamond"] = "Diamant",
            ["ErrCredentials"] = "Nom d'utilisateur ou mot de passe incorrect.", ["ErrBanned"] = "Ce compte est banni.",
            ["ErrTaken"] = "Ce nom d'utilisateur est pris.", ["ErrUsername"] = "Nom d'utilisateur invalide.", ["ErrPassword"] = "Mot de passe invalide.",
            ["ErrEmail"] = "Adresse e-mail invalide.", ["ErrEmailTaken"] = "Cette adresse e-mail est déjà utilisée.",
            ["ErrWrongPassword"] = "Le mot de passe actuel est incorrect.", ["ErrTooMany"] = "Trop de demandes, réessayez dans un instant.",
            ["ErrUserNotFound"] = "Joueur introuvable.", ["ErrSelf"] = "Impossible avec vous-même.",
            ["ErrAlreadyFriends"] = "Vous êtes déjà amis.", ["ErrRequestSent"] = "Une demande est déjà en attente.",
            ["ErrBlocked"] = "Ce joueur ne peut pas être ajouté.", ["ErrNotFriends"] = "Vous n'êtes pas amis.",
            ["ErrOfflineFriend"] = "Cet ami est hors ligne.", ["ErrPartyFull"] = "Le groupe est complet.",
            ["ErrInParty"] = "Ce joueur est déjà dans un groupe.", ["ErrInviteGone"] = "Cette invitation n'est plus valable.",
            ["ErrServer"] = "Erreur du serveur ({0}).", ["ErrOffline"] = "Le serveur est injoignable.",
            ["ServerOk"] = "Serveurs en ligne", ["ServerDegraded"] = "Serveurs perturbés", ["ServerMaintenance"] = "Maintenance",
            ["ServerDown"] = "Serveurs injoignables", ["Refresh"] = "Actualiser", ["CopyDiagnostic"] = "Copier le diagnostic",
            ["Copied"] = "Diagnostic copié dans le presse-papiers.", ["OpenLogs"] = "Ouvrir les journaux", ["Website"] = "Site web",
            ["Report"] = "Signaler un problème", ["ReportBug"] = "Bug", ["ReportAccount"] = "Compte", ["ReportPlayer"] = "Joueur",
            ["ReportOther"] = "Autre", ["AttachDiagnostic"] = "Joindre le diagnostic", ["SendReport"] = "Envoyer",
            ["ReportSent"] = "Signalement envoyé : {0}",
            ["Language"] = "Langue", ["StartWithWindows"] = "Lancer avec Windows", ["StartMinimized"] = "Démarrer réduit",
            ["CloseToTray"] = "Fermer garde le launcher dans la zone de notification", ["Notifications"] = "Notifications",
            ["WhenPlaying"] = "Au lancement d'un jeu", ["PlayTray"] = "Masquer dans la zone de notification", ["PlayClose"] = "Fermer le launcher",
            ["PlayKeep"] = "Réduire", ["DownloadLimit"] = "Limite de téléchargement", ["Unlimited"] = "Illimitée",
            ["LauncherVersion"] = "Version du launcher {0}", ["TrayOpen"] = "Ouvrir", ["TrayQuit"] = "Quitter",
            ["TrayHint"] = "Le launcher reste ouvert dans la zone de notification.", ["QuitDuringUpdate"] = "Une mise à jour est en cours. Quitter quand même ?",
        };
    }
}
