/*
 * Drives the random-ability pool through a shared host, with one process playing both lobby peers.
 * Tests change the pool through the menu, F8, or RandomLobbySettings.Toggle. They then check it in
 * RandomAbility draws, the config file, the "boplshift_random_pool" lobby value and the
 * start-request bytes. The toggles, SteamClient fields, GameLobby.isOnlineGame and the window's
 * Opened flag are static or long-lived, so they carry over between tests. The constructor and
 * Dispose both reset them. Switching SteamClient.SteamId between Owner and Client makes the
 * process act as the lobby owner or as the joining peer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace BoplArsenal.Tests
{
    /// <summary>The random pool as the plug-in starts it: its menu, config, draws, start request and lobby sync.</summary>
    [Collection("host")]
    public class RandomPoolTests : IDisposable
    {
        /// <summary>
        /// JoinLobby makes Owner the lobby's owner, so setting SteamId to Client turns this same
        /// process into the peer that reads the host's pool.
        /// </summary>
        const ulong Owner = 1, Client = 2;
        static NamedSpriteList Icons => GameContent.AbilityIcons;
        /// <summary>
        /// Indices below 2 are never toggled here, and the menu reports Count - 2 abilities in all,
        /// so the pool covers icons from index 2 up.
        /// </summary>
        static int Count => Icons.sprites.Count;
        static Lobby Lobby => SteamManager.instance.currentLobby;
        /// <summary>
        /// The window and its controls hang under the chain loader's manager object, so every
        /// lookup in these tests starts from it.
        /// </summary>
        static GameObject Kept => Chainloader.ManagerObject;

        /// <summary>
        /// Resetting in the constructor as well as in Dispose means a test starts clean even if an
        /// earlier test class left the pool or the lobby changed.
        /// </summary>
        public RandomPoolTests(Host host) { Dispose(); }

        /// <summary>Each test leaves the pool whole, offline and the window closed.</summary>
        public void Dispose()
        {
            GameLobby.isOnlineGame = false;
            SteamClient.IsValid = false;
            SteamClient.SteamId = default;
            Kept.GetComponent<RandomLobbySettings>().Opened = false;
            // Toggle flips a flag, so only disabled entries are toggled, which re-enables each
            // ability from index 2 up and leaves indices 0 and 1 alone.
            for (int i = 2; i < Count; i++) if (!RandomLobbySettings.IsEnabled(i)) RandomLobbySettings.Toggle(i);
        }

        static void Frame() => EngineLoop.RunFrame(1 / 60f);
        /// <summary>A frame after the half-second lobby poll is due.</summary>
        static void Poll() => EngineLoop.RunFrame(0.5f);
        /// <summary>
        /// The key is held for exactly one frame and then released, so the next Press of the same
        /// key registers as a fresh press.
        /// </summary>
        static void Press(KeyControl key) { key.Set(true); Frame(); key.Set(false); }
        /// <summary>
        /// Inactive children are searched too, so the closed window and its buttons are still
        /// found; First throws if the name is absent.
        /// </summary>
        static T Find<T>(string name) where T : Component => Kept.GetComponentsInChildren<T>(true).First(x => x.name == name);
        static string Label(Component card, string name) => card.GetComponentsInChildren<TextMeshProUGUI>(true).First(x => x.name == name).text;

        /// <summary>An online lobby owned by the host, with the given peer signed in.</summary>
        static void JoinLobby(ulong signedIn)
        {
            GameLobby.isOnlineGame = true;
            SteamClient.IsValid = true;
            SteamManager.instance.currentLobby = new Lobby(77) { Owner = Owner };
            SteamClient.SteamId = signedIn;
        }

        /// <summary>
        /// Even draws use the two-argument overload and odd draws the three-argument one with null,
        /// so both paths are checked; 1000 draws are expected to reach every enabled ability.
        /// </summary>
        static HashSet<string> Draws() => Enumerable.Range(0, 1000).Select(i => i % 2 == 0
            ? RandomAbility.GetRandomAbilityPrefab(Icons, Icons).name
            : RandomAbility.GetRandomAbilityPrefab(Icons, Icons, null).name).ToHashSet();

        /// <summary>
        /// The 7 and the two payload bytes are laid out as 7, 0, 0, 0, 1, 2 at the start, as the
        /// size-limited test shows. Encoding also fixes the pool used by the round's draws.
        /// </summary>
        static byte[] StartRequest(int length)
        {
            byte[] request = new byte[length];
            NetworkTools.EncodeStartRequest(request, 7, new byte[] { 1, 2 });
            return request;
        }

        [Fact]
        public void TheMenuDisablesAnAbilityThatIsSavedNeverDrawnAndReadByAClient()
        {
            SceneManager.LoadScene(GameContent.MenuScene);
            Frame();
            int mine = Icons.IndexOf("Mine");
            Button opener = Find<Button>("Random pool");
            Assert.Equal("RANDOM POOL", Label(opener, "Label"));
            opener.OnPointerClick(null);
            Frame();
            Assert.True(Find<RectTransform>("Random settings window").gameObject.activeSelf);
            // Next reaches the last of two pages and Previous returns to the first, where the Mine
            // card sits.
            Find<Button>("Next").OnPointerClick(null);
            Frame();
            Assert.Equal("2 / 2", Find<TextMeshProUGUI>("Page count").text);
            Find<Button>("Previous").OnPointerClick(null);
            Frame();
            // Cards are named by icon index minus 2, since the first two icons are not offered in
            // the grid.
            Button card = Find<Button>("Ability choice " + (mine - 2));
            Assert.Equal("mine", Label(card, "Ability name"));
            card.OnPointerClick(null);
            Frame();
            Assert.Equal("-", Label(card, "Included status"));
            // With one ability off, the count reads Count - 3 of Count - 2; with 20 icons, that is
            // "17 / 18 ABILITIES ENABLED".
            Assert.StartsWith(Count - 3 + " / " + (Count - 2) + " ABILITIES ENABLED", Find<TextMeshProUGUI>("Selection count").text);
            // The config value lists the disabled names; the next-start test writes such a list
            // and then only the one name left out of it is drawn.
            Assert.Contains("RandomAbilities = Mine", File.ReadAllLines(Kept.GetComponent<Plugin>().Config.ConfigFilePath));

            ExampleHost.StartMatch("Random");
            HashSet<string> drawn = Draws();
            Assert.DoesNotContain("Mine", drawn);
            // Every ability still enabled shows up among the draws, and Mine never does.
            Assert.Equal(Count - 3, drawn.Count);

            SceneManager.LoadScene(GameContent.MenuScene);
            JoinLobby(Owner);
            // As owner, the lobby poll publishes the pool under the lobby key.
            Poll();
            Assert.NotEmpty(Lobby.GetData("boplshift_random_pool"));
            // One process plays both peers: the client's own pool holds every ability until it reads the lobby.
            RandomLobbySettings.Toggle(mine);
            SteamClient.SteamId = Client;
            // As client, the poll reads the owner's value and overrides the local pool, so Mine is
            // off again while its neighbour stays on.
            Poll();
            Assert.False(RandomLobbySettings.IsEnabled(mine));
            Assert.True(RandomLobbySettings.IsEnabled(mine + 1));
        }

        [Fact]
        public void F8OpensTheWindowAndTheGridIgnoresKeysWhileItIsOpen()
        {
            SceneManager.LoadScene(GameContent.MenuScene);
            AbilityGrid grid = UnityEngine.Object.FindObjectOfType<AbilityGrid>();
            // The grid is initialised here so that its arrow-key selection can be compared with
            // the window open and shut.
            grid.Init(true);
            Press(Keyboard.current.f8Key);
            Assert.True(Find<RectTransform>("Random settings window").gameObject.activeSelf);
            Press(Keyboard.current.rightArrowKey);
            // While the window is open, the right arrow leaves the grid on its first icon; once
            // the window is shut, the same key moves it to 1.
            Assert.Equal(0, grid.SelectedIcon);
            Press(Keyboard.current.f8Key);
            Assert.False(Find<RectTransform>("Random settings window").gameObject.activeSelf);
            Press(Keyboard.current.rightArrowKey);
            Assert.Equal(1, grid.SelectedIcon);
        }

        [Fact]
        public void TheStartRequestCarriesTheRoundsPoolToAClient()
        {
            int mine = Icons.IndexOf("Mine");
            JoinLobby(Owner);
            RandomLobbySettings.Toggle(mine);
            // A buffer of StartRequestBufferSize has room for the pool, which the request carries
            // from offset 63 with the catalog hash of the icon names.
            byte[] request = StartRequest(NetworkTools.StartRequestBufferSize);
            bool[] sent = RandomPool.Decode(request, 63, Count, RandomPool.CatalogHash(Icons.sprites.Select(x => x.name).ToArray()));
            Assert.False(sent[mine]);
            Assert.True(sent[mine + 1]);
            // Enabling it again changes the next round, not this one.
            RandomLobbySettings.Toggle(mine);
            // The draws keep using the pool captured by the last start request, so re-enabling
            // Mine does not reach them yet.
            Assert.DoesNotContain("Mine", Draws());
            // Only a new start request captures the current pool, after which Mine can be drawn
            // again.
            StartRequest(NetworkTools.StartRequestBufferSize);
            Assert.Contains("Mine", Draws());

            SteamClient.SteamId = Client;
            // Reading the old request as the client returns its 7 and applies the pool it carried,
            // so Mine drops out of the draws again.
            Assert.Equal(7u, NetworkTools.ReadStartRequest(request));
            Assert.DoesNotContain("Mine", Draws());
        }

        [Fact]
        public void TheLastEnabledAbilityCannotBeDisabled()
        {
            // Disabling everything from index 2 up is refused at the last one. With 5 icons, 2 and
            // 3 go off and 4 stays on.
            for (int i = 2; i < Count; i++) RandomLobbySettings.Toggle(i);
            Assert.Equal(new[] { Count - 1 }, Enumerable.Range(0, Count).Where(RandomLobbySettings.IsEnabled));
        }

        [Fact]
        public void PoolsThatDoNotFitAreLeftAlone()
        {
            SceneManager.LoadScene(GameContent.MenuScene);
            JoinLobby(Owner);
            var pool = Enumerable.Repeat(true, Count).ToArray();
            pool[Icons.IndexOf("Mine")] = false;
            // A host whose catalog has one more ability.
            uint other = RandomPool.CatalogHash(Icons.sprites.Select(x => x.name).Append("Extra").ToArray());
            Lobby.SetData("boplshift_random_pool", Convert.ToBase64String(RandomPool.Encode(pool, other)));
            SteamClient.SteamId = Client;
            Poll();
            // The client ignores a lobby pool whose catalog hash differs from its own, so Mine
            // stays enabled.
            Assert.True(RandomLobbySettings.IsEnabled(Icons.IndexOf("Mine")));

            // A buffer of only StartRequestSize leaves no room for the pool, so just the 7 and the
            // payload are written and the rest stays zero.
            byte[] game = new byte[NetworkTools.StartRequestSize];
            new byte[] { 7, 0, 0, 0, 1, 2 }.CopyTo(game, 0);
            Assert.Equal(game, StartRequest(NetworkTools.StartRequestSize));
        }

        [Fact]
        public void TheSavedPoolIsReadAtTheNextStart()
        {
            // The plug-in folder is copied to a temporary directory and run through Example.dll in
            // its own process, so the config is read at a real start.
            string source = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string copy = Path.Combine(Path.GetTempPath(), "bopl-pool-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(copy, "config"));
            foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            // Every name from index 2 except Mine is listed, joined by "|", leaving Mine as the
            // only ability the Random slot can give.
            string excluded = string.Join("|", Icons.sprites.Skip(2).Select(x => x.name).Where(x => x != "Mine"));
            File.WriteAllText(Path.Combine(copy, "config", "local.boplarsenal.possession.cfg"), "[Lobby]\nRandomAbilities = " + excluded + "\n");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(source, "Example.dll"));
            start.ArgumentList.Add("Random");
            start.ArgumentList.Add("--plugin");
            start.ArgumentList.Add(Path.Combine(copy, "BoplArsenal.dll"));
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // The copy is removed before the assertion, so a failed check still leaves no
            // temporary folder.
            Directory.Delete(copy, true);
            Assert.Contains(output.Split('\n'), x => x.StartsWith("Player 1 ") && x.TrimEnd().EndsWith("slots: Mine(Clone)"));
        }
    }
}
