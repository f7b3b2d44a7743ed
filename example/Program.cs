using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimReforged;

// The host's part: BepInEx loads the plugin, the game starts a world with a local player, and
// Unity's frame loop runs for a few seconds of game time. The plugin's log goes to the console.
Paths.SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
Chainloader.LoadPlugin<Plugin>();
Game.StartWorld();
FrameLoop.Run(5f);
System.Console.WriteLine($"Ran {Time.frameCount} frames, {FrameLoop.Exceptions.Count} exceptions; config: {Paths.ConfigPath}");
