using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ProtocolRiftStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    // Declared here because .NET Framework 4.8 lacks it; the compiler only needs the name.
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace ProtocolRiftLauncher.Tests
{
    // Every test class derives from this. When the test assembly loads, before any project class
    // can, the launcher's home is pointed at a fresh folder, and its API and website at the
    // stand-in server.
    public abstract class Harness
    {
        public static string Home { get; private set; }
        public static StandInServer Server { get; private set; }
        static int Count;

        [ModuleInitializer]
        internal static void Start()
        {
            Home = Path.Combine(Path.GetTempPath(), "protocolrift-tests-" + Guid.NewGuid().ToString("N"));
            var Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            int Port = ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();
            Directory.CreateDirectory(Home);
            Server = new StandInServer(Port, Path.Combine(Home, "cdn"));
            Environment.SetEnvironmentVariable("PROTOCOLRIFT_HOME", Home);
            Environment.SetEnvironmentVariable("PROTOCOLRIFT_API", Server.Url);
            Environment.SetEnvironmentVariable("PROTOCOLRIFT_SITE", Server.Url);
        }

        protected Harness()
        {
            Account.I.SignOut().Wait();
            Settings.Current.Language = "en";
        }

        // A name no earlier test has used.
        protected static string NewName() => "p" + ++Count + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);

        protected static async Task<string> Registered()
        {
            string Name = NewName();
            Assert.Null(await Account.I.SignIn(Name, "password1", true, Name + "@mail.test"));
            return Name;
        }
    }
}
