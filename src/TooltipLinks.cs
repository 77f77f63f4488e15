using System;
using System.Linq;
using EpicLoot;
using HarmonyLib;

namespace DeepTipEpicLoot;

/// <summary>
/// Macht im Item-Tooltip den Namen jedes EpicLoot-Effekts in seiner Zeile zum Verweis `[[Schlüssel|Name]]` auf seine Glossarseite.
/// </summary>
internal static class TooltipLinks
{
    internal static void Patch(Harmony harmony)
    {
        try
        {
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip)),
                postfix: new HarmonyMethod(typeof(TooltipLinks), nameof(Postfix)));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Tooltip-Verweise nicht gesetzt: {e}");
        }
    }

    /// <summary>Läuft nach EpicLoots Postfix, der die Effektzeilen erst anhängt.</summary>
    [HarmonyAfter("randyknapp.mods.epicloot")]
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        try
        {
            var effects = item?.GetMagicItem()?.Effects?.Where(e => !string.IsNullOrEmpty(e?.EffectType)).ToList();
            if (effects is null || __result is null) return;
            var table = Texts.EpicLoot(Texts.Current);
            // EpicLoots Postfix hängt je Effekt eine Zeile an, in der Reihenfolge der Effekte.
            var lines = __result.Split('\n');
            var first = lines.Length - effects.Count;
            for (var i = 0; i < effects.Count; i++)
            {
                // Nur Effekte mit Seite; der Verweis führt auf die Seite des Effekts seiner Zeile.
                var key = EffectGlossary.Key(effects[i].EffectType);
                if (!Api.Has(key) || !MagicItemEffectDefinitions.TryGet(effects[i].EffectType, out var def)) continue;
                var name = EffectGlossary.Name(EffectGlossary.Display(def, table));
                var line = lines[first + i];
                var at = name.Length > 0 ? line.IndexOf(name, StringComparison.Ordinal) : -1;
                if (at >= 0) lines[first + i] = line.Substring(0, at) + "[[" + key + "|" + name + "]]" + line.Substring(at + name.Length);
            }
            __result = string.Join("\n", lines);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Tooltip-Verweise übersprungen: {e.Message}");
        }
    }
}
