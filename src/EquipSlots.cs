using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Equipment panel for the player inventory. Two rows below the visible grid are reserved. The first
    /// row holds the equipped vanilla items (helmet/chest/legs/shoulder/utility/trinket). The second holds
    /// the extra items (ring, lucky, wisp), which are matched by a configurable rule against the prefab
    /// name or the item name. Items in the extra cells apply their equip status effect.
    /// </summary>
    public static class EquipSlots
    {
        public static readonly string[] VanillaIds = { "helmet", "chest", "legs", "shoulder", "utility", "amulet" };
        public static readonly string[] ExtraIds = { "ring", "lucky", "wisp" };
        public static readonly string[] AllIds = { "helmet", "chest", "legs", "shoulder", "utility", "ring", "lucky", "wisp", "amulet" };

        private static readonly Dictionary<string, int> cycle = new Dictionary<string, int>();
        private static float nextTick;
        private static Player migratedFor;

        // Two reserved rows while the equipment panel is on.
        public static int Reserved => Plugin.EquipmentPanel.Value ? 2 : 0;
        public static int VisibleRows => ExtraRows.BaseRows + Mathf.Clamp(Plugin.ExtraInventoryRows.Value, 0, 6);
        public static bool IsExtra(string id) => Array.IndexOf(ExtraIds, id) >= 0;

        // Vanilla cells sit in the first reserved row, extra cells in the row below it.
        private static Vector2i Cell(string id) => Array.IndexOf(VanillaIds, id) >= 0
            ? new Vector2i(Array.IndexOf(VanillaIds, id), VisibleRows)
            : new Vector2i(Array.IndexOf(ExtraIds, id), VisibleRows + 1);
        private static Inventory Inv => Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;

        // Editable ids: by prefab name or name. A bad regex just matches nothing rather than breaking the UI.
        private static string Rule(string id) =>
            id == "ring" ? Plugin.EquipRuleRing.Value : id == "lucky" ? Plugin.EquipRuleLucky.Value
            : id == "wisp" ? Plugin.EquipRuleWisp.Value : "";

        public static bool Matches(string id, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
                return false;
            string rule = Rule(id);
            if (string.IsNullOrEmpty(rule))
                return false;
            try
            {
                var re = new Regex(rule, RegexOptions.IgnoreCase);
                return re.IsMatch(item.m_dropPrefab.name) || re.IsMatch(Localization.instance.Localize(item.m_shared.m_name));
            }
            catch { return false; }
        }

        private static ItemDrop.ItemData.ItemType VanillaType(string id) => id switch
        {
            "helmet" => ItemDrop.ItemData.ItemType.Helmet,
            "chest" => ItemDrop.ItemData.ItemType.Chest,
            "legs" => ItemDrop.ItemData.ItemType.Legs,
            "shoulder" => ItemDrop.ItemData.ItemType.Shoulder,
            "amulet" => ItemDrop.ItemData.ItemType.Trinket,
            _ => ItemDrop.ItemData.ItemType.Utility,
        };
        /// <summary>
        /// A utility item matching the wisp rule belongs in the wisp cell, so it is kept out of the
        /// utility cell.
        /// </summary>
        private static bool VanillaFits(string id, ItemDrop.ItemData it) =>
            it.m_shared.m_itemType == VanillaType(id) && !(id == "utility" && Matches("wisp", it));

        public static ItemDrop.ItemData Equipped(string id)
        {
            var inv = Inv;
            return inv?.GetAllItems().FirstOrDefault(it => it.m_equipped && VanillaFits(id, it));
        }
        public static List<ItemDrop.ItemData> Candidates(string id)
        {
            var inv = Inv;
            if (inv == null)
                return new List<ItemDrop.ItemData>();
            var all = inv.GetAllItems();
            return IsExtra(id)
                ? all.Where(it => !it.m_equipped && Matches(id, it) && !IsAt(it, id)).ToList()
                : all.Where(it => !it.m_equipped && VanillaFits(id, it)).ToList();
        }
        private static bool IsAt(ItemDrop.ItemData it, string id)
        {
            var p = Cell(id);
            return it.m_gridPos.x == p.x && it.m_gridPos.y == p.y;
        }

        public static void ClickVanilla(string id)
        {
            var p = Player.m_localPlayer;
            if (p == null)
                return;
            var it = Equipped(id);
            if (it != null) { p.UnequipItem(it); Normalize(); return; }
            var cand = Candidates(id);
            if (cand.Count == 0)
                return;
            // Each click on an empty vanilla cell equips the next candidate in turn; with 3
            // candidates the counter 0,1,2,3 picks 0,1,2,0.
            cycle.TryGetValue(id, out int i);
            cycle[id] = i + 1;
            p.EquipItem(cand[i % cand.Count]);
            Normalize();
        }

        public static ItemDrop.ItemData InExtra(string id)
        {
            var inv = Inv;
            if (inv == null)
                return null;
            var p = Cell(id);
            var it = inv.GetItemAt(p.x, p.y);
            return it != null && Matches(id, it) ? it : null;
        }

        public static void Place(string id, ItemDrop.ItemData item)
        {
            var inv = Inv;
            if (inv == null || item == null || !Matches(id, item))
                return;
            // The cell is emptied first, so the new item never shares it with the old one; with
            // no room for the old one the new one stays where it is.
            Take(id);
            if (inv.GetItemAt(Cell(id).x, Cell(id).y) != null)
                return;
            // A stack goes in as a single coin/item; the rest stays where it was.
            if (item.m_stack > 1)
            {
                // Clone doesn't carry the drop prefab, and Matches needs it, so it is copied
                // across.
                var one = item.Clone();
                one.m_dropPrefab = item.m_dropPrefab;
                one.m_stack = 1;
                item.m_stack--;
                one.m_gridPos = Cell(id);
                // The one-item copy is added straight to the item list, which is why the change
                // event is raised by hand.
                inv.GetAllItems().Add(one);
            }
            else
            {
                item.m_gridPos = Cell(id);
            }
            Changed();
        }
        public static void Take(string id)
        {
            var it = InExtra(id);
            if (it != null)
                Relocate(it);
        }
        private static void Relocate(ItemDrop.ItemData it)
        {
            // FindEmptySlot is patched to search only the visible rows, so the free cell found
            // here is never another reserved cell.
            var free = HarmonyLib.Traverse.Create(Inv).Method("FindEmptySlot", new object[] { true }).GetValue<Vector2i>();
            if (free.x < 0 || free.y < 0)
            {
                Plugin.Log.LogWarning("No free inventory slot to move " + it.m_shared.m_name);
                return; // Nowhere to go — it stays where it is.
            }
            it.m_gridPos = free;
            Changed();
        }
        public static void Normalize()
        {
            var inv = Inv;
            // Until the inventory has grown by the reserved rows, cells would fall outside the
            // grid, so nothing is moved.
            if (inv == null || !Plugin.EquipmentPanel.Value || inv.GetHeight() < VisibleRows + Reserved)
                return;
            var moved = false;
            var armorRow = VisibleRows;
            var extraRow = VisibleRows + 1;
            // Equipped vanilla items go to their cell; whatever sits there gets moved out.
            for (int i = 0; i < VanillaIds.Length; i++)
            {
                var it = Equipped(VanillaIds[i]);
                if (it == null)
                    continue;
                var p = Cell(VanillaIds[i]);
                // Items already in their cell are skipped, so a settled layout doesn't trigger a
                // change event every tick.
                if (it.m_gridPos.x != p.x || it.m_gridPos.y != p.y)
                {
                    var there = inv.GetItemAt(p.x, p.y);
                    if (there != null && there != it)
                        Relocate(there);
                    it.m_gridPos = p;
                    moved = true;
                }
            }
            // Anything in the reserved rows that doesn't belong to its cell is moved out.
            foreach (var it in inv.GetAllItems().Where(it => it.m_gridPos.y >= armorRow).ToList())
            {
                // A row-one item stays only if it is equipped and of that column's type; a row-two
                // item stays only while it still matches that column's rule, so changing a rule in
                // the config evicts it on the next pass.
                bool fits = it.m_gridPos.y == armorRow
                    ? it.m_gridPos.x < VanillaIds.Length && it.m_equipped && VanillaFits(VanillaIds[it.m_gridPos.x], it)
                    : it.m_gridPos.y == extraRow
                        && it.m_gridPos.x < ExtraIds.Length && Matches(ExtraIds[it.m_gridPos.x], it);
                if (!fits)
                {
                    Relocate(it);
                    moved = true;
                }
            }
            if (moved)
                Changed();
        }
        private static void Changed()
        {
            var inv = Inv;
            if (inv == null)
                return;
            // m_onChanged is raised through reflection so the UI redraws after grid positions are
            // written directly.
            var f = HarmonyLib.Traverse.Create(inv).Field("m_onChanged").GetValue<Action>();
            if (f != null) f();
        }

        /// <summary>
        /// The effect name each extra cell applied is kept so it can be removed once the item
        /// leaves, even though the item is gone by then.
        /// </summary>
        private static readonly string[] appliedEffect = new string[ExtraIds.Length];
        private static void ApplyEffects()
        {
            var p = Player.m_localPlayer;
            if (p == null)
                return;
            var sem = p.GetSEMan();
            for (int i = 0; i < ExtraIds.Length; i++)
            {
                var it = InExtra(ExtraIds[i]);
                var se = it?.m_shared.m_equipStatusEffect;
                if (se == null)
                {
                    if (appliedEffect[i] != null)
                    {
                        sem.RemoveStatusEffect(appliedEffect[i].GetStableHashCode(), true);
                        appliedEffect[i] = null;
                    }
                }
                else
                {
                    // The add only happens when the effect is missing, so a repeat tick doesn't
                    // restart it. The effect of an item replaced in the cell is removed first.
                    if (appliedEffect[i] != null && appliedEffect[i] != se.name)
                        sem.RemoveStatusEffect(appliedEffect[i].GetStableHashCode(), true);
                    appliedEffect[i] = se.name;
                    if (!sem.HaveStatusEffect(se.NameHash()))
                        sem.AddStatusEffect(se);
                }
            }
        }

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || !Plugin.EquipmentPanel.Value)
                return;
            // Migration runs once per player object, so a new character or a reload in the same
            // session is migrated too.
            if (migratedFor != p)
            {
                migratedFor = p;
                MigrateOldStorage(p);
            }
            // While the rows are being changed, the cells wait for the new height.
            if (Time.realtimeSinceStartup < nextTick || p.GetInventory().GetHeight() != ExtraRows.Rows)
                return;
            // Normalizing and reapplying effects runs at most twice a second in real time.
            nextTick = Time.realtimeSinceStartup + 0.5f;
            Normalize();
            ApplyEffects();
        }

        /// <summary>Items from the old storage key come into the inventory (or are dropped at the player's
        /// feet when it is full) and the data goes away.</summary>
        public static void MigrateOldStorage(Player p)
        {
            if (!p.m_customData.TryGetValue("VR_Equip", out var s))
                return;
            // The key is removed before parsing, so a bad entry is not retried on every load.
            p.m_customData.Remove("VR_Equip");
            foreach (var part in s.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Entries without '=' or with an empty key are skipped; the text after '=' is
                // base64 item data.
                if (eq <= 0)
                    continue;
                try
                {
                    var it = Mail.BuildPublic(Mail.ReadItemPublic(new ZPackage(Convert.FromBase64String(part.Substring(eq + 1)))), out _);
                    if (it != null && !p.GetInventory().AddItem(it))
                        ItemDrop.DropItem(it, 1, p.transform.position + Vector3.up, Quaternion.identity);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Could not migrate a stored equipment item: {e.Message}"); }
            }
        }
    }

    /// <summary>
    /// Empty-slot searches on the player inventory only see the visible rows, so nothing lands in the
    /// reserved rows by accident.
    /// </summary>
    [HarmonyPatch]
    internal static class ReservedRowsPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in typeof(Inventory).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (m.Name == "FindEmptySlot" || m.Name == "HaveEmptySlot" || m.Name == "GetEmptySlots")
                    yield return m;
        }
        /// <summary>
        /// The game's own player inventory is the 8-wide one named "Inventory"; the height check
        /// keeps the patch off until the reserved rows exist.
        /// </summary>
        private static bool IsPlayerInv(Inventory inv) => inv != null && inv.GetName() == "Inventory" && inv.GetWidth() == 8 && EquipSlots.Reserved > 0
            && inv.GetHeight() >= EquipSlots.VisibleRows + EquipSlots.Reserved;
        private static void Prefix(Inventory __instance, ref int __state)
        {
            __state = -1;
            if (!IsPlayerInv(__instance))
                return;
            // The real height is stashed in __state and put back by the finalizer, which runs even
            // when the patched method throws, so the grid is never left shortened.
            __state = __instance.GetHeight();
            HarmonyLib.Traverse.Create(__instance).Field("m_height").SetValue(EquipSlots.VisibleRows);
        }
        /// <summary>
        /// __state stays -1 for other inventories, so only a height this patch changed is restored.
        /// </summary>
        private static void Finalizer(Inventory __instance, int __state)
        {
            if (__state >= 0)
                HarmonyLib.Traverse.Create(__instance).Field("m_height").SetValue(__state);
        }
    }

    /// <summary>
    /// The player grid is drawn without the reserved rows.
    /// </summary>
    [HarmonyPatch]
    internal static class GridHidesReservedRows
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var m = AccessTools.Method(typeof(InventoryGrid), "UpdateGui");
            if (m != null)
                yield return m;
            else
                Plugin.Log.LogWarning("Equipment panel: InventoryGrid.UpdateGui not found; equipped items will show in the grid");
        }
        private static void Prefix(InventoryGrid __instance, ref int __state)
        {
            __state = -1;
            var gui = InventoryGui.instance;
            if (gui == null || __instance != gui.m_playerGrid || EquipSlots.Reserved <= 0)
                return;
            // The height change and restore both go through the local player's inventory, which is
            // the one the player grid shows.
            var inv = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
            if (inv == null || inv.GetHeight() < EquipSlots.VisibleRows + EquipSlots.Reserved)
                return;
            __state = inv.GetHeight();
            HarmonyLib.Traverse.Create(inv).Field("m_height").SetValue(EquipSlots.VisibleRows);
        }
        private static void Finalizer(int __state)
        {
            if (__state < 0)
                return;
            var inv = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
            if (inv != null) HarmonyLib.Traverse.Create(inv).Field("m_height").SetValue(__state);
        }
    }

    /// <summary>
    /// After any equip or unequip by the local player the equipment cells are put back in order.
    /// </summary>
    [HarmonyPatch]
    internal static class EquipChangedPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in typeof(Humanoid).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (m.Name == "EquipItem" || m.Name == "UnequipItem")
                    yield return m;
        }
        private static void Postfix(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer)
                EquipSlots.Normalize();
        }
    }

    /// <summary>
    /// Upgrading replaces the item. An item that was equipped or sat in an extra cell is remembered
    /// beforehand, and the upgraded item is equipped or put in the same cell afterwards.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class UpgradeKeepsEquipped
    {
        private class State
        {
            public string Name;
            public int Quality;
            public bool Equipped;
            public string ExtraSlot;
        }
        private static void Prefix(InventoryGui __instance, ref State __state)
        {
            __state = null;
            try
            {
                var item = HarmonyLib.Traverse.Create(__instance).Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
                if (item == null || Player.m_localPlayer == null)
                    return;
                // The extra cell is looked up before crafting because the upgraded item is a new
                // object that won't be in it.
                var inExtra = EquipSlots.ExtraIds.FirstOrDefault(id => EquipSlots.InExtra(id) == item);
                if (!item.m_equipped && inExtra == null)
                    return;
                __state = new State { Name = item.m_shared.m_name, Quality = item.m_quality, Equipped = item.m_equipped, ExtraSlot = inExtra };
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Upgrade (before): {e.Message}"); }
        }
        private static void Postfix(State __state)
        {
            if (__state is null)
                return;
            try
            {
                var p = Player.m_localPlayer;
                if (p == null)
                    return;
                var newItem = p.GetInventory().GetAllItems()
                    .FirstOrDefault(i => i.m_shared.m_name == __state.Name && i.m_quality == __state.Quality + 1 && !i.m_equipped);
                if (newItem == null)
                    return;
                // An extra cell wins over equipping, so an item in a cell goes back to that cell.
                if (__state.ExtraSlot != null)
                    EquipSlots.Place(__state.ExtraSlot, newItem);
                else if (__state.Equipped)
                {
                    p.EquipItem(newItem);
                    EquipSlots.Normalize();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Upgrade (after): {e.Message}"); }
        }
    }
}
