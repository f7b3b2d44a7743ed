using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimReforged;
using Xunit;

// The plugin is loaded once per run, as BepInEx loads it once: Harmony patches are process-wide.
public sealed class World
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "vr-tests-" + Guid.NewGuid().ToString("N"));
    public readonly Plugin Plugin;
    public readonly Player Player;

    public World()
    {
        Paths.SetRoot(Root);
        Plugin = Chainloader.LoadPlugin<Plugin>();
        Player = Game.StartWorld();
        FrameLoop.Step(5);
    }
}

[CollectionDefinition("world")]
public class WorldCollection : ICollectionFixture<World> { }
