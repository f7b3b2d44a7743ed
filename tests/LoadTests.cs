/*
 * Loads the plugin once and checks what it leaves behind. The config file must hold every expected
 * section, the default level cap, and exactly one server-synced marker per entry of Net.All. The
 * frame loop must also have logged no exceptions.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ValheimReforged;
using Xunit;

public class LoadTests : WorldTest
{
    public LoadTests(World world) : base(world) { }

    [Fact]
    public void LoadingWritesTheConfigAndAppliesEveryPatch()
    {
        string cfg = File.ReadAllText(Path.Combine(world.Root, "config", "com.peltalia.valheimreforged.cfg"));
        foreach (string section in new[] { "[Server]", "[Progression]", "[Keys]", "[Party]", "[Mail]", "[Chests]", "[Companions]" })
            Assert.Contains(section, cfg);
        Assert.Contains("MaxLevel = 50", cfg);
        Assert.Contains("[synced from the server]", cfg);
        Assert.Equal(Net.All.Count, cfg.Split('\n').Count(l => l.Contains("[synced from the server]")));

        var patchClasses = typeof(Plugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToHashSet();
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Finalizers).Concat(i.Transpilers))
            .Where(p => p.owner == "com.peltalia.valheimreforged")
            .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        // This set difference names any class with a Harmony patch attribute for which no prefix,
        // postfix, finalizer or transpiler is applied under the plugin's owner id.
        Assert.Empty(patchClasses.Except(applied).Select(t => t.Name));
        Assert.Empty(UnityEngine.FrameLoop.Exceptions);
    }
}
