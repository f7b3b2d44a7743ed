/*
 * Keeps, per sector, the in-game day of the last dungeon reset and, on the server, resets sectors
 * whose record is old enough. Tick runs at most every 30 seconds and loads the record on its first
 * pass. It groups every known ZDO above InteriorY by sector, skips sectors near a player and
 * passes the rest to Reset. Reset refills auto-spawned containers, frees spawners whose spawn is
 * gone and deletes loose items. The record is written back to a text file whenever Tick changes
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    // Periodically resets chests, spawners and loose items in each dungeon sector (objects above the
    // interior height), once every DungeonResetDays in-game days. Runs on the server only.
    internal static class DungeonReset
    {
        /// <summary>
        /// ZDO positions and player positions are both compared against this height, so one cut-off
        /// decides what gets reset and who blocks a reset.
        /// </summary>
        private const float InteriorY = 3000f;
        private static bool loaded;
        /// <summary>
        /// Realtime of the next allowed Tick pass. Starting at 0 lets the first call run.
        /// </summary>
        private static float next;

        // The last reset day of each sector is kept in a file so it survives a restart.
        private static string FilePath
            => Path.Combine(BepInEx.Paths.ConfigPath, Path.Combine("ValheimReforged", "dungeon_reset.txt"));

        /// <summary>
        /// Each line has the form "x,y,day". Malformed lines are skipped, and a later line for the
        /// same sector overwrites an earlier one. loaded is set first, so a failed read is not
        /// retried.
        /// </summary>
        private static void Load()
        {
            loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] p = line.Split(',');
                    int x, y, d;
                    if (p.Length == 3 && int.TryParse(p[0], out x) && int.TryParse(p[1], out y) && int.TryParse(p[2], out d))
                        lastReset[new Vector2i(x, y)] = d;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("DungeonReset load: " + e.Message); }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // One entry per line, written without a byte-order mark, in the format Load
                // parses.
                File.WriteAllText(FilePath, string.Join("\n", lastReset.Select(
                    p => p.Key.x + "," + p.Key.y + "," + p.Value).ToArray()), new System.Text.UTF8Encoding(false));
            }
            catch (Exception e) { Plugin.Log.LogWarning("DungeonReset save: " + e.Message); }
        }

        public static void Tick()
        {
            if (!Plugin.DungeonResetEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // ZDOMan and EnvMan are not up for a while after a restart, so nothing is done until both are.
            if (ZDOMan.instance == null || EnvMan.instance == null) return;
            if (Time.realtimeSinceStartup < next) return;
            next = Time.realtimeSinceStartup + 30f;
            if (!loaded) Load();

            int day = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            // Zones around a player inside a dungeon are left alone.
            var busy = new HashSet<Vector2i>();
            // A player above InteriorY blocks their own zone and its eight neighbours. For
            // example, zone (5,7) blocks x 4 to 6 and y 6 to 8.
            System.Action<Vector3> mark = pos =>
            {
                if (pos.y < InteriorY) return;
                Vector2s c = ZoneSystem.GetZone(pos);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        busy.Add(new Vector2i(c.x + dx, c.y + dz));
            };
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) mark(peer.m_refPos);
            if (Player.m_localPlayer != null) mark(Player.m_localPlayer.transform.position);
            // If the private object table cannot be read, the pass ends with the 30-second timer
            // already advanced.
            var byId = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>();
            if (byId == null) return;
            var sectors = new Dictionary<Vector2i, List<ZDO>>();
            foreach (ZDO zdo in byId.Values)
            {
                if (zdo == null) continue;
                if (zdo.GetPosition().y < InteriorY) continue;
                Vector2s s = zdo.GetSector();
                var key = new Vector2i(s.x, s.y);
                List<ZDO> list;
                if (!sectors.TryGetValue(key, out list)) sectors[key] = list = new List<ZDO>();
                list.Add(zdo);
            }
            bool changed = false;
            foreach (var kv in sectors)
            {
                int last;
                // A sector seen for the first time is only recorded, not reset. With
                // DungeonResetDays 3 and first sight on day 10, it is skipped on day 12 and reset
                // on day 13, or on a later pass once nobody is near. Values below 1 count as 1.
                if (!lastReset.TryGetValue(kv.Key, out last)) { lastReset[kv.Key] = day; changed = true; continue; }
                if (day - last < Mathf.Max(1, Plugin.DungeonResetDays.Value)) continue;
                // Skip it while someone is there; it is tried again on a later pass.
                if (busy.Contains(kv.Key)) continue;
                Reset(kv.Key, kv.Value);
                lastReset[kv.Key] = day;
                changed = true;
            }
            if (changed) Save();
        }

        private static void Reset(Vector2i sector, List<ZDO> zdos)
        {
            int chests = 0, spawners = 0, dropped = 0;
            long me = ZDOMan.GetSessionID();
            // An empty inventory, used for containers without default items.
            byte[] empty;
            var pkg = new ZPackage();
            // Saving a 1x1 inventory gives the byte form of an empty inventory.
            new Inventory("", null, 1, 1).Save(pkg);
            empty = pkg.GetArray();

            // Each ZDO is handled in its own try, so one failure is logged and the rest of the
            // sector still resets.
            foreach (ZDO z in zdos.ToList())
            {
                try
                {
                    // Auto-spawned only: player builds and chests reference a "creator".
                    if (z.GetLong("creator", 0) != 0) continue;

                    if (z.GetByteArray("items", null) != null)
                    {
                        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                        var container = prefab != null ? prefab.GetComponent<Container>() : null;
                        byte[] fresh = empty;
                        if (container != null && container.m_defaultItems != null)
                        {
                            var inv = new Inventory(container.m_name, null, container.m_width, container.m_height);
                            // Contents are rebuilt from the prefab's default drop list. Containers
                            // without one get the empty inventory instead.
                            foreach (ItemDrop.ItemData o in container.m_defaultItems.GetDropListItems()) inv.AddItem(o);
                            var itemsPkg = new ZPackage(); inv.Save(itemsPkg); fresh = itemsPkg.GetArray();
                        }
                        // Take ownership while writing, then release it.
                        z.SetOwner(me);
                        z.Set("items", fresh);
                        z.Set("addedDefaultItems", true);
                        z.SetOwner(0L);
                        chests++;
                    }
                    else
                    {
                        var t = z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
                        // Any ZDO with a Spawned link counts as a spawner and never reaches the
                        // loose-item branch, whether or not it was reset.
                        if (t != ZDOID.None)
                        {
                            if (ZDOMan.instance.GetZDO(t) == null)
                            {
                                // Its spawned object is gone, so clear the link and let the spawner run again.
                                z.SetOwner(me);
                                z.SetConnection(ZDOExtraData.ConnectionType.Spawned, ZDOID.None);
                                z.Set("alive_time", 0L);
                                spawners++;
                            }
                            continue;
                        }
                        // A loose item: carcass drops and anything else sitting on the ground.
                        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                        // Only item drops that are not building pieces are destroyed.
                        if (prefab != null && prefab.GetComponent<ItemDrop>() != null
                            && prefab.GetComponent<Piece>() == null)
                        {
                            z.SetOwner(me);
                            ZDOMan.instance.DestroyZDO(z);
                            dropped++;
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("DungeonReset: " + e.Message); }
            }
            Plugin.Log.LogInfo("Dungeon reset in zone " + sector.x + "," + sector.y + ": "
                + chests + " chests, " + spawners + " spawners, " + dropped + " dropped items");
        }

        /// <summary>
        /// Maps each sector to the in-game day it was last reset or first seen. Load, Save and Tick
        /// share it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Vector2i, int> lastReset = new System.Collections.Generic.Dictionary<Vector2i, int>();
    }
}
