// Stand-in for the game's items, inventories, containers, crafting, stations, building and farming (global namespace).
using System;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using UnityEngine;

/// <summary>
/// Models items as ItemData records that ItemDrop writes to and reads from its ZDO, and that
/// Inventory keeps in a grid, stacking them by shared name and quality and serialising them through
/// ZPackage. Containers keep their Inventory in the ZDO as a byte array; the owner rewrites it on
/// every change except while the container is loading. Cooking stations, smelters, fireplaces,
/// plants and pickables advance timers and fuel that are stored under ZDO keys, and only the owning
/// peer advances them. ObjectDB and ZNetScene map stable name hashes to prefabs, and adding items
/// by name and loading inventories both go through that map. InventoryGui and Hud read the local
/// player's inventory to check crafting, upgrades, repairs and build requirements.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        // Shared by every copy of an item: prefab clones and inventory stacks point at the prefab's.
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public bool m_useDurability;
            public Sprite[] m_icons = new Sprite[0];
            public float m_armor;
            public float m_movementModifier;
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType;
            public string m_ammoType = "";
            public Attack m_attack;
            public AnimationState m_animationState;
            public StatusEffect m_equipStatusEffect;
            public PieceTable m_buildPieces;
            public string m_dlc = "";
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield,
            Helmet, Chest, Legs, Shoulder, Utility, Trinket, Ammo, Tool, Misc
        }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, TwoHandedAxe, Bow, Crossbow, Knives }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() { return m_shared.m_weight * m_stack; }

        /// <summary>
        /// In this stub, quality does not change the maximum durability. In the game, each quality
        /// level above the first adds the item's durability-per-level amount.
        /// </summary>
        public float GetMaxDurability() { return m_shared.m_maxDurability; }

        /// <summary>
        /// This stub returns the base damages at every quality. In the game, each quality level
        /// above the first adds the item's damage-per-level values.
        /// </summary>
        public HitData.DamageTypes GetDamage() { return m_shared.m_damages; }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            var text = new System.Text.StringBuilder(m_shared.m_description);
            text.Append("\n$item_weight: ").Append((m_shared.m_weight * stack).ToString("0.0"));
            if (m_shared.m_maxQuality > 1) text.Append("\n$item_quality: ").Append(m_quality);
            if (m_shared.m_useDurability)
                text.Append("\n$item_durability: ").Append(Mathf.CeilToInt(m_durability)).Append('/').Append(Mathf.CeilToInt(GetMaxDurability()));
            if (m_shared.m_armor > 0f) text.Append("\n$item_armor: ").Append(m_shared.m_armor);
            if (!string.IsNullOrEmpty(m_crafterName)) text.Append("\n$item_crafter: ").Append(m_crafterName);
            return text.ToString();
        }
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetInt("stack") > 0) Load();
        else SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    // A fresh drop waits half a second before it can be picked up automatically.
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview != null && !m_nview.IsValid()) return false;
        return !autoPickupDelay || Time.time - m_spawnTime >= 0.5f;
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        ItemData d = m_itemData;
        d.m_stack = Mathf.Max(1, zdo.GetInt("stack", d.m_stack));
        d.m_durability = zdo.GetFloat("durability", d.m_durability);
        d.m_quality = zdo.GetInt("quality", d.m_quality);
        d.m_variant = zdo.GetInt("variant", d.m_variant);
        d.m_worldLevel = zdo.GetInt("worldLevel", d.m_worldLevel);
        d.m_crafterID = zdo.GetLong("crafterID", d.m_crafterID);
        d.m_crafterName = zdo.GetString("crafterName", d.m_crafterName);
        d.m_pickedUp = zdo.GetBool("pickedUp", d.m_pickedUp);
        d.m_customData.Clear();
        int count = zdo.GetInt("dataCount");
        for (int i = 0; i < count; i++)
            d.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("stack", item.m_stack);
        zdo.Set("durability", item.m_durability);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("worldLevel", item.m_worldLevel);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName ?? "");
        zdo.Set("pickedUp", item.m_pickedUp);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in item.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    // Puts a copy of the item, with that stack, into the world as a new instance of its prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        if (drop.m_nview != null && drop.m_nview.IsValid()) SaveToZDO(drop.m_itemData, drop.m_nview.GetZDO());
        return drop;
    }
}

