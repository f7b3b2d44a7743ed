/*
 * Keeps one list of saved icon pins shared by every player in a world. On the server, Ensure loads
 * a per-world file into store. Server applies pinadd, pinremove and pinupdate requests, hands out
 * ids from nextId and rebroadcasts the change. ServerTick writes the file at most every 30
 * seconds, and only when something changed. On each client, Tick polls the minimap pin list every
 * 3 seconds, uploads unlinked pins and sends removals and edits, while Client applies packets from
 * the server. byId, idOf and snapshot tie local pins to server ids and must always change
 * together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace ValheimReforged
{
    // Shared map pins: saved icon pins are handed to the server, which stores them per world and passes new, updated
    // and removed pins on to everyone, so the whole group sees the same pins.
    //
    // It rides on MapShare's traffic: each client owns the pins in its own Minimap.m_pins list, and the server keeps
    // one stored pin per shared pin.
    public static class MapPins
    {
        /// <summary>
        /// Server-side record of one shared pin, and also the unpacked form of every incoming pin
        /// packet; Type holds the minimap pin type as an int.
        /// </summary>
        private sealed class SharedPin
        {
            /// <summary>
            /// Assigned by the server from nextId; a pinadd request carries no id, so it stays 0
            /// until the server sets it.
            /// </summary>
            public long Id;
            /// <summary>
            /// Taken from the owner argument of Server and passed to Minimap.AddPin on clients as
            /// the pin's owner value.
            /// </summary>
            public long Owner;
            public int Type;
            public Vector3 Pos;
            public string Name = "";
            public bool Checked;
        }

        /// <summary>
        /// Server pins keyed by Id; holds the contents of one world's file and is replaced whenever
        /// Ensure sees a different path.
        /// </summary>
        private static readonly Dictionary<long, SharedPin> store = new Dictionary<long, SharedPin>();
        /// <summary>
        /// Next id to hand out; it is saved with the file, so ids keep counting up across restarts.
        /// </summary>
        private static long nextId = 1;
        /// <summary>
        /// loaded marks that store matches loadedPath; dirty marks changes that Save has not
        /// written yet.
        /// </summary>
        private static bool loaded, dirty;
        /// <summary>
        /// Earliest realtimeSinceStartup at which ServerTick may save again.
        /// </summary>
        private static float nextSave;
        private static string loadedPath;

        // client state
        private static readonly Dictionary<long, Minimap.PinData> byId = new Dictionary<long, Minimap.PinData>();
        /// <summary>
        /// Reverse of byId; its keys are exactly the local pins Tick treats as shared, so a key
        /// missing from the minimap list means the player deleted that pin.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, long> idOf = new Dictionary<Minimap.PinData, long>();
        /// <summary>
        /// Last sent or received type|name|checked string per linked pin; Tick compares against it
        /// to spot renames and checkmark changes.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, string> snapshot = new Dictionary<Minimap.PinData, string>();
        /// <summary>
        /// Pins sent as pinadd and not yet answered with an id, so Tick does not upload them again
        /// every 3 seconds.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> uploading = new HashSet<Minimap.PinData>();
        private static float nextTick;

        // ---------- server-side store ----------

        private static string StorePath()
        {
            // Without a ZNet instance the name falls back to "world", and invalid filename
            // characters become '_' so any world name gives a usable file name.
            string w = ZNet.instance ? ZNet.instance.GetWorldName() : "world";
            foreach (var c in Path.GetInvalidFileNameChars()) w = w.Replace(c, '_');
            string dir = Path.Combine(Paths.BepInExRootPath, "ValheimReforgedData");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "pins_" + w + ".dat");
        }

        /// <summary>
        /// Loads the store for the current world once and reloads only when the world path changes;
        /// every server entry point calls it first.
        /// </summary>
        private static void Ensure()
        {
            string path = StorePath();
            if (loaded && loadedPath == path) return;
            loaded = true; loadedPath = path;
            // Reset before reading, so a missing or unreadable file leaves an empty store that
            // starts at id 1.
            store.Clear(); nextId = 1; dirty = false;
            try
            {
                // A new world simply starts with no pins.
                if (!File.Exists(path)) return;
                // File layout: nextId, pin count, then each pin in WritePin order.
                var z = new ZPackage(File.ReadAllBytes(path));
                nextId = z.ReadLong();
                int n = z.ReadInt();
                for (int i = 0; i < n; i++) { var p = ReadPin(z); store[p.Id] = p; }
                Plugin.Log.LogInfo("Map pins: " + store.Count + " loaded from " + path);
            }
            catch (Exception ex)
            {
                // Pins read before the failure stay in store, and the raw file is copied aside
                // before a later Save overwrites it.
                Plugin.Log.LogWarning("Map pins: could not read " + path + ": " + ex.Message + "; kept as " + path + ".bad");
                File.Copy(path, path + ".bad", true);
            }
        }

        /// <summary>
        /// The data is written completely to a .tmp file first, so the previous file is replaced
        /// only once the new one is whole.
        /// </summary>
        private static void Save()
        {
            try
            {
                var z = new ZPackage();
                z.Write(nextId);
                z.Write(store.Count);
                foreach (var p in store.Values) WritePin(z, p);
                string path = StorePath(), tmp = path + ".tmp";
                File.WriteAllBytes(tmp, z.GetArray());
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                // Cleared only on success, so after a failure ServerTick tries again in its next
                // window.
                dirty = false;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Map pins: could not save: " + ex.Message); }
        }

        /// <summary>
        /// Field order must match ReadPin exactly, because the file and every pin packet both use
        /// it.
        /// </summary>
        private static void WritePin(ZPackage z, SharedPin p)
        {
            z.Write(p.Id); z.Write(p.Owner); z.Write(p.Type); z.Write(p.Pos);
            z.Write(p.Name ?? ""); z.Write(p.Checked);
        }

        private static SharedPin ReadPin(ZPackage z)
        {
            return new SharedPin { Id = z.ReadLong(), Owner = z.ReadLong(), Type = z.ReadInt(),
                Pos = z.ReadVector3(), Name = z.ReadString(), Checked = z.ReadBool() };
        }

        /// <summary>
        /// Builds an op-prefixed single-pin packet, the form Client reads for pinadd and pinupdate.
        /// </summary>
        private static ZPackage PinMsg(string op, SharedPin p)
        {
            var z = new ZPackage();
            z.Write(op);
            WritePin(z, p);
            return z;
        }

        // send a pin packet to every connected player except the sender, and to the host's own list when toHost is set
        private static void Broadcast(ZPackage pkg, ZRpc except, bool toHost)
        {
            try
            {
                // Peers that are not ready yet are skipped; they can get the full list later
                // through the SendAll that follows a hello.
                foreach (var peer in ZNet.instance.GetPeers())
                    if (peer != null && peer.IsReady() && peer.m_rpc != except) peer.m_rpc.Invoke(MapShare.Rpc, pkg);
                // LocalReply feeds the host's own pin list, and it is skipped when there is no
                // local player.
                if (Player.m_localPlayer && toHost) MapShare.LocalReply(pkg);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Map pins broadcast: " + ex.Message); }
        }

        // ---------- server side: called from MapShare.Server ----------

        public static void SendAll(Action<ZPackage> reply)
        {
            // The whole store goes out in one "pins" packet, which Client applies pin by pin.
            Ensure();
            var z = new ZPackage();
            z.Write("pins");
            z.Write(store.Count);
            foreach (var p in store.Values) WritePin(z, p);
            reply(z);
        }

        /// <summary>
        /// from is null when the host calls itself through ToServer, which is why each broadcast
        /// sets toHost to from != null.
        /// </summary>
        public static void Server(string op, ZPackage z, ZRpc from, long owner, Action<ZPackage> reply)
        {
            Ensure();
            switch (op)
            {
                case "pinadd":
                    {
                        // No id is read from the request; the server assigns it below, and Clip
                        // cuts names to 60 characters.
                        var p = new SharedPin { Owner = owner, Type = z.ReadInt(), Pos = z.ReadVector3(),
                            Name = Clip(z.ReadString()), Checked = z.ReadBool() };
                        // someone re-placing the same spot: hand back the pin that is already shared
                        var dup = System.Linq.Enumerable.FirstOrDefault(store.Values,
                            s => s.Type == p.Type && Vector3.Distance(s.Pos, p.Pos) < 1f);
                        // A pin of the same type closer than 1 unit counts as the same pin, so
                        // only the requester gets the stored one back, and its ApplyPin then links
                        // its local pin to that id.
                        if (dup != null) { reply(PinMsg("pinadd", dup)); return; }
                        p.Id = nextId++;
                        store[p.Id] = p;
                        dirty = true;
                        // except is null, so the sender gets this broadcast as well as the reply
                        // below; ApplyPin ignores whichever copy arrives second because the id is
                        // already in byId.
                        Broadcast(PinMsg("pinadd", p), null, from != null);
                        reply(PinMsg("pinadd", p));
                        break;
                    }
                case "pinremove":
                    {
                        long id = z.ReadLong();
                        // Unknown or already removed ids are ignored and nothing is broadcast.
                        if (!store.Remove(id)) break;
                        dirty = true;
                        var o = new ZPackage();
                        o.Write("pinremove");
                        o.Write(id);
                        // The sender is skipped because it already removed the pin itself.
                        Broadcast(o, from, from != null);
                        break;
                    }
                case "pinupdate":
                    {
                        long id = z.ReadLong();
                        if (!store.TryGetValue(id, out var p)) break;
                        p.Name = Clip(z.ReadString());
                        p.Checked = z.ReadBool();
                        dirty = true;
                        // The sender already shows the new name and checkmark, so only the others
                        // are told.
                        Broadcast(PinMsg("pinupdate", p), from, from != null);
                        break;
                    }
            }
        }

        /// <summary>
        /// Null becomes empty, and a 75-character name keeps its first 60 characters.
        /// </summary>
        private static string Clip(string s)
        {
            s = s ?? "";
            return s.Length > 60 ? s.Substring(0, 60) : s;
        }

        /// <summary>
        /// Called from MapShare.Tick on the server.
        /// </summary>
        public static void ServerTick()
        {
            if (loaded && dirty && Time.realtimeSinceStartup > nextSave)
            {
                nextSave = Time.realtimeSinceStartup + 30f;
                Save();
            }
        }

        // ---------- client side ----------

        public static void Reset()
        {
            // Drops every link between local pins and server ids, and zeroing nextTick makes the
            // next Tick run at once.
            byId.Clear(); idOf.Clear(); snapshot.Clear(); uploading.Clear();
            nextTick = 0f;
        }

        private static List<Minimap.PinData> LocalPins()
        {
            // m_pins is read by reflection and the minimap's own list is returned, so pins the
            // game adds or removes show up on the next Tick.
            return Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>() ?? new List<Minimap.PinData>();
        }

        // the shareable kinds: saved pins of one of the icon types
        private static bool Shareable(Minimap.PinData p)
        {
            // The test uses the enum name, so any PinType whose name begins with "Icon" counts.
            return p != null && p.m_save && p.m_type.ToString().StartsWith("Icon", StringComparison.Ordinal);
        }

        /// <summary>
        /// Position is left out, so only changes to type, name or checkmark are sent as updates.
        /// </summary>
        private static string Snap(Minimap.PinData p)
        {
            return ((int)p.m_type) + "|" + p.m_name + "|" + p.m_checked;
        }

        /// <summary>
        /// Keeps byId, idOf and snapshot in step and ends the pin's pending upload.
        /// </summary>
        private static void Link(long id, Minimap.PinData pin)
        {
            byId[id] = pin;
            idOf[pin] = id;
            snapshot[pin] = Snap(pin);
            uploading.Remove(pin);
        }

        private static void ApplyPin(SharedPin sp)
        {
            // Ids that are already linked are skipped, which absorbs duplicate pinadd copies and
            // repeated full lists.
            if (!Minimap.instance || byId.ContainsKey(sp.Id)) return;
            // a pin we uploaded ourselves comes back with its id; claim the local pin we already have
            var mine = System.Linq.Enumerable.FirstOrDefault(LocalPins(),
                p => Shareable(p) && !idOf.ContainsKey(p) && (int)p.m_type == sp.Type && Vector3.Distance(p.m_pos, sp.Pos) < 1f);
            // Same test as the server's duplicate check (same type, under 1 unit apart, not yet
            // linked), so the echo of our own upload links the existing pin instead of adding a
            // second one.
            if (mine != null) { Link(sp.Id, mine); return; }
            // Otherwise a new saved pin is created locally with the shared name, checkmark and
            // owner value.
            var pin = Minimap.instance.AddPin(sp.Pos, (Minimap.PinType)sp.Type, sp.Name, true, sp.Checked, sp.Owner, default(PlatformUserID));
            if (pin != null) Link(sp.Id, pin);
        }

        // a pin packet arriving from the server (op already read off the front)
        public static void Client(string op, ZPackage z)
        {
            // Packets are dropped while no minimap exists.
            if (!Minimap.instance) return;
            switch (op)
            {
                case "pins":
                    {
                        // Reply of SendAll: a count followed by that many pins in WritePin order.
                        int n = z.ReadInt();
                        for (int i = 0; i < n; i++) ApplyPin(ReadPin(z));
                        break;
                    }
                case "pinadd":
                    ApplyPin(ReadPin(z));
                    break;
                case "pinremove":
                    {
                        long id = z.ReadLong();
                        if (!byId.TryGetValue(id, out var pin)) break;
                        // Links are dropped before RemovePin, so the next Tick does not see the
                        // pin vanish and send pinremove back.
                        byId.Remove(id);
                        idOf.Remove(pin);
                        snapshot.Remove(pin);
                        Minimap.instance.RemovePin(pin);
                        break;
                    }
                case "pinupdate":
                    {
                        var sp = ReadPin(z);
                        if (!byId.TryGetValue(sp.Id, out var pin)) break;
                        pin.m_name = sp.Name;
                        pin.m_checked = sp.Checked;
                        // The snapshot takes the new values so Tick does not send this update back
                        // to the server.
                        snapshot[pin] = Snap(pin);
                        break;
                    }
            }
        }

        // every few seconds: report pins the player removed, upload new ones and push renames/checkmarks
        public static void Tick()
        {
            // Runs at most every 3 seconds.
            if (Time.realtimeSinceStartup < nextTick || !Minimap.instance) return;
            nextTick = Time.realtimeSinceStartup + 3f;
            var pins = LocalPins();
            var alive = new HashSet<Minimap.PinData>(pins);

            // Iterates over a copy because entries are removed inside the loop.
            foreach (var kv in idOf.ToList())
                if (!alive.Contains(kv.Key))
                {
                    byId.Remove(kv.Value);
                    idOf.Remove(kv.Key);
                    snapshot.Remove(kv.Key);
                    var z = new ZPackage();
                    z.Write("pinremove");
                    z.Write(kv.Value);
                    MapShare.ToServer(z);
                }

            foreach (var pin in pins)
            {
                // Unsaved pins and non-icon types are never shared.
                if (!Shareable(pin)) continue;
                long id;
                if (!idOf.TryGetValue(pin, out id))
                {
                    // Still waiting for the server's id; the pin stays in uploading until Link is
                    // called for it.
                    if (uploading.Contains(pin)) continue;
                    uploading.Add(pin);
                    var z = new ZPackage();
                    z.Write("pinadd");
                    z.Write((int)pin.m_type);
                    z.Write(pin.m_pos);
                    z.Write(pin.m_name ?? "");
                    z.Write(pin.m_checked);
                    MapShare.ToServer(z);
                }
                else if (snapshot[pin] != Snap(pin))
                {
                    // The snapshot moves forward before sending, so each change is sent only once.
                    snapshot[pin] = Snap(pin);
                    var z = new ZPackage();
                    z.Write("pinupdate");
                    z.Write(id);
                    z.Write(pin.m_name ?? "");
                    z.Write(pin.m_checked);
                    MapShare.ToServer(z);
                }
            }
        }
    }
}
