/*
 * Keeps one explored-fog map per world on the server and spreads newly explored cells to every
 * player, carrying pin and portal traffic over the same RPC. Each client's ClientTick sends hello
 * with its texture size once, then uploads cells it has not offered yet, at most every 15 seconds.
 * The server merges them into a bit array, relays only the new ones to the other peers and saves a
 * gzipped file at most every 60 seconds. Cell lists travel as gzipped varint deltas in chunks of
 * at most ChunkCells. On the host, ToServer and LocalReply call the server and client handlers
 * directly instead of going over the network.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    // Shared map. Every explored minimap cell is handed to the server. The server keeps one map per world and passes
    // new cells on to the other players, so a whole group maps at the same time.
    //
    // Explored cells go one way only: the shared map only grows.
    public static class MapShare
    {
        public const string Rpc = "VR_Map";                 // all map and pin traffic

        /// <summary>
        /// Most cells in one packet; longer lists are split, so 100000 cells go out as 40000, 40000
        /// and 20000.
        /// </summary>
        private const int ChunkCells = 40000;

        private static byte[] bits;                         // one bit per map cell
        /// <summary>
        /// size * size for the stored map; Decode drops indexes at or above it.
        /// </summary>
        private static int cellCount;
        private static bool loaded, dirty;                  // dirty = new cells since the last file write
        private static float nextSave;
        private static string loadedPath;

        private static bool[] sent;                         // which minimap cells we have already offered to the server
        /// <summary>
        /// Set once the first hello has gone out; pin syncing starts only after that.
        /// </summary>
        private static bool hello;
        private static float nextUpload;
        /// <summary>
        /// Cached delegate to Minimap.ExploreOthers, looked up by reflection on first use in
        /// ApplyCells.
        /// </summary>
        private static Func<Minimap, int, int, bool> exploreOthers;

        // cells go over the wire as deltas of the index list, written as varuints and gzipped
        private static byte[] Encode(List<int> cells)
        {
            using (var raw = new MemoryStream())
            {
                // Deltas assume ascending indexes, which AllCells and the ClientTick scan produce;
                // cells 5 and 200 give deltas 5 and 195, and 195 is written as bytes 195 (low
                // seven bits 67 plus the high bit) and 1.
                int prev = 0;
                foreach (var c in cells)
                {
                    uint d = (uint)(c - prev);
                    prev = c;
                    while (d >= 128) { raw.WriteByte((byte)(d | 128)); d >>= 7; }
                    raw.WriteByte((byte)d);
                }
                using (var ms = new MemoryStream())
                {
                    using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                        gz.Write(raw.ToArray(), 0, (int)raw.Length);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Reverses Encode; count caps how many cells are read, and max drops indexes outside
        /// 0..max-1, so every returned index fits a map of max cells.
        /// </summary>
        private static List<int> Decode(byte[] data, int count, int max)
        {
            var cells = new List<int>(count);
            using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var raw = new MemoryStream())
            {
                gz.CopyTo(raw);
                byte[] a = raw.ToArray();
                int p = 0, cell = 0;
                while (p < a.Length && cells.Count < count)
                {
                    uint d = 0;
                    for (int shift = 0; p < a.Length; shift += 7)
                    {
                        byte b = a[p++];
                        // Seven bits per byte, lowest group first, and a clear high bit ends the
                        // number: bytes 195, 1 give 67 + (1 << 7) = 195.
                        d |= (uint)(b & 127) << shift;
                        if ((b & 128) == 0) break;
                    }
                    // The running index keeps accumulating even when it falls out of range, so
                    // later deltas stay aligned.
                    cell += (int)d;
                    if (cell >= 0 && cell < max) cells.Add(cell);
                }
            }
            return cells;
        }

        private static ZPackage Cells(List<int> cells)
        {
            var z = new ZPackage();
            // Packet layout: "cells", cell count, gzipped delta bytes.
            z.Write("cells");
            z.Write(cells.Count);
            z.Write(Encode(cells));
            return z;
        }

        // ---------- server-side store ----------

        private static string StorePath()
        {
            string w = ZNet.instance ? ZNet.instance.GetWorldName() : "world";
            foreach (var c in Path.GetInvalidFileNameChars()) w = w.Replace(c, '_');
            string dir = Path.Combine(Paths.BepInExRootPath, "ValheimReforgedData");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "map_" + w + ".dat");
        }

        /// <summary>
        /// Loads or creates the bit array for the current world and map size, and starts over on a
        /// change of world or of size.
        /// </summary>
        private static void EnsureStore(int size)
        {
            string path = StorePath();
            int n = size * size;
            if (loaded && loadedPath == path && cellCount == n) return;
            loaded = true; loadedPath = path;
            cellCount = n; dirty = false;
            // One bit per cell, rounded up: size 2048 gives 4194304 cells in 524288 bytes.
            bits = new byte[(n + 7) / 8];
            try
            {
                if (!File.Exists(path)) return;
                using (var fs = File.OpenRead(path))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                {
                    gz.CopyTo(ms);
                    byte[] file = ms.ToArray();
                    // The file is used only if its length matches exactly, so a map saved at
                    // another texture size leaves the store empty.
                    if (file.Length == bits.Length) bits = file;
                    else Plugin.Log.LogWarning("Map: saved map has a different size; starting over");
                }
                Plugin.Log.LogInfo("Map: " + Count() + " explored cells loaded from " + path);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Map: could not read " + path + ": " + ex.Message); }
        }

        /// <summary>
        /// Counts set bits by shifting each byte down to zero; only the load log uses it.
        /// </summary>
        private static int Count()
        {
            int k = 0;
            foreach (var b in bits)
                for (byte v = b; v != 0; v >>= 1) k += v & 1;
            return k;
        }

        /// <summary>
        /// The gzipped bits go to .tmp first, and the old file is replaced only once the new one is
        /// complete.
        /// </summary>
        private static void SaveStore()
        {
            try
            {
                string path = StorePath(), tmp = path + ".tmp";
                using (var fs = File.Create(tmp))
                using (var gz = new GZipStream(fs, CompressionMode.Compress))
                    gz.Write(bits, 0, bits.Length);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                dirty = false;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Map: could not save: " + ex.Message); }
        }

        private static List<int> AllCells()
        {
            var cells = new List<int>();
            for (int i = 0; i < cellCount; i++)
                if ((bits[i >> 3] & (1 << (i & 7))) != 0) cells.Add(i);
            return cells;
        }

        /// <summary>
        /// Sends the whole store to one requester in ChunkCells-sized packets; an empty map sends
        /// nothing.
        /// </summary>
        private static void SendAll(Action<ZPackage> reply)
        {
            var cells = AllCells();
            for (int i = 0; i < cells.Count; i += ChunkCells)
                reply(Cells(cells.GetRange(i, Math.Min(ChunkCells, cells.Count - i))));
        }

        private static void Server(string op, ZPackage z, ZRpc from, Action<ZPackage> reply)
        {
            // With the server map switched off, every request is ignored, pins and portals
            // included.
            if (!Plugin.ServerMapEnabled.Value) return;
            switch (op)
            {
                case "hello":
                {
                    int size = z.ReadInt();
                    // Sizes outside 64..8192 are rejected before anything is allocated, and a
                    // hello with a different size reloads the store at that size.
                    if (size < 64 || size > 8192) return;
                    EnsureStore(size);
                    SendAll(reply);
                    MapPins.SendAll(reply);
                    PortalMap.SendAll(reply);
                    break;
                }
                case "cells":
                {
                    // Cells that arrive before any hello has set up the store are dropped.
                    if (!loaded) return;
                    int n = z.ReadInt();
                    var cells = Decode(z.ReadByteArray(), n, cellCount);
                    var fresh = new List<int>();
                    foreach (var c in cells)
                    {
                        byte m = (byte)(1 << (c & 7));
                        // Only cells whose bit was still clear count as fresh, so a repeated
                        // upload relays nothing.
                        if ((bits[c >> 3] & m) == 0) { bits[c >> 3] |= m; fresh.Add(c); }
                    }
                    if (fresh.Count == 0) break;
                    dirty = true;
                    Relay(fresh, from);
                    break;
                }
                default:
                    // Every op beginning with "pin" goes to MapPins with owner 0.
                    if (op.StartsWith("pin")) MapPins.Server(op, z, from, 0, reply);
                    break;
            }
        }

        /// <summary>
        /// Sends fresh cells to every ready peer except the one they came from, chunk by chunk.
        /// </summary>
        private static void Relay(List<int> cells, ZRpc except)
        {
            for (int j = 0; j < cells.Count; j += ChunkCells)
            {
                var z = Cells(cells.GetRange(j, Math.Min(ChunkCells, cells.Count - j)));
                try
                {
                    foreach (var peer in ZNet.instance.GetPeers())
                        if (peer != null && peer.IsReady() && peer.m_rpc != except) peer.m_rpc.Invoke(Rpc, z);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Map relay: " + ex.Message); }
                // if this came from one of the players, the host applies it to its own map too
                if (except != null && Player.m_localPlayer) ApplyCells(z);
            }
        }

        // ---------- client side ----------

        private static bool MinimapReady =>
            Minimap.instance
            && Traverse.Create(Minimap.instance).Field("m_explored").GetValue<BitArray>() != null;

        /// <summary>
        /// The minimap texture holds size x size cells, and the same size goes out with hello.
        /// </summary>
        private static int Size => Minimap.instance.m_textureSize;

        public static void Reset()
        {
            // Clearing sent makes the next ClientTick offer every explored cell again, and
            // clearing hello makes it greet the server again.
            sent = null;
            MapPins.Reset();
            PortalMap.Reset();
            hello = false;
            nextUpload = 0f;
        }

        // send a map/pin packet to the server; on the host it goes straight to the local store, with replies landing
        // on the host's own map unless another reply target is given
        internal static void ToServer(ZPackage z, Action<ZPackage> localReply = null)
        {
            if (ZNet.instance.IsServer())
            {
                // A copy is read so the caller's package keeps its position; replies default to
                // LocalReply and land on the host's own map and pins.
                var copy = new ZPackage(z.GetArray());
                string op = copy.ReadString();
                Server(op, copy, null, localReply ?? LocalReply);
            }
            else
            {
                var srv = ZNet.instance.GetServerRPC();
                // Nothing is sent while there is no server connection.
                if (srv != null) srv.Invoke(Rpc, z);
            }
        }

        // a reply aimed at this very player (the host); onto our own map or pin list
        internal static void LocalReply(ZPackage reply)
        {
            // The op is read from a copy; ApplyCells and PortalMap.Client get the original with
            // the op still in front, while MapPins.Client gets the copy positioned after it.
            var copy = new ZPackage(reply.GetArray());
            string op = copy.ReadString();
            if (op == "cells") ApplyCells(reply);
            else if (op == "portals") PortalMap.Client(reply);
            else MapPins.Client(op, copy);
        }

        private static void ApplyCells(ZPackage pkg)
        {
            if (!MinimapReady) return;
            var copy = new ZPackage(pkg.GetArray());
            copy.ReadString();
            int n = copy.ReadInt();
            // Indexes outside this client's own size * size are dropped.
            var cells = Decode(copy.ReadByteArray(), n, Size * Size);

            if (exploreOthers == null)
            {
                // Looked up once and cached; if the lookup fails, the cells are not applied and
                // the lookup runs again on the next packet.
                var mi = AccessTools.Method(typeof(Minimap), "ExploreOthers", new[] { typeof(int), typeof(int) });
                if (mi == null) { Plugin.Log.LogWarning("Map: Minimap.ExploreOthers not found"); return; }
                exploreOthers = AccessTools.MethodDelegate<Func<Minimap, int, int, bool>>(mi);
            }
            int size = Size;
            foreach (var c in cells)
                exploreOthers(Minimap.instance, c % size, c / size);
            // push the revealed cells to the fog texture
            var fog = Traverse.Create(Minimap.instance).Field("m_fogTexture").GetValue<Texture2D>();
            if (fog != null) fog.Apply();
        }

        // map and pin traffic arriving over the RPC
        public static void RPC(ZRpc rpc, ZPackage z)
        {
            try
            {
                string op = z.ReadString();
                // On the server every op goes to Server, and replies go back over the same
                // connection.
                if (ZNet.instance != null && ZNet.instance.IsServer()) Server(op, z, rpc, reply => rpc.Invoke(Rpc, reply));
                else if (op == "cells")
                {
                    // The package is rebuilt with "cells" in front because ApplyCells skips a
                    // leading op string.
                    var p = new ZPackage();
                    p.Write("cells");
                    p.Write(z.ReadInt());
                    p.Write(z.ReadByteArray());
                    ApplyCells(p);
                }
                else if (op == "portals")
                {
                    var p = new ZPackage();
                    p.Write("portals");
                    int n = z.ReadInt();
                    p.Write(n);
                    // Each portal entry is a position, a rotation and a string, copied in the same
                    // order behind a "portals" prefix.
                    for (int i = 0; i < n; i++) { p.Write(z.ReadVector3()); p.Write(z.ReadQuaternion()); p.Write(z.ReadString()); }
                    PortalMap.Client(p);
                }
                else MapPins.Client(op, z);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Map RPC: " + ex.Message); }
        }

        // explored cells are handed to the server as the map fills in
        private static void ClientTick()
        {
            if (!Plugin.ServerMapEnabled.Value || !Player.m_localPlayer || !ZNet.instance || !MinimapReady) return;
            if (hello) MapPins.Tick();                      // pins wait until the server has been greeted
            if (Time.realtimeSinceStartup < nextUpload) return;
            // Hello and cell uploads run at most every 15 seconds; hello goes out on the first
            // pass, so pin syncing begins on the call after it.
            nextUpload = Time.realtimeSinceStartup + 15f;

            var explored = Traverse.Create(Minimap.instance).Field("m_explored").GetValue<BitArray>();
            if (!hello)
            {
                hello = true;
                var z = new ZPackage();
                z.Write("hello");
                z.Write(Size);
                ToServer(z);
            }

            // A bit array of a new length resets sent, so every explored cell is offered again.
            if (sent == null || sent.Length != explored.Length) sent = new bool[explored.Length];
            var fresh = new List<int>();
            for (int i = 0; i < explored.Length; i++)
                if (explored[i] && !sent[i]) { fresh.Add(i); sent[i] = true; }
            for (int i = 0; i < fresh.Count; i += ChunkCells)
                ToServer(Cells(fresh.GetRange(i, Math.Min(ChunkCells, fresh.Count - i))));
        }

        public static void Tick()
        {
            if (!ZNet.instance) return;
            // the server writes its map store down now and then and lets the pin and portal stores do the same
            if (ZNet.instance.IsServer())
            {
                // Saves at most every 60 seconds, and only while there are unsaved cells.
                if (loaded && dirty && Time.realtimeSinceStartup > nextSave)
                {
                    nextSave = Time.realtimeSinceStartup + 60f;
                    SaveStore();
                }
                MapPins.ServerTick();
                PortalMap.ServerTick();
            }
            // every player hands their side to the server as the map fills in
            ClientTick();
        }
    }
}
