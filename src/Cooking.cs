/*
 * Moves cooking-station contents between the station and nearby chests for whichever client owns
 * the station, and adds remaining cook times to the station's hover text. A postfix on
 * CookingStation.Update calls Run every frame. Run throttles itself per station, checks ownership
 * and gathers reachable chests through Near. It then stores finished products with StoreDone
 * before feeding raw items with PullRaw, so slots emptied in a pass can be refilled in that same
 * pass. Private game methods are reached by reflection, with argument arrays matched by parameter
 * type. The container snapshot, per-station timers and debug flag are static state shared by every
 * station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    internal static class Cooking
    {
        /// <summary>
        /// A lookup that fails leaves its field null. Run stops without GetSlot or SetSlot, and
        /// PullRaw stops without its add methods. A missing IsFireLit counts as lit, and a missing
        /// CheckAccess counts as allowed.
        /// </summary>
        private static readonly MethodInfo getSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
        private static readonly MethodInfo setSlot = AccessTools.Method(typeof(CookingStation), "SetSlot");
        private static readonly MethodInfo getFreeSlot = AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
        private static readonly MethodInfo isFireLit = AccessTools.Method(typeof(CookingStation), "IsFireLit");
        private static readonly MethodInfo rpcAddItem = AccessTools.Method(typeof(CookingStation), "RPC_AddItem");
        private static readonly MethodInfo checkAccess = AccessTools.Method(typeof(Container), "CheckAccess");
        private static readonly MethodInfo allowed = AccessTools.Method(typeof(CookingStation), "IsItemAllowed", new Type[] { typeof(string) });
        private static readonly Dictionary<CookingStation, float> nextRun = new Dictionary<CookingStation, float>();
        private static List<Container> cache = new List<Container>();
        /// <summary>
        /// Both start at -99, so the first Near call scans the scene and the first Run pass logs.
        /// </summary>
        private static float cacheAt = -99f, lastLog = -99f;
        private static bool dbg;

        // Reads a slot through the game's own GetSlot, whose out-parameters appear in a different order in
        // different game versions. We match each by its type instead of by position: the int index, the
        // string item name, the float cook progress and (at the moment) the ItemStatus enum.
        public static bool ReadSlot(CookingStation st, int i, out string name, out float cooked, out string status)
        {
            // Index 0 receives the slot number. Every later argument starts as the default of its
            // element type (0, 0f or the enum's zero value), or null for reference types.
            ParameterInfo[] ps = getSlot.GetParameters();
            object[] args = new object[ps.Length];
            for (int k = 0; k < ps.Length; k++)
            {
                Type pt = ps[k].ParameterType.IsByRef ? ps[k].ParameterType.GetElementType() : ps[k].ParameterType;
                args[k] = k == 0 ? (object)i : (pt.IsValueType ? Activator.CreateInstance(pt) : null);
            }
            getSlot.Invoke(st, args);

            name = null; cooked = 0f; status = "";
            bool gotName = false, gotFloat = false;
            // Reading starts at index 1 so the slot number is never taken as a result. The first
            // string becomes the name and the first float the progress. An enum becomes its
            // ToString name, which callers compare to "Done" or "NotDone".
            for (int k = 1; k < ps.Length; k++)
            {
                Type pt = ps[k].ParameterType.IsByRef ? ps[k].ParameterType.GetElementType() : ps[k].ParameterType;
                if (pt == typeof(string) && !gotName) { name = args[k] as string; gotName = true; }
                else if (pt == typeof(float) && !gotFloat) { cooked = (float)args[k]; gotFloat = true; }
                else if (pt.IsEnum) status = args[k].ToString();
            }
            return true;
        }

        // SetSlot is the game's own way to empty a slot.
        private static void ClearSlot(CookingStation st, int i)
        {
            // Strings are written as "" and numbers and enums as their zero values, so the slot
            // ends up with no name and no progress.
            ParameterInfo[] ps = setSlot.GetParameters();
            object[] args = new object[ps.Length];
            for (int k = 0; k < ps.Length; k++)
            {
                Type pt = ps[k].ParameterType;
                args[k] = k == 0 ? (object)i
                    : pt == typeof(string) ? ""
                    : (pt.IsValueType ? Activator.CreateInstance(pt) : null);
            }
            setSlot.Invoke(st, args);
        }

        private static void D(string m) { if (dbg) Plugin.Log.LogInfo("Cooking: " + m); }

        // Cached between calls because Container scanning costs too much to repeat every few seconds.
        public static System.Collections.Generic.List<Container> Near(Vector3 pos, float range)
        {
            // All loaded containers are scanned at most once per two seconds of realtime. Between
            // scans every station shares the same list, and destroyed entries are dropped by the
            // null checks below.
            if (Time.realtimeSinceStartup - cacheAt > 2f)
            {
                cacheAt = Time.realtimeSinceStartup;
                cache = UnityEngine.Object.FindObjectsOfType<Container>()
                    .Where(c => c != null && c.GetInventory() != null
                        && c.GetComponent<TombStone>() == null && !MillPiece.IsMill(c)).ToList();
            }
            long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // On each call, chests are filtered to those within range (inclusive), not in use and
            // accessible, then sorted nearest first. For example, chests at 7m and 3m with range
            // 10 come back as 3m, then 7m.
            return cache.Where(c => c != null && Vector3.Distance(c.transform.position, pos) <= range
                && !c.IsInUse() && Access(c, id)).OrderBy(c => Vector3.Distance(c.transform.position, pos)).ToList();
        }

        private static bool Access(Container c, long id)
        {
            // If the CheckAccess call throws, the chest is treated as not accessible.
            if (checkAccess == null) return true;
            try { return (bool)checkAccess.Invoke(c, new object[] { id }); }
            catch { return false; }
        }

        public static void Run(CookingStation st)
        {
            if (!Plugin.CookingEnabled.Value || Player.m_localPlayer == null || getSlot == null || setSlot == null) return;
            float now = Time.realtimeSinceStartup;
            float due;
            // The interval is clamped to at least half a second, so a configured 0.2 becomes 0.5.
            // The next time is stored before the ownership check, so stations this client does not
            // own are also rechecked only at that rate.
            if (nextRun.TryGetValue(st, out due) && now < due) return;
            nextRun[st] = now + Mathf.Max(0.5f, Plugin.CookingInterval.Value);

            ZNetView nv = Traverse.Create(st).Field("m_nview").GetValue<ZNetView>();
            // The first pass to find 15 seconds since the last log turns on debug output for
            // itself and restarts the clock.
            dbg = now - lastLog > 15f;
            if (dbg) lastLog = now;
            // Only the client that owns the station should move its contents; the owner's own CookingStation
            // Update pass will pick up whatever we put in. On a dedicated server the server is normally the
            // owner of everything placed near its base, so the server running this pass counts.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                if (dbg) Plugin.Log.LogInfo("Cooking: " + st.name + " skipped (not the owner of this station)");
                return;
            }

            var chests = Near(st.transform.position, Plugin.CookingRange.Value);
            if (dbg) Plugin.Log.LogInfo("Cooking: " + st.name + " owner ok, usable chests in range: " + chests.Count + " of " + cache.Count + " loaded");
            if (chests.Count == 0) return;

            // Each step has its own try, so a failure while storing still lets pulling run.
            try { if (Plugin.CookingStoreDone.Value) StoreDone(st, nv, chests); }
            catch (Exception e) { Plugin.Log.LogWarning("Cooking StoreDone: " + e); }
            try { if (Plugin.CookingPullRaw.Value) PullRaw(st, chests); }
            catch (Exception e) { Plugin.Log.LogWarning("Cooking PullRaw: " + e); }
        }

        /// <summary>
        /// Each finished slot sends one product to the first chest that can take it and is then
        /// emptied. If no chest has room, the slot is left as it is for a later pass.
        /// </summary>
        private static void StoreDone(CookingStation st, ZNetView nv, List<Container> chests)
        {
            for (int i = 0; i < st.m_slots.Length; i++)
            {
                string name; float cooked; string status;
                ReadSlot(st, i, out name, out cooked, out status);
                D("slot " + i + " = '" + name + "' cooked " + cooked + " status " + status);
                // Only slots the game has marked as finished are touched.
                if (string.IsNullOrEmpty(name) || status != "Done") continue;

                // The slot holds a prefab name, while HaveItem compares the ItemDrop's shared
                // name, so both are needed.
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                string itemName = drop.m_itemData.m_shared.m_name;

                // Prefer a chest that already holds the same product, so like stacks together.
                foreach (var chest in chests.OrderBy(x => x.GetInventory().HaveItem(itemName) ? 0 : 1))
                {
                    // OrderBy is stable, so chests already holding the product come first and each
                    // group keeps Near's nearest-first order.
                    var inv = chest.GetInventory();
                    if (!inv.CanAddItem(prefab)) continue;
                    ChestCrafting.Claim(chest);
                    inv.AddItem(name, 1, 1, 0, 0L, "");
                    ChestCrafting.Save(chest);
                    // The slot is cleared only after the item has gone into the chest.
                    ClearSlot(st, i);
                    // Refresh the slot visuals for every client.
                    nv.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", new object[] { i, "" });
                    break;
                }
            }
        }

        private static void PullRaw(CookingStation st, List<Container> chests)
        {
            bool fire = isFireLit == null || (bool)isFireLit.Invoke(st, null);
            D("fire lit: " + fire + ", methods: free=" + (getFreeSlot != null) + " add=" + (rpcAddItem != null) + " allowed=" + (allowed != null));
            if (!fire) return;
            if (getFreeSlot == null || rpcAddItem == null || allowed == null) return;
            D("free slot: " + getFreeSlot.Invoke(st, null));
            foreach (var chest in chests)
                D("chest " + chest.name + " items: " + string.Join(", ", chest.GetInventory().GetAllItems()
                    .Select(it => (it.m_dropPrefab != null ? it.m_dropPrefab.name : "null-prefab") + (it.m_dropPrefab != null && (bool)allowed.Invoke(st, new object[] { it.m_dropPrefab.name }) ? "(ok)" : "")).ToArray()));
            for (int i = 0; i < st.m_slots.Length; i++)
            {
                // RPC_AddItem asserts a free slot on the receiving side, so check before each one.
                if ((int)getFreeSlot.Invoke(st, null) < 0) break;
                // Each pass of this loop places at most one item, so three free slots can take
                // three items, possibly from different chests.
                bool added = false;
                foreach (var chest in chests)
                {
                    var inv = chest.GetInventory();
                    // IsItemAllowed(string) is the station's own list of cookable products, so nothing
                    // else placed in the chest can be moved onto the fire by mistake.
                    var item = inv.GetAllItems().FirstOrDefault(it => it.m_dropPrefab != null && (bool)allowed.Invoke(st, new object[] { it.m_dropPrefab.name }));
                    if (item == null) continue;
                    string name = item.m_dropPrefab.name;
                    // The first string parameter receives the item's prefab name, any later string
                    // gets "", and every other parameter gets its default or null.
                    ParameterInfo[] ps = rpcAddItem.GetParameters();
                    object[] args = new object[ps.Length];
                    bool nameGiven = false;
                    for (int k = 0; k < ps.Length; k++)
                    {
                        Type pt = ps[k].ParameterType;
                        if (pt == typeof(string) && !nameGiven) { args[k] = name; nameGiven = true; }
                        else if (pt == typeof(string)) args[k] = "";
                        else args[k] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                    }
                    D("RPC_AddItem(" + string.Join(", ", ps.Select(x => x.ParameterType.Name + " " + x.Name).ToArray()) + ")");
                    // The handler is invoked directly on this station rather than sent over the
                    // network. The chest loses its item only after that call returns without
                    // throwing.
                    rpcAddItem.Invoke(st, args);
                    ChestCrafting.Claim(chest);
                    inv.RemoveItem(item, 1);
                    ChestCrafting.Save(chest);
                    added = true;
                    break;
                }
                if (!added) break; // Nothing left to feed, no point in scanning the remaining slots.
            }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "Update")]
    internal static class CookingUpdate
    {
        private static void Postfix(CookingStation __instance) { Cooking.Run(__instance); }
    }

    // Appends the time remaining for each item still cooking on the station.
    // Read-only: it writes nothing back to the cooking station.
    [HarmonyPatch(typeof(CookingStation), "GetHoverText")]
    internal static class CookingHover
    {
        private static readonly MethodInfo getSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
        private static readonly MethodInfo conv = AccessTools.Method(typeof(CookingStation), "GetItemConversion");

        private static void Postfix(CookingStation __instance, ref string __result)
        {
            if (!Plugin.PlantTimerHover.Value || getSlot == null || conv == null) return;
            try
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < __instance.m_slots.Length; i++)
                {
                    string name; float cooked; string status;
                    Cooking.ReadSlot(__instance, i, out name, out cooked, out status);
                    // Only show timers while the slot is still cooking (NotDone).
                    if (string.IsNullOrEmpty(name) || status != "NotDone") continue;

                    object cv = conv.Invoke(__instance, new object[] { name });
                    if (cv == null) continue;
                    float total = (float)AccessTools.Field(cv.GetType(), "m_cookTime").GetValue(cv);
                    // Remaining seconds are rounded up. A cook time of 25 with 3.2 done leaves
                    // 21.8 and shows "22s", and 125 seconds shows as "2m 05s".
                    int remaining = Mathf.CeilToInt(Mathf.Max(0f, total - cooked));
                    string t = remaining >= 60 ? ((remaining / 60) + "m " + (remaining % 60).ToString("00") + "s") : (remaining + "s");

                    sb.Append("\n<color=#9fd87a>").Append(name).Append(": ").Append(L.F("plant.ready_in", t)).Append("</color>");
                }
                // Text is appended only after the whole loop, so an exception partway through
                // leaves the game's hover text unchanged.
                __result += sb.ToString();
            }
            catch { }
        }
    }
}
