/*
 * Adds four extra abilities to the game's ability icon list and patches the game to support them.
 * Awake loads audio, applies every Harmony patch in the assembly, sets up random lobby settings
 * and hooks scene loads. InjectAll is then called on scene load, after SteamManager.Awake, and
 * from the printText patch, and Inject checks names first, so calling it more than once adds no
 * duplicate entries. Prefabs and icons are built once, kept in static fields and reused on later
 * calls. Other patches refit the ability grid, tag the version string with hashes, translate
 * names, frame the new icons in the world and clear ability state when a level or simulation is
 * reset.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplArsenal
{
    /// <summary>
    /// The same identifier is used as the Harmony id in Awake.
    /// </summary>
    [BepInPlugin("local.boplarsenal.possession", "Bopl Possession", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Appears in the lobby version tag built by VersionTag.
        /// </summary>
        public const string Version = "1.0.0";
        internal const string AbilityName = "Possession";
        internal const string MirrorName = "Mirror";
        internal const string HandName = "Snatch";
        internal const string PortalName = "Linked Portals";
        internal static ManualLogSource Log;
        /// <summary>
        /// A null prefab means it has not been built yet; once built, the prefab and its icon are
        /// reused on every later injection.
        /// </summary>
        static GameObject prefab; static Sprite icon;
        static GameObject mirrorPrefab; static Sprite mirrorIcon;
        static GameObject handPrefab; static Sprite handIcon;
        static GameObject portalPrefab; static Sprite portalIcon;
        internal static Sprite FrameSprite;
        static string directory;

        void Awake()
        {
            Log = Logger;
            directory = Path.GetDirectoryName(Info.Location);
            AbilityAudio.Load(directory);
            // PatchAll applies every HarmonyPatch class in this assembly, including the nested
            // ones in other files.
            new Harmony("local.boplarsenal.possession").PatchAll(typeof(Plugin).Assembly);
            RandomLobbySettings.Initialize(Config);
            gameObject.AddComponent<RandomLobbySettings>();
            SceneManager.sceneLoaded += OnSceneLoaded;
            Logger.LogInfo("Bopl Possession " + Version + " loaded. Online validation pending.");
        }
        static void OnSceneLoaded(Scene scene, LoadSceneMode mode) { InjectAll(); }

        [HarmonyPatch(typeof(SteamManager), "Awake")]
        static class SteamReady
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix() { InjectAll(); }
        }

        internal static void InjectAll()
        {
            // Looked up by name only while still null, so a failed lookup is retried on the next
            // call.
            if (FrameSprite == null)
                FrameSprite = Resources.FindObjectsOfTypeAll<Sprite>()
                    .FirstOrDefault(x => x.name == "AbilitySelector_Components_0");
            // FindObjectsOfTypeAll also returns inactive and unloaded-scene assets, so the list is
            // found even when no grid is showing it.
            foreach (var list in Resources.FindObjectsOfTypeAll<NamedSpriteList>()) Inject(list);
        }

        internal static void Inject(NamedSpriteList list)
        {
            // Only the list named AbilityIcons is changed.
            if (list == null || list.name != "AbilityIcons" || list.sprites == null) return;
            // When Possession is already present, the other injectors still run; each returns at
            // once if its own name is in the list.
            if (list.IndexOf(AbilityName) >= 0) { InjectMirror(list); InjectHand(list); InjectPortals(list); ExpansionCatalog.Register(list, icon); return; }

            if (prefab == null)
            {
                PlatformTransform platform = null; Sprite reference = null;
                // The first entry whose object has a PlatformTransform supplies both the animation
                // data and the reference sprite for the icon; if none is found, nothing at all is
                // added.
                foreach (var sprite in list.sprites)
                {
                    if (sprite.associatedGameObject == null) continue;
                    platform = sprite.associatedGameObject.GetComponent<PlatformTransform>();
                    if (platform != null) { reference = sprite.sprite; break; }
                }
                if (platform == null) return;
                icon = AbilityIconArt.Get(0, reference);

                prefab = new GameObject("Bopl Possession ability");
                // The template is inactive, kept across scene loads and flagged DontSave, so it
                // only serves as a source to copy from.
                prefab.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefab);
                prefab.hideFlags = HideFlags.DontSave;
                prefab.AddComponent<FixTransform>();
                var ability = prefab.AddComponent<PossessionAbility>();
                ability.HierarchyNumber = 1;
                ability.OnlyCastableOnGround = true;
                // Throws if the WidthLoop animation is missing or empty, before the animation data
                // is assigned to the ability.
                var clips = platform.animData.GetAnimation("WidthLoop");
                if (clips == null || clips.Length == 0)
                    throw new InvalidOperationException("Platform transformation face animation not found.");
                ability.FaceAnimations = platform.animData;
                ability.EjectionCurve = platform.EjectionCurve01;
                ability.EjectionDuration = platform.TimeInExit;
            }

            AddCatalogAbility(list, AbilityName, icon, prefab);
            // The index is the last one because AddCatalogAbility appends.
            Log.LogInfo("Possession added to ability selection at index " + (list.sprites.Count - 1));
            InjectMirror(list);
            InjectHand(list);
            InjectPortals(list);
            ExpansionCatalog.Register(list, icon);
        }

        static void InjectPortals(NamedSpriteList list)
        {
            if (list.IndexOf(PortalName) >= 0) return;
            if (portalPrefab == null)
            {
                // The Magnet gun entry is found by name, and its SpriteRenderer is passed to the
                // gate prefab builder.
                var magnet = list.sprites[list.IndexOf("Magnet gun")];
                var renderer = magnet.associatedGameObject.GetComponent<SpriteRenderer>();
                var opening = LoadPortalSprite("portal-opening.png");
                var loop = LoadPortalSprite("portal-loop.png");
                var transfer = LoadPortalSprite("portal-transfer.png");
                var spark = LoadTexture("portal-spark.png");
                PortalNetwork.GatePrefab = PortalGate.CreatePrefab(opening, loop, transfer, spark, renderer);
                // Derived from the Possession icon, which Inject builds before calling
                // InjectPortals.
                portalIcon = AbilityIconArt.Get(3, icon);
                portalPrefab = new GameObject("Bopl linked portals ability");
                portalPrefab.SetActive(false);
                portalPrefab.AddComponent<FixTransform>();
                var ability = portalPrefab.AddComponent<PortalAbility>();
                ability.HierarchyNumber = 1;
                UnityEngine.Object.DontDestroyOnLoad(portalPrefab);
                portalPrefab.hideFlags = HideFlags.DontSave;
            }
            AddCatalogAbility(list, PortalName, portalIcon, portalPrefab);
            Log.LogInfo("Linked Portals added to ability selection at index " + (list.sprites.Count - 1));
        }

        static Sprite LoadPortalSprite(string filename)
        {
            var texture = LoadTexture(filename);
            // The pixels-per-unit is the width divided by 4.5, so the sprite is always 4.5 units
            // wide: a 900-pixel image gets 200.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), texture.width / 4.5f);
        }

        static void InjectHand(NamedSpriteList list)
        {
            if (list.IndexOf(HandName) >= 0) return;
            if (handPrefab == null)
            {
                // The first MagnetGun and PlatformTransform found in the list are used; without
                // both, Snatch is not added.
                var magnet = list.sprites.Where(x => x.associatedGameObject != null).Select(x => x.associatedGameObject.GetComponent<MagnetGun>()).FirstOrDefault(x => x != null);
                var platform = list.sprites.Where(x => x.associatedGameObject != null).Select(x => x.associatedGameObject.GetComponent<PlatformTransform>()).FirstOrDefault(x => x != null);
                if (magnet == null || platform == null) return;
                var open = LoadHandSprite("hand-open.png");
                var reach = LoadHandSprite("hand-reach.png");
                var curl = LoadHandSprite("hand-curl.png");
                var grip = LoadHandSprite("hand-grip.png");
                handIcon = AbilityIconArt.Get(2, icon);
                handPrefab = HandAbility.CreatePrefab(magnet, open, reach, curl, grip, platform.animData);
                // The NullAbility sprite and an inactive EmptyAbility template are handed to
                // AbilityTheft for emptied slots.
                AbilityTheft.EmptyIcon = list.sprites[list.IndexOf("NullAbility")].sprite;
                var empty = new GameObject("Empty stolen ability slot");
                empty.SetActive(false); empty.hideFlags = HideFlags.DontSave;
                UnityEngine.Object.DontDestroyOnLoad(empty);
                empty.AddComponent<FixTransform>();
                var emptyAbility = empty.AddComponent<EmptyAbility>();
                emptyAbility.HierarchyNumber = 1;
                AbilityTheft.EmptyPrefab = empty;
            }
            AddCatalogAbility(list, HandName, handIcon, handPrefab);
            Log.LogInfo("Snatch added to ability selection at index " + (list.sprites.Count - 1));
        }

        static Sprite LoadHandSprite(string filename)
        {
            var texture = LoadHandTexture(filename, false);
            // As with portals, the width divided by 6 makes every hand sprite 6 units wide.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), texture.width / 6f);
        }

        /// <summary>
        /// Reduces each pixel to a few flat colours: alpha below 220 becomes transparent, and the
        /// remaining pixels become opaque green when green is above 100 and black otherwise. With
        /// hasFace, near-white pixels become white and strong red with low green becomes red first.
        /// For example, (200, 60, 60, 240) turns black without hasFace and red with it.
        /// </summary>
        static Texture2D LoadHandTexture(string filename, bool hasFace)
        {
            var texture = LoadTexture(filename);
            var pixels = texture.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                if (c.a < 220) c.a = 0;
                else if (hasFace && c.r > 180 && c.g > 180 && c.b > 180) c = new Color32(255, 255, 255, 255);
                else if (hasFace && c.r > 120 && c.g < 80) c = new Color32(255, 0, 0, 255);
                else c = c.g > 100 ? new Color32(0, 255, 0, 255) : new Color32(0, 0, 0, 255);
                pixels[i] = c;
            }
            texture.SetPixels32(pixels); texture.Apply(); return texture;
        }

        static void InjectMirror(NamedSpriteList list)
        {
            if (list.IndexOf(MirrorName) >= 0) return;
            if (mirrorPrefab == null)
            {
                var magnet = list.sprites.Where(x => x.associatedGameObject != null)
                    .Select(x => x.associatedGameObject.GetComponent<MagnetGun>()).FirstOrDefault(x => x != null);
                var platform = list.sprites.Where(x => x.associatedGameObject != null)
                    .Select(x => x.associatedGameObject.GetComponent<PlatformTransform>()).FirstOrDefault(x => x != null);
                var beam = list.sprites.Where(x => x.associatedGameObject != null)
                    .Select(x => x.associatedGameObject.GetComponent<Beam>()).FirstOrDefault(x => x != null);
                if (magnet == null || platform == null || beam == null) return;
                var idle = LoadTexture("mirror.png");
                var broken = LoadTexture("mirror-broken.png");
                // Pixels-per-unit is the height divided by 4.2, so both mirror sprites are 4.2
                // units tall.
                var idleSprite = Sprite.Create(idle, new Rect(0, 0, idle.width, idle.height),
                    new Vector2(.5f, .5f), idle.height / 4.2f);
                var brokenSprite = Sprite.Create(broken, new Rect(0, 0, broken.width, broken.height),
                    new Vector2(.5f, .5f), broken.height / 4.2f);
                mirrorIcon = AbilityIconArt.Get(1, icon);
                mirrorPrefab = MirrorAbility.CreatePrefab(magnet, idleSprite, brokenSprite, platform.animData, beam);
            }
            AddCatalogAbility(list, MirrorName, mirrorIcon, mirrorPrefab);
            Log.LogInfo("Mirror added to ability selection at index " + (list.sprites.Count - 1));
        }

        internal static void AddCatalogAbility(NamedSpriteList list, string name, Sprite sprite, GameObject template)
        {
            // The template is renamed to the ability name and appended, so the new entry always
            // lands at the end of the list.
            template.name = name;
            list.sprites.Add(new NamedSprite(name, sprite, template, false));
        }
        internal static Texture2D LoadTexture(string filename)
        {
            // The 2x2 size is only a starting point; LoadImage resizes the texture to the decoded
            // image. A missing file throws from ReadAllBytes, and an image that cannot be decoded
            // throws here.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(directory, filename))))
                throw new InvalidDataException("Unable to decode " + filename);
            texture.filterMode = FilterMode.Bilinear; return texture;
        }

        /// <summary>
        /// Builds a texture the size of the reference sprite's atlas, cleared to white with zero
        /// alpha, and resamples the source into the reference sprite's rect. contentScale enlarges
        /// the content: with 2, the left edge of a 100-pixel rect samples u = 0.2525, so only the
        /// middle half of the source is shown. Samples outside 0 to 1 are left clear.
        /// </summary>
        internal static Sprite CreateIcon(Texture2D source, Sprite reference, float contentScale = 1f)
        {
            var texture = new Texture2D(reference.texture.width, reference.texture.height, TextureFormat.RGBA32, false);
            var clear = new Color32[texture.width * texture.height];
            for (int i = 0; i < clear.Length; i++) clear[i] = new Color32(255, 255, 255, 0);
            texture.SetPixels32(clear);
            var rect = reference.rect;
            int width = (int)rect.width, height = (int)rect.height;
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    float u = ((x + .5f) / width - .5f) / contentScale + .5f;
                    float v = ((y + .5f) / height - .5f) / contentScale + .5f;
                    var c = u < 0 || u > 1 || v < 0 || v > 1 ? Color.clear : source.GetPixelBilinear(u, v);
                    // Fully transparent samples are written as white with zero alpha, the same as
                    // the cleared background.
                    pixels[y * width + x] = c.a == 0 ? new Color(1, 1, 1, 0) : c;
                }
            texture.SetPixels((int)rect.x, (int)rect.y, width, height, pixels);
            // Uploads the texture without mipmaps and drops its CPU copy, so GetPixels cannot be
            // used on it afterwards.
            texture.Apply(false, true);
            texture.filterMode = FilterMode.Bilinear;
            return Sprite.Create(texture, rect, new Vector2(.5f, .5f), reference.pixelsPerUnit, 0, SpriteMeshType.FullRect);
        }

        [HarmonyPatch(typeof(AbilityGrid), "Awake")]
        static class BeforeGrid
        {
            [HarmonyPriority(Priority.Last)]
            static void Prefix(AbilityGrid __instance) { Inject(__instance.abilityIcons); }
            [HarmonyPriority(Priority.Last)]
            static void Postfix(AbilityGrid __instance, AbilityGridEntry[] ___grid, ref float ___entrySize, ref int ___rows)
            {
                // Skipped if Possession was not added or the grid's rect has no area.
                if (___grid == null || __instance.abilityIcons.IndexOf(AbilityName) < 0) return;
                var area = __instance.GetComponent<RectTransform>().rect;
                if (area.width <= 0 || area.height <= 0) return;
                var layout = IconLayout.Fit(___grid.Length, __instance.columns, area.width, area.height, Mathf.Max(__instance.nonSelectedScale, __instance.selectedScale));
                var oldSize = ___entrySize;
                ___entrySize = layout.EntrySize; ___rows = layout.Rows;
                for (int i = 0; i < ___grid.Length; i++)
                {
                    var rect = ___grid[i].rectTrans;
                    rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
                    // Entries are laid out row by row from the top-left: with 5 columns, entry 7
                    // is in column 2, row 1.
                    rect.anchoredPosition = new Vector2(layout.Left + (i % __instance.columns + .5f) * layout.Cell, layout.Top - (i / __instance.columns + .5f) * layout.Cell);
                    // The scale maps each entry's own rect onto the fitted size, times the
                    // unselected scale.
                    rect.localScale = __instance.nonSelectedScale * new Vector3(layout.EntrySize / rect.rect.width, layout.EntrySize / rect.rect.height, 1);
                }
                if (oldSize > 0 && __instance.selectionCircle != null)
                    __instance.selectionCircle.localScale *= layout.EntrySize / oldSize;
                Log.LogInfo("Ability grid fitted: " + ___grid.Length + " entries, " + __instance.columns + " columns, " + layout.Rows + " rows.");
                // AbilityPager.Install runs after the new layout is applied.
                AbilityPager.Install(__instance, ___grid);
            }
        }

        [HarmonyPatch(typeof(printText), "Awake")]
        static class VersionTag
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix()
            {
                InjectAll();
                // Skipped if the version is missing or already tagged, so calling Awake again does
                // not add the tag twice.
                if (Constants.version == null || Constants.version.Contains("+Possession")) return;
                var selector = Resources.FindObjectsOfTypeAll<NamedSpriteList>().FirstOrDefault(x => x.name == "AbilityIcons");
                // Throws unless all four abilities are registered, so the version string is only
                // tagged when every one is present.
                if (selector == null || selector.IndexOf(AbilityName) < 0 || selector.IndexOf(MirrorName) < 0 || selector.IndexOf(HandName) < 0 || selector.IndexOf(PortalName) < 0)
                    throw new InvalidOperationException("Possession registration failed; cannot advertise a compatible lobby.");
                string order = string.Join("|", selector.sprites.Select(x => x.name).ToArray());
                string catalog, assembly;
                using (var sha = SHA256.Create()) {
                    // The first 8 hex digits of a SHA-256 over the ordered entry names, so any
                    // change in list order or content changes the tag.
                    catalog = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(order))).Replace("-", "").Substring(0, 8);
                    // The first 16 hex digits of a SHA-256 over the plugin assembly file, so a
                    // different build gives a different tag.
                    assembly = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(typeof(Plugin).Assembly.Location))).Replace("-", "").Substring(0, 16);
                }
                Constants.version += "+Possession" + Version + "-" + catalog + "-" + assembly;
                Log.LogInfo("Lobby version: " + Constants.version);
            }
        }

        [HarmonyPatch(typeof(LocalizationTable), "GetText")]
        static class TranslateName
        {
            /// <summary>
            /// Names are matched case-insensitively; Portuguese gets the translation and every
            /// other language gets the English name. Returning false skips the original lookup;
            /// text that matches none of the names returns true so the original handles it.
            /// </summary>
            static bool Prefix(string enText, Language lang, ref string __result)
            {
                for (int i = 0; i < ExpansionCatalog.Names.Length; i++)
                    if (string.Equals(enText, ExpansionCatalog.Names[i], StringComparison.OrdinalIgnoreCase)) {
                        __result = lang == Language.Portuguese ? ExpansionCatalog.Portuguese[i] : ExpansionCatalog.Names[i]; return false;
                    }
                if (string.Equals(enText, PortalName, StringComparison.OrdinalIgnoreCase)) {
                    __result = lang == Language.Portuguese ? "Portais" : PortalName; return false;
                }
                if (string.Equals(enText, HandName, StringComparison.OrdinalIgnoreCase)) {
                    __result = lang == Language.Portuguese ? "Mão Ladra" : HandName; return false;
                }
                if (string.Equals(enText, MirrorName, StringComparison.OrdinalIgnoreCase)) {
                    __result = lang == Language.Portuguese ? "Espelho" : MirrorName; return false;
                }
                if (!string.Equals(enText, AbilityName, StringComparison.OrdinalIgnoreCase)) return true;
                __result = lang == Language.Portuguese ? "Possessão" : AbilityName; return false;
            }
        }

        [HarmonyPatch(typeof(AbilityReadyIndicator), "SetSprite")]
        static class WorldFrame
        {
            static void Postfix(AbilityReadyIndicator __instance, Sprite sprite)
            {
                var frame = __instance.GetComponent<WorldIconFrame>();
                // The frame component is added the first time one of these icons is shown, and is
                // hidden rather than removed for any other sprite.
                if (sprite == icon || sprite == mirrorIcon || sprite == handIcon || sprite == portalIcon || sprite == ExpansionCatalog.BalloonTargetIcon || ExpansionCatalog.IsIcon(sprite)) {
                    if (frame == null) frame = __instance.gameObject.AddComponent<WorldIconFrame>();
                    frame.Show(__instance.GetSpriteRen());
                } else if (frame != null) frame.Hide();
            }
        }

        [HarmonyPatch(typeof(SlimeController), "AddAdditionalAbility")]
        static class FillStolenSlotOnPickup
        {
            static bool Prefix(SlimeController __instance, AbilityMonoBehaviour ability, Sprite indicatorSprite)
            { return !AbilityTheft.FillEmptySlot(__instance, ability, indicatorSprite); }
        }

        [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
        static class ResetLevel
        {
            static void Prefix() { ResetPossessions(); }
        }

        [HarmonyPatch(typeof(Updater), "ReInit")]
        static class ResetSimulation
        {
            static void Prefix() { ResetPossessions(); }
        }

        /// <summary>
        /// Called before both PreLevelLoad and ReInit.
        /// </summary>
        internal static void ResetPossessions()
        {
            ExpansionCatalog.Reset();
            PortalNetwork.Clear();
            ThrowPossessionTransfer.Clear();
            // The owners are copied to an array before each is aborted, then the dictionary is
            // cleared; null entries are skipped.
            foreach (var ability in PossessionAbility.Owners.Values.ToArray())
                if (ability != null) ability.AbortForLevelReset();
            PossessionAbility.Owners.Clear();
            MirrorAbility.ResetForLevel();
            MirrorBeams.Clear();
        }
    }

    /// <summary>
    /// An instant ability with a 1.5 cooldown: EnterAbility records the player, places a portal and
    /// deactivates the object straight away, so UpdateSim has nothing to do.
    /// </summary>
    public sealed class PortalAbility : AbilityMonoBehaviour, IPlayerIdHolder
    {
        PlayerInfo info;
        public override bool IsRope { get { return false; } }
        public override bool CooldownStoppedDuringTimeStop { get { return true; } }
        public override bool IgnoreNextCooldown { get { return false; } }
        public override BoplFixedMath.Fix GetCooldown() { return (BoplFixedMath.Fix)1.5m; }
        public override bool IsInstant() { return true; }
        public override bool IsCastable(Player player) { return player != null; }
        public override void Init() { }
        public override void UpdateSim(BoplFixedMath.Fix delta) { }
        public override void UpdateCooldowns(PlayerBody body) { }
        public override PlayerCollision GetPlayerCollision() { return null; }
        public override SlimeController GetSlimeController() { return info.slimeController; }
        public int GetPlayerId() { return info.playerId; }
        public void SetPlayerId(int id) { info.playerId = id; }
        public UnityEngine.Material GetPlayerMaterial() { return info.playerMaterial; }
        void Awake() { Updater.RegisterUpdatable(this); }
        public override void EnterAbility(PlayerInfo playerInfo, Action<AbilityExitInfo> exit)
        {
            info = playerInfo;
            // The portal gets the player's scale, the material's _ShadowColor and the index of the
            // ability button that was used.
            PortalNetwork.Place(info.playerId, info.position, PlayerHandler.Get().GetPlayer(info.playerId).Scale,
                info.playerMaterial.GetColor("_ShadowColor"), info.AbilityButtonUsedIndex012);
            gameObject.SetActive(false);
        }
        public override void ExitAbility(AbilityExitInfo exitInfo) { gameObject.SetActive(false); }
    }
}
