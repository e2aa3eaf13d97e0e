// Stand-in for the game's menus and services: the ability list (NamedSpriteList), the ability
// grid and its entries, the character select box, the version text, Steam's manager (no Steam
// here: no DLC; the lobby the host joins it to), the audio manager (records what it is asked to
// play), settings and the localization table, the network start request, and the random ability
// draw, which a "Random" slot takes at spawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[Serializable]
public struct NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
    /// <summary>True for an entry that only the full game has.</summary>
    public bool fullGameOnly;
    public NamedSprite(string name, Sprite sprite, GameObject associatedGameObject, bool fullGameOnly)
    {
        this.name = name; this.sprite = sprite; this.associatedGameObject = associatedGameObject; this.fullGameOnly = fullGameOnly;
    }
}

public class NamedSpriteList : ScriptableObject
{
    public List<NamedSprite> sprites = new List<NamedSprite>();
    public int IndexOf(string spriteName) => sprites.FindIndex(s => s.name == spriteName);
    public int IndexOf(Sprite sprite) => sprites.FindIndex(s => s.sprite == sprite);
}

public class AbilityGridEntry : MonoBehaviour
{
    public RectTransform rectTrans;
    public Image icon;
    [SerializeField] Image borderRenderer;
    void Awake() { rectTrans = GetComponent<RectTransform>(); }
}

/// <summary>The grid of abilities a player picks from: one entry per ability after "NullAbility".</summary>
public class AbilityGrid : MonoBehaviour
{
    public NamedSpriteList abilityIcons;
    public AbilityGridEntry entryPrefab;
    public Image borderImage;
    public RectTransform selectionCircle;
    public TextMeshProUGUI text;
    public CharacterSelectBox csb;
    public int columns = 4;
    public float nonSelectedScale = 1, selectedScale = 1.2f;
    [SerializeField] AbilityGridEntry[] grid;
    [SerializeField] float entrySize = 100;
    [SerializeField] int rows;
    int selected;
    bool open;
    public int SelectedIcon { get => selected; set => selected = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        int count = abilityIcons.sprites.Count - 1;
        grid = new AbilityGridEntry[count];
        rows = (count + columns - 1) / columns;
        for (int i = 0; i < count; i++)
        {
            AbilityGridEntry entry = Instantiate(entryPrefab, transform, false);
            entry.icon.sprite = abilityIcons.sprites[i + 1].sprite;
            entry.rectTrans.anchoredPosition = new Vector2((i % columns) * entrySize, -(i / columns) * entrySize);
            grid[i] = entry;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(bool usesKeyboardAndMouse)
    {
        open = true;
        selected = Mathf.Clamp(selected, 0, grid.Length - 1);
        ShowSelected();
    }

    /// <summary>Moves the selection with the arrow keys while the grid is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!open || Keyboard.current == null) return;
        int move = (Keyboard.current.rightArrowKey.wasPressedThisFrame ? 1 : 0) - (Keyboard.current.leftArrowKey.wasPressedThisFrame ? 1 : 0);
        if (move == 0) return;
        selected = Mathf.Clamp(selected + move, 0, grid.Length - 1);
        ShowSelected();
    }

    void ShowSelected()
    {
        if (text != null) text.text = LocalizedText.localizationTable.GetText(abilityIcons.sprites[selected + 1].name.ToLowerInvariant(), Settings.Get().Language);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeInit() { open = false; }
}

public class CharacterSelectBox : MonoBehaviour
{
    public GameObject joinColor;
    public GameObject joinBorder;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() { }
}

/// <summary>Shows the game's version in the menu.</summary>
public class printText : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        TextMeshProUGUI label = GetComponent<TextMeshProUGUI>();
        if (label != null) label.text = Constants.version;
    }
}

public class SteamManager : MonoBehaviour
{
    public class DLC { public bool HasDLC() => false; }
    public static SteamManager instance;
    public NamedSpriteList abilityIcons;
    public NamedSpriteList abilityIcons_demo;
    public DLC dlc = new DLC();
    public Lobby currentLobby;
    public static bool LocalPlayerIsLobbyOwner => !GameLobby.isOnlineGame || instance != null && instance.currentLobby.IsOwnedBy(Steamworks.SteamClient.SteamId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }
}

/// <summary>Plays the game's named sounds; no sound is output here, so each request is only recorded.</summary>
public class AudioManager : MonoBehaviour
{
    static AudioManager current;
    [SerializeField] float currentMasterVolume = 1;
    public float sfxVolume = 1;
    public readonly List<string> Played = new List<string>();
    public static AudioManager Get() => current;
    void Awake() { current = this; }
    public void Play(string soundName) => Played.Add(soundName);
}