// A grid of stacks. Items are matched by their shared name (e.g. "$item_wood"); the string AddItem
// takes a prefab name (e.g. "Wood"). World levels are not modelled: matchWorldLevel is accepted and ignored.
public class Inventory
{
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private int m_height;
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public float GetTotalWeight() { return m_totalWeight; }

    public void SetHeight(int height)
    {
        m_height = height;
        Changed();
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return null;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    // The first free cell, scanning rows from the top (or from the bottom); x is -1 when the grid is full.
    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public int GetEmptySlots()
    {
        int used = m_inventory.Count(i => i.m_gridPos.x >= 0 && i.m_gridPos.x < m_width && i.m_gridPos.y >= 0 && i.m_gridPos.y < m_height);
        return m_width * m_height - used;
    }

    public bool HaveEmptySlot() { return GetEmptySlots() > 0; }

    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack > 0 ? stack : item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1)
            foreach (ItemDrop.ItemData other in m_inventory)
                if (other != item && SameStack(other, item)) room += Mathf.Max(0, max - other.m_stack);
        return room >= amount;
    }

    // Tops up stacks of the same item, then fills empty cells; what does not fit stays in item.m_stack.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (other == item || !SameStack(other, item) || other.m_stack >= max) continue;
                int move = Mathf.Min(max - other.m_stack, item.m_stack);
                other.m_stack += move;
                item.m_stack -= move;
            }
        bool placed = item.m_stack <= 0;
        while (!placed)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) break;
            ItemDrop.ItemData part = item;
            if (item.m_stack > max)
            {
                part = item.Clone();
                part.m_stack = max;
                item.m_stack -= max;
            }
            else placed = true;
            part.m_gridPos = slot;
            m_inventory.Add(part);
        }
        Changed();
        return placed;
    }

    // All or nothing: false leaves the inventory unchanged.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        if (!CanAddItem(item, amount)) return false;
        return AddItem(item);
    }

    // Looks the prefab up in ObjectDB by name; null when it is unknown or does not fit.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool cheated = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        if (!CanAddItem(item, stack)) return null;
        AddItem(item);
        return item;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        return m_inventory.Any(i => i.m_shared.m_name == name);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        int left = amount;
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (left <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, left);
            item.m_stack -= take;
            left -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        List<ItemDrop.ItemData> saved = m_inventory.Where(i => i.m_dropPrefab != null).ToList();
        pkg.Write(1);
        pkg.Write(saved.Count);
        foreach (ItemDrop.ItemData item in saved)
        {
            pkg.Write(Utils.GetPrefabName(item.m_dropPrefab));
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    // Items go back to their saved cells; one whose cell is outside the grid or taken goes to a free one.
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            var data = new Dictionary<string, string>();
            int dataCount = pkg.ReadInt();
            for (int k = 0; k < dataCount; k++) data[pkg.ReadString()] = pkg.ReadString();

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            item.m_customData = data;
            if (pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height && GetItemAt(pos.x, pos.y) == null)
            {
                item.m_gridPos = pos;
                m_inventory.Add(item);
            }
            else AddItem(item);
        }
        Changed();
    }

    private void UpdateTotalWeight()
    {
        float total = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) total += item.GetWeight();
        m_totalWeight = total;
    }

    private void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    // A private container opens only for the player who built it.
    public bool m_private;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && !zdo.GetBool("addedDefaultItems"))
        {
            if (m_defaultItems != null)
                foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
            zdo.Set("addedDefaultItems", true);
        }
    }

    private void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    public Inventory GetInventory() { return m_inventory; }

    public bool IsInUse() { return m_inUse; }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_open != null) m_open.SetActive(inUse);
        if (m_closed != null) m_closed.SetActive(!inUse);
    }

    private bool CheckAccess(long playerID)
    {
        if (!m_private) return true;
        Piece piece = GetComponent<Piece>();
        return piece != null && piece.GetCreator() == playerID;
    }

    // The inventory is kept in the ZDO as the byte array "items"; only the owner writes it.
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetArray());
    }

    private void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray("items");
        if (data == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (player == null) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (IsInUse())
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public string GetHoverText()
    {
        return m_name + "\n[<color=yellow><b>E</b></color>] $piece_container_open";
    }
}

public class TombStone : MonoBehaviour { }

