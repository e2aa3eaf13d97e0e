/*
 * Adds sixteen extra abilities to the game's ability catalog and keeps the art, prefabs and values
 * borrowed from stock abilities that the rest of the mod reads through these static fields.
 * Register receives the catalog list. It cuts sprite sheets once, guarded by null checks, and
 * re-reads references from stock abilities on every call. It then appends each extra ability that
 * the list does not yet contain. The art and prefab for each kind are built on the first call and
 * reused on later calls. Reset clears per-level state in other classes and leaves this cached data
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal
{
    internal static class ExpansionCatalog
    {
        /// <summary>
        /// Display names, indexed by position; Register casts each index to ExpansionKind, so the
        /// order must match that enum and the files array.
        /// </summary>
        internal static readonly string[] Names =
        [
            "Grand Slam", "Perfect Parry", "Swap Shot", "Trip Mine", "Turbo Fan", "Ice Shot", "Molotov Cocktail",
            "Awakening Shot", "Balloons", "Phase Step", "Chameleon", "Glue Gun", "Cake Toss", "Ability Roulette",
            "Gravity Flip", "Zero Gravity"
        ];

        internal static readonly string[] Portuguese =
        [
            "Tacada", "Parry de Golfe", "Troca", "Mina de Pressão", "Ventilador", "Congelar", "Molotov",
            "Dar Vida", "Balões", "Travessia", "Camaleão", "Cola", "Bolo", "Gerador de Habilidade",
            "Inverter Gravidade", "Gravidade Zero"
        ];
        /// <summary>
        /// Base file names for each kind's sprite sheet, in the same order as Names; Register
        /// appends "-sheet.png" to them.
        /// </summary>
        private static readonly string[] files =
        [
            "baseball", "golf", "swap", "mine", "fan", "ice", "molotov", "life", "balloon", "traverse",
            "chameleon", "glue", "cake", "roulette", "gravity-flip", "zero-gravity"
        ];
        /// <summary>
        /// Filled together with prefabs inside Register, so a kind is in both dictionaries or in
        /// neither.
        /// </summary>
        private static readonly Dictionary<ExpansionKind, ExpansionArt> arts = [];
        private static readonly Dictionary<ExpansionKind, GameObject> prefabs = [];
        /// <summary>
        /// Used until Register copies the stock Mine ability's own cooldown into it.
        /// </summary>
        private static Fix mineCooldown = (Fix)4.5m;
        internal static Fix AirAimMaxSpeed = (Fix)9;
        internal static NamedSpriteList Catalog;
        internal static AnimationData Faces;
        internal static AnimationData ThrowAnimations;
        internal static ThrowItem2 ThrowSource;
        internal static AnimationData PushAnimations;
        internal static ControlPlatform PushSource;
        internal static Drill DrillSource;
        internal static SpriteRenderer[] TraverseTrailSources;
        internal static RocketEngine MotorSource;
        internal static Sprite[] ChameleonSpiralFrames;
        internal static Sprite[] GroundFireFrames;
        internal static Sprite[] GlueEffects;
        internal static LayerMask GravityRayMask;
        internal static Sprite FanBase;
        internal static Sprite[] FanHeads;
        internal static Sprite BalloonTargetIcon;
        internal static Material SpriteMaterial;
        internal static int SortingLayer;
        internal static int SortingOrder;
        internal static Explosion ExplosionPrefab;
        internal static string MineExplosionSound;
        internal static Sprite[] Elements;
        internal static Sprite Wind;
        internal static Sprite Spark;
        /// <summary>
        /// Cooldown in seconds for each kind; a kind not listed gets 4.
        /// </summary>
        internal static Fix Cooldown(ExpansionKind kind) => kind switch
        {
            ExpansionKind.Baseball => (Fix)4,
            ExpansionKind.Golf => (Fix)3.5m,
            ExpansionKind.Swap => (Fix)8,
            ExpansionKind.Mine => mineCooldown,
            ExpansionKind.Fan => (Fix)6,
            ExpansionKind.Ice => (Fix)5,
            ExpansionKind.Molotov => (Fix)5.5m,
            ExpansionKind.Life => (Fix)10,
            ExpansionKind.Balloon => (Fix)2,
            ExpansionKind.Traverse => (Fix)4.5m,
            ExpansionKind.Chameleon => (Fix)20,
            ExpansionKind.Glue => (Fix)5,
            ExpansionKind.Cake => (Fix)10,
            ExpansionKind.Roulette => (Fix)8,
            ExpansionKind.GravityFlip => (Fix)7,
            ExpansionKind.ZeroGravity => (Fix)8,
            _ => (Fix)4
        };

        /// <summary>
        /// Throws KeyNotFoundException for a kind that Register has not built yet.
        /// </summary>
        internal static ExpansionArt Art(ExpansionKind kind) => arts[kind];
        internal static bool IsIcon(Sprite sprite) => arts.Values.Any(x => x.Icon == sprite);
        internal static bool IsBalloonIcon(Sprite sprite) => arts.TryGetValue(ExpansionKind.Balloon, out ExpansionArt art) && art.Icon == sprite;
        internal static void Register(NamedSpriteList list, Sprite reference)
        {
            Catalog = list;
            // One shared material for the mod's sprites, created on the first call only.
            if (SpriteMaterial == null) SpriteMaterial = new Material(Shader.Find("Sprites/Default"));
            // The sheet is a 2×2 grid. i%2 picks the column and (1 - i/2) picks the row, because
            // texture y starts at the bottom. So i=0 and i=1 are the top row, left then right, and
            // i=2 and i=3 are the bottom row. Each cell is trimmed to its opaque pixels, and a
            // pixels-per-unit of rect.width/4.2 makes every effect 4.2 world units wide.
            if (GlueEffects == null)
            {
                Texture2D sheet = Plugin.LoadTexture("glue-effects.png");
                Color32[] pixels = sheet.GetPixels32();
                int width = sheet.width / 2;
                int height = sheet.height / 2;
                GlueEffects = new Sprite[4];
                for (int i = 0; i < 4; i++)
                {
                    Rect rect = FanVisual.OpaqueBounds(
                        pixels, sheet.width, new Rect(i % 2 * width, (1 - i / 2) * height, width, height));
                    GlueEffects[i] = Sprite.Create(sheet, rect, new Vector2(0.5f, 0.5f), rect.width / 4.2f);
                }
            }
            if (GroundFireFrames == null)
            {
                Texture2D sheet = Plugin.LoadTexture("molotov-ground-fire.png");
                // The rectangles are in 1280-pixel-wide sheet coordinates and are scaled to the
                // real width. A 640-wide sheet gives scale 0.5, so the first frame becomes (30.5,
                // 389.5, 263.5, 100). The pixels-per-unit of scaled width/4.8 makes each frame 4.8
                // units wide.
                Rect[] rects =
                [
                    new(61, 779, 527, 200), new(667, 779, 527, 165), new(61, 230, 526, 131), new(667, 230, 527, 168)
                ];
                GroundFireFrames = new Sprite[4];
                float scale = sheet.width / 1280f;
                for (int i = 0; i < 4; i++)
                {
                    Rect rect = rects[i];
                    GroundFireFrames[i] = Sprite.Create(
                        sheet,
                        new Rect(rect.x * scale, rect.y * scale, rect.width * scale, rect.height * scale),
                        new Vector2(0.5f, 0.5f), rect.width * scale / 4.8f);
                }
            }
            if (FanBase == null) FanVisual.LoadArt();
            if (ChameleonSpiralFrames == null)
            {
                Texture2D spiralSheet = Plugin.LoadTexture("chameleon-spiral.png");
                int frameWidth = spiralSheet.width / 2;
                int frameHeight = spiralSheet.height / 2;
                ChameleonSpiralFrames = new Sprite[4];
                // The same 2×2 top-left-first cut as the glue effects, but untrimmed and 4 units
                // wide.
                for (int i = 0; i < 4; i++)
                    ChameleonSpiralFrames[i] = Sprite.Create(
                        spiralSheet, new Rect(i % 2 * frameWidth, (1 - i / 2) * frameHeight, frameWidth, frameHeight),
                        new Vector2(0.5f, 0.5f), frameWidth / 4f);
            }
            if (Elements == null)
            {
                Texture2D sheet = Plugin.LoadTexture("element-effects-sheet.png");
                int width = sheet.width / 3;
                int height = sheet.height / 2;
                // A 3×2 grid: i%3 is the column and (1 - i/3) the row, so indices 0–2 are the top
                // row. Each sprite is 5.4 units wide.
                Elements = new Sprite[6];
                for (int i = 0; i < 6; i++)
                    Elements[i] = Sprite.Create(
                        sheet, new Rect(i % 3 * width, (1 - i / 3) * height, width, height),
                        new Vector2(0.5f, 0.5f), width / 5.4f);
                Texture2D wind = Plugin.LoadTexture("fan-wind.png");
                // The wind and spark sprites are loaded in the same block, so they are only loaded
                // while Elements is still null.
                Wind = Sprite.Create(wind, new Rect(0, 0, wind.width, wind.height), new Vector2(0.5f, 0.5f), wind.width / 5.4f);
                Texture2D spark = Plugin.LoadTexture("portal-spark.png");
                Spark = Sprite.Create(spark, new Rect(0, 0, spark.width, spark.height), new Vector2(0.5f, 0.5f), spark.width / 1.4f);
            }
            // Picks the first catalog ability whose ShootScaleChange has a positive multiplier.
            // First throws if no such ability exists, and its collision mask is reused for gravity
            // rays.
            ShootScaleChange scaleShot = list.sprites.Where(x => x.associatedGameObject != null)
                .Select(x => x.associatedGameObject.GetComponent<ShootScaleChange>())
                .First(x => x != null && x.ScaleChangerPrefab != null && x.ScaleChangerPrefab.multiplier > Fix.Zero);
            GravityRayMask = scaleShot.collisionMask;
            // These lookups index with IndexOf, so a stock ability name missing from the list
            // gives index -1 and the indexer throws.
            MagnetGun magnet = list.sprites[list.IndexOf("Magnet gun")].associatedGameObject.GetComponent<MagnetGun>();
            mineCooldown = list.sprites[list.IndexOf("Mine")].associatedGameObject.GetComponent<AbilityMonoBehaviour>().GetCooldown();
            AirAimMaxSpeed = list.sprites[list.IndexOf("Bow")].associatedGameObject.GetComponent<BowTransform>().maxSlowMoSpeed;
            Faces = list.sprites[list.IndexOf("Platform")].associatedGameObject.GetComponent<PlatformTransform>().animData;
            ThrowSource = list.sprites[list.IndexOf("Grenade")].associatedGameObject.GetComponent<ThrowItem2>();
            ThrowAnimations = ThrowSource.animData;
            PushSource = list.sprites[list.IndexOf("Push")].associatedGameObject.GetComponent<ControlPlatform>();
            // The animation data is read by reflection from ControlPlatform's animData field.
            PushAnimations = (AnimationData)AccessTools.Field(typeof(ControlPlatform), "animData").GetValue(PushSource);
            DrillSource = list.sprites[list.IndexOf("Drill")].associatedGameObject.GetComponent<Drill>();
            // The three trail renderers are read by reflection from the Drill's dark, medium and
            // light slime-trail fields, in that order.
            if (TraverseTrailSources == null)
                TraverseTrailSources =
                [
                    (SpriteRenderer)AccessTools.Field(typeof(Drill), "slimeTrail_dark").GetValue(DrillSource),
                    (SpriteRenderer)AccessTools.Field(typeof(Drill), "slimeTrail_medium").GetValue(DrillSource),
                    (SpriteRenderer)AccessTools.Field(typeof(Drill), "slimeTrail_light").GetValue(DrillSource)
                ];
            if (MotorSource == null)
            {
                // The true argument also searches inactive children. The rocket engine is taken
                // from the prefab stored in the private plantablePrefab field.
                PlaceRocketEngine place = list.sprites[list.IndexOf("Engine")].associatedGameObject.GetComponentInChildren<PlaceRocketEngine>(true);
                MotorSource = ((GameObject)AccessTools.Field(typeof(PlaceRocketEngine), "plantablePrefab").GetValue(place)).GetComponent<RocketEngine>();
            }
            if (BalloonTargetIcon == null) BalloonTargetIcon = AbilityIconArt.Get(15, reference);
            SpriteRenderer renderer = magnet.GetComponent<SpriteRenderer>();
            SortingLayer = renderer.sortingLayerID;
            SortingOrder = renderer.sortingOrder;
            // The search covers loaded assets as well as scene objects. If no Mine with an
            // explosion is found, both fields stay null and the next call tries again.
            if (ExplosionPrefab == null)
            {
                Mine mine = Resources.FindObjectsOfTypeAll<Mine>().FirstOrDefault(static x => x.Explosion != null);
                if (mine != null)
                {
                    ExplosionPrefab = mine.Explosion;
                    MineExplosionSound = mine.SoundToPlayOnDetonation;
                }
            }
            // Names already in the list are skipped, so calling Register again adds no duplicates.
            for (int index = 0; index < Names.Length; index++)
            {
                if (list.IndexOf(Names[index]) >= 0) continue;
                ExpansionKind kind = (ExpansionKind)index;
                if (!prefabs.ContainsKey(kind))
                {
                    Texture2D sheet = Plugin.LoadTexture(files[index] + "-sheet.png");
                    int width = sheet.width / 3;
                    int height = sheet.height / 2;
                    // The five listed kinds scale their frames against a fixed 512-pixel width
                    // instead of the real cell width. With a 3072-wide sheet the cell is 1024
                    // pixels, and 1024 / (512/5.4) gives about 10.8 units, while the other kinds
                    // stay 5.4 units wide.
                    bool classic = kind is ExpansionKind.Baseball or ExpansionKind.Golf or ExpansionKind.Swap or ExpansionKind.Ice or ExpansionKind.Life;
                    float scaleBase = (classic ? 512 : width) / 5.4f;
                    Sprite[] frames = new Sprite[6];
                    // The pixels are only read for Roulette, the one kind whose frames are
                    // trimmed.
                    Color32[] pixels = kind == ExpansionKind.Roulette ? sheet.GetPixels32() : null;
                    for (int i = 0; i < 6; i++)
                    {
                        Rect rect = new(i % 3 * width, (1 - i / 3) * height, width, height);
                        if (kind == ExpansionKind.Roulette)
                        {
                            // Roulette frames are cut to their opaque bounds, pivoted near the
                            // bottom-left corner and sized 1.1 units tall.
                            Rect tokenBounds = FanVisual.OpaqueBounds(pixels, sheet.width, rect);
                            frames[i] = Sprite.Create(
                                sheet, tokenBounds, new Vector2(0.06f, 0.05f), tokenBounds.height / 1.1f);
                            continue;
                        }
                        frames[i] = Sprite.Create(sheet, rect, new Vector2(0.5f, 0.5f), scaleBase);
                    }
                    Sprite icon = AbilityIconArt.ForExpansion(kind, reference);
                    // Roulette keeps all six frames as body frames and every other kind uses four.
                    // The flags give Fan, Molotov, Balloon and Cake a fixed material, tint the
                    // button for Mine, tint the body yellow for Baseball and tint it cyan for
                    // Golf.
                    arts.Add(kind, new ExpansionArt
                    {
                        Sheet = sheet,
                        Frames = frames,
                        Icon = icon,
                        BodyFrameCount = kind == ExpansionKind.Roulette ? 6 : 4,
                        FixedMaterial = kind is ExpansionKind.Fan or ExpansionKind.Molotov or ExpansionKind.Balloon or ExpansionKind.Cake,
                        TintButton = kind == ExpansionKind.Mine,
                        TintYellowBody = kind == ExpansionKind.Baseball,
                        TintCyanBody = kind == ExpansionKind.Golf
                    });
                    prefabs.Add(kind, ExpansionAbility.CreatePrefab(magnet, kind));
                }
                Plugin.AddCatalogAbility(list, Names[index], arts[kind].Icon, prefabs[kind]);
                // The logged position is the list's last index after the add.
                Plugin.Log.LogInfo("Added " + Names[index] + " at " + (list.sprites.Count - 1));
            }
        }
        /// <summary>
        /// Delegates to the per-level reset of each effect and state class; the sprites, arts and
        /// prefabs cached by Register are kept.
        /// </summary>
        internal static void Reset()
        {
            CakeProjectile.Reset(); CakeSurface.Reset(); GravityStatus.Reset(); GrowthRayTrace.Reset(); SwapPending.Reset(); GlueBlob.Reset();
            GluePlayer.Reset(); ThrowGlueTransfer.Clear(); AbilityAudio.ResetForLevel();
            ChameleonState.ResetForLevel(); BalloonAttachment.ResetForLevel(); ExpansionAbility.ResetForLevel();
            ExpansionShot.ResetForLevel(); PlacedGadget.ResetForLevel(); LivingStatus.ResetForLevel();
            FrozenAppearance.Reset(); WaterIcePlatform.ResetForLevel(); ExpansionVfx.ResetForLevel();
        }
    }
}
