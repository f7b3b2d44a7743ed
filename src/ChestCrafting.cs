/*
 * Pools the contents of nearby chests into the local player's item counts while crafting and
 * building, and takes from those chests whatever a resource payment cannot cover. ScopePatch
 * raises Scope around the requirement checks, the crafting window and the build HUD. While Scope
 * is raised, the CountItems and HaveItem postfixes add chest totals for the player's own
 * inventory. ConsumePatch raises Consuming around ConsumeResources, and the RemoveItem patch
 * compares the player's count before and after each removal and takes the shortfall from the
 * chests. Raw is raised around every internal count so the pooling postfixes stay out of the way
 * and never recurse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    // While Scope > 0, the local player's item counts include nearby accessible containers.
    // Player.ConsumeResources removes via Inventory.RemoveItem; whatever the player's own
    // inventory could not cover is taken from the chests. Raw > 0 suppresses the pooling
    // so the real counts can be read.
    public static class ChestCrafting
    {
        /// <summary>
        /// Scope, Raw and Consuming are nesting counters rather than flags. A patched method that
        /// calls another patched method, such as the crafting window calling a requirement check,
        /// therefore does not end the span early. Each raise is paired with a decrement in a
        /// Finalizer or a finally block.
        /// </summary>
        public static int Scope;
        public static int Raw;
        public static int Consuming;
        /// <summary>
        /// The plugin scan runs only once per session. A later change to ChestCraftingWithOtherMods
        /// is not seen until the next start.
        /// </summary>
        private static bool conflictChecked;
        private static bool conflict;

        public static bool Enabled
        {
            get
            {
                // Checked before the scan, so the scan waits until the feature is on and a local
                // player exists.
                if (!Plugin.ChestCrafting.Value || Player.m_localPlayer == null) return false;
                if (!conflictChecked)
                {
                    conflictChecked = true;
                    // Inspect-only (never instantiates/patches the other mods).
                    var other = BepInEx.Bootstrap.Chainloader.PluginInfos.Keys
                        .FirstOrDefault(k => k.IndexOf("CraftyBoxes", StringComparison.OrdinalIgnoreCase) >= 0
                                          || k.IndexOf("CraftFromContainers", StringComparison.OrdinalIgnoreCase) >= 0);
                    // A matching plugin disables pooling only when the override option is false.
                    // With no match, conflict stays false.
                    conflict = other != null && !Plugin.ChestCraftingWithOtherMods.Value;
                    if (conflict)
                        Plugin.Log.LogWarning("Chest crafting is disabled because '" + other + "' is installed (set ChestCraftingWithOtherMods = true to use both).");
                }
                return !conflict;
            }
        }

        private static bool IsPlayerInventory(Inventory inv)
        {
            Player p = Player.m_localPlayer;
            return p != null && inv == p.GetInventory();
        }

        /// <summary>
        /// cache holds containers in range from the last enumeration. usable is the subset that
        /// passed the access and in-use checks. The -99 timestamps force both to fill on the first
        /// call.
        /// </summary>
        private static List<Container> cache = new List<Container>();
        private static List<Container> usable = new List<Container>();
        private static float cacheAt = -99f;
        private static float usableAt = -99f;
        /// <summary>
        /// Resolved once through reflection. It is null if Container has no CheckAccess method.
        /// </summary>
        private static readonly MethodInfo checkAccess = AccessTools.Method(typeof(Container), "CheckAccess");

        /// <summary>
        /// Two-tier throttle: the scene search runs at most once a second and the access filter at
        /// most every 0.25 s. Between refreshes the caller gets the same list, even if the player
        /// has moved. Expects a local player, since p is used without a null check.
        /// </summary>
        private static List<Container> Nearby()
        {
            Player p = Player.m_localPlayer;
            float now = Time.realtimeSinceStartup;
            if (now - cacheAt > 1f) // enumeration only every second
            {
                cacheAt = now;
                // A negative configured range clamps to 0, which leaves only containers at the
                // player's exact position.
                float range = Mathf.Max(0f, Plugin.ChestRange.Value);
                Vector3 pos = p.transform.position;
                // Tombstones are excluded, so a grave's items are never pooled. Sorting nearest
                // first makes TakeFromChests drain the closest chests first.
                cache = UnityEngine.Object.FindObjectsOfType<Container>()
                    .Where(c => c != null && c.GetInventory() != null && c.GetComponent<TombStone>() == null)
                    .Where(c => Vector3.Distance(c.transform.position, pos) <= range)
                    .OrderBy(c => Vector3.Distance(c.transform.position, pos))
                    .ToList();
            }
            if (now - usableAt > 0.25f) // access + IsInUse re-checked at most every 0.25s
            {
                usableAt = now;
                long id = p.GetPlayerID();
                // IsInUse drops chests that someone has open at that moment.
                usable = cache.Where(c => c != null && !c.IsInUse() && HasAccess(c, id)).ToList();
            }
            return usable;
        }

        private static bool HasAccess(Container c, long playerId)
        {
            if (checkAccess == null) return true; // fail open if the method changed
            // Passes the player id to CheckAccess. Any exception from the call counts as no
            // access.
            try { return (bool)checkAccess.Invoke(c, new object[] { playerId }); }
            catch { return false; }
        }

        private static List<Container> allContainers = new List<Container>();
        private static float allAt = -99f;

        // Accessible, unused containers within range, nearest first.
        public static List<Container> Within(float range)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return new List<Container>();
            float now = Time.realtimeSinceStartup;
            if (now - allAt > 1f)
            {
                allAt = now;
                allContainers = UnityEngine.Object.FindObjectsOfType<Container>()
                    .Where(c => c != null && c.GetInventory() != null && c.GetComponent<TombStone>() == null)
                    .ToList();
            }
            Vector3 pos = p.transform.position;
            long id = p.GetPlayerID();
            return allContainers
                .Where(c => c != null && Vector3.Distance(c.transform.position, pos) <= range && !c.IsInUse() && HasAccess(c, id))
                .OrderBy(c => Vector3.Distance(c.transform.position, pos))
                .ToList();
        }

        // The game ignores inventory changes from a non-owner for synced containers.
        public static void Claim(Container c)
        {
            // m_nview is read through Traverse. Ownership is claimed only when the view exists and
            // is valid.
            ZNetView view = Traverse.Create(c).Field("m_nview").GetValue<ZNetView>();
            if (view != null && view.IsValid()) view.ClaimOwnership();
        }

        public static void Save(Container c)
        {
            // Invokes the container's Save method by reflection, which writes the changed
            // inventory back.
            Traverse.Create(c).Method("Save").GetValue();
        }

        public static int CountInChests(string name, int quality, bool matchWorldLevel)
        {
            int sum = 0;
            // Raw stays raised while the chests are counted, so no pooling postfix adds anything
            // to these counts. The finally block keeps Raw balanced if a count throws.
            Raw++;
            try { foreach (var c in Nearby()) sum += c.GetInventory().CountItems(name, quality, matchWorldLevel); }
            finally { Raw--; }
            return sum;
        }

        /// <summary>
        /// Walks the usable chests nearest first and takes min(available, remaining) from each.
        /// Example: 5 needed, the nearest chest holds 3 and the next holds 10, so 3 come from the
        /// first and 2 from the second. If the chests hold too little, the rest of the amount is
        /// left untaken and no error is raised.
        /// </summary>
        public static void TakeFromChests(string name, int amount, int quality, bool matchWorldLevel)
        {
            Raw++;
            try
            {
                foreach (var c in Nearby())
                {
                    if (amount <= 0) break;
                    Inventory inv = c.GetInventory();
                    int avail = Mathf.Min(inv.CountItems(name, quality, matchWorldLevel), amount);
                    if (avail <= 0) continue;
                    ZNetView view = Traverse.Create(c).Field("m_nview").GetValue<ZNetView>();
                    // Ownership is claimed before the removal so that the change to the synced
                    // inventory is kept.
                    if (view != null && view.IsValid()) view.ClaimOwnership();
                    // Raw is raised here, so RemoveItemPatch does not track this removal from a
                    // chest.
                    inv.RemoveItem(name, avail, quality, matchWorldLevel);
                    Save(c);
                    amount -= avail;
                }
                // Expiring the usable list makes the next Nearby call re-check the containers it
                // just changed.
                usableAt = -99f; // our removals changed the containers immediately
            }
            finally { Raw--; }
        }
    }

    [HarmonyPatch(typeof(Inventory), "CountItems")]
    internal static class CountPatch
    {
        /// <summary>
        /// __0, __1 and __2 are the item name, quality and world-level flag passed to CountItems.
        /// The chest total is added to the player's own count.
        /// </summary>
        static void Postfix(Inventory __instance, string __0, int __1, bool __2, ref int __result)
        {
            // The cheap counter checks come before Enabled, which can run the one-time plugin
            // scan.
            if (ChestCrafting.Scope <= 0 || ChestCrafting.Raw > 0 || !ChestCrafting.Enabled) return;
            if (!IsPlayerInv(__instance)) return;
            __result += ChestCrafting.CountInChests(__0, __1, __2);
        }

        private static bool IsPlayerInv(Inventory inv)
        {
            return Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory();
        }
    }

    [HarmonyPatch(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) })]
    internal static class HaveItemPatch
    {
        static void Postfix(Inventory __instance, string __0, bool __1, ref bool __result)
        {
            // Only a false answer is reconsidered. The chest count uses quality -1 and the
            // caller's flag.
            if (__result || ChestCrafting.Scope <= 0 || ChestCrafting.Raw > 0 || !ChestCrafting.Enabled) return;
            if (Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetInventory()) return;
            __result = ChestCrafting.CountInChests(__0, -1, __1) > 0;
        }
    }

    [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class RemoveItemPatch
    {
        // Only inside ConsumeResources and only for the local player's inventory: the
        // prefix records the real count so the postfix can see what was actually removed.
        static void Prefix(Inventory __instance, string __0, int __2, bool __3, ref int __state)
        {
            // -1 tells the postfix that this call is not tracked.
            __state = -1;
            if (ChestCrafting.Consuming <= 0 || ChestCrafting.Raw > 0 || !ChestCrafting.Enabled) return;
            if (Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetInventory()) return;
            ChestCrafting.Raw++;
            // Raw is raised so the count is the player's own, even if Scope is also raised during
            // the payment.
            try { __state = __instance.CountItems(__0, __2, __3); }
            finally { ChestCrafting.Raw--; }
        }

        static void Postfix(Inventory __instance, string __0, int __1, int __2, bool __3, int __state)
        {
            if (__state < 0) return;
            ChestCrafting.Raw++;
            int after;
            try { after = __instance.CountItems(__0, __2, __3); }
            finally { ChestCrafting.Raw--; }
            // The result is what was actually removed minus what was asked for. Example: the
            // player holds 3 and 5 are to be removed, so the state is 3, after is 0 and the
            // deficit is 3 - 0 - 5 = -2, which takes 2 from the chests. Holding 8 gives a deficit
            // of 0 and nothing is taken.
            int deficit = (__state - after) - __1;
            if (deficit < 0) // player ran short: rest from the chests
            {
                ChestCrafting.TakeFromChests(__0, -deficit, __2, __3);
            }
        }
    }

    // Marks the span of Player.ConsumeResources so RemoveItem can fall back to the chests.
    [HarmonyPatch]
    internal static class ConsumePatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Yields every overload named ConsumeResources, public or not.
            foreach (MethodInfo m in typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (m.Name == "ConsumeResources") yield return m;
        }

        static void Prefix()
        {
            ChestCrafting.Consuming++;
        }

        static void Finalizer()
        {
            // Harmony runs a Finalizer even when the patched method throws, so the counter cannot
            // be left raised.
            ChestCrafting.Consuming--;
        }
    }

    // Raises Scope while requirement checks, the crafting window and the build HUD run,
    // so their item counts include the nearby chests.
    [HarmonyPatch]
    internal static class ScopePatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Missing targets are skipped with a warning instead of failing the whole
            // method enumeration.
            var found = new List<MethodBase>();
            foreach (MethodInfo m in typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (m.Name == "HaveRequirements" || m.Name == "HaveRequirementItems") found.Add(m);
            foreach (string n in new[] { "UpdateRecipe", "SetupRequirement", "OnCraftPressed", "DoCrafting" })
                found.Add(AccessTools.Method(typeof(InventoryGui), n));
            foreach (string n in new[] { "SetupPieceInfo", "UpdateBuild" })
                found.Add(AccessTools.Method(typeof(Hud), n));
            foreach (MethodBase t in found)
            {
                if (t == null) { Plugin.Log.LogWarning("Chest crafting: a game method was not found; part of the feature may not work."); continue; }
                yield return t;
            }
        }

        static void Prefix()
        {
            ChestCrafting.Scope++;
        }

        static void Finalizer()
        {
            ChestCrafting.Scope--;
        }
    }

    // Appends the inventory-plus-containers total in yellow next to the vanilla amount.
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class ChestCraftingRequirementTotal
    {
        /// <summary>
        /// __0 is the requirement row, __1 the requirement and __2 the player. Harmony runs
        /// postfixes before finalizers, so ScopePatch's Scope is still raised here, which is why
        /// the player's own count is taken under Raw.
        /// </summary>
        static void Postfix(Transform __0, Piece.Requirement __1, Player __2)
        {
            try
            {
                if (!ChestCrafting.Enabled || __0 == null || __1 == null || __1.m_resItem == null || __2 == null) return;
                Transform amt = __0.Find("res_amount");
                TMPro.TMP_Text t = amt?.GetComponent<TMPro.TMP_Text>();
                // nothing when the vanilla amount is hidden
                if (t == null || !t.gameObject.activeSelf) return;
                string iname = __1.m_resItem.m_itemData.m_shared.m_name;
                ChestCrafting.Raw++;
                int have;
                try { have = __2.GetInventory().CountItems(iname, -1, true); }
                finally { ChestCrafting.Raw--; }
                // Example: 4 in the player's inventory and 6 in the chests shows "(10)" after the
                // vanilla amount.
                int total = have + ChestCrafting.CountInChests(iname, -1, true);
                t.richText = true;
                t.text += " <color=#FFD54A>(" + total + ")</color>";
            }
            catch (Exception e)
            {
                // Errors are logged and not thrown into the crafting UI.
                Plugin.Log.LogWarning("Chest crafting total: " + e.Message);
            }
        }
    }
}
