/*
 * Turns EpicLoot's loaded adventure data into glossary pages for every locale: one page per biome
 * with bounties, one per biome with a treasure map, and gamble prices per boss, each set with its
 * own index page. Hook subscribes Rebuild to EpicLoot's data-load events and patches Game.Start
 * and GatedItemTypeHelper.Initialize, so the pages are rebuilt whenever any source changes.
 * Rebuild first fills the per-language name cache from Valheim's localization CSVs, then builds
 * every locale, and only then swaps the registered set under Owner. RegisterValues also publishes
 * el_adv_* values. These are not stored: they are computed on each request from the current
 * config, in the requesting locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Biomes;
using EpicLoot.GatedItemType;
using HarmonyLib;
using UnityEngine;
using Biome = Heightmap.Biome;

namespace DeepTipEpicLoot;

/// <summary>
/// Erklärt EpicLoots Abenteuer aus den geladenen Daten: Kopfgelder je Biom, Schatzkarten je Biom
/// und die Preise der Glücksspiele je Boss. Dazu kommen Werte el_adv_* für Texte.
/// </summary>
internal static class AdventureGlossary
{
    /// <summary>
    /// Every page is registered under this owner. Rebuild unregisters it before registering again,
    /// so each rebuild replaces the whole previous set instead of adding to it.
    /// </summary>
    private const string Owner = "DeepTip_EpicLoot.Abenteuer";
    /// <summary>
    /// Value() prepends this to each short name, so "stash_every" is published as
    /// "el_adv_stash_every".
    /// </summary>
    private const string ValuePrefix = "el_adv_";

    /// <summary>Preis für Glücksspiel-Gegenstände ohne eigenen Kosteneintrag.</summary>
    private const int MissingGamblePrice = 10_000;

    /// <summary>Schlüsselvorsätze der Namenszeilen in Valheims Sprachtabellen.</summary>
    private static readonly string[] NamePrefixes = { "enemy_", "item_", "biome_" };

    /// <summary>Sprache → Namensschlüssel → Wortlaut.</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> names =
        new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

    /// <summary>
    /// One glossary page. Key is the page id, also used inside [[key|label]] links. Title and Short
    /// are plain text, Body is the linked text, and See lists candidate related keys.
    /// </summary>
    private sealed class Entry
    {
        public readonly string Key;
        public readonly string Title;
        public readonly string Short;
        public readonly string Body;
        /// <summary>
        /// Candidate keys only; ToJson drops any that is neither a page of the same build nor
        /// already known to Api.
        /// </summary>
        public readonly string[] See;

        public Entry(string key, string title, string shortText, string body, string[] see)
        {
            Key = key;
            Title = title;
            Short = shortText;
            Body = body;
            See = see;
        }
    }

    /// <summary>Wortlaut für eine Sprache.</summary>
    internal sealed class Lang
    {
        /// <summary>
        /// Called once per locale in Rebuild and again on every value request in Value, so wording
        /// changes in the "adventure" texts show up without a restart.
        /// </summary>
        internal static Lang For(string locale) => Texts.Load<Lang>("adventure", locale);

        /// <summary>
        /// Written as "$locale" in the JSON and mapped through Texts.Language to pick the name
        /// table that Localized reads.
        /// </summary>
        public string Code = "";
        /// <summary>
        /// All numbers go through this culture via Num, Pct, Range and the ToString calls, so
        /// decimal separators follow the page language.
        /// </summary>
        public CultureInfo Culture = CultureInfo.InvariantCulture;
        /// <summary>Wie eine Prozentangabe aussieht, je Sprache verschieden gestellt.</summary>
        public string Percent = "{0}%";

        /// <summary>Biomname je Schlüsselteil. Ohne Treffer gilt der Name aus dem Spiel.</summary>
        [Own]
        public Dictionary<string, string> Biomes = new Dictionary<string, string>();

        /// <summary>
        /// Names by rarity number. Rarities and StashPrices use the index directly; Chances shifts
        /// by one because its column 0 means non-magic.
        /// </summary>
        public string[] RarityNames = new string[6];

        /// <summary>
        /// Unit words written after an amount, e.g. "5 " + IronTokens; NoReward stands alone when a
        /// bounty pays nothing.
        /// </summary>
        public string IronTokens = "", GoldTokens = "", ForestTokens = "", Coins = "", NoReward = "";
        public string Minions = "", IronBounty = "", GoldBounty = "";

        /// <summary>
        /// BountyIndexLine takes {0} target count, {1} gold-bounty count and {2} coin range.
        /// </summary>
        public string BountyIndexTitle = "", BountyIndexShort = "", BountyIndexIntro = "", BountyIndexLine = "";
        public string MapIndexTitle = "", MapIndexShort = "", MapIndexIntro = "";

        /// <summary>
        /// BountyIntro takes {0} the biome link or name and {1} the chance of each single target.
        /// </summary>
        public string BountyTitle = "", BountyShort = "", BountyIntro = "";
        public string IronStrength = "", GoldStrength = "", AddsStrength = "", StrengthNote = "";
        /// <summary>
        /// Used by Stars: NoStar for zero stars, OneStar for exactly one, StarsFormat with the
        /// number or span otherwise.
        /// </summary>
        public string NoStar = "", OneStar = "", StarsFormat = "";
        /// <summary>
        /// Combined by Gating according to EpicLoot's BossBountyMode setting.
        /// </summary>
        public string OnlyDiscovered = "", GatedCurrent = "", GatedNext = "";

        /// <summary>
        /// MapIntro takes cost, refresh text, min and max radius and search area after the link.
        /// MapScaled takes the radius factor.
        /// </summary>
        public string MapTitle = "", MapShort = "", MapIntro = "", MapScaled = "";
        public string MapRolls = "", PerRoll = "", MapExtra = "";
        public string MapNote = "";
        public string Nothing = "", Or = "";
        public string UniqueShard = "", Chisel = "", TierGear = "";

        /// <summary>
        /// PricesRange takes {0} price range and {1} item count; PricesMissing takes the formatted
        /// MissingGamblePrice.
        /// </summary>
        public string PricesTitle = "", PricesShort = "", PricesIntro = "", PricesRange = "";
        public string PricesMissing = "";
        public string TokenPrices = "";
        public string TierTitle = "", TierShort = "", TierIntro = "", TierLabel = "";
        public string NoPrice = "";

        /// <summary>
        /// Every uses EveryDay for one day or less and EveryDays with {0} days otherwise.
        /// </summary>
        public string EveryDay = "", EveryDays = "";
        public string On = "", Off = "";
        public string NonMagic = "";
    }

    /// <summary>
    /// Any failure while wiring up is logged rather than thrown. RegisterValues sits inside the
    /// same try, so it is skipped if an earlier step throws.
    /// </summary>
    internal static void Hook(Harmony harmony)
    {
        try
        {
            // Bounty, loot-table and biome data arrive through three separate managers, and each
            // page kind needs a different mix of them. Every event therefore triggers the full
            // rebuild.
            AdventureDataManager.OnSetupAdventureData += Rebuild;
            LootRoller.OnSetupLootTables += Rebuild;
            BiomeDataManager.OnBiomeDataInitialized += Rebuild;

            // Harmony runs the parameterless Refresh after each patched method, so it fits as a
            // postfix on both targets.
            var refresh = new HarmonyMethod(typeof(AdventureGlossary), nameof(Refresh));
            foreach (var method in new[] { AccessTools.Method(typeof(Game), "Start"),
                                           AccessTools.Method(typeof(GatedItemTypeHelper), "Initialize") })
            {
                // AccessTools.Method yields null when the method is not found; that target is then
                // simply left unpatched.
                if (method is not null) harmony.Patch(method, postfix: refresh);
            }

            RegisterValues();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"EpicLoot-Abenteuer: Haken nicht gesetzt: {e}");
        }

        // Sind die Daten schon geladen, stehen die Texte gleich bereit.
        if (AdventureDataManager.Config != null) Rebuild();
    }

    /// <summary>
    /// Postfix target for Harmony; it only forwards to Rebuild.
    /// </summary>
    private static void Refresh() => Rebuild();

    /// <summary>
    /// Runs often, from events, from patches and from Hook, and each run rebuilds everything from
    /// scratch. All errors stay inside and are logged.
    /// </summary>
    internal static void Rebuild()
    {
        try
        {
            var config = AdventureDataManager.Config;
            // Until EpicLoot has loaded its adventure config there is nothing to describe, and the
            // previously registered pages stay as they are.
            if (config is null) return;

            var locales = Texts.Locales;
            // Names must be loaded before Build, because Localized reads the names cache while the
            // bodies are written.
            LoadNames(locales.Select(Texts.Language));

            // ToList builds every language before anything is unregistered. An exception while
            // building therefore leaves the old pages in place instead of an empty set.
            var langs = locales.Select(Lang.For).Select(l => (l, entries: Build(l, config))).ToList();

            Api.Unregister(Owner);
            foreach (var (lang, entries) in langs)
            {
                // Each locale gets its own JSON document under the same owner, tagged with its
                // code.
                Api.Register(Owner, ToJson(lang, entries), lang.Code);
            }

            // Page keys come from Slug and BossTier and do not depend on language, so the first
            // locale's counts stand for all of them. "bounty.biomes" does not match the
            // "bounty.biome." prefix, so the bounty index is not counted. The gamble prefix does
            // match its overview, so three boss pages log as 4.
            var first = langs[0].entries;
            var biomes = first.Count(e => e.Key.StartsWith("epicloot.adventure.bounty.biome.", StringComparison.Ordinal));
            var maps = first.Count(e => e.Key.StartsWith("epicloot.adventure.treasuremap.biome.", StringComparison.Ordinal));
            var gambles = first.Count(e => e.Key.StartsWith("epicloot.adventure.gamble.prices", StringComparison.Ordinal));
            Plugin.Log.LogInfo($"EpicLoot-Abenteuer erklärt: {first.Count} Einträge " +
                               $"({biomes} Biome mit Kopfgeldern, {maps} mit Schatzkarten, {gambles} zu Glücksspiel-Preisen)");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"EpicLoot-Abenteuer nicht erklärt: {e}");
        }
    }

    /// <summary>Alle Einträge für eine Sprache.</summary>
    private static List<Entry> Build(Lang lang, AdventureDataConfig config)
    {
        // Each section adds its own pages in turn, in the order bounties, treasure maps, gamble
        // prices.
        var entries = new List<Entry>();
        // Ein Funktionsbereich darf nicht die Seiten der anderen verwerfen.
        Section(entries, "Kopfgelder", () => Bounties(lang, config));
        Section(entries, "Schatzkarten", () => TreasureMaps(lang, config));
        Section(entries, "Glücksspiel-Preise", () => GamblePrices(lang, config));
        return entries;
    }

    /// <summary>
    /// ToList runs the lazy section fully before AddRange. If the section throws midway, none of
    /// its pages are added, rather than a partial set.
    /// </summary>
    private static void Section(List<Entry> entries, string name, Func<IEnumerable<Entry>> build)
    {
        try { entries.AddRange(build().ToList()); }
        catch (Exception e) { Plugin.Log.LogWarning($"EpicLoot-Abenteuer, Teil {name} übersprungen: {e.Message}"); }
    }

    /*-------------------------------------------------
                            Kopfgelder
    -------------------------------------------------*/

    /// <summary>Je Biom mit Kopfgeldzielen eine Seite, dazu eine Übersicht aller dieser Biome.</summary>
    private static IEnumerable<Entry> Bounties(Lang lang, AdventureDataConfig config)
    {
        var conf = config.Bounties;
        // Without targets not even the index page is produced.
        if (conf?.Targets is null) return Enumerable.Empty<Entry>();

        // Targets without an id or with no recognised biome are dropped before grouping.
        var rows = conf.Targets.Where(t => t is not null && !string.IsNullOrEmpty(t.TargetID))
                               .Select(t => (biome: t.GetBiome(), target: t))
                               .Where(x => x.biome != Biome.None)
                               .ToList();

        var entries = new List<Entry>();
        var index = new StringBuilder(lang.BountyIndexIntro);
        // InOrder removes duplicate biomes, so each biome gets exactly one page even when it has
        // many targets.
        foreach (var biome in InOrder(rows.Select(x => x.biome)))
        {
            var targets = rows.Where(x => x.biome == biome).Select(x => x.target).ToList();
            var entry = BountyEntry(lang, conf, biome, targets);
            entries.Add(entry);
            // targets is never empty here, so Range gives a number or a "min–max" span, e.g.
            // rewards 50, 80 and 50 give "50–80".
            var coins = Range(targets.Select(t => t.RewardCoins), lang) ?? "0";
            // [[key|label]] links the index line to the biome page built just above.
            index.Append("\n- [[").Append(entry.Key).Append('|').Append(BiomeTitle(biome, lang))
                 .Append("]]: ").Append(string.Format(lang.BountyIndexLine, targets.Count,
                     targets.Count(t => t.RewardGold > 0), coins));
        }

        // The index is placed first, and only when at least one biome page exists.
        if (entries.Count > 0)
        {
            entries.Insert(0, new Entry("epicloot.adventure.bounty.biomes", lang.BountyIndexTitle, lang.BountyIndexShort,
                index.ToString(), new[] { "epicloot.adventure.bounty.offers", "epicloot.adventure.bounty" }));
        }
        return entries;
    }

    private static Entry BountyEntry(Lang lang, BountiesConfig b, Biome biome, List<BountyTargetConfig> targets)
    {
        var name = BiomeTitle(biome, lang);
        var body = new StringBuilder();
        // Each target of the biome is given an equal share: 4 targets give 100/4 = 25, which the
        // default Percent wording shows as "25%".
        body.Append(string.Format(lang.BountyIntro, BiomeLink(biome, name), Pct(100f / targets.Count, lang)));

        foreach (var t in targets)
        {
            // A target counts as a gold bounty when it pays any gold; otherwise it is labelled as
            // iron.
            var gold = t.RewardGold > 0;
            body.Append("\n- **").Append(MonsterName(t.TargetID, lang)).Append("** (")
                .Append(gold ? lang.GoldBounty : lang.IronBounty).Append("): ");
            body.Append(Reward(t.RewardIron, t.RewardGold, t.RewardCoins, lang));
            // Minions with a count of zero or no id are left out; the rest read "2× Name".
            var adds = (t.Adds ?? new List<BountyTargetAddConfig>())
                .Where(a => a is not null && a.Count > 0 && !string.IsNullOrEmpty(a.ID))
                .Select(a => $"{a.Count}× {MonsterName(a.ID, lang)}")
                .ToList();
            if (adds.Count > 0) body.Append("; ").Append(lang.Minions).Append(' ').Append(string.Join(", ", adds));
        }

        // Strength lines appear only for kinds that occur in this biome, e.g. no gold line when no
        // target pays gold. The values themselves come from the shared BountiesConfig, not from
        // the target.
        var strengths = new List<string>();
        if (targets.Any(t => t.RewardGold <= 0))
            strengths.Add(string.Format(lang.IronStrength, Stars(b.IronMinLevel, b.IronMaxLevel, lang), Num(b.IronHealthMultiplier, lang)));
        if (targets.Any(t => t.RewardGold > 0))
            strengths.Add(string.Format(lang.GoldStrength, Stars(b.GoldMinLevel, b.GoldMaxLevel, lang), Num(b.GoldHealthMultiplier, lang)));
        if (targets.Any(t => t.Adds?.Any(a => a is not null && a.Count > 0) == true))
            strengths.Add(string.Format(lang.AddsStrength, Stars(b.AddsMinLevel, b.AddsMaxLevel, lang), Num(b.AddsHealthMultiplier, lang)));
        // The lines are joined with ". " and then closed with ". " before StrengthNote, so each
        // line should carry no final full stop.
        body.Append("\n\n").Append(string.Join(". ", strengths)).Append(". ").Append(lang.StrengthNote);

        body.Append("\n\n").Append(Gating(lang));

        // The key uses the biome slug, so Mountain becomes
        // "epicloot.adventure.bounty.biome.mountain". The short text is cut to 140 characters.
        return new Entry($"epicloot.adventure.bounty.biome.{Slug(biome)}",
            string.Format(lang.BountyTitle, name),
            Cut(string.Format(lang.BountyShort, targets.Count, name)), body.ToString(),
            new[] { "epicloot.adventure.bounty.offers", "epicloot.adventure.bounty.rewards",
                    "epicloot.adventure.bounty.target" });
    }

    /// <summary>
    /// Only positive amounts are listed. Iron 2, gold 0, coins 50 gives "2 &lt;IronTokens&gt;, 50
    /// &lt;Coins&gt;"; all zero gives NoReward.
    /// </summary>
    private static string Reward(int iron, int gold, int coins, Lang lang)
    {
        var parts = new List<string>();
        if (iron > 0) parts.Add($"{iron} {lang.IronTokens}");
        if (gold > 0) parts.Add($"{gold} {lang.GoldTokens}");
        if (coins > 0) parts.Add($"{coins} {lang.Coins}");
        return parts.Count > 0 ? string.Join(", ", parts) : lang.NoReward;
    }

    /// <summary>Stufen als Sterne: Stufe 1 hat keinen Stern.</summary>
    private static string Stars(int minLevel, int maxLevel, Lang lang)
    {
        // Level 1 has no star, so levels 1–3 become stars 0–2. Max is never below min, and both
        // are at least 0.
        var min = Math.Max(0, minLevel - 1);
        var max = Math.Max(min, maxLevel - 1);
        if (max == 0) return lang.NoStar;
        var range = min == max ? min.ToString(lang.Culture) : $"{min}–{max}";
        // OneStar is used only when both ends are exactly 1, e.g. levels 2–2. Levels 2–3 instead
        // give StarsFormat with "1–2".
        return string.Format(max == 1 && min == 1 ? lang.OneStar : lang.StarsFormat, range);
    }

    /// <summary>Hinweis auf die Freischaltung der Kopfgelder nach EpicLoots Einstellung „BossBountyMode".</summary>
    private static string Gating(Lang lang)
    {
        // ToString of the boxed setting gives the enum member name. A setting that is missing,
        // unreadable or has any other value falls back to the discovery note alone.
        return ElConfig("BossBountyMode")?.ToString() switch
        {
            "BossKillUnlocksCurrentBiomeBounties" => lang.OnlyDiscovered + " " + lang.GatedCurrent,
            "BossKillUnlocksNextBiomeBounties" => lang.OnlyDiscovered + " " + lang.GatedNext,
            _ => lang.OnlyDiscovered,
        };
    }

    /*-------------------------------------------------
                          Schatzkarten
    -------------------------------------------------*/

    /// <summary>Je Biom mit Schatzkarte eine Seite: Kosten, Frist, Radien, Suchkreis, Beute und
    /// Zusatzlohn; dazu eine Übersicht aller Karten.</summary>
    private static IEnumerable<Entry> TreasureMaps(Lang lang, AdventureDataConfig config)
    {
        // Materialised so the index can be built from the finished pages and inserted before them.
        var entries = MapEntries(lang, config).ToList();
        if (entries.Count == 0) return entries;

        var index = new StringBuilder(lang.MapIndexIntro);
        // Each index line reuses the page's own title and short text.
        foreach (var e in entries) index.Append("\n- [[").Append(e.Key).Append('|').Append(e.Title).Append("]]: ").Append(e.Short);
        entries.Insert(0, new Entry("epicloot.adventure.treasuremap.biomes", lang.MapIndexTitle, lang.MapIndexShort,
            index.ToString(), new[] { "epicloot.adventure.treasuremap", "epicloot.adventure.location" }));
        return entries;
    }

    private static IEnumerable<Entry> MapEntries(Lang lang, AdventureDataConfig config)
    {
        var maps = config.TreasureMap;
        if (maps?.BiomeInfo is null) yield break;
        // Radien wachsen auf Wunsch mit der Weltgröße.
        var scale = maps.ScaleRadiiToWorldSize ? RadiusScale() : 1f;
        // Worked through: MinimapAreaRadius 20 gives 20 × 2.1 × 0.5 = 21. Negative radii count as
        // 0. The map_area value repeats this formula.
        var area = Mathf.Max(0f, maps.MinimapAreaRadius) * 2.1f * 0.5f;

        // Only the first BiomeInfo entry per biome counts, because done.Add runs before the cost
        // check. A biome whose first entry has no cost is therefore skipped even if a later entry
        // has one.
        var done = new HashSet<Biome>();
        foreach (var info in maps.BiomeInfo)
        {
            if (info is null) continue;
            var biome = info.GetBiome();
            if (biome == Biome.None || !done.Add(biome) || info.Cost <= 0) continue;
            // The chest table is looked up by name from the biome's EpicLoot name. Biomes without
            // such a table get no page, and only the first returned table is described.
            var tables = LootRoller.GetLootTable("TreasureMapChest_" + BiomeDataManager.GetName(biome));
            if (tables is null || tables.Count == 0) continue;

            yield return TreasureEntry(lang, maps, info, biome, tables[0], scale, area);
        }
    }

    private static Entry TreasureEntry(Lang lang, TreasureMapConfig maps, TreasureMapBiomeInfoConfig info, Biome biome,
        LootTable table, float scale, float area)
    {
        var name = BiomeTitle(biome, lang);
        // Radii are put in order and scaled before formatting, so a swapped pair in the config
        // still reads min–max.
        var minR = Num(Mathf.Min(info.MinRadius, info.MaxRadius) * scale, lang, "0");
        var maxR = Num(Mathf.Max(info.MinRadius, info.MaxRadius) * scale, lang, "0");
        // A missing refresh interval leaves an empty slot in the format strings instead of a null.
        var every = Every(maps.RefreshInterval, lang) ?? "";

        var body = new StringBuilder();
        body.Append(string.Format(lang.MapIntro, BiomeLink(biome, name), info.Cost, every, minR, maxR,
            Num(area, lang, "0")));
        // The scale note is added only when the factor differs noticeably from 1.
        if (!Mathf.Approximately(scale, 1f)) body.Append(' ').Append(string.Format(lang.MapScaled, Num(scale, lang)));

        // Die Stufe mit dem niedrigsten Level, sonst die Tabelle selbst.
        var leveled = table.LeveledLoot?.Where(l => l is not null).OrderBy(l => l.Level).FirstOrDefault();
        var drops = leveled?.Drops ?? table.Drops;
        var counts = DropCounts(drops, lang);

        // Only items with a name and positive weight take part, so shares add up to 100 % over
        // what is listed.
        var loot = (leveled?.Loot ?? table.Loot ?? Array.Empty<LootDrop>()).Where(d => d is not null && !string.IsNullOrEmpty(d.Item) && d.Weight > 0).ToList();
        if (loot.Count > 0)
        {
            // Shares are weight over total: weights 3 and 1 give 75% and 25%.
            var total = loot.Sum(d => d.Weight);
            body.Append("\n\n").Append(string.Format(lang.MapRolls, counts));
            foreach (var d in loot)
            {
                body.Append("\n- ").Append(LootName(d.Item, lang)).Append(": ").Append(string.Format(lang.PerRoll, Pct(d.Weight / total * 100f, lang)));
                var rarity = Rarities(d.Rarity, lang);
                if (rarity.Length > 0) body.Append("; ").Append(rarity);
            }
        }

        var extra = new List<string>();
        // Extra payouts in order forest, iron, gold, coins; zero amounts are left out.
        if (info.ForestTokens > 0) extra.Add($"{info.ForestTokens} {lang.ForestTokens}");
        if (info.IronTokens > 0) extra.Add($"{info.IronTokens} {lang.IronTokens}");
        if (info.GoldTokens > 0) extra.Add($"{info.GoldTokens} {lang.GoldTokens}");
        if (info.Coins > 0) extra.Add($"{info.Coins} {lang.Coins}");
        body.Append("\n\n");
        if (extra.Count > 0) body.Append(string.Format(lang.MapExtra, string.Join(", ", extra))).Append(' ');
        // MapNote closes the page whether or not any extra payout was listed.
        body.Append(lang.MapNote);

        // Keyed by biome slug like the bounty pages, so both kinds of page for one biome share
        // their last key part.
        return new Entry($"epicloot.adventure.treasuremap.biome.{Slug(biome)}",
            string.Format(lang.MapTitle, name),
            Cut(string.Format(lang.MapShort, info.Cost, every, minR, maxR)), body.ToString(),
            new[] { "epicloot.adventure.treasuremap", "epicloot.adventure.treasurechest", "epicloot.adventure.location" });
    }

    /// <summary>„[[0, 0.75], [1, 0.25]]" → „Nothing (75%) or 1 (25%)".</summary>
    internal static string DropCounts(float[][] drops, Lang lang)
    {
        // Each pair is [count, weight]. The count is cast to int, so 1.9 becomes 1. Pairs with
        // non-positive weight and arrays shorter than two are dropped.
        var pairs = (drops ?? Array.Empty<float[]>()).Where(d => d is not null && d.Length >= 2 && d[1] > 0)
            .Select(d => ((int)d[0], d[1])).ToList();
        var total = pairs.Sum(p => p.Item2);
        // "?" marks a table without usable drop weights.
        if (pairs.Count == 0 || total <= 0) return "?";
        // Worked through: [[0, 3], [1, 1]] has total 4 and gives Nothing (75%) and "1 (25%)"; a
        // count of zero reads as lang.Nothing.
        var parts = pairs.Select(p => (p.Item1 == 0 ? lang.Nothing : p.Item1.ToString(lang.Culture)) + " (" + Pct(p.Item2 / total * 100f, lang) + ")").ToList();
        // Zusammenzug: „A, B or C".
        return parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " " + lang.Or + " " + parts[parts.Count - 1];
    }

    /// <summary>Seltenheitsgewichte eines Beutestücks als Anteile.</summary>
    private static string Rarities(float[] rarity, Lang lang)
    {
        // Non-positive weights are ignored both in the total and in the list. Positions beyond
        // RarityNames are not shown but still count in the total.
        if (rarity is null || rarity.Length == 0) return "";
        var total = rarity.Where(r => r > 0).Sum();
        if (total <= 0) return "";
        var parts = new List<string>();
        for (var i = 0; i < rarity.Length && i < lang.RarityNames.Length; i++)
        {
            if (rarity[i] <= 0) continue;
            // E.g. [80, 0, 20] gives RarityNames[0] 80% and RarityNames[2] 20%.
            parts.Add(lang.RarityNames[i] + " " + Pct(rarity[i] / total * 100f, lang));
        }
        return string.Join(", ", parts);
    }

    /// <summary>Anzeigename eines Beutestücks; Splitter, Meißel und Stufenpakete mit eigenem Wortlaut.</summary>
    private static string LootName(string item, Lang lang)
    {
        if (item == "ShardUnique") return lang.UniqueShard;
        if (item == "ShardSlotChisel") return lang.Chisel;
        // For "Tier3Everything" (length 15) this takes Substring(4, 15 − 4 − 10) = "3" for
        // TierGear and appends the raw id in backticks.
        if (item.StartsWith("Tier", StringComparison.Ordinal) && item.EndsWith("Everything", StringComparison.Ordinal))
            return string.Format(lang.TierGear, item.Substring(4, item.Length - 4 - "Everything".Length)) + " (`" + item + "`)";
        // Any other item takes the game's display name, falling back to the prefab id.
        return ItemName(item, lang);
    }

    /// <summary>Radiusfaktor aus EpicLoot.Adventure.WorldExtent; ohne ihn 1.</summary>
    private static float RadiusScale()
    {
        try
        {
            // Looked up by reflection, so the page still builds when the type or property does not
            // exist. Only a positive float is accepted, and anything else gives 1.
            var t = typeof(AdventureDataManager).Assembly.GetType("EpicLoot.Adventure.WorldExtent");
            var p = t?.GetProperty("RadiusScale", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            return p?.GetValue(null) is float f && f > 0 ? f : 1f;
        }
        catch { return 1f; }
    }

    /*-------------------------------------------------
                       Glücksspiel-Preise
    -------------------------------------------------*/

    /// <summary>Eine Preisübersicht der Glücksspiele und je Boss eine Seite mit den Münzpreisen.</summary>
    private static IEnumerable<Entry> GamblePrices(Lang lang, AdventureDataConfig config)
    {
        var gamble = config.Gamble;
        // Die Zuordnung der Gegenstände zu Bossen muss schon vorliegen.
        if (gamble?.Gambles is null || GatedItemTypeHelper.ItemsByTypeAndBoss is null) yield break;
        if (GatedItemTypeHelper.ItemsByTypeAndBoss.Count == 0) yield break;

        var byBoss = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Item types are deduplicated, then the items of every type are merged per boss key. Sets
        // keep an item that appears under several types only once.
        foreach (var type in gamble.Gambles.Where(t => !string.IsNullOrEmpty(t)).Distinct())
        {
            if (!GatedItemTypeHelper.ItemsByTypeAndBoss.TryGetValue(type, out var itemsByBoss) || itemsByBoss is null) continue;
            foreach (var kv in itemsByBoss)
            {
                // The boss key "none", in any case, is skipped, so ungated items get no price
                // page.
                if (kv.Value is null || string.Equals(kv.Key, "none", StringComparison.OrdinalIgnoreCase)) continue;
                if (!byBoss.TryGetValue(kv.Key, out var items)) byBoss[kv.Key] = items = new HashSet<string>(StringComparer.Ordinal);
                items.UnionWith(kv.Value.Where(i => !string.IsNullOrEmpty(i)));
            }
        }
        if (byBoss.Count == 0) yield break;

        // Preis je Gegenstand; der erste Eintrag gilt.
        var prices = gamble.GambleCosts?.Where(i => i is not null && !string.IsNullOrEmpty(i.Item))
                          .GroupBy(i => i.Item, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().CoinsCost, StringComparer.Ordinal)
                      ?? new Dictionary<string, int>(StringComparer.Ordinal);

        // Bosse in Biomfolge.
        var keys = BossOrder(byBoss.Keys);

        // Boss pages are collected first so the overview, whose text is built in the same loop,
        // can still be yielded ahead of them.
        var tiersOut = new List<Entry>();
        var sb = new StringBuilder();
        sb.Append(lang.PricesIntro);
        foreach (var boss in keys)
        {
            var items = byBoss[boss].Where(i => i.Length > 0).ToList();
            if (items.Count == 0) continue;
            // BossTier gives the key part and label; a single-boss biome uses the biome's slug and
            // name.
            var (slug, shown) = BossTier(boss, lang);
            var key = "epicloot.adventure.gamble.prices." + slug;

            var rows = items.Select(i =>
            {
                // Items without a cost entry are priced at MissingGamblePrice, and that price also
                // takes part in sorting and in the min–max range. The missing flag adds the
                // NoPrice note on the boss page.
                var p = prices.TryGetValue(i, out var c) ? c : MissingGamblePrice;
                return (name: ItemName(i, lang), price: p, missing: !prices.ContainsKey(i));
            }).OrderBy(r => r.price).ThenBy(r => r.name, StringComparer.CurrentCulture).ToList();

            // rows is not empty because empty item lists were skipped above, so Min and Max are
            // safe. E.g. prices 500, 800 and 10,000 give "500–10000".
            var min = rows.Min(r => r.price);
            var max = rows.Max(r => r.price);
            var range = min == max ? min.ToString(lang.Culture) : $"{min}–{max}";
            sb.Append("\n- [[").Append(key).Append('|').Append(shown).Append("]]: ")
              .Append(string.Format(lang.PricesRange, range, rows.Count));

            var body = new StringBuilder();
            body.Append(string.Format(lang.TierIntro, shown));
            foreach (var r in rows)
            {
                body.Append("\n- ").Append(r.name).Append(": ").Append(r.price.ToString(lang.Culture)).Append(' ').Append(lang.Coins);
                if (r.missing) body.Append(' ').Append(lang.NoPrice);
            }
            // Token gamble prices do not depend on the boss, so the same text closes every boss
            // page and the overview.
            body.Append("\n\n").Append(TokenPrices(gamble, lang));

            tiersOut.Add(new Entry(key, string.Format(lang.TierTitle, shown),
                Cut(string.Format(lang.TierShort, shown, range)), body.ToString(),
                new[] { "epicloot.adventure.gamble.prices", "epicloot.adventure.gamble.offers" }));
        }

        // The overview states the fallback price, formatted with thousands separators in the page
        // culture.
        sb.Append("\n\n").Append(TokenPrices(gamble, lang))
          .Append(' ').Append(string.Format(lang.PricesMissing, MissingGamblePrice.ToString("N0", lang.Culture)));

        // The overview comes first, then the boss pages in BossOrder order.
        yield return new Entry("epicloot.adventure.gamble.prices", lang.PricesTitle, lang.PricesShort, sb.ToString(),
            new[] { "epicloot.adventure.gamble.offers", "epicloot.adventure.gamble.chance", "epicloot.loot.gating" });
        foreach (var e in tiersOut) yield return e;
    }

    /// <summary>Preise der Glücksspiele mit Wertmarken.</summary>
    private static string TokenPrices(GambleConfig g, Lang lang)
    {
        // A fixed cost shows one number and a span shows "min–max"; the gamble_forest_cost value
        // repeats this rule.
        var forest = g.ForestTokenGambleCostMin == g.ForestTokenGambleCostMax
            ? g.ForestTokenGambleCostMin.ToString(lang.Culture)
            : $"{g.ForestTokenGambleCostMin}–{g.ForestTokenGambleCostMax}";
        return string.Format(lang.TokenPrices, Num(g.ForestTokenGambleCoinsCost, lang), forest,
            Num(g.IronBountyGambleCoinsCost, lang), g.IronBountyGambleCost,
            Num(g.GoldBountyGambleCoinsCost, lang), g.GoldBountyGambleCost);
    }

    /// <summary>Bosse in Biomfolge, die übrigen alphabetisch dahinter.</summary>
    private static List<string> BossOrder(IEnumerable<string> keys)
    {
        // Keys are collected in biome order and each is kept once. Keys of the given set that no
        // biome lists follow in ordinal order. For example, biomes listing A then B and keys {Z,
        // B, A} give A, B, Z.
        var order = new List<string>();
        foreach (var d in (IReadOnlyList<BiomeDefinition>)BiomeDataManager.BiomesInOrder ?? Array.Empty<BiomeDefinition>())
            foreach (var k in (IReadOnlyList<string>)d?.BossDefeatedKeys ?? Array.Empty<string>())
                if (!order.Contains(k)) order.Add(k);
        var seen = new HashSet<string>(keys, StringComparer.Ordinal);
        return order.Where(seen.Contains).Concat(seen.Where(k => !order.Contains(k)).OrderBy(k => k, StringComparer.Ordinal)).ToList();
    }

    /// <summary>Schlüsselteil und Anzeigename je Boss.</summary>
    private static (string slug, string shown) BossTier(string bossKey, Lang lang)
    {
        // A boss key that is the only one in a biome's BossDefeatedKeys uses the biome's slug and
        // label, so the page key matches the biome page naming. Each key of a biome with several
        // bosses keeps its own, or their pages would share one key.
        var d = BiomeDataManager.BiomesInOrder?.FirstOrDefault(d => d?.BossDefeatedKeys?.Contains(bossKey) == true);
        if (d is not null && d.BossDefeatedKeys.All(k => k == bossKey)) return (Slug(d.Biome), string.Format(lang.TierLabel, BiomeTitle(d.Biome, lang)));

        // This fallback keeps any letter or digit, including non-ASCII ones, and shows the raw key
        // as the label. "unknown" stands in only when nothing remains.
        var slug = bossKey.ToLowerInvariant();
        slug = new string(slug.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
        return (slug.Length > 0 ? slug : "unknown", bossKey);
    }

    /*-------------------------------------------------
                        Werte für Texte
    -------------------------------------------------*/

    /// <summary>Registriert den Wert el_adv_&lt;name&gt;, berechnet in der Sprache der Anfrage;
    /// ohne Daten steht „?".</summary>
    private static void Value(string name, Func<AdventureDataConfig, Lang, string> provider)
    {
        // The provider runs at request time, not at registration, with the locale of the asking
        // request. A missing config or a null result both show as "?".
        Api.SetValue(ValuePrefix + name, () =>
        {
            var config = AdventureDataManager.Config;
            return (config is null ? null : provider(config, Lang.For(Texts.Normalize(Api.Locale)))) ?? "?";
        });
    }

    /// <summary>
    /// Each value reads AdventureDataManager.Config afresh when asked, so these stay current
    /// without Rebuild.
    /// </summary>
    private static void RegisterValues()
    {
        // Auffrischung und Händler
        Value("stash_every", (c, lang) => Every(c.SecretStash?.RefreshInterval, lang));
        Value("gamble_every", (c, lang) => Every(c.Gamble?.RefreshInterval, lang));
        Value("map_every", (c, lang) => Every(c.TreasureMap?.RefreshInterval, lang));
        Value("bounty_every", (c, lang) => Every(c.Bounties?.RefreshInterval, lang));
        Value("stash_prices", StashPrices);
        // Only sale items that cost forest tokens count; the result is their price range, or "?"
        // when there are none.
        Value("runestone_prices", (c, lang) => Range(c.TreasureMap?.SaleItems?.Where(i => i is not null && i.ForestTokenCost > 0).Select(i => i.ForestTokenCost), lang));
        // The first stash item named exactly "Andvaranaut" gives the coin cost; without one the
        // value shows "?".
        Value("andvaranaut_price", (c, lang) => c.SecretStash?.OtherItems?.FirstOrDefault(i => i?.Item == "Andvaranaut")?.CoinsCost.ToString(lang.Culture));
        Value("andvaranaut_range", (_, lang) => EpicLoot.EpicLoot.GetAndvaranautRange().ToString(lang.Culture));
        // Glücksspiel
        Value("gamble_coins_count", (c, lang) => c.Gamble?.GamblesCount.ToString(lang.Culture));
        Value("gamble_forest_count", (c, lang) => c.Gamble?.ForestTokenGamblesCount.ToString(lang.Culture));
        Value("gamble_iron_count", (c, lang) => c.Gamble?.IronBountyGamblesCount.ToString(lang.Culture));
        Value("gamble_gold_count", (c, lang) => c.Gamble?.GoldBountyGamblesCount.ToString(lang.Culture));
        Value("gamble_nonmagic", (c, lang) => GambleNonMagic(c.Gamble, lang));
        Value("gamble_coinfactor", (c, lang) => c.Gamble == null ? null : Num(c.Gamble.ForestTokenGambleCoinsCost, lang));
        Value("gamble_forest_cost", (c, lang) => c.Gamble == null ? null : c.Gamble.ForestTokenGambleCostMin == c.Gamble.ForestTokenGambleCostMax
            ? c.Gamble.ForestTokenGambleCostMin.ToString(lang.Culture)
            : $"{c.Gamble.ForestTokenGambleCostMin}–{c.Gamble.ForestTokenGambleCostMax}");
        Value("gamble_iron_cost", (c, lang) => c.Gamble?.IronBountyGambleCost.ToString(lang.Culture));
        Value("gamble_gold_cost", (c, lang) => c.Gamble?.GoldBountyGambleCost.ToString(lang.Culture));
        // Shows On or Off only when the setting reads as a bool; otherwise "?".
        Value("gamble_removepurchased", (_, lang) => ElConfig("RemovePurchasedGambles") is bool b ? (b ? lang.On : lang.Off) : null);
        // Schatzkarte
        Value("map_prices", (c, lang) => Range(c.TreasureMap?.BiomeInfo?.Where(i => i is not null && i.Cost > 0).Select(i => i.Cost), lang));
        // Covers the same priced biome entries as map_prices, but ranges their forest-token
        // payout; zero payouts are included.
        Value("map_tokens", (c, lang) => Range(c.TreasureMap?.BiomeInfo?.Where(i => i is not null && i.Cost > 0).Select(i => i.ForestTokens), lang));
        // Kopfgelder
        Value("bounty_iron_stars", (c, lang) => c.Bounties == null ? null : StarCount(c.Bounties.IronMinLevel, c.Bounties.IronMaxLevel, lang));
        Value("bounty_gold_stars", (c, lang) => c.Bounties == null ? null : StarCount(c.Bounties.GoldMinLevel, c.Bounties.GoldMaxLevel, lang));
        Value("bounty_iron_health", (c, lang) => c.Bounties == null ? null : Num(c.Bounties.IronHealthMultiplier, lang));
        Value("bounty_gold_health", (c, lang) => c.Bounties == null ? null : Num(c.Bounties.GoldHealthMultiplier, lang));
        Value("bounty_adds_stars", (c, lang) => c.Bounties == null ? null : StarCount(c.Bounties.AddsMinLevel, c.Bounties.AddsMaxLevel, lang));
        Value("bounty_adds_health", (c, lang) => c.Bounties == null ? null : Num(c.Bounties.AddsHealthMultiplier, lang));
        Value("bounty_specialname", (c, lang) => c.Bounties?.Names == null ? null : Pct(c.Bounties.Names.ChanceForSpecialName * 100f, lang));
        // Must stay in step with the area computed in MapEntries, or the value and the map pages
        // disagree.
        Value("map_area", (c, lang) => c.TreasureMap == null ? null : Num(Mathf.Max(0f, c.TreasureMap.MinimapAreaRadius) * 2.1f * 0.5f, lang, "0"));
        // Seltenheitsanteile der Glücksspiele
        Value("gamble_chance_coins", (c, lang) => Chances(c.Gamble?.GambleRarityChance, lang));
        // Token gambles use the row of GambleRarityChanceByRarity at the given rarity's number; a
        // missing table or row shows "?".
        Value("gamble_chance_forest", (c, lang) => Chances(Row(c.Gamble, ItemRarity.Rare), lang));
        Value("gamble_chance_iron", (c, lang) => Chances(Row(c.Gamble, ItemRarity.Epic), lang));
        Value("gamble_chance_gold", (c, lang) => Chances(Row(c.Gamble, ItemRarity.Legendary), lang));
        // Shows the limit when limited bounties are on and MaxInProgressBounties reads as an int.
        // Off is shown when the limit is disabled or the count is unreadable, and "?" when the
        // switch itself is not a bool.
        Value("bounty_limit", (c, lang) => ElConfig("EnableLimitedBountiesInProgress") is bool on ? (on && ElConfig("MaxInProgressBounties") is int n ? n.ToString(lang.Culture) : lang.Off) : null);
    }

    /// <summary>Preisspannen der Materialien im Geheimversteck je Seltenheit.</summary>
    private static string StashPrices(AdventureDataConfig c, Lang lang)
    {
        var all = c.SecretStash?.Materials;
        if (all is null) return null;

        // SortedDictionary keeps rarities ascending, so the joined text runs from the lowest
        // rarity up.
        var byRarity = new SortedDictionary<int, List<int>>();
        foreach (var i in all)
        {
            if (i is null || string.IsNullOrEmpty(i.Item)) continue;
            var r = StashRarity(i.Item);
            if (r is int n)
            {
                if (!byRarity.TryGetValue(n, out var list)) byRarity[n] = list = new List<int>();
                list.Add(i.CoinsCost);
            }
        }
        // Rarity numbers outside RarityNames are dropped. Each remaining group shows its coin
        // range, e.g. "RarityNames[1] 20–40".
        return byRarity.Count > 0
            ? string.Join(", ", byRarity.Where(r => r.Key >= 0 && r.Key < lang.RarityNames.Length)
                                        .Select(r => lang.RarityNames[r.Key] + " " + Range(r.Value, lang)))
            : null;
    }

    /// <summary>
    /// Returns null when neither the name suffix nor the item gives a rarity; such materials are
    /// left out of the price text.
    /// </summary>
    private static int? StashRarity(string item)
    {
        // Seltenheit aus dem Namensende, sonst aus dem Gegenstand selbst.
        foreach (ItemRarity r in Enum.GetValues(typeof(ItemRarity)))
            if (item.EndsWith(r.ToString(), StringComparison.Ordinal)) return (int)r;

        // The Unity bool check on ObjectDB.instance covers both a missing and a destroyed
        // database.
        var comp = (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null)?.GetComponent<ItemDrop>();
        if (comp?.m_itemData == null) return null;
        // GetRarity may throw ArgumentException for some items; that case is treated as no rarity.
        try { return (int)comp.m_itemData.GetRarity(); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Returns null for a missing table or a rarity number past its end, so Chances then gives
    /// null.
    /// </summary>
    private static float[] Row(GambleConfig g, ItemRarity rarity) =>
        g?.GambleRarityChanceByRarity is float[][] t && (int)rarity < t.Length ? t[(int)rarity] : null;

    /// <summary>Gewichtsreihe als Anteile; Spalte 0 ist „nicht magisch", die weiteren folgen den Seltenheiten.</summary>
    internal static string Chances(float[] row, Lang lang)
    {
        // Non-positive weights are left out of the total. A row without any positive weight gives
        // null, shown as "?".
        if (row == null || row.Length == 0) return null;
        var total = row.Where(r => r > 0).Sum();
        if (total <= 0) return null;
        var parts = new List<string>();
        // The bound is <= because column 0 is non-magic and column i maps to RarityNames[i − 1].
        // Columns past the last name are not shown.
        for (var i = 0; i < row.Length && i <= lang.RarityNames.Length; i++)
        {
            var p = row[i] / total * 100f;
            // Worked through: [50, 30, 20] gives "50% NonMagic, 30% RarityNames[0], 20%
            // RarityNames[1]". Shares under 0.01 %, including negative ones, are omitted.
            if (p >= 0.01f) parts.Add(Pct(p, lang) + " " + (i == 0 ? lang.NonMagic : lang.RarityNames[i - 1]));
        }
        return string.Join(", ", parts);
    }

    private static string GambleNonMagic(GambleConfig g, Lang lang)
    {
        var gamble = g?.GambleRarityChance;
        if (gamble == null || gamble.Length == 0) return null;
        // Here all weights are summed, and the share of column 0 is returned, e.g. [60, 40] gives
        // "60%".
        var total = gamble.Sum();
        return total > 0 ? Pct(gamble[0] / total * 100f, lang) : null;
    }

    private static string Range(IEnumerable<int> values, Lang lang)
    {
        // A null sequence is treated like an empty one, and both give null for the caller to
        // replace. E.g. 5, 2, 9 gives "2–9".
        var list = values?.ToList() ?? new List<int>();
        if (list.Count == 0) return null;
        var min = list.Min();
        var max = list.Max();
        return min == max ? min.ToString(lang.Culture) : $"{min.ToString(lang.Culture)}–{max.ToString(lang.Culture)}";
    }

    /// <summary>Sternzahl als Zahl oder Spanne: Stufe − 1.</summary>
    private static string StarCount(int minLevel, int maxLevel, Lang lang)
    {
        // Same level-to-star rule as Stars, but only the number or span, without wording.
        var min = Math.Max(0, minLevel - 1);
        var max = Math.Max(min, maxLevel - 1);
        return min == max ? min.ToString(lang.Culture) : $"{min}–{max}";
    }

    /// <summary>Auffrischungsfrist in Tagen; null ohne Angabe.</summary>
    private static string Every(int? days, Lang lang)
    {
        if (days is null) return null;
        // One day or less, including 0 and negatives, uses EveryDay.
        return days <= 1 ? lang.EveryDay : string.Format(lang.EveryDays, days);
    }

    /// <summary>Wert einer Einstellung aus EpicLoot.Config.ELConfig; sonst null.</summary>
    private static object ElConfig(string field)
    {
        try
        {
            // ELConfig is read by reflection as a static ConfigEntryBase field. Its BoxedValue is
            // returned, so callers test the runtime type. Any failure gives null.
            var type = typeof(AdventureDataManager).Assembly.GetType("EpicLoot.Config.ELConfig");
            var setting = type?.GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(null)
                as ConfigEntryBase;
            return setting?.BoxedValue;
        }
        catch { return null; }
    }

    /// <summary>Namen je Sprache aus Valheims Sprachtabellen einlesen. Fehlen sie, gilt die Spielsprache.</summary>
    private static void LoadNames(IEnumerable<string> languages)
    {
        // Only languages not yet cached are read. Each gets an empty table first, so a failed read
        // is not retried, and Localized then falls back to the game language.
        var wanted = languages.Distinct().Where(l => !names.ContainsKey(l)).ToList();
        if (wanted.Count == 0) return;
        foreach (var l in wanted) names[l] = new Dictionary<string, string>(StringComparer.Ordinal);

        try
        {
            // Valheim keeps its language tables in a LocalizationSettings resource; without it
            // only the empty tables remain.
            var settings = Resources.Load<LocalizationSettings>("LocalizationSettings");
            if (settings == null || settings.Localizations == null)
            {
                Plugin.Log.LogWarning("Valheims Sprachtabellen nicht gefunden; Namen kommen aus der Spielsprache");
                return;
            }
            // Every table is read. A key found in several tables keeps the value from the last
            // one.
            foreach (var a in settings.Localizations)
                if (a != null && !string.IsNullOrEmpty(a.text)) ReadNames(a.text, wanted);

            // Logs how many names each newly read language received.
            Plugin.Log.LogInfo("Namen aus Valheims Sprachtabellen: " + string.Join(", ", wanted.Select(l => $"{names[l].Count} {l}")));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Valheims Sprachtabellen nicht gelesen ({e.Message}); Namen kommen aus der Spielsprache");
        }
    }

    /// <summary>
    /// The first line is the header, and an English column must exist or the table is ignored.
    /// </summary>
    private static void ReadNames(string csv, List<string> languages)
    {
        var lineEnd = csv.IndexOf('\n');
        if (lineEnd < 0) return;
        var header = csv.Substring(0, lineEnd).Split(',').Select(h => h.Trim().Trim('"', '*', '\r', ' ')).ToArray();
        var english = Array.IndexOf(header, "English");
        if (english < 0) return;

        // "English" maps to the English column; any other language whose header is not found gets
        // column −1 and so only English text.
        var outputs = languages.Select(l => (table: names[l], column: l == "English" ? english : Array.IndexOf(header, l))).ToList();

        foreach (var row in Rows(csv, lineEnd + 1))
        {
            if (row.Count == 0) continue;
            var key = row[0].Trim();
            // Empty keys and rows starting with "//" are skipped.
            if (key.Length == 0 || key.StartsWith("//", StringComparison.Ordinal)) continue;
            // Only enemy, item and biome names are kept, which keeps the cache small.
            if (!NamePrefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal))) continue;

            var fallback = row.Count > english ? row[english].Trim() : "";
            foreach (var (table, column) in outputs)
            {
                var text = column >= 0 && row.Count > column ? row[column].Trim() : "";
                // Empty cells fall back to English, and a key without any text is not stored at
                // all.
                if (text.Length == 0) text = fallback;
                if (text.Length > 0) table[key] = text;
            }
        }
    }

    /// <summary>CSV mit Zellen, die Kommas oder Anführungszeichen enthalten.</summary>
    private static IEnumerable<List<string>> Rows(string text, int start)
    {
        // A small CSV reader: commas and line breaks inside quotes stay in the cell, and a doubled
        // quote inside quotes becomes one quote. For example, a,"b,""c""" reads as a and b,"c".
        var fields = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"')
            {
                if (quoted && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == ',' && !quoted)
            {
                fields.Add(cell.ToString());
                cell.Length = 0;
            }
            else if (c == '\n' && !quoted)
            {
                // A line break outside quotes closes the row. A '\r' before it stays in the last
                // cell and is removed later by Trim in ReadNames.
                fields.Add(cell.ToString());
                cell.Length = 0;
                yield return fields;
                fields = new List<string>();
            }
            else cell.Append(c);
        }
        // The last row is returned even when the text ends with a line break; it then holds one
        // empty cell, which ReadNames skips.
        fields.Add(cell.ToString());
        yield return fields;
    }

    /// <summary>Name aus den Sprachtabellen, sonst aus der Spielsprache, sonst der Ersatz.</summary>
    private static string Localized(string token, Lang lang, string fallback)
    {
        // Lookup order: the CSV cache for the page language, keyed by the token without "$", then
        // the running game's localization, then the fallback.
        if (string.IsNullOrEmpty(token)) return fallback;

        if (names.TryGetValue(Texts.Language(lang.Code), out var table)
            && table.TryGetValue(token.TrimStart('$'), out var value) && value.Length > 0)
            return EffectGlossary.Plain(value);

        if (Localization.instance != null && token.StartsWith("$", StringComparison.Ordinal))
        {
            var localized = Localization.instance.Localize(token);
            // Results starting with "[" or still containing "$" are treated as untranslated and
            // fall through to the fallback.
            if (localized.Length > 0 && !localized.StartsWith("[", StringComparison.Ordinal) && !localized.Contains("$"))
                return EffectGlossary.Plain(localized);
        }
        return fallback;
    }

    /// <summary>Anzeigename eines Monsters nach seiner Vorlage.</summary>
    private static string MonsterName(string prefab, Lang lang) =>
        Localized(ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Character>()?.m_name : null, lang, prefab);

    /// <summary>Anzeigename eines Gegenstands nach seiner Vorlage.</summary>
    private static string ItemName(string prefab, Lang lang) =>
        Localized(ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null, lang, prefab);

    /// <summary>Anzeigename eines Bioms.</summary>
    private static string BiomeTitle(Biome biome, Lang lang)
    {
        // The Lang Biomes wording wins. Then comes the biome's localization token, then EpicLoot's
        // built-in name, and last the enum name.
        if (lang.Biomes.TryGetValue(Slug(biome), out var value)) return value;
        var builtIn = BiomeDataManager.GetName(biome);
        return Localized(BiomeDataManager.GetLocalizationToken(biome), lang, string.IsNullOrEmpty(builtIn) ? biome.ToString() : builtIn);
    }

    /// <summary>Verweis auf die Biomseite, wenn es sie gibt – sonst der Name allein.</summary>
    private static string BiomeLink(Biome biome, string title)
    {
        var key = "valheim.biome." + Slug(biome);
        // Links only to biome pages already registered with Api; otherwise plain text, so no dead
        // link appears.
        return Api.Has(key) ? "[[" + key + "|" + title + "]]" : title;
    }

    /// <summary>Schlüsselteil eines Bioms: Name in Kleinbuchstaben, nur a–z, Ziffern, „_" und „-".</summary>
    private static string Slug(Biome biome)
    {
        var name = BiomeDataManager.GetName(biome);
        if (string.IsNullOrEmpty(name)) name = biome.ToString();
        // Only ASCII letters survive, but char.IsDigit also accepts other Unicode digits.
        // "Mountain" gives "mountain"; a name with nothing left gives the biome's number.
        var slug = new string(name.ToLowerInvariant().Where(c => (c >= 'a' && c <= 'z') || char.IsDigit(c) || c == '_' || c == '-').ToArray());
        return slug.Length > 0 ? slug : ((int)biome).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Biome in EpicLoots Reihenfolge, am Ende die ungereihten.</summary>
    private static List<Biome> InOrder(IEnumerable<Biome> biomes)
    {
        // EpicLoot's order comes first, without duplicates. Wanted biomes that it does not list
        // follow by their numeric value.
        var wanted = new HashSet<Biome>(biomes);
        var order = ((IReadOnlyList<BiomeDefinition>)BiomeDataManager.BiomesInOrder ?? Array.Empty<BiomeDefinition>())
            .Where(d => d != null).Select(d => d.Biome).Where(wanted.Contains).Distinct().ToList();
        order.AddRange(wanted.Where(b => !order.Contains(b)).OrderBy(b => (int)b));
        return order;
    }

    /*-------------------------------------------------
                            Hilfen
    -------------------------------------------------*/

    private static string Num(float value, Lang lang, string format = "0.##") => value.ToString(format, lang.Culture);

    /// <summary>Prozentangabe im Format der Sprache.</summary>
    private static string Pct(float value, Lang lang) => string.Format(lang.Percent, value.ToString("0.#", lang.Culture));

    /// <summary>Kurztext, höchstens 140 Zeichen.</summary>
    private static string Cut(string text) => text.Length <= 140 ? text : text.Substring(0, 137).TrimEnd() + "…";

    private static string ToJson(Lang lang, List<Entry> entries)
    {
        // Keys of this build count as valid See targets even before Api knows them, since they are
        // registered together.
        var own = new HashSet<string>(entries.Select(e => e.Key), StringComparer.Ordinal);
        // "$locale" opens the object, and each entry adds its own ",\n" before it.
        var sb = new StringBuilder("{\n\"$locale\": " + Json.Quote(lang.Code));
        foreach (var e in entries)
        {
            sb.Append(",\n").Append(Json.Quote(e.Key)).Append(": {\"title\": ").Append(Json.Quote(e.Title));
            sb.Append(", \"short\": ").Append(Json.Quote(e.Short));
            sb.Append(", \"body\": ").Append(Json.Quote(e.Body));
            // See keys pointing to pages that exist neither here nor in Api are dropped. When none
            // remain, the "see" field is omitted entirely.
            var see = e.See.Where(k => own.Contains(k) || Api.Has(k)).ToList();
            if (see.Count > 0) sb.Append(", \"see\": [").Append(string.Join(", ", see.Select(Json.Quote))).Append(']');
            sb.Append('}');
        }
        // Closes the object; the result is the document passed to Api.Register for this locale.
        return sb.Append("\n}").ToString();
    }
}