public class CookingStation : MonoBehaviour
{
    /// <summary>
    /// There is no burnt state, so a finished item stays Done on the station however long it sits.
    /// In the game, an item left cooking past done becomes burnt.
    /// </summary>
    public enum Status { NotDone, Done }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    // A station that burns fuel is lit while it has fuel; one that needs a fire looks for a burning fireplace.
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 60f;
    public bool m_requireFire = true;
    public float m_fireCheckRadius = 2f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
    }

    // Slots live in the ZDO: "slot<i>" (item prefab name), "slot<i>_time" (seconds cooked), "slot<i>_status".
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateFuel(dt);
        if (!IsFireLit()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out Status status);
            if (string.IsNullOrEmpty(itemName) || status != Status.NotDone) continue;
            ItemConversion conversion = GetItemConversion(itemName);
            if (conversion == null || conversion.m_to == null) continue;
            cookedTime += dt;
            if (cookedTime >= conversion.m_cookTime) SetSlot(i, conversion.m_to.gameObject.name, cookedTime, Status.Done);
            else SetSlot(i, itemName, cookedTime, Status.NotDone);
        }
    }

    // Fuel burns while something is cooking.
    private void UpdateFuel(float dt)
    {
        if (!m_useFuel || !IsFireLit()) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out Status status);
            if (!string.IsNullOrEmpty(itemName) && status == Status.NotDone) cooking = true;
        }
        if (cooking) SetFuel(Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }

    private float GetFuel() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel") : 0f; }

    private void SetFuel(float fuel) { m_nview.GetZDO().Set("fuel", fuel); }

    private bool IsFireLit()
    {
        if (m_useFuel) return GetFuel() > 0f;
        if (!m_requireFire) return true;
        foreach (Fireplace fire in FindObjectsOfType<Fireplace>())
            if (Vector3.Distance(fire.transform.position, transform.position) <= m_fireCheckRadius && fire.IsBurning()) return true;
        return false;
    }

    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        itemName = "";
        cookedTime = 0f;
        status = Status.NotDone;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot);
        cookedTime = zdo.GetFloat("slot" + slot + "_time");
        status = (Status)zdo.GetInt("slot" + slot + "_status");
    }

    private void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName ?? "");
        zdo.Set("slot" + slot + "_time", cookedTime);
        zdo.Set("slot" + slot + "_status", (int)status);
    }

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out Status status);
            if (string.IsNullOrEmpty(itemName)) return i;
        }
        return -1;
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        if (!IsItemAllowed(itemName)) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, itemName, 0f, Status.NotDone);
    }

    private void RPC_SetSlotVisual(long sender, int slot, string itemName)
    {
        if (slot >= 0 && slot < m_slots.Length && m_slots[slot] != null)
            m_slots[slot].gameObject.SetActive(!string.IsNullOrEmpty(itemName));
    }

    private bool IsItemAllowed(string itemName) { return GetItemConversion(itemName) != null; }

    private ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    }

    public string GetHoverText()
    {
        return m_name + "\n[<color=yellow><b>E</b></color>] $piece_cstand_cook";
    }
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    // No fuel item: the station runs without fuel.
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 20;
    public int m_maxOre = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    // A windmill-driven station needs no fuel.
    public Windmill m_windmill;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void Update() { UpdateSmelter(); }

    // The ZDO holds "fuel", "queued", the queue "item<i>" and the time spent on the current unit, "bakeTimer".
    private void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (GetQueueSize() == 0) return;
        bool usesFuel = m_windmill == null && m_fuelItem != null;
        if (usesFuel && GetFuel() < m_fuelPerProduct) return;
        ZDO zdo = m_nview.GetZDO();
        float timer = zdo.GetFloat("bakeTimer") + Time.deltaTime;
        if (timer < m_secPerProduct)
        {
            zdo.Set("bakeTimer", timer);
            return;
        }
        zdo.Set("bakeTimer", 0f);
        string ore = zdo.GetString("item0");
        int queued = GetQueueSize();
        for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        zdo.Set("item" + (queued - 1), "");
        zdo.Set("queued", queued - 1);
        if (usesFuel) SetFuel(GetFuel() - m_fuelPerProduct);
        Spawn(ore, 1);
    }

    private void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || conversion.m_to == null) return;
        ItemDrop.ItemData item = conversion.m_to.m_itemData.Clone();
        item.m_dropPrefab = conversion.m_to.gameObject;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        ItemDrop.DropItem(item, stack, at.position + at.forward, at.rotation);
    }

    private float GetFuel() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel") : 0f; }

    private void SetFuel(float fuel) { m_nview.GetZDO().Set("fuel", fuel); }

    private int GetQueueSize() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("queued") : 0; }

    private void RPC_AddOre(long sender, string name)
    {
        if (m_nview == null || !m_nview.IsValid() || !IsItemAllowed(name)) return;
        int queued = GetQueueSize();
        if (queued >= m_maxOre) return;
        m_nview.GetZDO().Set("item" + queued, name);
        m_nview.GetZDO().Set("queued", queued + 1);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float fuel = GetFuel();
        if (fuel + 1f > m_maxFuel) return;
        SetFuel(fuel + 1f);
    }

    private bool IsItemAllowed(string name) { return GetItemConversion(name) != null; }

    private ItemConversion GetItemConversion(string name)
    {
        return m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == name);
    }
}

