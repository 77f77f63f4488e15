// Stand-in for EpicLoot: loot tables, item sets and the number of effects per rarity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EpicLoot
{
    public class LootDrop
    {
        public string Item;
        public float Weight = 1;
        public float[] Rarity;
        public Dictionary<ItemRarity, string> RarityItems;
    }

    public class LeveledLootDef
    {
        public int Level;
        public float[][] Drops;
        public LootDrop[] Loot;
    }

    public class LootTable
    {
        public string Object;
        public float[][] Drops;
        public LootDrop[] Loot;
        public List<LeveledLootDef> LeveledLoot = new();
    }

    public class LootItemSet
    {
        public string Name;
        public LootDrop[] Loot;
    }

    public class LootConfig
    {
        // Rarity → rows [effect count, weight].
        public Dictionary<ItemRarity, float[][]> MagicEffectsCount = new();
        public List<LootItemSet> ItemSets = new();
        public List<LootTable> LootTables = new();
    }

    public static class LootRoller
    {
        public static LootConfig Config;
        public static readonly Dictionary<string, List<LootTable>> LootTables = new();
        public static readonly Dictionary<string, LootItemSet> ItemSets = new();
        public static event Action OnSetupLootTables;

        internal static void Initialize(LootConfig config)
        {
            Config = config ?? new LootConfig();
            ItemSets.Clear();
            foreach (var set in Config.ItemSets ?? new List<LootItemSet>())
                if (!string.IsNullOrEmpty(set?.Name)) ItemSets[set.Name] = set;
            LootTables.Clear();
            foreach (var table in Config.LootTables ?? new List<LootTable>())
            {
                if (string.IsNullOrEmpty(table?.Object)) continue;
                if (!LootTables.TryGetValue(table.Object, out var list)) LootTables[table.Object] = list = new List<LootTable>();
                list.Add(table);
            }
            OnSetupLootTables?.Invoke();
        }

        public static List<LootTable> GetLootTable(string objectName) =>
            objectName != null && LootTables.TryGetValue(objectName, out var list) ? list : null;

        // Effect count → weight for a rarity; with includeZeroWeights false, counts that can never roll are left out.
        public static Dictionary<int, float> GetEffectCountsPerRarity(ItemRarity rarity, bool includeZeroWeights)
        {
            var result = new Dictionary<int, float>();
            if (Config?.MagicEffectsCount == null || !Config.MagicEffectsCount.TryGetValue(rarity, out var rows) || rows == null)
                return result;
            foreach (var row in rows.Where(r => r != null && r.Length >= 2))
            {
                if (!includeZeroWeights && row[1] <= 0) continue;
                var count = (int)row[0];
                result[count] = result.TryGetValue(count, out var w) ? w + row[1] : row[1];
            }
            return result;
        }
    }
}
