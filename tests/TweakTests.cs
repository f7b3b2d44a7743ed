/*
 * Drives the mod's inventory, item, death, teleport, dungeon-reset, fog and enemy-bar tweaks by
 * changing config entries through Set, stepping the game with FrameLoop, and then asserting on the
 * player, the inventory, ZDOs and render settings. Most tests change a setting and then run 1.1 s
 * of frames before checking, so the mod's once-a-second work has picked the value up. Objects a
 * test spawns or causes to drop are added to made, so the base Dispose destroys them. The base
 * class also restores the bag, the position and every touched setting. This class's Dispose first
 * closes the GUI and revives a dead player, then runs 1.1 s more so the defaults take effect
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ValheimReforged;
using Xunit;
using Object = UnityEngine.Object;

// Inventory rows, the equipment panel, item weight and stacks, death rules, quick respawn and teleport,
// dungeon reset, fog and enemy bars. Area: x = 13000 (dungeons at y 5000). Each test gets an empty
// player inventory at the area; the old one comes back after.
public class TweakTests : WorldTest
{
    /// <summary>
    /// Reads the player's private food list through Harmony's Traverse; Prepare clears it, and the
    /// death tests count what is left after dying.
    /// </summary>
    static IList Foods => Traverse.Create(Me).Field("m_foods").GetValue<IList>();

    /// <summary>
    /// The area is x = 13000, and emptyBag makes the base class stash the current items and start
    /// each test with an empty inventory.
    /// </summary>
    public TweakTests(World world) : base(world, new Vector3(13000f, 0f, 0f), emptyBag: true)
    {
        FrameLoop.Run(1.1f); // past the once-a-second ticks
    }

    public override void Dispose()
    {
        Gui.Hide();
        Me.SetCraftingStation(null);
        // Death tests leave the player dead, so the player is respawned before the base Dispose
        // re-equips the stashed items on it.
        if (Me.IsDead()) Me.OnSpawned(true);
        base.Dispose();
        FrameLoop.Run(1.1f); // the restored settings applied
    }


    [Fact]
    public void ExtraRowsAreKeptThroughSaveAndLoadAndLoweringMovesOrDropsItems()
    {
        // The panel height before the change; each extra row is expected to add 70 units to it.
        float panel = Gui.m_player.sizeDelta.y;
        Set("Inventory", "ExtraInventoryRows", 3);
        FrameLoop.Run(1.1f);
        // Height is 4 base rows, plus the extra rows, plus 2 rows reserved for the equipment
        // panel, for example 4 + 3 + 2 = 9; with 0 extra rows it is 6.
        Assert.Equal(4 + 3 + 2, Inv.GetHeight());
        Assert.Equal(panel + 3 * 70f, Gui.m_player.sizeDelta.y);

        // With 3 extra rows, rows 0 to 6 are bag rows and rows 7 and 8 are reserved, so row 6 is
        // the last extra row.
        Give("Wood", 5).m_gridPos = new Vector2i(2, 6);
        Give("Stone", 7).m_gridPos = new Vector2i(3, 6);
        // Saves the player into a fresh profile and spawns a second player from it, so the row
        // count and grid positions go through the save and load path.
        var profile = new PlayerProfile();
        profile.SavePlayerData(Me);
        var hero = Game.SpawnPlayer("Hero13", 13001L, profile);
        try
        {
            hero.transform.position = Area;
            var inv = hero.GetInventory();
            FrameLoop.Run(1.1f);
            Assert.Equal(9, inv.GetHeight());
            var wood = inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_wood");
            Assert.Equal(new Vector2i(2, 6), wood.m_gridPos);

            // The 4 base rows full but for one cell: the wood takes it and the stone fits no slot.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 8; x++)
                    if (x != 7 || y != 3) Give("Club", 1, into: inv).m_gridPos = new Vector2i(x, y);
            // 31 clubs leave only (7,3) free in the base rows; dropping to 0 extra rows must move
            // the wood there and has no cell for the stone.
            Set("Inventory", "ExtraInventoryRows", 0);
            FrameLoop.Run(1.1f);
            Assert.Equal(6, inv.GetHeight());
            Assert.Equal(new Vector2i(7, 3), wood.m_gridPos);
            Assert.Equal(0, inv.CountItems("$item_stone"));
            var dropped = Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_shared.m_name == "$item_stone"
                && Vector3.Distance(d.transform.position, Area) < 2f);
            // The stone is dropped as a single stack of 7 near the player; adding it to made lets
            // Dispose destroy it.
            made.Add(dropped.gameObject);
            Assert.Equal(7, dropped.m_itemData.m_stack);
        }
        finally
        {
            ZNetScene.instance.Destroy(hero.gameObject);
            // Spawning the second player replaced the local player, so the world's player is put
            // back before Dispose uses Me.
            Player.m_localPlayer = world.Player;
            ExtraRows.Reset(); // as the spawn of a local player does
        }
    }

    [Fact]
    public void WithTheEquipmentPanelChangingTheRowsKeepsTheReservedRowsAndDropsWhatDoesNotFit()
    {
        // With 1 extra row the height is 7: rows 0 to 4 hold the bag, (0,5) is the helmet cell and
        // (0,6) is the ring cell.
        Set("Inventory", "ExtraInventoryRows", 1);
        FrameLoop.Run(1.1f);
        var helmet = Give("HelmetLeather", 1);
        Me.EquipItem(helmet);
        var ring = Give("RingGold", 1);
        ring.m_gridPos = new Vector2i(0, 6); // the ring cell under 5 visible rows
        FrameLoop.Run(1.1f);
        // 40 clubs fill the 5 bag rows of 8 cells exactly.
        for (int i = 0; i < 40; i++) Give("Club", 1);
        int effect = "RingGold".GetStableHashCode();
        Assert.Equal((new Vector2i(0, 5), true), (helmet.m_gridPos, Me.GetSEMan().HaveStatusEffect(effect)));

        // Lowering to 0 extra rows leaves 4 bag rows, so 32 of the 40 clubs stay and 8 are
        // dropped, while the helmet and ring move down to (0,4) and (0,5).
        Set("Inventory", "ExtraInventoryRows", 0);
        FrameLoop.Run(1.1f);
        Assert.Equal(6, Inv.GetHeight());
        Assert.Equal(new[] { helmet, ring }, Inv.GetAllItems().Where(i => i.m_gridPos.y >= 4).OrderBy(i => i.m_gridPos.y));
        Assert.Equal((new Vector2i(0, 4), new Vector2i(0, 5)), (helmet.m_gridPos, ring.m_gridPos));
        var dropped = Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == "$item_club"
            && Vector3.Distance(d.transform.position, Area) < 2f).ToList();
        made.AddRange(dropped.Select(d => d.gameObject));
        Assert.Equal((32, 8), (Inv.CountItems("$item_club"), dropped.Count));

        // Raising the rows again moves the equipped items back up to the last two rows, and the
        // ring's effect stays on.
        Set("Inventory", "ExtraInventoryRows", 1);
        FrameLoop.Run(1.1f);
        Assert.Equal((new Vector2i(0, 5), new Vector2i(0, 6)), (helmet.m_gridPos, ring.m_gridPos));
        Assert.True(Me.GetSEMan().HaveStatusEffect(effect));
    }

    [Fact]
    public void EquipmentPanelFillsTheReservedRowsAndExtraSlotsApplyTheirEffect()
    {
        var helmet = Give("HelmetLeather", 1);
        var ring = Give("RingGold", 1);
        // Opens the inventory panel so the equipment slot labels are drawn and can be clicked.
        Gui.Show(null);
        Play.Frames(2);
        Play.Click(L.T("equip.helmet"));
        Assert.True(helmet.m_equipped);
        Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
        Input.MouseMove(Play.Find(L.T("equip.helmet")).ScreenRect.center);
        Play.Frames(2);
        // Hovering the helmet slot must show the item's tooltip, which starts with its name and a
        // line break.
        Assert.True(Play.Shows("Helmet leather\n"));

        int effect = "RingGold".GetStableHashCode();
        Play.Click(L.T("equip.ring")); // opens the picker
        Play.Click("Ring gold");
        Assert.Equal(new Vector2i(0, 5), ring.m_gridPos);
        FrameLoop.Run(0.6f);
        Assert.True(Me.GetSEMan().HaveStatusEffect(effect));
        // Another ring-slot item swapped into the cell in the bag's grid: the ring's effect goes.
        Set("Equipment", "RingSlotItems", "ring|trinket");
        var trinket = Give("TrinketBronzeHealth", 1);
        (trinket.m_gridPos, ring.m_gridPos) = (ring.m_gridPos, trinket.m_gridPos);
        FrameLoop.Run(0.6f);
        Assert.Equal((false, true), (Me.GetSEMan().HaveStatusEffect(effect), Me.GetSEMan().HaveStatusEffect("TrinketBronzeHealth".GetStableHashCode())));
        (trinket.m_gridPos, ring.m_gridPos) = (ring.m_gridPos, trinket.m_gridPos);
        FrameLoop.Run(0.6f);
        // Clicking the ring slot while it is filled moves the ring back into the bag rows and its
        // effect is removed.
        Play.Click(L.T("equip.ring")); // takes it back
        Assert.True(ring.m_gridPos.y < 4);
        FrameLoop.Run(0.6f);
        Assert.False(Me.GetSEMan().HaveStatusEffect(effect));

        // Upgraded at the workbench: the new helmet is equipped in the same cell.
        Me.SetCraftingStation(Place<CraftingStation>("piece_workbench", Area + new Vector3(3f, 0f, 0f)));
        Give("DeerHide", 3);
        // Picks the leather helmet recipe with the equipped helmet as the item to upgrade, then
        // calls the panel's private craft handler directly.
        Gui.SetRecipe(ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_HelmetLeather"), helmet);
        Traverse.Create(Gui).Method("OnCraftPressed").GetValue();
        var upgraded = Inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_helmet_leather");
        Assert.Equal(2, upgraded.m_quality);
        Assert.True(upgraded.m_equipped);
        // The upgrade must keep the quality 2 helmet equipped in the helmet cell (0,4).
        Assert.Equal(new Vector2i(0, 4), upgraded.m_gridPos);

        // With the bag full, a ring picked for the cell that a club holds stays in the bag.
        for (int i = 0; i < 32; i++) Give("Club", 1);
        var club = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_club");
        // One club is moved into the ring cell and one more club is added, so the bag has no free
        // cell for that club when the ring is picked.
        club.m_gridPos = new Vector2i(0, 5);
        Give("Club", 1);
        Play.Click(L.T("equip.ring"));
        Play.Click("Ring gold");
        Assert.Equal(new[] { club }, Inv.GetAllItems().Where(i => i.m_gridPos.Equals(new Vector2i(0, 5))));
    }

    [Fact]
    public void WeightAndStackSizesAreMultipliedFromTheOriginalAgainWhenObjectDbWakes()
    {
        var wood = Give("Wood", 10);
        var shared = wood.m_shared;
        // Weight is halved and stack size tripled. The wood's base stack of 50 becomes 150.
        Set("Items", "ItemWeightMultiplier", 0.5f);
        Set("Items", "ItemStackMultiplier", 3f);
        FrameLoop.Run(1.1f);
        Assert.Equal(10f, wood.GetWeight());
        Assert.Equal(10f, Inv.GetTotalWeight());
        Assert.Equal(150, shared.m_maxStackSize);
        // The club's stack size of 1 stays 1 under the ×3 multiplier.
        Assert.Equal(1, ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        // The multiplier is applied to the original size and not to the current one: 50 × 2 = 100,
        // not 150 × 2.
        Set("Items", "ItemStackMultiplier", 2f);
        FrameLoop.Run(1.1f);
        Assert.Equal(100, shared.m_maxStackSize);

        // A fresh ObjectDB brings the items' own sizes again; they are multiplied once more.
        shared.m_maxStackSize = 50;
        var old = ObjectDB.instance;
        var db = new GameObject("_ObjectDB13").AddComponent<ObjectDB>();
        try
        {
            FrameLoop.Run(1.1f);
            Assert.Equal(100, shared.m_maxStackSize);
        }
        finally
        {
            // The new ObjectDB becomes the instance when it wakes, so the old one is put back
            // before the test one is destroyed.
            ObjectDB.instance = old;
            Object.Destroy(db.gameObject);
        }
    }

    /// <summary>
    /// Gives the player something for each thing death can keep: a worn helmet, 20 wood, one eaten
    /// food, a custom status effect and raised sword skill. The pre-death skill level is returned
    /// for comparison.
    /// </summary>
    void Prepare(out ItemDrop.ItemData helmet, out StatusEffect rested, out float skill)
    {
        helmet = Give("HelmetLeather", 1);
        Me.EquipItem(helmet);
        Give("Wood", 20);
        Foods.Clear();
        Assert.True(Me.EatFood(ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData));
        rested = ScriptableObject.CreateInstance<StatusEffect>();
        rested.name = "Rested13";
        Me.GetSEMan().AddStatusEffect(rested);
        for (int i = 0; i < 20; i++) Me.GetSkills().RaiseSkill(Skills.SkillType.Swords, 1f);
        skill = Me.GetSkills().GetSkillLevel(Skills.SkillType.Swords);
    }

    /// <summary>
    /// A blunt hit far above any health the player could have kills them in one call.
    /// </summary>
    static void Die() => Me.Damage(new HitData { m_damage = { m_blunt = 100000f } });

    static int Tombs => Object.FindObjectsOfType<TombStone>().Length;

    [Fact]
    public void DeathKeepsItemsFoodEffectsAndSkillsAndTheRespawnWaitIsCut()
    {
        // With the other death settings left at their defaults, items, food, effects and skills
        // are kept, no tombstone is made, and the respawn wait is the configured 2 s.
        Set("QuickDeath", "RespawnDelay", 2f);
        Prepare(out var helmet, out var rested, out float skill);
        int tombs = Tombs;
        Die();
        Assert.True(Me.IsDead());
        Assert.Equal(tombs, Tombs);
        Assert.True(helmet.m_equipped);
        Assert.Equal(20, Inv.CountItems("$item_wood"));
        Assert.Single(Foods);
        Assert.True(Me.GetSEMan().HaveStatusEffect(rested.NameHash()));
        Assert.Equal(skill, Me.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
        Assert.Equal(2f, Game.instance.LastRespawnDelay);
    }

    [Fact]
    public void DeathWithoutKeepingDestroysItemsWithNoTombstoneOrLeavesThemInOne()
    {
        Set("Death", "KeepItemsOnDeath", false);
        Set("Death", "NoTombstone", true);
        Set("Death", "KeepFoodOnDeath", false);
        Set("Death", "KeepStatusEffectsOnDeath", false);
        Set("Death", "KeepSkillsOnDeath", false);
        Prepare(out _, out var rested, out float skill);
        int tombs = Tombs;
        Die();
        Assert.Empty(Inv.GetAllItems());
        Assert.Equal(tombs, Tombs);
        Assert.Empty(Foods);
        Assert.False(Me.GetSEMan().HaveStatusEffect(rested.NameHash()));
        // With skills not kept, the sword skill ends at 95% of its level before death.
        Assert.Equal(skill * 0.95f, Me.GetSkills().GetSkillLevel(Skills.SkillType.Swords), 3);

        // Respawns before the second death, with tombstones allowed this time; the 20 wood must
        // end up in the new tombstone's container.
        Me.OnSpawned(true);
        Set("Death", "NoTombstone", false);
        Give("Wood", 20);
        Die();
        var tomb = Object.FindObjectsOfType<TombStone>().Last();
        made.Add(tomb.gameObject);
        Assert.Empty(Inv.GetAllItems());
        Assert.Equal(20, tomb.GetComponent<Container>().GetInventory().CountItems("$item_wood"));
    }

    [Fact]
    public void TeleportRunsTeleportSpeedTimesFaster()
    {
        Set("QuickTeleport", "TeleportSpeed", 4f);
        var to = Area + new Vector3(50f, 0f, 0f);
        Assert.True(Me.TeleportTo(to, Quaternion.identity, true));
        FrameLoop.Run(0.4f); // 1.6 s of the 2 s wait
        Assert.NotEqual(to, Me.transform.position);
        FrameLoop.Run(0.2f);
        Assert.Equal(to, Me.transform.position);
    }

    // One pass of the dungeon reset, which runs at most every 30 s.
    static void Pass()
    {
        // A 31 s frame passes the 30 s gate in one step; the frame time goes back to 0.02 s even
        // if the step throws.
        FrameLoop.DeltaTime = 31f;
        try { FrameLoop.Step(); }
        finally { FrameLoop.DeltaTime = 0.02f; }
    }

    [Fact]
    public void DungeonSectorIsStampedFirstThenResetOnceNobodyIsNear()
    {
        double oldTime = ZNet.instance.GetTimeSeconds();
        long dayLen = EnvMan.instance.m_dayLengthSec;
        var at = new Vector3(13000f, 5000f, 640f);
        var zone = ZoneSystem.GetZone(at);
        string file = Path.Combine(Paths.ConfigPath, "ValheimReforged", "dungeon_reset.txt");
        try
        {
            // Game time is set to the middle of day 500, and the file records the zone with the
            // day it was last stamped or reset.
            ZNet.instance.SetTimeSeconds(dayLen * 500.5);
            // The zone holds an emptied dungeon chest, a player-built chest with 4 wood, a loose
            // wood drop, a spawner whose skeleton is destroyed, and a spawner whose skeleton is
            // alive.
            var chest = Place<Container>("TreasureChest_forestcrypt", at);
            chest.GetInventory().RemoveAll(); // looted
            var box = chest.GetComponent<ZNetView>().GetZDO();
            var built = Place<Container>("piece_chest_wood", at + new Vector3(2f, 0f, 0f));
            built.GetComponent<Piece>().SetCreator(13001L, default(Splatform.PlatformUserID));
            Give("Wood", 4, into: built.GetInventory());
            var loose = Place<ItemDrop>("Wood", at + new Vector3(4f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
            var spawner = ZDOMan.instance.CreateNewZDO(at + new Vector3(6f, 0f, 0f), "Spawner_Skeleton".GetStableHashCode());
            var living = ZDOMan.instance.CreateNewZDO(at + new Vector3(8f, 0f, 0f), "Spawner_Skeleton".GetStableHashCode());
            var dead = ZDOMan.instance.CreateNewZDO(at, "Skeleton".GetStableHashCode());
            var alive = ZDOMan.instance.CreateNewZDO(at, "Skeleton".GetStableHashCode());
            spawner.SetConnection(ZDOExtraData.ConnectionType.Spawned, dead.m_uid);
            // The spawner whose skeleton died also carries a nonzero alive_time, which the reset
            // must clear to 0.
            spawner.Set("alive_time", 77L);
            living.SetConnection(ZDOExtraData.ConnectionType.Spawned, alive.m_uid);
            ZDOMan.instance.DestroyZDO(dead);
            byte[] looted = box.GetByteArray("items");

            Pass(); // first seen: only stamped
            Assert.Contains(zone.x + "," + zone.y + ",500", File.ReadAllLines(file));
            // The same array instance shows the chest's items were not rewritten on the first
            // pass.
            Assert.Same(looted, box.GetByteArray("items"));

            ZNet.instance.SetTimeSeconds(dayLen * 501.5);
            // A day later, but with the player 64 m away in the neighbouring zone, the pass must
            // leave the loose drop and the day-500 stamp in place.
            Me.transform.position = at + new Vector3(64f, 0f, 0f); // in the next zone
            Pass();
            Assert.NotNull(ZDOMan.instance.GetZDO(loose.m_uid));
            Assert.Contains(zone.x + "," + zone.y + ",500", File.ReadAllLines(file));

            // Back at the area, far from the dungeon, the reset runs. The chest is refilled only
            // with coins, flint or bone fragments, and the stamp becomes day 501.
            Me.transform.position = Area;
            Pass();
            Assert.Contains(zone.x + "," + zone.y + ",501", File.ReadAllLines(file));
            var inv = new Inventory("", null, 4, 2);
            inv.Load(new ZPackage(box.GetByteArray("items")));
            Assert.NotEmpty(inv.GetAllItems());
            Assert.All(inv.GetAllItems(), i => Assert.Contains(i.m_shared.m_name, new[] { "$item_coins", "$item_flint", "$item_bonefragments" }));
            // Only the spawner whose skeleton is gone loses its link; the spawner with a living
            // skeleton keeps it, and the built chest keeps its 4 wood.
            Assert.Equal(ZDOID.None, spawner.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            Assert.Equal(0L, spawner.GetLong("alive_time"));
            Assert.Equal(alive.m_uid, living.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            Assert.Null(ZDOMan.instance.GetZDO(loose.m_uid));
            var builtInv = new Inventory("", null, 5, 2);
            builtInv.Load(new ZPackage(built.GetComponent<ZNetView>().GetZDO().GetByteArray("items")));
            Assert.Equal(4, builtInv.CountItems("$item_wood"));
            // Taking ownership of each ZDO lets this session destroy it.
            foreach (var z in new[] { box, spawner, living, alive }) { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
        }
        finally { ZNet.instance.SetTimeSeconds(oldTime); }
    }

    [Fact]
    public void FogAndMistAreRemoved()
    {
        Set("Visual", "RemoveFog", true);
        Set("Visual", "RemoveMistlandsMist", true);
        var mist = new GameObject("Mist_Particles");
        var rain = new GameObject("Rain");
        made.AddRange(new[] { mist, rain });
        // A forced environment with fog and two particle objects; only the object named as mist
        // must be switched off, and the rain must stay on.
        var env = new EnvSetup { m_name = "Fog13", m_fogDensity = 0.05f, m_psystems = new[] { mist, rain } };
        EnvMan.instance.m_environments.Add(env);
        EnvMan.instance.SetForceEnvironment("Fog13");
        var systems = new List<ParticleSystem>();
        // Each mist component type gets its own particle system with 40 particles, which the mod
        // must clear to 0.
        foreach (var kind in new[] { typeof(ParticleMist), typeof(MistEmitter) })
        {
            var go = new GameObject(kind.Name);
            made.Add(go);
            systems.Add(go.AddComponent<ParticleSystem>());
            systems.Last().particleCount = 40;
            go.AddComponent(kind);
        }
        try
        {
            Play.Frames(2);
            Assert.False(RenderSettings.fog);
            Assert.Equal(0f, RenderSettings.fogDensity);
            Assert.False(mist.activeSelf);
            Assert.True(rain.activeSelf);
            Assert.All(systems, ps => Assert.Equal(0, ps.particleCount));
        }
        finally
        {
            EnvMan.instance.SetForceEnvironment("");
            EnvMan.instance.m_environments.Remove(env);
        }
    }

    [Fact]
    public void EnemyBarIsScaledAndShowsCurrentAndMaxHealth()
    {
        // A fresh enemy HUD is created so a bar is made for the placed skeleton on the next frame.
        var hud = new GameObject("_EnemyHud13").AddComponent<EnemyHud>();
        made.Add(hud.gameObject);
        var skeleton = Place<Character>("Skeleton", Area + new Vector3(5f, 0f, 0f));
        skeleton.SetHealth(17.3f);
        Play.Frames(1);
        var data = Traverse.Create(Traverse.Create(hud).Field("m_huds").GetValue<IDictionary>()[skeleton]);
        Assert.Equal(1.3f, data.Field("m_gui").GetValue<GameObject>().transform.localScale.x, 3);
        var fast = data.Field("m_healthFast").GetValue<Component>();
        // Health 17.3 of 40 is shown rounded up to 18 in the text added under the health bar.
        Assert.Equal("18 / 40", fast.transform.Find("VR_HpText").GetComponent<TMP_Text>().text);
    }
}
