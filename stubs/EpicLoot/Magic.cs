// Stand-in for EpicLoot: rarities, magic effect definitions, magic items and their tooltip lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic, Ancient }

    public static class Rarities
    {
        public static readonly ItemRarity[] All =
            { ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Epic, ItemRarity.Legendary, ItemRarity.Mythic, ItemRarity.Ancient };
    }

    // One entry per rarity, as EpicLoot's config files list them.
    public class PerRarity<T> where T : class
    {
        public T Magic, Rare, Epic, Legendary, Mythic, Ancient;

        public T For(ItemRarity rarity) => rarity switch
        {
            ItemRarity.Magic => Magic,
            ItemRarity.Rare => Rare,
            ItemRarity.Epic => Epic,
            ItemRarity.Legendary => Legendary,
            ItemRarity.Mythic => Mythic,
            ItemRarity.Ancient => Ancient,
            _ => null,
        };

        public void Set(ItemRarity rarity, T value)
        {
            switch (rarity)
            {
                case ItemRarity.Magic: Magic = value; break;
                case ItemRarity.Rare: Rare = value; break;
                case ItemRarity.Epic: Epic = value; break;
                case ItemRarity.Legendary: Legendary = value; break;
                case ItemRarity.Mythic: Mythic = value; break;
                case ItemRarity.Ancient: Ancient = value; break;
            }
        }
    }

    public class MagicItemEffectRequirements
    {
        public bool NoRoll;
        public bool ExclusiveSelf;
        public List<string> AllowedItemTypes = new();
        public List<string> ExcludedItemTypes = new();
        public List<string> AllowedSkillTypes = new();
        public List<string> ExcludedSkillTypes = new();
        public List<string> AllowedItemNames = new();
        public List<string> ExcludedItemNames = new();
        public List<ItemRarity> AllowedRarities = new();
        public List<ItemRarity> ExcludedRarities = new();
        public List<string> ExclusiveEffectTypes = new();
        public List<string> MustHaveEffectTypes = new();
        public bool? ItemHasPhysicalDamage;
        public bool? ItemHasElementalDamage;
        public bool? ItemUsesDurability;
        public bool? ItemHasBlockPower;
        public bool? ItemHasArmor;
        public bool? ItemUsesStaminaOnAttack;
    }

    public class MagicItemEffectDefinition
    {
        public class ValueDef
        {
            public float MinValue;
            public float MaxValue;
            public float Increment;
        }

        public class ValuesPerRarityDef : PerRarity<ValueDef> { }

        public string Type;
        public string DisplayText;
        public string Description;
        public MagicItemEffectRequirements Requirements;
        public ValuesPerRarityDef ValuesPerRarity;
        public bool CanBeAugmented = true;
        public bool CanBeDisenchanted = true;
        public bool CanBeRunified = true;
        public string Ability;
    }

    public class MagicItemEffectsList
    {
        public List<MagicItemEffectDefinition> MagicItemEffects = new();
    }

    public static class MagicItemEffectDefinitions
    {
        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new();
        public static event Action OnSetupMagicItemEffectDefinitions;

        internal static void Initialize(MagicItemEffectsList config)
        {
            AllDefinitions.Clear();
            foreach (var def in config?.MagicItemEffects ?? new List<MagicItemEffectDefinition>())
                if (!string.IsNullOrEmpty(def?.Type)) AllDefinitions[def.Type] = def;
            OnSetupMagicItemEffectDefinitions?.Invoke();
        }

        public static bool TryGet(string type, out MagicItemEffectDefinition def)
        {
            def = null;
            return type != null && AllDefinitions.TryGetValue(type, out def) && def != null;
        }

        // An effect without any value range carries no number: it is on or off.
        public static bool IsValuelessEffect(string type)
        {
            if (!TryGet(type, out var def)) return false;
            var values = def.ValuesPerRarity;
            return values == null || Rarities.All.All(r => values.For(r) == null);
        }

        // The range a roll draws from: a legendary's own guaranteed values first, else the definition's.
        public static MagicItemEffectDefinition.ValueDef GetRollRange(MagicItemEffectDefinition def, ItemRarity rarity, string legendaryId)
        {
            if (def == null) return null;
            if (!string.IsNullOrEmpty(legendaryId)
                && LegendarySystem.UniqueLegendaryHelper.AllUniques.TryGetValue(legendaryId, out var info) && info != null)
            {
                var own = info.GuaranteedMagicEffects?
                    .FirstOrDefault(g => g != null && g.Type == def.Type && g.Values != null)?.Values.For(rarity);
                if (own != null) return own;
            }
            return def.ValuesPerRarity?.For(rarity);
        }
    }

    public class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;

        public MagicItemEffect() { }

        public MagicItemEffect(string type, float value)
        {
            EffectType = type;
            EffectValue = value;
        }
    }

    public class MagicItem
    {
        public ItemRarity Rarity;
        public List<MagicItemEffect> Effects = new();
        public bool IsUnidentified;
    }

    public static class ItemDataExtensions
    {
        public const string CustomDataKey = "EpicLoot";

        // The magic an item carries in its custom data, or null.
        public static MagicItem GetMagicItem(this ItemDrop.ItemData item)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(CustomDataKey, out var json) || string.IsNullOrWhiteSpace(json))
                return null;
            try { return JsonConvert.DeserializeObject<MagicItem>(json); }
            catch (JsonException) { return null; }
        }

        public static ItemRarity GetRarity(this ItemDrop.ItemData item)
        {
            var magic = item.GetMagicItem();
            if (magic == null) throw new ArgumentException("Item has no magic and so no rarity: " + item?.m_dropPrefab?.name, nameof(item));
            return magic.Rarity;
        }
    }

    // EpicLoot's language tables, embedded as EpicLoot.localizations.<Language>.json.
    internal static class Translations
    {
        private static readonly Dictionary<string, Dictionary<string, string>> tables = new();

        public static Dictionary<string, string> For(string language)
        {
            language = string.IsNullOrEmpty(language) ? "English" : language;
            if (tables.TryGetValue(language, out var table)) return table;
            table = Read(language) ?? (language == "English" ? new Dictionary<string, string>() : For("English"));
            return tables[language] = table;
        }

        private static Dictionary<string, string> Read(string language)
        {
            using var stream = typeof(Translations).Assembly.GetManifestResourceStream("EpicLoot.localizations." + language + ".json");
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        }

        public static string Get(string language, string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            key = key.TrimStart('$');
            return For(language).TryGetValue(key, out var text) || For("English").TryGetValue(key, out text) ? text : null;
        }

        public static string CurrentLanguage => Localization.instance?.GetSelectedLanguage() ?? "English";
    }

    // As EpicLoot does in the game: the magic effects of an item are listed under its tooltip.
    internal static class TooltipPatch
    {
        public const string HarmonyId = "randyknapp.mods.epicloot";

        public static void Apply()
        {
            var target = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool) });
            new Harmony(HarmonyId).Patch(target, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
        }

        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            var magic = item.GetMagicItem();
            if (magic?.Effects == null || magic.Effects.Count == 0) return;
            var language = Translations.CurrentLanguage;
            var lines = magic.Effects.Where(e => e != null && !string.IsNullOrEmpty(e.EffectType))
                .Select(e => EffectLine(e, language)).ToList();
            if (lines.Count > 0) __result = (__result ?? "") + "\n" + string.Join("\n", lines);
        }

        internal static string EffectLine(MagicItemEffect effect, string language)
        {
            MagicItemEffectDefinitions.TryGet(effect.EffectType, out var def);
            var key = !string.IsNullOrEmpty(def?.DisplayText) ? def.DisplayText
                : "mod_epicloot_me_" + effect.EffectType.ToLowerInvariant() + "_display";
            var display = Translations.Get(language, key) ?? effect.EffectType;
            if (MagicItemEffectDefinitions.IsValuelessEffect(effect.EffectType)) return display;
            try { return string.Format(CultureInfo.InvariantCulture, display, effect.EffectValue); }
            catch (FormatException) { return display; }
        }
    }
}
