using BepInEx;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using UnityEngine;
using static DeepTip.Plugin;
using static DeepTipEpicLoot.Bilingual;

namespace DeepTipEpicLoot;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("sollavex.deeptip", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(EpicLootGuid, BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "sollavex.deeptip.epicloot";
    public const string Name = "DeepTip EpicLoot";
    public const string Version = "1.2.0";

    private const string EpicLootGuid = "randyknapp.mods.epicloot";

    /// <summary>
    /// Assigned in Awake; any use before that sees null.
    /// </summary>
    internal static ManualLogSource Log = null!;

    private void Awake()
    {
        Log = Logger;

        var harmony = new Harmony(Guid);
        TooltipLinks.Patch(harmony);                       // `[[text]]` im Item-Tooltip
        Concepts.Register();                               // „EpicLoot“ im Glossar
        AdventureGlossary.Hook(harmony);                   // Kopfgelder, Schatzkarten & Glücksspiel-Preise
        // Effekttexte erst, wenn EpicLoots eigene Einträge da sind — der löscht beim Nachbauen
        // sonst das, was man vorher geschriebenem ergänzt hat.
        MagicItemEffectDefinitions.OnSetupMagicItemEffectDefinitions += EffectGlossary.Rebuild;
        // Legendary entries are only flagged here; the per-frame LegendaryGlossary.Update call
        // handles them.
        MagicItemEffectDefinitions.OnSetupMagicItemEffectDefinitions += LegendaryGlossary.MarkDirty;
        LegendaryGlossary.Patch(harmony);                  // Unikate, Set-Teile & Sets, je Sprache
        // The event fires only on EpicLoot's next setup. If its definitions already exist, build
        // the effect entries now instead of waiting.
        if (MagicItemEffectDefinitions.AllDefinitions.Count > 0)
            EffectGlossary.Rebuild();
        ShardGlossary.Init(harmony);                       // Splittersteine & Materialien
        TableGlossary.Hook(harmony);                       // Seltenheiten in Epic Loots Drop-Tabellen
        TableGlossary.Rebuild();
    }

    private void Update()
    {
        // A true result means the language switched, so every glossary is rebuilt for it.
        if (Texts.Follow())
            LanguageChanged();
        LegendaryGlossary.Update();
    }

    private static void LanguageChanged()
    {
        Log.LogInfo($"Sprache {Texts.Current}: EpicLoot-Einträge werden für {string.Join(" und ", Texts.Locales)} neu gebaut");
        // With no definitions loaded yet, skip the rebuild; the setup event runs it once they
        // arrive.
        if (MagicItemEffectDefinitions.AllDefinitions.Count > 0)
            EffectGlossary.Rebuild();
        LegendaryGlossary.MarkDirty();
        AdventureGlossary.Rebuild();                       // die Seitentexte waren beim ersten Öffnen in der falschen Sprache
        ShardGlossary.Request(false);
        TableGlossary.Rebuild();
    }
}
