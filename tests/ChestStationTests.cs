/*
 * Exercises chest crafting, auto-store, smelters, cooking stations, infinite fuel, recycling and
 * repair-on-open in a live world. Each test places chests and stations, fills them through Chest
 * and Give, advances simulated time with FrameLoop, then presses keys or calls game methods and
 * checks item counts, ZDO values and the player's last message. Dispose clears the inventory panel
 * and crafting station that tests open or set before the base class restores the player's state.
 * Several tests wait FrameLoop.Run(0.3f) between key presses so each press counts as new.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ValheimReforged;
using Xunit;

// Chest crafting, auto-store, smelters, cooking stations, infinite fuel, recycling and auto repair.
// Area: x = 10000. Each test gets an empty player inventory at the area; the old one comes back after.
public class ChestStationTests : WorldTest
{
    public ChestStationTests(World world) : base(world, new Vector3(10000f, 0f, 0f), emptyBag: true)
    {
        FrameLoop.Run(0.3f); // past the keys' repeat guards
    }

    /// <summary>
    /// Closes the panel and drops the station set by tests such as the repair one before the base
    /// cleanup, so neither carries into the next test.
    /// </summary>
    public override void Dispose()
    {
        Gui.Hide();
        Me.SetCraftingStation(null);
        base.Dispose();
    }

    /// <summary>
    /// Places a wooden chest at x, z and adds each (item, count) pair into its inventory through
    /// Give; with no pairs the chest stays empty.
    /// </summary>
    Container Chest(float x, float z, params (string item, int n)[] items)
    {
        var c = Place<Container>("piece_chest_wood", x, z);
        foreach (var (item, n) in items) Give(item, n, into: c.GetInventory());
        return c;
    }

    /// <summary>
    /// Counts by the item's name token such as "$item_wood", not by prefab name, which is why the
    /// asserts below use tokens.
    /// </summary>
    static int Has(Container c, string item) => c.GetInventory().CountItems(item);
    /// <summary>
    /// Single throws when no recipe, or more than one, makes the prefab.
    /// </summary>
    static Recipe RecipeOf(string prefab) => ObjectDB.instance.m_recipes.Single(r => r.m_item.gameObject.name == prefab);

    // The player picks a stack up with the mouse.
    static void Drag(ItemDrop.ItemData item, int amount) =>
        Traverse.Create(Gui).Method("SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) },
            new object[] { item, Inv, amount }).GetValue();

    [Fact]
    public void ChestCraftingCountsAndTakesFromUsableChestsInRange()
    {
        var near = Chest(3, 0, ("Wood", 3));
        var far = Chest(0, 8, ("Wood", 5));
        var outOfRange = Chest(25, 0, ("Wood", 50)); // Chests.ChestRange is 20
        var inUse = Chest(-4, 0, ("Wood", 50));
        inUse.SetInUse(true);
        var locked = Chest(0, -4, ("Wood", 50));
        locked.m_private = true; // built by nobody: no access
        Give("Wood", 2);
        var club = RecipeOf("Club"); // 6 wood
        FrameLoop.Run(1.1f);

        // Passes only because chest wood counts: the bag alone holds 2 of the 6 needed.
        Assert.True(Me.HaveRequirements(club, false, 1));
        Gui.Show(null);
        Gui.SetRecipe(club, null);
        FrameLoop.Step();
        var amount = Gui.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMPro.TMP_Text>();
        // The bracketed total is the usable wood: 2 in the bag + 3 near + 5 far = 10; the 150 in
        // the out-of-range, in-use and private chests is left out.
        Assert.Equal("6 <color=#FFD54A>(10)</color>", amount.text);

        // Of the 6 taken, the bag's 2 and near's 3 leave 1 to come from far, so far goes from 5 to
        // 4 while the three excluded chests keep 50.
        Traverse.Create(Gui).Method("OnCraftPressed").GetValue();
        Assert.Equal(1, Inv.CountItems("$item_club"));
        // the player's 2 first, then the nearest chest's 3, then 1 of the next
        Assert.Equal(new[] { 0, 0, 4, 50, 50, 50 },
            new[] { Inv.CountItems("$item_wood"), Has(near, "$item_wood"), Has(far, "$item_wood"),
                Has(outOfRange, "$item_wood"), Has(inUse, "$item_wood"), Has(locked, "$item_wood") });
    }

    [Fact]
    public void ChestCraftingStaysOffBesideAnotherCraftFromContainersMod()
    {
        Chest(3, 0, ("Wood", 10));
        var club = RecipeOf("Club");
        FrameLoop.Run(1.1f);
        // ChestCrafting caches its scan for the other crafting mod in this flag; setting it false
        // forces a fresh scan on the next requirement check.
        var check = Traverse.Create(typeof(ChestCrafting)).Field("conflictChecked");
        // Registering a plugin under the other mod's id is enough for the scan to see it
        // installed.
        Chainloader.PluginInfos["aedenthorn.CraftFromContainers"] = new PluginInfo();
        try
        {
            check.SetValue(false);
            // With the other mod present, chest crafting is off, so the 10 chest wood no longer
            // counts and the club is unaffordable with an empty bag.
            Assert.False(Me.HaveRequirements(club, false, 1));
            // The opt-in setting turns chest crafting back on despite the other mod, after the
            // cached check is reset again.
            Set("Chests", "ChestCraftingWithOtherMods", true);
            check.SetValue(false);
            Assert.True(Me.HaveRequirements(club, false, 1));
        }
        finally
        {
            // Removes the fake entry and clears the cache so later tests scan a plugin list
            // without it.
            Chainloader.PluginInfos.Remove("aedenthorn.CraftFromContainers");
            check.SetValue(false);
        }
    }

    // The store key pressed over slot (0,0) of the player grid, in GUI coordinates (y from the top).
    static void PressStoreKeyOverFirstSlot()
    {
        // 35 right and 35 down from the grid's transform position is taken as a point on slot
        // (0,0).
        var slot = Gui.m_playerGrid.transform.position + new Vector3(35f, -35f);
        // The grid position counts y up from the screen's bottom; subtracting it from
        // Screen.height gives the from-the-top y named above.
        Input.MouseMove(new Vector2(slot.x, Screen.height - slot.y));
        // The middle mouse button is the store key used throughout these tests.
        Play.Press(KeyCode.Mouse2);
    }

    [Fact]
    public void StoreKeyMovesHoveredStackToNearestChestThatTakesIt()
    {
        var empty = Chest(3, 0);
        var full = Chest(4, 0, ("Stone", 500)); // holds stone but has no room
        var holder = Chest(6, 0, ("Stone", 1));
        var tooFar = Chest(12, 0, ("Wood", 1)); // AutoStoreRange is 10
        Give("Stone", 7);
        // The camera sits 6 behind and 1.6 above the holder, facing +z toward it, so the holder is
        // in view for the opened-lid and line checks.
        Camera.main.transform.position = holder.transform.position + new Vector3(0f, 1.6f, -6f);
        Camera.main.transform.rotation = Quaternion.identity;
        Gui.Show(null);
        FrameLoop.Run(1.1f);
        PressStoreKeyOverFirstSlot();

        // empty is nearest but holds no stone and full holds stone without room, so all 7 go to
        // holder: 1 + 7 = 8.
        Assert.Equal(new[] { 0, 0, 500, 8 }, new[] { Inv.CountItems("$item_stone"), Has(empty, "$item_stone"), Has(full, "$item_stone"), Has(holder, "$item_stone") });
        Assert.True(holder.m_open.activeSelf);
        // A line is drawn from a point beside the holder, marking where the stack went.
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<LineRenderer>(),
            r => Vector3.Distance(r.GetPosition(0), holder.transform.position + new Vector3(1.1f, 0.4f, 0f)) < 0.01f);
        Assert.True(Play.Shows("+7 Stone"));

        // only a chest out of range holds wood
        Give("Wood", 3);
        FrameLoop.Run(0.3f);
        // No new mouse move: the press acts on the slot the mouse was left over.
        Play.Press(KeyCode.Mouse2);
        // With OnlyContainersWithItem on, the only wood holder is 12 away, past AutoStoreRange 10,
        // so the 3 wood stay in the bag.
        Assert.Equal(L.T("autostore.none"), Me.Messages.Last());
        Assert.Equal(3, Inv.CountItems("$item_wood"));

        Set("AutoStore", "OnlyContainersWithItem", false);
        FrameLoop.Run(0.3f);
        Play.Press(KeyCode.Mouse2);
        // With the filter off, any chest in range with room may take the stack: empty, 3 away,
        // gets all 3 while tooFar keeps its 1.
        Assert.Equal(new[] { 0, 3, 1 }, new[] { Inv.CountItems("$item_wood"), Has(empty, "$item_wood"), Has(tooFar, "$item_wood") });
    }

    [Fact]
    public void StoreKeyMovesNothingWithAutoStoreOff()
    {
        Set("AutoStore", "AutoStoreEnabled", false);
        var holder = Chest(3, 0, ("Flint", 1));
        Give("Flint", 3);
        Gui.Show(null);
        FrameLoop.Run(1.1f);
        PressStoreKeyOverFirstSlot();

        // Both counts are unchanged: 3 in the bag and 1 in the chest.
        Assert.Equal(new[] { 3, 1 }, new[] { Inv.CountItems("$item_flint"), Has(holder, "$item_flint") });
    }

    [Fact]
    public void PickupGoesStraightIntoChestHoldingTheItem()
    {
        Set("AutoStore", "AutoStoreOnPickup", true);
        var holder = Chest(5, 0, ("Stone", 1));
        var prefab = ObjectDB.instance.GetItemPrefab("Stone");
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        // DropItem spawns the ground object from m_dropPrefab, so it is set on the clone first.
        data.m_dropPrefab = prefab;
        var drop = ItemDrop.DropItem(data, 4, Area + Vector3.right, Quaternion.identity);
        made.Add(drop.gameObject);
        FrameLoop.Run(1.1f);

        Assert.True(Me.Pickup(drop.gameObject));
        // The 4 picked up skip the bag: holder goes 1 + 4 = 5.
        Assert.Equal(new[] { 5, 0 }, new[] { Has(holder, "$item_stone"), Inv.CountItems("$item_stone") });
        // Uses Unity's overloaded equality, true once the drop is destroyed; Assert.Null would
        // still see the C# reference.
        Assert.True(drop == null);
        Assert.Equal(L.F("autostore.stored", "Stone"), Me.Messages.Last());
    }

    [Fact]
    public void SmelterFeedsFromChestsInRangeAndStoresItsProduct()
    {
        var sm = Place<Smelter>("smelter", 0, 30); // 20 fuel, 10 ore at most
        var supply = Chest(5, 30, ("Coal", 25), ("CopperOre", 12), ("Wood", 5));
        var outOfRange = Chest(20, 30, ("Coal", 50), ("TinOre", 5)); // Smelting.ChestRange is 15
        var copperChest = Chest(-10, 30, ("Copper", 1));
        FrameLoop.Run(4.5f);

        var zdo = Zdo(sm);
        Assert.Equal(20f, zdo.GetFloat("fuel"));
        Assert.Equal(10, zdo.GetInt("queued"));
        // Coal 25 to 5 fills the 20 fuel, ore 12 to 2 fills the 10-ore queue, wood is not taken,
        // and the chest 20 away, past range 15, is untouched.
        Assert.Equal(new[] { 5, 2, 5, 50, 5 }, new[] { Has(supply, "$item_coal"), Has(supply, "$item_copperore"),
            Has(supply, "$item_wood"), Has(outOfRange, "$item_coal"), Has(outOfRange, "$item_tinore") });

        zdo.Set("bakeTimer", 29.99f); // the first bar is due
        FrameLoop.Step();
        // The bar goes to copperChest, 10 away, because it already holds copper, rather than to
        // supply at 5: 1 + 1 = 2.
        Assert.Equal(new[] { 2, 0 }, new[] { Has(copperChest, "$item_copper"), Has(supply, "$item_copper") });
    }

    [Fact]
    public void CookingStationStoresDoneFoodAndLoadsRawWhileLit()
    {
        var st = Place<CookingStation>("piece_cookingstation", 0, 60);
        var fire = Place<Fireplace>("fire_pit", 0, 61);
        // Zero fuel leaves the fire unlit for the first phase.
        Zdo(fire).Set("fuel", 0f);
        var raw = Chest(4, 60, ("RawMeat", 3), ("Stone", 2));
        var cooked = Chest(-8, 60, ("CookedMeat", 1));
        var zdo = Zdo(st);
        zdo.Set("slot0", "CookedMeat");
        zdo.Set("slot0_status", (int)CookingStation.Status.Done);
        FrameLoop.Run(4.5f);

        // unlit: the done food is stored, nothing is loaded
        Assert.Equal(new[] { 2, 0, 3 }, new[] { Has(cooked, "$item_meat_cooked"), Has(raw, "$item_meat_cooked"), Has(raw, "$item_meat_raw") });
        // Storing the done food empties the slot.
        Assert.Equal("", zdo.GetString("slot0"));

        // Fuel lights the fire, after which raw food starts loading.
        Zdo(fire).Set("fuel", 3f);
        FrameLoop.Run(4.5f);
        Assert.Equal(new[] { "RawMeat", "RawMeat" }, new[] { zdo.GetString("slot0"), zdo.GetString("slot1") });
        // Two raw meat go into the slots, 3 to 1; stone is not loaded.
        Assert.Equal(new[] { 1, 2 }, new[] { Has(raw, "$item_meat_raw"), Has(raw, "$item_stone") });

        zdo.Set("slot0_time", 0f);
        zdo.Set("slot1_time", 12.3f); // 25 s to cook
        string Line(string t) => "\n<color=#9fd87a>RawMeat: " + L.F("plant.ready_in", t) + "</color>";
        // Slot0 at 0 s shows the full 25s; slot1 at 12.3 s has 25 - 12.3 = 12.7 left, shown as
        // 13s.
        Assert.EndsWith(Line("25s") + Line("13s"), st.GetHoverText());
    }

    [Fact]
    public void InfiniteFuelKeepsFireplaceAndCookingStationFuel()
    {
        var fire = Place<Fireplace>("fire_pit", 0, 90);
        var oven = Place<CookingStation>("piece_oven", 10, 90);
        Zdo(oven).Set("fuel", 2f);
        Zdo(oven).Set("slot0", "RawMeat"); // burning fuel while cooking
        Set("Fuel", "InfiniteFuel", true);
        FrameLoop.Run(1f);
        // With infinite fuel on, the fire pit stays at 3 and the cooking oven at 2 after a second
        // of burning.
        Assert.Equal(new[] { 3f, 2f }, new[] { Zdo(fire).GetFloat("fuel"), Zdo(oven).GetFloat("fuel") });

        Set("Fuel", "InfiniteFuel", false);
        FrameLoop.Run(1.2f); // 1/60 of a unit per second
        // Once off, 1.2 s at 1/60 per second burns 0.02: 3 to 2.98 and 2 to 1.98, compared to
        // three decimals.
        Assert.Equal(2.98f, Zdo(fire).GetFloat("fuel"), 3);
        Assert.Equal(1.98f, Zdo(oven).GetFloat("fuel"), 3);
    }

    [Fact]
    public void RecycleKeyRefundsRecipeShareForQualityAndWear()
    {
        Set("Recycle", "ScaleByDurability", true);
        Set("Recycle", "IgnoredMaterials", "Leather");
        var sword = Give("SwordBronze", 1, 3); // wood 2+1+1, bronze 8+4+4, leather 2+1+1 over three levels
        sword.m_durability = 50f;
        Gui.Show(null);
        // Picking the sword up and pressing Delete recycles the held stack.
        Drag(sword, 1);
        Play.Press(KeyCode.Delete);

        // 50% of it, at half durability
        Assert.Equal(new[] { 0, 1, 4, 0 }, new[] { Inv.CountItems("$item_sword_bronze"), Inv.CountItems("$item_wood"),
            Inv.CountItems("$item_bronze"), Inv.CountItems("$item_leatherscraps") });
        // At quality 3 the recipe totals 4 wood, 16 bronze, 4 leather; half the share at half
        // durability is a quarter: 1 wood, 4 bronze, leather ignored. The message lists only what
        // came back.
        Assert.Equal(L.F("recycle.refunded", "Sword bronze", "1 Wood, 4 Bronze"), Me.Messages.Last());
    }

    [Fact]
    public void RecycleDropsWhatDoesNotFitAndDeletesOnlyWithNoRecipeOption()
    {
        var arrows = Give("ArrowWood", 20); // the recipe makes 20 from 8 wood
        var stone = Give("Stone", 5);
        while (Inv.HaveEmptySlot()) Give("Club", 1);
        // Every empty slot now holds a club, so refunded wood cannot enter the bag and drops on
        // the ground near the area.
        Gui.Show(null);
        Drag(arrows, 10);
        Play.Press(KeyCode.Delete);
        // Half the 20 arrows are recycled; none of the wood fits in the bag.
        Assert.Equal(new[] { 10, 0 }, new[] { Inv.CountItems("$item_arrow_wood"), Inv.CountItems("$item_wood") });
        var dropped = UnityEngine.Object.FindObjectsOfType<ItemDrop>()
            .Single(d => d.m_itemData.m_shared.m_name == "$item_wood" && Vector3.Distance(d.transform.position, Area) < 3f);
        made.Add(dropped.gameObject);
        Assert.Equal(2, dropped.m_itemData.m_stack); // 8 * 10/20 * 50%

        Set("Recycle", "DeleteItemsWithoutRecipe", false);
        FrameLoop.Run(0.3f);
        Drag(stone, 5);
        Play.Press(KeyCode.Delete);
        // Stone has no recipe, so with deletion off the press only gives this message and keeps
        // the 5 stone.
        Assert.Equal(L.T("recycle.no_recipe"), Me.Messages.Last());
        Assert.Equal(5, Inv.CountItems("$item_stone"));

        Set("Recycle", "DeleteItemsWithoutRecipe", true);
        FrameLoop.Run(0.3f);
        // No new Drag: the press acts on the stone still held after the refused press above.
        Play.Press(KeyCode.Delete);
        Assert.Equal(0, Inv.CountItems("$item_stone"));
        Assert.Equal(L.F("recycle.deleted", "Stone"), Me.Messages.Last());
    }

    [Fact]
    public void OpeningInventoryAtStationRepairsWhatItCan()
    {
        Set("Equipment", "AutoRepairAtStations", true);
        var forge = Place<CraftingStation>("forge", 3, 0);
        var sword = Give("SwordBronze", 1);
        var axe = Give("AxeBronze", 1);
        var knife = Give("KnifeFlint", 1); // repaired at the workbench
        sword.m_durability = 10f;
        axe.m_durability = 30f;
        knife.m_durability = 40f;
        Me.SetCraftingStation(forge);
        Gui.Show(null);
        // Opening the panel with the forge set triggers the repair; the forge restores the sword
        // and axe to 100 but not the knife, which stays at 40.
        FrameLoop.Run(0.5f);
        Assert.Equal(new[] { 100f, 100f, 40f }, new[] { sword.m_durability, axe.m_durability, knife.m_durability });
    }
}
