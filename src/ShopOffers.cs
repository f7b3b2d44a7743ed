using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged;

// Stocking, pricing and buying of the Trader shop. Offers are real vanilla equipment/weapons 
// filtered to the player's progression tier. The stock is kept in the character and refreshes 
// when its timer runs out.
// Prices are the value of the mats it takes to craft it, at least a floor set by its tier,
// times the config ratio.
public static class Shop
{
    // tiers on offer: the furthest boss beaten and the region after it, capped at the last region
    static readonly string[] Biomes = { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth" };
    /// <summary>
    /// Bosses[i] is the boss that closes Biomes[i], so beating it unlocks Biomes[i + 1] as the
    /// higher tier on offer.
    /// </summary>
    static readonly string[] Bosses = { "eikthyr", "gdking", "bonemass", "dragon", "goblinking", "queen", "fader" };
    public static List<int> Tiers()
    {
        // Only the last defeated entry in list order counts, so beating a later boss while
        // skipping an earlier one still selects the later tier.
        int idx = -1;
        for (int i = 0; i < Bosses.Length; i++)
            if (Quests.BossDefeated(Bosses[i])) idx = i;
        if (idx < 0) return new List<int> { 0 };
        // Distinct only matters at the cap: with the last boss beaten (idx 6) the pair is 6 and 7,
        // and the list only collapses if idx + 1 meets the clamp.
        return new List<int> { idx, Mathf.Min(idx + 1, Biomes.Length - 1) }.Distinct().ToList();
    }
    public static string BiomeName(int tier) => L.T("quest.biome." + Biomes[Mathf.Clamp(tier, 0, Biomes.Length - 1)]);

    public static System.TimeSpan UntilRestock
    {
        get
        {
            // An unset stamp of 0 gives a year-1 start, which makes the remaining time zero and
            // forces a restock.
            var left = new DateTime(restockedTicks, DateTimeKind.Utc) + Period - DateTime.UtcNow;
            return left < System.TimeSpan.Zero ? System.TimeSpan.Zero : left;
        }
    }

    // the tier a material belongs to; anything unlisted takes the tier of its own recipe
    static readonly Dictionary<string, int> MaterialTier = new()
    {
        {"Copper",1},{"CopperOre",1},{"Tin",1},{"TinOre",1},{"Bronze",1},{"RoundLog",1},{"FineWood",1},{"TrollHide",1},{"GreydwarfEye",1},{"SurtlingCore",1},{"AncientSeed",1},{"BoneFragments",1},{"BjornHide",1},{"BjornPaw",1},
        {"Iron",2},{"IronScrap",2},{"ElderBark",2},{"Guck",2},{"WitheredBone",2},{"Chain",2},{"Ooze",2},{"Root",2},{"Entrails",2},
        {"Silver",3},{"SilverOre",3},{"WolfPelt",3},{"WolfFang",3},{"Obsidian",3},{"FreezeGland",3},{"DragonTear",3},{"Crystal",3},{"WolfClaw",3},
        {"BlackMetal",4},{"BlackMetalScrap",4},{"LinenThread",4},{"Flax",4},{"Barley",4},{"Needle",4},{"LoxPelt",4},{"Tar",4},{"GoblinTotem",4},
        {"Eitr",5},{"Carapace",5},{"Sap",5},{"BlackCore",5},{"YggdrasilWood",5},{"Mandible",5},{"Softtissue",5},{"BlackMarble",5},{"ScaleHide",5},{"JuteBlue",5},{"Wisp",5},
        {"Flametal",6},{"FlametalNew",6},{"FlametalOre",6},{"FlametalOreNew",6},{"CharredBone",6},{"AskHide",6},{"Grausten",6},{"CelestialFeather",6},{"MoltenCore",6},
        {"Blackwood",6},
    };
    static int MaterialTierOf(ItemDrop item, int depth)
    {
        if (MaterialTier.TryGetValue(item.gameObject.name, out int t)) return t;
        // The depth limit stops recipe cycles (an item crafted from something that needs it) from
        // recursing forever; anything past it counts as tier 0.
        if (depth > 3 || ObjectDB.instance == null) return 0;
        var r = ObjectDB.instance.m_recipes.FirstOrDefault(x =>
            x != null && x.m_item == item && x.m_resources is { Length: > 0 });
        // Intermediate materials inherit the tier of their own recipe, but at depth above 0, so
        // the stat check and the cache are both skipped.
        return r == null ? 0 : TierOf(r, depth + 1);
    }

    static readonly Dictionary<string, int> StationTier = new()
    {
        {"piece_workbench",0},{"forge",1},{"piece_stonecutter",2},{"piece_artisanstation",4},{"blackforge",5},{"piece_magetable",5},
    };

    // stat thresholds per tier, for gear whose mats undersell it; shields stay at tier 0
    static readonly float[] DamageLimit = { 25f, 42f, 60f, 80f, 100f, 135f, 180f };
    static readonly float[] ArmorLimit = { 4f, 8f, 14f, 20f, 26f, 32f, 40f };
    static int StatTier(ItemDrop.ItemData.SharedData sh)
    {
        float v; float[] limits;
        if (sh.m_itemType is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
            or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder)
        { v = sh.m_armor; limits = ArmorLimit; }
        else if (sh.m_itemType == ItemDrop.ItemData.ItemType.Shield) return 0;
        else { v = sh.m_damages.GetTotalDamage(); limits = DamageLimit; }
        // Example: a weapon with 50 total damage is over 42 but within 60, giving tier 2; anything
        // over 180 gives 7.
        for (int i = 0; i < limits.Length; i++)
            if (v <= limits[i]) return i;
        return limits.Length;
    }

    // Tier = highest tier of anything it consumes (input and station) or the tier its own
    // stat power is actually worth.
    static readonly Dictionary<string, int> tierCache = new();
    static int TierOf(Recipe r, int depth = 0)
    {
        // Recipes without a name all share the "" cache key, so the first one cached answers for
        // the rest.
        string key = r.name ?? "";
        // Only top-level results are cached, because nested calls leave out the stat tier and
        // would store a lower value.
        if (depth == 0 && tierCache.TryGetValue(key, out int cached)) return cached;
        int t = 0;
        foreach (var res in r.m_resources)
            if (res.m_resItem != null) t = Mathf.Max(t, MaterialTierOf(res.m_resItem, depth));
        if (r.m_craftingStation != null && StationTier.TryGetValue(Utils.GetPrefabName(r.m_craftingStation.gameObject), out int st))
            t = Mathf.Max(t, st);
        // a recipe made from cheap mats can still be late gear, so the top-level recipe
        // is also tiered by its own stats
        if (depth == 0 && r.m_item != null) t = Mathf.Max(t, StatTier(r.m_item.m_itemData.m_shared));
        // The stat tier can reach 7, so the clamp keeps the result a valid index into Biomes and
        // TierValue.
        t = Mathf.Min(t, Biomes.Length - 1);
        if (depth == 0) tierCache[key] = t;
        return t;
    }

    public const int RerollCost = 5;
    static readonly float[] TierValue = { 2f, 5f, 12f, 24f, 44f, 80f, 140f, 220f };
    public static readonly HashSet<string> Vanilla = new();
    static readonly HashSet<ItemDrop.ItemData.ItemType> GearTypes = new()
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
        ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Bow,
        ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Helmet,
        ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
        ItemDrop.ItemData.ItemType.Shoulder,
    };
    static int PriceOf(Recipe r)
    {
        float mats = 0;
        // Price example: 10 tier-2 mats at 12 each make 120, times 1.5 is 180, against a tier-2
        // floor of 12 × 10 = 120, so 180 before the config ratio.
        foreach (var res in r.m_resources) // the recipe itself, so rebalanced recipes are accounted for
            if (res.m_resItem != null && res.m_amount > 0)
                mats += res.m_amount * TierValue[Mathf.Min(MaterialTierOf(res.m_resItem, 1), TierValue.Length - 1)];
        mats = Mathf.Max(mats * 1.5f, TierValue[TierOf(r)] * 10);
        // Every offer costs at least 5 coins, even with a ratio of zero.
        return Mathf.Max(5, Mathf.RoundToInt(mats * Plugin.ShopPriceMultiplier.Value));
    }