public class Windmill : MonoBehaviour { }

public class Switch : MonoBehaviour { }

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 60f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f)
            m_nview.GetZDO().Set("fuel", m_startFuel);
    }

    private void Update() { UpdateFireplace(); }

    // Burns one unit of fuel every m_secPerFuel seconds, kept in the ZDO as "fuel".
    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel) return;
        float fuel = GetFuel();
        if (fuel > 0f) m_nview.GetZDO().Set("fuel", Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }

    private float GetFuel() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel") : 0f; }

    public bool IsBurning() { return m_infiniteFuel || GetFuel() > 0f; }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    // Repairs happen at this station, or at the crafting station when it is not set.
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // The first quality level costs m_amount, each upgrade beyond it m_amountPerLevel.
        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : m_amountPerLevel; }
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_cultivatedGroundOnly;
    public EffectList m_placeEffect = new EffectList();
    private long m_creator;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator");
    }

    public long GetCreator() { return m_creator; }

    public void SetCreator(long uid, PlatformUserID platformUserID)
    {
        m_creator = uid;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("creator", uid);
        m_nview.GetZDO().Set("creatorPlatformUserID", platformUserID.ToString());
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void OnPlaced()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", m_health);
    }
}

public class Plant : MonoBehaviour
{
    public string m_name = "Plant";
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public float m_growRadius = 1f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    private ZNetView m_nview;

    // The planting moment is the ZDO's "plantTime", in ticks of the network clock.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime") == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // The plant ripens once it is m_growTime seconds old, without checking biome, free space,
        // roof or cultivated ground. In the game, a plant's grow time lies between m_growTime and
        // m_growTimeMax, and the plant does not grow while those conditions fail.
        if (TimeSincePlanted() >= GetGrowTime()) Grow();
    }

    // The shortest grow time; m_growTimeMax is the latest a plant is certain to be ripe.
    private float GetGrowTime() { return m_growTime; }

    private double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return 0.0;
        long planted = m_nview.GetZDO().GetLong("plantTime");
        if (planted == 0L) return 0.0;
        return (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    private void Grow()
    {
        // This stub takes the first non-null prefab. The game picks one of m_grownPrefabs at
        // random.
        GameObject grown = m_grownPrefabs.FirstOrDefault(g => g != null);
        if (grown != null) Instantiate(grown, transform.position, transform.rotation);
        m_nview.Destroy();
    }

    public string GetHoverText() { return m_name + " ( $piece_plant_healthy )"; }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    // Zero: the pickable is gone once picked. Otherwise it regrows after this many minutes.
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    private bool m_picked;
    private ZNetView m_nview;

    // The ZDO keeps "picked" and "picked_time" (ticks of the network clock).
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_picked = m_nview.GetZDO().GetBool("picked");
    }

    private void Update() { UpdateRespawn(); }

    private void UpdateRespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked || m_respawnTimeMinutes <= 0f || ZNet.instance == null)
            return;
        long pickedTime = m_nview.GetZDO().GetLong("picked_time");
        if ((ZNet.instance.GetTime() - new DateTime(pickedTime)).TotalMinutes >= m_respawnTimeMinutes)
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
    }

    public string GetHoverText()
    {
        if (m_picked) return "";
        return GetHoverName() + "\n[<color=yellow><b>E</b></color>] $inventory_pickup";
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || m_picked || repeat) return false;
        if (m_itemPrefab != null) Drop(m_itemPrefab, 0, m_amount);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        return true;
    }

    private void Drop(GameObject prefab, int offset, int stack)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null || stack <= 0) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        Vector3 at = transform.position + Vector3.up * (0.5f + 0.2f * offset);
        ItemDrop.DropItem(item, stack, at, Quaternion.identity);
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        m_picked = picked;
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set("picked", picked);
        if (picked && ZNet.instance != null) m_nview.GetZDO().Set("picked_time", ZNet.instance.GetTime().Ticks);
        if (picked && m_respawnTimeMinutes <= 0f) m_nview.Destroy();
    }
}

