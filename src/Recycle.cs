/*
 * Deletes the item being dragged in the inventory when the configured key is pressed, and returns
 * a share of the materials from its recipe. Tick checks the config, the local player, open UI,
 * chat, text input and a short cooldown. It then reads the drag state from InventoryGui and passes
 * it to DeleteAndRefund. That method scales the per-quality totals from Materials by the fraction
 * of a craft being dragged, the configured percentage and, optionally, the remaining durability.
 * It removes the item and clears the drag, then adds the refund to the player's inventory or drops
 * what does not fit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged;

/// <summary>
/// Press the Recycle hotkey while dragging an item in the inventory to delete it and get
/// back a slice of the crafting materials it was built from, based on its quality and wear.
/// </summary>
public static class Recycle
{
    /// <summary>
    /// Time.realtimeSinceStartup before which key presses are ignored; real time is not affected by
    /// Unity's time scale.
    /// </summary>
    private static float nextKey;

    public static void Tick()
    {
        // Recycling is off when disabled, unbound, with no local player, or while another mod
        // window is open.
        if (!Plugin.RecycleEnabled.Value || Plugin.RecycleKey.Value == KeyCode.None
            || Player.m_localPlayer == null || Ui.Open)
            return;
        // GetKeyDown is true only on the frame of the press, so holding the key recycles once per
        // press at most.
        if (!Input.GetKeyDown(Plugin.RecycleKey.Value) || Time.realtimeSinceStartup < nextKey)
            return;
        // Only acts with the inventory shown, and never while typing in chat or a text field.
        if (!InventoryGui.IsVisible()
            || (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible())
            return;
        // The 0.25 second cooldown starts only after every gate passed, so a blocked press does
        // not delay the next one.
        nextKey = Time.realtimeSinceStartup + 0.25f;

        InventoryGui gui = InventoryGui.instance;
        // The drag item, its inventory and its amount are private fields of InventoryGui, so they
        // are read by name through Traverse.
        Traverse t = Traverse.Create(gui);
        ItemDrop.ItemData item = t.Field("m_dragItem").GetValue<ItemDrop.ItemData>();
        Inventory inv = t.Field("m_dragInventory").GetValue<Inventory>();
        // Nothing is being dragged: the key press does nothing.
        if (item == null || inv == null)
            return;
        // Keeps the amount between 1 and the stack size, with a floor of 1 even for a stack of 0;
        // dragging 30 from a stack of 20 gives 20.
        int amount = Mathf.Clamp(t.Field("m_dragAmount").GetValue<int>(), 1,
                                 Mathf.Max(1, item.m_stack));
        DeleteAndRefund(gui, item, inv, amount);
    }

    /// <summary>Sums each requirement over every quality level up to the item's quality.</summary>
    private static Dictionary<ItemDrop, int> Materials(Recipe recipe, int quality)
    {
        var result = new Dictionary<ItemDrop, int>();
        // Stays null when the pattern is empty or fails to compile, so then no resource is
        // filtered.
        Regex ignore = null;
        try
        {
            if (!string.IsNullOrEmpty(Plugin.RecycleIgnore.Value))
                ignore = new Regex(Plugin.RecycleIgnore.Value, RegexOptions.IgnoreCase);
        }
        catch
        {
            // Bad regex in the config: ignore the filter.
        }
        foreach (var req in recipe.m_resources)
        {
            if (req.m_resItem == null)
                continue;
            // The pattern is matched case-insensitively against the name of the resource prefab's
            // GameObject.
            if (ignore != null && ignore.IsMatch(req.m_resItem.gameObject.name))
                continue;
            int sum = 0;
            // Quality 0 or below still counts level 1; if GetAmount gives 4, 2 and 2 for levels 1
            // to 3, quality 3 sums to 8.
            for (int q = 1; q <= Mathf.Max(1, quality); q++)
                sum += req.GetAmount(q);
            // Zero totals are left out, and a later requirement for the same item replaces an
            // earlier one's total.
            if (sum > 0)
                result[req.m_resItem] = sum;
        }
        return result;
    }

    private static void DeleteAndRefund(InventoryGui gui, ItemDrop.ItemData item, Inventory inv, int amount)
    {
        var player = Player.m_localPlayer;
        var recipe = ObjectDB.instance.GetRecipe(item);
        // Without a recipe the item is kept unless the config allows deleting it; if allowed, the
        // refund stays empty and the item is deleted.
        if (recipe == null && !Plugin.RecycleNoRecipe.Value)
        {
            player.Message(MessageHud.MessageType.TopLeft, L.T("recycle.no_recipe"));
            return;
        }

        var refund = new List<KeyValuePair<ItemDrop, int>>();
        if (recipe != null)
        {
            float percent = Mathf.Clamp(Plugin.RecyclePercent.Value, 0f, 100f) / 100f;
            // A recipe that makes 20 arrows with 10 dragged gives 0.5; an m_amount of 0 counts as
            // 1.
            float crafts = amount / (float)Mathf.Max(1, recipe.m_amount); // crafts that the dragged amount makes
            float wear = 1f;
            if (Plugin.RecycleScaleDurability.Value && item.m_shared.m_useDurability
                && item.GetMaxDurability() > 0f)
                wear = Mathf.Clamp01(item.m_durability / item.GetMaxDurability());
            foreach (var kv in Materials(recipe, item.m_quality))
            {
                // With a total of 10, crafts 0.5, 50 percent and wear 0.8, this gives floor(2.0) =
                // 2; anything that floors to 0 is not refunded.
                int back = Mathf.FloorToInt(kv.Value * crafts * percent * wear);
                if (back > 0)
                    refund.Add(new KeyValuePair<ItemDrop, int>(kv.Key, back));
            }
        }
        Plugin.Log.LogInfo("Recycle: item " +
            (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name) +
            " x" + amount + " quality " + item.m_quality + "; recipe " +
            (recipe != null ? recipe.name + " (makes " + recipe.m_amount + ")" : "none") +
            "; refund: " + string.Join(", ",
                refund.Select(r => r.Key.gameObject.name + " x" + r.Value).ToArray()));

        // Remove the item and reset the drag before adding the refund, so it
        // cannot be merged back into the item being destroyed.
        if (item.m_equipped)
            player.UnequipItem(item, false);
        // Dragging the whole stack removes the item itself; a smaller amount only takes that many
        // from the stack.
        if (amount >= item.m_stack)
            inv.RemoveItem(item);
        else
            inv.RemoveItem(item, amount);
        // Calls InventoryGui's SetupDragItem with nulls to end the drag, so the destroyed item is
        // no longer held.
        Traverse.Create(gui).Method("SetupDragItem",
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) },
            new object[] { null, null, 1 }).GetValue();

        Inventory target = player.GetInventory();
        foreach (var kv in refund)
        {
            var prefab = kv.Key.gameObject;
            // When AddItem reports no room, the amount is dropped in the world instead.
            if (target.AddItem(prefab, kv.Value))
                continue;
            // No room: drop it at the player's feet rather than destroying it.
            ItemDrop.ItemData data = kv.Key.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            ItemDrop.DropItem(data, kv.Value,
                player.transform.position + player.transform.forward + Vector3.up,
                Quaternion.identity);
        }

        string name = Localization.instance.Localize(item.m_shared.m_name);
        // With an empty refund the message only says the item was deleted; otherwise it lists each
        // amount with the material's localized name.
        string msg = refund.Count == 0
            ? L.F("recycle.deleted", name)
            : L.F("recycle.refunded", name, string.Join(", ",
                refund.Select(r => r.Value + " " +
                    Localization.instance.Localize(r.Key.m_itemData.m_shared.m_name)).ToArray()));
        player.Message(MessageHud.MessageType.TopLeft, msg);
    }
}
