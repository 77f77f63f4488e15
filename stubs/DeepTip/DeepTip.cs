// Stand-in for DeepTip, the tooltip mod whose glossary this plugin registers into: pages per owner and
// locale, values computed per request, and JSON helpers handing the work to System.Text.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DeepTip
{
    /// <summary>The host plugin; DeepTip's own members are not used by plugins.</summary>
    public static class Plugin { }

    public sealed class Page
    {
        public string Owner = "", Key = "", Title = "", Short = "", Body = "";
        public List<string> Aliases = new(), See = new();
    }

    public static class Api
    {
        // Locale → key → page.
        private static readonly Dictionary<string, Dictionary<string, Page>> pages = new();
        private static readonly Dictionary<string, Func<string>> values = new();

        /// <summary>The locale of the value request being answered.</summary>
        public static string Locale { get; private set; } = "en";

        public static void Register(string owner, string json, string locale)
        {
            var parsed = Json.Parse(json);
            if (!pages.TryGetValue(locale, out var byKey)) pages[locale] = byKey = new Dictionary<string, Page>();
            foreach (var (key, value) in parsed)
            {
                if (key.StartsWith('$') || value is not Dictionary<string, object> page) continue;
                byKey[key] = new Page
                {
                    Owner = owner, Key = key,
                    Title = page.GetValueOrDefault("title") as string ?? "",
                    Short = page.GetValueOrDefault("short") as string ?? "",
                    Body = page.GetValueOrDefault("body") as string ?? "",
                    Aliases = Strings(page.GetValueOrDefault("aliases")),
                    See = Strings(page.GetValueOrDefault("see")),
                };
            }
        }

        private static List<string> Strings(object list) => (list as List<object>)?.OfType<string>().ToList() ?? new List<string>();

        public static void Unregister(string owner)
        {
            foreach (var byKey in pages.Values)
                foreach (var key in byKey.Where(p => p.Value.Owner == owner).Select(p => p.Key).ToList()) byKey.Remove(key);
        }

        public static bool Has(string key) => pages.Values.Any(p => p.ContainsKey(key));

        public static void SetValue(string name, Func<string> provider) => values[name] = provider;

        /// <summary>Read-back: the pages of a locale, by key.</summary>
        public static IReadOnlyDictionary<string, Page> Pages(string locale) =>
            pages.TryGetValue(locale, out var byKey) ? byKey : new Dictionary<string, Page>();

        public static IEnumerable<string> Locales => pages.Keys;

        public static IEnumerable<string> ValueNames => values.Keys;

        /// <summary>Read-back: a value as a request in the given locale gets it.</summary>
        public static string Value(string name, string locale)
        {
            Locale = locale;
            return values.TryGetValue(name, out var provider) ? provider() : null;
        }
    }

    public static class Json
    {
        public static string Quote(string text) => JsonSerializer.Serialize(text ?? "");

        /// <summary>Objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, numbers double.</summary>
        public static Dictionary<string, object> Parse(string json)
        {
            using var document = JsonDocument.Parse(json);
            return Value(document.RootElement) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static object Value(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => Value(p.Value)),
            JsonValueKind.Array => e.EnumerateArray().Select(Value).ToList(),
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }
}
