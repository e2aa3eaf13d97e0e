// Stand-in for the game's own content, built when its scenes load: the ability prefabs and the
// "AbilityIcons" list, the menu scene, character select (Steam manager, audio manager, ability
// grid, version text, localization table) and a level (platforms, water height, scene bounds,
// physics). Art is blank.
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Registers builders for a menu scene and a level scene, then builds either scene from code when
/// it loads. Ability prefabs, the icon list and the localization table are each made once and kept
/// in static fields, and blank sprites are cached by name, so loading a scene again reuses them.
/// The beam prefab handed to the level's physics is set only while the ability list is built, which
/// happens in the menu builder, so a level loaded before any menu gets null there. SpawnSlime puts
/// together one player's slime from a seat, adding its ready indicators first and then an instance
/// of each chosen ability's prefab, one slot at a time.
/// </summary>
public static class GameContent
{
    public const string MenuScene = "CharacterSelect";
    public const string LevelScene = "Level1";
    static NamedSpriteList abilityIcons;
    static LocalizationTable localization;
    static BeamObject beamObject;
    static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    public static NamedSpriteList AbilityIcons => abilityIcons;

    /// <summary>Tells the scene manager how the game's scenes are built.</summary>
    public static void RegisterScenes()
    {
        SceneManager.RegisterScene(MenuScene, BuildMenu);
        SceneManager.RegisterScene(LevelScene, BuildLevel);
    }

