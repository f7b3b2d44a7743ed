// Stand-in for the game's content: the item, piece, plant, pickable and creature prefabs and the recipes that ObjectDB and ZNetScene hold.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;
using Anim = ItemDrop.ItemData.AnimationState;

// Built once per process. Every prefab is a child of one inactive root object, so prefabs never wake,
// never tick and are not found by FindObjectsOfType; Instantiate makes live copies of them.
public static class GameContent
{
    private static GameObject s_root;
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();

    // Fresh lists of the same prefabs for each ObjectDB and ZNetScene.
    public static List<GameObject> Items() { Build(); return new List<GameObject>(s_items); }
    public static List<Recipe> Recipes() { Build(); return new List<Recipe>(s_recipes); }
    public static List<GameObject> ScenePrefabs() { Build(); return new List<GameObject>(s_prefabs); }

    private static void Build()
    {
        if (s_root != null) return;
        s_items.Clear();
        s_prefabs.Clear();
        s_recipes.Clear();
        s_root = new GameObject("GameContent");
        s_root.SetActive(false);

        ItemDrop wood = Item("Wood", "$item_wood", ItemType.Material, 50, 2f);
        ItemDrop fineWood = Item("FineWood", "$item_finewood", ItemType.Material, 50, 2f);
        ItemDrop stone = Item("Stone", "$item_stone", ItemType.Material, 50, 2f);
        ItemDrop flint = Item("Flint", "$item_flint", ItemType.Material, 50, 1f);
        ItemDrop resin = Item("Resin", "$item_resin", ItemType.Material, 50, 0.3f);
        ItemDrop coal = Item("Coal", "$item_coal", ItemType.Material, 50, 2f);
        ItemDrop copperOre = Item("CopperOre", "$item_copperore", ItemType.Material, 30, 10f);
        ItemDrop copper = Item("Copper", "$item_copper", ItemType.Material, 30, 8f);
        ItemDrop tinOre = Item("TinOre", "$item_tinore", ItemType.Material, 30, 10f);
        ItemDrop tin = Item("Tin", "$item_tin", ItemType.Material, 30, 8f);
        ItemDrop bronze = Item("Bronze", "$item_bronze", ItemType.Material, 30, 8f);
        ItemDrop ironScrap = Item("IronScrap", "$item_ironscrap", ItemType.Material, 30, 10f);
        ItemDrop iron = Item("Iron", "$item_iron", ItemType.Material, 30, 8f);
        ItemDrop coins = Item("Coins", "$item_coins", ItemType.Material, 999, 0f);
        ItemDrop leather = Item("LeatherScraps", "$item_leatherscraps", ItemType.Material, 50, 0.5f);
        ItemDrop deerHide = Item("DeerHide", "$item_deerhide", ItemType.Material, 50, 1f);
        ItemDrop bones = Item("BoneFragments", "$item_bonefragments", ItemType.Material, 50, 0.5f);
        ItemDrop feathers = Item("Feathers", "$item_feathers", ItemType.Material, 50, 0.1f);

        ItemDrop rawMeat = Item("RawMeat", "$item_meat_raw", ItemType.Material, 20, 1f);
        ItemDrop cookedMeat = Food("CookedMeat", "$item_meat_cooked", 30f, 10f, 1200f);
        ItemDrop neckTail = Item("NeckTail", "$item_necktail", ItemType.Material, 20, 0.5f);
        ItemDrop neckTailGrilled = Food("NeckTailGrilled", "$item_necktailgrilled", 25f, 8f, 1200f);
        ItemDrop carrot = Food("Carrot", "$item_carrot", 10f, 32f, 1500f);
        ItemDrop carrotSeeds = Item("CarrotSeeds", "$item_carrotseeds", ItemType.Material, 100, 0.1f);
        ItemDrop raspberry = Food("Raspberry", "$item_raspberries", 7f, 20f, 600f);
        ItemDrop blueberries = Food("Blueberries", "$item_blueberries", 8f, 25f, 600f);
        ItemDrop mushroom = Food("Mushroom", "$item_mushroomcommon", 15f, 15f, 900f);
        ItemDrop dandelion = Item("Dandelion", "$item_dandelion", ItemType.Material, 50, 0.1f);
        ItemDrop thistle = Item("Thistle", "$item_thistle", ItemType.Material, 50, 0.1f);

        ItemDrop club = Weapon("Club", "$item_club", ItemType.OneHandedWeapon, SkillType.Clubs, Anim.OneHanded, Damage(blunt: 12f), "swing_axe");
        ItemDrop knife = Weapon("KnifeFlint", "$item_knife_flint", ItemType.OneHandedWeapon, SkillType.Knives, Anim.Knives, Damage(slash: 10f, pierce: 10f), "knife_stab");
        ItemDrop axe = Weapon("AxeBronze", "$item_axe_bronze", ItemType.OneHandedWeapon, SkillType.Axes, Anim.OneHanded, Damage(slash: 22f, chop: 40f), "swing_axe");
        ItemDrop sword = Weapon("SwordBronze", "$item_sword_bronze", ItemType.OneHandedWeapon, SkillType.Swords, Anim.OneHanded, Damage(slash: 35f), "swing_longsword");
        ItemDrop skeletonSword = Weapon("skeleton_sword", "$item_sword_skeleton", ItemType.OneHandedWeapon, SkillType.Swords, Anim.OneHanded, Damage(slash: 20f), "swing_longsword");
        ItemDrop pickaxeAntler = Weapon("PickaxeAntler", "$item_pickaxe_antler", ItemType.TwoHandedWeapon, SkillType.None, Anim.TwoHandedAxe, Damage(pierce: 10f, pickaxe: 20f), "swing_pickaxe");
        ItemDrop pickaxeBronze = Weapon("PickaxeBronze", "$item_pickaxe_bronze", ItemType.TwoHandedWeapon, SkillType.None, Anim.TwoHandedAxe, Damage(pierce: 15f, pickaxe: 30f), "swing_pickaxe");
        ItemDrop bow = Weapon("Bow", "$item_bow", ItemType.Bow, SkillType.Bows, Anim.Bow, Damage(pierce: 22f), "bow_fire", "$ammo_arrows");
        ItemDrop crossbow = Weapon("CrossbowArbalest", "$item_crossbow_arbalest", ItemType.TwoHandedWeaponLeft, SkillType.Crossbows, Anim.Crossbow, Damage(pierce: 60f), "crossbow_fire", "$ammo_bolts");
        ItemDrop shield = Weapon("ShieldWood", "$item_shield_wood", ItemType.Shield, SkillType.Blocking, Anim.OneHanded, Damage(), "");
        ItemDrop arrowWood = Ammo("ArrowWood", "$item_arrow_wood", 22f);
        ItemDrop arrowFlint = Ammo("ArrowFlint", "$item_arrow_flint", 27f);

        ItemDrop helmetLeather = Armor("HelmetLeather", "$item_helmet_leather", ItemType.Helmet, 2f);
        ItemDrop chestLeather = Armor("ArmorLeatherChest", "$item_chest_leather", ItemType.Chest, 2f);
        ItemDrop legsLeather = Armor("ArmorLeatherLegs", "$item_legs_leather", ItemType.Legs, 2f);
        ItemDrop cape = Armor("CapeDeerHide", "$item_cape_deerhide", ItemType.Shoulder, 1f);
        ItemDrop helmetBronze = Armor("HelmetBronze", "$item_helmet_bronze", ItemType.Helmet, 8f);
        ItemDrop chestBronze = Armor("ArmorBronzeChest", "$item_chest_bronze", ItemType.Chest, 8f);
        ItemDrop legsBronze = Armor("ArmorBronzeLegs", "$item_legs_bronze", ItemType.Legs, 8f);
        Equipment("BeltStrength", "$item_beltstrength", ItemType.Utility, "BeltStrength");
        Equipment("Demister", "$item_wisplight", ItemType.Utility, "Demister");
        Equipment("Wishbone", "$item_wishbone", ItemType.Utility, "Wishbone");
        Equipment("TrinketBronzeHealth", "$item_trinket_bronzehealth", ItemType.Trinket, "TrinketBronzeHealth");
        Equipment("RingGold", "$item_ring_gold", ItemType.Misc, "RingGold");

        ItemDrop hammer = Item("Hammer", "$item_hammer", ItemType.Tool, 1, 2f);
        ItemDrop cultivator = Item("Cultivator", "$item_cultivator", ItemType.Tool, 1, 2f);
        PieceTable hammerPieces = hammer.gameObject.AddComponent<PieceTable>();
        PieceTable cultivatorPieces = cultivator.gameObject.AddComponent<PieceTable>();
        hammer.m_itemData.m_shared.m_buildPieces = hammerPieces;
        hammer.m_itemData.m_shared.m_attack = new Attack { m_attackAnimation = "swing_hammer" };
        cultivator.m_itemData.m_shared.m_buildPieces = cultivatorPieces;

        CraftingStation workbench = Building<CraftingStation>("piece_workbench", "$piece_workbench", null, (wood, 10));
        workbench.m_name = "$piece_workbench";
        CraftingStation forge = Building<CraftingStation>("forge", "$piece_forge", workbench, (stone, 4), (coal, 4), (wood, 10), (copper, 6));
        forge.m_name = "$piece_forge";
        WearNTear wall = Piece("woodwall", "$piece_woodwall", workbench, (wood, 2)).gameObject.AddComponent<WearNTear>();

        Container chest = Building<Container>("piece_chest_wood", "$piece_chestwood", workbench, (wood, 10));
        chest.m_name = "$piece_chestwood";
        chest.m_width = 5;
        chest.m_height = 2;
        chest.m_open = Child(chest.gameObject, "Open");
        chest.m_open.SetActive(false);
        chest.m_closed = Child(chest.gameObject, "Closed");
        Container treasure = Prefab("TreasureChest_forestcrypt").AddComponent<Container>();
        treasure.m_name = "$piece_chesttreasure";
        treasure.m_width = 4;
        treasure.m_height = 2;
        Drops(treasure.m_defaultItems, 2, 3, (coins, 5, 15), (flint, 2, 4), (bones, 2, 5));

        Smelter smelter = Building<Smelter>("smelter", "$piece_smelter", workbench, (stone, 20), (copper, 5));
        smelter.m_name = "$piece_smelter";
        smelter.m_fuelItem = coal;
        smelter.m_maxFuel = 20;
        smelter.m_maxOre = 10;
        smelter.m_fuelPerProduct = 2;
        smelter.m_secPerProduct = 30f;
        Convert(smelter, (copperOre, copper), (tinOre, tin), (ironScrap, iron));
        Smelter kiln = Building<Smelter>("charcoal_kiln", "$piece_charcoalkiln", workbench, (stone, 20));
        kiln.m_name = "$piece_charcoalkiln";
        kiln.m_maxOre = 25;
        kiln.m_secPerProduct = 15f;
        Convert(kiln, (wood, coal));
        Smelter windmill = Building<Smelter>("windmill", "$piece_windmill", workbench, (fineWood, 10), (stone, 10));
        windmill.m_name = "$piece_windmill";
        windmill.m_windmill = windmill.gameObject.AddComponent<Windmill>();
        windmill.gameObject.AddComponent<Switch>();

        Fireplace fire = Building<Fireplace>("fire_pit", "$piece_firepit", null, (stone, 5), (wood, 2));
        fire.m_name = "$piece_firepit";
        fire.m_fuelItem = wood;
        CookingStation cooking = Building<CookingStation>("piece_cookingstation", "$piece_cookingstation", null, (wood, 2));
        cooking.m_name = "$piece_cookingstation";
        CookingStation oven = Building<CookingStation>("piece_oven", "$piece_oven", null, (stone, 15), (copper, 4));
        oven.m_name = "$piece_oven";
        oven.m_requireFire = false;
        oven.m_useFuel = true;
        oven.m_fuelItem = wood;
        foreach (CookingStation station in new[] { cooking, oven })
        {
            station.m_slots = new[] { Child(station.gameObject, "slot0").transform, Child(station.gameObject, "slot1").transform };
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = rawMeat, m_to = cookedMeat, m_cookTime = 25f });
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = neckTail, m_to = neckTailGrilled, m_cookTime = 20f });
        }

        foreach (Component piece in new Component[] { workbench, forge, wall, chest, smelter, kiln, windmill, fire, cooking, oven })
            hammerPieces.m_pieces.Add(piece.gameObject);

        Pickable pickableCarrot = Pickable("Pickable_Carrot", carrot, 1, 0f);
        Piece sapling = Piece("sapling_carrot", "$item_carrot", null, (carrotSeeds, 1));
        sapling.m_cultivatedGroundOnly = true;
        Plant plant = sapling.gameObject.AddComponent<Plant>();
        plant.m_name = "$item_carrot";
        plant.m_grownPrefabs = new[] { pickableCarrot.gameObject };
        plant.m_growTime = 4000f;
        plant.m_growTimeMax = 5000f;
        plant.m_growRadius = 0.5f;
        plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        cultivatorPieces.m_pieces.Add(sapling.gameObject);
        Pickable("Pickable_Dandelion", dandelion, 1, 240f);
        Pickable("Pickable_Thistle", thistle, 1, 240f);
        Pickable("Pickable_Mushroom", mushroom, 1, 240f);
        Pickable("RaspberryBush", raspberry, 1, 300f);
        Pickable("BlueberryBush", blueberries, 1, 300f);
        Pickable("Pickable_Branch", wood, 1, 240f);
        Pickable("Pickable_Stone", stone, 1, 0f);
        Pickable("Pickable_Flint", flint, 1, 0f);

        TreeBase beech = Prefab("Beech").AddComponent<TreeBase>();
        beech.m_health = 60f;
        Drops(beech.m_dropWhenDestroyed, 1, 1, (wood, 3, 5));
        TreeLog log = Prefab("Beech_log").AddComponent<TreeLog>();
        log.m_health = 60f;
        Drops(log.m_dropWhenDestroyed, 1, 1, (wood, 5, 8));
        MineRock5 rock = Prefab("rock4_copper").AddComponent<MineRock5>();
        rock.m_health = 100f;
        Drops(rock.m_dropItems, 3, 5, (copperOre, 1, 2), (stone, 1, 2));

        Humanoid skeleton = Creature<Humanoid>("Skeleton", "$enemy_skeleton", Character.Faction.Undead, 40f);
        skeleton.m_randomWeapon = new[] { skeletonSword.gameObject };
        skeleton.gameObject.AddComponent<MonsterAI>();
        skeleton.gameObject.AddComponent<CharacterDrop>();
        Creature<Character>("Boar", "$enemy_boar", Character.Faction.AnimalsVeg, 10f).gameObject.AddComponent<MonsterAI>();
        Creature<Character>("Neck", "$enemy_neck", Character.Faction.AnimalsVeg, 5f).gameObject.AddComponent<MonsterAI>();
        Creature<Character>("Deer", "$enemy_deer", Character.Faction.AnimalsVeg, 10f).gameObject.AddComponent<MonsterAI>();
        Creature<Player>("Player", "", Character.Faction.Players, 25f);

        Recipe(hammer, null, 1, (wood, 3), (stone, 2));
        Recipe(club, null, 1, (wood, 6));
        Recipe(pickaxeAntler, workbench, 1, (wood, 10));
        Recipe(knife, workbench, 1, (wood, 2), (flint, 4));
        Recipe(bow, workbench, 1, (wood, 10), (leather, 8));
        Recipe(shield, workbench, 1, (wood, 10), (resin, 4));
        Recipe(helmetLeather, workbench, 1, (deerHide, 6));
        Recipe(chestLeather, workbench, 1, (deerHide, 6));
        Recipe(legsLeather, workbench, 1, (deerHide, 6));
        Recipe(cape, workbench, 1, (deerHide, 4), (bones, 5));
        Recipe(arrowWood, workbench, 20, (wood, 8));
        Recipe(arrowFlint, workbench, 20, (wood, 8), (flint, 2), (feathers, 2));
        Recipe(cultivator, forge, 1, (wood, 5), (bronze, 5));
        Recipe(bronze, forge, 1, (copper, 2), (tin, 1));
        Recipe(axe, forge, 1, (wood, 4), (bronze, 8));
        Recipe(sword, forge, 1, (wood, 2), (bronze, 8), (leather, 2));
        Recipe(pickaxeBronze, forge, 1, (wood, 3), (bronze, 10));
        Recipe(helmetBronze, forge, 1, (bronze, 5), (deerHide, 2));
        Recipe(chestBronze, forge, 1, (bronze, 5), (deerHide, 2));
        Recipe(legsBronze, forge, 1, (bronze, 5), (deerHide, 2));
        Recipe(crossbow, forge, 1, (wood, 10), (iron, 20));
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Collider>();
        s_prefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static ItemDrop Item(string name, string token, ItemType type, int maxStack, float weight)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_description = token + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_weight = weight;
        s_items.Add(go);
        return drop;
    }

    private static ItemDrop Food(string name, string token, float health, float stamina, float burnTime)
    {
        ItemDrop drop = Item(name, token, ItemType.Consumable, 20, 0.5f);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_food = health;
        shared.m_foodStamina = stamina;
        shared.m_foodBurnTime = burnTime;
        shared.m_foodRegen = 1f;
        return drop;
    }

    private static ItemDrop Worn(string name, string token, ItemType type, float weight)
    {
        ItemDrop drop = Item(name, token, type, 1, weight);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_useDurability = true;
        shared.m_maxDurability = 100f;
        shared.m_maxQuality = 4;
        drop.m_itemData.m_durability = 100f;
        return drop;
    }

    private static ItemDrop Weapon(string name, string token, ItemType type, SkillType skill, Anim anim, HitData.DamageTypes damage,
        string attackAnimation, string ammoType = "")
    {
        ItemDrop drop = Worn(name, token, type, 2f);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_skillType = skill;
        shared.m_animationState = anim;
        shared.m_damages = damage;
        shared.m_ammoType = ammoType;
        if (type == ItemType.Shield || attackAnimation == "") return drop;
        bool ranged = type == ItemType.Bow || type == ItemType.TwoHandedWeaponLeft;
        shared.m_attack = new Attack
        {
            m_attackAnimation = attackAnimation,
            m_attackType = ranged ? Attack.AttackType.Projectile : Attack.AttackType.Horizontal,
            m_attackChainLevels = ranged ? 0 : 3
        };
        return drop;
    }

    private static HitData.DamageTypes Damage(float blunt = 0f, float slash = 0f, float pierce = 0f, float chop = 0f, float pickaxe = 0f)
    {
        return new HitData.DamageTypes { m_blunt = blunt, m_slash = slash, m_pierce = pierce, m_chop = chop, m_pickaxe = pickaxe };
    }

    private static ItemDrop Ammo(string name, string token, float pierce)
    {
        ItemDrop drop = Item(name, token, ItemType.Ammo, 100, 0.1f);
        drop.m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        drop.m_itemData.m_shared.m_damages = Damage(pierce: pierce);
        return drop;
    }

    private static ItemDrop Armor(string name, string token, ItemType type, float armor)
    {
        ItemDrop drop = Worn(name, token, type, 3f);
        drop.m_itemData.m_shared.m_armor = armor;
        return drop;
    }

    private static void Equipment(string name, string token, ItemType type, string statusEffect)
    {
        var effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = statusEffect;
        effect.m_name = "$se_" + statusEffect.ToLowerInvariant();
        Item(name, token, type, 1, 1f).m_itemData.m_shared.m_equipStatusEffect = effect;
    }

    private static Piece.Requirement[] Requirements((ItemDrop item, int amount)[] resources)
    {
        var reqs = new Piece.Requirement[resources.Length];
        for (int i = 0; i < resources.Length; i++)
            reqs[i] = new Piece.Requirement
            {
                m_resItem = resources[i].item,
                m_amount = resources[i].amount,
                m_amountPerLevel = Mathf.Max(1, resources[i].amount / 2)
            };
        return reqs;
    }

    private static Piece Piece(string name, string token, CraftingStation station, params (ItemDrop item, int amount)[] resources)
    {
        Piece piece = Prefab(name).AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_craftingStation = station;
        piece.m_resources = Requirements(resources);
        return piece;
    }

    // A building: a piece that wears, with the component that makes it what it is.
    private static T Building<T>(string name, string token, CraftingStation station, params (ItemDrop item, int amount)[] resources)
        where T : Component
    {
        Piece piece = Piece(name, token, station, resources);
        piece.gameObject.AddComponent<WearNTear>();
        return piece.gameObject.AddComponent<T>();
    }

    private static void Convert(Smelter smelter, params (ItemDrop from, ItemDrop to)[] conversions)
    {
        foreach ((ItemDrop from, ItemDrop to) in conversions)
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
    }

    private static Pickable Pickable(string name, ItemDrop item, int amount, float respawnMinutes)
    {
        Pickable pickable = Prefab(name).AddComponent<Pickable>();
        pickable.m_itemPrefab = item.gameObject;
        pickable.m_amount = amount;
        pickable.m_respawnTimeMinutes = respawnMinutes;
        return pickable;
    }

    private static void Drops(DropTable table, int min, int max, params (ItemDrop item, int stackMin, int stackMax)[] drops)
    {
        table.m_dropMin = min;
        table.m_dropMax = max;
        foreach ((ItemDrop item, int stackMin, int stackMax) in drops)
            table.m_drops.Add(new DropTable.DropData { m_item = item.gameObject, m_stackMin = stackMin, m_stackMax = stackMax });
    }

    private static T Creature<T>(string name, string token, Character.Faction faction, float health) where T : Character
    {
        T creature = Prefab(name).AddComponent<T>();
        creature.m_name = token;
        creature.m_faction = faction;
        creature.m_health = health;
        return creature;
    }

    private static void Recipe(ItemDrop item, CraftingStation station, int amount, params (ItemDrop item, int amount)[] resources)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.gameObject.name;
        recipe.m_item = item;
        recipe.m_amount = amount;
        recipe.m_craftingStation = station;
        recipe.m_resources = Requirements(resources);
        s_recipes.Add(recipe);
    }
}
