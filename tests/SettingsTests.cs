/*
 * Exercises the plugin's settings from end to end: the written .cfg with its comment lines and the
 * migration of old sections, the settings a locked server sends, change requests from clients and
 * admins, and the Nodes.yml file of skill and talent numbers. Other machines are simulated by
 * pushing packages into a peer's rpc with Receive and by reading back what the code sent from that
 * rpc's Sent list. The package helpers write and read fields in one fixed order: a lock flag, a
 * pair count, then key and value strings for settings, or bare strings for nodes. Any test that
 * turns the host into a client restores it as the server in a finally block, so later tests run
 * against the host's own values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using ValheimReforged;
using Xunit;

// Settings: the .cfg and its migration, server-locked settings, admin changes, Nodes.yml.
// The other machine is played through the peers' ZRpc (Sent / Receive).
public class SettingsTests : WorldTest
{
    public SettingsTests(World world) : base(world) { }

    /// <summary>
    /// Builds a VR_Config package in the layout ReadConfig reads: the lock flag, the pair count,
    /// then each key followed by its value. Config(false) writes a false flag and a count of zero,
    /// and the tests send it as a server that does not lock.
    /// </summary>
    static ZPackage Config(bool locked, params (string Key, string Value)[] values)
    {
        var p = new ZPackage();
        p.Write(locked);
        p.Write(values.Length);
        foreach (var (k, v) in values) { p.Write(k); p.Write(v); }
        return p;
    }

    /// <summary>
    /// Writes each string in turn with no count in front, so the reader must know how many strings
    /// to take: two for a VR_SetConfig key and value, one for the text of a VR_Nodes file.
    /// </summary>
    static ZPackage Text(params string[] texts)
    {
        var p = new ZPackage();
        foreach (string t in texts) p.Write(t);
        return p;
    }

    // The last package of that method sent on the rpc, read from its start.
    static ZPackage Last(ZRpc rpc, string method)
    {
        // GetArray copies the recorded package's bytes into a new ZPackage, so reading starts at
        // the first field whatever reads were already made. Enumerable.Last throws if that method
        // was never sent, and the test then fails.
        return new ZPackage(((ZPackage)rpc.Sent.Last(s => s.Method == method).Args[0]).GetArray());
    }

    static Dictionary<string, string> ReadConfig(ZPackage p, out bool locked)
    {
        // Reads the fields in the order Config writes them. If a key repeats, the indexer keeps
        // its later value.
        locked = p.ReadBool();
        int n = p.ReadInt();
        var map = new Dictionary<string, string>();
        for (int i = 0; i < n; i++) map[p.ReadString()] = p.ReadString();
        return map;
    }

    static string SetLine(string text, string key, string value)
    {
        // (?m) lets ^ match at the start of every line, so only a line that begins with the exact
        // key followed by ": " is rewritten, up to its line break. Regex.Escape makes the dots in
        // keys such as skill.w_shock.cooldown match only literal dots. When no line matches, the
        // text comes back unchanged.
        return Regex.Replace(text, "(?m)^" + Regex.Escape(key) + @": [^\r\n]*", key + ": " + value);
    }

    // The host leaves the server it joined as a client and is the server again.
    static void BackToServer()
    {
        // Drops the server's values and resets the lock flag before calling BecomeServer; test 178
        // then expects MaxLevel to be back at the host's 50.
        Net.ClearServer();
        Net.ServerLocked = false;
        ZNet.instance.BecomeServer();
    }

    /// <summary>
    /// Takes the same lock on Logged while searching it. A line counts only if it starts with a
    /// Warning tag and contains the given text.
    /// </summary>
    static bool Warned(string text) { lock (ManualLogSource.Logged) return ManualLogSource.Logged.Any(l => l.StartsWith("[Warning") && l.Contains(text)); }

    // "Section.Key" -> (value, comment lines above it) of a .cfg file
    static Dictionary<string, (string Value, string Notes)> ReadCfg(string path)
    {
        // Walks the file line by line. A [Section] header resets the pending notes, each # line is
        // added to the notes, and a "key = value" line stores the value with the notes collected
        // so far, then clears them. Blank lines change nothing. The value is split with a count of
        // 2, so a value that contains " = " stays whole. For example, "[Party]", "## Size", "#
        // Default value: 5" and "PartyMaxSize = 5" give Party.PartyMaxSize -> ("5", "## Size\n#
        // Default value: 5\n").
        var map = new Dictionary<string, (string, string)>();
        string section = "", notes = "";
        foreach (string line in File.ReadAllLines(path))
        {
            if (line.StartsWith("[")) { section = line.Trim('[', ']'); notes = ""; }
            else if (line.StartsWith("#")) notes += line + "\n";
            else if (line.Contains(" = ")) { map[section + "." + line.Split(" = ")[0]] = (line.Split(" = ", 2)[1], notes); notes = ""; }
        }
        return map;
    }

    [Fact]
    public void TheCfgHoldsEveryEntryAndOldSectionsMoveToTheBoundEntries()
    {
        ConfigFile cfg = world.Plugin.Config;
        Touch("Transcendence", "MaxTranscendences");
        Touch("AutoStore", "StoreItemKey");
        var file = ReadCfg(cfg.ConfigFilePath);
        // Each bound entry must appear in the file with its serialized value, then with the first
        // line of its description after "## ", then with a "# Default value:" line.
        foreach (ConfigDefinition d in cfg.Keys)
        {
            ConfigEntryBase e = cfg[d];
            Assert.Equal(e.GetSerializedValue(), file[d.Section + "." + d.Key].Value);
            Assert.StartsWith("## " + e.Description.Description.Split('\n')[0], file[d.Section + "." + d.Key].Notes);
            // The comparison ignores case, so a default written in another casing than
            // Convert.ToString gives, such as a bool, still matches.
            Assert.Contains("# Default value: " + Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture) + "\n",
                file[d.Section + "." + d.Key].Notes, StringComparison.OrdinalIgnoreCase);
        }

        // a .cfg from an older version: the value sits under the old section or the old key
        File.AppendAllText(cfg.ConfigFilePath, "\n[Progression]\n\nMaxTranscendences = 7\n\n[AutoStore]\n\nStoreInventoryKey = F5\n");
        cfg.Reload();
        // MigrateOldSections is private, so it is called by reflection. If the method is renamed,
        // GetMethod returns null and Invoke throws, which fails the test.
        typeof(Plugin).GetMethod("MigrateOldSections", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(world.Plugin, null);

        Assert.Equal(7, Plugin.TranscendMax.Value);
        Assert.Equal(KeyCode.F5, Plugin.AutoStoreKey.Value);
        file = ReadCfg(cfg.ConfigFilePath);
        Assert.Equal("7", file["Transcendence.MaxTranscendences"].Value);
        Assert.Equal("F5", file["AutoStore.StoreItemKey"].Value);
        Assert.False(file.ContainsKey("Progression.MaxTranscendences"));
        Assert.False(file.ContainsKey("AutoStore.StoreInventoryKey"));
    }

    [Fact]
    public void LockedServerSendsItsSettingsToAConnectingPeerAndEveryChangeToTheReadyPeers()
    {
        // MaxLevel is set before the peer connects, so the package on connect carries a value
        // other than the default.
        Set("Progression", "MaxLevel", 60);
        ZNetPeer peer = Connect("vr5-peer", 5001, "Ann", new Vector3(5000f, 0f, 0f));
        // Checks the exact order of everything sent to the peer: PeerInfo, then the settings, then
        // the nodes, and nothing more.
        Assert.Equal(new[] { "PeerInfo", "VR_Config", "VR_Nodes" }, peer.m_rpc.Sent.Select(s => s.Method));
        var map = ReadConfig(Last(peer.m_rpc, "VR_Config"), out bool locked);
        Assert.True(locked);
        // Every key in Net.All must be in the package. Both sides are sorted, so the order of
        // sending does not matter.
        Assert.Equal(Net.All.Select(s => s.Key).OrderBy(k => k), map.Keys.OrderBy(k => k));
        Assert.Equal("60", map["Progression.MaxLevel"]);
        // VR_Nodes carries the whole Nodes.yml text as one string.
        Assert.Equal(File.ReadAllText(NodeConfig.FilePath), Last(peer.m_rpc, "VR_Nodes").ReadString());

        Set("Progression", "XpMultiplier", 2.5f);
        // A change made after the connection is pushed again. The float 2.5 travels as the
        // invariant string "2.5".
        Assert.Equal("2.5", ReadConfig(Last(peer.m_rpc, "VR_Config"), out locked)["Progression.XpMultiplier"]);

        Set(Net.LockConfiguration, false);
        // Unlocking sends a false flag with no pairs, and the nodes text is empty.
        Assert.Empty(ReadConfig(Last(peer.m_rpc, "VR_Config"), out locked));
        Assert.False(locked);
        Assert.Equal("", Last(peer.m_rpc, "VR_Nodes").ReadString());
    }

    [Fact]
    public void ClientReadsTheLockedServersValuesAndKeepsItsOwnWhenTheServerDoesNotLock()
    {
        ZNetPeer server = ZNet.instance.BecomeClient("vr5-server", 5100);
        try
        {
            // "lots" cannot be parsed as a float, so XpMultiplier keeps 1 and a warning is logged.
            // The other two values still apply.
            server.m_rpc.Receive("VR_Config", Config(true, ("Progression.MaxLevel", "70"), ("Progression.XpMultiplier", "lots"), ("Party.PartyMaxSize", "8")));
            Assert.Equal(70, Plugin.MaxLevel.Value);
            Assert.Equal(8, Plugin.PartyMaxSize.Value);
            Assert.Equal(1f, Plugin.XpMultiplier.Value);
            Assert.True(Warned("Bad synced value for Progression.XpMultiplier"));

            server.m_rpc.Receive("VR_Config", Config(false));
            // An unlocking package brings back the client's own 50 and 5, and these are also the
            // values in the file.
            Assert.Equal(50, Plugin.MaxLevel.Value);
            Assert.Equal(5, Plugin.PartyMaxSize.Value);
            var file = ReadCfg(world.Plugin.Config.ConfigFilePath);
            Assert.Equal("50", file["Progression.MaxLevel"].Value);
            Assert.Equal("5", file["Party.PartyMaxSize"].Value);
        }
        finally { BackToServer(); }
    }

    [Fact]
    public void LeavingALockedServerGivesBackTheClientsOwnSettingsAndNodes()
    {
        string path = NodeConfig.FilePath, original = File.ReadAllText(path);
        Ability shock = Abilities.Find("w_shock");
        // A second ZNet becomes the client, so the host's own ZNet is never switched. Destroying
        // that client's game object is how this test leaves the server.
        ZNet host = ZNet.instance, net = new GameObject("_NetworkManager").AddComponent<ZNet>();
        ZNet.instance = net;
        try
        {
            ZNetPeer server = net.BecomeClient("vr5-server", 5100);
            server.m_rpc.Receive("VR_Config", Config(true, ("Progression.MaxLevel", "99")));
            server.m_rpc.Receive("VR_Nodes", Text(SetLine(original, "skill.w_shock.cooldown", "55")));
            // While connected, the file shows the server's 99.
            Assert.Equal("99", ReadCfg(world.Plugin.Config.ConfigFilePath)["Progression.MaxLevel"].Value);
            UnityEngine.Object.Destroy(net.gameObject);
        }
        finally
        {
            if (net) UnityEngine.Object.Destroy(net.gameObject);
            // ZNet.instance is set back to the host whether or not the body threw.
            ZNet.instance = host;
        }
        // After leaving, MaxLevel, the w_shock cooldown and the lock flag are the client's own
        // values again.
        Assert.Equal((50, 18f, false), (Plugin.MaxLevel.Value, shock.Cooldown, Net.ServerLocked));
        Assert.Equal("50", ReadCfg(world.Plugin.Config.ConfigFilePath)["Progression.MaxLevel"].Value);
    }

    [Fact]
    public void ClientChangeOfALockedSettingIsSentToTheServerAndTheServersAnswerWins()
    {
        ZNetPeer server = ZNet.instance.BecomeClient("vr5-server", 5100);
        try
        {
            server.m_rpc.Receive("VR_Config", Config(true, ("Progression.MaxLevel", "60")));
            ConfigEntryBase maxLevel = Touch("Progression", "MaxLevel");
            // Setting a locked entry on a client sends the key and the value as text in
            // VR_SetConfig. The local value stays at the server's 60.
            maxLevel.BoxedValue = 65;

            ZPackage sent = Last(server.m_rpc, "VR_SetConfig");
            Assert.Equal("Progression.MaxLevel", sent.ReadString());
            Assert.Equal("65", sent.ReadString());
            Assert.Equal(60, Plugin.MaxLevel.Value);

            // a non-admin is answered with the server's own settings
            server.m_rpc.Receive("VR_Config", Config(true, ("Progression.MaxLevel", "60")));
            // The server's answer decides the value, so the 65 never takes effect.
            Assert.Equal(60, maxLevel.BoxedValue);
        }
        finally { BackToServer(); }
        Assert.Equal(50, Plugin.MaxLevel.Value);
    }

    [Fact]
    public void ServerAppliesAnAdminsChangeAndAnswersOthersWithItsOwnSettings()
    {
        ZNetPeer admin = Connect("vr5-admin", 5002, "Boss", new Vector3(5000f, 0f, 10f));
        ZNetPeer guest = Connect("vr5-guest", 5003, "Guest", new Vector3(5000f, 0f, 20f));
        // The admin is recognised by the first argument given to Connect, "vr5-admin".
        ZNet.instance.AdminList.Add("vr5-admin");
        Touch("Progression", "MaxLevel");
        try
        {
            // The admin's value applies on the server and is pushed to the other ready peer, the
            // guest.
            admin.m_rpc.Receive("VR_SetConfig", Text("Progression.MaxLevel", "58"));
            Assert.Equal(58, Plugin.MaxLevel.Value);
            Assert.Equal("58", ReadConfig(Last(guest.m_rpc, "VR_Config"), out _)["Progression.MaxLevel"]);

            // A value that cannot be parsed leaves 58 and logs a warning.
            admin.m_rpc.Receive("VR_SetConfig", Text("Progression.MaxLevel", "lots"));
            Assert.Equal(58, Plugin.MaxLevel.Value);
            Assert.True(Warned("Bad value for Progression.MaxLevel"));

            // Clearing the guest's Sent list lets Last see only the answer to this request.
            guest.m_rpc.Sent.Clear();
            // A non-admin's request changes nothing, and the guest gets the server's current
            // settings back.
            guest.m_rpc.Receive("VR_SetConfig", Text("Progression.MaxLevel", "40"));
            Assert.Equal(58, Plugin.MaxLevel.Value);
            Assert.Equal("58", ReadConfig(Last(guest.m_rpc, "VR_Config"), out _)["Progression.MaxLevel"]);

            // the settings and nodes a client sends as if it were the server change nothing
            guest.m_rpc.Receive("VR_Config", Config(true, ("Progression.MaxLevel", "40")));
            guest.m_rpc.Receive("VR_Nodes", Text(SetLine(File.ReadAllText(NodeConfig.FilePath), "skill.w_shock.cooldown", "55")));
            Assert.Equal((58, 18f), (Plugin.MaxLevel.Value, Abilities.Find("w_shock").Cooldown));
        }
        finally
        {
            ZNet.instance.AdminList.Remove("vr5-admin");
        }
    }

    [Fact]
    public void EditedNodesFileChangesTheGameWithinTheCheckPeriodAndReachesThePeers()
    {
        string path = NodeConfig.FilePath, original = File.ReadAllText(path);
        Ability shock = Abilities.Find("w_shock");
        TNode keystone = Talents.All.First(n => n.Id == "t0_s11");
        ZNetPeer peer = Connect("vr5-nodes", 5004, "Cid", new Vector3(5000f, 0f, 30f));
        try
        {
            // Collects every "key: value" line that is not a comment. ToDictionary throws on a
            // duplicate key and float.Parse throws on a value that is not a number, so these also
            // fail the test.
            var values = original.Split('\n').Where(l => l.Contains(": ") && !l.StartsWith("#"))
                .ToDictionary(l => l.Split(": ")[0], l => float.Parse(l.Split(": ")[1], CultureInfo.InvariantCulture));
            foreach (Ability a in Abilities.All)
            {
                Assert.Equal(a.MaxRank, values["skill." + a.Id + ".maxRank"]);
                // Active abilities are checked by cooldown, passive ones by per-rank value, each
                // to 4 decimals.
                Assert.Equal(a.Active ? a.Cooldown : a.PerRank, values["skill." + a.Id + (a.Active ? ".cooldown" : ".value")], 4);
            }
            foreach (TNode n in Talents.All.Where(n => !n.IsOrigin))
                Assert.Equal(n.Cost, values["talent." + n.Id + ".cost"]);

            // The edits: cooldown 7, a power of "strong" that cannot be parsed, so Power stays 1,
            // cost 5, and perk 90 for Rhythm.
            string text = SetLine(original, "skill.w_shock.cooldown", "7");
            text = SetLine(text, "skill.w_shock.power", "strong");
            text = SetLine(text, "talent.t0_s11.cost", "5");
            File.WriteAllText(path, SetLine(text, "talent.t0_s11.perk", "90"));
            // The edited file must take effect within 2.5 s of frames.
            FrameLoop.Run(2.5f);

            Assert.Equal(7f, shock.Cooldown);
            Assert.Equal(1f, shock.Power);
            Assert.Equal(5, keystone.Cost);
            Assert.Equal(90f, Talents.PerkValue(TalentPerk.Rhythm));
            // The new text is also sent on to the connected peer.
            Assert.Contains("skill.w_shock.cooldown: 7", Last(peer.m_rpc, "VR_Nodes").ReadString());
        }
        finally
        {
            // Writes the original text back and waits one more period, so the cooldown returns to
            // 18.
            File.WriteAllText(path, original);
            FrameLoop.Run(2.5f);
        }
        Assert.Equal(18f, shock.Cooldown);
    }

    [Fact]
    public void LockedServersNodesOverrideTheClientsUntilItConnectsElsewhere()
    {
        string path = NodeConfig.FilePath, original = File.ReadAllText(path);
        Ability shock = Abilities.Find("w_shock");
        ZNetPeer server = ZNet.instance.BecomeClient("vr5-server", 5100);
        try
        {
            server.m_rpc.Receive("VR_Config", Config(true, ("Progression.MaxLevel", "70")));
            server.m_rpc.Receive("VR_Nodes", Text(SetLine(original, "skill.w_shock.cooldown", "9")));
            // The server's nodes override the client's file.
            Assert.Equal(9f, shock.Cooldown);

            File.WriteAllText(path, SetLine(original, "skill.w_shock.cooldown", "7"));
            FrameLoop.Run(2.5f);
            // While connected to the locked server, an edit to the local file does not replace the
            // server's 9.
            Assert.Equal(9f, shock.Cooldown);

            // Connecting to another server drops both the first server's nodes and its settings: 7
            // comes from the local file and MaxLevel is back at 50.
            ZNet.instance.BecomeClient("vr5-other", 5200);
            Assert.Equal(7f, shock.Cooldown);
            Assert.Equal(50, Plugin.MaxLevel.Value);
        }
        finally
        {
            // Both server states are cleared here, because this test received nodes as well as
            // settings.
            Net.ClearServer();
            NodeConfig.ClearServer();
            Net.ServerLocked = false;
            ZNet.instance.BecomeServer();
            File.WriteAllText(path, original);
            FrameLoop.Run(2.5f);
        }
        Assert.Equal(18f, shock.Cooldown);
    }
}
