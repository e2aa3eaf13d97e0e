// The host's part: loads the plug-in through the BepInEx stand-in, loads the game's menu scene,
// then plays a match in which player 1 uses the ability named on the command line.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class ExampleHost
{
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

    public static int Main(string[] args)
    {
        int plugin = Array.IndexOf(args, "--plugin");
        Start(plugin >= 0 ? args[plugin + 1] : PluginPath());
        Console.WriteLine("Version: " + Constants.version);
        return 0;
    }
}