public enum Language { English, Portuguese, Brazil = Portuguese, Spanish, French, German }

public class Settings
{
    static readonly Settings settings = new Settings();
    public Language Language = Language.English;
    public static Settings Get() => settings;
}

/// <summary>Translations of the game's texts, keyed by their lower-case English text.</summary>
public class LocalizationTable : ScriptableObject
{
    public readonly Dictionary<string, Dictionary<Language, string>> texts = new Dictionary<string, Dictionary<Language, string>>();
    public TMP_FontAsset font;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetText(string enText, Language lang)
    {
        if (texts.TryGetValue(enText.ToLowerInvariant(), out var translations) && translations.TryGetValue(lang, out string text)) return text;
        return enText;
    }
    public TMP_FontAsset GetFont(Language lang, bool bold) => font;
}

public static class LocalizedText
{
    public static LocalizationTable localizationTable;
}

public static class NetworkTools
{
    /// <summary>The game's start request is 63 bytes: the seed, then one byte per player slot.</summary>
    public const int StartRequestSize = 63;
    /// <summary>The buffer it is sent in is longer; the game leaves the rest zero.</summary>
    public const int StartRequestBufferSize = 105;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EncodeStartRequest(byte[] data, uint seed, byte[] playerSlots)
    {
        BitConverter.GetBytes(seed).CopyTo(data, 0);
        Array.Copy(playerSlots, 0, data, 4, Math.Min(playerSlots.Length, StartRequestSize - 4));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint ReadStartRequest(byte[] data) => BitConverter.ToUInt32(data, 0);
}

public class GameSessionHandler : MonoBehaviour
{
    /// <summary>A seat in the lobby: who plays, on which team, in which colour, with which abilities.</summary>
    public struct Seat { public int id, team; public Color shadowColor; public Vec2 spawn; public NamedSprite[] abilities; }
    /// <summary>The lobby that character select fills before a match.</summary>
    public static readonly List<Seat> lobby = new List<Seat>();

    /// <summary>Starts a level: the updater hears of it while the old level is still there, then the level's scene replaces it.</summary>
    public static void LoadLevel()
    {
        Updater.PreLevelLoad();
        UnityEngine.SceneManagement.SceneManager.LoadScene(GameContent.LevelScene);
    }

    /// <summary>Puts every seat of the lobby into the level as a slime holding its abilities; a "Random"
    /// slot gets a drawn ability each round, another than the slot before it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnPlayers()
    {
        GameSession.inMenus = false;
        PlayerHandler.Get().Clear();
        foreach (Seat seat in lobby)
        {
            Seat drawn = seat;
            drawn.abilities = (NamedSprite[])seat.abilities.Clone();
            for (int slot = 0; slot < drawn.abilities.Length; slot++)
                if (drawn.abilities[slot].associatedGameObject?.GetComponent<RandomAbility>() != null)
                    drawn.abilities[slot] = slot == 0
                        ? RandomAbility.GetRandomAbilityPrefab(SteamManager.instance.abilityIcons, SteamManager.instance.abilityIcons_demo)
                        : RandomAbility.GetRandomAbilityPrefab(SteamManager.instance.abilityIcons, SteamManager.instance.abilityIcons_demo, drawn.abilities[slot - 1].sprite);
            GameContent.SpawnSlime(drawn);
        }
    }
}

/// <summary>The game's "Random" ability: draws another ability from the list.</summary>
public class RandomAbility : MonoUpdatable
{
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static NamedSprite GetRandomAbilityPrefab(NamedSpriteList abilityIcons, NamedSpriteList abilityIcons_demo)
        => GetRandomAbilityPrefab(abilityIcons, abilityIcons_demo, null);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static NamedSprite GetRandomAbilityPrefab(NamedSpriteList abilityIcons, NamedSpriteList abilityIcons_demo, Sprite notAllowedSprite)
    {
        NamedSpriteList list = SteamManager.instance != null && SteamManager.instance.dlc.HasDLC() ? abilityIcons : abilityIcons_demo;
        var candidates = Enumerable.Range(2, list.sprites.Count - 2).Where(i => list.sprites[i].sprite != notAllowedSprite).ToList();
        return list.sprites[candidates[Updater.RandomInt(0, candidates.Count)]];
    }
}
