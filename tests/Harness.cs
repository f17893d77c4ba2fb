using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ProtocolRiftStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProtocolRiftLauncher.Tests
{
    // Every test class derives from this: the first one starts the stand-in server and points the
    // launcher's home and API at a fresh folder and at that server, before any project class loads.
    public abstract class Harness
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "protocolrift-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly StandInServer Server = Start();
        static int Count;

        // Explicit, so it runs before the first test object and with it the first project class.
        static Harness() { }

        static StandInServer Start()
        {
            var Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            int Port = ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("PROTOCOLRIFT_HOME", Home);
            var S = new StandInServer(Port, Path.Combine(Home, "cdn"));
            Environment.SetEnvironmentVariable("PROTOCOLRIFT_API", S.Url);
            return S;
        }

        protected Harness() => Reset();

        // Kept out of the constructor: Mono initialises the classes a method uses when it compiles
        // it, and the constructor compiles before the static constructor above has run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Reset()
        {
            Account.I.SignOut().Wait();
            Settings.Current.Language = "en";
        }

        // A name no earlier test has used.
        protected static string NewName(string Prefix = "p") => Prefix + ++Count + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);

        protected static async Task<string> Registered()
        {
            string Name = NewName();
            Assert.Null(await Account.I.SignIn(Name, "password1", true, Name + "@mail.test"));
            return Name;
        }
    }
}
