/*
 * Builds glossary pages for EpicLoot shard stones, magic materials and the current shard settings,
 * and registers them per locale through DeepTip.Api as one JSON object each. Init patches several
 * EpicLoot and game methods and subscribes to EpicLoot setup events. Every one of those triggers
 * only calls Request, which sets dirty flags and lazily creates a hidden, persistent Runner. On a
 * later frame Runner.Update rebuilds once, so many triggers collapse into one pass. Rebuild calls
 * Collect once to index conversions, sacrifice rules, loot-table drops and biome shard-set odds,
 * then Build renders every locale from that shared Data and its Lang texts. StonesLine and
 * IsShardOnly serve EffectGlossary with per-effect stone information.
 */
using BepInEx.Configuration;
using DeepTip;
using EpicLoot;
using EpicLoot.ShardStones;
using EpicLoot.Adventure;
using EpicLoot.CraftingV2;
using EpicLoot.Crafting;
using EpicLoot.MagicItemEffects;
using EpicLoot.Magic.MagicItemEffects.Helpers;
using EpicLoot_UnityLib;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DeepTipEpicLoot;

// Glossary pages for EpicLoot splinterstones and enchanting materials, plus one
// page describing the current shard settings.
internal static class ShardGlossary
{
    /// <summary>
    /// Name of the runner GameObject and the owner key under which every locale's pages are
    /// unregistered and registered.
    /// </summary>
    private const string Owner = "DeepTip_EpicLoot.Splitter";
    // Singleton server-config page.
    private const string ServerConfigKey = "epicloot.shardslots.serverconfig";

