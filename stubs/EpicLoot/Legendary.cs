// Stand-in for EpicLoot: unique legendary items, legendary sets with their bonuses, and abilities.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EpicLoot.LegendarySystem
{
    public class GuaranteedMagicEffect
    {
        public string Type;
        // Own value ranges; null means the effect definition's ranges apply.
        public MagicItemEffectDefinition.ValuesPerRarityDef Values;
    }

    public class TextureReplacementInfo { }

    public class LegendaryInfo
    {
        public string ID;
        public string Name;
        public MagicItemEffectRequirements Requirements;
        public List<GuaranteedMagicEffect> GuaranteedMagicEffects = new();
        public int GuaranteedEffectCount;
        public string EquipFx;
        public List<TextureReplacementInfo> TextureReplacements = new();
        // The rarities it rolls at; empty means those of its set, else Legendary.
        public List<ItemRarity> Rarities = new();
    }

    public class SetBonusInfo
    {
        public int Count;
        public GuaranteedMagicEffect Effect;
    }

    public class SetGlow { }

    public class LegendarySetInfo
    {
        public string ID;
        public string Name;
        public List<string> LegendaryIDs = new();
        public List<SetBonusInfo> SetBonuses = new();
        public SetGlow ArmorTint;
        public SetGlow WeaponGlow;
        public SetGlow HandGlow;
        public SetGlow DrawArrow;
        public SetGlow BodyAura;
        public List<string> FullSetFx = new();
        public List<ItemRarity> Rarities = new();
    }

    public class LegendaryItemConfig
    {
        public List<LegendaryInfo> LegendaryItems = new();
        public List<LegendarySetInfo> LegendarySets = new();
    }

    public static class UniqueLegendaryHelper
    {
        public static readonly Dictionary<string, LegendaryInfo> AllUniques = new();
        public static readonly Dictionary<string, LegendarySetInfo> AllSets = new();
        private static readonly Dictionary<string, string> setOfItem = new();

        internal static void Initialize(LegendaryItemConfig config)
        {
            AllUniques.Clear();
            AllSets.Clear();
            foreach (var info in config?.LegendaryItems ?? new List<LegendaryInfo>())
                if (!string.IsNullOrEmpty(info?.ID)) AllUniques[info.ID] = info;
            foreach (var set in config?.LegendarySets ?? new List<LegendarySetInfo>())
                if (!string.IsNullOrEmpty(set?.ID)) AllSets[set.ID] = set;
            RefreshDerived();
        }

        // Which set each legendary belongs to.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RefreshDerived()
        {
            setOfItem.Clear();
            foreach (var set in AllSets.Values)
                foreach (var id in set.LegendaryIDs ?? new List<string>())
                    if (!string.IsNullOrEmpty(id) && !setOfItem.ContainsKey(id)) setOfItem[id] = set.ID;
        }

        public static string GetSetForLegendaryItem(LegendaryInfo info) =>
            info?.ID != null && setOfItem.TryGetValue(info.ID, out var set) ? set : null;

        public static bool IsSetPiece(LegendaryInfo info) => GetSetForLegendaryItem(info) != null;

        public static List<ItemRarity> GetRarities(LegendaryInfo info)
        {
            if (info?.Rarities?.Count > 0) return Sorted(info.Rarities);
            var setId = GetSetForLegendaryItem(info);
            if (setId != null && AllSets.TryGetValue(setId, out var set)) return GetRarities(set);
            return new List<ItemRarity> { ItemRarity.Legendary };
        }

        public static List<ItemRarity> GetRarities(LegendarySetInfo set)
        {
            if (set?.Rarities?.Count > 0) return Sorted(set.Rarities);
            var ofPieces = (set?.LegendaryIDs ?? new List<string>())
                .Select(id => id != null && AllUniques.TryGetValue(id, out var u) ? u?.Rarities : null)
                .Where(r => r != null).SelectMany(r => r).ToList();
            return ofPieces.Count > 0 ? Sorted(ofPieces) : new List<ItemRarity> { ItemRarity.Legendary };
        }

        // Pieces worn for the full set: the highest bonus threshold, else every listed piece.
        public static int GetFullSetCount(LegendarySetInfo set)
        {
            var highest = set?.SetBonuses?.Where(b => b != null).Select(b => b.Count).DefaultIfEmpty(0).Max() ?? 0;
            return highest > 0 ? highest : set?.LegendaryIDs?.Where(id => !string.IsNullOrEmpty(id)).Distinct().Count() ?? 0;
        }

        private static List<ItemRarity> Sorted(IEnumerable<ItemRarity> rarities) => rarities.Distinct().OrderBy(r => r).ToList();
    }

    public static class SetBonusEvaluator
    {
        // A set bonus gives the top of its range at the set's rarity: the bonus's own values, else the effect's.
        public static float GetBonusValue(SetBonusInfo bonus, ItemRarity rarity)
        {
            var effect = bonus?.Effect;
            if (effect == null) return 0;
            var range = effect.Values?.For(rarity);
            if (range == null && MagicItemEffectDefinitions.TryGet(effect.Type, out var def))
                range = def.ValuesPerRarity?.For(rarity);
            return range?.MaxValue ?? 0;
        }
    }
}

namespace EpicLoot.Abilities
{
    public enum AbilityActivationMode { Passive, Triggerable, Activated }

    public class AbilityDefinition
    {
        public string ID;
        public AbilityActivationMode ActivationMode;
        public float Cooldown;
    }

    public class AbilityConfig
    {
        public List<AbilityDefinition> Abilities = new();
    }

    public static class AbilityDefinitions
    {
        public static AbilityConfig Config = new();
        public static readonly Dictionary<string, AbilityDefinition> Abilities = new();

        // Indexes the configured abilities by their ID.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize()
        {
            Abilities.Clear();
            foreach (var ability in Config?.Abilities ?? new List<AbilityDefinition>())
                if (!string.IsNullOrEmpty(ability?.ID)) Abilities[ability.ID] = ability;
        }

        public static bool TryGetAbilityDef(string id, out AbilityDefinition def)
        {
            def = null;
            return id != null && Abilities.TryGetValue(id, out def);
        }
    }
}
