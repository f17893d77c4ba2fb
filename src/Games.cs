namespace ProtocolRiftLauncher
{
    // One game the launcher installs and starts.
    public class GameDef
    {
        public string Id      { get; set; }
        public string Name    { get; set; }
        public string BaseUrl { get; set; }   // where the publisher's out folder is served
        public string Exe     { get; set; }   // the game's executable, relative to its folder
    }

    public static class Games
    {
        public static readonly GameDef[] All =
        {
            new GameDef { Id = "protocol-rift", Name = "Protocol Rift", BaseUrl = Account.Api + "/games/protocol-rift/", Exe = "Protocol_FPS.exe" },
        };
    }
}
