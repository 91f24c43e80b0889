using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in in the host loop on the sample world, edited in memory where a test
/// needs another world, with a fresh BepInEx folder (and a .cfg when given).</summary>
static class Play
{
    public static readonly string Root = FindRoot();
    static string FindRoot()
    {
        var d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs", "world.json"))) d = Path.GetDirectoryName(d);
        return d;
    }

    public static JObject World() => JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "world.json")));

    public static Host Start(JObject world = null, string cfg = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "unlocktree-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        if (cfg != null) File.WriteAllText(Path.Combine(dir, "config", "ixravex.unlocktree.cfg"), cfg);
        return new Host(dir, world ?? World(), typeof(UnlockTree.Plugin).Assembly);
    }

    /// <summary>Started, with the window opened by F7.</summary>
    public static Host Open(JObject world = null, string cfg = null)
    {
        var h = Start(world, cfg);
        h.Press(KeyCode.F7);
        return h;
    }

    public static string Log => string.Join("\n", BepInEx.Logging.ManualLogSource.Lines);
    public const string Dev = "[Dev]\nDevMode = true\n";
}
