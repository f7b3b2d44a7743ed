/*
 * Lets this client keep its smelters stocked and emptied from nearby containers. The update
 * postfix passes each smelter to Run, which throttles per smelter and then adds fuel and ore one
 * unit at a time through TakeAndRun. TakeAndRun calls the smelter's own add RPC and then takes the
 * unit out of a container. The spawn prefix asks StoreOutput to put the finished product into a
 * container instead. Which item names may be fed is set by a configurable regex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged;

// Smelters in range fill themselves with fuel and ore from the same containers the cookers use.
// The add RPCs are called reflectively, at most once every SmelterInterval seconds per smelter.
// Windmills are skipped, which they inherit from Smelter and run on wind instead.
[HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
static class SmelterTick
{
    static void Postfix(Smelter __instance) => Smelting.Run(__instance);
}

[HarmonyPatch(typeof(Smelter), "Spawn")]
static class SmelterSpawn
{
    static bool Prefix(Smelter __instance, string ore, int stack)
    {
        // A stored output returns false, which skips the game's Spawn; if storing throws, true
        // lets the game drop the item as usual.
        try { return !Smelting.StoreOutput(__instance, ore, stack); }
        catch (Exception e) { Plugin.Log.LogWarning($"Smelting output: {e}"); return true; }
    }
}

internal static class Smelting
{
    static readonly MethodInfo addOre = AccessTools.Method(typeof(Smelter), "RPC_AddOre");
    static readonly MethodInfo addFuel = AccessTools.Method(typeof(Smelter), "RPC_AddFuel");
    static readonly MethodInfo allowedOre = AccessTools.Method(typeof(Smelter), "IsItemAllowed", new[] { typeof(string) });
    static readonly MethodInfo conversionOf = AccessTools.Method(typeof(Smelter), "GetItemConversion");
    /// <summary>
    /// Next allowed run time per smelter, in realtimeSinceStartup seconds.
    /// </summary>
    static readonly Dictionary<Smelter, float> nextRun = new();
    static Regex rx;
    static string rxSource;
    /// <summary>
    /// rxSource is set before the Regex is built, so an invalid pattern keeps the fallback regex
    /// (Wood, Coal, or names ending in Ore or Scrap) without retrying until the setting text
    /// changes.
    /// </summary>
    static bool Wanted(string name)
    {
        if (rx == null || rxSource != Plugin.SmelterInputs.Value)
            try { rx = new Regex(rxSource = Plugin.SmelterInputs.Value, RegexOptions.IgnoreCase); }
            catch { rx = new Regex("^(Wood|Coal)$|Ore$|Scrap$", RegexOptions.IgnoreCase); }
        return rx.IsMatch(name);
    }

    // the first string parameter gets the item name, every other parameter its default
    static object[] Args(MethodInfo m, string name)
    {
        var ps = m.GetParameters();
        var args = new object[ps.Length];
        bool placed = false;
        for (int i = 0; i < ps.Length; i++)
        {
            var t = ps[i].ParameterType;
            // For a method taking (string, long) and name "CopperOre", the arguments become
            // ["CopperOre", 0]; with a null name the string parameter gets "" instead.
            if (t == typeof(string) && name != null && !placed) { args[i] = name; placed = true; }
            else
                args[i] = t == typeof(string) ? "" : t.IsValueType ? Activator.CreateInstance(t) : null;
        }
        return args;
    }

    public static void Run(Smelter sm)
    {
        if (!Plugin.SmelterAuto.Value || Player.m_localPlayer == null) return;
        if (sm.m_windmill != null) return;
        float now = Time.realtimeSinceStartup;
        if (nextRun.TryGetValue(sm, out var next) && now < next) return;
        // The next run time is set before the owner and container checks, so a smelter that fails
        // them also waits a full interval, never less than 0.5 seconds.
        nextRun[sm] = now + Mathf.Max(0.5f, Plugin.SmelterInterval.Value);
        var nv = Traverse.Create(sm).Field("m_nview").GetValue<ZNetView>();
        // Only the owner of the network object feeds, so two clients never both add to the same
        // smelter.
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        var chests = Cooking.Near(sm.transform.position, Plugin.SmelterRange.Value);
        if (chests.Count == 0) return;

        try
        {
            if (sm.m_fuelItem != null && Wanted(sm.m_fuelItem.name) && addFuel != null)
            {
                // Fuel is added only while a whole unit still fits: with m_maxFuel 20 and 19.5
                // fuel the loop stops. Guard caps each run at 20 units.
                for (int guard = 0; Traverse.Create(sm).Method("GetFuel").GetValue<float>() + 1 <= sm.m_maxFuel && guard++ < 20;)
                {
                    if (!TakeAndRun(chests, sm.m_fuelItem.name, () => addFuel.Invoke(sm, Args(addFuel, null)))) break;
                }
            }
            if (addOre != null && allowedOre != null)
            {
                for (int guard = 0; Traverse.Create(sm).Method("GetQueueSize").GetValue<int>() < sm.m_maxOre && guard++ < 20;)
                {
                    string ore = null;
                    foreach (var c in chests)
                    {
                        // The fuel item is excluded so that it is never also fed as ore, and the
                        // smelter's IsItemAllowed must accept the name.
                        var it = c.GetInventory().GetAllItems().FirstOrDefault(i =>
                            i.m_dropPrefab != null && Wanted(i.m_dropPrefab.name)
                            && (sm.m_fuelItem == null || i.m_dropPrefab.name != sm.m_fuelItem.name)
                            && (bool)allowedOre.Invoke(sm, new object[] { i.m_dropPrefab.name }));
                        if (it != null) { ore = it.m_dropPrefab.name; break; }
                    }
                    if (ore == null) break;
                    if (!TakeAndRun(chests, ore, () => addOre.Invoke(sm, Args(addOre, ore)))) break;
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Smelting: {e}"); }
    }

    // Feeds one unit from the first container that holds the item and removes it from there.
    static bool TakeAndRun(List<Container> chests, string name, Action action)
    {
        foreach (var c in chests)
        {
            var inv = c.GetInventory();
            var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name);
            if (item == null) continue;
            // The RPC runs before the unit is removed, so if the call throws, the item stays in
            // the container and Run's catch logs it.
            action();
            ChestCrafting.Claim(c);
            inv.RemoveItem(item, 1);
            ChestCrafting.Save(c);
            return true;
        }
        return false;
    }

    // Output goes into a container in range, preferring one that already holds the item;
    // false lets the smelter drop it as usual.
    public static bool StoreOutput(Smelter sm, string ore, int stack)
    {
        if (!Plugin.SmelterAuto.Value || !Plugin.SmelterStoreOutput.Value) return false;
        if (Player.m_localPlayer == null || conversionOf == null) return false;
        var conv = conversionOf.Invoke(sm, new object[] { ore });
        if (conv == null) return false;
        var to = AccessTools.Field(conv.GetType(), "m_to").GetValue(conv) as ItemDrop;
        if (to == null) return false;
        string prefab = to.gameObject.name;
        string shared = to.m_itemData.m_shared.m_name;
        var chests = Cooking.Near(sm.transform.position, Plugin.SmelterRange.Value);
        var prefabObj = to.gameObject;
        // Containers already holding the product come first; the rest keep the order Cooking.Near
        // gave them, because OrderBy is stable.
        foreach (var c in chests.OrderBy(c => c.GetInventory().HaveItem(shared) ? 0 : 1))
        {
            var inv = c.GetInventory();
            // A container must take the whole stack; the stack is never split across containers.
            if (!inv.CanAddItem(prefabObj, stack)) continue;
            ChestCrafting.Claim(c);
            inv.AddItem(prefab, stack, 1, 0, 0L, "");
            ChestCrafting.Save(c);
            return true;
        }
        return false;
    }
}
