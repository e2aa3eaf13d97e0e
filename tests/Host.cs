/*
 * Boots the example host once for all match tests and collects every BepInEx log line as text, so
 * tests can assert on messages.
 */
using System.Collections.Generic;
using System.Linq;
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
            // The lock and the started flag make the start happen once per process, however many
            // Host objects are built. The listener is added before Start so start-up messages are
            // captured too.
            lock (gate)
            {
                if (started) return;
                Logger.Listeners.Add(this);
                ExampleHost.Start(typeof(Plugin).Assembly.Location);
                started = true;
            }
        }

        /// <summary>
        /// Locked so that adding a log line cannot interleave with another writer or with a test
        /// reading the list.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Log) Log.Add(eventArgs.Data.ToString()); }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<Host> { }

    /// <summary>What the match tests read of the example's match: its two players and its platforms.</summary>
    public static class Match
    {
        public static Player One => ExampleHost.Player(1);
        public static Player Two => ExampleHost.Player(2);
        public static PlayerBody Body(Player player) => player.slime.GetComponent<PlayerBody>();
        public static Vec2 At(Player player) => Body(player).position;
        public static bool Grounded(Player player) => player.slime.GetComponent<PlayerPhysics>().IsGrounded();
        /// <summary>
        /// Throws if no platform's name starts with the given text.
        /// </summary>
        public static StickyRoundedRectangle Platform(string name) => UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>().First(x => x.name.StartsWith(name));
    }
}
