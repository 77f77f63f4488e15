// Stand-in for Valheim, the game: its biomes, items, creatures, object database, scene and localization,
// with content read from a data folder (stubs/data/valheim/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    /// <summary>
    /// In this stub GetTooltip ignores qualityLevel and crafting and returns only the localized
    /// name and description, while the game's tooltip also lists the item's stats, such as weight
    /// and durability.
    /// </summary>
    public class ItemData
    {
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
        }

        // The item's tooltip: its localized name and description.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting) =>
            Localization.instance.Localize(item.m_shared.m_name + "\n" + item.m_shared.m_description);
    }
}

/// <summary>Stand-in only: the game's content, read from a data folder before the game starts.</summary>
public static class GameData
{
    internal static Dictionary<string, JsonElement> Items = new();
    internal static Dictionary<string, string> Creatures = new();

    public static void Load(string folder)
    {
        var dir = Path.Combine(folder, "valheim");
        var settings = new LocalizationSettings();
        settings.Localizations.Add(new TextAsset(File.ReadAllText(Path.Combine(dir, "localization.csv"))));
        Resources.Add("LocalizationSettings", settings);
        Items = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(Path.Combine(dir, "items.json")));
        Creatures = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dir, "creatures.json")));
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var (prefab, data) in GameData.Items)
        {
            var go = new GameObject(prefab);
            var item = go.AddComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = go;
            item.m_shared.m_name = Text(data, "name");
            item.m_shared.m_description = Text(data, "description");
            if (data.TryGetProperty("customData", out var custom))
                foreach (var pair in custom.EnumerateObject()) item.m_customData[pair.Name] = pair.Value.GetString();
            m_items.Add(go);
        }
    }

    private static string Text(JsonElement data, string name) => data.TryGetProperty(name, out var v) ? v.GetString() : "";

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var (prefab, token) in GameData.Creatures)
        {
            var go = new GameObject(prefab);
            go.AddComponent<Character>().m_name = token;
            m_prefabs.Add(go);
        }
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class LocalizationSettings : ScriptableObject
{
    public List<TextAsset> Localizations = new();
}

public class Localization
{
    public static Localization instance;

    private readonly List<string[]> rows = new();
    private string[] header = Array.Empty<string>();
    private string language = "English";
    private Dictionary<string, string> words = new();

    /// <summary>Creates the game's localization in English from the language table.</summary>
    public static void Initialize()
    {
        instance = new Localization();
        foreach (var table in Resources.Load<LocalizationSettings>("LocalizationSettings")?.Localizations ?? new())
            instance.Read(table.text);
        instance.SetLanguage("English");
    }

    private void Read(string csv)
    {
        var lines = Csv(csv).ToList();
        if (lines.Count == 0) return;
        header = lines[0].Select(h => h.Trim()).ToArray();
        rows.AddRange(lines.Skip(1));
    }

    // Cells may be quoted; "" inside quotes is one quote.
    private static IEnumerable<string[]> Csv(string text)
    {
        var row = new List<string>();
        var cell = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"' && quoted && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n' && !quoted)
            {
                row.Add(cell.ToString().TrimEnd('\r')); cell.Clear();
                yield return row.ToArray();
                row.Clear();
            }
            else cell.Append(c);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); yield return row.ToArray(); }
    }

    public string GetSelectedLanguage() => language;

    public void SetLanguage(string language)
    {
        this.language = language;
        var column = Array.IndexOf(header, language);
        var english = Array.IndexOf(header, "English");
        words = new Dictionary<string, string>();
        foreach (var row in rows.Where(r => r.Length > 0 && r[0].Length > 0))
        {
            var text = column >= 0 && column < row.Length && row[column].Length > 0 ? row[column]
                : english >= 0 && english < row.Length ? row[english] : "";
            words[row[0]] = text;
        }
    }

    // Each $token is replaced by its word; an unknown one reads [token].
    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)",
            m => words.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");
}
