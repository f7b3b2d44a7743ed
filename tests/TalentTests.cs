/*
 * Tests the talent system while playing a Warrior at x = 7000 with an empty bag. It covers buying,
 * refunding and resetting nodes by clicking their computed screen positions, saving and sharing
 * builds, keystone perks in hits, gathering, food and ammo, and the talent point count. The
 * constructor records level, transcendences, talent and ability ranks, builds and perk overrides,
 * then clears them, so each test starts with no talents. Dispose writes the record back in place
 * and saves. Every change to ranks here is followed by setting Talents.Dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using ValheimReforged;
using Xunit;

// Talents tab (buy, refund, reset, builds), keystone perks in combat and gathering talents. Area x = 7000.
public class TalentTests : WorldTest
{
    /// <summary>
    /// The snapshot of the character's progress, taken in the constructor and restored in Dispose.
    /// </summary>
    readonly RpgData d;
    readonly int level, trans;
    readonly Dictionary<string, int> talents, ranks;
    readonly TalentBuild[] builds;
    readonly Dictionary<TalentPerk, float> perks;

    public TalentTests(World world) : base(world, new Vector3(7000f, 0f, 0f), emptyBag: true, playAs: RpgClass.Warrior)
    {
        FrameLoop.Step(2);
        d = Plugin.Data;
        (level, trans) = (d.Level, d.Trans);
        talents = new Dictionary<string, int>(d.TalentRanks);
        ranks = new Dictionary<string, int>(d.Ranks);
        // Clone copies the array, so clearing d.Builds below leaves the snapshot's entries in
        // place.
        builds = (TalentBuild[])d.Builds.Clone();
        perks = new Dictionary<TalentPerk, float>(Talents.PerkOver);
        d.Trans = 0;
        d.Ranks.Clear();
        d.TalentRanks.Clear();
        Array.Clear(d.Builds);
        Talents.Dirty = true;
    }

    public override void Dispose()
    {
        (d.Level, d.Trans) = (level, trans);
        Reset(d.TalentRanks, talents);
        Reset(d.Ranks, ranks);
        // Copies the snapshot back into the existing array rather than replacing it.
        Array.Copy(builds, d.Builds, builds.Length);
        Reset(Talents.PerkOver, perks);
        Talents.Dirty = true;
        base.Dispose();
        // Save runs last, so the data saved is the restored data.
        d.Save();
    }

    /// <summary>
    /// Clears the live dictionary and refills it, so the instance held by the data and by Talents
    /// stays the same.
    /// </summary>
    static void Reset<K, V>(Dictionary<K, V> to, Dictionary<K, V> from)
    {
        to.Clear();
        foreach (var kv in from) to[kv.Key] = kv.Value;
    }

    /// <summary>
    /// Sets ranks directly, with no check for neighbours or points.
    /// </summary>
    void Own(int rank, params string[] ids)
    {
        foreach (string id in ids) d.TalentRanks[id] = rank;
        Talents.Dirty = true;
    }

    static void OpenTalents()
    {
        Play.OpenTab("ui.tab.talents");
        // Clicks the centre button, because NodeAt assumes a centred view.
        Play.Click(L.T("ui.center"));
    }

    // Where a node sits on screen once the view is centred: the tab's middle, tree y up, zoom from the tab height.
    static Vector2 NodeAt(string id)
    {
        // The view lies between the centre button (top minus 8) and the hint (bottom plus 22).
        // Zoom is 0.42 times that height over 508, held between 0.2 and 0.9. Its horizontal middle
        // is halfway between c.x + 122 and h.x - 10. Screen y grows downward, so the tree's y is
        // subtracted. Example: top 100 and bottom 608 give zoom 0.42, and a node at (100, 50)
        // lands 42 right of and 21 above the middle. A height of 2000 would give 1.65, which is
        // held to 0.9.
        Rect c = Play.Find(L.T("ui.center")).ScreenRect, h = Play.Find(L.T("ui.hint_talents_view")).ScreenRect;
        float top = c.y - 8f, bottom = h.y + 22f, zoom = Mathf.Clamp(0.42f * (bottom - top) / 508f, 0.2f, 0.9f);
        Vector2 pos = Talents.Nodes[id].Pos;
        return new Vector2((h.x - 10f + c.x + 122f) / 2f + pos.x * zoom, (top + bottom) / 2f - pos.y * zoom);
    }

    /// <summary>
    /// Mouse button 1 is the right button. Two frames let the click be handled.
    /// </summary>
    static void RightClick(Vector2 at) { Input.Click(at, 1); FrameLoop.Step(2); }

    [Fact]
    public void BuyingRefundingAndResettingTalentsInTheTalentsTab()
    {
        d.Level = 3;
        Set(Plugin.TalentPower, 2);
        var helmet = ObjectDB.instance.GetItemPrefab("HelmetLeather").GetComponent<ItemDrop>().m_itemData.Clone();
        Inv.AddItem(helmet);
        Me.EquipItem(helmet);
        float armor = Me.GetBodyArmor();
        OpenTalents();
        // t0_s3 cannot be bought before its neighbour t0_s2. Buying t0_s2 a second time then shows
        // the maximum rank.
        Play.Click(NodeAt("t0_s3"));
        Assert.True(Play.Shows(L.T("msg.talent_neighbor")));
        Play.Click(NodeAt("t0_s2"));
        Play.Click(NodeAt("t0_s3"));
        Play.Click(NodeAt("t0_s2"));
        Assert.True(Play.Shows(L.T("ui.rank_max")));
        Assert.Equal(new[] { 1, 1 }, new[] { d.TalentRank("t0_s2"), d.TalentRank("t0_s3") });
        // t0_s2 gives sword damage, t0_s3 body armor: 0.02 a rank each, times TalentPower 2
        Assert.Equal(0.04f, Stats.Get(Eff.SwordDamage), 4);
        // 1 + 0.02 × 2 gives the 1.04 armor factor.
        Assert.Equal(armor * 1.04f, Me.GetBodyArmor(), 4);
        Play.Click(NodeAt("t0_s4"));
        Assert.True(Play.Shows(L.F("msg.talent_points_needed", 2)));
        Assert.Equal(0, d.TalentRank("t0_s4"));

        // Refunding t0_s2 would cut t0_s3 off from the tree, so it is refused. t0_s3 has nothing
        // after it, so it refunds and the armor bonus goes away.
        RightClick(NodeAt("t0_s2"));
        Assert.True(Play.Shows(L.T("msg.would_disconnect")));
        Assert.Equal(1, d.TalentRank("t0_s2"));
        RightClick(NodeAt("t0_s3"));
        Assert.True(Play.Shows(L.T("ui.refunded")));
        Assert.Equal(0, d.TalentRank("t0_s3"));
        Assert.Equal(armor, Me.GetBodyArmor());

        Play.Click(L.T("ui.reset_talents"));
        Play.Click(L.T("ui.confirm"));
        Assert.Empty(d.TalentRanks);
        // After a reset, the saved talent string in the player's custom data is empty.
        Assert.Equal("", Me.m_customData["VR_Tal"]);
    }

    // A button of the builds window in the row of the k-th name field.
    static Vector2 InRow(string text, int k)
    {
        // Takes the k-th name field from the top, then the most recently drawn element with that
        // text whose centre lies within 2 px of that field's centre height. ElementAt throws if
        // there are fewer than k + 1 fields.
        Rect field = GUI.Drawn.Where(x => x.Kind == "field").OrderBy(x => x.ScreenRect.y).ElementAt(k).ScreenRect;
        return GUI.Drawn.Last(x => x.Text == text && Math.Abs(x.ScreenRect.center.y - field.center.y) < 2f).ScreenRect.center;
    }

    [Fact]
    public void BuildsAreSavedLoadedCopiedPastedAndDeleted()
    {
        d.Level = 10;
        Own(1, "t0_s2", "t0_s3");
        OpenTalents();
        Play.Click(L.T("ui.builds"));
        Play.Click(InRow(L.F("ui.build_default", 1), 0));
        // Twenty backspaces clear the default name before the new text is typed.
        Input.TypeText(new string('\b', 20) + "A|B,C=D~E;Fghijlmnopq");
        FrameLoop.Step(2);
        Play.Click(InRow(L.T("ui.build_save"), 0));
        // the field keeps 18 characters, the separators go
        Assert.Equal("ABCDEFghijlmn", d.Builds[0].Name);
        // The stored form is the name, then "|", then comma-separated id=rank pairs, then "~"
        // before the next part.
        Assert.StartsWith("ABCDEFghijlmn|t0_s2=1,t0_s3=1~", Me.m_customData["VR_Builds"]);

        Play.Click(InRow(L.T("ui.build_copy"), 0));
        // The share code is "VRB1:" followed by the UTF-8 bytes of the ranks text in Base64.
        Assert.Equal("VRB1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("t0_s2=1,t0_s3=1")), GUIUtility.systemCopyBuffer);
        // Pasting into the empty row 1 copies the ranks and gives that slot its default name.
        Play.Click(InRow(L.T("ui.build_paste"), 1));
        Assert.Equal(d.Builds[0].Ranks, d.Builds[1].Ranks);
        Assert.Equal(L.F("ui.build_default", 2), d.Builds[1].Name);
        // A code that cannot be read is rejected, and the slot stays empty.
        GUIUtility.systemCopyBuffer = "VRB1:dDBfczI9*";
        Play.Click(InRow(L.T("ui.build_paste"), 2));
        Assert.True(Play.Shows(L.T("msg.build_bad_code")));
        Assert.Null(d.Builds[2]);
        Play.Click(InRow("✕", 1));
        Assert.Null(d.Builds[1]);

        Own(1, "t1_s2");
        d.TalentRanks.Remove("t0_s3");
        // Loading replaces the current ranks with the build's: t1_s2 goes and t0_s3 comes back.
        Play.Click(InRow(L.T("ui.build_load"), 0));
        Assert.True(Play.Shows(L.T("msg.build_loaded")));
        Assert.Equal(d.Builds[0].Ranks, d.TalentRanks);
        // a build costing more points than the character has loads what it can
        d.Level = 1;
        Play.Click(InRow(L.T("ui.build_load"), 0));
        // At level 1, only one of the build's two nodes can be loaded, and the message reports 1
        // of 2.
        Assert.True(Play.Shows(L.F("msg.build_partial", 1, 2)));
        Assert.Equal(new Dictionary<string, int> { { "t0_s2", 1 } }, d.TalentRanks);
    }

    [Fact]
    public void KeystonePerksChangeAHitOnlyWhenTheirConditionHolds()
    {
        var target = new GameObject("perk target").AddComponent<Character>();
        target.SetMaxHealth(100000f);
        // the health a hit by the player takes off the target
        float Hit(Skills.SkillType skill, float health = 1f, HitData hit = null)
        {
            // Sets the target's health to the given fraction of its max before every hit, so
            // conditions based on health can be chosen. The default hit is 100 slash.
            target.SetHealth(target.GetMaxHealth() * health);
            hit ??= new HitData { m_damage = { m_slash = 100f } };
            hit.m_skill = skill;
            hit.SetAttacker(Me);
            float before = target.GetHealth();
            target.Damage(hit);
            return before - target.GetHealth();
        }
        float Ratio(Skills.SkillType skill, Action when, Action otherwise, float healthWhen = 1f, float healthOtherwise = 1f)
        {
            // Runs the condition, hits, runs the opposite setup and hits again. The result is the
            // ratio of the first damage to the second.
            when();
            float a = Hit(skill, healthWhen);
            otherwise();
            return a / Hit(skill, healthOtherwise);
        }
        Action none = () => { };
        try
        {
            // Gives one keystone in each of the 13 trees, t0_s11 through t12_s11.
            Own(1, Enumerable.Range(0, 13).Select(g => "t" + g + "_s11").ToArray());
            float[] sword = Enumerable.Range(0, 5).Select(_ => Hit(Skills.SkillType.Swords)).ToArray();
            // The first and fourth sword hits do equal damage. Only the fifth gets the Rhythm
            // bonus.
            Assert.Equal(sword[0], sword[3], 3);
            Assert.Equal(1.75f, sword[4] / sword[0], 3); // Rhythm: the 5th sword hit
            Assert.Equal(1.4f, Ratio(Skills.SkillType.Knives, () => Me.SetCrouch(true), () => Me.SetCrouch(false)), 3);
            Assert.Equal(1.4f, Ratio(Skills.SkillType.Axes, none, none, 0.2f, 0.3f), 3); // Execute below 25 %
            Assert.Equal(1.25f, Ratio(Skills.SkillType.Crossbows, none, none, 0.9f, 0.8f), 3); // Opener from 90 %
            // The target is moved 21 m, then 19 m, along x from the area's x = 7000.
            Assert.Equal(1.3f, Ratio(Skills.SkillType.Bows, () => target.transform.position = new Vector3(7021f, 0f, 0f),
                () => target.transform.position = new Vector3(7019f, 0f, 0f)), 3); // Sniper beyond 20 m
            Assert.Equal(2f, Ratio(Skills.SkillType.ElementalMagic, () => Talents.PerkOver[TalentPerk.Echo] = 100f,
                () => Talents.PerkOver[TalentPerk.Echo] = 0f), 3); // Echo: chance 100 %, then 0 %

            var club = new HitData { m_damage = { m_blunt = 100f } };
            Hit(Skills.SkillType.Clubs, 1f, club);
            var axe = new HitData { m_damage = { m_slash = 100f } };
            Hit(Skills.SkillType.Axes, 1f, axe);
            // The Clubs keystone raises stagger on a blunt hit to 1.5, and an axe hit stays at 1.
            Assert.Equal(new[] { 1.5f, 1f }, new[] { club.m_staggerMultiplier, axe.m_staggerMultiplier });

            Me.UseEitr(1000f);
            Hit(Skills.SkillType.BloodMagic);
            Hit(Skills.SkillType.ElementalMagic);
            // Eitr is drained first. The blood magic hit returns 2, and the elemental hit returns
            // none.
            Assert.Equal(2f, Me.GetEitr()); // Siphon: 2 eitr a blood magic hit

            Me.AddStamina(1000f);
            float full = Me.GetStamina();
            Me.SetSwimming(true);
            Me.UseStamina(10f);
            Me.SetSwimming(false);
            Me.UseStamina(10f);
            // While swimming, 10 stamina costs 6.5, that is 35 % less. On land, it costs the full
            // 10.
            Assert.Equal(full - 6.5f - 10f, Me.GetStamina(), 3); // Swimmer: 35 % less while swimming
        }
        finally
        {
            // The crouch and the target are undone even when an assertion fails.
            Me.SetCrouch(false);
            UnityEngine.Object.Destroy(target.gameObject);
        }
    }

    // Takes up the items lying near z and returns how many of that item there were.
    static int TakeDrops(string item, float z)
    {
        // Every drop within 4 m of (7000, 0, z) is destroyed, whatever its item, but only the
        // stacks whose shared name matches are counted.
        var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>()
            .Where(x => Vector3.Distance(x.transform.position, new Vector3(7000f, 0f, z)) < 4f).ToList();
        drops.ForEach(x => UnityEngine.Object.Destroy(x.gameObject));
        return drops.Where(x => x.m_itemData.m_shared.m_name == item).Sum(x => x.m_itemData.m_stack);
    }

    static DropTable One(string item) =>
        new DropTable { m_drops = { new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(item) } } };

    static HitData Tool(Character by, float chop, float pickaxe)
    {
        var hit = new HitData { m_damage = { m_chop = chop, m_pickaxe = pickaxe } };
        hit.SetAttacker(by);
        return hit;
    }

    [Fact]
    public void MiningAndChoppingTalentsScaleToolDamageAndAddDropsAlsoForAnotherPlayersHit()
    {
        Own(1, "t8_s11", "t9_s11"); // Mining and Woodcutting keystones: tool damage 0.06, Prospector and Woodsman rank 1
        var rock = Place<MineRock5>("rock4_copper", 0f, 10f);
        rock.m_dropItems = One("CopperOre");
        rock.Damage(Tool(Me, 0f, 30f));
        // 30 pickaxe × 1.06 leaves 100 - 31.8 = 68.2.
        Assert.Equal(100f - 30f * 1.06f, rock.m_health, 3);
        rock.Damage(Tool(Me, 0f, 100f));
        // One ore from the drop table plus 2 more are expected from the talents.
        Assert.Equal(1 + 2, TakeDrops("$item_copperore", 10f));
        var tree = Place<TreeBase>("Beech", 0f, 20f);
        tree.m_dropWhenDestroyed = One("Wood");
        tree.Damage(Tool(Me, 40f, 0f));
        // 40 chop × 1.06 leaves 60 - 42.4 = 17.6.
        Assert.Equal(60f - 40f * 1.06f, tree.m_health, 3);
        tree.Damage(Tool(Me, 40f, 0f));
        Assert.Equal(1 + 2, TakeDrops("$item_wood", 20f));

        // After 2.1 s, the player's tool damage and perk ranks are expected in its ZDO.
        FrameLoop.Run(2.1f);
        ZDO mine = Me.GetComponent<ZNetView>().GetZDO();
        Assert.Equal(new[] { 0.06f, 0.06f, 1f, 1f }, new[] { mine.GetFloat("VR_MineDmg"), mine.GetFloat("VR_ChopDmg"), mine.GetInt("VR_PerkOre"), mine.GetInt("VR_PerkWood") });
        // another player's character hits with the values its owner published
        var other = Place<Player>("Player", 0f, 30f);
        ZDO theirs = other.GetComponent<ZNetView>().GetZDO();
        theirs.Set("VR_MineDmg", 0.5f);
        theirs.Set("VR_PerkOre", 0);
        rock = Place<MineRock5>("rock4_copper", 0f, 10f);
        rock.m_dropItems = One("CopperOre");
        rock.Damage(Tool(other, 0f, 40f));
        Assert.Equal(100f - 40f * 1.5f, rock.m_health, 3);
        rock.Damage(Tool(other, 0f, 100f));
        Assert.Equal(1, TakeDrops("$item_copperore", 10f));
        UnityEngine.Object.Destroy(other.gameObject);
    }

    [Fact]
    public void HarvestFeastAndAmmoTalentsWorkOnPickingEatingAndFiring()
    {
        // m_foods is private, so it is reached through Traverse.
        var foods = Traverse.Create(Me).Field("m_foods").GetValue<System.Collections.IList>();
        var bow = ObjectDB.instance.GetItemPrefab("Bow").GetComponent<ItemDrop>().m_itemData.Clone();
        int Arrows() => Inv.CountItems("$item_arrow_wood");
        string slot = d.Slots[0];
        try
        {
            // Farming keystone: harvest yield 0.09 × TalentPower 10, Bountiful at 100 % adds the full amount again
            Own(1, "t10_s11", "t11_s11");
            Set(Plugin.TalentPower, 10);
            Talents.PerkOver[TalentPerk.Bountiful] = 100f;
            var bush = Place<Pickable>("RaspberryBush", 0f, 40f);
            bush.m_amount = 10;
            Assert.True(bush.Interact(Me, false, false));
            // 10 base, plus 10 × 0.09 × 10 = 9, plus Bountiful's 10 again.
            Assert.Equal(10 + 9 + 10, TakeDrops("$item_raspberries", 40f));

            // Cooking keystone: Feast heals 10 % of max health, food lasts 1 + 0.06 × 10 times longer
            foods.Clear();
            Me.SetHealth(1f);
            Assert.True(Me.EatFood(ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData.Clone()));
            Assert.Equal(1f + Me.GetMaxHealth() * 0.1f, Me.GetHealth(), 3);
            // 1200 × (1 + 0.06 × 10) = 1920.
            Assert.Equal(1200f * 1.6f, Traverse.Create(foods[0]).Field("m_time").GetValue<float>(), 2);

            Inv.AddItem(bow);
            Me.EquipItem(bow);
            Give("ArrowWood", 40);
            Set(Plugin.TalentPower, 1);
            // Each shot must start, then 31 frames pass before the next one.
            void Fire(int shots) { for (int i = 0; i < shots; i++) { Assert.True(Me.StartAttack(null, false)); FrameLoop.Step(31); } }
            Fire(2);
            // Without the Bows keystone, 2 shots use 2 of the 40 arrows.
            Assert.Equal(38, Arrows());
            // Bows keystone: AmmoSave 0.045 × TalentPower 100, held to 75 %: some of 20 arrows come back, not all
            Own(1, "t4_s11");
            Set(Plugin.TalentPower, 100);
            // Fixing the random seed makes the 20 shots repeatable. With none saved the count
            // would be 18, with all saved 38, so 19–37 means some but not all come back.
            UnityEngine.Random.InitState(7);
            Fire(20);
            Assert.InRange(Arrows(), 19, 37);
            // the a_leap buff (Archer ability) gives every arrow back
            Set(Plugin.TalentPower, 1);
            (d.Class, d.Ranks["a_leap"], d.Slots[0]) = (RpgClass.Archer, 1, "a_leap");
            Play.Press(Plugin.AbilityKeys[0].Value);
            int before = Arrows();
            Fire(4);
            Assert.Equal(before, Arrows());
        }
        finally
        {
            foods.Clear();
            Me.SetHealth(Me.GetMaxHealth());
            Buffs.Clear();
            d.Slots[0] = slot;
            while (Abilities.CooldownLeft("a_leap") > 0f) FrameLoop.Run(1f);
        }
    }

    [Fact]
    public void TalentPointsCountLevelsDefeatedBossesAndTranscendences()
    {
        d.Level = 4;
        d.Trans = 1;
        Set(Plugin.TalentPointsPerLevel, 2);
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        try
        {
            FrameLoop.Run(2.1f); // the boss count is rescanned every 2 s
            Own(1, "t0_s2");
            // 4 levels × 2 + 2 bosses × 3 + 1 transcendence × 10, less the node bought
            Assert.Equal(24, Talents.Total(d));
            Assert.Equal(23, Talents.Available(d));
        }
        finally
        {
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
            // Removing the keys and waiting another scan brings the boss count back to what it
            // was.
            FrameLoop.Run(2.1f);
        }
    }
}
