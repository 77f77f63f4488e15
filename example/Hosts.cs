// The hosts' part, in the order the game runs it: EpicLoot loads its config, BepInEx adds the plugin,
// the game starts, and frames run.
using System;
using System.IO;
using UnityEngine;

public static class Hosts
{
    /// <summary>The sample content, copied beside the program from stubs/data/.</summary>
    public static string SampleData => Path.Combine(AppContext.BaseDirectory, "data");

    /// <summary>EpicLoot loads first (a hard dependency), then BepInEx adds the plugin: its Awake runs.</summary>
    public static void LoadPlugin(string folder)
    {
        GameData.Load(folder);
        EpicLoot.EpicLoot.Load(folder);
        new GameObject("BepInEx_Manager").AddComponent<DeepTipEpicLoot.Plugin>();
    }

    /// <summary>The game starts in English: localization, object database, scene, game; then a frame.</summary>
    public static void StartGame()
    {
        Localization.Initialize();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("_GameMain").AddComponent<Game>();
        Frames(2);
    }

    public static void Frames(int count)
    {
        for (var i = 0; i < count; i++) MonoBehaviour.RunFrame();
    }
}
