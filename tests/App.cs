using System;
using System.IO;

namespace ProtocolRiftLauncher
{
    // Test-only stand-in for App (src/Program.cs): the real one derives from WPF's Application,
    // which cannot load under Mono. It holds just the two members the logic files read, computed
    // the same way.
    static class App
    {
        public const string Version = "1.1.9";

        public static readonly string Home =
            Environment.GetEnvironmentVariable("PROTOCOLRIFT_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProtocolRift");
    }
}
