// Stand-in for the game's characters, combat and skills (global namespace, as the game has them).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, Undead }

    private const float WalkSpeed = 4f;
    private const float RunSpeed = 7f;
    private const float Radius = 0.5f;
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10f;
    public float m_turnSpeed = 300f;

    private HitData m_lastHit;
    private float m_currentHealth;
    private float m_maxHealth;
    private bool m_dead;
    private bool m_removed;
    private Vector3 m_moveDir;
    private Vector3 m_lookDir;
    private bool m_run;
    private float m_staggerDamage;
    private float m_staggerTimer;
    private float m_knockbackTimer;
    private bool m_crouching;
    private bool m_swimming;
    protected SEMan m_seman;

    public static List<Character> GetAllCharacters() { return s_characters; }

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan();
        m_maxHealth = m_health;
        m_currentHealth = GetMaxHealth();
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (m_dead)
        {
            if (!IsPlayer() && !m_removed) Remove();
            return;
        }
        m_seman.Update(dt);
        m_staggerTimer = Mathf.Max(0f, m_staggerTimer - dt);
        m_knockbackTimer = Mathf.Max(0f, m_knockbackTimer - dt);
        if (m_lookDir.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(m_lookDir), m_turnSpeed * dt);
        if (m_moveDir.sqrMagnitude > 0.0001f && CanMove() && !InAttack())
            transform.position += m_moveDir * (m_run ? RunSpeed : WalkSpeed) * GetSpeedFactor() * dt;
    }

    protected virtual float GetSpeedFactor() { return 1f; }

    public float GetHealth() { return m_currentHealth; }
    public void SetHealth(float health) { m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth()); }
    public virtual float GetMaxHealth() { return m_maxHealth; }
    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        m_currentHealth = Mathf.Min(m_currentHealth, health);
    }
    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? m_currentHealth / max : 0f;
    }
    public void Heal(float hp, bool showText = true)
    {
        if (m_dead || hp <= 0f) return;
        m_currentHealth = Mathf.Min(m_currentHealth + hp, GetMaxHealth());
    }

    public bool IsDead() { return m_dead; }
    public bool IsBoss() { return m_boss; }
    public bool IsPlayer() { return this is Player; }
    public Faction GetFaction() { return m_faction; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public float GetRadius() { return Radius; }
    public virtual bool InAttack() { return false; }
    public bool CanMove() { return !m_dead && !IsStaggering() && !IsKnockedBack(); }
    public bool IsStaggering() { return m_staggerTimer > 0f; }
    public bool IsKnockedBack() { return m_knockbackTimer > 0f; }
    public bool InDodge() { return false; }
    public bool IsCrouching() { return m_crouching; }
    public bool IsSwimming() { return m_swimming; }
    public void SetCrouch(bool crouch) { m_crouching = crouch; }
    public void SetSwimming(bool swimming) { m_swimming = swimming; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetLookDir(Vector3 dir) { m_lookDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public SEMan GetSEMan() { return m_seman; }

    public ZDOID GetZDOID()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;
    }

    /// <summary>
    /// The hit is applied at once by calling RPC_Damage directly, where the game sends it over the
    /// object's ZNetView as a remote call to the owner.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead) return;
        RPC_Damage(0L, hit);
    }

    /// <summary>
    /// Damage comes straight off health here. The game first reduces it by armor and damage
    /// resistances and lets a block absorb it, so the same hit costs more health in this stub.
    /// </summary>
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        if (hit.m_pushForce > 0f)
        {
            Vector3 push = hit.m_dir;
            push.y = 0f;
            transform.position += push.normalized * hit.m_pushForce * 0.05f;
            m_knockbackTimer = 0.5f;
        }
        m_staggerDamage += damage * hit.m_staggerMultiplier;
        if (m_staggerDamage >= GetMaxHealth() * 0.5f)
        {
            m_staggerDamage = 0f;
            m_staggerTimer = 1f;
        }
        m_currentHealth = Mathf.Max(0f, m_currentHealth - damage);
        if (m_currentHealth <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    // The body is removed on the next frame, so code that runs after OnDeath still sees its ZNetView.
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_moveDir = Vector3.zero;
    }

    private void Remove()
    {
        m_removed = true;
        DropTable.Remove(gameObject);
    }

    protected void Revive()
    {
        m_dead = false;
        m_currentHealth = GetMaxHealth();
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public List<string> Messages = new List<string>();

    protected Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_chestItem;
    private ItemDrop.ItemData m_legItem;
    private ItemDrop.ItemData m_helmetItem;
    private ItemDrop.ItemData m_shoulderItem;
    private ItemDrop.ItemData m_utilityItem;
    private ItemDrop.ItemData m_trinketItem;
    private Attack m_currentAttack;

    protected override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        base.Awake();
    }

    protected virtual void Start()
    {
        // The game takes one random entry from each of the random weapon, armor, shield and set
        // lists. This stub always takes the first weapon, shield and set, and gives every armor
        // entry.
        var gear = new List<GameObject>(m_defaultItems ?? new GameObject[0]);
        AddFirst(gear, m_randomWeapon);
        AddFirst(gear, m_randomShield);
        if (m_randomArmor != null) gear.AddRange(m_randomArmor);
        if (m_randomSets != null && m_randomSets.Length > 0 && m_randomSets[0] != null) gear.AddRange(m_randomSets[0].m_items);
        if (m_randomItems != null)
            foreach (RandomItem r in m_randomItems)
                if (r != null && Random.value < r.m_chance) gear.Add(r.m_prefab);
        foreach (GameObject prefab in gear)
            GiveItem(prefab);
    }

    private static void AddFirst(List<GameObject> gear, GameObject[] pool)
    {
        if (pool != null && pool.Length > 0) gear.Add(pool[0]);
    }

    private void GiveItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item)) EquipItem(item, false);
    }

    protected override void Update()
    {
        base.Update();
        if (m_currentAttack != null && m_currentAttack.Update(Time.deltaTime)) m_currentAttack = null;
    }

    public Inventory GetInventory() { return m_inventory; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool logMessage = true)
    {
        // The text is only recorded in Messages and nothing is shown, unlike the game, which puts
        // the message on the HUD.
        Messages.Add(msg);
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return null;
    }

    public override bool InAttack() { return m_currentAttack != null; }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || !CanMove()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    private void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }

    internal void TriggerAttack() { OnAttackTrigger(); }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !drop.CanPickup(autoPickupDelay)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        int before = item.m_stack;
        if (!m_inventory.AddItem(item))
            return item.m_stack < before;
        DropTable.Remove(go);
        if (autoequip && GetCurrentWeapon() == null && IsWeapon(item)) EquipItem(item);
        return true;
    }

    private static bool IsWeapon(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                return true;
        }
        return false;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (item.m_equipped) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Occupy(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Occupy(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Occupy(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Occupy(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Occupy(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Trinket: Occupy(ref m_trinketItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
                Occupy(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                Occupy(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false);
                Occupy(ref m_rightItem, item);
                break;
            default:
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_leftItem, false);
                Occupy(ref m_rightItem, item);
                break;
        }
        item.m_equipped = true;
        StatusEffect se = item.m_shared.m_equipStatusEffect;
        if (se != null) m_seman.AddStatusEffect(se);
        return true;
    }

    private void Occupy(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) UnequipItem(slot, false);
        slot = item;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        StatusEffect se = item.m_shared.m_equipStatusEffect;
        if (se != null) m_seman.RemoveStatusEffect(se.NameHash(), true);
    }

    protected void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (item.m_equipped) UnequipItem(item, false);
    }

    protected void EquipLoadedItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }

    protected float ArmorSum()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null) armor += item.m_shared.m_armor;
        return armor;
    }
}

