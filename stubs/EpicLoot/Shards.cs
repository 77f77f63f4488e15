// Stand-in for EpicLoot: shardstones, their slot effects, upgrades, socket removal, and effects made for shards only.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot.Config;
using EpicLoot.Crafting;
using EpicLoot.MagicItemEffects;
using EpicLoot.ShardStones;


namespace EpicLoot.ShardStones
{
    public enum ShardType { Any, Vigor, Ember, Thunder }

    public enum ShardSlotCategory { Weapon, Armor, Shield }

    public enum ShardCategory { General, Elemental, Boss, Unique }

    public class ShardEffectDefinition
    {
        public string EffectType;
        public Dictionary<ItemRarity, float> ValuesPerRarity = new();
    }

    public class ShardDefinition
    {
        public ShardCategory Category;
        public List<ItemRarity> Rarities = new();
        public ShardEffectDefinition UniformEffect;
        public Dictionary<ShardSlotCategory, ShardEffectDefinition> TypeEffects = new();

        internal IEnumerable<ShardEffectDefinition> Effects() =>
            new[] { UniformEffect }.Concat(TypeEffects?.Values ?? Enumerable.Empty<ShardEffectDefinition>())
                .Where(e => e != null && !string.IsNullOrEmpty(e.EffectType));
    }

    public class ShardDefinitionsConfig
    {
        public Dictionary<ShardType, ShardDefinition> ShardEffects = new();
        // Stone upgrades, merged into the material conversions.
        public List<MaterialConversion> StoneUpgrades = new();
    }

    public static class Shards
    {
        public const string ShardIndicator = "Shardstone";
        public static ShardDefinitionsConfig ShardDefinitions = new();

        // Settles each stone's rarities and gives every shard effect without a definition one that only stones grant.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitializeShardDefinitions()
        {
            ShardDefinitions ??= new ShardDefinitionsConfig();
            ShardDefinitions.ShardEffects ??= new Dictionary<ShardType, ShardDefinition>();
            foreach (var key in ShardDefinitions.ShardEffects.Where(p => p.Value == null).Select(p => p.Key).ToList())
                ShardDefinitions.ShardEffects.Remove(key);
            foreach (var def in ShardDefinitions.ShardEffects.Values)
            {
                def.TypeEffects ??= new Dictionary<ShardSlotCategory, ShardEffectDefinition>();
                if (def.Rarities == null || def.Rarities.Count == 0)
                    def.Rarities = def.Effects().SelectMany(e => e.ValuesPerRarity?.Keys ?? Enumerable.Empty<ItemRarity>()).Distinct().OrderBy(r => r).ToList();
            }
            ShardEffectDefinitions.Synthesize(ShardDefinitions.ShardEffects);
        }

        public static bool IsExclusive(ShardCategory category) => category == ShardCategory.Boss || category == ShardCategory.Unique;

        public static string ExclusiveCategorySlug(ShardCategory category) => category switch
        {
            ShardCategory.Boss => "boss",
            ShardCategory.Unique => "unique",
            _ => null,
        };

        // The slot whose effect a slot takes: shields take the armor effect.
        public static ShardSlotCategory GroupOf(ShardSlotCategory slot) => slot == ShardSlotCategory.Shield ? ShardSlotCategory.Armor : slot;
    }

    public static class ShardStoneConversions
    {
        private static readonly HashSet<MaterialConversion> merged = new();

        // Puts the stone upgrades among the material conversions, replacing those merged before.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Merge()
        {
            var config = MaterialConversions.Config ??= new MaterialConversionsConfig();
            config.MaterialConversions ??= new List<MaterialConversion>();
            config.MaterialConversions.RemoveAll(merged.Contains);
            merged.Clear();
            foreach (var upgrade in Shards.ShardDefinitions?.StoneUpgrades ?? new List<MaterialConversion>())
            {
                if (string.IsNullOrEmpty(upgrade?.Product)) continue;
                upgrade.Type = MaterialConversionType.ShardStoneUpgrade;
                config.MaterialConversions.Add(upgrade);
                merged.Add(upgrade);
            }
        }
    }
}

