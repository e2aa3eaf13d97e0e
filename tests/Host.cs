using System.Collections.Generic;
using BepInEx.Logging;
using Xunit;

namespace BoplArsenal.Tests
{
    /// <summary>Boots the example host once per test run: Harmony patches are process-wide.</summary>
    public sealed class Host : ILogListener
    {
        static readonly object gate = new object();
        static bool started;
        public static readonly List<string> Log = new List<string>();

        public Host()
        {
            lock (gate)
            {
                if (started) return;
                Logger.Listeners.Add(this);
                ExampleHost.Start(typeof(Plugin).Assembly.Location);
                started = true;
            }
        }

        public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Log) Log.Add(eventArgs.Data.ToString()); }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<Host> { }
}
