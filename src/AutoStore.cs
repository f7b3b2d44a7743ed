using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Storing on the way in: a hotkey files the item under the cursor into a
    /// storage chest in range, and the pickup path does the same for whatever
    /// is collected, so items go straight to a chest instead of filling the
    /// bags. With the only-with-item option on, an item is only filed in a
    /// chest that already holds that item.
    /// </summary>
    public static class AutoStore
    {
        /// <summary>
        /// Real-time moment before which the hotkey is ignored again; set 0.2 s ahead on each
        /// accepted press.
        /// </summary>
        private static float nextKey;

        // ---------------------------------------------- the store itself

        public static bool Store(ItemDrop.ItemData item)
        {
            return Store(item, out _);
        }

        /// <summary>
        /// Returns true once one chest takes the whole stack, and stored then names that chest. A
        /// null item or one without shared data stores nothing.
        /// </summary>
        public static bool Store(ItemDrop.ItemData item, out Container stored)
        {
            stored = null;
            if (item == null || item.m_shared == null) return false;

            foreach (var c in ChestCrafting.Within(Plugin.AutoStoreRange.Value))
            {
                var inv = c.GetInventory();
                // With only-with-item on, a chest holding none of this item by name is skipped
                // even when it has room.
                if (Plugin.AutoStoreOnlyWithItem.Value
                    && !inv.HaveItem(item.m_shared.m_name, false)) continue;
                // The full stack must fit before a chest is touched, so a chest is never claimed
                // for an add that cannot fit.
                if (!inv.CanAddItem(item, item.m_stack)) continue;

                // Claiming comes before the add so the change is made by the owner of the chest;
                // Save follows only a successful add.
                ChestCrafting.Claim(c);
                // A failed add moves on to the next chest in range rather than giving up.
                if (!inv.AddItem(item)) continue;
                ChestCrafting.Save(c);

                stored = c;
                return true;
            }
            return false;
        }

        // ------------------------------------------------- animation

        /// <summary>
        /// A store animation: the chest is shown open, a ring appears at its
        /// base and a floating text names the stored amount and item. The
        /// chest is shown closed again shortly after, unless it is in use.
        /// </summary>
        public static void Animate(Container c, ItemDrop.ItemData item, int stack)
        {
            try
            {
                // Both the open and the closed object are captured here so the delayed close
                // switches the same objects back.
                var open = c.m_open;
                var closed = c.m_closed;
                if (open != null) open.SetActive(true);
                if (closed != null) closed.SetActive(false);

                var pos = c.transform.position;
                Vfx.Ring(pos + Vector3.up * 0.4f, 1.1f,
                    new Color(1f, 0.85f, 0.35f), 0.6f);
                Floaters.Add(pos + Vector3.up * 1.6f,
                    "+" + stack + " "
                        + Localization.instance.Localize(item.m_shared.m_name),
                    Floaters.XpColor);

                // After 0.9 s the chest is shown closed again, but a chest that was destroyed or
                // is being used by someone is left as it is.
                Vfx.After(0.9f, () =>
                {
                    if (c == null || c.IsInUse()) return;
                    if (open != null) open.SetActive(false);
                    if (closed != null) closed.SetActive(true);
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("AutoStore animation: " + e.Message);
            }
        }

        // ---------------------------------- hovered slot under the mouse

        static RectTransform SlotRect(object el)
        {
            // The slot's touch rectangle is preferred; the button's transform is the fallback, and
            // null means the slot cannot be hit-tested.
            var t = Traverse.Create(el);
            var rt = t.Field("m_touchRect").GetValue<RectTransform>();
            if (rt != null) return rt;
            var btn = t.Field("m_button").GetValue<Component>();
            return btn != null ? btn.transform as RectTransform : null;
        }

        static Vector2i SlotPos(object el)
        {
            var t = Traverse.Create(el);
            // The grid position is read through the property when it exists, otherwise through the
            // compiler-generated backing field of the same name.
            var p = t.Property("Position");
            return p.PropertyExists()
                ? p.GetValue<Vector2i>()
                : t.Field("<Position>k__BackingField").GetValue<Vector2i>();
        }

        // Falls back to the slot's world corners when the screen-point test
        // does not hit.
        static bool Contains(RectTransform rt, Camera cam)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(
                    rt, Input.mousePosition, cam)) return true;

            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            // Corners 0 and 2 are bottom-left and top-right, giving the slot's rectangle for
            // comparison with the mouse position.
            var r = new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
            return r.Contains(new Vector2(Input.mousePosition.x, Input.mousePosition.y));
        }

        /// <summary>
        /// The item under the mouse in the player grid, checked against the
        /// visible slot rectangles.
        /// </summary>
        internal static ItemDrop.ItemData HoveredItem()
        {
            var ig = InventoryGui.instance;
            if (ig == null || !InventoryGui.IsVisible()
                || ig.m_playerGrid == null) return null;

            var elements = Traverse.Create(ig.m_playerGrid)
                .Field("m_elements").GetValue<System.Collections.IList>();
            if (elements == null)
            {
                Plugin.Log.LogInfo("Hover lookup: m_elements not found");
                return null;
            }

            // An overlay canvas needs no camera for the screen-point test.
            var canvas = ig.GetComponentInParent<Canvas>();
            if (canvas != null) canvas = canvas.rootCanvas;
            // Non-overlay canvases need a camera; the canvas's own camera is used, or the main
            // camera when none is set.
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? (canvas.worldCamera ?? Camera.main)
                : null;

            var inv = Player.m_localPlayer.GetInventory();

            // The first hover lookup logs the slot count, canvas mode and field list of one
            // element, once per session.
            if (!hoverLogged && elements.Count > 0)
            {
                hoverLogged = true;
                var el = elements[0];
                var fields = string.Join(", ",
                    el.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                      .Select(f => f.Name + ":" + f.FieldType.Name).ToArray());
                Plugin.Log.LogInfo("Hover lookup: " + elements.Count + " slots, canvas "
                    + (canvas != null ? canvas.renderMode.ToString() : "none")
                    + "; element fields: " + fields);
            }

            // The first active slot containing the mouse wins; an empty slot there returns null
            // from GetItemAt.
            foreach (var el in elements)
            {
                var rt = SlotRect(el);
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                if (!Contains(rt, cam)) continue;
                var p = SlotPos(el);
                return inv.GetItemAt(p.x, p.y);
            }

            // When nothing is under the mouse, slot 0's corners are logged for comparing against
            // the mouse position.
            var r0 = elements.Count > 0 ? SlotRect(elements[0]) : null;
            if (r0 != null)
            {
                var c = new Vector3[4];
                r0.GetWorldCorners(c);
                Plugin.Log.LogInfo("Hover lookup: no slot under mouse "
                    + Input.mousePosition + "; slot 0 corners " + c[0] + " .. " + c[2]
                    + " active=" + r0.gameObject.activeInHierarchy);
            }
            else Plugin.Log.LogInfo("Hover lookup: slot 0 has no rectangle");

            return null;
        }

        static bool hoverLogged;

        // -------------------------------------------------------- hotkey

        public static void Tick()
        {
            if (!Plugin.AutoStoreEnabled.Value) return;
            if (Plugin.AutoStoreKey.Value == KeyCode.None) return;
            if (Player.m_localPlayer == null || Ui.Open) return;
            if (!Input.GetKeyDown(Plugin.AutoStoreKey.Value)) return;
            // Presses within 0.2 s of the last accepted one are dropped.
            if (Time.realtimeSinceStartup < nextKey) return;
            nextKey = Time.realtimeSinceStartup + 0.2f;

            var item = HoveredItem();
            Plugin.Log.LogInfo("Store item key: "
                + (item == null ? "no item under the mouse"
                    : item.m_shared.m_name + " x" + item.m_stack
                        + (item.m_equipped ? " (equipped)" : ""))
                + "; chests in range: " + ChestCrafting.Within(Plugin.AutoStoreRange.Value).Count);
            // Equipped items are never stored by the hotkey.
            if (item == null || item.m_equipped) return;

            // Clone so a failed add cannot take the original with it.
            var copy = item.Clone();
            // The drop prefab is copied onto the clone explicitly so the chest receives it along
            // with the item.
            copy.m_dropPrefab = item.m_dropPrefab;
            // The amount is read before the store, since the chest's add may change the clone's
            // stack.
            var amount = copy.m_stack;

            Container where;
            if (Store(copy, out where))
            {
                // The original leaves the player inventory only after a chest accepted the clone.
                Player.m_localPlayer.GetInventory().RemoveItem(item);
                Animate(where, item, amount);
            }
            else
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    L.T("autostore.none"));
            }
        }
    }

    // ------------------------------ auto-store loot on pickup

    /// <summary>
    /// The pickup version of the hotkey: a picked-up item that fits into a
    /// storage chest nearby goes straight into it instead of filling the
    /// player's slots.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    static class PickupAutoStore
    {
        /// <summary>
        /// __0 is the picked-up object and __2 is passed on to CanPickup. Returning true lets the
        /// normal pickup run; false skips it, with __result reporting success.
        /// </summary>
        static bool Prefix(Humanoid __instance, GameObject __0, bool __2, ref bool __result)
        {
            if (!Plugin.AutoStoreEnabled.Value
                || !Plugin.AutoStoreOnPickup.Value
                || __instance != Player.m_localPlayer
                || __0 == null) return true;

            try
            {
                var pickup = __0.GetComponent<ItemDrop>();
                // Items that cannot be picked up are left to the normal pickup path to handle.
                if (pickup == null || !pickup.CanPickup(__2)) return true;

                var item = pickup.m_itemData;
                // The stack is read before Store for the same reason as the hotkey: the add may
                // change it.
                var amount = item.m_stack;
                Container where;
                if (!AutoStore.Store(item, out where))
                    return true; // no chest took it: pick up as usual

                var nv = Traverse.Create(pickup).Field("m_nview").GetValue<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    // Ownership is claimed before the world object is destroyed so this client may
                    // remove it.
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(__0);
                }

                AutoStore.Animate(where, item, amount);
                if (Plugin.AutoStoreMessage.Value)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        L.F("autostore.stored", Localization.instance.Localize(item.m_shared.m_name)));

                // The pickup reports success even though the item went to a chest, not the player.
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("AutoStore pickup: " + e.Message);
                return true;
            }
        }
    }
}