// A square of terrain of side m_width centred on its object; cultivated ground is a set of circles.
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512
    }

    public float m_width = 64f;
    private readonly List<KeyValuePair<Vector3, float>> m_cultivated = new List<KeyValuePair<Vector3, float>>();

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in FindObjectsOfType<Heightmap>())
        {
            Vector3 c = hm.transform.position;
            if (Mathf.Abs(point.x - c.x) <= hm.m_width * 0.5f && Mathf.Abs(point.z - c.z) <= hm.m_width * 0.5f) return hm;
        }
        return null;
    }

    public void Cultivate(Vector3 point, float radius) { m_cultivated.Add(new KeyValuePair<Vector3, float>(point, radius)); }

    public bool IsCultivated(Vector3 point)
    {
        return m_cultivated.Any(c => Utils.DistanceXZ(c.Key, point) <= c.Value);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            go.transform.localScale = Vector3.one * scale;
            if (baseParent != null) go.transform.SetParent(baseParent);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    // The game's content is in place before Awake, as the scene's data is.
    public List<GameObject> m_items = GameContent.Items();
    public List<Recipe> m_recipes = GameContent.Recipes();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateItemHashes();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateItemHashes();
    }

    private void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) { return GetItemPrefab(name.GetStableHashCode()); }

    public GameObject GetItemPrefab(int hash) { return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null; }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        return m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly List<GameObject> m_prefabs = GameContent.ScenePrefabs();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null; }

    public ZNetView FindInstance(ZDO zdo) { return ZNetView.Find(zdo); }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = ZNetView.Find(id);
        return view != null ? view.gameObject : null;
    }

    // Removes the object and, with it, its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null) view.Destroy();
        else UnityEngine.Object.Destroy(go);
    }
}