namespace EpicLoot.MagicItemEffects
{
    public static class ShardEffectDefinitions
    {
        // Effect type → the definition made for it because only shardstones grant it.
        public static readonly Dictionary<string, MagicItemEffectDefinition> Synthesized = new();

        internal static void Synthesize(Dictionary<ShardType, ShardDefinition> stones)
        {
            foreach (var (type, def) in Synthesized)
                if (MagicItemEffectDefinitions.AllDefinitions.TryGetValue(type, out var current) && ReferenceEquals(current, def))
                    MagicItemEffectDefinitions.AllDefinitions.Remove(type);
            Synthesized.Clear();

            foreach (var stone in stones.Where(p => p.Key != ShardType.Any).Select(p => p.Value))
                foreach (var effect in stone.Effects())
                {
                    if (!Synthesized.TryGetValue(effect.EffectType, out var def))
                    {
                        if (MagicItemEffectDefinitions.AllDefinitions.ContainsKey(effect.EffectType)) continue;
                        def = new MagicItemEffectDefinition
                        {
                            Type = effect.EffectType,
                            DisplayText = "$mod_epicloot_me_" + effect.EffectType.ToLowerInvariant() + "_display",
                            Description = "$mod_epicloot_me_" + effect.EffectType.ToLowerInvariant() + "_desc",
                            Requirements = new MagicItemEffectRequirements { NoRoll = true, ExclusiveSelf = true },
                            ValuesPerRarity = new MagicItemEffectDefinition.ValuesPerRarityDef(),
                            CanBeAugmented = false,
                            CanBeDisenchanted = false,
                            CanBeRunified = false,
                        };
                        Synthesized[effect.EffectType] = def;
                        MagicItemEffectDefinitions.AllDefinitions[effect.EffectType] = def;
                    }
                    // The range per rarity spans the values the stones give.
                    foreach (var (rarity, value) in effect.ValuesPerRarity ?? new Dictionary<ItemRarity, float>())
                    {
                        var range = def.ValuesPerRarity.For(rarity);
                        if (range == null) def.ValuesPerRarity.Set(rarity, new MagicItemEffectDefinition.ValueDef { MinValue = value, MaxValue = value });
                        else
                        {
                            range.MinValue = System.Math.Min(range.MinValue, value);
                            range.MaxValue = System.Math.Max(range.MaxValue, value);
                        }
                    }
                }
        }
    }
}

namespace EpicLoot.Magic.MagicItemEffects.Helpers
{
    // How a socketed stone comes out again, from the most to the least lenient.
    public enum SocketRemoval { Valueless, BreakValueless, Locked }

    public static class ShardSocketManager
    {
        // Locked: the setting says so, or the stone is a boss/unique one. BreakValueless: the stone breaks
        // when it carries a value. Otherwise (setting Free, or nothing to lose) it comes out freely.
        public static SocketRemoval GetRemovalPolicy(ShardType type, MagicItemEffect effect)
        {
            var mode = ELConfig.ShardSocketRemovalMode?.Value ?? SocketRemovalMode.BreakValueless;
            if (mode == SocketRemovalMode.Locked) return SocketRemoval.Locked;
            if (Shards.ShardDefinitions?.ShardEffects != null && Shards.ShardDefinitions.ShardEffects.TryGetValue(type, out var def)
                && def != null && Shards.IsExclusive(def.Category))
                return SocketRemoval.Locked;
            if (mode == SocketRemovalMode.Free) return SocketRemoval.Valueless;
            var hasValue = effect != null && effect.EffectValue != 0 && !MagicItemEffectDefinitions.IsValuelessEffect(effect.EffectType);
            return hasValue ? SocketRemoval.BreakValueless : SocketRemoval.Valueless;
        }
    }
}
