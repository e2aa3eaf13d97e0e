// The host's part: loads the plug-in through the BepInEx stand-in, loads the game's menu scene,
// then plays a match in which player 1 holds and releases the ability named on the command line,
// twice, next to player 2, and prints what happened.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class ExampleHost
{
    public static readonly Fix Tick = Updater.standardFixedDeltaTime;

    /// <summary>The plug-in's dll in its own output folder, beside this program's.</summary>
    public static string PluginPath()
    {
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin", configuration, "net10.0", "BoplArsenal.dll"));
    }

    /// <summary>Starts the plug-in as BepInEx does inside the game, then opens the menu.</summary>
    public static void Start(string pluginPath)
    {
        GameContent.RegisterScenes();
        Chainloader.LoadPlugin(pluginPath);
        SceneManager.LoadScene(GameContent.MenuScene);
        EngineLoop.RunFrame(1 / 60f);
    }

    /// <summary>Character select picks from "AbilityIcons" by name; the level then spawns the lobby.</summary>
    public static void StartMatch(string ability, string opponentAbility = "Magnet gun")
    {
        NamedSpriteList icons = GameContent.AbilityIcons;
        NamedSprite Pick(string name) => icons.sprites[icons.IndexOf(name)];
        GameSessionHandler.lobby.Clear();
        GameSessionHandler.lobby.Add(new GameSessionHandler.Seat { id = 1, team = 1, shadowColor = new Color(0.9f, 0.2f, 0.2f), spawn = new Vec2((Fix)(-2L), Fix.Zero), abilities = new[] { Pick(ability) } });
        GameSessionHandler.lobby.Add(new GameSessionHandler.Seat { id = 2, team = 2, shadowColor = new Color(0.2f, 0.4f, 0.9f), spawn = new Vec2((Fix)2L, Fix.Zero), abilities = new[] { Pick(opponentAbility) } });
        GameSessionHandler.LoadLevel();
    }

    public static Player Player(int id) => PlayerHandler.Get().GetPlayer(id);

    /// <summary>Simulation ticks, each followed by a frame.</summary>
    public static void Run(int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            Updater.TickSimulation(Tick);
            EngineLoop.RunFrame(1 / 60f);
        }
    }

    public static int Ticks(Fix seconds) => (int)(long)(seconds / Tick) + 1;

    /// <summary>Player 1 presses the first ability button, holds it for a second, releases it and waits out the cooldown.</summary>
    public static void HoldAndRelease()
    {
        Player player = Player(1);
        player.AbilityButtons[0] = true;
        Run(60);
        player.AbilityButtons[0] = false;
        Run(Ticks(player.slime.abilities[0].GetCooldown()));
    }

    public static string Describe(Player player)
    {
        SlimeController slime = player.slime;
        PlayerPhysics physics = slime.GetComponent<PlayerPhysics>();
        string state = !player.IsAlive ? "dead" : !slime.gameObject.activeSelf ? "in ability" : physics.IsGrounded() ? "grounded" : "airborne";
        string slots = string.Join(", ", slime.abilities.Select(a => a == null ? "empty" : a.name));
        return "Player " + player.Id + " (team " + player.Team + "): " + state + " at " + slime.GetComponent<PlayerBody>().position + "; slots: " + slots;
    }

    public static int Main(string[] args)
    {
        int plugin = Array.IndexOf(args, "--plugin");
        string ability = args.Where((a, i) => a != "--plugin" && (i == 0 || args[i - 1] != "--plugin")).FirstOrDefault() ?? "Linked Portals";
        Start(plugin >= 0 ? args[plugin + 1] : PluginPath());
        Console.WriteLine("Version: " + Constants.version);
        if (GameContent.AbilityIcons.IndexOf(ability) < 0) { Console.WriteLine("No ability named \"" + ability + "\" in AbilityIcons."); return 2; }
        StartMatch(ability);
        Run(60);
        HoldAndRelease();
        HoldAndRelease();
        Run(60);
        foreach (Player player in PlayerHandler.Get().PlayerList()) Console.WriteLine(Describe(player));
        return 0;
    }
}
