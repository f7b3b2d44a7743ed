/*
 * Shows portals on the map and makes their pins teleport targets. Every 4 s of real time,
 * ServerTick collects the portal ZDOs and builds a signature from them. When the signature
 * changes, it sends one package through the VR_Map RPC to each ready peer and feeds the same
 * package to the local map. SendAll answers a request with that package. Client decodes it and
 * keeps two maps in step: pins, keyed by rounded position, and destinations, from each pin to its
 * portal. TryTeleportFromClick reads both, called from the Minimap click prefix. The file also
 * holds two unrelated patches that shorten the respawn and teleport waits.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimReforged
{
    // Portals on the map: the server collects them and broadcasts pins to
    // clients, and clicking a pin teleports you to that portal.
    public static class PortalMap
    {
        /// <summary>
        /// Tag is read from the ZDO's "tag" string, with an empty string when it is absent, and
        /// becomes the pin's label.
        /// </summary>
        public struct Info { public Vector3 Pos; public Quaternion Rot; public string Tag; }
        private static float nextScan;
        private static string lastSig = "";
        private static int lastCount = -1;

        private static List<Info> Collect()
        {
            List<Info> list = new List<Info>();
            ZDOMan man = ZDOMan.instance;
            if (man == null) return list;
            List<ZDO> raw = new List<ZDO>();
            // Reads ZDOMan's m_portalObjects field by reflection, or calls GetPortals when the
            // field yields nothing. Flatten accepts whatever collection shape comes back. A ZDO is
            // skipped once GetZDO no longer finds its id.
            Flatten(Traverse.Create(man).Field("m_portalObjects").GetValue(), raw, 0);
            if (raw.Count == 0)
                Flatten(Traverse.Create(man).Method("GetPortals").GetValue(), raw, 0);
            foreach (ZDO z in raw)
            {
                if (z == null || man.GetZDO(z.m_uid) == null) continue;
                list.Add(new Info { Pos = z.GetPosition(), Rot = z.GetRotation(), Tag = z.GetString("tag", "") });
            }
            return list;
        }
        /// <summary>
        /// Recurses into enumerables down to depth 3, taking both the key and the value of each
        /// KeyValuePair. For example, a Dictionary of Lists is depth 0, an entry's list is depth 1
        /// and its ZDOs are depth 2. Duplicate ZDOs are added once.
        /// </summary>
        private static void Flatten(object o, List<ZDO> into, int depth)
        {
            if (o == null || depth > 3) return;
            ZDO z = o as ZDO;
            if (z != null) { if (!into.Contains(z)) into.Add(z); return; }
            if (!(o is System.Collections.IEnumerable e)) return;
            foreach (object item in e)
            {
                if (item == null) continue;
                Type t = item.GetType();
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                {
                    Flatten(t.GetProperty("Value").GetValue(item, null), into, depth + 1);
                    Flatten(t.GetProperty("Key").GetValue(item, null), into, depth + 1);
                }
                else Flatten(item, into, depth + 1);
            }
        }
        /// <summary>
        /// The wire format is the string "portals", a count, then for each portal its position,
        /// rotation and tag, with null written as "". Client reads the fields back in exactly this
        /// order.
        /// </summary>
        private static ZPackage Pack(List<Info> list)
        {
            ZPackage z = new ZPackage();
            z.Write("portals");
            z.Write(list.Count);
            foreach (Info i in list) { z.Write(i.Pos); z.Write(i.Rot); z.Write(i.Tag ?? ""); }
            return z;
        }
        // Answers a map request with the current portal list.
        public static void SendAll(System.Action<ZPackage> reply)
        {
            if (!Plugin.PortalMapEnabled.Value) return;
            reply(Pack(Collect()));
        }
        public static void ServerTick()
        {
            if (!Plugin.PortalMapEnabled.Value || Time.realtimeSinceStartup < nextScan) return;
            // The next scan is set before collecting, so an exception below still delays the next
            // try by 4 s.
            nextScan = Time.realtimeSinceStartup + 4f;
            List<Info> list = Collect();
            if (list.Count != lastCount)
            {
                lastCount = list.Count;
                Plugin.Log.LogInfo("Portals on the map: " + list.Count);
            }
            // Built from rounded x and z plus the tag, then sorted, so the order in which ZDOs are
            // collected never triggers a resend. Changes in height or rotation alone leave the
            // signature the same, so they are not rebroadcast.
            string sig = string.Join(";", list.Select(i => Mathf.RoundToInt(i.Pos.x) + "," + Mathf.RoundToInt(i.Pos.z) + "," + i.Tag).OrderBy(s => s).ToArray());
            if (sig == lastSig) return;
            // lastSig is stored before sending, so a failed broadcast is not retried until the
            // portal set changes again.
            lastSig = sig;
            ZPackage m = Pack(list);
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer != null && peer.IsReady()) peer.m_rpc.Invoke("VR_Map", m);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Portals broadcast: " + e.Message); }
            // The host's own map is updated directly, since it is not among its peers.
            if (Player.m_localPlayer != null) Client(new ZPackage(m.GetArray()));
        }
        /// <summary>
        /// Clearing lastSig makes the next ServerTick broadcast even if nothing has changed.
        /// </summary>
        public static void Reset() { pins.Clear(); destinations.Clear(); lastSig = ""; }

        private static readonly Dictionary<string, Minimap.PinData> pins = new Dictionary<string, Minimap.PinData>();
        private static readonly Dictionary<Minimap.PinData, Info> destinations = new Dictionary<Minimap.PinData, Info>();

        /// <summary>
        /// Rounds x, y and z. Two portals that round to the same spot, such as (10.2, 5, 3) and
        /// (9.8, 5.4, 3.1), share one key and so one pin.
        /// </summary>
        private static string Key(Info i) { return Mathf.RoundToInt(i.Pos.x) + "," + Mathf.RoundToInt(i.Pos.y) + "," + Mathf.RoundToInt(i.Pos.z); }

        private static Sprite icon;
        // A red ring with a centre dot and swirl, drawn in code so there is
        // no asset to ship.
        private static Sprite Icon()
        {
            // The icon is built once per run. The centre is 23.5, so the 48 pixel centres sit
            // symmetrically around it.
            if (icon != null) return icon;
            Texture2D t = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[48 * 48];
            float c = 23.5f;
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 48; x++)
                {
                    float dx = x - c, dy = y - c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // ring, centre dot and swirl arms
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(r - 17f) / 3.2f);
                    float dot = Mathf.Clamp01(1f - r / 6f);
                    float ang = Mathf.Atan2(dy, dx);
                    // ang × 1.5 spans 3π over the full circle, and Repeat with period π splits it
                    // into three arms. r × 0.35 twists them. Each arm is about 1 rad wide around
                    // the π/2 phase, fades out between radius 10 and 14, and is cut inside radius
                    // 5.
                    float swirl = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Repeat(ang * 1.5f + r * 0.35f, Mathf.PI) - Mathf.PI / 2f) / 0.5f)
                        * Mathf.Clamp01((14f - r) / 4f) * (r > 5f ? 1f : 0f);
                    float a = Mathf.Max(ring, Mathf.Max(dot, swirl * 0.8f));
                    px[y * 48 + x] = new Color(0.95f, 0.10f, 0.08f, a);
                }
            t.SetPixels(px);
            t.Apply();
            icon = Sprite.Create(t, new Rect(0, 0, 48, 48), new Vector2(0.5f, 0.5f), 100f);
            return icon;
        }

        public static void Client(ZPackage z)
        {
            if (Minimap.instance == null) return;
            // Reads from a copy, so the caller's package keeps its read position. The leading
            // "portals" string is skipped without checking it.
            ZPackage read = new ZPackage(z.GetArray());
            read.ReadString();
            int n = read.ReadInt();
            List<Info> list = new List<Info>();
            for (int i = 0; i < n; i++)
                list.Add(new Info { Pos = read.ReadVector3(), Rot = read.ReadQuaternion(), Tag = read.ReadString() });
            HashSet<string> keep = new HashSet<string>(list.Select(Key));

            // First removes every pin whose position key is missing from the new list, along with
            // its destination.
            foreach (KeyValuePair<string, Minimap.PinData> kv in pins.ToList())
                if (!keep.Contains(kv.Key))
                {
                    Minimap.instance.RemovePin(kv.Value);
                    destinations.Remove(kv.Value);
                    pins.Remove(kv.Key);
                }

            foreach (Info info in list)
            {
                string k = Key(info);
                Minimap.PinData pin;
                if (pins.TryGetValue(k, out pin))
                {
                    // Keep the pin while its label still matches the tag;
                    // otherwise replace it.
                    if ((pin.m_name ?? "") == (info.Tag ?? "")) continue;
                    Minimap.instance.RemovePin(pin);
                    destinations.Remove(pin);
                    pins.Remove(k);
                }
                Minimap.PinData made = Minimap.instance.AddPin(info.Pos, Minimap.PinType.Icon3, info.Tag ?? "", false, false, 0L, new Splatform.PlatformUserID());
                if (made != null)
                {
                    made.m_icon = Icon();
                    // Pins are marked not to be saved and are rebuilt from each package.
                    made.m_save = false;
                    made.m_doubleSize = false;
                    pins[k] = made;
                    destinations[made] = info;
                }
            }
        }

        // Finds the portal pin nearest to the click on the flat map and
        // teleports in front of that portal.
        public static bool TryTeleportFromClick()
        {
            // Returns true when the click was taken, meaning a pin was hit, even if the teleport
            // was refused. It returns false to let the map's normal click run. The world point and
            // the pin radius come from private Minimap members by reflection, and any failure
            // there counts as not taken.
            if (pins.Count == 0 || Player.m_localPlayer == null || Minimap.instance == null) return false;
            Minimap m = Minimap.instance;
            Vector3 p;
            float r;
            try
            {
                p = Traverse.Create(m).Method("ScreenToWorldPoint", new object[] { Input.mousePosition }).GetValue<Vector3>();
                r = Traverse.Create(m).Property("PinInteractRadius").GetValue<float>();
                if (r <= 0f) r = 6f;
            }
            catch { return false; }

            Minimap.PinData best = null;
            float bestD = r;
            foreach (KeyValuePair<string, Minimap.PinData> kv in pins)
            {
                float d = Vector2.Distance(new Vector2(kv.Value.m_pos.x, kv.Value.m_pos.z), new Vector2(p.x, p.z));
                // Compares only x and z. With <=, the pin checked last wins among pins at equal
                // distance. A pin is taken only within the radius.
                if (d <= bestD) { bestD = d; best = kv.Value; }
            }
            if (best == null) return false;

            Info info;
            if (!destinations.TryGetValue(best, out info)) return false;
            Player pl = Player.m_localPlayer;
            if (!pl.IsTeleportable())
            {
                pl.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_noteleport"));
                // Still returns true, so the click is consumed and the refusal message is the only
                // result.
                return true;
            }
            Vector3 forward = info.Rot * Vector3.forward;
            // Lands 2 m in front of the portal along its facing and 0.5 m up. For example, a
            // portal at (100, 30, 50) facing +z sends the player to (100, 30.5, 52).
            Vector3 dest = info.Pos + forward * 2f + Vector3.up * 0.5f;
            pl.TeleportTo(dest, info.Rot, true);
            return true;
        }
    }
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class PortalMapClick
    {
        // Only a click on a portal pin is taken; every other click runs as
        // it did before.
        private static bool Prefix()
        {
            if (!Plugin.PortalMapEnabled.Value) return true;
            // Returning false skips the original OnMapLeftClick. An exception falls back to
            // running it.
            try { return !PortalMap.TryTeleportFromClick(); }
            catch (Exception e) { Plugin.Log.LogWarning("Portal click: " + e.Message); return true; }
        }
    }
    [HarmonyPatch(typeof(Game), "RequestRespawn")]
    internal static class QuickRespawn
    {
        // The respawn delay is clamped to the configured value, never
        // lengthened.
        private static void Prefix(ref float __0)
        {
            // __0 is the first argument, the delay. With a delay of 10, a RespawnDelay of 3 gives
            // 3 and a RespawnDelay of 15 keeps 10. A negative setting gives 0.
            if (Plugin.QuickRespawn.Value) __0 = Mathf.Min(__0, Mathf.Max(0f, Plugin.RespawnDelay.Value));
        }
    }
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class QuickTeleport
    {
        // Scales the teleport timer step so the portal wait runs faster.
        private static void Prefix(Player __instance, ref float __0)
        {
            if (Plugin.QuickTeleport.Value && __instance == Player.m_localPlayer)
                __0 *= Mathf.Max(1f, Plugin.TeleportSpeed.Value);
        }
    }
}
