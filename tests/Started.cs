using System;
using System.IO;
using DeepTip;
using Xunit;

// The plugin's state is static and Harmony's patches are process-wide: one start, no parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeepTipEpicLoot.Tests;

/// <summary>One start of the plugin on the sample data, as the example starts it, with its log recorded.</summary>
internal static class Started
{
    private static readonly StringWriter log = new();

    static Started()
    {
        Console.SetOut(log);
        Hosts.LoadPlugin(Hosts.SampleData);
        Hosts.StartGame();
    }

    /// <summary>What the plugin logged since the given mark (the log's length before).</summary>
    internal static string LogSince(int mark) => log.ToString().Substring(mark);

    internal static int LogMark => log.ToString().Length;

    internal static Page Page(string locale, string key)
    {
        Assert.True(Api.Pages(locale).TryGetValue(key, out var page), $"{key} missing in {locale}");
        return page;
    }
}
