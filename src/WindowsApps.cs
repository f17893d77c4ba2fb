/*
 * Writes and removes a per-user uninstall entry under HKEY_CURRENT_USER, one key per game id, so
 * registering the same game again overwrites its values instead of adding a second entry.
 */
using Microsoft.Win32;

namespace ProtocolRiftLauncher
{
    // The game's entry in Windows' Apps & features, whose uninstall runs the launcher with
    // --uninstall <game id>.
    public static class WindowsApps
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        static string KeyOf(GameDef G) => Uninstall + "ProtocolRift." + G.Id;

        public static void Register(GameDef G, string Dir, string Version)
        {
            using (RegistryKey K = Registry.CurrentUser.CreateSubKey(KeyOf(G)))
            {
                K.SetValue("DisplayName", G.Name);
                // A null version is stored as an empty string.
                K.SetValue("DisplayVersion", Version ?? "");
                K.SetValue("InstallLocation", Dir);
                K.SetValue("Publisher", "Protocol Rift");
                // The launcher path is quoted so a folder with spaces still parses as one
                // argument.
                K.SetValue("UninstallString", "\"" + Settings.LauncherPath + "\" --uninstall " + G.Id);
            }
        }

        /// <summary>
        /// Passing false means a key that is already gone is ignored instead of throwing.
        /// </summary>
        public static void Unregister(GameDef G) => Registry.CurrentUser.DeleteSubKeyTree(KeyOf(G), false);
    }
}