public class Player : Humanoid
{
    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public enum RequirementMode { CanBuild }

    private static readonly List<Player> s_players = new List<Player>();

    public static Player m_localPlayer;
    public long m_playerID;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;

    private List<Food> m_foods = new List<Food>();
    private Skills m_skills;
    private float m_stamina;
    private float m_eitr;
    private GameObject m_placementGhost;
    private CraftingStation m_currentStation;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    public static List<Player> GetAllPlayers() { return s_players; }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        m_stamina = GetMaxStamina();
        m_eitr = GetMaxEitr();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f) m_foods.Remove(food);
        }
        UpdateTeleport(dt);
    }

    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_name; }
    public Skills GetSkills() { return m_skills; }
    public Heightmap.Biome GetCurrentBiome() { return m_currentBiome; }

    public void OnSpawned(bool spawnValkyrie)
    {
        // spawnValkyrie is ignored here. The game can play its arrival sequence when it is set.
        Revive();
        m_stamina = GetMaxStamina();
        m_eitr = GetMaxEitr();
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 25f;
        stamina = 50f;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public override float GetMaxHealth()
    {
        GetTotalFoodValue(out float hp, out float _, out float _);
        return hp;
    }

    public float GetMaxStamina()
    {
        GetTotalFoodValue(out float _, out float stamina, out float _);
        return stamina;
    }

    public float GetMaxEitr()
    {
        GetTotalFoodValue(out float _, out float _, out float eitr);
        return eitr;
    }

    public float GetStamina() { return m_stamina; }
    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina()); }
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }
    public float GetEitr() { return m_eitr; }
    public bool HaveEitr(float amount = 0f) { return m_eitr >= amount; }
    public void UseEitr(float v) { m_eitr = Mathf.Max(0f, m_eitr - v); }
    public void AddEitr(float v) { m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr()); }

    protected override float GetSpeedFactor() { return 1f + GetEquipmentMovementModifier(); }

    public float GetEquipmentMovementModifier()
    {
        float modifier = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_equipped) modifier += item.m_shared.m_movementModifier;
        return modifier;
    }

    public float GetBodyArmor() { return ArmorSum(); }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || m_foods.Count >= 3) return false;
        foreach (Food eaten in m_foods)
            if (eaten.m_item.m_shared.m_name == item.m_shared.m_name) return false;
        m_foods.Add(new Food
        {
            m_item = item,
            m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina,
            m_eitr = item.m_shared.m_foodEitr,
        });
        return true;
    }

    public bool IsTeleportable() { return !IsDead() && !m_teleporting; }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (!IsTeleportable()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }

    protected override void OnDeath()
    {
        base.OnDeath();
        CreateTombStone();
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects();
        m_skills.LowerAllSkills(0.05f);
        if (Game.instance != null) Game.instance.RequestRespawn(10f, true);
    }

    private void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        UnequipAllItems();
        var tomb = new GameObject("Player_tombstone");
        tomb.SetActive(false);
        tomb.transform.position = transform.position;
        tomb.AddComponent<TombStone>();
        Container grave = tomb.AddComponent<Container>();
        grave.m_name = "Grave";
        grave.m_width = m_inventory.GetWidth();
        grave.m_height = m_inventory.GetHeight();
        tomb.SetActive(true);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            grave.GetInventory().AddItem(item);
        m_inventory.RemoveAll();
    }

    public void Save(ZPackage pkg)
    {
        // Only the custom data and the inventory are written. The game's save also holds stats,
        // foods, skills, known recipes and more, so anything else is lost between Save and Load in
        // this stub.
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        UnequipAllItems();
        m_inventory.Load(pkg);
        EquipLoadedItems();
    }

    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        return piece != null && HaveItems(piece.m_resources, 0, 1);
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        if (recipe.m_craftingStation != null
            && (m_currentStation == null || Utils.GetPrefabName(m_currentStation.gameObject) != Utils.GetPrefabName(recipe.m_craftingStation.gameObject)))
            return false;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        return piece != null && HaveItems(piece.m_resources, qualityLevel, amount);
    }

    private bool HaveItems(Piece.Requirement[] resources, int qualityLevel, int multiplier)
    {
        if (resources == null) return true;
        foreach (Piece.Requirement req in resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * multiplier;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) < need) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        if (requirements == null) return;
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheat)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece != null) placedPiece.SetCreator(GetPlayerID(), default(Splatform.PlatformUserID));
        WearNTear wear = placed.GetComponent<WearNTear>();
        if (wear != null) wear.OnPlaced();
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    private float m_lastFindPathTime = -1000f;
    private Vector3 m_pathPoint;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    protected virtual void Update()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && !nview.IsOwner()) return;
        UpdateAI(Time.deltaTime);
    }

    protected virtual bool UpdateAI(float dt)
    {
        return m_character != null && !m_character.IsDead();
    }

    public static bool IsEnemy(Character a, Character b)
    {
        // Any two characters of different factions are enemies here. The game's check also depends
        // on taming, player-versus-player settings and faction-specific rules.
        if (a == null || b == null || a == b) return false;
        return a.GetFaction() != b.GetFaction();
    }

    public bool IsAlerted() { return m_alerted; }
    protected void SetAlerted(bool alert) { m_alerted = alert; }

    // The path is a straight line to the point, found again once a second.
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(transform.position, point) <= dist)
        {
            StopMoving();
            return true;
        }
        if (Time.time - m_lastFindPathTime > 1f || Utils.DistanceXZ(transform.position, m_pathPoint) < 0.1f)
        {
            m_lastFindPathTime = Time.time;
            m_pathPoint = point;
        }
        MoveTowards(m_pathPoint - transform.position, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.000001f)
        {
            StopMoving();
            return;
        }
        m_character.SetMoveDir(dir.normalized);
        m_character.SetLookDir(dir.normalized);
        m_character.SetRun(run);
    }

    protected void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }
}

