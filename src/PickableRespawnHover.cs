/*
 * Harmony postfix on Pickable.GetHoverText that, for a picked plant with a respawn time, replaces
 * the hover text with its localized name and a countdown. It reads the picked flag and pick time
 * from the plant's ZDO and scales the delay by the growth multiplier. Missing data or any
 * exception leaves the original text.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    // Show the plant's respawn countdown in its hover prompt while it's waiting
    // to grow back.
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    internal static class PickableRespawnHover
    {
        private static void Postfix(Pickable __instance, ref string __result)
        {
            if (!Plugin.PlantTimerHover.Value || __instance.m_respawnTimeMinutes <= 0f)
            {
                return;
            }

            try
            {
                // m_nview is private, so Traverse reads it by reflection.
                ZNetView nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.GetZDO().GetBool("picked"))
                {
                    return;
                }

                // The pick time holds DateTime ticks; zero means none was recorded.
                long pickedTime = nview.GetZDO().GetLong("picked_time");
                if (pickedTime == 0L)
                {
                    return;
                }

                // Scale the respawn timer by the growth time multiplier.
                double time = __instance.m_respawnTimeMinutes * 60d * Plugin.GrowthTimeMultiplier.Value;
                // Ten minutes at multiplier 1.5 gives 900 s; 200 s after picking, 700 remain.
                double secondsLeft = time - (ZNet.instance.GetTime() - new System.DateTime(pickedTime)).TotalSeconds;
                if (secondsLeft < 0.0)
                {
                    secondsLeft = 0.0;
                }

                // Rounding up shows 0.2 s left as 1s.
                int totalSeconds = Mathf.CeilToInt((float)secondsLeft);
                // 700 becomes "11m 40s"; 45 stays "45s".
                string countdown = totalSeconds >= 60
                    ? totalSeconds / 60 + "m " + (totalSeconds % 60).ToString("00") + "s"
                    : totalSeconds + "s";

                string name = Localization.instance.Localize(__instance.GetHoverName());
                __result = name + "\n<color=#9fd87a>" + L.F("plant.ready_in", countdown) + "</color>";
            }
            catch
            {
            }
        }
    }
}