    public class Offer { public string Prefab; public int Amount; public int Price; public int Tier; }
    public static readonly List<Offer> Stock = new();
    static Player loadedFor;
    static long restockedTicks;

    /// <summary>
    /// Restock period is at least one minute, so a zero or negative config cannot restock the shop
    /// on every refresh.
    /// </summary>
    static TimeSpan Period => TimeSpan.FromMinutes(Mathf.Max(1f, Plugin.ShopRestockMinutes.Value));

    // saved in the character so the shop is the same every visit and cannot be refreshed by
    // relogging
    static void Load(Player p)
    {
        // Load runs once per Player object; a new character or a new spawn reloads from that
        // character's own data.
        loadedFor = p;
        Stock.Clear();
        restockedTicks = 0;
        if (!p.m_customData.TryGetValue("VR_Shop", out string raw)) return;
        var parts = raw.Split('|');
        // Saved format is "prefab:amount:price:tier,...|ticks". A bad timestamp drops all saved
        // stock and leaves the stamp at 0 for a restock.
        if (parts.Length != 2 || !long.TryParse(parts[1], out restockedTicks)) { restockedTicks = 0; return; }
        foreach (var entry in parts[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var f = entry.Split(':');
            // Malformed entries are skipped one at a time, so one bad entry does not discard the
            // others.
            if (f.Length == 4 && int.TryParse(f[1], out int amt) && int.TryParse(f[2], out int price) && int.TryParse(f[3], out int tier))
                Stock.Add(new Offer { Prefab = f[0], Amount = amt, Price = price, Tier = tier });
        }
    }
    static void Save(Player p)
    {
        p.m_customData["VR_Shop"] = string.Join(",", Stock.Select(o => o.Prefab + ":" + o.Amount + ":" + o.Price + ":" + o.Tier))
            + "|" + restockedTicks;
    }

    public static void Refresh()
    {
        var p = Player.m_localPlayer;
        if (p == null || ObjectDB.instance == null) return;
        if (loadedFor != p) Load(p);
        // A stamp of 0 means never stocked or force-cleared, and restocks right away.
        if (restockedTicks != 0 && UntilRestock > System.TimeSpan.Zero) return;
        var tiers = Tiers();
        var picked = ObjectDB.instance.m_recipes
            .Where(r => r != null && r.m_enabled && r.m_item != null && r.m_resources is { Length: > 0 } && r.m_item.gameObject.name != "Coins")
            .Where(r => GearTypes.Contains(r.m_item.m_itemData.m_shared.m_itemType) && r.m_item.m_itemData.m_shared.m_maxStackSize <= 1)
            .Where(r => Vanilla.Contains(r.m_item.gameObject.name) && string.IsNullOrEmpty(r.m_item.m_itemData.m_shared.m_dlc))
            .Where(r => tiers.Contains(TierOf(r)))
            // never list the same item twice if multiple recipes can make it
            .GroupBy(r => r.m_item.gameObject.name).Select(g => g.First())
            .OrderBy(_ => UnityEngine.Random.value)
            .Take(Plugin.ShopSize.Value)
            .ToList();

        Stock.Clear();
        foreach (var r in picked)
            Stock.Add(new Offer { Prefab = r.m_item.gameObject.name, Amount = Mathf.Max(1, r.m_amount), Price = PriceOf(r), Tier = TierOf(r) });
        // The timer restarts even when no recipe qualifies, so an empty shop stays empty until the
        // next period.
        restockedTicks = DateTime.UtcNow.Ticks;
        Save(p);
    }

    public static int Coins()
    {
        var p = Player.m_localPlayer;
        var coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        return p == null || coins == null ? 0 : p.GetInventory().CountItems(coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    }

    public static string Reroll()
    {
        var p = Player.m_localPlayer;
        var coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        if (p == null || coins == null) return L.T("shop.err.gone");
        if (Coins() < RerollCost) return L.F("shop.err.coins", RerollCost);
        p.GetInventory().RemoveItem(coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, RerollCost);
        // Clearing the stamp is what makes Refresh restock instead of returning early on a live
        // timer.
        restockedTicks = 0;
        Refresh();
        return L.F("shop.rerolled", RerollCost);
    }

    // the player pays gold and nothing else, inventory is checked first so nothing is lost on a failed buy
    public static string Buy(Offer o)
    {
        var p = Player.m_localPlayer;
        var item = ObjectDB.instance.GetItemPrefab(o.Prefab);
        var coins = ObjectDB.instance.GetItemPrefab("Coins");
        // Stock.Contains uses reference equality, so an offer left over from before a restock or
        // reroll is refused.
        if (p == null || item == null || coins == null || !Stock.Contains(o)) return L.T("shop.err.gone");
        if (Coins() < o.Price) return L.F("shop.err.coins", o.Price);
        var inv = p.GetInventory();
        // Space is checked before any coins are taken, so a full inventory costs nothing.
        if (!inv.CanAddItem(item, o.Amount)) return L.T("shop.err.full");
        inv.RemoveItem(coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, o.Price);
        inv.AddItem(o.Prefab, o.Amount, 1, 0, 0L, "");
        Stock.Remove(o);
        Save(p);
        return L.F("shop.bought", Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name), o.Price);
    }
}

// remembers which items the unmodded recipe list makes, before other mods add theirs
[HarmonyPatch(typeof(ObjectDB), "Awake")]
static class ShopVanillaRecipes
{
    /// <summary>
    /// Runs first among prefixes on Awake so the list is taken before other patches change the
    /// recipes.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static void Prefix(ObjectDB __instance)
    {
        // Filled only once per session; later ObjectDB.Awake calls, such as on reconnect, keep the
        // first snapshot.
        if (Shop.Vanilla.Count > 0 || __instance.m_recipes == null) return;
        foreach (var r in __instance.m_recipes)
            if (r != null && r.m_item != null)
                Shop.Vanilla.Add(r.m_item.gameObject.name);
    }
}