    /// <summary>
    /// Matches a $token made of letters, digits and underscores; group 1 is the bare name without
    /// the dollar sign, used by Localize.
    /// </summary>
    private static readonly Regex Token = new(@"\$([A-Za-z0-9_]+)");
    /// <summary>
    /// Matches {n} or {n:format}. For "{1:0.#}", group 1 is "1" and group 2 is "0.#"; group 2 is
    /// unmatched for a plain "{1}".
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)(?::([^}]*))?\}");
    /// <summary>
    /// Strips anything between angle brackets, such as rich-text tags, before text is shown or
    /// measured.
    /// </summary>
    private static readonly Regex Tags = new(@"<[^>]+>");
    /// <summary>
    /// Collapses any whitespace run, including newlines, to a single space in Plain.
    /// </summary>
    private static readonly Regex Spaces = new(@"\s+");
    /// <summary>
    /// Characters that would break the [[key|text]] link syntax; Clean removes them from link text
    /// and EffectTitle trims them from the ends of titles.
    /// </summary>
    private static readonly char[] LinkUnsafe = { '[', ']', '|', '{', '}' };
    /// <summary>
    /// Looked up by name through reflection and invoked statically in Args with (effectType,
    /// value); when it is not found, Args falls back to the raw value.
    /// </summary>
    private static readonly MethodInfo DisplayArgs = AccessTools.Method(
        typeof(MagicItem), "GetDisplayArgs");
    /// <summary>
    /// Null when the type cannot be found, in which case Setting returns null and every reader uses
    /// its own fallback.
    /// </summary>
    private static readonly Type? ElConfig = AccessTools.TypeByName("EpicLoot.Config.ELConfig");
    // ShardEffectDefinitions synthesizes definitions for shard and shardslot
    // effects that have no MagicItemEffectDefinition of their own.
    private static readonly FieldInfo? Synthesized =
        AccessTools.Field(typeof(ShardEffectDefinitions), "Synthesized");
    // Biomes whose ShardStone_<biome> item set is expanded.
    private static readonly string[] Biomes =
    [
        "Meadows", "BlackForest", "Ocean", "Swamp", "Mountain",
        "Plains", "Mistlands", "AshLands", "DeepNorth",
    ];

    /// <summary>
    /// Created by the first Request and kept for the lifetime of the process; its presence stops
    /// further GameObjects being created.
    /// </summary>
    private static Runner? runner;
    /// <summary>
    /// Set by Request and cleared by Runner.Update just before Rebuild runs.
    /// </summary>
    private static bool dirty;
    /// <summary>
    /// Only AfterShardDefinitions requests it; it stays set until the runner consumes it, even if
    /// plain requests follow.
    /// </summary>
    private static bool effectsDirty;
    /// <summary>
    /// Guards the SettingChanged subscription so it is added at most once, no matter how often
    /// WatchSettings runs.
    /// </summary>
    private static bool watchingSettings;

    /// <summary>
    /// Hooks are set inside one try, so an exception skips the remaining hooks but is logged. The
    /// first build is still queued by the final Request.
    /// </summary>
    internal static void Init(Harmony harmony)
    {
        // A missing target method is handled inside Postfix with a warning; only unexpected
        // exceptions reach the catch below.
        try
        {
            // Only new shard definitions ask for the effect glossary to be rebuilt too; every
            // other hook rebuilds just these pages.
            Postfix(harmony, typeof(Shards), "InitializeShardDefinitions", nameof(AfterShardDefinitions));
            Postfix(harmony, typeof(ShardStoneConversions), "Merge", nameof(AfterConfig));
            Postfix(harmony, typeof(EnchantingTableUpgrades), "InitializeConfig", nameof(AfterConfig));
            Postfix(harmony, typeof(ObjectDB), "Awake", nameof(AfterConfig));
            Postfix(harmony, typeof(ZNetScene), "Awake", nameof(AfterConfig));
            // Each EpicLoot setup event marks the pages dirty, so a reloaded conversion, cost,
            // loot or adventure config shows up on the next frame.
            MaterialConversions.OnSetupMaterialConversions += Changed;
            EnchantCostsHelper.OnSetupEnchantingCosts += Changed;
            LootRoller.OnSetupLootTables += Changed;
            AdventureDataManager.OnSetupAdventureData += Changed;
            // The config file may not be reachable yet here; Rebuild calls WatchSettings again, so
            // the subscription is retried on every rebuild until it succeeds.
            WatchSettings();
        }
        catch (Exception e) { Plugin.Log.LogError($"Splitterstein-Einträge: Hooks nicht gesetzt: {e}"); }
        // Queues the first build unconditionally, so pages exist even if no hook ever fires.
        Request(false);
    }

    /// <summary>
    /// Resolves the target by name. When it is absent, a warning is logged and that config source
    /// is only picked up by whichever other trigger fires next. The handler is named by string and
    /// resolved on ShardGlossary by HarmonyMethod.
    /// </summary>
    private static void Postfix(Harmony h, Type type, string method, string handler)
    {
        if (AccessTools.Method(type, method) is not { } m)
        {
            // User-facing warning about the skipped hook, logged once per missing method.
            Plugin.Log.LogWarning("Splitterstein-Einträge: " + type.Name + "." + method + " fehlt, diese Konfiguration wird erst beim nächsten anderen Neuladen übernommen.");
            return;
        }
        // Postfix handlers take no parameters, so Harmony calls them after the original method
        // with no arguments.
        h.Patch(m, postfix: new HarmonyMethod(typeof(ShardGlossary), handler));
    }

    // New shard definitions change the effect pages as well.
    private static void AfterShardDefinitions() => Request(true);
    /// <summary>
    /// Config loads and game database setup only affect these pages, not the effect glossary.
    /// </summary>
    private static void AfterConfig() => Request(false);
    private static void Changed() => Request(false);

    // Settings can change after load, e.g. when the server syncs its config.
    private static void WatchSettings()
    {
        // The ShardSocketRemovalMode entry is used only to reach its ConfigFile; any setting
        // change in that file then triggers a rebuild. If ElConfig, the field or the file is
        // missing, this returns without setting the guard, so a later call can try again.
        if (watchingSettings || Setting("ShardSocketRemovalMode")?.ConfigFile is not { } owner) return;
        // The handler ignores which setting changed and simply queues a full rebuild.
        owner.SettingChanged += (_, _) => Request(false);
        watchingSettings = true;
    }

    /// <summary>
    /// Flags are only ever set here. effectsDirty is ORed, so Request(true) followed by
    /// Request(false) in the same frame still rebuilds the effect pages.
    /// </summary>
    internal static void Request(bool effects)
    {
        dirty = true;
        effectsDirty |= effects;
        // Once the runner exists, a request only sets flags and relies on the next Update.
        if (runner != null) return;
        var go = new GameObject(Owner);
        UnityEngine.Object.DontDestroyOnLoad(go);
        // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes;
        // DontDestroyOnLoad lets it survive scene changes so pending rebuilds are not lost.
        go.hideFlags = HideFlags.HideAndDontSave;
        runner = go.AddComponent<Runner>();
    }

    /// <summary>
    /// Its only job is to turn queued requests into at most one rebuild of each kind per frame.
    /// </summary>
    private sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Flags are cleared before rebuilding, so a Request raised during a rebuild is not lost
        /// and runs on the following frame. The effect glossary is rebuilt before these pages
        /// within the same frame.
        /// </summary>
        private void Update()
        {
            if (effectsDirty)
            {
                effectsDirty = false;
                EffectGlossary.Rebuild();
            }
            if (dirty) { dirty = false; Rebuild(); }
        }
    }

    /// <summary>
    /// One glossary page. Fields are filled by the Entry builders and serialized by AppendTo.
    /// </summary>
    private sealed class Entry
    {
        public string Key = "";
        public string Title = "";
        public string Short = "";
        public List<string> Body = [];
        public List<string> Aliases = [];
        public List<string> See = [];

        /// <summary>
        /// Writes the page as a JSON member preceded by ",\n". This relies on Build having already
        /// written the "$locale" member, so the leading comma is always valid.
        /// </summary>
        public void AppendTo(StringBuilder json)
        {
            json.Append(",\n").Append(Json.Quote(Key));
            json.Append(": {\"title\": ").Append(Json.Quote(Title));
            // The short text is clipped: markup is removed and anything over 140 characters is
            // cut, see Clip.
            json.Append(", \"short\": ").Append(Json.Quote(Clip(Short)));
            // Empty paragraphs are dropped and the rest are separated by blank lines; an empty
            // Body gives an empty string.
            json.Append(", \"body\": ").Append(Json.Quote(string.Join("\n\n", Body.Where(b => !string.IsNullOrEmpty(b)))));
            // Aliases shorter than four characters are dropped, and case-insensitive duplicates
            // keep their first spelling. The "aliases" member is omitted entirely when none
            // remain.
            var aliases = Aliases.Where(a => a.Length >= 4).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (aliases.Count > 0) json.Append(", \"aliases\": [").Append(string.Join(", ", aliases.Select(Json.Quote))).Append(']');
            // Only reference pages that exist.
            var linked = See.Where(DeepTip.Api.Has).Distinct().ToList();
            // The "see" list is de-duplicated ordinally and omitted when no referenced page
            // exists.
            if (linked.Count > 0) json.Append(", \"see\": [").Append(string.Join(", ", linked.Select(Json.Quote))).Append(']');
            json.Append('}');
        }
    }

    /// <summary>
    /// Snapshot built once by Collect and shared by every locale's Build, so loot tables and
    /// configs are walked only once per rebuild.
    /// </summary>
    private sealed class Data
    {
        /// <summary>
        /// Null when EpicLoot has no enchanting cost config loaded; Uses then skips every
        /// cost-based line.
        /// </summary>
        public EnchantingCostsConfig? Costs;
        /// <summary>
        /// Null entries are already removed.
        /// </summary>
        public List<MaterialConversion> Conversions = [];
        /// <summary>
        /// Null entries are already removed; kept in config order because Origins relies on earlier
        /// rules claiming item names first.
        /// </summary>
        public List<DisenchantProductsConfig> Sacrifice = [];
        /// <summary>Item prefab to every direct loot-table drop of it.</summary>
        public readonly Dictionary<string, List<(string Table, LootTable Source, LeveledLootDef Level, LootDrop Drop)>> DirectLoot = new(StringComparer.Ordinal);
        /// <summary>Item prefab to every loot table that reaches it through an item set.</summary>
        public readonly Dictionary<string, HashSet<string>> SetLoot = new(StringComparer.Ordinal);
        /// <summary>Biome to shard prefab to direct drop probability.</summary>
        public readonly Dictionary<string, Dictionary<string, double>> BiomeShards = new(StringComparer.Ordinal);
        /// <summary>
        /// Counts every table entry, including null ones, and is used only in the log line.
        /// </summary>
        public int LootTableCount;
    }

    /// <summary>
    /// Per-locale texts, mostly composite format strings whose {n} placeholders are filled by the
    /// builders. Texts.Load fills the fields from the "shard" text set for the locale.
    /// </summary>
    private sealed class Lang
    {
        /// <summary>
        /// Written as the "$locale" member of the JSON.
        /// </summary>
        public string Code = "";
        /// <summary>
        /// Used for number formatting, so decimal separators follow the locale.
        /// </summary>
        public CultureInfo Culture = CultureInfo.InvariantCulture;
        /// <summary>
        /// Maps raw setting values such as socket removal modes to display text.
        /// </summary>
        public readonly Dictionary<string, string> Modes = new();
        /// <summary>
        /// Default pattern for Pct: "12.5" becomes "12.5%".
        /// </summary>
        public string Percent = "{0}%";
        public string StoneTitle = "", StoneHead = "", Exclusive = "", BossStone = "", UniqueStone = "", ExclusiveLink = "", IfSlotted = "";
        public string AllSlots = "", NoValue = "", ValueNote = "", StackDiminishing = "", StackFull = "", StackBlocked = "", StackLink = "", BreakNote = "", BreakOnly = "", Locked = "";
        public string Upgrade = "", UpgradeLink = "", Found = "", BiomeDrops = "", SourcesLink = "", DirectDrops = "", SetDrops = "", OnlyUpgrade = "", Sacrifice = "", SacrificeLink = "", SameRarity = "";
        public string ShortUniform = "", ShortTyped = "", Shardstone = "";
        public string Dust = "", Essence = "", Reagent = "", Shard = "", Runestone = "", EtchedRune = "", Etch = "", Slot = "", Currencies = "", Gift = "";
        public string HeadDust = "", HeadEssence = "", HeadReagent = "", HeadShard = "", HeadRunestone = "", HeadEtched = "", HeadToken = "", HeadChisel = "";
        public string UsedFor = "", From = "", MaterialShort = "", More = "";
        public string Enchant = "", Augment = "", RuneExtract = "", RuneEtch = "", SetExtract = "", SetEtch = "", Disenchant = "", Identify = "", Table = "", Unlock = "", Level = "", Convert = "";
        public string Weapons = "", Armor = "", WeaponsNoun = "", ArmorNoun = "", Items = "", ItemRarity = "";
        public string SacNamed = "", SetDropsOnly = "", SacrificeVerb = "", SacShardstones = "", SacUnidentified = "", SacMagicMaterial = "", SacMagic = "";
        public string Stash = "", LootTables = "", LootTablesLink = "", EliteRunestones = "";
        public string ConfigTitle = "", ConfigShort = "", ConfigIntro = "";
        public string CfgDrops = "", CfgShardRemoval = "", CfgRunes = "", CfgStack = "", CfgDuplicates = "", CfgExtract = "", CfgGift = "", CfgElite = "";
        public string StackModeBlocked = "", StackModeFull = "", StackModeDiminishing = "", Factor = "";
        public string Allowed = "", Off = "", Yes = "", No = "";
        public string OnlyFromStones = "", AlsoAsStone = "", StoneIn = "";

        /// <summary>
        /// Unknown modes are shown as their raw setting value rather than failing.
        /// </summary>
        public string Mode(string mode) => Modes.TryGetValue(mode, out var text) ? text : mode;
        public string Pct(string number) => string.Format(Percent, number);

        internal static Lang For(string locale) => Texts.Load<Lang>("shard", locale);
    }

    /// <summary>
    /// Any exception is logged and aborts the pass. Build catches per stone and per material, so a
    /// single bad entry only drops that entry.
    /// </summary>
    internal static void Rebuild()
    {
        try
        {
            // Retried here because the config file may not have existed when Init ran.
            WatchSettings();
            // Collect once, render per locale; the counts of the first locale are logged.
            var data = Collect();
            // The first locale is treated as the reference for the logged counts.
            var locales = Texts.Locales;
            var stones = 0;
            var materials = 0;
            // Called once before the loop, then Register is called once per locale with that
            // locale's JSON.
            DeepTip.Api.Unregister(Owner);
            foreach (var locale in locales)
            {
                DeepTip.Api.Register(Owner, Build(Lang.For(locale), Texts.EpicLoot(locale), data, out var stoneCount, out var materialCount), locale);
                // Counts are taken from the first locale only; later locales build the same
                // entries from the same Data.
                if (locale == locales[0])
                {
                    stones = stoneCount;
                    materials = materialCount;
                }
            }
            // The summary includes the raw config sizes next to the rendered counts, which helps
            // spot entries that failed to render.
            Plugin.Log.LogInfo($"{stones} EpicLoot-Splittersteine und {materials} Materialien erklärt (Konfiguration geladen: Splittersteine {Shards.ShardDefinitions.ShardEffects.Count}, Umwandlungen {data.Conversions.Count}, Opfer-Regeln {data.Sacrifice.Count}, Beutetabellen {data.LootTableCount})");
        }
        catch (Exception e) { Plugin.Log.LogError($"EpicLoot-Splittersteine und Materialien nicht erklärt: {e}"); }
    }

    /// <summary>
    /// Reads EpicLoot's loaded configs and loot tables into a Data. Missing configs become empty
    /// lists rather than nulls, so the builders need no null checks on these collections.
    /// </summary>
    private static Data Collect()
    {
        var data = new Data
        {
            Conversions = MaterialConversions.Config?.MaterialConversions?.Where(c => c != null).ToList() ?? [],
            Costs = EnchantCostsHelper.Config,
        };
        // Sacrifice rules come from the cost config, so they are empty whenever Costs is null.
        data.Sacrifice = data.Costs?.DisenchantProducts?.Where(p => p != null).ToList() ?? [];

        // One cache for the whole pass, so each set is expanded once.
        var setCache = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        // Each group key is the loot table name; a group may hold several table definitions, and
        // null groups yield nothing.
        foreach (var group in LootRoller.LootTables)
        foreach (var table in group.Value ?? [])
        {
            // Counted before the null check on the table, so null table entries still count.
            data.LootTableCount++;
            foreach (var level in table?.LeveledLoot ?? [])
            foreach (var drop in (level?.Loot ?? Array.Empty<LootDrop>()))
            {
                // Drops without an item are skipped, which also means DropItems below can assume
                // Item is set.
                if (drop == null || string.IsNullOrEmpty(drop.Item)) continue;
                // A rarity drop carries both its item and per-rarity replacements.
                foreach (var item in DropItems(drop))
                {
                    // An item naming an item set is expanded to the items it can finally produce.
                    // Those are recorded in SetLoot under the table name, never in DirectLoot.
                    if (LootRoller.ItemSets.ContainsKey(item))
                    {
                        foreach (var terminal in SetItems(item, setCache, 0)) Add(data.SetLoot, terminal, group.Key);
                        continue;
                    }
                    // DirectLoot keeps every matching drop, so one table can appear several times
                    // for the same item; Sources later picks the first per table.
                    if (!data.DirectLoot.TryGetValue(item, out var list)) data.DirectLoot[item] = list = [];
                    // The table and level are non-null here because null ones contribute no drops.
                    list.Add((group.Key, table!, level!, drop));
                }
            }
        }

        // Chance of each item coming out of the biome's shard stone set.
        foreach (var biome in Biomes)
        {
            // Walk starts at chance 1, so each value is the probability of that terminal item per
            // roll of the set. A set with weights 3 and 1 gives 0.75 and 0.25.
            var odds = new Dictionary<string, double>(StringComparer.Ordinal);
            if (LootRoller.ItemSets.ContainsKey("ShardStone_" + biome)) Walk("ShardStone_" + biome, null, null, 1, odds, 0);
            // A biome without a ShardStone_<biome> set still gets an empty map, so lookups in
            // Sources succeed.
            data.BiomeShards[biome] = odds;
        }
        return data;
    }

    /// <summary>
    /// Yields the drop's own item first, then each non-empty rarity replacement that differs from
    /// it. Callers must have checked that Item is not empty.
    /// </summary>
    private static IEnumerable<string> DropItems(LootDrop drop)
    {
        yield return drop.Item!;
        if (drop.RarityItems == null) yield break;
        foreach (var item in drop.RarityItems.Values)
            if (!string.IsNullOrEmpty(item) && item != drop.Item) yield return item;
    }

    /// <summary>
    /// Creates the ordinal set on first use, so each key collects its values without duplicates.
    /// </summary>
    private static void Add(Dictionary<string, HashSet<string>> map, string key, string value)
    {
        if (!map.TryGetValue(key, out var set)) map[key] = set = new HashSet<string>(StringComparer.Ordinal);
        set.Add(value);
    }

    // Every terminal item an item set can produce.
    private static HashSet<string> SetItems(string set, Dictionary<string, HashSet<string>> cache, int depth)
    {
        // A set is answered from the cache if seen before, including a set still being expanded;
        // that set then contributes only what it has collected so far.
        if (cache.TryGetValue(set, out var cached)) return cached;
        var result = new HashSet<string>(StringComparer.Ordinal);
        // The empty result is cached before recursing, which is what stops a set that refers back
        // to itself.
        cache[set] = result; // cyclic set data terminates conservatively
        // Past depth 32, or for an unknown or empty set, the cached result stays empty.
        if (depth > 32 || !LootRoller.ItemSets.TryGetValue(set, out var definition) || definition?.Loot == null) return result;
        foreach (var drop in definition.Loot.Where(d => d != null && !string.IsNullOrEmpty(d.Item)))
            foreach (var item in DropItems(drop))
            {
                // Nested sets are flattened recursively; anything that is not a set name counts as
                // a terminal item.
                if (LootRoller.ItemSets.ContainsKey(item)) result.UnionWith(SetItems(item, cache, depth + 1));
                else result.Add(item);
            }
        return result;
    }

    // Accumulate the chance of each terminal item; the depth limit bounds
    // the recursion if a config creates a cycle.
    private static void Walk(string item, float[]? rarity, Dictionary<ItemRarity, string>? rarityItems,
        double chance, Dictionary<string, double> odds, int depth)
    {
        // Past depth 32 or at zero chance nothing is recorded, so branches with no weight add no
        // zero entries.
        if (depth > 32 || chance <= 0) return;

        // A drop with per-rarity items splits its chance by the rarity weights before continuing
        // with the chosen item.
        if (rarityItems is { Count: > 0 })
        {
            // Only positive weights count. With weights [1, 3] the two rarities get 25% and 75% of
            // the chance.
            var total = rarity?.Where(w => w > 0).Sum() ?? 0;
            // Without usable weights the item itself is walked, ignoring its rarity replacements.
            if (total <= 0) { Walk(item, null, null, chance, odds, depth + 1); return; }
            // The loop is bounded by both arrays, so weights beyond the known rarities are
            // ignored.
            for (var i = 0; rarity != null && i < rarity.Length && i < Rarities.All.Length; i++)
                if (rarity[i] > 0)
                {
                    var actual = Rarities.All[i];
                    // When no item is defined for a rarity, the entry whose rarity value is
                    // nearest to this index is used, with ties going to the lower rarity. For
                    // example, index 2 with items for 1 and 3 picks the item for 1.
                    var selected = rarityItems.TryGetValue(actual, out var exact)
                        ? exact
                        : rarityItems.OrderBy(x => Math.Abs((int)x.Key - i)).ThenBy(x => x.Key).First().Value;
                    // Rarity context is dropped after selection, so the chosen item is walked as a
                    // plain item or set.
                    Walk(selected, null, null, chance * rarity[i] / total, odds, depth + 1);
                }
            return;
        }

        // An item set distributes the incoming chance across its drops by weight.
        if (LootRoller.ItemSets.TryGetValue(item, out var set) && set?.Loot is { Length: > 0 })
        {
            // Negative weights count as zero. Weights 2, 6 and -1 give a total of 8, so the first
            // two drops get a quarter and three quarters of the chance.
            var total = set.Loot.Where(d => d != null).Sum(d => Math.Max(0, d.Weight));
            if (total <= 0) return;
            foreach (var drop in set.Loot.Where(d => d != null && d.Weight > 0))
            {
                // A rarity table inherited from the parent takes precedence over the drop's own
                // rarity weights.
                var child = rarity is { Length: > 0 } ? rarity : drop.Rarity;
                Walk(drop.Item!, child, drop.RarityItems, chance * drop.Weight / total, odds, depth + 1);
            }
            return;
        }

        // Terminal items accumulate, because the same item can be reached by several paths through
        // the sets.
        odds[item] = odds.TryGetValue(item, out var old) ? old + chance : chance;
    }

    /// <summary>
    /// Renders one locale. The JSON opens with the "$locale" member so every Entry.AppendTo can
    /// prefix its comma. Stones are ordered by category and then type value, and each stone or
    /// material is wrapped so a failure only drops that entry.
    /// </summary>
    private static string Build(Lang lang, Dictionary<string, object> table, Data data,
        out int stones, out int materials)
    {
        var json = new StringBuilder("{\n\"$locale\": ").Append(Json.Quote(lang.Code));
        stones = materials = 0;

        foreach (var pair in Shards.ShardDefinitions.ShardEffects
                     .OrderBy(p => p.Value?.Category ?? 0).ThenBy(p => (int)p.Key))
        {
            var type = pair.Key;
            var definition = pair.Value;
            try
            {
                // Stones with type Any or without any rarity are not given pages; this also
                // guarantees ShardEntry a non-empty rarity list.
                if (type == ShardType.Any || definition?.Rarities == null || definition.Rarities.Count == 0) continue;
                var entry = ShardEntry(lang, table, data, type, definition);
                // ShardEntry returns null when the stone defines no effect at all.
                if (entry == null) continue;
                entry.AppendTo(json);
                stones++;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Splitterstein {type} nicht erklärt: {e.Message}"); }
        }

        // Materials follow the stones in the order MaterialPrefabs yields them.
        foreach (var (prefab, kind, rarity) in MaterialPrefabs())
        {
            try
            {
                var entry = MaterialEntry(lang, table, data, prefab, kind, rarity);
                if (entry == null) continue;
                entry.AppendTo(json);
                materials++;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Material " + prefab + " nicht erklärt: " + e.Message); }
        }

        // The singleton carries the server configuration; it needs its own catch.
        try { ServerConfigEntry(lang).AppendTo(json); }
        catch (Exception e) { Plugin.Log.LogWarning("Splitter-Einstellungen nicht erklärt: " + e.Message); }

        // Closes the object; with no entries the result is just the locale member.
        return json.Append("\n}").ToString();
    }

    /// <summary>
    /// The lower-cased type name forms the page key, so a type named X gets
    /// "epicloot.shardstone.x".
    /// </summary>
    internal static string StoneKey(ShardType type) => "epicloot.shardstone." + type.ToString().ToLowerInvariant();

    /// <summary>
    /// Assembles the stone page: heading, per-slot effect lines, notes, upgrades, sources and
    /// sacrifice, then short text, aliases and see-also keys. It returns null before adding
    /// anything when the stone has no effect slots.
    /// </summary>
    private static Entry? ShardEntry(Lang lang, Dictionary<string, object> table, Data data,
        ShardType type, ShardDefinition definition)
    {
        // Rarities are de-duplicated and sorted by enum value, so the first one is the lowest;
        // Build guarantees at least one.
        var rarities = definition.Rarities.Distinct().OrderBy(r => (int)r).ToList();
        var label = Text(table, "mod_epicloot_shard_" + type) ?? type.ToString();
        // The category is looked up by its lower-cased name, falling back to the enum name.
        var category = Text(table, "mod_epicloot_shardcategory_" + definition.Category.ToString().ToLowerInvariant())
                       ?? definition.Category.ToString();
        // Lists every rarity the stone exists in, lowest first.
        var range = string.Join(", ", rarities.Select(r => RarityName(table, r)));
        var exclusive = Shards.IsExclusive(definition.Category);
        // The key comes from StoneKey so pages of other glossaries can link to it.
        var entry = new Entry { Key = StoneKey(type), Title = string.Format(lang.StoneTitle, label) };

        // The uniform effect first, then one line per typed slot.
        var slots = new List<(string Label, ShardEffectDefinition Effect)>();
        // The uniform effect applies to every slot and is listed first.
        if (definition.UniformEffect != null)
            slots.Add((Text(table, "mod_epicloot_shard_allslots") ?? lang.AllSlots, definition.UniformEffect));
        // Typed slot effects are listed in slot enum order; a missing dictionary counts as empty.
        foreach (var pair in (definition.TypeEffects ?? new Dictionary<ShardSlotCategory, ShardEffectDefinition>())
                     .OrderBy(s => (int)s.Key))
        {
            if (pair.Value != null) slots.Add((SlotLabel(table, pair.Key), pair.Value));
        }
        if (slots.Count == 0) return null;

        var head = string.Format(lang.StoneHead, category, range);
        // Exclusive categories get an extra sentence that names either the unique or the boss
        // variant.
        if (exclusive)
            head += " " + string.Format(lang.Exclusive,
                Shards.ExclusiveCategorySlug(definition.Category) == "unique" ? lang.UniqueStone : lang.BossStone,
                Link("epicloot.shardstone.exclusive", lang.ExclusiveLink));
        entry.Body.Add(head);

        var body = new StringBuilder(lang.IfSlotted);
        foreach (var (slot, effect) in slots)
            body.Append("\n- **").Append(slot).Append(":** ").Append(EffectLine(lang, table, effect, rarities, type));
        entry.Body.Add(body.ToString());

        // The value note is always present; the stacking sentence is added only for stones that
        // are not exclusive.
        List<string> note = [lang.ValueNote];
        if (!exclusive) note.Add(StackSentence(lang));
        entry.Body.Add(string.Join(" ", note));

        // Upgrades, sources and sacrifice lines are optional paragraphs, added only when they have
        // content.
        if (Upgrades(lang, table, data, type) is { } upgrades) entry.Body.Add(upgrades);
        if (Sources(lang, table, data, type) is { } sources) entry.Body.Add(sources);
        // Only the lowest rarity's stone is used to describe what sacrifice returns.
        if (StoneSacrifice(lang, table, type, rarities[0]) is { } sacrifice) entry.Body.Add(sacrifice);

        // Sample the first slot's effect at its first defined value.
        var sample = Plain(EffectTitle(table, slots[0].Effect.EffectType, FirstValue(slots[0].Effect, rarities)));
        // The uniform form includes a sample effect title; typed-only stones get a shorter text
        // without one.
        entry.Short = definition.UniformEffect != null
            ? string.Format(lang.ShortUniform, category, range, sample)
            : string.Format(lang.ShortTyped, category, range);
        // Falls back to the Lang noun when EpicLoot has no shard-stone asset text.
        var shard = Text(table, "mod_epicloot_assets_shardstone") ?? lang.Shardstone;
        // One alias per rarity of this stone.
        foreach (var rarity in rarities) entry.Aliases.Add(RarityName(table, rarity) + " " + label + " " + shard);
        // All five keys are listed, and those without an existing page are filtered out in
        // AppendTo.
        entry.See.AddRange([
            "epicloot.shardstone",
            exclusive ? "epicloot.shardstone.exclusive" : "epicloot.shardstone.colors",
            "epicloot.shardstone.slotcategory",
            exclusive ? "epicloot.shardstone.bossdrops" : "epicloot.shardstone.stacking",
            "epicloot.shardstone.upgrade",
        ]);
        return entry;
    }

    // Slot name followed by the slots grouped under it.
    private static string SlotLabel(Dictionary<string, object> table, ShardSlotCategory slot)
    {
        // Gives the category name followed by the categories grouped under it. A category X with
        // grouped categories Y and Z renders as "X (Y, Z)".
        var name = Text(table, "mod_epicloot_shardslot_" + slot.ToString().ToLowerInvariant()) ?? slot.ToString();
        var inherits = Enum.GetValues(typeof(ShardSlotCategory)).Cast<ShardSlotCategory>()
            .Where(s => s != slot && Shards.GroupOf(s) == slot)
            .Select(s => Text(table, "mod_epicloot_shardslot_" + s.ToString().ToLowerInvariant()) ?? s.ToString())
            .ToList();
        // A category with nothing grouped under it is shown by its name alone.
        return inherits.Count == 0 ? name : name + " (" + string.Join(", ", inherits) + ")";
    }

    // One value per defined rarity, e.g. "Epic 42.5%, ..., Ancient 120%".
    private static string EffectLine(Lang lang, Dictionary<string, object> table, ShardEffectDefinition effect, List<ItemRarity> rarities, ShardType type)
    {
        // The title is rendered with the first defined value, and it links to the effect page only
        // when EpicLoot defines the effect.
        var title = EffectTitle(table, effect.EffectType, FirstValue(effect, rarities));
        var link = MagicItemEffectDefinitions.TryGet(effect.EffectType, out _) ? LinkKnown(EffectGlossary.Key(effect.EffectType), title) : title;
        var parts = new List<string>();
        // Starts from the weakest policy; the strongest policy across all rarities, by enum order,
        // decides the note.
        var removal = SocketRemoval.Valueless;
        foreach (var rarity in rarities)
        {
            // Rarities without a value are skipped rather than shown as zero.
            if (effect.ValuesPerRarity is not null && effect.ValuesPerRarity.TryGetValue(rarity, out var value))
            {
                parts.Add(RarityName(table, rarity) + " " + DisplayValue(table, effect.EffectType, value, lang));
                var policy = RemovalPolicy(type, effect.EffectType, value);
                if (policy > removal) removal = policy;
            }
        }
        // An effect with no value for any of the stone's rarities shows the NoValue text instead
        // of a list.
        var line = link + (parts.Count > 0 ? ": " + string.Join(", ", parts) : ": " + lang.NoValue);
        // Only the break-only and locked policies add a removal note; any other policy leaves the
        // line unchanged.
        return removal switch
        {
            SocketRemoval.BreakValueless => line + " " + string.Format(lang.BreakNote, Link("epicloot.shardslots.removal", lang.BreakOnly)),
            SocketRemoval.Locked => line + " " + string.Format(lang.BreakNote, Link("epicloot.shardslots.removal", lang.Locked)),
            _ => line,
        };
    }

    /// <summary>
    /// Builds a temporary effect just to ask EpicLoot for the removal policy; any exception falls
    /// back to Valueless so rendering continues.
    /// </summary>
    private static SocketRemoval RemovalPolicy(ShardType type, string effectType, float value)
    {
        try { return ShardSocketManager.GetRemovalPolicy(type, new MagicItemEffect(effectType, value)); }
        catch { return SocketRemoval.Valueless; }
    }

    /// <summary>
    /// Returns the value of the lowest rarity that defines one. It is used to fill placeholders in
    /// effect titles.
    /// </summary>
    private static float FirstValue(ShardEffectDefinition effect, List<ItemRarity> rarities)
    {
        foreach (var rarity in rarities)
            if (effect.ValuesPerRarity is not null && effect.ValuesPerRarity.TryGetValue(rarity, out var value)) return value;
        // 1 is used as a neutral sample when no rarity has a value.
        return 1f; // no value defined for any rarity
    }

    // Describes the configured stacking mode for stones that can stack.
    private static string StackSentence(Lang lang)
    {
        // A missing setting is treated as Diminishing.
        var mode = Setting("ShardStackingMode")?.BoxedValue?.ToString() ?? "Diminishing";
        if (mode == "Blocked") return lang.StackBlocked;
        if (mode == "Full") return lang.StackFull;

        // A value that is not a float falls back to 0.5, and the factor is clamped to the range 0
        // to 1.
        var decay = Setting("ShardStackDecayFactor")?.BoxedValue is float value ? Mathf.Clamp01(value) : 0.5f;
        List<string> factors = [];
        // Lists the first four stack multipliers, decay^i. A decay of 0.5 gives 100%, 50%, 25% and
        // 12.5%.
        for (var i = 0; i < 4; i++) factors.Add(lang.Pct(Num(Mathf.Pow(decay, i) * 100f, lang)));
        return string.Format(lang.StackDiminishing, string.Join(", ", factors), Link("epicloot.shardstone.stacking", lang.StackLink));
    }

    // Shard stone upgrade conversions producing this stone type, from one rarity to the next.
    private static string? Upgrades(Lang lang, Dictionary<string, object> table, Data data, ShardType type)
    {
        // The trailing underscore keeps a type name from matching longer type names that merely
        // start with it.
        var prefix = type + "_";
        var upgrades = new List<string>();
        // Only shard-stone upgrade conversions whose product is a stone of this type count.
        foreach (var recipe in data.Conversions.Where(c => c.Type == MaterialConversionType.ShardStoneUpgrade && IsStone(c.Product, prefix)))
        {
            // The input stone of the same type supplies the "from" rarity; a recipe without one is
            // skipped.
            var stone = recipe.Resources?.FirstOrDefault(r => r != null && IsStone(r.Item, prefix));
            if (stone is null) continue;
            var from = RarityName(table, StoneRarity(stone.Item!));
            var to = RarityName(table, StoneRarity(recipe.Product!));
            // The input stone is excluded by reference, and the remaining resources are listed as
            // "amount name".
            var rest = string.Join(", ", recipe.Resources!.Where(r => r != null && r != stone)
                .Select(r => r.Amount + " " + ItemName(r.Item, lang, table)));
            // Example line: "Magic → Rare: 5 Dust".
            upgrades.Add(from + " → " + to + ": " + rest);
        }
        // Returns null when no upgrade exists, so the paragraph is omitted.
        return upgrades.Count == 0 ? null
            : "**" + lang.Upgrade + "** " + string.Join("; ", upgrades) + " (" + Link("epicloot.shardstone.upgrade", lang.UpgradeLink) + ").";
    }

    /// <summary>
    /// Matches prefabs that start with "&lt;type&gt;_" and end with "_&lt;ShardIndicator&gt;"; null
    /// never matches.
    /// </summary>
    private static bool IsStone(string? prefab, string prefix) =>
        prefab != null && prefab.StartsWith(prefix, StringComparison.Ordinal) &&
        prefab.EndsWith("_" + Shards.ShardIndicator, StringComparison.Ordinal);

    private static ItemRarity StoneRarity(string prefab)
    {
        // Expects exactly three parts, <type>_<rarity>_<indicator>. Anything else, such as a type
        // name containing an underscore, falls back to Magic.
        var p = prefab.Split('_');
        return p.Length == 3 && Enum.TryParse<ItemRarity>(p[1], out var r) ? r : ItemRarity.Magic;
    }

    // Where a stone type comes from: biome shard sets, direct loot-table drops
    // and item sets, or else only by upgrading.
    private static string? Sources(Lang lang, Dictionary<string, object> table, Data data, ShardType type)
    {
        var prefix = type + "_";
        // One percentage per biome, followed by the rarities it covers.
        var biomes = new List<string>();
        // Biomes are listed in the fixed Biomes order.
        foreach (var biome in Biomes)
            if (data.BiomeShards.TryGetValue(biome, out var odds))
            {
                // All rarities of this stone in the biome set are summed into one percentage.
                var entries = odds.Where(o => IsStone(o.Key, prefix)).ToList();
                var chance = entries.Sum(o => o.Value);
                // Chances at or below 0.0005, that is 0.05%, are omitted as negligible.
                if (chance <= 0.0005) continue;
                var rarities = string.Join(", ", entries.OrderBy(o => (int)StoneRarity(o.Key)).Select(o => RarityName(table, StoneRarity(o.Key))));
                // The chance is converted to a percent and followed by the rarities it covers,
                // lowest first.
                biomes.Add($"{BiomeName(biome)} {lang.Pct(Num((float)(chance * 100), lang))} ({rarities})");
            }
        var drops = biomes.Count > 0 ? string.Format(lang.BiomeDrops, string.Join(", ", biomes), Link("epicloot.shardstone.sources", lang.SourcesLink)) : null;
        var direct = new List<string>();
        var tables = new HashSet<string>(StringComparer.Ordinal);
        // Collects the distinct names of tables that drop a stone of this type directly.
        foreach (var pair in data.DirectLoot.Where(p => IsStone(p.Key, prefix)))
            foreach (var drop in pair.Value) tables.Add(drop.Table);
        foreach (var tableName in tables.OrderBy(t => t, StringComparer.Ordinal))
        {
            // Only the first matching drop per table is described, even if the table drops the
            // stone at several levels or rarities.
            var drop = data.DirectLoot.Where(p => IsStone(p.Key, prefix)).SelectMany(p => p.Value).First(x => x.Table == tableName);
            direct.Add(TableDrop(lang, table, drop.Table, drop.Level, drop.Drop));
        }
        // Counts tables that reach the stone only through item sets; tables already listed as
        // direct drops are excluded.
        var setCount = data.SetLoot.Where(p => IsStone(p.Key, prefix)).SelectMany(p => p.Value).Where(t => !tables.Contains(t)).Distinct().Count();

        // With no drop source at all, the stone is only obtained by upgrading.
        List<string> parts = [];
        if (drops != null) parts.Add(drops);
        if (direct.Count > 0) parts.Add(string.Format(lang.DirectDrops, string.Join("; ", direct)));
        // The set sentence has a standalone wording when it is the only source.
        if (setCount > 0) parts.Add(string.Format(parts.Count > 0 ? lang.SetDrops : lang.SetDropsOnly, setCount));
        if (parts.Count == 0) parts.Add(lang.OnlyUpgrade);

        return "**" + lang.Found + "** " + string.Join(" ", parts);
    }

    /// <summary>
    /// Names the table's creature, adds the chance that a single-entry level drops anything, and
    /// adds the rarity split of the drop when it has rarity items.
    /// </summary>
    private static string TableDrop(Lang lang, Dictionary<string, object> table, string tableName, LeveledLootDef level, LootDrop drop)
    {
        var name = CreatureName(tableName);
        List<string> details = [];
        // Drops entries are [count, weight] pairs. The chance of dropping at least once is the
        // weight of counts of 1 or more over the total weight, so [[0,70],[1,30]] gives 30%.
        if (level.Loot is { Length: 1 } && level.Drops is not null)
        {
            // Pairs shorter than two values are ignored on both sides of the ratio.
            var total = level.Drops.Where(d => d is { Length: >= 2 }).Sum(d => d[1]);
            var selected = level.Drops.Where(d => d is { Length: >= 2 } && d[0] >= 1).Sum(d => d[1]);
            if (total > 0) name += ": " + lang.Pct(Num(selected / total * 100f, lang));
        }
        // The rarity split is shown only when the drop actually maps rarities to items.
        if (drop.Rarity is not null && drop.RarityItems is { Count: > 0 })
        {
            var total = drop.Rarity.Where(w => w > 0).Sum();
            // Weights [0, 3, 1] give 75% for the second rarity and 25% for the third; a zero total
            // adds nothing.
            for (var i = 0; i < drop.Rarity.Length && i < Rarities.All.Length && total > 0; i++)
                if (drop.Rarity[i] > 0) details.Add(RarityName(table, Rarities.All[i]) + " " + lang.Pct(Num(drop.Rarity[i] / total * 100f, lang)));
        }
        return details.Count > 0 ? $"{name} ({string.Join(", ", details)})" : name;
    }

    private static string? StoneSacrifice(Lang lang, Dictionary<string, object> table, ShardType type, ItemRarity rarity)
    {
        // What sacrificing the stone of the given rarity returns.
        var stone = PrefabItem(type + "_" + rarity + "_" + Shards.ShardIndicator);
        // The stone must exist in ObjectDB; without it there is no sacrifice paragraph.
        var products = stone != null ? EnchantCostsHelper.GetSacrificeProducts(stone) : null;
        if (products is not { Count: > 0 }) return null;
        // When every product ends with the stone's rarity name, the products are shown as kinds
        // plus a note that they share the stone's rarity. For example, a product named Dust
        // followed by that rarity is shown as Dust.
        var sameRarity = products.All(p => p.Item != null && p.Item.EndsWith(rarity.ToString(), StringComparison.Ordinal));
        var returned = string.Join(", ", products.Select(p => p.Amount + " " + (sameRarity
            ? KindName(p.Item!.Substring(0, p.Item.Length - rarity.ToString().Length), table, lang)
            : ItemName(p.Item!, lang, table))));
        return "**" + lang.Sacrifice + "** " + returned + (sameRarity ? " " + lang.SameRarity : "") +
               " (" + Link("epicloot.shardstone.sacrifice", lang.SacrificeLink) + ").";
    }

    // Every rarity of each magic material, the token items and the three slot chisels.
    private static IEnumerable<(string Prefab, string Kind, ItemRarity? Rarity)> MaterialPrefabs()
    {
        foreach (var kind in EpicLoot.EpicLoot.MagicMaterials ?? [])
            foreach (var rarity in Rarities.All)
                yield return (kind + rarity, kind, rarity);
        foreach (var name in EpicLoot.EpicLoot.ItemNames ?? [])
            yield return (name, "Token", null);
        yield return ("ShardSlotChiselLegendary", "Chisel", ItemRarity.Legendary);
        yield return ("ShardSlotChiselMythic", "Chisel", ItemRarity.Mythic);
        yield return ("ShardSlotChiselAncient", "Chisel", ItemRarity.Ancient);
    }

    /// <summary>
    /// The lower-cased prefab name forms the page key.
    /// </summary>
    internal static string MaterialKey(string prefab) => "epicloot.material." + prefab.ToLowerInvariant();

    /// <summary>
    /// Builds the material page: a kind-specific heading, then "used for" and "comes from" bullet
    /// lists, short text, the name as alias, and kind-specific see-also keys.
    /// </summary>
    private static Entry? MaterialEntry(Lang lang, Dictionary<string, object> table, Data data,
        string prefab, string kind, ItemRarity? rarity)
    {
        var name = ItemName(prefab, lang, table);
        var rarityName = rarity is { } r ? RarityName(table, r) : "";
        var entry = new Entry { Key = MaterialKey(prefab), Title = name };
        // An unknown kind gets just its name as heading.
        var head = kind switch
        {
            "Dust" => string.Format(lang.HeadDust, Link("epicloot.material.dust", lang.Dust), rarityName),
            "Essence" => string.Format(lang.HeadEssence, Link("epicloot.material.essence", lang.Essence), rarityName),
            "Reagent" => string.Format(lang.HeadReagent, Link("epicloot.material.reagent", lang.Reagent), rarityName),
            "Shard" => string.Format(lang.HeadShard, Link("epicloot.material.shard", lang.Shard), rarityName, Link("epicloot.shardstone", lang.Shardstone)),
            "Runestone" => string.Format(lang.HeadRunestone, Link("epicloot.material.runestone", lang.Runestone), rarityName),
            "EtchedRunestone" => string.Format(lang.HeadEtched, Link("epicloot.runes", lang.EtchedRune), rarityName, Link("epicloot.runes.etch", lang.Etch), Link("epicloot.runes.socket", lang.Slot)),
            "Token" => string.Format(lang.HeadToken, Link("epicloot.material.tokens", lang.Currencies)),
            "Chisel" => ChiselHead(lang, table, rarity ?? ItemRarity.Legendary),
            _ => name,
        };
        entry.Body.Add(head);

        // Uses and Origins are computed before either is added, so the short text can sample the
        // first use.
        var uses = Uses(lang, table, data, prefab);
        var origins = Origins(lang, table, data, prefab, kind);
        if (uses.Count > 0) entry.Body.Add("**" + lang.UsedFor + "**\n" + Bullets(uses, lang));
        if (origins.Count > 0) entry.Body.Add("**" + lang.From + "**\n" + Bullets(origins, lang));

        // The first use, stripped of markup, becomes the short text; a material without uses shows
        // only its name.
        entry.Short = uses.Count > 0 ? string.Format(lang.MaterialShort, name, Plain(uses[0])) : name;
        entry.Aliases.Add(name);
        entry.See.AddRange(kind switch
        {
            "Dust" => ["epicloot.material.dust", "epicloot.table.convert"],
            "Essence" => ["epicloot.material.essence", "epicloot.table.convert"],
            "Reagent" => ["epicloot.material.reagent", "epicloot.table.convert"],
            "Shard" => ["epicloot.material.shard", "epicloot.material.trophies", "epicloot.table.convert"],
            "Runestone" => ["epicloot.material.runestone", "epicloot.material.trophies"],
            "EtchedRunestone" => ["epicloot.runes", "epicloot.runes.etch", "epicloot.runes.socket"],
            "Token" => ["epicloot.material.tokens"],
            "Chisel" => ["epicloot.brokkrgift", "epicloot.shardslots"],
            _ => [],
        });
        return entry;
    }

    private static string ChiselHead(Lang lang, Dictionary<string, object> table, ItemRarity rarity)
    {
        // Settings are read by the rarity's enum name, such as Legendary followed by
        // GiftSlotsAdded.
        var rarityName = rarity.ToString();
        // Missing settings fall back to 3, 2 and 1 slots for Ancient, Mythic and anything else.
        var added = Setting(rarityName + "GiftSlotsAdded")?.BoxedValue?.ToString()
            ?? (rarity == ItemRarity.Ancient ? "3" : rarity == ItemRarity.Mythic ? "2" : "1");
        // The success chance is shown as stored, without scaling; a setting that is not a float
        // shows 100.
        var chance = Setting(rarityName + "GiftSuccessChance")?.BoxedValue is float f
            ? Num(f, lang) : "100";

        return string.Format(lang.HeadChisel, Link("epicloot.brokkrgift", lang.Gift), RarityName(table, rarity), added, lang.Pct(chance));
    }

    /// <summary>
    /// Shows at most eight bullets. Eleven lines give eight bullets plus a ninth bullet from More,
    /// filled with 3.
    /// </summary>
    private static string Bullets(List<string> lines, Lang lang)
    {
        var head = string.Join("\n", lines.Take(8).Select(l => "- " + l));
        return lines.Count > 8 ? head + "\n- " + string.Format(lang.More, lines.Count - 8) : head;
    }

    // Every configured cost, table upgrade and conversion that consumes the material.
    private static List<string> Uses(Lang lang, Dictionary<string, object> table, Data data, string prefab)
    {
        var uses = new List<string>();
        var costs = data.Costs;
        if (costs is not null)
        {
            // A cost entry without a rarity is labelled Magic.
            foreach (var c in costs.EnchantCosts ?? [])
                AddCost(uses, c?.Cost, prefab, Link("epicloot.table.enchant", lang.Enchant) + " " + Group(c?.ItemTypes, lang) + "(" + RarityName(table, c?.Rarity ?? ItemRarity.Magic) + ")");
            foreach (var c in costs.AugmentCosts ?? [])
                AddCost(uses, c?.Cost, prefab, Link("epicloot.table.augment", lang.Augment) + " " + Group(c?.ItemTypes, lang) + "(" + RarityName(table, c?.Rarity ?? ItemRarity.Magic) + ")");
            AddRuneCosts(uses, costs.RuneExtractCosts, prefab, Link("epicloot.runes.extract", lang.RuneExtract), lang, table);
            AddRuneCosts(uses, costs.RuneEtchCosts, prefab, Link("epicloot.runes.etch", lang.RuneEtch), lang, table);
            AddRuneCosts(uses, costs.RuneSetExtractCosts, prefab, Link("epicloot.sets.rune", lang.SetExtract), lang, table);
            AddRuneCosts(uses, costs.RuneSetEtchCosts, prefab, Link("epicloot.sets.rune", lang.SetEtch), lang, table);
            // Disenchant costs are looked up once per rarity, in Rarities.All order.
            if (costs.DisenchantCosts != null)
                foreach (var rarity in Rarities.All)
                    AddCost(uses, costs.DisenchantCosts.GetForRarity(rarity), prefab, Link("epicloot.table.disenchant", lang.Disenchant) + " (" + RarityName(table, rarity) + ")");
            foreach (var type in costs.IdentifyTypes ?? new Dictionary<string, IdentifyTypeConfig>())
            {
                // The identify type's localization text is used when present; otherwise its config
                // key is shown.
                var name = type.Value?.Localization is { } l ? Localize(l, table) : type.Key;
                AddCost(uses, type.Value?.Costs, prefab, Link("epicloot.table.identify", lang.Identify) + " (" + name + ")");
            }
        }
        // Table upgrade costs are read straight from EpicLoot's config, not from the Data
        // snapshot.
        var upgrades = EnchantingTableUpgrades.Config?.UpgradeCosts;
        if (upgrades is not null)
        {
            // Features not listed in the switch get no steps and are skipped.
            foreach (EnchantingFeature feature in Enum.GetValues(typeof(EnchantingFeature)))
            {
                var steps = feature switch
                {
                    EnchantingFeature.Sacrifice => upgrades.Sacrifice,
                    EnchantingFeature.ConvertMaterials => upgrades.ConvertMaterials,
                    EnchantingFeature.Enchant => upgrades.Enchant,
                    EnchantingFeature.Augment => upgrades.Augment,
                    EnchantingFeature.Disenchant => upgrades.Disenchant,
                    EnchantingFeature.Rune => upgrades.Rune,
                    EnchantingFeature.Storage => upgrades.Storage,
                    _ => null,
                };
                // Step 0 is the unlock cost; step i is level i.
                for (var i = 0; steps is not null && i < steps.Count; i++)
                {
                    // Amounts of the same item listed twice within one step are summed.
                    var amount = steps[i]?.Where(a => a != null && a.Item == prefab).Sum(a => a.Amount) ?? 0;
                    if (amount <= 0) continue;
                    var level = i == 0 ? lang.Unlock : string.Format(lang.Level, i);
                    uses.Add($"{Link("epicloot.table.level", lang.Table)}: {Localize(EnchantingTableUpgrades.GetFeatureName(feature), table)} {level}: {amount}");
                }
            }
        }
        // Each conversion that uses the material as a resource adds its full recipe line.
        foreach (var recipe in data.Conversions.Where(c => c.Resources?.Any(r => r != null && r.Item == prefab) == true))
            uses.Add(Recipe(lang, table, recipe));
        return uses;
    }

    /// <summary>
    /// Sums this prefab's amounts across the list; a missing list or a total of zero or less adds
    /// nothing.
    /// </summary>
    private static void AddCost(List<string> uses, List<ItemAmountConfig>? cost, string prefab, string label)
    {
        var amount = cost?.Where(c => c != null && c.Item == prefab).Sum(c => c.Amount) ?? 0;
        if (amount > 0) uses.Add($"{label}: {amount}");
    }

    private static void AddRuneCosts(List<string> uses, List<RuneCostConfig>? costs, string prefab, string label, Lang lang, Dictionary<string, object> table)
    {
        // Each rune cost entry is labelled with its rarity, using Magic when it has none.
        foreach (var c in costs ?? [])
            AddCost(uses, c?.Cost, prefab, label + " (" + string.Format(lang.ItemRarity, RarityName(table, c?.Rarity ?? ItemRarity.Magic)) + ")");
    }

    /// <summary>
    /// Returns a label with a trailing space only when the types are purely weapons or purely
    /// armor. Mixed types such as Bow with Helmet, or neither kind, give an empty string. Noun
    /// selects the noun forms used by sacrifice lines.
    /// </summary>
    private static string Group(List<string>? types, Lang lang, bool noun = false)
    {
        if (types == null || types.Count == 0) return "";
        var weapons = types.Contains("OneHandedWeapon") || types.Contains("TwoHandedWeapon") || types.Contains("Bow");
        var armor = types.Contains("Shield") || types.Contains("Helmet") || types.Contains("Chest");
        return weapons != armor ? (noun ? weapons ? lang.WeaponsNoun : lang.ArmorNoun : weapons ? lang.Weapons : lang.Armor) + " " : "";
    }

    /// <summary>
    /// Formats a conversion as "link: cost → amount product"; the link target is chosen by the
    /// conversion type.
    /// </summary>
    private static string Recipe(Lang lang, Dictionary<string, object> table, MaterialConversion recipe)
    {
        var type = recipe.Type switch
        {
            MaterialConversionType.Upgrade => "epicloot.table.convert.upgrade",
            MaterialConversionType.Convert => "epicloot.table.convert.shards",
            MaterialConversionType.Junk => "epicloot.table.convert.junk",
            MaterialConversionType.ShardStoneUpgrade => "epicloot.shardstone.upgrade",
            _ => "epicloot.table.convert",
        };
        // Null resources are skipped, and a missing resource list gives an empty cost.
        var cost = string.Join(" + ", (recipe.Resources ?? []).Where(r => r != null).Select(r => r.Amount + " " + ItemName(r.Item, lang, table)));
        return $"{Link(type, lang.Convert)}: {cost} → {recipe.Amount} {ItemName(recipe.Product, lang, table)}";
    }

    /// <summary>
    /// Lists sacrifice rules, conversions, secret stash offers, loot tables and elite runestone
    /// drops that yield the material.
    /// </summary>
    private static List<string> Origins(Lang lang, Dictionary<string, object> table, Data data, string prefab, string kind)
    {
        var origins = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Rules run in config order. Item names claimed by an earlier targeted rule are removed
        // from later rules, so each named item is credited to the first rule that names it.
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in data.Sacrifice)
        {
            var names = rule.ItemNames?.Where(n => !string.IsNullOrEmpty(n) && !claimed.Contains(n)).ToList() ?? [];
            var targeted = rule.ItemNames != null && rule.ItemNames.Count > 0;
            // The rule claims all its names, even those already claimed earlier.
            if (targeted) claimed.UnionWith(rule.ItemNames!.Where(n => !string.IsNullOrEmpty(n)));
            // Amounts of this material within one rule are summed.
            var yield = rule.Products?.Where(p => p != null && p.Item == prefab).Sum(p => p.Amount) ?? 0;
            if (yield <= 0) continue;
            // A targeted rule whose names were all claimed already is skipped, while untargeted
            // rules are never skipped for this reason.
            if (targeted && names.Count == 0) continue; // every named piece of gear is already claimed
            string? cond = SacrificeCondition(lang, table, rule, names);
            var line = $"{Link("epicloot.table.sacrifice", lang.SacrificeVerb)} {cond}: {yield}";
            // Identical lines from different rules are shown once.
            if (seen.Add(line)) origins.Add(line);
        }
        foreach (var recipe in data.Conversions.Where(c => c.Product == prefab)) origins.Add(Recipe(lang, table, recipe));
        var stash = AdventureDataManager.Config;
        // Offers from the stash materials, other items and treasure map sale items are scanned; an
        // offer without any positive cost is not listed.
        foreach (var offer in (stash?.SecretStash?.Materials ?? []).Concat(stash?.SecretStash?.OtherItems ?? []).Concat(stash?.TreasureMap?.SaleItems ?? []))
            if (offer?.Item == prefab && Price(lang, table, offer) is { } price) origins.Add(Link("epicloot.adventure.secretstash", lang.Stash) + ": " + price);
        // Direct and set-based table names are merged, and each table is counted once.
        var direct = data.DirectLoot.TryGetValue(prefab, out var directRefs) ? directRefs.Select(d => d.Table) : Enumerable.Empty<string>();
        var sets = data.SetLoot.TryGetValue(prefab, out var setRefs) ? setRefs : Enumerable.Empty<string>();
        var tables = direct.Concat(sets).Distinct().Count();
        if (tables > 0) origins.Add(string.Format(lang.LootTables, tables, Link("epicloot.loot.table", lang.LootTablesLink)));
        // Elite runestone drops are mentioned only for runestones, only when enabled and only when
        // the chance setting is a float, which is scaled to a percent.
        if (kind == "Runestone" && Setting("EliteRunestoneDrops")?.BoxedValue is true &&
            Setting("EliteRunestoneDropChance")?.BoxedValue is float eliteRunestoneChance) origins.Add(string.Format(lang.EliteRunestones, lang.Pct(Num(eliteRunestoneChance * 100, lang))));
        return origins;
    }

    // Readable condition of a sacrifice rule.
    private static string? SacrificeCondition(Lang lang, Dictionary<string, object> table,
        DisenchantProductsConfig rule, List<string> itemNames)
    {
        // The rules are checked in a fixed order: shard-stone suffix, unidentified, named items,
        // magic material, magic items by group, and otherwise the rarity alone.
        var rarity = RarityName(table, rule.Rarity);
        if (rule.AmmoTypeSuffixes != null && rule.AmmoTypeSuffixes.Contains(Shards.ShardIndicator))
            return string.Format(lang.SacShardstones, rarity);
        if (rule.IsUnidentified) return string.Format(lang.SacUnidentified, rarity);
        if (itemNames.Count > 0)
        {
            var names = itemNames.Select(n => Localize(n, table)).ToList();
            // More than six names shows the first six, followed by More with the remaining count.
            var shown = names.Count > 6 ? string.Join(", ", names.Take(6)) + " " + string.Format(lang.More, names.Count - 6) : string.Join(", ", names);
            return string.Format(lang.SacNamed, shown);
        }
        if (rule.IsMagic && rule.ItemTypes?.Count == 1 && rule.ItemTypes[0] == "Material")
            return string.Format(lang.SacMagicMaterial, rarity);
        if (rule.IsMagic)
        {
            // Uses noun forms of the weapon or armor group; an empty group falls back to the
            // generic Items wording.
            var slot = Group(rule.ItemTypes, lang, true).Trim();
            return string.Format(lang.SacMagic, slot.Length > 0 ? slot : lang.Items, rarity);
        }
        return rarity;
    }

    private static string? Price(Lang lang, Dictionary<string, object> table, SecretStashItemConfig offer)
    {
        List<string> costs = [];
        // Each positive currency cost adds "amount name", and the parts are joined with " + ".
        if (offer.CoinsCost > 0) costs.Add(offer.CoinsCost + " " + ItemName("Coins", lang, table));
        if (offer.ForestTokenCost > 0) costs.Add(offer.ForestTokenCost + " " + ItemName("ForestToken", lang, table));
        if (offer.IronBountyTokenCost > 0) costs.Add(offer.IronBountyTokenCost + " " + ItemName("IronBountyToken", lang, table));
        if (offer.GoldBountyTokenCost > 0) costs.Add(offer.GoldBountyTokenCost + " " + ItemName("GoldBountyToken", lang, table));
        return costs.Count > 0 ? string.Join(" + ", costs) : null;
    }

    // ---- configuration page ----

    static Entry ServerConfigEntry(Lang lang)
    {
        // Setting readers with a fallback for settings that are missing.
        static string Value(string field, string fallback) =>
            Setting(field)?.BoxedValue?.ToString() ?? fallback;

        // Formats a float setting with the locale's culture; a missing or non-float value uses the
        // given fallback.
        string Number(string field, float fallback) =>
            Num((Setting(field)?.BoxedValue) is float f ? f : fallback, lang);

        // A missing or non-bool setting uses the given fallback.
        static bool Flag(string field, bool fallback) =>
            (Setting(field)?.BoxedValue) is bool b ? b : fallback;

        // One intro paragraph followed by one bulleted paragraph. Gift success chances are shown
        // as stored, while the elite runestone chance is multiplied by 100.
        return new Entry
        {
            Key = ServerConfigKey,
            Title = lang.ConfigTitle,
            Short = lang.ConfigShort,
            Body =
            {
                lang.ConfigIntro,
                string.Join("\n", new List<string>
                {
                    string.Format(lang.CfgDrops, Number("ShardStoneDropRatio", .2f), Number("ItemDropRatio", .7f), Number("MaterialsDropRatio", .1f), Number("ItemsUnidentifiedDropRatio", .1f)),
                    string.Format(lang.CfgShardRemoval, lang.Mode(Value("ShardSocketRemovalMode", "BreakValueless"))),
                    string.Format(lang.CfgRunes, Flag("AllowRuneSocketing", true) ? lang.Allowed : lang.Off, lang.Mode(Value("RuneSocketRemovalMode", "Free"))),
                    string.Format(lang.CfgStack, Value("ShardStackingMode", "Diminishing") switch
                        {
                            "Blocked" => lang.StackModeBlocked,
                            "Full" => lang.StackModeFull,
                            _ => string.Format(lang.StackModeDiminishing, Number("ShardStackDecayFactor", .5f))
                        }),
                    string.Format(lang.CfgDuplicates,
                        YesNo(Flag("AllowDuplicateSocketedEffects", false), lang),
                        YesNo(Flag("AllowShardstoneDuplicateItemEffect", false), lang),
                        YesNo(Flag("AllowRunestoneDuplicateItemEffect", false), lang),
                        Flag("RuneDiminishingReturns", true) ? string.Format(lang.Factor, Number("RuneStackDecayFactor", .5f)) : lang.Off),
                    string.Format(lang.CfgExtract, lang.Mode(Value("RuneExtractItemMode", "ReduceEnchants")), lang.Mode(Value("RuneSetExtractItemMode", "StripSet"))),
                    string.Format(lang.CfgGift,
                        Value("LegendaryGiftSlotsAdded", "1"), Value("MythicGiftSlotsAdded", "2"), Value("AncientGiftSlotsAdded", "3"),
                        Number("LegendaryGiftSuccessChance", 100f), Number("MythicGiftSuccessChance", 100f), Number("AncientGiftSuccessChance", 100f),
                        YesNo(Flag("AllowGiftOnItemsWithSlots", true), lang)),
                    string.Format(lang.CfgElite, Flag("EliteRunestoneDrops", false) ? lang.Pct(Num((Setting("EliteRunestoneDropChance")?.BoxedValue is float chance ? chance : .1f) * 100f, lang)) : lang.Off),
                }.Select(l => "- " + l)),
            },
            See = { "epicloot.shardslots.rules", "epicloot.shardslots.removal", "epicloot.shardstone.stacking", "epicloot.runes.extractmode", "epicloot.brokkrgift" },
        };
    }

    /// <summary>
    /// Localized yes or no for boolean settings.
    /// </summary>
    private static string YesNo(bool value, Lang lang) => value ? lang.Yes : lang.No;

    // EpicLoot's config entries, read by field name through reflection.
    private static ConfigEntryBase? Setting(string field)
    {
        // Reads a static field of ELConfig by name. It returns null when the type or field is
        // missing, the value is not a config entry, or reflection throws, so every caller supplies
        // its own fallback.
        try { return ElConfig != null ? AccessTools.Field(ElConfig, field)?.GetValue(null) as ConfigEntryBase : null; }
        catch { return null; }
    }

    // ---- per-stone and per-effect lines, for EffectGlossary ----

    // An effect EpicLoot synthesized for shards only; failing that list, one that
    // can't be rolled, augmented, disenchanted or runified and sits on some stone.
    internal static bool IsShardOnly(MagicItemEffectDefinition def)
    {
        // When the synthesized dictionary is readable, its answer decides, even when it is false.
        // Only a missing field, a non-dictionary value or an exception falls through to the
        // requirement check below.
        try { if (Synthesized?.GetValue(null) is IDictionary d) return d.Contains(def.Type); } catch { }
        // All conditions must hold, including that at least one stone carries the effect.
        return def.Requirements?.NoRoll == true && !def.CanBeAugmented && !def.CanBeDisenchanted &&
               !def.CanBeRunified && StonesWith(def.Type).Count > 0;
    }

    // Every stone carrying the effect, with its slot and lowest and highest
    // rarity values. Null when no stone carries it.
    internal static string? StonesLine(string effectType, string? locale, Dictionary<string, object> table, bool shardOnly)
    {
        // Lang is loaded per call. Each stone slot carrying the effect adds one item with its
        // lowest and highest rarity values joined by an ellipsis, or a single value when only one
        // rarity has one. Exceptions are logged and give null.
        try
        {
            var lang = Lang.For(locale);
            List<string> mix = [];
            foreach (var (type, typeDef, slot, effect) in StonesWith(effectType))
            {
                // Only rarities with a value are kept, so indexing the first and last entry below
                // cannot miss.
                var rarities = typeDef.Rarities.Distinct().OrderBy(r => (int)r)
                                            .Where(r => effect.ValuesPerRarity is not null && effect.ValuesPerRarity.ContainsKey(r)).ToList();
                if (rarities.Count == 0) continue;
                var name = Text(table, "mod_epicloot_shard_" + type) ?? type.ToString();
                // A null slot means the uniform effect, shown with the all-slots wording.
                var scope = slot != null ? (Text(table, "mod_epicloot_shardslot_" + slot.ToLowerInvariant()) ?? slot) : (Text(table, "mod_epicloot_shard_allslots") ?? lang.AllSlots);
                var low = RarityName(table, rarities[0]) + " " + DisplayValue(table, effectType, effect.ValuesPerRarity[rarities[0]], lang);
                var high = RarityName(table, rarities[rarities.Count - 1]) + " " + DisplayValue(table, effectType, effect.ValuesPerRarity[rarities[rarities.Count - 1]], lang);
                mix.Add(string.Format(lang.StoneIn, LinkKnown(StoneKey(type), name), scope, rarities.Count > 1 ? low + " … " + high : low));
            }
            if (mix.Count == 0) return null;
            // The heading depends on whether the effect exists only on stones.
            return "**" + (shardOnly ? lang.OnlyFromStones : lang.AlsoAsStone) + "** " + string.Join("; ", mix) + ".";
        }
        catch (Exception e) { Plugin.Log.LogWarning("Splitterstein-Zeile für " + effectType + " fehlt: " + e.Message); return null; }
    }

    /// <summary>
    /// Returns one tuple per stone slot carrying the effect, ordered by stone type with the uniform
    /// effect first. A stone can appear several times, and stones with an empty rarity list are
    /// included.
    /// </summary>
    private static List<(ShardType Type, ShardDefinition Def, string? Slot, ShardEffectDefinition Effect)> StonesWith(string effectType)
    {
        List<(ShardType, ShardDefinition, string?, ShardEffectDefinition)> stones = [];
        foreach (var pair in Shards.ShardDefinitions.ShardEffects.OrderBy(p => (int)p.Key))
        {
            var type = pair.Key;
            var def = pair.Value;
            if (def?.Rarities == null || type == ShardType.Any) continue;
            if (def.UniformEffect?.EffectType == effectType)
                stones.Add((type, def, null, def.UniformEffect));
            foreach (var typed in (def.TypeEffects ?? new Dictionary<ShardSlotCategory, ShardEffectDefinition>()).OrderBy(s => (int)s.Key))
                if (typed.Value?.EffectType == effectType) stones.Add((type, def, typed.Key.ToString(), typed.Value));
        }
        return stones;
    }

    // ---- text plumbing ----

    private static string? Text(Dictionary<string, object> table, string key) =>
        table.TryGetValue(key.TrimStart('$'), out var o) && o is string s && s.Length > 0 ? Plain(s) : null;

    /// <summary>
    /// Removes tags, collapses whitespace and drops braces, so "&lt;b&gt;Fire&lt;/b&gt;  {x}"
    /// becomes "Fire x".
    /// </summary>
    private static string Plain(string text) =>
        Spaces.Replace(Tags.Replace(text, ""), " ").Replace("{", "").Replace("}", "").Trim();

    /// <summary>
    /// Replaces each $token in turn. For example, "$foo bar" with no translation anywhere becomes
    /// "foo bar".
    /// </summary>
    private static string Localize(string text, Dictionary<string, object> table) =>
        Plain(Token.Replace(text, m =>
            Text(table, m.Groups[1].Value) is { } local ? local
            // EpicLoot's text first, then the game's; an untranslated token keeps its bare name.
            : Localization.instance?.Localize(m.Value) is { } game && !game.StartsWith("[", StringComparison.Ordinal) ? game
            : m.Groups[1].Value));

    /// <summary>
    /// Looks up "mod_epicloot_" plus the enum name and falls back to the enum name.
    /// </summary>
    internal static string RarityName(Dictionary<string, object> table, ItemRarity rarity) =>
        Text(table, "mod_epicloot_" + rarity) ?? rarity.ToString();

    /// <summary>
    /// Null when ObjectDB is not ready, the prefab is unknown or it has no ItemDrop.
    /// </summary>
    private static ItemDrop.ItemData? PrefabItem(string prefab)
    {
        var prefabObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        return prefabObject != null ? prefabObject.GetComponent<ItemDrop>()?.m_itemData : null;
    }

    /// <summary>
    /// Prefers the item's localized name, then a name built from EpicLoot's texts, then the raw
    /// prefab name.
    /// </summary>
    private static string ItemName(string? prefab, Lang lang, Dictionary<string, object> table)
    {
        if (string.IsNullOrEmpty(prefab)) return "";
        var name = PrefabItem(prefab)?.m_shared?.m_name;
        return string.IsNullOrEmpty(name) ? FallbackName(prefab, table) ?? prefab : Localize(name!, table);
    }

    // Names for prefabs that are not registered as items: shard stones,
    // rarity materials, etched runestones and slot chisels.
    private static string? FallbackName(string prefab, Dictionary<string, object> table)
    {
        // The shard-stone check does not depend on the rarity, so any stone prefab is decided on
        // the first iteration.
        foreach (var rarity in Rarities.All)
        {
            var suffix = rarity.ToString();
            if (prefab.EndsWith("_" + Shards.ShardIndicator, StringComparison.Ordinal))
            {
                var p = prefab.Split('_');
                return p.Length == 3 && Enum.TryParse<ItemRarity>(p[1], out var r)
                    ? RarityName(table, r) + " " + (Text(table, "mod_epicloot_shard_" + p[0]) ?? p[0]) + " " + (Text(table, "mod_epicloot_assets_shardstone") ?? "Shardstone")
                    : null;
            }
            // Otherwise the first rarity whose name ends the prefab decides. The part before the
            // suffix is the kind, for example Dust from a Dust name plus a rarity.
            if (!prefab.EndsWith(suffix, StringComparison.Ordinal)) continue;
            var kind = prefab.Substring(0, prefab.Length - suffix.Length);
            var rarityName = RarityName(table, rarity);
            // Etched runestones and slot chisels have their own text keys; other kinds need an
            // asset text, or the name is null.
            return kind == "EtchedRunestone"
                ? Text(table, "mod_epicloot_etched_rune") + " " + rarityName + " " + Text(table, "mod_epicloot_assets_runestone")
                : kind == "ShardSlotChisel" ? Text(table, "mod_epicloot_" + suffix.ToLowerInvariant() + "_brokkrgift")
                : Text(table, "mod_epicloot_assets_" + kind.ToLowerInvariant()) is { } name ? rarityName + " " + name : null;
        }
        // Prefabs without a rarity suffix use an asset text for the whole lower-cased name, which
        // may be null.
        return Text(table, "mod_epicloot_assets_" + prefab.ToLowerInvariant());
    }

    // A material kind without its rarity, or the kind itself.
    private static string KindName(string kind, Dictionary<string, object> table, Lang lang) =>
        Text(table, "mod_epicloot_assets_" + kind.ToLowerInvariant()) ?? kind;

    /// <summary>
    /// Uses the game's "$biome_&lt;name&gt;" text, keeps the raw name when the result is bracketed,
    /// and links to the biome page when one exists.
    /// </summary>
    private static string BiomeName(string biome)
    {
        var key = "$biome_" + biome.ToLowerInvariant();
        var game = Localization.instance?.Localize(key) is { } l && !l.StartsWith("[", StringComparison.Ordinal)
            ? l : biome;
        return Link("valheim.biome." + biome.ToLowerInvariant(), game);
    }

    // Localized name of the creature a loot table belongs to, or the table name.
    internal static string CreatureName(string prefab)
    {
        // The loot table name is treated as a ZNetScene prefab; without a scene, a creature or a
        // translation, the table name itself is shown.
        var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var token = go != null ? go.GetComponent<Character>()?.m_name : null;
        var name = token != null && Localization.instance != null ? Localization.instance.Localize(token) : null;
        return Plain(name != null && !name.StartsWith("[", StringComparison.Ordinal) ? name : prefab);
    }

    // The effect's display text, its placeholders filled from EpicLoot's display arguments.
    private static string EffectTitle(Dictionary<string, object> table, string effectType, float sample)
    {
        // Uses the effect definition's display token, or a conventional token built from the
        // lower-cased effect type when none is set.
        MagicItemEffectDefinitions.TryGet(effectType, out var def);
        var token = def is { DisplayText.Length: > 0 } ? def.DisplayText.TrimStart('$')
            : "mod_epicloot_me_" + effectType.ToLowerInvariant() + "_display";
        // Without a template in the table, the raw effect type is returned.
        if (!table.TryGetValue(token, out var o) || o is not string template || string.IsNullOrEmpty(template)) return effectType;

        // Placeholder 0 and placeholders without an argument show as X.
        var args = Args(effectType, sample);
        // A template "{0} and {1}" with arguments [10, 2.5f] renders "X and 2.5". Values here are
        // formatted with the invariant culture.
        var rendered = Placeholder.Replace(Tags.Replace(template, ""), m =>
        {
            int i = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return i == 0 || i >= args.Length ? "X" : Format(args[i], m.Groups[2].Success ? m.Groups[2].Value : "0.##", CultureInfo.InvariantCulture);
        });
        // Leading and trailing link-breaking characters are trimmed after Plain has already
        // removed braces.
        return Plain(rendered).Trim(LinkUnsafe); // stray braces are invalid link syntax
    }

    // The first display argument EpicLoot derives from the value.
    private static string DisplayValue(Dictionary<string, object> table, string effectType, float value, Lang lang) =>
        Format(Args(effectType, value)[0], "0.##", lang.Culture);

    /// <summary>
    /// Returns EpicLoot's display arguments for the value, or just the value when the method is
    /// missing, throws or returns an empty or non-array result. The result always has at least one
    /// element, which DisplayValue relies on.
    /// </summary>
    private static object[] Args(string effectType, float value)
    {
        try { if (DisplayArgs?.Invoke(null, [effectType, value]) is object[] a && a.Length > 0) return a; }
        catch { }
        return [value];
    }

    /// <summary>
    /// Floats and doubles use the given format, integers ignore it, and anything else goes through
    /// Convert.ToString, with null becoming an empty string.
    /// </summary>
    private static string Format(object value, string format, CultureInfo culture) =>
        value switch
        {
            float f => f.ToString(format, culture),
            double d => d.ToString(format, culture),
            int n => n.ToString(culture),
            _ => Convert.ToString(value, culture) ?? "",
        };

    /// <summary>
    /// Keeps up to two decimals with the locale's separator: 12.5 stays "12.5" and 33.333 becomes
    /// "33.33".
    /// </summary>
    private static string Num(float value, Lang lang) => value.ToString("0.##", lang.Culture);

    // ---- markup helpers ----

    private static string Clip(string text)
    {
        // Removes bold markers and reduces links of the form [[key|text]] or [[text]] to their
        // text. The result is then flattened and cut to 137 characters plus an ellipsis when
        // longer than 140.
        var v = Plain(Regex.Replace(text, @"\*\*|\[\[(?:[^\]|]+\|)?([^\]]+)\]\]", m => m.Groups[1].Success ? m.Groups[1].Value : ""));
        return v.Length > 140 ? v.Substring(0, 137).TrimEnd() + "…" : v;
    }

    // ---- cross-mod references ----

    /// <summary>A plain name when the target is missing, never a dangling alias.</summary>
    private static string Link(string key, string text) =>
        !DeepTip.Api.Has(key) ? Clean(text) : LinkKnown(key, text);

    /// <summary>
    /// Builds a link without checking that the target page exists. Text that is empty after
    /// cleaning gives an empty string rather than an empty link.
    /// </summary>
    private static string LinkKnown(string key, string text)
    {
        var view = Clean(text);
        return view.Length == 0 ? view : "[[" + key + "|" + view + "]]";
    }

    /// <summary>Ref views cannot carry navigation characters.</summary>
    private static string Clean(string text) =>
        new string(text.Where(c => Array.IndexOf(LinkUnsafe, c) < 0).ToArray()).Trim();
}
