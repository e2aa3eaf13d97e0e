/*
 * Checks what the plug-in leaves behind once the example host has started it: its BepInEx
 * instance, config and Harmony patch, the ability icons and paged menu grid, localization, the
 * lobby version tag, world icon frames, level-boundary resets and sound bank playback. Most tests
 * read state shared with the running host. The broken-bank test instead copies the plug-in folder
 * and starts a separate process, so a failed start cannot disturb the shared host. The bank test
 * empties AbilityAudio's static clip table and then restores it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BoplFixedMath;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace BoplArsenal.Tests
{
    /// <summary>The plug-in as the example host starts it: load, menu registration and what hangs off them.</summary>
    [Collection("host")]
    public class StartTests
    {
        public StartTests(Host host) { }

        /// <summary>
        /// These are the 20 names expected after the game's own icons, in this order. The menu test
        /// requires the list to end with exactly these entries, starting at Possession.
        /// </summary>
        static readonly string[] Added =
        {
            "Possession", "Mirror", "Snatch", "Linked Portals", "Grand Slam", "Perfect Parry", "Swap Shot", "Trip Mine",
            "Turbo Fan", "Ice Shot", "Molotov Cocktail", "Awakening Shot", "Balloons", "Phase Step", "Chameleon",
            "Glue Gun", "Cake Toss", "Ability Roulette", "Gravity Flip", "Zero Gravity"
        };

        /// <summary>
        /// FindObjectsOfTypeAll also finds assets that are not in a loaded scene. First throws if
        /// the list is missing.
        /// </summary>
        static NamedSpriteList Icons => Resources.FindObjectsOfTypeAll<NamedSpriteList>().First(x => x.name == "AbilityIcons");

        [Fact]
        public void PluginStartsOnAKeptObjectAndPatchesTheGame()
        {
            Assert.Contains("Bopl Possession 1.0.0 loaded. Online validation pending.", Host.Log);
            var plugin = (Plugin)Chainloader.PluginInfos["local.boplarsenal.possession"].Instance;
            // An object in the DontDestroyOnLoad scene survives scene loads, so the plugin
            // outlives the menu and level switches used by other tests.
            Assert.Equal("DontDestroyOnLoad", plugin.gameObject.scene.name);
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "config", "local.boplarsenal.possession.cfg")));
            // GetPatchInfo reports every Harmony owner of the method's patches. The plugin's ID
            // must be among them.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Updater), nameof(Updater.TickSimulation)));
            Assert.Contains("local.boplarsenal.possession", patches.Owners);
        }

        [Fact]
        public void ABrokenBankStopsTheStartWithItsOwnError()
        {
            string source = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string copy = Path.Combine(Path.GetTempPath(), "bopl-broken-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(copy);
            // Every file next to the plug-in is copied so the second process finds the same files,
            // apart from the bank replaced on the next line.
            foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            // An arbitrary short byte sequence overwrites the copied bank.
            File.WriteAllBytes(Path.Combine(copy, "shift-sfx.bank"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 });
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(source, "Example.dll"));
            start.ArgumentList.Add("--plugin");
            // The host executable is started with --plugin pointing at the copied DLL.
            start.ArgumentList.Add(Path.Combine(copy, "BoplArsenal.dll"));
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            // The temporary folder is deleted before the asserts, so a failed assert does not
            // leave it behind.
            Directory.Delete(copy, true);
            Assert.Contains("Invalid Shift sound bank", output);
            Assert.DoesNotContain("loaded. Online validation pending", output);
            // Neither the load line nor any menu registration appears, so the start stopped at the
            // bank error.
            Assert.DoesNotContain("added to ability selection", output);
        }

        [Fact]
        public void SoundBankRejectsBadData()
        {
            // The bank loads once per process and the host has loaded it: the table is emptied
            // for this test and put back after it.
            var clips = (System.Collections.Generic.Dictionary<string, AudioClip>)typeof(AbilityAudio).GetField("clips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // A copy of the table is kept so the host's clips can be put back at the end.
            var loaded = new System.Collections.Generic.Dictionary<string, AudioClip>(clips);
            clips.Clear();
            string dir = Path.Combine(Path.GetTempPath(), "bank-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            void Write(Action<BinaryWriter> body)
            {
                // File.Create truncates the file, so each Write replaces the previous bank. The
                // using block closes the file before Load reads it.
                using var writer = new BinaryWriter(File.Create(Path.Combine(dir, "shift-sfx.bank")));
                body(writer);
            }
            // This write uses a different tag from the BSS1 used in the later writes, and the
            // loader fails with the plain bank message.
            Write(w => { w.Write(Encoding.ASCII.GetBytes("XXXX")); w.Write(44100); w.Write(1); });
            Assert.Equal("Invalid Shift sound bank", Assert.Throws<InvalidDataException>(() => AbilityAudio.Load(dir)).Message);
            // With the BSS1 tag, 4000 in the next field fails the header check, while 8000 on the
            // following line passes it.
            Write(w => { w.Write(Encoding.ASCII.GetBytes("BSS1")); w.Write(4000); w.Write(1); });
            Assert.Equal("Invalid Shift sound bank header", Assert.Throws<InvalidDataException>(() => AbilityAudio.Load(dir)).Message);
            // BinaryWriter writes the string "long" with a length prefix, then 8000 * 3 + 1 =
            // 24001, which is one more than three times the 8000 field. That value is rejected as
            // a length.
            Write(w => { w.Write(Encoding.ASCII.GetBytes("BSS1")); w.Write(8000); w.Write(1); w.Write("long"); w.Write(8000 * 3 + 1); });
            Assert.Equal("Invalid Shift sound length", Assert.Throws<InvalidDataException>(() => AbilityAudio.Load(dir)).Message);
            Directory.Delete(dir, true);
            // The failed loads added nothing to the clip table.
            Assert.Empty(clips);
            foreach (var clip in loaded) clips.Add(clip.Key, clip.Value);
        }

        [Fact]
        public void MenuRegistersEveryAbilityOnceInOrder()
        {
            NamedSpriteList list = Icons;
            int first = list.IndexOf("Possession");
            Assert.Equal(Added, list.sprites.Skip(first).Select(x => x.name).ToArray());
            Assert.All(list.sprites.Skip(first), x => { Assert.NotNull(x.sprite); Assert.False(x.associatedGameObject.activeSelf); });
            Assert.Contains("Possession added to ability selection at index " + first, Host.Log);
            // The last registration is logged at Count - 1, so nothing follows Zero Gravity.
            Assert.Contains("Added Zero Gravity at " + (list.sprites.Count - 1), Host.Log);
            int count = list.sprites.Count;
            SceneManager.LoadScene(GameContent.MenuScene);
            // Loading the menu scene again does not register the abilities a second time.
            Assert.Equal(count, list.sprites.Count);
        }

        [Fact]
        public void GridPagesEighteenEntriesWithArrowButtons()
        {
            SceneManager.LoadScene(GameContent.MenuScene);
            AbilityGrid grid = UnityEngine.Object.FindObjectOfType<AbilityGrid>();
            AbilityPager pager = grid.GetComponent<AbilityPager>();
            // The fitted count is one less than the icon list's count.
            Assert.Contains(Host.Log, x => x.StartsWith("Ability grid fitted: " + (Icons.sprites.Count - 1) + " entries"));
            grid.Init(true);
            EngineLoop.RunFrame(1 / 60f);
            // The first page shows 18 entries.
            Assert.Equal(18, grid.GetComponentsInChildren<AbilityGridEntry>().Length);
            TextMeshProUGUI label = grid.GetComponentsInChildren<TextMeshProUGUI>().First(x => x.name == "Page count");
            Assert.Equal("1 / " + pager.PageCount, label.text);
            Button next = grid.GetComponentsInChildren<Button>().First(x => x.name == "Next page");
            // OnPointerClick is called with null event data to trigger the button without real
            // input.
            next.OnPointerClick(null);
            EngineLoop.RunFrame(1 / 60f);
            Assert.Equal(1, pager.PageIndex);
            Assert.Equal("2 / " + pager.PageCount, label.text);
            // The second page holds the remaining Count - 1 - 18 entries, so every entry fits on
            // two pages here.
            Assert.Equal(Icons.sprites.Count - 1 - 18, grid.GetComponentsInChildren<AbilityGridEntry>().Length);
            grid.GetComponentsInChildren<Button>().First(x => x.name == "Previous page").OnPointerClick(null);
            // No frame is run here, so the previous-page click has already updated the index.
            Assert.Equal(0, pager.PageIndex);
            grid.DeInit();
            // DeInit removes the arrow buttons the pager added.
            Assert.Empty(grid.GetComponentsInChildren<Button>());
        }

        [Fact]
        public void NamesAreTranslatedAndOtherKeysGoToTheGame()
        {
            LocalizationTable table = LocalizedText.localizationTable;
            // "POSSESSION" in upper case and "linked portals" in lower case both resolve, so key
            // lookup ignores case.
            Assert.Equal("Possessão", table.GetText("POSSESSION", Language.Portuguese));
            Assert.Equal("Linked Portals", table.GetText("linked portals", Language.English));
            Assert.Equal("Gravidade Zero", table.GetText("zero gravity", Language.Portuguese));
            // The plug-in has no French name here, so the English name is returned.
            Assert.Equal("Zero Gravity", table.GetText("zero gravity", Language.French));
            // "platform" is not a plug-in key, so it is answered by the game's own table.
            Assert.Equal("plataforma", table.GetText("platform", Language.Portuguese));
        }

        [Fact]
        public void LobbyVersionIsTaggedOnce()
        {
            SceneManager.LoadScene(GameContent.MenuScene);
            // The anchored pattern allows exactly one tag after 2.5.0, so reloading the menu must
            // not append the tag again.
            Assert.Matches(new Regex(@"^2\.5\.0\+Possession1\.0\.0-[0-9A-F]{8}-[0-9A-F]{16}$"), Constants.version);
        }

        [Fact]
        public void PluginIconsGetAFrameRingAndOthersHideIt()
        {
            // The SpriteRenderer is listed first so it exists when AbilityReadyIndicator is added.
            var go = new GameObject("Indicator", typeof(SpriteRenderer), typeof(AbilityReadyIndicator));
            var indicator = go.GetComponent<AbilityReadyIndicator>();
            indicator.SetSprite(Icons.sprites[Icons.IndexOf("Linked Portals")].sprite);
            // Setting a plug-in icon adds a WorldIconFrame holding the ring renderer.
            SpriteRenderer ring = go.GetComponent<WorldIconFrame>().GetComponentsInChildren<SpriteRenderer>().First(x => x.name == "Possession native icon frame");
            Assert.Equal(Plugin.FrameSprite, ring.sprite);
            // The ring sorts one step below the icon, so it is drawn behind it.
            Assert.Equal(go.GetComponent<SpriteRenderer>().sortingOrder - 1, ring.sortingOrder);
            indicator.SetSprite(Icons.sprites[Icons.IndexOf("Platform")].sprite);
            // A game icon disables the ring rather than removing it.
            Assert.False(ring.enabled);
            UnityEngine.Object.DestroyImmediate(go);
        }

        [Fact]
        public void LevelBoundariesResetThePlugin()
        {
            // A null entry and a throwaway owner are enough to show that the level hooks clear
            // these tables.
            PortalGate.Active.Add(null);
            Updater.PreLevelLoad();
            Assert.Empty(PortalGate.Active);
            PossessionAbility.Owners.Add(new GameObject().AddComponent<StickyRoundedRectangle>(), null);
            Updater.ReInit();
            Assert.Empty(PossessionAbility.Owners);
        }

        [Fact]
        public void SoundsPlayFromTheBankOnTheGamesAudioManager()
        {
            AudioManager manager = AudioManager.Get();
            manager.sfxVolume = 0.5f;
            typeof(AudioManager).GetField("currentMasterVolume", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, 0.8f);
            AbilityAudio.Play("mirror-break", 0.5f, 1f);
            AudioSource source = manager.GetComponentsInChildren<AudioSource>().First(x => x.clip != null && x.clip.name == "Bopl Shift mirror-break");
            // Twelve sources named "Shift action sound" hang under the game's AudioManager.
            Assert.Equal(12, manager.GetComponentsInChildren<AudioSource>().Count(x => x.name == "Shift action sound"));
            // The expected volume is the product 0.5 * 0.8 * 0.5 = 0.2, compared to four decimal
            // places.
            Assert.Equal(0.5f * 0.8f * 0.5f, source.volume, 4);
            Assert.True(source.isPlaying);
            GameTime.StopTime(Fix.One, 0);
            EngineLoop.RunFrame(0.001f);
            // Stopping game time with Fix.One pauses the sound on the next frame. Fix.Zero resumes
            // it.
            Assert.True(source.isPaused);
            GameTime.StopTime(Fix.Zero, 0);
            EngineLoop.RunFrame(0.001f);
            Assert.False(source.isPaused);
        }
    }
}
