using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Player inventory bigger than the stock 4 rows, up to 6 more. The grid
    /// takes its size from the inventory's height, so raising the height (and
    /// the size of the stock UI panel) is all it takes.
    /// </summary>
    public static class ExtraRows
    {
        public static int BaseRows = 4;
        public static int Rows
        {
            // Example: 4 base rows, 3 extra rows and 1 reserved give a height of 8. Extra rows are
            // capped at 0..6.
            get { return BaseRows + Mathf.Clamp(Plugin.ExtraInventoryRows.Value, 0, 6) + EquipSlots.Reserved; }
        }

        static Inventory Inv
        {
            get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null; }
        }

        public static void Apply()
        {
            var inv = Inv;
            if (inv == null) return;
            var h = Rows;
            // When the height already matches, only the applied marker is updated, so Tick stops
            // calling again.
            var rows = EquipSlots.VisibleRows;
            if (inv.GetHeight() == h) { applied = h; visible = rows; return; }

            // The height field is written directly; the grid then sizes itself from it.
            Traverse.Create(inv).Field("m_height").SetValue(h);

            // With the equipment panel the reserved rows sit under the visible ones: their items
            // move with them, and the items of removed visible rows are placed again.
            var shift = Plugin.EquipmentPanel.Value && visible >= 0 ? rows - visible : 0;
            var reserved = inv.GetAllItems().Where(i => shift != 0 && i.m_gridPos.y >= visible).ToList();
            foreach (var it in reserved) it.m_gridPos.y += shift;

            // Anything below the last row is placed again, or dropped if it
            // no longer fits.
            foreach (var it in inv.GetAllItems().Where(i => i.m_gridPos.y >= h
                || (shift < 0 && i.m_gridPos.y >= rows && !reserved.Contains(i))).ToList())
            {
                inv.RemoveItem(it);
                // An item with no free slot is dropped just above the player instead of being
                // lost.
                if (!inv.AddItem(it))
                    ItemDrop.DropItem(it, it.m_stack,
                        Player.m_localPlayer.transform.position + Vector3.up, Quaternion.identity);
            }

            applied = h;
            visible = rows;
            // The changed callback is raised so the grid and others redraw at the new height.
            var cb = Traverse.Create(inv).Field("m_onChanged").GetValue<Action>();
            if (cb != null) cb();
            Plugin.Log.LogInfo("Inventory rows: " + h);
        }

        static int applied = -1, visible = -1;
        static float nextTick;

        public static void Tick()
        {
            // Checked at most once per second; Apply runs only while the applied height differs
            // from Rows.
            if (Time.realtimeSinceStartup < nextTick) return;
            nextTick = Time.realtimeSinceStartup + 1f;
            if (Player.m_localPlayer != null && applied != Rows) Apply();
        }

        /// <summary>Makes the next tick apply the height again.</summary>
        public static void Reset() { applied = -1; }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    static class ExtraRowsOnLoad
    {
        static void Prefix(Player __instance)
        {
            var inv = __instance.GetInventory();
            if (inv != null)
                Traverse.Create(inv).Field("m_height").SetValue(ExtraRows.Rows);
        }

        static void Postfix() { ExtraRows.Reset(); }
    }

    // A height set on the player inventory becomes the base, and the extra
    // rows are added on top of it.
    [HarmonyPatch(typeof(Inventory), "SetHeight")]
    static class ExtraRowsSetHeight
    {
        static void Prefix(Inventory __instance, ref int __0)
        {
            // Only an inventory 8 wide named "Inventory" is treated as the player's; any other
            // keeps the height it is given.
            if (__instance.GetWidth() != 8 || __instance.GetName() != "Inventory") return;
            // The height asked for becomes the new base, and the returned height adds the extra
            // rows on top.
            ExtraRows.BaseRows = __0;
            __0 = ExtraRows.Rows;
        }
    }

    // Any inventory 8 wide and at least 4 high is loaded at the largest
    // height, so items on extra rows are not clipped by the loader. The
    // player inventory then gets its height applied again; any other keeps
    // the height it had before the load.
    [HarmonyPatch]
    static class ExtraRowsOnInventoryLoad
    {
        public const int MaxRows = 18;
        static bool logged;

        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in typeof(Inventory).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (m.Name == "Load") yield return m;
        }

        static void Prefix(Inventory __instance, out int __state)
        {
            __state = -1;
            // __state of -1 marks an inventory that was left untouched, so Postfix does nothing.
            if (__instance == null || __instance.GetWidth() != 8 || __instance.GetHeight() < 4) return;
            __state = __instance.GetHeight();
            Traverse.Create(__instance).Field("m_height").SetValue(ExtraRowsOnInventoryLoad.MaxRows);
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo("Inventory.Load: '" + __instance.GetName() + "' "
                    + __instance.GetWidth() + "x" + __state + " loaded with " + ExtraRowsOnInventoryLoad.MaxRows + " rows");
            }
        }

        static void Postfix(Inventory __instance, int __state)
        {
            if (__state < 0) return;
            // The player inventory is not restored; the next tick applies the configured rows and
            // moves any item beyond them.
            if (__instance.GetName() == "Inventory") { ExtraRows.Reset(); return; }
            Traverse.Create(__instance).Field("m_height").SetValue(__state);
        }
    }

    // The player's inventory gets the extra rows before the profile's player
    // data is loaded into it.
    [HarmonyPatch]
    static class ExtraRowsOnProfileLoad
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            var m = AccessTools.Method(typeof(PlayerProfile), "LoadPlayerData");
            if (m != null) yield return m;
            else Plugin.Log.LogWarning("Extra rows: PlayerProfile.LoadPlayerData not found");
        }

        static void Prefix(Player __0)
        {
            var inv = __0 != null ? __0.GetInventory() : null;
            if (inv != null)
                Traverse.Create(inv).Field("m_height").SetValue(ExtraRows.Rows);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class ExtraRowsOnSpawn
    {
        static void Postfix() { ExtraRows.Reset(); }
    }

    // The stock panel is sized for 4 rows; grow it by one element per extra
    // row. A size is only written when it differs from the wanted one.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    static class ExtraRowsGui
    {
        static readonly System.Collections.Generic.Dictionary<RectTransform, float> baseHeight
            = new System.Collections.Generic.Dictionary<RectTransform, float>();

        // The first height seen for a rectangle is its base.
        static void Resize(RectTransform rt, float add)
        {
            float b;
            // The base is the first height seen; later calls compare against it, so resizing never
            // accumulates.
            if (!baseHeight.TryGetValue(rt, out b)) baseHeight[rt] = b = rt.sizeDelta.y;
            if (Mathf.Approximately(rt.sizeDelta.y, b + add)) return;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, b + add);
        }

        static bool dumped;

        static void Postfix(InventoryGui __instance)
        {
            try
            {
                Ui.PlaceRepairButton();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Repair button placement: " + e.Message);
            }

            try
            {
                var root = __instance.m_player;
                var grid = __instance.m_playerGrid;
                if (root == null || grid == null) return;

                var extra = Mathf.Clamp(Plugin.ExtraInventoryRows.Value, 0, 6);
                // Example: 3 extra rows with an element spacing of 70 grow the panel by 210.
                var add = extra * grid.m_elementSpace;

                // Only a panel that is not stretched vertically is resized.
                if (root.anchorMin.y == root.anchorMax.y)
                    Resize(root, add);

                // Tall, not stretched background children grow with it,
                // found by name.
                foreach (Transform child in root)
                {
                    var rt = child as RectTransform;
                    if (rt == null) continue;
                    bool notStretched = rt.anchorMin.y == rt.anchorMax.y;
                    var n = rt.name.ToLowerInvariant();
                    // Only children at least 150 high are grown, which keeps small icons and
                    // labels with matching names their size.
                    bool tall = rt.sizeDelta.y >= 150f;
                    bool named = n.Contains("bkg") || n.Contains("background")
                        || n.Contains("panel") || n.Contains("bg");
                    if (notStretched && tall && named) Resize(rt, add);
                }

                // The layout is logged once, the first time the visible panel has extra rows.
                if (extra > 0 && !dumped && InventoryGui.IsVisible())
                {
                    dumped = true;
                    var b = new System.Text.StringBuilder("Inventory panel layout: " + root.name + " size "
                        + root.sizeDelta + " anchors " + root.anchorMin + "/" + root.anchorMax);
                    foreach (Transform child in root)
                    {
                        var rt = child as RectTransform;
                        if (rt != null) b.Append("\n  " + rt.name + " size " + rt.sizeDelta + " anchors "
                            + rt.anchorMin + "/" + rt.anchorMax);
                    }
                    Plugin.Log.LogInfo(b.ToString());
                }

            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ExtraRowsGui: " + e.Message);
            }
        }
    }
}