// The inventory panel, laid out in screen pixels (y up): the player grid, the crafting panel with one
// requirement element per resource (each with a "res_amount" text) and the repair button.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_crafting;
    public InventoryGrid m_playerGrid;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    private Component m_repairButton;
    private bool m_visible;
    private Container m_currentContainer;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;

    private void Awake()
    {
        instance = this;
        m_player = Panel("Player", transform, new Vector3(700f, 780f), new Vector2(600f, 330f));
        Panel("Bkg", m_player, m_player.position, m_player.sizeDelta);
        m_playerGrid = Panel("PlayerGrid", m_player, new Vector3(420f, 930f), new Vector2(560f, 280f)).gameObject.AddComponent<InventoryGrid>();
        m_crafting = Panel("Crafting", transform, new Vector3(700f, 380f), new Vector2(600f, 400f));
        m_repairButton = Panel("RepairButton", m_crafting, new Vector3(450f, 530f), new Vector2(50f, 50f));
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            RectTransform element = Panel("Requirement" + i, m_crafting, new Vector3(550f + 70f * i, 250f), new Vector2(64f, 64f));
            Panel("res_amount", element, element.position + new Vector3(0f, -24f), new Vector2(64f, 16f)).gameObject.AddComponent<TMPro.TMP_Text>();
            m_recipeRequirementList[i] = element.gameObject;
        }
    }

    private static RectTransform Panel(string name, Transform parent, Vector3 position, Vector2 size)
    {
        RectTransform rt = new GameObject(name).AddComponent<RectTransform>();
        rt.SetParent(parent);
        rt.position = position;
        rt.sizeDelta = size;
        return rt;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
    }

    public void SetRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgradeItem;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        m_playerGrid.m_inventory = player.GetInventory();
        m_playerGrid.UpdateGui(player, m_dragItem);
        UpdateRecipe(player, Time.deltaTime);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    private int CraftQuality() { return m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1; }

    private void UpdateRecipe(Player player, float dt)
    {
        if (m_craftRecipe == null) return;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Piece.Requirement req = i < m_craftRecipe.m_resources.Length ? m_craftRecipe.m_resources[i] : null;
            SetupRequirement(m_recipeRequirementList[i].transform, req, player, true, CraftQuality());
        }
    }

    // Shows the amount one requirement needs; true when the player has it.
    private bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        if (req == null || req.m_resItem == null)
        {
            elementRoot.gameObject.SetActive(false);
            return true;
        }
        elementRoot.gameObject.SetActive(true);
        int need = req.GetAmount(quality);
        Transform amount = elementRoot.Find("res_amount");
        TMPro.TMP_Text text = amount != null ? amount.GetComponent<TMPro.TMP_Text>() : null;
        if (text != null)
        {
            text.gameObject.SetActive(need > 0);
            text.text = need.ToString();
        }
        return player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= need;
    }

    private void OnCraftPressed()
    {
        if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer);
    }

    // Crafts the selected recipe (or upgrades the selected item) at once, if the station and materials allow.
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null || player == null) return;
        int quality = CraftQuality();
        // Only station names are compared, so m_minStationLevel is not checked here. The game also
        // requires the station to be at least that level.
        if (recipe.m_craftingStation != null)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || station.m_name != recipe.m_craftingStation.m_name) return;
        }
        Inventory inv = player.GetInventory();
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem != null && inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(quality)) return;
        if (m_craftUpgradeItem != null ? quality > m_craftUpgradeItem.m_shared.m_maxQuality : !inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
            return;
        player.ConsumeResources(recipe.m_resources, quality);
        if (m_craftUpgradeItem != null)
        {
            ItemDrop.ItemData old = m_craftUpgradeItem;
            if (old.m_equipped) player.UnequipItem(old);
            ItemDrop.ItemData upgraded = old.Clone();
            upgraded.m_quality = quality;
            upgraded.m_durability = upgraded.GetMaxDurability();
            upgraded.m_equipped = false;
            inv.RemoveItem(old);
            inv.AddItem(upgraded);
            m_craftUpgradeItem = null;
        }
        else inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, quality, 0, player.GetPlayerID(), player.GetPlayerName());
    }

    // An item is repairable at the station its recipe names for repairs (or crafting).
    private ItemDrop.ItemData FindRepairable()
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station == null || ObjectDB.instance == null) return null;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (!item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability()) continue;
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            CraftingStation at = recipe == null ? null : recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
            if (at != null && at.m_name == station.m_name) return item;
        }
        return null;
    }

    private bool HaveRepairableItems() { return FindRepairable() != null; }

    private void RepairOneItem()
    {
        ItemDrop.ItemData item = FindRepairable();
        if (item != null) item.m_durability = item.GetMaxDurability();
    }
}

// One element per cell of the shown inventory, m_elementSpace pixels apart from the grid's top-left corner.
public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public Vector2i Position { get; set; }
        public GameObject m_go;
        public RectTransform m_touchRect;
        public Component m_button;
    }

    public float m_elementSpace = 70f;
    public Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count == width * height) return;
        foreach (Element old in m_elements) Destroy(old.m_go);
        m_elements.Clear();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                RectTransform rt = new GameObject("Element").AddComponent<RectTransform>();
                rt.SetParent(transform);
                rt.position = transform.position + new Vector3(m_elementSpace * (x + 0.5f), -m_elementSpace * (y + 0.5f));
                rt.sizeDelta = new Vector2(m_elementSpace - 6f, m_elementSpace - 6f);
                m_elements.Add(new Element { Position = new Vector2i(x, y), m_go = rt.gameObject, m_touchRect = rt, m_button = rt });
            }
    }
}

// The build HUD's piece panel: the selected piece's name and, per requirement, what the player has of it.
public class Hud : MonoBehaviour
{
    private Piece m_buildPiece;
    private string m_pieceInfo = "";

    private void SetupPieceInfo(Piece piece)
    {
        m_buildPiece = piece;
        if (piece == null)
        {
            m_pieceInfo = "";
            return;
        }
        Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
        var info = new System.Text.StringBuilder(piece.m_name);
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            string item = req.m_resItem.m_itemData.m_shared.m_name;
            info.Append('\n').Append(item).Append(' ').Append(inv != null ? inv.CountItems(item) : 0).Append('/').Append(req.m_amount);
        }
        m_pieceInfo = info.ToString();
    }

    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        if (m_buildPiece != null || forceUpdateAllBuildStatuses) SetupPieceInfo(m_buildPiece);
    }
}
