/*
 * Keeps a per-ability on/off pool that limits which abilities the game's random ability draw may
 * return. The pool is edited offline or by the lobby owner, saved to config as excluded names, and
 * shared through Steam lobby data. When a round starts it is frozen into roundPool: the start
 * request carries it, and offline play copies it just before players spawn. Harmony prefixes then
 * replace the game's random draw with one filtered by that frozen pool. Catalog entries 0 and 1
 * are never part of the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace BoplArsenal
{
    public sealed class RandomLobbySettings : MonoBehaviour
    {
        /// <summary>
        /// Steam lobby data key; its value is the Base64 form of RandomPool.Encode, written by the
        /// owner and polled by everyone else.
        /// </summary>
        private const string LobbyKey = "boplshift_random_pool";
        private static NamedSpriteList catalog;
        /// <summary>
        /// Live editable selection, indexed like catalog.sprites; slots 0 and 1 stay unused by
        /// every check.
        /// </summary>
        private static bool[] selected;
        /// <summary>
        /// Snapshot used by Draw for the current round; null means the draw is unfiltered.
        /// </summary>
        private static bool[] roundPool;
        private static ConfigEntry<string> saved;
        /// <summary>
        /// Fingerprint of the catalog names, so an encoded pool is accepted only by a matching
        /// catalog of the same length.
        /// </summary>
        private static uint hash;
        private bool opened;
        /// <summary>
        /// Static so the static Harmony prefixes below can read it and suppress grid and
        /// character-select input while the menu is open.
        /// </summary>
        private static bool blockingMenu;
        private float nextPoll;
        private RandomPoolMenu menu;

        internal static bool CanEdit
        {
            get { return !GameLobby.isOnlineGame || SteamManager.LocalPlayerIsLobbyOwner; }
        }

        internal static void Initialize(ConfigFile config)
        {
            saved = config.Bind("Lobby", "RandomAbilities", "", "Names excluded from Random, separated by |. Host setting.");
        }

        /// <summary>
        /// Rebuilds selected from the saved exclusion list whenever the icon list object or its
        /// length changes; returns false until at least three icons exist.
        /// </summary>
        private static bool EnsureCatalog()
        {
            var icons = SteamManager.instance == null ? null : SteamManager.instance.abilityIcons;
            if (icons == null || icons.sprites == null || icons.sprites.Count < 3) return false;
            if (catalog == icons && selected != null && selected.Length == icons.sprites.Count) return true;
            catalog = icons;
            var names = icons.sprites.Select(x => x.name).ToArray();
            hash = RandomPool.CatalogHash(names);
            var excluded = saved == null ? new string[0] : saved.Value.Split('|');
            selected = names.Select(x => !excluded.Contains(x)).ToArray();
            // If every selectable entry (index 2 and up) is excluded, the saved list is ignored
            // and all entries are enabled, so a draw always has candidates.
            if (!selected.Skip(2).Any(x => x)) selected = names.Select(x => true).ToArray();
            return true;
        }

        private void Update()
        {
            if (!GameSession.inMenus)
            {
                opened = false;
                blockingMenu = false;
                return;
            }
            if (!EnsureCatalog()) return;
            if (menu == null)
            {
                menu = gameObject.AddComponent<RandomPoolMenu>();
                menu.Settings = this;
            }
            if (Keyboard.current != null && Keyboard.current.f8Key.wasPressedThisFrame)
                opened = !opened;
            blockingMenu = opened;
            // Lobby sync runs at most twice per second of unscaled time.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + .5f;
            var steam = SteamManager.instance;
            if (!GameLobby.isOnlineGame || steam == null || !SteamClient.IsValid || steam.currentLobby.Id == 0) return;
            if (CanEdit)
            {
                var value = Convert.ToBase64String(RandomPool.Encode(selected, hash));
                // Comparing first avoids rewriting lobby data when nothing changed.
                if (steam.currentLobby.GetData(LobbyKey) != value) steam.currentLobby.SetData(LobbyKey, value);
            }
            else
            {
                var data = steam.currentLobby.GetData(LobbyKey);
                if (string.IsNullOrEmpty(data)) return;
                try
                {
                    // Decode returns null on a header, length or hash mismatch, or an empty pool;
                    // in that case the previous selection is kept.
                    var decoded = RandomPool.Decode(Convert.FromBase64String(data), 0, selected.Length, hash);
                    if (decoded != null) selected = decoded;
                }
                catch (FormatException) { }
            }
        }

        internal bool Opened
        {
            get { return opened; }
            set { opened = value; blockingMenu = value; }
        }

        internal static NamedSpriteList Catalog { get { return catalog; } }

        internal static bool IsEnabled(int index)
        {
            return selected != null && index >= 2 && index < selected.Length && selected[index];
        }

        /// <summary>
        /// Refuses to switch off the last enabled entry: with only index 4 enabled, selected[4] is
        /// true and the count is 1, so nothing changes.
        /// </summary>
        internal static void Toggle(int index)
        {
            if (!CanEdit || selected == null || index < 2 || index >= selected.Length) return;
            if (!selected[index] || selected.Skip(2).Count(x => x) > 1)
            {
                selected[index] = !selected[index];
                Save();
                AudioManager.Get().Play("accept");
            }
        }

        /// <summary>
        /// Stores disabled names rather than enabled ones, so abilities added to the catalog later
        /// start out enabled.
        /// </summary>
        private static void Save()
        {
            if (saved != null)
                saved.Value = string.Join("|", catalog.sprites.Where((x, i) => i >= 2 && !selected[i]).Select(x => x.name).ToArray());
        }

        [HarmonyPatch(typeof(RandomAbility), "GetRandomAbilityPrefab", new Type[] { typeof(NamedSpriteList), typeof(NamedSpriteList) })]
        private static class DrawRandom
        {
            private static bool Prefix(NamedSpriteList abilityIcons, NamedSpriteList abilityIcons_demo, ref NamedSprite __result)
            {
                // Both prefixes return false, so the game's own draw is skipped and Draw's pick
                // becomes the result.
                return Draw(SteamManager.instance != null && SteamManager.instance.dlc.HasDLC() ? abilityIcons : abilityIcons_demo, null, ref __result);
            }
        }

        [HarmonyPatch(typeof(RandomAbility), "GetRandomAbilityPrefab", new Type[] { typeof(NamedSpriteList), typeof(NamedSpriteList), typeof(Sprite) })]
        private static class DrawDifferent
        {
            private static bool Prefix(NamedSpriteList abilityIcons, NamedSpriteList abilityIcons_demo, Sprite notAllowedSprite, ref NamedSprite __result)
            {
                return Draw(SteamManager.instance != null && SteamManager.instance.dlc.HasDLC() ? abilityIcons : abilityIcons_demo, notAllowedSprite, ref __result);
            }
        }

        /// <summary>
        /// Maps each sprite of the given list to its catalog slot by name; names missing from the
        /// catalog, or beyond the pool, count as allowed.
        /// </summary>
        private static bool Draw(NamedSpriteList list, Sprite excluded, ref NamedSprite result)
        {
            var current = roundPool;
            bool[] pool = null;
            if (EnsureCatalog() && current != null)
                pool = list.sprites.Select(x =>
                {
                    var i = catalog.IndexOf(x.name);
                    return i < 0 || i >= current.Length || current[i];
                }).ToArray();
            var candidates = RandomPool.Candidates(pool, list.sprites.Count, excluded == null ? -1 : list.IndexOf(excluded));
            // If filtering plus the exclusion leaves nothing, it falls back to any index from 2
            // upward with no exclusion.
            if (candidates.Count == 0) candidates = RandomPool.Candidates(null, list.sprites.Count, -1);
            result = list.sprites[candidates[Updater.RandomInt(0, candidates.Count)]];
            return false;
        }

        [HarmonyPatch(typeof(NetworkTools), "EncodeStartRequest")]
        private static class WriteRoundPool
        {
            private static void Postfix(byte[] data)
            {
                // Needs room for the 42-byte block at Offset 63, which is why the minimum is 105
                // bytes.
                if (!EnsureCatalog() || data.Length < RandomPool.PacketSize) return;
                var clientOrReplay = GameLobby.isPlayingAReplay || (GameLobby.isOnlineGame && !SteamManager.LocalPlayerIsLobbyOwner);
                // The owner sends its live selection; a client or a replay resends the pool it
                // already holds, so the round keeps one agreed pool.
                var writing = clientOrReplay && roundPool != null ? roundPool : selected;
                var bytes = RandomPool.Encode(writing, hash);
                Array.Copy(bytes, 0, data, RandomPool.Offset, bytes.Length);
                roundPool = (bool[])writing.Clone();
            }
        }

        [HarmonyPatch(typeof(NetworkTools), "ReadStartRequest")]
        private static class ReadRoundPool
        {
            private static void Postfix(byte[] data)
            {
                if (EnsureCatalog())
                    roundPool = RandomPool.Decode(data, RandomPool.Offset, selected.Length, hash);
            }
        }

        [HarmonyPatch(typeof(GameSessionHandler), "SpawnPlayers")]
        private static class LocalRoundPool
        {
            private static void Prefix()
            {
                // Offline there is no start request, so the round pool is copied directly from the
                // selection.
                if (!GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay && EnsureCatalog())
                    roundPool = (bool[])selected.Clone();
            }
        }

        [HarmonyPatch(typeof(AbilityGrid), "Update")]
        private static class BlockGridInput
        {
            private static bool Prefix() { return !blockingMenu; }
        }

        [HarmonyPatch(typeof(CharacterSelectBox), "LateUpdate")]
        private static class BlockCharacterInput
        {
            private static bool Prefix() { return !blockingMenu; }
        }
    }

    public static class RandomPool
    {
        public const int Offset = 63;
        public const int PacketSize = 105;

        /// <summary>
        /// Layout: four marker bytes, format byte 1, entry count, hash in little-endian, then one
        /// bit per entry from byte 10. For example, entry 10 sets bit 2 of byte 11. The cap of 255
        /// entries keeps the highest bit in byte 41, inside the 42-byte buffer.
        /// </summary>
        public static byte[] Encode(bool[] enabled, uint catalogHash)
        {
            if (enabled == null || enabled.Length < 3 || enabled.Length > 255) throw new ArgumentException("Invalid ability catalog");
            var data = new byte[42];
            data[0] = 66; data[1] = 83; data[2] = 82; data[3] = 80;
            data[4] = 1;
            data[5] = (byte)enabled.Length;
            for (int i = 0; i < 4; i++) data[6 + i] = (byte)(catalogHash >> i * 8);
            for (int i = 2; i < enabled.Length; i++)
                if (enabled[i]) data[10 + i / 8] |= (byte)(1 << i % 8);
            return data;
        }

        public static bool[] Decode(byte[] data, int offset, int count, uint catalogHash)
        {
            // Accepts only a block whose stored count equals the local catalog length and whose
            // hash matches.
            if (data == null || count < 3 || count > 255 || offset < 0 || data.Length - offset < 42) return null;
            if (data[offset] != 66 || data[offset + 1] != 83 || data[offset + 2] != 82 || data[offset + 3] != 80 ||
                data[offset + 4] != 1 || data[offset + 5] != count) return null;
            for (int i = 0; i < 4; i++) if (data[offset + 6 + i] != (byte)(catalogHash >> i * 8)) return null;
            var pool = new bool[count];
            int available = 0;
            for (int i = 2; i < count; i++)
            {
                pool[i] = (data[offset + 10 + i / 8] & (1 << i % 8)) != 0;
                if (pool[i]) available++;
            }
            return available == 0 ? null : pool;
        }

        /// <summary>
        /// Lists indices from 2 up to count minus 1 that are enabled and not excluded. If only the
        /// excluded entry is left and it is enabled, it is returned alone. For example, with count
        /// 5, only index 3 enabled, and 3 excluded, the result is [3].
        /// </summary>
        public static List<int> Candidates(bool[] enabled, int count, int excluded)
        {
            var result = new List<int>();
            for (int i = 2; i < count; i++)
                if ((enabled == null || i >= enabled.Length || enabled[i]) && i != excluded)
                    result.Add(i);
            if (result.Count == 0 && excluded >= 2 && excluded < count && (enabled == null || enabled[excluded]))
                result.Add(excluded);
            return result;
        }

        /// <summary>
        /// 32-bit FNV-1a over each UTF-16 char, with 124 mixed in after every name, so ["ab","c"]
        /// and ["a","bc"] hash differently.
        /// </summary>
        public static uint CatalogHash(string[] names)
        {
            uint hash = 2166136261;
            foreach (var name in names)
            {
                foreach (var c in name)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                hash ^= 124;
                hash *= 16777619;
            }
            return hash;
        }
    }
}