public class MonsterAI : BaseAI
{
    private const float ViewRange = 20f;

    public bool m_attackPlayerObjects = true;

    private Character m_targetCreature;
    private Component m_targetStatic;
    private GameObject m_follow;
    private bool m_patrol;
    private Vector3 m_patrolPoint;

    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_targetCreature != null
            && (m_targetCreature.IsDead() || Vector3.Distance(transform.position, m_targetCreature.transform.position) > ViewRange))
            m_targetCreature = null;
        if (m_targetCreature == null)
        {
            m_targetCreature = FindEnemy();
            if (m_targetCreature != null) SetAlerted(true);
        }
        if (m_targetCreature != null)
        {
            Humanoid humanoid = m_character as Humanoid;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.GetRange() : 2f;
            if (MoveTo(dt, m_targetCreature.transform.position, range, true) && humanoid != null)
            {
                Vector3 look = m_targetCreature.transform.position - transform.position;
                look.y = 0f;
                m_character.SetLookDir(look.normalized);
                humanoid.StartAttack(m_targetCreature, false);
            }
            return true;
        }
        if (m_targetStatic != null)
        {
            MoveTo(dt, m_targetStatic.transform.position, 2f, false);
            return true;
        }
        if (m_follow != null)
        {
            float distance = Utils.DistanceXZ(transform.position, m_follow.transform.position);
            MoveTo(dt, m_follow.transform.position, 3f, distance > 10f);
            return true;
        }
        if (m_patrol) MoveTo(dt, m_patrolPoint, 1f, false);
        else StopMoving();
        return true;
    }

    private Character FindEnemy()
    {
        Character best = null;
        float bestDistance = ViewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d <= bestDistance)
            {
                bestDistance = d;
                best = c;
            }
        }
        return best;
    }

    public bool HaveTarget() { return m_targetCreature != null || m_targetStatic != null; }
    public GameObject GetFollowTarget() { return m_follow; }
    public void SetFollowTarget(GameObject go) { m_follow = go; }

    private void SetPatrolPoint()
    {
        m_patrol = true;
        m_patrolPoint = transform.position;
    }
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // Chop and pickaxe are tool damage: they count against trees and rocks, not creatures.
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public Skills.SkillType m_skill;
    public int m_toolTier;
    public float m_staggerMultiplier = 1f;
    public Collider m_hitCollider;
    public ZDOID m_attacker = ZDOID.None;
    private Character m_attackerCharacter;

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null && m_attackerCharacter.GetZDOID() == m_attacker) return m_attackerCharacter;
        if (m_attacker == ZDOID.None || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic,
        Unarmed, Crossbows, Jump, Sneak, Run, Fishing
    }

    public class Skill
    {
        public float m_level;
        private float m_accumulator;

        // One point of practice raises the level by one, up to 100.
        public bool Raise(float factor)
        {
            // The game asks for more practice per level as the level rises. In this stub every
            // level costs the same single point.
            if (m_level >= 100f) return false;
            m_accumulator += factor;
            if (m_accumulator < 1f) return false;
            m_accumulator -= 1f;
            m_level = Mathf.Min(100f, m_level + 1f);
            return true;
        }

        internal void Lower(float factor)
        {
            m_level -= m_level * factor;
            m_accumulator = 0f;
        }
    }

    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill();
            m_skillData[skillType] = skill;
        }
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        return m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;
    }

    public float GetSkillFactor(SkillType skillType) { return GetSkillLevel(skillType) / 100f; }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        GetSkill(skillType).Raise(factor);
    }

    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
            skill.Lower(factor);
    }
}

