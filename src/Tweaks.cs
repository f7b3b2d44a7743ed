/*
 * Applies gameplay toggles taken from plugin config values. Harmony patches keep fireplaces on
 * infinite fuel, skip cooking-station fuel updates and scale item weights returned by GetWeight.
 * ItemTweaks is polled through Tick: it rewrites max stack sizes in ObjectDB and pokes the local
 * inventory when the weight multiplier changes. Original fireplace flags and stack sizes are
 * remembered on first sight, so multipliers always apply to the base values.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ValheimReforged
{
    // ---- INFINITE FUEL -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    static class FireplaceInfiniteFuel
    {
        static readonly Dictionary<Fireplace, bool> original = new Dictionary<Fireplace, bool>();
        static void Prefix(Fireplace __instance)
        {
            // The first call for each fireplace records its own flag, so fireplaces that already
            // had infinite fuel keep it after the toggle is turned off.
            if (!original.TryGetValue(__instance, out bool orig)) { orig = __instance.m_infiniteFuel; original[__instance] = orig; }
            __instance.m_infiniteFuel = orig || Plugin.InfiniteFuel.Value;
        }
    }

    /// <summary>
    /// A false return from a Harmony prefix suppresses the original method.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "UpdateFuel")]
    static class CookingInfiniteFuel
    {
        // Skip the cooking station's fuel update while the toggle is on.
        static bool Prefix() { return !Plugin.InfiniteFuel.Value; }
    }

    // ---- ITEM STACKS + WEIGHT ------------------------------------------------------------------
    public static class ItemTweaks
    {
        /// <summary>
        /// The -1 sentinels make the first comparison with any real multiplier differ, which forces
        /// one apply.
        /// </summary>
        static float nextTick, appliedStack = -1f, appliedWeight = -1f;
        static readonly Dictionary<ItemDrop.ItemData.SharedData, int> originalStack = new Dictionary<ItemDrop.ItemData.SharedData, int>();

        public static void Tick()
        {
            // Runs at most once per real-time second, regardless of frame rate.
            if (UnityEngine.Time.realtimeSinceStartup < nextTick) return;
            nextTick = UnityEngine.Time.realtimeSinceStartup + 1f;
            RefreshWeight();
            // Multipliers below 1 are raised to 1, so stacks never shrink below their originals.
            float m = UnityEngine.Mathf.Max(1f, Plugin.ItemStackMultiplier.Value);
            if (UnityEngine.Mathf.Approximately(m, appliedStack) || ObjectDB.instance == null) return;
            ApplyStack(m);
        }

        static void RefreshWeight()
        {
            float w = Plugin.ItemWeightMultiplier.Value;
            Player p = Player.m_localPlayer;
            // The applied weight is recorded before the inventory check, so a null inventory is
            // not retried until the multiplier changes again.
            if (p == null || UnityEngine.Mathf.Approximately(w, appliedWeight)) return;
            appliedWeight = w;
            Inventory inv = p.GetInventory(); if (inv == null) return;
            Traverse t = Traverse.Create(inv);
            // Calls whichever of UpdateTotalWeight or Changed the inventory type has, found by
            // reflection.
            if (t.Method("UpdateTotalWeight").MethodExists()) t.Method("UpdateTotalWeight").GetValue();
            else if (t.Method("Changed").MethodExists()) t.Method("Changed").GetValue();
        }

        public static void Reset() { appliedStack = -1f; }

        static void ApplyStack(float multiplier)
        {
            int changed = 0;
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null) continue;
                ItemDrop item = prefab.GetComponent<ItemDrop>(); if (item == null) continue;
                ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                // Each shared item data is scaled from its first recorded size, so going from x2
                // to x3 on a 50-stack gives 150, not 300.
                if (!originalStack.TryGetValue(shared, out int orig)) originalStack[shared] = orig = shared.m_maxStackSize;
                if (orig <= 1) continue;                                  // never make non-stackables stackable
                // The result is rounded and clamped to 1–100000; for example, 20 × 2.5 = 50.
                int target = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(orig * multiplier), 1, 100000);
                if (shared.m_maxStackSize != target) { shared.m_maxStackSize = target; changed++; }
            }
            appliedStack = multiplier;
            Plugin.Log.LogInfo("Item stacks x" + multiplier + " applied (" + changed + " items changed).");
        }
    }

    /// <summary>
    /// A new ObjectDB may hold unscaled items, so the applied value is cleared and the next Tick
    /// rescales them.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class StackOnObjectDb { static void Postfix() { ItemTweaks.Reset(); } }

    [HarmonyPatch]
    static class ItemWeightPatch
    {
        /// <summary>
        /// Patches every float-returning instance overload of GetWeight, public or not.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in typeof(ItemDrop.ItemData).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                if (m.Name == "GetWeight" && m.ReturnType == typeof(float)) yield return m;
        }
        static void Postfix(ref float __result)
        {
            float mult = Plugin.ItemWeightMultiplier.Value;
            // Negative multipliers count as 0; a 10-weight item becomes 5 at 0.5.
            if (mult != 1f) __result *= UnityEngine.Mathf.Max(0f, mult);
        }
    }
}
