using System;
using EpicLoot;
using HarmonyLib;

namespace DeepTipEpicLoot;

/// <summary>
/// Macht im Item-Tooltip den Namen jedes EpicLoot-Effekts zum Verweis `[[Name]]` auf seine Glossarseite.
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
            var effects = item?.GetMagicItem()?.Effects;
            if (effects is null || __result is null) return;
            var table = Texts.EpicLoot(Texts.Current);
            var text = __result;
            foreach (var effect in effects)
            {
                // Nur Effekte mit Seite; der Name ist der, den EffectGlossary als Alias anmeldet.
                if (effect is null || !Api.Has(EffectGlossary.Key(effect.EffectType))
                    || !MagicItemEffectDefinitions.TryGet(effect.EffectType, out var def)) continue;
                var name = EffectGlossary.Name(EffectGlossary.Display(def, table));
                var at = name.Length > 0 ? text.IndexOf(name, StringComparison.Ordinal) : -1;
                if (at >= 0) text = text.Substring(0, at) + "[[" + name + "]]" + text.Substring(at + name.Length);
            }
            __result = text;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Tooltip-Verweise übersprungen: {e.Message}");
        }
    }
}
