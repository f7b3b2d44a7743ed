/*
 * Tests companions end to end: hiring through the companions tab, the prefabs behind each kind,
 * worker and warrior behaviour, death and reload. Hire clicks the tab and reads the new id back
 * from Companions.Ids(Plugin.Data); behaviour tests then step frames with Until or FrameLoop until
 * State, Cargo, health or position reach the expected value. Owner, base and carried cargo are ZDO
 * fields, and the player's custom data holds the id list, so tests write those to stage cargo and
 * read them to check saves. The reload tests swap in a separate player with Load and return
 * through BackToTheWorldPlayer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimReforged;
using Xunit;
using Object = UnityEngine.Object;

// Companions: prefabs, the companions tab, workers, warriors and death. Area: x = 12000. Every
// companion hired here is dismissed at the end.
public class CompanionTests : WorldTest
{
    // the panel's tabs need a class
    public CompanionTests(World world) : base(world, new Vector3(12000f, 0f, 0f), playAs: RpgClass.Warrior)
    {
        // past the first pass of a load's purge window, which respawns the recorded companions
        FrameLoop.Run(3.1f);
    }

    public override void Dispose()
    {
        Ui.Open = false;
        // Iterates a ToList copy because each Dismiss changes what Ids returns.
        foreach (var id in Companions.Ids(Plugin.Data).ToList()) Companions.Dismiss(Plugin.Data, id);
        // Clears drops within 100 m so cargo dropped by dismissals or deaths does not show up in a
        // later test's Ground counts.
        foreach (var d in Object.FindObjectsOfType<ItemDrop>()) if (Utils.DistanceXZ(d.transform.position, Area) < 100f) ZNetScene.instance.Destroy(d.gameObject);
        base.Dispose();
        // Saved after the dismissals so the stored data holds no companions.
        Plugin.Data.Save();
    }

    // Hires through the tab and closes the panel again.
    static CompanionBrain Hire(string kind)
    {
        Play.OpenTab("ui.tab.companions");
        Play.Click(L.T("comp.hire_" + kind));
        Ui.Open = false;
        // Takes the last id as the new hire, relying on Ids keeping hiring order, as the tab test
        // checks.
        return Companions.Find(Companions.Ids(Plugin.Data).Last()).GetComponent<CompanionBrain>();
    }

    static bool Until(Func<bool> done, float seconds)
    {
        // Advances one frame at a time until done holds or the simulated seconds run out.
        for (float t = 0f; t < seconds && !done(); t += FrameLoop.DeltaTime) FrameLoop.Step();
        // Checks once more so a condition met on the last step still counts; false means a
        // timeout, which callers assert against.
        return done();
    }

    /// <summary>
    /// Sums stack sizes per prefab name for drops within 100 m of the area; a name with nothing on
    /// the ground has no key, so an indexer on it throws and an empty result means none lie there.
    /// </summary>
    Dictionary<string, int> Ground(params string[] names) => Object.FindObjectsOfType<ItemDrop>()
        .Where(d => Utils.DistanceXZ(d.transform.position, Area) < 100f && names.Contains(Utils.GetPrefabName(d.gameObject)))
        .GroupBy(d => Utils.GetPrefabName(d.gameObject)).ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack));


    [Fact]
    public void PrefabsAreMadeFromTheSkeletonAndRegisteredWithEachNewScene()
    {
        var tools = new Dictionary<string, string> { { "lumber", "AxeBronze" }, { "miner", "PickaxeBronze" }, { "warrior", "skeleton_sword" } };
        foreach (var kv in tools)
        {
            var h = CompanionPiece.For(kv.Key).GetComponent<Humanoid>();
            Assert.Equal(kv.Value, Assert.Single(h.m_defaultItems).name);
            Assert.Empty(h.m_randomWeapon);
            Assert.Equal(Character.Faction.Players, h.m_faction);
            Assert.Null(h.GetComponent<CharacterDrop>());
            Assert.Equal(kv.Key, h.GetComponent<CompanionBrain>().Kind);
        }
        Assert.Equal(new[] { "swing_longsword0", "swing_longsword1", "swing_longsword2" }, CompanionPiece.MeleeAnimations.Keys);
        var old = ZNetScene.instance;
        // A new ZNetScene becomes ZNetScene.instance, so the old instance is restored in finally;
        // the lookups prove the companion prefabs were registered with it.
        var scene = new GameObject("_ZNetScene2").AddComponent<ZNetScene>();
        try
        {
            Assert.Same(CompanionPiece.Miner, scene.GetPrefab(CompanionPiece.MinerName));
            Assert.Same(CompanionPiece.Warrior, scene.GetPrefab(CompanionPiece.WarriorName));
            Assert.Same(CompanionPiece.Prefab, scene.GetPrefab(CompanionPiece.PrefabName));
        }
        finally
        {
            ZNetScene.instance = old;
            Object.Destroy(scene.gameObject);
        }
    }

    [Fact]
    public void TabHiresUpToTheMaxTogglesStaySetsTheBaseAndDismissesWithTheCargo()
    {
        Set("Companions", "MaxCompanions", 2);
        var lumber = Hire("lumber");
        var warrior = Hire("warrior");
        Play.OpenTab("ui.tab.companions");
        Assert.True(Play.Shows(L.F("comp.count", 2, 2)));
        // With 2 of 2 hired the miner button is disabled, so the click adds nothing.
        Play.Click(L.T("comp.hire_miner")); // no room: the button is off
        var ids = Companions.Ids(Plugin.Data);
        Assert.Equal(2, ids.Count);
        // The player's custom data keeps the ids as "UserID:ID" pairs joined by commas in hire
        // order.
        Assert.Equal(string.Join(",", ids.Select(z => z.UserID + ":" + z.ID)), Me.m_customData["VR_Comp"]);
        Assert.Equal(new[] { "lumber", "warrior" }, ids.Select(Companions.KindOf));
        foreach (var b in new[] { lumber, warrior })
        {
            Assert.Equal(Me.GetPlayerID(), Zdo(b).GetLong("VR_Owner", 0L));
            // Each hire appears 2 to 3 m from the area.
            Assert.InRange(Utils.DistanceXZ(b.transform.position, Area), 2f, 3f);
        }

        Play.ClickBeside(L.F("comp.name_warrior", 2), L.T("comp.stay"));
        Assert.True(Companions.Staying(warrior.gameObject));
        Assert.True(Play.Shows(L.T("comp.staying")));
        Play.ClickBeside(L.F("comp.name_warrior", 2), L.T("comp.follow"));
        Assert.False(Companions.Staying(warrior.gameObject));

        Me.transform.position = Area + new Vector3(4f, 0f, 1f);
        Play.ClickBeside(L.F("comp.name_lumber", 1), L.T("comp.setbase"));
        // The base is the player's position when the button is clicked.
        Assert.Equal(Area + new Vector3(4f, 0f, 1f), Zdo(lumber).GetVec3("VR_Base", Vector3.zero));

        // Cargo is stored as "prefab:count"; dismissing drops those 4 wood where the companion
        // stood.
        Zdo(lumber).Set("VR_Carry", "Wood:4");
        var at = lumber.transform.position;
        Play.ClickBeside(L.F("comp.name_lumber", 1), L.T("comp.dismiss"));
        Assert.True(Play.Shows(L.T("comp.dismissed")));
        // Unity's bool conversion is false once the object is destroyed.
        Assert.False(lumber);
        Assert.Equal(new[] { ids[1] }, Companions.Ids(Plugin.Data));
        var wood = Assert.Single(Object.FindObjectsOfType<ItemDrop>(), d => Utils.GetPrefabName(d.gameObject) == "Wood" && Vector3.Distance(d.transform.position, at) < 1f);
        Assert.Equal(4, wood.m_itemData.m_stack);
    }

    [Fact]
    public void LumberjackChopsAtImpactCarriesToCapacityAndWaitsWhileTheBaseChestIsFull()
    {
        Set("Companions", "MailWood", false);
        Set("Companions", "CarryCapacity", 5f);
        Set("Companions", "ChopDamage", 35f);
        Set("Companions", "ChopInterval", 2f);
        var chest = Place<Container>("piece_chest_wood", -3f, 0f);
        var stone = ObjectDB.instance.GetItemPrefab("Stone");
        // Adds 50-stacks of stone until another will not fit, so the base chest has no room for
        // the wood.
        while (chest.GetInventory().CanAddItem(stone, 50))
        {
            var item = stone.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = 50;
            chest.GetInventory().AddItem(item);
        }
        var log = Place<TreeLog>("Beech_log", 6f, 4f);
        var b = Hire("lumber");

        Assert.True(Until(() => log.m_health < 60f, 10f));
        // One hit of ChopDamage 35 takes the log from 60 to 25, so the second hit destroys it.
        Assert.Equal(25f, log.m_health);
        Assert.Equal("chop", b.State);
        float first = Time.time;
        Assert.True(Until(() => !log, 5f));
        // The gap between the two hits must match ChopInterval 2 s within a frame's margin.
        Assert.InRange(Time.time - first, 1.98f, 2.05f); // one swing per ChopInterval
        int dropped = Ground("Wood")["Wood"];

        Assert.True(Until(() => b.State == "waiting", 20f));
        // Cargo stops at CarryCapacity 5 while the full chest refuses it.
        Assert.Equal(5, b.Cargo);
        Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));
        Play.OpenTab("ui.tab.companions");
        Assert.True(Play.Shows(L.T("comp.state.waiting")));
        Assert.True(Play.Shows(L.F("comp.cargo", 5)));
        Ui.Open = false;
        // Freeing one stack lets it deliver: it keeps collecting until the chest holds all the
        // wood that dropped, none is left on the ground, and it ends idle with no cargo.
        chest.GetInventory().RemoveItem("$item_stone", 50);
        Assert.True(Until(() => chest.GetInventory().CountItems("$item_wood") == dropped && b.State == "idle", 40f));
        Assert.Equal(0, b.Cargo);
        Assert.Empty(Ground("Wood"));
        // the swing uses the body's own animation; the axe prefab keeps its own
        Assert.Contains(b.GetComponent<Humanoid>().GetCurrentWeapon().m_shared.m_attack.m_attackAnimation, CompanionPiece.MeleeAnimations.Keys);
        Assert.Equal("swing_axe", ObjectDB.instance.GetItemPrefab("AxeBronze").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation);
    }

    [Fact]
    public void MinerBreaksRocksNotTreesAndMailsTheOreAtMailAt()
    {
        Set("Companions", "MailAt", 3);
        // Only letters after this count are checked, so older mail is ignored.
        int letters = Mail.Inbox.Count;
        var beech = Place<TreeBase>("Beech", 2f, 4f);
        var rock = Place<MineRock5>("rock4_copper", 5f, 6f);
        var b = Hire("miner");
        Assert.True(Until(() => !rock, 20f));
        var dropped = Ground("CopperOre", "Stone");
        int most = 0;
        // The first clause only records the peak cargo and is meant to pass; the rest waits until
        // the ground is clear and cargo is back to 0.
        Assert.True(Until(() => (most = Math.Max(most, b.Cargo)) >= 0 && Ground("CopperOre", "Stone").Count == 0 && b.Cargo == 0, 30f));
        Assert.Equal(3, most); // mailed as soon as it holds MailAt
        var mail = Mail.Inbox.Skip(letters).ToList();
        Assert.All(mail, m => Assert.Equal(("Miner", L.T("comp.mail_text_miner")), (m.FromName, m.Text)));
        // Everything the rock dropped arrives by mail, compared per prefab after summing stacks
        // over all letters.
        Assert.Equal(dropped.OrderBy(kv => kv.Key), mail.SelectMany(m => m.Items).GroupBy(i => i.Prefab)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Stack)).OrderBy(kv => kv.Key));
        // The miner left the nearer tree at its full 60.
        Assert.Equal(60f, beech.m_health);
    }

    [Fact]
    public void WorkerIdlesWithNoTreeInRangeAndChopsOnceTheBaseIsSetNearOne()
    {
        Set("Companions", "WorkRadius", 5f);
        var tree = Place<TreeBase>("Beech", 12f, 0f);
        var b = Hire("lumber");
        FrameLoop.Run(4f);
        // The tree is 12 from the base, outside WorkRadius 5, so the worker stays idle.
        Assert.Equal("idle", b.State);
        Assert.Equal(60f, tree.m_health);
        Me.transform.position = Area + new Vector3(10f, 0f, 0f);
        Play.OpenTab("ui.tab.companions");
        // The base moves to the player's spot 10 along x, 2 from the tree and inside the radius.
        Play.ClickBeside(L.F("comp.name_lumber", 1), L.T("comp.setbase"));
        Ui.Open = false;
        Assert.True(Until(() => tree.m_health < 60f, 10f));
    }

    [Fact]
    public void WorkerComesBackWithinTheLeashAndSkipsTreesBeyondIt()
    {
        Set("Companions", "WorkerLeash", 10f);
        var b = Hire("lumber");
        Me.transform.position = Area + new Vector3(0f, 0f, 30f);
        var tree = Place<TreeBase>("Beech", 2f, -2f); // by the base, 32 m from the owner
        Play.Frames(1);
        // One frame after the owner is 30 away, past WorkerLeash 10, the worker drops work and
        // follows.
        Assert.Equal("follow", b.State);
        Assert.True(Until(() => b.State == "idle", 10f));
        FrameLoop.Run(3f);
        Assert.InRange(Utils.DistanceXZ(b.transform.position, Me.transform.position), 4.5f, 5f); // half the leash
        Assert.Equal("idle", b.State);
        Assert.Equal(60f, tree.m_health);
    }

    [Fact]
    public void WarriorFollowsStaysAndTeleportsToItsOwner()
    {
        var w = Hire("warrior");
        Me.transform.position = Area + new Vector3(0f, 0f, 12f);
        Assert.True(Until(() => Utils.DistanceXZ(w.transform.position, Me.transform.position) <= 3.05f, 5f));
        Assert.Equal("follow", w.State);

        Play.OpenTab("ui.tab.companions");
        Play.ClickBeside(L.F("comp.name_warrior", 1), L.T("comp.stay"));
        Ui.Open = false;
        var post = w.transform.position;
        Me.transform.position = Area + new Vector3(0f, 0f, 25f);
        FrameLoop.Run(2f);
        Assert.Equal(post, w.transform.position);
        Assert.Equal("stay", w.State);
        Play.OpenTab("ui.tab.companions");
        Play.ClickBeside(L.F("comp.name_warrior", 1), L.T("comp.follow"));
        Ui.Open = false;

        Me.transform.position = Area + new Vector3(0f, 0f, 90f); // far: it comes at once, behind the owner
        Play.Frames(1);
        // Far beyond follow range it is placed 2 m behind the owner along its approach and 0.3 up
        // at once.
        Assert.Equal(Area + new Vector3(0f, 0.3f, 88f), w.transform.position);
        Assert.True(Me.TeleportTo(Area + new Vector3(40f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f), true));
        // The owner now faces +x after the teleport, so 2 m behind lands at x 38.
        Assert.True(Vector3.Distance(Area + new Vector3(38f, 0.3f, 0f), w.transform.position) < 0.01f);
        // Lets the teleport finish so the owner is in place before Dispose.
        FrameLoop.Run(2.1f); // the owner arrives
    }

    [Fact]
    public void WarriorFightsWithinItsLeashAndLeavesPassiveAnimalsAlone()
    {
        Set("Companions", "WarriorLeash", 6f);
        var w = Hire("warrior");
        var boar = Place<Character>("Boar", -2f, -3f);
        var skeleton = Place<Character>("Skeleton", 0f, 16f);
        // beyond the leash it drops its target and comes back; within it, it fights
        bool strayed = false, pulled = false;
        Assert.True(Until(() =>
        {
            // Past WarriorLeash 6 plus a small margin it must be following back, never still
            // chasing.
            if (Utils.DistanceXZ(w.transform.position, Area) > 6.3f) { pulled = true; strayed |= w.State != "follow"; }
            return skeleton.IsDead();
        }, 20f));
        Assert.True(pulled);
        Assert.False(strayed);
        Assert.True(Until(() => Utils.DistanceXZ(w.transform.position, Area) <= 6f, 3f));
        // The boar keeps its full 10 health: passive animals are never targets, however near.
        Assert.Equal(10f, boar.GetHealth()); // nearer than the skeleton, yet never a target
    }

    [Fact]
    public void DeadCompanionDropsItsCargoIsForgottenAndTheOwnerIsTold()
    {
        var b = Hire("lumber");
        Zdo(b).Set("VR_Carry", "Wood:7");
        var hit = new HitData();
        hit.m_damage.m_slash = 1000f;
        b.GetComponent<Character>().Damage(hit);
        Play.Frames(1);
        Assert.False(b);
        Assert.Empty(Companions.Ids(Plugin.Data));
        // The kind record is cleared to an empty string, not removed.
        Assert.Equal("", Me.m_customData["VR_CompKind"]);
        // The 7 wood of cargo land on the ground.
        Assert.Equal(7, Ground("Wood")["Wood"]);
        Assert.Equal(L.F("comp.died", "Lumberjack"), Me.Messages.Last());
    }

    // The game swaps characters: the old one unloads for a frame, then the new one spawns.
    Player Load(PlayerProfile profile)
    {
        var old = Me;
        Player.m_localPlayer = null;
        // Destroys only the earlier test hero, never the world's own player, which
        // BackToTheWorldPlayer restores.
        if (old != null && old.GetPlayerID() == 12001L) Object.Destroy(old.gameObject);
        // A frame with no local player mimics the unload before the next spawn.
        Play.Frames(1);
        var hero = Game.SpawnPlayer("Hero", 12001L, profile);
        hero.transform.position = Area;
        Play.Frames(2);
        // The new player starts without a class, so Warrior is set again for the panel's tabs.
        Plugin.Data.Class = RpgClass.Warrior;
        return hero;
    }

    [Fact]
    public void AfterAReloadTheRecordedCompanionsComeBackOnceAndStraysAreRemoved()
    {
        var profile = new PlayerProfile();
        // A null profile spawns a fresh hero with nothing saved.
        Load(null);
        try
        {
            FrameLoop.Run(3.1f);
            var old = new[] { Hire("lumber"), Hire("warrior") };
            var others = Object.Instantiate(CompanionPiece.Miner, Area + new Vector3(5f, 0f, 5f), Quaternion.identity);
            made.Add(others);
            // Owned by another player id, so the reload must leave it alone.
            Zdo(others.transform).Set("VR_Owner", 555L);
            profile.SavePlayerData(Me);

            Load(profile);
            FrameLoop.Run(3.1f);
            // The pre-save objects are gone and fresh ones took their place, with the other
            // owner's miner kept.
            Assert.All(old, b => Assert.False(b));
            Assert.True(others);
            var mine = Object.FindObjectsOfType<CompanionBrain>().Where(b => Zdo(b).GetLong("VR_Owner", 0L) == 12001L).ToList();
            Assert.Equal(new[] { "lumber", "warrior" }, mine.Select(b => b.Kind).OrderBy(k => k));
            // The recorded ids now match the respawned companions' ZDO ids.
            Assert.Equal(mine.Select(b => Zdo(b).m_uid).OrderBy(z => z.ID), Companions.Ids(Plugin.Data).OrderBy(z => z.ID));
            FrameLoop.Run(3f);
            // Three more seconds later there are still two, so the purge window did not spawn them
            // twice.
            Assert.Equal(2, Object.FindObjectsOfType<CompanionBrain>().Count(b => Zdo(b).GetLong("VR_Owner", 0L) == 12001L));
            Assert.All(mine, b => Assert.True(b));
        }
        finally
        {
            BackToTheWorldPlayer();
        }
    }

    [Fact]
    public void AHireRightAfterAReloadIsSpawnedOnceWithinTheMax()
    {
        Set("Companions", "MaxCompanions", 3);
        var profile = new PlayerProfile();
        Load(null);
        try
        {
            FrameLoop.Run(3.1f);
            Hire("lumber");
            Hire("warrior");
            profile.SavePlayerData(Me);

            Load(profile);
            // Hiring before the purge window has passed must still end with one of each kind.
            Hire("miner");
            FrameLoop.Run(3.1f);
            var mine = Object.FindObjectsOfType<CompanionBrain>().Where(b => Zdo(b).GetLong("VR_Owner", 0L) == 12001L).ToList();
            Assert.Equal(new[] { "lumber", "miner", "warrior" }, mine.Select(b => b.Kind).OrderBy(k => k));
            // Three ids, within the max of 3, with none duplicated.
            Assert.Equal(3, Companions.Ids(Plugin.Data).Count);
        }
        finally
        {
            BackToTheWorldPlayer();
        }
    }

    void BackToTheWorldPlayer()
    {
        // Dismisses while the test hero is still the local player, since Companions.Ids reads the
        // current player's data.
        foreach (var id in Companions.Ids(Plugin.Data).ToList()) Companions.Dismiss(Plugin.Data, id);
        Object.Destroy(Me.gameObject);
        Player.m_localPlayer = null;
        Play.Frames(1);
        // Hands control back to the world's player after an empty frame, as Load does.
        Player.m_localPlayer = world.Player;
        Play.Frames(2);
    }
}