public class SkillsDialog : MonoBehaviour
{
    private List<GameObject> m_elements = new List<GameObject>();
    private TMP_Text m_totalSkillText;

    public void Setup(Player player)
    {
        foreach (GameObject row in m_elements)
            Object.Destroy(row);
        m_elements = new List<GameObject>();
        Skills skills = player.GetSkills();
        float total = 0f;
        foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
        {
            if (type == Skills.SkillType.None) continue;
            float level = Mathf.Floor(skills.GetSkillLevel(type));
            total += level;
            var row = new GameObject(type.ToString());
            row.transform.SetParent(transform, false);
            Label(row.transform, "name", type.ToString());
            Label(row.transform, "currentlevel", level.ToString());
            m_elements.Add(row);
        }
        if (m_totalSkillText == null) m_totalSkillText = Label(transform, "totalskill", "");
        m_totalSkillText.text = total.ToString();
    }

    private static TMP_Text Label(Transform parent, string name, string text)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        TMP_Text label = go.AddComponent<TMP_Text>();
        label.text = text;
        return label;
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    public bool HaveStatusEffect(int nameHash) { return Find(nameHash) != null; }

    private StatusEffect Find(int nameHash)
    {
        return m_statusEffects.Find(se => se.NameHash() == nameHash);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        // The game adds its own copy of the effect, set up from itemLevel, skillLevel and variant.
        // This stub stores the passed object itself and ignores those three arguments. Its m_time
        // therefore lives on the shared asset, and two characters wearing the same item reset each
        // other's timer.
        if (statusEffect == null) return null;
        StatusEffect existing = Find(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.m_time = 0f;
            return existing;
        }
        statusEffect.m_time = 0f;
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;
    }

