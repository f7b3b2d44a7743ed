/*
 * Changes what death does to the local player. A prefix on CreateTombStone either keeps the
 * inventory or wipes it without a tombstone. A prefix/postfix pair on OnDeath snapshots food and
 * status effects and restores them once OnDeath has run, with Harmony's __state carrying the
 * snapshot between the two.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    // Death options for the local player: keep the inventory, or lose it without a tombstone.
    // Food and status effects are captured before OnDeath and put back afterwards.
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class DeathTombstone
    {
        private static bool Prefix(Player __instance)
        {
            if (!(__instance == Player.m_localPlayer && __instance.IsDead())) return true;
            // Keeping items takes priority over the no-tombstone option. Returning false skips the
            // tombstone step and leaves the inventory as it was.
            if (Plugin.DeathKeepItems.Value) return false;
            if (Plugin.DeathNoTombstone.Value)
            {
                __instance.GetInventory().RemoveAll();
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathKeepBuffs
    {
        /// <summary>
        /// Foods holds untyped entries because m_foods is read through a plain IList.
        /// </summary>
        private class Saved
        {
            public List<object> Foods;
            public List<StatusEffect> Effects;
        }

        /// <summary>
        /// __state stays null for any other character, which makes the postfix do nothing.
        /// </summary>
        private static void Prefix(Player __instance, ref Saved __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer) return;

            var s = new Saved();
            if (Plugin.DeathKeepFood.Value)
            {
                IList foods = Traverse.Create(__instance).Field("m_foods").GetValue<IList>();
                if (foods != null) s.Foods = foods.Cast<object>().ToList();
            }
            if (Plugin.DeathKeepEffects.Value)
            {
                // A separate list is taken so that the game's later clearing does not empty the
                // snapshot.
                s.Effects = new List<StatusEffect>(__instance.GetSEMan().GetStatusEffects());
            }
            __state = s;
        }

        private static void Postfix(Player __instance, Saved __state)
        {
            if (__state == null || __instance != Player.m_localPlayer) return;
            try
            {
                // The game has just emptied both lists, so put the same objects back rather than copies.
                if (__state.Foods != null)
                {
                    IList foods = Traverse.Create(__instance).Field("m_foods").GetValue<IList>();
                    if (foods != null)
                    {
                        foods.Clear();
                        foreach (object f in __state.Foods) foods.Add(f);
                    }
                }
                if (__state.Effects != null)
                {
                    var se = __instance.GetSEMan();
                    foreach (StatusEffect e in __state.Effects)
                    {
                        // An effect that is still present after death is not added again, matched
                        // by NameHash.
                        if (e != null && !se.HaveStatusEffect(e.NameHash())) se.AddStatusEffect(e, false, 0, 0f, -1);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Death rules: could not restore food/effects: " + e.Message);
            }
        }
    }
}