    /// <summary>A blank sprite of the given size in pixels; art is not shipped here.</summary>
    public static Sprite Blank(string name, int width = 64, int height = 64, float pixelsPerUnit = 64)
    {
        if (sprites.TryGetValue(name, out Sprite cached) && cached != null) return cached;
        var texture = new Texture2D(width, height) { name = name };
        texture.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), width * height).ToArray());
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
        sprite.name = name;
        return sprites[name] = sprite;
    }

    static SpriteFrame[] Frames(string name, int count, int ticks)
        => Enumerable.Range(0, count).Select(i => new SpriteFrame(Blank(name + "_" + i), ticks)).ToArray();

    /// <summary>A prefab asset: inactive, in no scene, kept for the whole run.</summary>
    static GameObject Prefab(string name, params System.Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.scene = default;
        go.AddComponent<FixTransform>();
        foreach (System.Type type in components) go.AddComponent(type);
        return go;
    }

    /// <summary>The parts every ability that moves like a slime has.</summary>
    static GameObject MovingAbility(string name, System.Type action, int hierarchy)
    {
        GameObject go = Prefab(name, typeof(SpriteRenderer), typeof(SpriteAnimator), typeof(PlayerBody), typeof(PlayerPhysics), typeof(DPhysicsBox), typeof(Ability), typeof(PlayerCollision), action);
        go.GetComponent<SpriteRenderer>().sprite = Blank(name);
        go.GetComponent<SpriteRenderer>().sortingOrder = 5;
        go.GetComponent<DPhysicsBox>().isTrigger = true;
        foreach (MonoUpdatable u in go.GetComponents<MonoUpdatable>()) u.HierarchyNumber = hierarchy;
        return go;
    }

    static AnimationData Animations(string owner, params string[] names)
    {
        var data = ScriptableObject.CreateInstance<AnimationData>();
        data.name = owner + " animations";
        foreach (string n in names) data.Add(n, Frames(owner + " " + n, 3, 4));
        return data;
    }

    /// <summary>A platform prefab: a sticky rounded rectangle on a body.</summary>
    public static GameObject PlatformPrefab(string name, Vec2 halfExtents, Fix radius, Fix mass)
    {
        GameObject go = Prefab(name, typeof(SpriteRenderer), typeof(DPhysicsRoundedRect), typeof(BoplBody), typeof(StickyRoundedRectangle), typeof(AnimateVelocity));
        go.layer = LayerMask.NameToLayer("wall");
        go.GetComponent<SpriteRenderer>().sprite = Blank("platform");
        DPhysicsRoundedRect rr = go.GetComponent<DPhysicsRoundedRect>();
        rr.SetExtents(halfExtents); rr.radius = radius; rr.HierarchyNumber = 1;
        BoplBody body = go.GetComponent<BoplBody>();
        body.HierarchyNumber = 2; body.gravityScale = Fix.Zero;
        SetPrivate(body, "mass", mass);
        go.GetComponent<StickyRoundedRectangle>().HierarchyNumber = 3;
        go.GetComponent<AnimateVelocity>().HierarchyNumber = 4;
        return go;
    }

    static void SetPrivate(object target, string field, object value)
        => target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).SetValue(target, value);

    /// <summary>The ability list and the prefabs behind it, made once.</summary>
    static NamedSpriteList BuildAbilityIcons()
    {
        if (abilityIcons != null) return abilityIcons;
        var list = ScriptableObject.CreateInstance<NamedSpriteList>();
        list.name = "AbilityIcons";
        int hierarchy = 100;

        list.sprites.Add(new NamedSprite("NullAbility", Blank("NullAbility"), null, false));
        list.sprites.Add(new NamedSprite("Random", Blank("Random"), Prefab("Random", typeof(RandomAbility)), false));

        GameObject platform = MovingAbility("Platform", typeof(PlatformTransform), hierarchy++);
        PlatformTransform transform = platform.GetComponent<PlatformTransform>();
        transform.animData = Animations("Platform", "Enter", "WidthLoop", "ToExit", "Exit");
        transform.platformPrefab = PlatformPrefab("Transformed platform", new Vec2((Fix)2L, (Fix)0.5m), (Fix)0.5m, Fix.Zero);
        list.sprites.Add(new NamedSprite("Platform", Blank("Platform icon", 128, 128, 128), platform, false));

        GameObject magnet = MovingAbility("Magnet gun", typeof(MagnetGun), hierarchy++);
        var magnetChild = new GameObject("Magnet beam"); magnetChild.transform.SetParent(magnet.transform, false);
        magnetChild.AddComponent<SpriteRenderer>().sprite = Blank("Magnet beam");
        list.sprites.Add(new NamedSprite("Magnet gun", Blank("Magnet gun icon"), magnet, false));

        GameObject explosion = Prefab("Explosion", typeof(DPhysicsCircle), typeof(Explosion));
        explosion.layer = LayerMask.NameToLayer("weapon");
        explosion.GetComponent<DPhysicsCircle>().radius = (Fix)3L;
        explosion.GetComponent<DPhysicsCircle>().isTrigger = true;
        GameObject minePrefab = Prefab("Mine item", typeof(Mine));
        minePrefab.GetComponent<Mine>().Explosion = explosion.GetComponent<Explosion>();
        GameObject mine = Prefab("Mine", typeof(Ability), typeof(Mine));
        mine.GetComponent<Ability>().Cooldown = (Fix)5L;
        mine.GetComponent<Mine>().Explosion = explosion.GetComponent<Explosion>();
        list.sprites.Add(new NamedSprite("Mine", Blank("Mine icon"), mine, false));

        GameObject arrow = Prefab("Arrow", typeof(DPhysicsCircle), typeof(BoplBody), typeof(Projectile), typeof(Arrow));
        arrow.layer = LayerMask.NameToLayer("Projectile");
        arrow.GetComponent<DPhysicsCircle>().radius = (Fix)0.2m;
        GameObject bow = Prefab("Bow", typeof(Ability), typeof(BowTransform));
        bow.GetComponent<BowTransform>().ArrowPrefab = arrow.GetComponent<BoplBody>();
        list.sprites.Add(new NamedSprite("Bow", Blank("Bow icon"), bow, false));

        GameObject grenadeItem = Prefab("Grenade item", typeof(DPhysicsCircle), typeof(BoplBody), typeof(Item), typeof(Grenade));
        grenadeItem.layer = LayerMask.NameToLayer("item");
        grenadeItem.GetComponent<Grenade>().explosionPrefab = explosion.GetComponent<Explosion>();
        GameObject grenade = MovingAbility("Grenade", typeof(ThrowItem2), hierarchy++);
        ThrowItem2 thrower = grenade.GetComponent<ThrowItem2>();
        thrower.animData = Animations("Grenade", "idle", "throw");
        thrower.ItemPrefab = grenadeItem.GetComponent<BoplBody>();
        var meter = new GameObject("Strength meter"); meter.transform.SetParent(grenade.transform, false);
        meter.AddComponent<SpriteRenderer>().sprite = Blank("Strength meter");
        list.sprites.Add(new NamedSprite("Grenade", Blank("Grenade icon"), grenade, false));

        GameObject push = MovingAbility("Push", typeof(ControlPlatform), hierarchy++);
        AnimationData pushAnimations = Animations("Push", "idle", "push");
        pushAnimations.Add("groundPositions", Frames("Push groundPositions", 8, 4));
        SetPrivate(push.GetComponent<ControlPlatform>(), "animData", pushAnimations);
        list.sprites.Add(new NamedSprite("Push", Blank("Push icon"), push, false));

        GameObject drill = MovingAbility("Drill", typeof(Drill), hierarchy++);
        foreach (string shade in new[] { "dark", "medium", "light" })
        {
            var trail = new GameObject("Slime trail " + shade); trail.transform.SetParent(drill.transform, false);
            SpriteRenderer renderer = trail.AddComponent<SpriteRenderer>(); renderer.sprite = Blank("Slime trail");
            SetPrivate(drill.GetComponent<Drill>(), "slimeTrail_" + shade, renderer);
        }
        list.sprites.Add(new NamedSprite("Drill", Blank("Drill icon"), drill, false));

        GameObject engine = Prefab("Rocket engine", typeof(SpriteRenderer), typeof(DPhysicsBox), typeof(RocketEngine));
        engine.GetComponent<RocketEngine>().smokeOnlyLayerMask = LayerMask.GetMask("item");
        var flame = new GameObject("Flame"); flame.transform.SetParent(engine.transform, false);
        flame.AddComponent<SpriteRenderer>().sprite = Blank("Flame");
        var smoke = new GameObject("Smoke"); smoke.transform.SetParent(engine.transform, false);
        smoke.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        engine.GetComponent<RocketEngine>().HierarchyNumber = 5;
        GameObject placeEngine = Prefab("Engine", typeof(Ability), typeof(PlaceRocketEngine));
        placeEngine.GetComponent<Ability>().OnlyCastableOnGround = true;
        SetPrivate(placeEngine.GetComponent<PlaceRocketEngine>(), "plantablePrefab", engine);
        list.sprites.Add(new NamedSprite("Engine", Blank("Engine icon"), placeEngine, false));

        GameObject beam = Prefab("Beam", typeof(Ability), typeof(Beam));
        beamObject = Prefab("Beam object", typeof(DPhysicsBox), typeof(BeamObject)).GetComponent<BeamObject>();
        beamObject.gameObject.layer = LayerMask.NameToLayer("weapon");
        beamObject.GetComponent<DPhysicsBox>().isTrigger = true;
        list.sprites.Add(new NamedSprite("Beam", Blank("Beam icon"), beam, false));

        GameObject scaleChanger = Prefab("Grow effect", typeof(ScaleChanger));
        GameObject grow = Prefab("Grow", typeof(Ability), typeof(ShootScaleChange));
        grow.GetComponent<ShootScaleChange>().ScaleChangerPrefab = scaleChanger.GetComponent<ScaleChanger>();
        list.sprites.Add(new NamedSprite("Grow", Blank("Grow icon"), grow, false));

        GameObject shrink = Prefab("Shrink", typeof(Ability), typeof(ShootScaleChange));
        GameObject shrinker = Prefab("Shrink effect", typeof(ScaleChanger));
        shrinker.GetComponent<ScaleChanger>().multiplier = (Fix)0.6m;
        shrink.GetComponent<ShootScaleChange>().ScaleChangerPrefab = shrinker.GetComponent<ScaleChanger>();
        list.sprites.Add(new NamedSprite("Shrink", Blank("Shrink icon"), shrink, false));

        list.sprites.Add(new NamedSprite("Duplicator", Blank("Duplicator icon"), Prefab("Duplicator", typeof(Ability), typeof(ShootDuplicator)), false));
        list.sprites.Add(new NamedSprite("Blink gun", Blank("Blink icon"), Prefab("Blink gun", typeof(Ability), typeof(ShootQuantum)), false));
        GameObject rock = MovingAbility("Rock", typeof(MachoThrow2), hierarchy++);
        var dummy = new GameObject("Boulder dummy"); dummy.transform.SetParent(rock.transform, false); dummy.transform.localPosition = new Vector3(0, 2, 0);
        SpriteRenderer held = dummy.AddComponent<SpriteRenderer>(); held.enabled = false;
        SetPrivate(rock.GetComponent<MachoThrow2>(), "boulderDummy", held);
        GameObject boulder = Prefab("Boulder", typeof(SpriteRenderer), typeof(DPhysicsRoundedRect), typeof(BoplBody), typeof(StickyRoundedRectangle), typeof(Boulder));
        boulder.layer = LayerMask.NameToLayer("wall");
        boulder.GetComponent<DPhysicsRoundedRect>().SetExtents(new Vec2((Fix)0.5m, (Fix)0.5m));
        rock.GetComponent<MachoThrow2>().boulderPrefab = boulder.GetComponent<Boulder>();
        list.sprites.Add(new NamedSprite("Rock", Blank("Rock icon"), rock, false));
        GameObject spikeAttack = Prefab("Spike attack", typeof(SpriteRenderer), typeof(DPhysicsBox), typeof(BoplBody), typeof(SpikeAttack));
        spikeAttack.layer = LayerMask.NameToLayer("LethalTerrain");
        spikeAttack.GetComponent<SpriteRenderer>().sprite = Blank("Spike");
        spikeAttack.GetComponent<DPhysicsBox>().SetExtents(new Vec2((Fix)0.4m, (Fix)1.5m));
        SetPrivate(spikeAttack.GetComponent<BoplBody>(), "mass", Fix.Zero);
        spikeAttack.GetComponent<SpikeAttack>().HierarchyNumber = 5;
        GameObject spike = MovingAbility("Spike", typeof(Spike), hierarchy++);
        spike.GetComponent<Spike>().spikePrefab = spikeAttack.GetComponent<SpikeAttack>();
        spike.GetComponent<Ability>().OnlyCastableOnGround = true;
        list.sprites.Add(new NamedSprite("Spike", Blank("Spike icon"), spike, false));

        Blank("AbilitySelector_Components_0");
        Blank("IceBlock");
        return abilityIcons = list;
    }

    static LocalizationTable BuildLocalization()
    {
        if (localization != null) return localization;
        localization = ScriptableObject.CreateInstance<LocalizationTable>();
        localization.name = "LocalizationTable";
        localization.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        void Add(string en, string pt) => localization.texts[en] = new Dictionary<Language, string> { [Language.English] = en, [Language.Portuguese] = pt };
        Add("platform", "plataforma"); Add("magnet gun", "arma magnética"); Add("mine", "mina");
        return localization;
    }

    static RectTransform Ui(string name, Transform parent, Vector2 size, params System.Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        return rect;
    }

    /// <summary>The menu: Steam manager, audio manager, the ability grid with its entries and the version text.</summary>
    static void BuildMenu(Scene scene)
    {
        NamedSpriteList list = BuildAbilityIcons();
        LocalizedText.localizationTable = BuildLocalization();
        GameSession.inMenus = true;

        if (AudioManager.Get() == null)
        {
            var audio = new GameObject("AudioManager");
            Object.DontDestroyOnLoad(audio);
            audio.AddComponent<AudioManager>();
        }
        if (SteamManager.instance == null)
        {
            var steam = new GameObject("SteamManager");
            steam.SetActive(false);
            SteamManager manager = steam.AddComponent<SteamManager>();
            manager.abilityIcons = list; manager.abilityIcons_demo = list;
            steam.SetActive(true);
        }

        RectTransform canvas = Ui("Canvas", null, new Vector2(1920, 1080), typeof(Canvas));
        RectTransform entryPrefab = Ui("Ability grid entry", null, new Vector2(100, 100), typeof(AbilityGridEntry), typeof(Image));
        entryPrefab.gameObject.SetActive(false);
        entryPrefab.gameObject.scene = default;
        AbilityGridEntry entry = entryPrefab.GetComponent<AbilityGridEntry>();
        entry.icon = entryPrefab.GetComponent<Image>();
        RectTransform border = Ui("Border", entryPrefab, new Vector2(110, 110), typeof(Image));
        border.GetComponent<Image>().sprite = Blank("AbilitySelector_Components_0");
        SetPrivate(entry, "borderRenderer", border.GetComponent<Image>());

        RectTransform box = Ui("Character select box", canvas, new Vector2(600, 1000), typeof(CharacterSelectBox));
        CharacterSelectBox csb = box.GetComponent<CharacterSelectBox>();
        csb.joinColor = Ui("Join color", box, new Vector2(600, 1000), typeof(Image)).gameObject;
        csb.joinColor.GetComponent<Image>().sprite = Blank("Join color");
        csb.joinBorder = Ui("Join border", box, new Vector2(600, 1000), typeof(Image)).gameObject;

        RectTransform gridRect = Ui("Ability grid", box, new Vector2(540, 900));
        gridRect.gameObject.SetActive(false);
        AbilityGrid grid = gridRect.gameObject.AddComponent<AbilityGrid>();
        grid.abilityIcons = list;
        grid.entryPrefab = entry;
        grid.csb = csb;
        grid.borderImage = csb.joinBorder.GetComponent<Image>();
        grid.selectionCircle = Ui("Selection circle", gridRect, new Vector2(110, 110), typeof(Image));
        grid.text = Ui("Ability name", box, new Vector2(540, 80), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        grid.text.font = localization.font;
        gridRect.gameObject.SetActive(true);

        RectTransform version = Ui("Version", canvas, new Vector2(300, 40));
        version.gameObject.SetActive(false);
        version.gameObject.AddComponent<TextMeshProUGUI>();
        version.gameObject.AddComponent<printText>();
        version.gameObject.SetActive(true);
    }

    /// <summary>A level: physics, a floor and two floating platforms above the water.</summary>
    static void BuildLevel(Scene scene)
    {
        GameSession.inMenus = false;
        Updater.ReInit();
        new GameObject("Physics").AddComponent<DetPhysics>().beamObjectPrefab = beamObject;
        new GameObject("Updater").AddComponent<Updater>();
        Constants.isSpaceLevel = false;
        SceneBounds.WaterHeight = (Fix)(-11L);
        Spawn(PlatformPrefab("Ground", new Vec2((Fix)14L, (Fix)2L), Fix.One, Fix.Zero), new Vec2(Fix.Zero, (Fix)(-5L)));
        Spawn(PlatformPrefab("Left platform", new Vec2((Fix)3L, (Fix)0.5m), (Fix)0.5m, Fix.Zero), new Vec2((Fix)(-9L), (Fix)4L));
        Spawn(PlatformPrefab("Right platform", new Vec2((Fix)3L, (Fix)0.5m), (Fix)0.5m, Fix.Zero), new Vec2((Fix)9L, (Fix)4L));
        GameSessionHandler.SpawnPlayers();
    }

    /// <summary>A player's slime: body, movement, collision, its ability instances and their ready indicators.</summary>
    public static SlimeController SpawnSlime(GameSessionHandler.Seat seat)
    {
        var go = new GameObject("Player " + seat.id);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("Player");
        go.AddComponent<FixTransform>();
        SpriteRenderer sprite = go.AddComponent<SpriteRenderer>();
        sprite.sprite = Blank("Slime"); sprite.sortingOrder = 10;
        sprite.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        sprite.sharedMaterial.SetColor("_ShadowColor", seat.shadowColor);
        SlimeController slime = go.AddComponent<SlimeController>();
        slime.playerNumber = seat.id; slime.HierarchyNumber = 10 + seat.id * 10;
        slime.animData = Animations("Slime", "idle");
        go.AddComponent<PlayerPhysics>().HierarchyNumber = slime.HierarchyNumber + 1;
        go.AddComponent<PlayerBody>().HierarchyNumber = slime.HierarchyNumber + 2;
        DPhysicsCircle circle = go.AddComponent<DPhysicsCircle>();
        circle.radius = (Fix)0.9m; circle.isTrigger = true; circle.HierarchyNumber = slime.HierarchyNumber + 3;
        go.AddComponent<PlayerCollision>().HierarchyNumber = slime.HierarchyNumber + 4;
        go.AddComponent<SlimeTrailHandler>();
        var player = new Player(seat.id, seat.team) { Color = sprite.material, slime = slime };
        PlayerHandler.Get().AddPlayer(player);
        go.SetActive(true);
        go.GetComponent<FixTransform>().position = seat.spawn;

        slime.AbilityReadyIndicators = new AbilityReadyIndicator[seat.abilities.Length];
        for (int slot = 0; slot < seat.abilities.Length; slot++)
        {
            var indicator = new GameObject("Ability ready indicator " + (slot + 1), typeof(SpriteRenderer), typeof(AbilityReadyIndicator), typeof(FollowTransform));
            indicator.GetComponent<SpriteRenderer>().sortingOrder = 20;
            FollowTransform follow = indicator.GetComponent<FollowTransform>();
            follow.Leader = go.transform; follow.offset = new Vector3(slot - (seat.abilities.Length - 1) / 2f, 1.2f, 0);
            slime.AbilityReadyIndicators[slot] = indicator.GetComponent<AbilityReadyIndicator>();
        }
        for (int slot = 0; slot < seat.abilities.Length; slot++)
        {
            NamedSprite choice = seat.abilities[slot];
            GameObject instance = FixTransform.InstantiateFixed(choice.associatedGameObject, seat.spawn);
            instance.SetActive(false);
            SetPrivate(slime, "nextAbiltityToChangeOnPickup", slot);
            slime.AddAbility(instance.GetComponent<AbilityMonoBehaviour>(), choice.sprite, choice.associatedGameObject);
        }
        return slime;
    }
    static void Spawn(GameObject prefab, Vec2 at) { FixTransform.InstantiateFixed(prefab, at); Object.DestroyImmediate(prefab); }
}