    internal void RemoveAllStatusEffects() { m_statusEffects.Clear(); }

    internal void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.m_time += dt;
            if (se.m_ttl > 0f && se.m_time >= se.m_ttl) m_statusEffects.Remove(se);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    internal float m_time;

    public int NameHash() { return name.GetStableHashCode(); }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile }

    public string m_attackAnimation = "";
    public AttackType m_attackType;
    public int m_attackChainLevels;
    public int m_attackRandomAnimations;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_triggered;

    internal Attack Clone() { return (Attack)MemberwiseClone(); }

    /// <summary>
    /// The game reads each attack's own range field. This stub gives a fixed 30 for projectiles and
    /// 2 for everything else.
    /// </summary>
    internal float GetRange() { return m_attackType == AttackType.Projectile ? 30f : 2f; }

    internal bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_triggered = false;
        return m_attackType != AttackType.Projectile || UseAmmo(out ItemDrop.ItemData _);
    }

    // The swing hits at 0.3 s and ends at 0.6 s; returns true once it has ended.
    internal bool Update(float dt)
    {
        // In the game the hit moment and the end of an attack come from animation events. In this
        // stub they come from fixed timings.
        m_time += dt;
        if (!m_triggered && m_time >= 0.3f)
        {
            m_triggered = true;
            m_character.TriggerAttack();
        }
        return m_time >= 0.6f;
    }

    private bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        string ammoType = m_weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(ammoType)) return true;
        foreach (ItemDrop.ItemData item in m_character.GetInventory().GetAllItems())
        {
            if (item == m_weapon || item.m_shared.m_ammoType != ammoType || item.m_shared.m_itemType == m_weapon.m_shared.m_itemType) continue;
            ammoItem = item;
            m_character.GetInventory().RemoveItem(item, 1);
            return true;
        }
        return false;
    }

    // Melee hits every enemy within reach in front; a projectile hits the nearest one in its line.
    internal void OnAttackTrigger()
    {
        Transform self = m_character.transform;
        float range = GetRange();
        float cone = m_attackType == AttackType.Projectile ? 10f : 60f;
        var targets = new List<Character>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 to = c.transform.position - self.position;
            to.y = 0f;
            if (to.magnitude > range || (to.sqrMagnitude > 0.01f && Vector3.Angle(self.forward, to) > cone)) continue;
            targets.Add(c);
        }
        if (m_attackType == AttackType.Projectile && targets.Count > 1)
        {
            targets.Sort((a, b) => Vector3.Distance(self.position, a.transform.position).CompareTo(Vector3.Distance(self.position, b.transform.position)));
            targets.RemoveRange(1, targets.Count - 1);
        }
        foreach (Character c in targets)
        {
            var hit = new HitData
            {
                m_damage = m_weapon.GetDamage(),
                m_skill = m_weapon.m_shared.m_skillType,
                m_point = c.GetCenterPoint(),
                m_dir = (c.transform.position - self.position).normalized,
            };
            hit.SetAttacker(m_character);
            c.Damage(hit);
        }
        Player player = m_character as Player;
        if (player != null && targets.Count > 0) player.GetSkills().RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        m_health = DropTable.TakeHit(m_dropWhenDestroyed, this, m_health, hit.m_damage.m_chop);
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        m_health = DropTable.TakeHit(m_dropWhenDestroyed, this, m_health, hit.m_damage.m_chop);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        float damage = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        m_health = DropTable.TakeHit(m_dropWhenDestroyed, this, m_health, damage);
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public DropTable m_dropItems = new DropTable();

    public void Damage(HitData hit) { RPC_Hit(0L, hit, 0); }

    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        // The game keeps separate health for each hit area of a rock. This stub has one health for
        // the whole rock and ignores hitAreaIndex.
        m_health = DropTable.TakeHit(m_dropItems, this, m_health, hit.m_damage.m_pickaxe);
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public DropTable m_dropItems = new DropTable();

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        m_health = DropTable.TakeHit(m_dropItems, this, m_health, hit.m_damage.m_pickaxe);
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    public List<GameObject> GetDropList()
    {
        if (Random.value > m_dropChance) return new List<GameObject>();
        return Roll(Random.Range(m_dropMin, m_dropMax + 1));
    }

    public List<GameObject> GetDropList(int amount) { return Roll(amount); }

    // Each roll picks one entry by weight and adds its prefab once per item of the stack.
    private List<GameObject> Roll(int amount)
    {
        var result = new List<GameObject>();
        for (int i = 0; i < amount; i++)
        {
            DropData drop = Pick();
            if (drop == null) break;
            int stack = Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            for (int j = 0; j < stack; j++) result.Add(drop.m_item);
        }
        return result;
    }

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var result = new List<ItemDrop.ItemData>();
        if (Random.value > m_dropChance) return result;
        int amount = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < amount; i++)
        {
            DropData drop = Pick();
            ItemDrop itemDrop = drop != null && drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
            if (itemDrop == null) continue;
            ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            result.Add(item);
        }
        return result;
    }

    private DropData Pick()
    {
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        if (m_drops.Count == 0 || total <= 0f) return null;
        float roll = Random.value * total;
        foreach (DropData d in m_drops)
        {
            roll -= d.m_weight;
            if (roll < 0f) return d;
        }
        return m_drops[m_drops.Count - 1];
    }

    // Takes damage off a tree or rock; at zero it spills this table's drops where it stood and is destroyed.
    internal static float TakeHit(DropTable table, MonoBehaviour target, float health, float damage)
    {
        // The tool tier in the hit is never checked. In the game a tree or rock takes no damage
        // from a tool below its minimum tier.
        if (health <= 0f || damage <= 0f) return health;
        health -= damage;
        if (health > 0f) return health;
        Vector3 at = target.transform.position + Vector3.up * 0.5f;
        List<GameObject> drops = table != null ? table.GetDropList() : new List<GameObject>();
        for (int i = 0; i < drops.Count; i++)
            if (drops[i] != null) Object.Instantiate(drops[i], at + new Vector3(i % 4 * 0.3f, 0f, i / 4 * 0.3f), Quaternion.identity);
        Remove(target.gameObject);
        return 0f;
    }

    internal static void Remove(GameObject go)
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Object.Destroy(go);
    }
}

