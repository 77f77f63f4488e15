using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EpicLoot;
using HarmonyLib;

namespace DeepTipEpicLoot;

/// <summary>
/// Erklärt die Seltenheiten in EpicLoots Drop-Tabellen: je Tabelle eine Seite mit der Zahl der Drops
/// und der Seltenheitsmischung je Stufe, dazu eine Übersicht aller Tabellen.
/// </summary>
internal static class TableGlossary
{
    private const string Owner = "DeepTip_EpicLoot.Tabellen";
    private const string IndexKey = "epicloot.loot.table";

    /// <summary>Wortlaut für eine Sprache.</summary>
    private sealed class Lang
    {
        internal static Lang For(string locale) => Texts.Load<Lang>("table", locale);

        public string Code = "";
        public string Title = "", Short = "", Level = "", Drops = "", Mix = "", NoLoot = "";
        public string IndexTitle = "", IndexShort = "", IndexIntro = "";
    }

    internal static void Hook(Harmony harmony)
    {
        try
        {
            LootRoller.OnSetupLootTables += Rebuild;
            // Erst nach ZNetScene.Awake kennt das Spiel die Kreaturen, nach denen die Tabellen heißen.
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(TableGlossary), nameof(Rebuild)));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"EpicLoot-Tabellen: Haken nicht gesetzt: {e}");
        }
    }

    internal static void Rebuild()
    {
        try
        {
            var tables = LootRoller.LootTables
                .Select(t => (name: t.Key, table: t.Value?.FirstOrDefault(l => l is not null)))
                .Where(t => t.table is not null).OrderBy(t => t.name, StringComparer.Ordinal).ToList();

            // Jede Sprache wird gebaut, bevor die alten Seiten fallen; wirft der Bau, bleiben sie stehen.
            var built = Texts.Locales.Select(l => (locale: l, json: Build(l, tables))).ToList();
            Api.Unregister(Owner);
            foreach (var (locale, json) in built) Api.Register(Owner, json, locale);
            Plugin.Log.LogInfo($"{tables.Count} EpicLoot-Beutetabellen erklärt");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"EpicLoot-Beutetabellen nicht erklärt: {e}");
        }
    }

    /// <summary>Schlüssel einer Tabelle: ihr Name in Kleinbuchstaben, nur a–z, 0–9, „_" und „-".</summary>
    internal static string Key(string table) =>
        IndexKey + "." + new string(table.ToLowerInvariant().Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-').ToArray());

    private static string Build(string locale, List<(string name, LootTable table)> tables)
    {
        var lang = Lang.For(locale);
        // Drop-Zahlen und Anteile in den Worten der Abenteuer, Seltenheiten mit EpicLoots Namen.
        var words = AdventureGlossary.Lang.For(locale);
        var epicLoot = Texts.EpicLoot(locale);
        words.RarityNames = Rarities.All.Select(r => ShardGlossary.RarityName(epicLoot, r)).ToArray();

        var json = new StringBuilder("{\n\"$locale\": " + Json.Quote(lang.Code));
        var index = new StringBuilder(string.Format(lang.IndexIntro, tables.Count));
        foreach (var (name, table) in tables)
        {
            var title = ShardGlossary.CreatureName(name);
            // Stufen nach Level; ohne Stufen die Tabelle selbst. Drops und Loot fallen je einzeln auf die Tabelle zurück.
            var levels = table.LeveledLoot?.Where(l => l is not null).OrderBy(l => l.Level)
                .Select(l => (label: "**" + string.Format(lang.Level, l.Level) + "** ", drops: l.Drops ?? table.Drops, loot: l.Loot ?? table.Loot)).ToList();
            if (levels is not { Count: > 0 }) levels = [(label: "", drops: table.Drops, loot: table.Loot)];

            var body = string.Join("\n", levels.Select(l => l.label
                + string.Format(lang.Drops, AdventureGlossary.DropCounts(l.drops, words)) + " "
                + (Mix(l.loot, words) is { Length: > 0 } mix ? string.Format(lang.Mix, mix) : lang.NoLoot)));
            Append(json, Key(name), string.Format(lang.Title, title), string.Format(lang.Short, title), body);
            index.Append("\n- [[").Append(Key(name)).Append('|').Append(title).Append("]]");
        }
        if (tables.Count > 0) Append(json, IndexKey, lang.IndexTitle, lang.IndexShort, index.ToString());
        return json.Append("\n}").ToString();
    }

    /// <summary>
    /// Seltenheitsmischung der Beute: die Seltenheitsgewichte jedes Eintrags als Anteile, gewichtet mit
    /// seinem Gewicht; ohne Seltenheitsgewichte zählt er als nicht magisch.
    /// </summary>
    private static string Mix(LootDrop[] loot, AdventureGlossary.Lang words)
    {
        // Spalte 0 ist „nicht magisch", die weiteren folgen den Seltenheiten.
        var row = new float[Rarities.All.Length + 1];
        foreach (var d in (loot ?? []).Where(d => d is not null && !string.IsNullOrEmpty(d.Item) && d.Weight > 0))
        {
            var total = d.Rarity?.Where(r => r > 0).Sum() ?? 0;
            if (total <= 0) row[0] += d.Weight;
            for (var i = 0; total > 0 && i < d.Rarity.Length && i < Rarities.All.Length; i++)
                if (d.Rarity[i] > 0) row[i + 1] += d.Weight * d.Rarity[i] / total;
        }
        return AdventureGlossary.Chances(row, words);
    }

    private static void Append(StringBuilder json, string key, string title, string shortText, string body)
    {
        json.Append(",\n").Append(Json.Quote(key)).Append(": {\"title\": ").Append(Json.Quote(title));
        json.Append(", \"short\": ").Append(Json.Quote(shortText));
        json.Append(", \"body\": ").Append(Json.Quote(body));
        if (key != IndexKey) json.Append(", \"see\": [").Append(Json.Quote(IndexKey)).Append(']');
        json.Append('}');
    }
}
