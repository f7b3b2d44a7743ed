using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// "Repair All" on station open: while the station reports repairable items, run the
    /// game's own repair routine, once per station visit.
    /// </summary>
    public static class AutoRepair
    {
        private static CraftingStation lastStation;
        private static float nextTick;

        public static void Tick()
        {
            if (!Plugin.AutoRepairEnabled.Value || Time.realtimeSinceStartup < nextTick)
            {
                return;
            }
            // Checks about three times a second on the real-time clock, so it keeps running even
            // when game time is paused or slowed.
            nextTick = Time.realtimeSinceStartup + 0.3f;

            Player p = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            CraftingStation station = p != null ? p.GetCurrentCraftingStation() : null;

            if (p == null || gui == null || station == null || !InventoryGui.IsVisible())
            {
                // Resetting on close means the next time any station is opened counts as a new
                // visit, including the same one.
                lastStation = null;
                return;
            }

            // One run per station visit, not every frame the menu is open.
            if (station == lastStation)
            {
                return;
            }
            lastStation = station;

            // The repair methods are reached by name through reflection; if they are not found,
            // the loop ends at once and nothing is repaired.
            Traverse t = Traverse.Create(gui);
            Plugin.Log.LogInfo("Auto repair: station " + station.name + ", has repairable items: " + (t.Method("HaveRepairableItems").MethodExists() ? t.Method("HaveRepairableItems").GetValue<bool>().ToString() : "method not found"));

            // RepairOneItem is the game's own path: it repairs one damaged item.
            // Repeat until the station reports nothing left to do.
            int count = 0;
            // Capped at 200 passes so a repair that never clears the repairable state cannot loop
            // forever.
            for (int i = 0; i < 200; i++)
            {
                Traverse have = t.Method("HaveRepairableItems");
                if (!have.MethodExists() || !have.GetValue<bool>())
                {
                    break;
                }
                t.Method("RepairOneItem").GetValue();
                count++;
            }

            if (count > 0)
            {
                Plugin.Log.LogInfo("Auto repair: " + count + " item(s) repaired");
            }
        }
    }
}
