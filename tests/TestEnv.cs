using System.Runtime.CompilerServices;
using IxbeNor.App.Core;
using IxbeNor.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxbeNor.Tests
{
    /// <summary>Shared test state: HOME in a temporary folder, one service stand-in on 127.0.0.1.</summary>
    public static class TestEnv
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "ixbenor-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            // Each MainActivity keeps a pool thread for its notification check loop: leave room for the rest.
            ThreadPool.SetMinThreads(64, 64);
        }

        private static readonly Lazy<StandInServer> _server = new Lazy<StandInServer>(() => StandInServer.Start());

        /// <summary>The running stand-in; the core's ServerUri points at it.</summary>
        public static StandInServer Server
        {
            get
            {
                var s = _server.Value;
                IxbeNorManager.Instance.ServerUri = s.BaseUri;
                return s;
            }
        }
    }
}