public class CharacterDrop : MonoBehaviour { }

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public float LastRespawnDelay = -1f;

    private void Start()
    {
        instance = this;
    }

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        // The delay is only recorded and no respawn follows. In the game the call schedules the
        // player's respawn.
        LastRespawnDelay = delay;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    protected virtual void Awake() { instance = this; }
}

public class PlayerProfile
{
    private byte[] m_playerData;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData == null) return;
        player.Load(new ZPackage(m_playerData));
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMP_Text m_name;
        public TMP_Text m_healthText;
        public Component m_healthFast;
    }

    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private float m_maxShowDistance = 30f;

    protected virtual void Update()
    {
        if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    private void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in new List<Character>(m_huds.Keys))
        {
            if (c != null && !c.IsDead() && Vector3.Distance(c.transform.position, player.transform.position) <= m_maxShowDistance) continue;
            Object.Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsPlayer() || c.IsDead() || m_huds.ContainsKey(c)) continue;
            if (Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            m_huds[c] = CreateHud(c);
        }
        // Only the name label is refreshed. The game also updates the health bar and level, but
        // here m_healthFast and m_healthText are never set.
        foreach (HudData hud in m_huds.Values)
            hud.m_name.text = hud.m_character.m_name;
    }

    private HudData CreateHud(Character c)
    {
        var gui = new GameObject("EnemyHud");
        gui.transform.SetParent(transform, false);
        var label = new GameObject("Name");
        label.AddComponent<RectTransform>();
        label.transform.SetParent(gui.transform, false);
        var bar = new GameObject("health_fast");
        bar.transform.SetParent(gui.transform, false);
        return new HudData { m_character = c, m_gui = gui, m_name = label.AddComponent<TMP_Text>(), m_healthFast = bar.AddComponent<RectTransform>() };
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
