/*
 * Runs the mod's progression through the local character Me. Each test first calls Be, which puts
 * a fresh RpgData with the given class, level and ranks into Plugin.Data and marks talents dirty.
 * The test then kills or hits skeletons made by Foe, presses ability keys, or clicks the panel
 * through Play. It checks the data, the character's stats and what the GUI drew. Kills and hits go
 * through Character.Damage with a player as attacker, so XP and damage scaling come from how the
 * mod handles those calls. Dispose puts back the custom data copied at construction, reloads
 * Plugin.Data from it and refills health, stamina and eitr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using ValheimReforged;
using Xunit;

// Character progression: kill XP and levels, the class skill tree, abilities, class stats, the sheet,
// transcend and respec, the skill bar HUD. Everything happens around x = 6000.
public class ProgressionTests : WorldTest
{
    /// <summary>
    /// The field initializer copies the custom data before the test changes anything, so Dispose
    /// can put back exactly these keys.
    /// </summary>
    readonly Dictionary<string, string> savedData = new Dictionary<string, string>(Me.m_customData);

    public ProgressionTests(World world) : base(world, new Vector3(6000f, 0f, 0f), emptyBag: true) { }

    /// <summary>
    /// Custom data is cleared before the copy goes back, so keys a test added don't survive.
    /// Plugin.Data is then reloaded from the character, so the next test starts from the restored
    /// save and not from the RpgData this test built.
    /// </summary>
    public override void Dispose()
    {
        DestroyPlaced();
        Buffs.Clear();
        Me.m_customData.Clear();
        foreach (var kv in savedData) Me.m_customData[kv.Key] = kv.Value;
        Plugin.Data = RpgData.Load(Me);
        base.Dispose();
        // After base.Dispose the resources are refilled and one frame is stepped, so a test that
        // drained health, stamina or eitr leaves none of that behind.
        Me.SetHealth(Me.GetMaxHealth());
        Me.AddStamina(Me.GetMaxStamina());
        Me.AddEitr(Me.GetMaxEitr());
        FrameLoop.Step();
    }

    // The local character as the given class and level with these ability ranks.
    static RpgData Be(RpgClass c, int level, params (string Id, int Rank)[] ranks)
    {
        // Ranks are written straight into the new data, without spending points or checking
        // prerequisites. Talents.Dirty makes the stats recompute for the new class, and
        // Buffs.Clear drops effects left by an earlier cast.
        var d = new RpgData { Class = c, Level = level };
        foreach (var (id, rank) in ranks) d.Ranks[id] = rank;
        Plugin.Data = d;
        Talents.Dirty = true;
        Buffs.Clear();
        return d;
    }

    // A talent node that gives only this effect, and its amount.
    static float Talent(RpgData d, Eff e)
    {
        // The first non-origin node with exactly this one effect is taken, so the test doesn't
        // depend on where it sits in the tree. Its rank-1 amount, scaled by TalentPower, is what
        // the stat should grow by.
        TNode n = Talents.All.First(t => !t.IsOrigin && t.Effects.Count == 1 && t.Effects[0].Effect == e);
        d.TalentRanks[n.Id] = 1;
        Talents.Dirty = true;
        return n.Amount(n.Effects[0]) * Plugin.TalentPower.Value;
    }

    Character Foe(float z, float hp = 1000f)
    {
        var c = Place<Character>("Skeleton", 0f, z);
        // With the AI off the skeleton neither moves nor attacks, which keeps the knock-back and
        // range checks on exact positions.
        c.GetComponent<MonsterAI>().enabled = false;
        // Max health is set before health, so SetHealth isn't held to the prefab's own maximum.
        // The XP checks rely on this value: a 40-health foe gives 20 XP.
        c.SetMaxHealth(hp);
        c.SetHealth(hp);
        return c;
    }

    /// <summary>
    /// Damage of health plus one always exceeds what is left, so one call kills. SkillType None
    /// keeps weapon-type bonuses out.
    /// </summary>
    static void Kill(Character c, Character by) => Hit(c, by, Skills.SkillType.None, c.GetHealth() + 1f);

    static void Hit(Character c, Character by, Skills.SkillType skill, float damage)
    {
        // Only the generic damage field is filled, so typed resistances don't change the number.
        // The attacker set here is what gets kill credit and outgoing scaling.
        var hit = new HitData { m_skill = skill };
        hit.m_damage.m_damage = damage;
        hit.SetAttacker(by);
        c.Damage(hit);
    }

    // Lets the cooldowns of these abilities run out.
    static void Ready(params string[] ids)
    {
        float dt = FrameLoop.DeltaTime;
        // A half-second step finishes long cooldowns in few frames. The previous step is restored
        // afterwards, so later timing in the test is unchanged.
        FrameLoop.DeltaTime = 0.5f;
        while (ids.Any(id => Abilities.CooldownLeft(id) > 0f)) FrameLoop.Step();
        FrameLoop.DeltaTime = dt;
    }

    static void Slot1(RpgData d, string id)
    {
        // Play.Press steps two frames after the key, so the cast has happened when this returns.
        d.Slots[0] = id;
        Play.Press(Plugin.AbilityKeys[0].Value);
    }

    /// <summary>
    /// Matches the whole text, unlike Play.Shows, which accepts a substring.
    /// </summary>
    static bool Has(string text) => GUI.Drawn.Any(t => t.Text == text);

    // A node of the skill tree, placed from its column's nameplate (tree space: plate at y 132, rows 124 apart from y 72).
    static Vector2 Node(RpgClass c, string id)
    {
        // Example: at zoom 1 (a plate 210 wide), row 0 sits 60 above the plate's top edge and row
        // 1 sits 64 below it. The factor z scales both offsets.
        Ability a = Abilities.Find(id);
        Rect plate = Play.Find(L.T("branch." + c + "." + a.Col)).ScreenRect;
        float z = plate.width / 210f;
        return new Vector2(plate.center.x, plate.y + (72f + 124f * a.Row - 132f) * z);
    }

    // The value a row of the sheet draws right after its label.
    static string RowValue(string label) => GUI.Drawn[GUI.Drawn.FindIndex(t => t.Text == label) + 1].Text;

    [Fact]
    public void KillGivesXpAndLevels()
    {
        // The camera is placed facing the kill spot before the XP text is looked for on the next
        // frame.
        Camera.main.transform.position = Area + new Vector3(0f, 1f, -10f);
        Camera.main.transform.rotation = Quaternion.identity;
        RpgData d = Be(RpgClass.Warrior, 1);
        Kill(Foe(5f, 40f), Me);
        Assert.Equal(20L, d.Xp);
        Play.Frames(1);
        Assert.True(Has("+20 XP"));

        // 350 XP: 90 to level 2, 221 to level 3, 59 left.
        int messages = Me.Messages.Count;
        // Xp was 20, plus 350 makes 370. Taking 90 and 221 leaves 59, and one point is given per
        // level gained.
        Kill(Foe(5f, 700f), Me);
        Assert.Equal((3, 59L, 2), (d.Level, d.Xp, d.Points));
        Assert.Contains(L.F("msg.level_up", 3, 2, 2), Me.Messages.Skip(messages));

        // A boss of the same health gives 60 XP, three times a normal kill: 59 + 60 = 119.
        Character boss = Foe(5f, 40f);
        boss.m_boss = true;
        Kill(boss, Me);
        Assert.Equal(119L, d.Xp);

        // With no class, a kill gives nothing.
        d.Class = RpgClass.None;
        Kill(Foe(5f, 40f), Me);
        Assert.Equal(119L, d.Xp);
    }

    [Fact]
    public void KillByAnotherPlayerGoesToItsOwner()
    {
        // The kill is credited to the killer's ZDO owner (777), not to the local character, so
        // local Xp stays 0 until the RPC arrives.
        RpgData d = Be(RpgClass.Archer, 1);
        var other = Place<Player>("Player", 2f, 0f);
        other.GetComponent<ZNetView>().GetZDO().SetOwner(777L);
        Character foe = Foe(4f, 40f);
        Kill(foe, other);
        Assert.Equal(0L, d.Xp);

        // The package carries the foe's max health, the boss flag, the position and the prefab
        // name, read back in that order.
        var sent = ZRoutedRpc.instance.Sent.Last(s => s.Method == "VR_KillXp2");
        Assert.Equal(777L, sent.Target);
        byte[] bytes = ((ZPackage)sent.Args[0]).GetArray();
        var z = new ZPackage(bytes);
        Assert.Equal((40f, false, Area + new Vector3(0f, 1f, 4f), "Skeleton"), (z.ReadSingle(), z.ReadBool(), z.ReadVector3(), z.ReadString()));

        // On the owner's machine the handler grants the kill.
        Assert.True(ZRoutedRpc.instance.Receive(777L, "VR_KillXp2", new ZPackage(bytes)));
        // Receiving it locally grants the same 20 XP as a local kill.
        Assert.Equal(20L, d.Xp);
    }

    [Fact]
    public void XpNeededPerLevelAndTheLevelCap()
    {
        // With base 100 and exponent 1.5, level 4 needs 100 × 4^1.5 = 100 × 8 = 800.
        Assert.Equal(new long[] { 90, 221, 1795 }, new[] { 1, 2, 10 }.Select(RpgData.XpForNext));
        Set(Plugin.XpBase, 100f);
        Set(Plugin.XpExponent, 1.5f);
        Assert.Equal(800L, RpgData.XpForNext(4));

        // With XpMultiplier 2 the 40-health kill gives 40 XP instead of 20.
        Set(Plugin.XpMultiplier, 2f);
        Set(Plugin.PointsPerLevel, 2);
        Set(Plugin.MaxLevel, 3);
        RpgData d = Be(RpgClass.Rogue, 2);
        Kill(Foe(5f, 40f), Me);
        Assert.Equal((2, 40L), (d.Level, d.Xp));
        // Past the cap the level stops and XP is dropped.
        Kill(Foe(5f, 10000f), Me);
        // The 10000-health kill gives 10000 XP. Only one level fits below the cap, so 2 points are
        // given.
        Assert.Equal((3, 0L, 2), (d.Level, d.Xp, d.Points));
        // At the cap a further kill leaves Xp at 0.
        Kill(Foe(5f, 40f), Me);
        Assert.Equal((3, 0L), (d.Level, d.Xp));
    }

    [Fact]
    public void SkillTreeSpendsRefundsAndEquips()
    {
        // With 8 points, the first click on w_shock is refused with its requirement shown, since
        // it needs w_str1. w_str1 then costs 1, leaving 7.
        RpgData d = Be(RpgClass.Warrior, 10);
        d.Points = 8;
        Ability shock = Abilities.Find("w_shock"), str = Abilities.Find("w_str1");
        Play.OpenTab("ui.tab.skills");

        Play.Click(Node(RpgClass.Warrior, "w_shock"));
        Assert.Equal(0, d.Rank("w_shock"));
        Assert.True(Has(L.F("ui.requires", str.Name)));
        Play.Click(Node(RpgClass.Warrior, "w_str1"));
        Assert.Equal((1, 7), (d.Rank("w_str1"), d.Points));

        // Shift-click buys as many ranks as allowed: w_shock rises to 5 for 5 points, leaving 2,
        // and the newly learned ability lands in the first slot.
        Input.Hold(KeyCode.LeftShift);
        Play.Click(Node(RpgClass.Warrior, "w_shock"));
        Input.Release(KeyCode.LeftShift);
        Assert.Equal((5, 2, "w_shock"), (d.Rank("w_shock"), d.Points, d.Slots[0]));

        // Ctrl-click refunds one rank. w_str1 is refused while w_shock depends on it; w_shock
        // gives one point back (rank 5 → 4, points 2 → 3).
        Input.Hold(KeyCode.LeftControl);
        Play.Click(Node(RpgClass.Warrior, "w_str1"));
        Assert.Equal(1, d.Rank("w_str1"));
        Assert.True(Has(L.F("msg.refund_first", shock.Name)));
        Play.Click(Node(RpgClass.Warrior, "w_shock"));
        Assert.Equal((4, 3), (d.Rank("w_shock"), d.Points));
        Assert.True(Has(L.T("ui.refunded")));
        // With AllowRefund off, the same click changes nothing and shows why.
        Set(Plugin.AllowRefund, false);
        Play.Click(Node(RpgClass.Warrior, "w_shock"));
        Input.Release(KeyCode.LeftControl);
        Assert.Equal((4, 3), (d.Rank("w_shock"), d.Points));
        Assert.True(Has(L.T("ui.refund_disabled")));

        // Hovering a node and pressing 2 puts the ability in the second slot and clears the first,
        // so an ability holds one slot at a time.
        Input.MouseMove(Node(RpgClass.Warrior, "w_shock"));
        Play.Press(KeyCode.Alpha2);
        Assert.Equal(new string[] { null, "w_shock" }, d.Slots);
        Assert.True(Has(L.F("msg.in_slot", shock.Name, 2)));

        // The bar slot in the footer, left of and above its key label.
        Rect key = Play.Find(Plugin.AbilityKeys[1].Value.ToString()).ScreenRect;
        // Clicking an occupied bar slot empties it.
        Play.Click(new Vector2(key.x + 4f - 27f, key.y + 14f - 27f));
        Assert.Null(d.Slots[1]);
    }

    [Fact]
    public void AbilitiesCastTheirEffects()
    {
        // Cooldowns left by earlier tests would block the casts, so they are run out first.
        Ready("w_shock", "w_wind", "a_rain", "a_leap", "m_blast", "m_well", "r_step", "r_venom");

        // w_shock: 40 × 1.02 (level) × 1.02 (w_str1 damage), pushed 2 m; beyond 6 m nothing.
        RpgData d = Be(RpgClass.Warrior, 1, ("w_str1", 1), ("w_shock", 1));
        Character near = Foe(3f), far = Foe(7f);
        Slot1(d, "w_shock");
        Assert.Equal(1000f - 41.616f, near.GetHealth(), 2);
        Assert.Equal(5f, near.transform.position.z, 2);
        Assert.Equal(1000f, far.GetHealth());
        // The 18 s cooldown has started. A second press during it deals no more damage and posts
        // the cooldown message.
        Assert.InRange(Abilities.CooldownLeft("w_shock"), 17.9f, 18f);
        Play.Press(Plugin.AbilityKeys[0].Value);
        Assert.Equal(1000f - 41.616f, near.GetHealth(), 2);
        Assert.Equal(L.F("msg.cooldown", Abilities.Find("w_shock").Name), Me.Messages.Last());
        DestroyPlaced();

        // w_wind: 20% of max health and full stamina.
        d = Be(RpgClass.Warrior, 1, ("w_iron", 1), ("w_wind", 1));
        // Health and stamina are drained first, so the gains show: 10 plus 20% of max health.
        Me.SetHealth(10f);
        Me.UseStamina(Me.GetStamina());
        Slot1(d, "w_wind");
        Assert.Equal(10f + Me.GetMaxHealth() * 0.2f, Me.GetHealth(), 3);
        Assert.Equal(Me.GetMaxStamina(), Me.GetStamina());

        // a_rain: needs 5 arrows in one stack; 45 × 1.02 + 2 × 22 pierce, × 1.02 damage, where the player aims.
        d = Be(RpgClass.Archer, 1, ("a_sharp", 1), ("a_rain", 1));
        Character aimed = Foe(10f);
        Slot1(d, "a_rain");
        // Without 5 arrows in one stack the cast fails with a message, and no cooldown starts.
        Assert.Equal(L.F("msg.need_arrows", 5), Me.Messages.Last());
        Assert.Equal(0f, Abilities.CooldownLeft("a_rain"));
        // With 12 arrows the cast takes 5, leaving 7. Those are removed to keep the bag empty.
        Give("ArrowWood", 12);
        Play.Press(Plugin.AbilityKeys[0].Value);
        Assert.Equal(7, Inv.CountItems("$item_arrow_wood"));
        Inv.RemoveItem("$item_arrow_wood", 7);
        // (45 × 1.02 + 44) × 1.02 = 89.9 × 1.02 = 91.698.
        Assert.Equal(1000f - 91.698f, aimed.GetHealth(), 2);
        Assert.InRange(Abilities.CooldownLeft("a_rain"), 21.9f, 22f);
        DestroyPlaced();

        // a_leap: 26% bow and crossbow damage and free ammo for 7 s.
        d = Be(RpgClass.Archer, 1, ("a_endur", 1), ("a_leap", 1));
        Slot1(d, "a_leap");
        Assert.Equal((0.26f, 0.26f, 1f), (Stats.Get(Eff.BowDamage), Stats.Get(Eff.CrossbowDamage), Stats.Get(Eff.FreeAmmo)));
        Assert.Equal(7f, Buffs.Active.Single(b => b.Id == "a_leap").Expires - Time.time, 1);

        // m_blast: 25 eitr; 55 × 1.22 (level 11) × 1.03 (m_power) where the player aims.
        d = Be(RpgClass.Mage, 11, ("m_power", 1), ("m_blast", 1));
        aimed = Foe(10f);
        // With no eitr the cast fails and no cooldown starts. After 30 eitr is added, the cast
        // costs 25.
        Me.UseEitr(Me.GetEitr());
        Slot1(d, "m_blast");
        Assert.Equal(L.T("msg.no_eitr"), Me.Messages.Last());
        Assert.Equal(0f, Abilities.CooldownLeft("m_blast"));
        Me.AddEitr(30f);
        float eitr = Me.GetEitr();
        Play.Press(Plugin.AbilityKeys[0].Value);
        Assert.Equal(eitr - 25f, Me.GetEitr(), 3);
        // 55 × 1.22 × 1.03 = 67.1 × 1.03 = 69.113.
        Assert.Equal(1000f - 69.113f, aimed.GetHealth(), 2);
        DestroyPlaced();

        // m_well: 40% of max eitr; m_cool 3 cuts the 40 s cooldown by 9%.
        d = Be(RpgClass.Mage, 11, ("m_arcana", 1), ("m_well", 1), ("m_cool", 3));
        Me.UseEitr(Me.GetEitr());
        Slot1(d, "m_well");
        Assert.Equal(Me.GetMaxEitr() * 0.4f, Me.GetEitr(), 3);
        // 40 × (1 − 0.09) = 36.4.
        Assert.InRange(Abilities.CooldownLeft("m_well"), 36.3f, 36.4f);

        // r_step: 25% move speed.
        d = Be(RpgClass.Rogue, 1, ("r_blade", 1), ("r_step", 1));
        float move = Me.GetEquipmentMovementModifier();
        Slot1(d, "r_step");
        Assert.Equal(move + 0.25f, Me.GetEquipmentMovementModifier(), 3);

        // r_venom: 90 poison + 23 pierce, × 1.02 (level), within 5 m.
        d = Be(RpgClass.Rogue, 1, ("r_vit", 1), ("r_venom", 1));
        near = Foe(3f);
        far = Foe(6f);
        Slot1(d, "r_venom");
        // (90 + 23) × 1.02 = 115.26. The foe at 6 m is outside the 5 m range.
        Assert.Equal(1000f - 115.26f, near.GetHealth(), 2);
        Assert.Equal(1000f, far.GetHealth());
    }

    [Fact]
    public void SkillBarShowsCooldownAndBuffs()
    {
        // The second key casts a_leap. The bar then draws the cooldown left over that slot's key
        // label (matched on x within 1) and the buff's seconds left.
        Ready("a_leap");
        RpgData d = Be(RpgClass.Archer, 1, ("a_endur", 1), ("a_leap", 1));
        d.Slots[1] = "a_leap";
        Play.Press(Plugin.AbilityKeys[1].Value);
        Rect key = Play.Find(Plugin.AbilityKeys[1].Value.ToString()).ScreenRect;
        Func<string, bool> onSlot = s => GUI.Drawn.Any(t => t.Text == s && Mathf.Abs(t.ScreenRect.center.x - key.center.x) < 1f);
        Assert.True(onSlot("25"));
        Assert.True(Has("7s"));
        // One second later both values have dropped by one.
        FrameLoop.Run(1f);
        Assert.True(onSlot("24"));
        Assert.True(Has("6s"));
    }

    [Fact]
    public void ClassStatsOnTheCharacter()
    {
        // Maxima with no class are the baseline that the class bonuses are measured against.
        Be(RpgClass.None, 1);
        float hp = Me.GetMaxHealth(), st = Me.GetMaxStamina(), ei = Me.GetMaxEitr(), move = Me.GetEquipmentMovementModifier();

        // Level 11 Warrior: 40 health and 10 stamina from the level, 2 × 10 health and 3 × 6 stamina from the tree.
        Be(RpgClass.Warrior, 11, ("w_iron", 2), ("w_stam", 3));
        // 40 + 2 × 10 = 60 health and 10 + 3 × 6 = 28 stamina.
        Assert.Equal((hp + 60f, st + 28f), (Me.GetMaxHealth(), Me.GetMaxStamina()));
        Be(RpgClass.Mage, 11, ("m_arcana", 2));
        Assert.Equal(ei + 46f, Me.GetMaxEitr());

        // Regeneration ticks once a second.
        RpgData d = Be(RpgClass.Mage, 11, ("m_flow", 2));
        // Talent nodes for health and stamina regeneration are added to the data. Their amounts
        // are what one tick restores.
        float hr = Talent(d, Eff.HealthRegen), sr = Talent(d, Eff.StaminaRegen);
        Me.SetHealth(10f);
        Me.UseStamina(Me.GetStamina());
        Me.UseEitr(Me.GetEitr());
        // Frames step until the first tick lands, at most 60. After it, eitr reads 0.8 from m_flow
        // 2.
        for (int i = 0; i < 60 && Me.GetHealth() == 10f; i++) Play.Frames(1);
        Assert.Equal((10f + hr, sr, 0.8f), (Me.GetHealth(), Me.GetStamina(), Me.GetEitr()));
        // 45 more frames stay within the second and change nothing. 10 more reach the next tick.
        Play.Frames(45);
        Assert.Equal(10f + hr, Me.GetHealth());
        Play.Frames(10);
        Assert.Equal(10f + 2f * hr, Me.GetHealth(), 3);

        // 15% less stamina used, 3 × 2% move speed.
        Be(RpgClass.Warrior, 1, ("w_cry", 5));
        Me.AddStamina(100f);
        float stamina = Me.GetStamina();
        // Using 20 stamina costs 20 × 0.85 = 17.
        Me.UseStamina(20f);
        Assert.Equal(stamina - 17f, Me.GetStamina(), 3);
        Be(RpgClass.Rogue, 1, ("r_reflex", 3));
        Assert.Equal(move + 0.06f, Me.GetEquipmentMovementModifier(), 3);

        // 15% less damage taken.
        Be(RpgClass.Warrior, 1, ("w_wall", 3));
        Me.SetHealth(Me.GetMaxHealth());
        // A 10-point sword hit from a skeleton takes 10 × 0.85 = 8.5 health.
        Hit(Me, Foe(2f), Skills.SkillType.Swords, 10f);
        Assert.Equal(Me.GetMaxHealth() - 8.5f, Me.GetHealth(), 3);

        // Armour grows by the talent's fraction.
        Me.EquipItem(Give("ArmorBronzeChest", 1));
        d = Be(RpgClass.None, 1);
        float armor = Me.GetBodyArmor();
        d.Class = RpgClass.Warrior;
        float bonus = Talent(d, Eff.ArmorBonus);
        Assert.Equal(armor * (1f + bonus), Me.GetBodyArmor(), 3);
    }

    [Fact]
    public void OutgoingDamageIsScaled()
    {
        // Damage 5 × 2% and melee 2 × 6%: a sword hit × 1.22, a bow hit × 1.10.
        Be(RpgClass.Warrior, 1, ("w_str1", 5), ("w_rage", 2), ("w_drain", 2), ("w_quake", 1));
        // The sword hit deals 100 × 1.22 = 122, leaving 878. The bow gets only the 5 × 2% part:
        // 110, leaving 768.
        Character foe = Foe(2f);
        Me.SetHealth(10f);
        Hit(foe, Me, Skills.SkillType.Swords, 100f);
        Assert.Equal(878f, foe.GetHealth(), 2);
        // Life steal 3% of the hit.
        Assert.Equal(10f + 122f * 0.03f, Me.GetHealth(), 3);
        Hit(foe, Me, Skills.SkillType.Bows, 100f);
        Assert.Equal(768f, foe.GetHealth(), 2);
        // Execute below 30% health adds 15%.
        foe.SetHealth(200f);
        // 200 is 20% of 1000, below 30%, so the hit deals 100 × (1.22 + 0.15) = 137, leaving 63.
        // The bonus adds to the multiplier rather than multiplying it.
        Hit(foe, Me, Skills.SkillType.Swords, 100f);
        Assert.Equal(63f, foe.GetHealth(), 2);

        // Opening above 80% health adds 15%.
        Be(RpgClass.Rogue, 1, ("r_shadow", 1));
        foe = Foe(2f);
        // A fresh foe is at full health, so 100 × 1.15 = 115 leaves 885.
        Hit(foe, Me, Skills.SkillType.Knives, 100f);
        Assert.Equal(885f, foe.GetHealth(), 2);
    }

    [Fact]
    public void SkillsFollowTheLevelWithoutVanillaGain()
    {
        // With vanilla gain off, RaiseSkill leaves Jump where it was.
        Set(Plugin.DisableVanillaSkillGain, true);
        Be(RpgClass.Warrior, 1);
        Skills skills = Me.GetSkills();
        float jump = skills.GetSkillLevel(Skills.SkillType.Jump);
        for (int i = 0; i < 3; i++) skills.RaiseSkill(Skills.SkillType.Jump, 1f);
        Assert.Equal(jump, skills.GetSkillLevel(Skills.SkillType.Jump));

        // Level 25 of 50: class skills at 50, the others at 25.
        Be(RpgClass.Warrior, 25);
        Assert.Equal((50f, 25f), (skills.GetSkillLevel(Skills.SkillType.Swords), skills.GetSkillLevel(Skills.SkillType.Bows)));

        var go = new GameObject("SkillsDialog");
        try
        {
            // The dialog is built on a bare object. Each row except totalskill has its
            // current-level part hidden, and totalskill shows the mod's note. The finally block
            // destroys the object.
            go.AddComponent<SkillsDialog>().Setup(Me);
            Assert.All(go.transform.Cast<Transform>().Where(t => t.name != "totalskill"),
                row => Assert.False(row.Find("currentlevel").gameObject.activeSelf));
            Assert.Equal(L.T("skills.dialog_note"), go.transform.Find("totalskill").GetComponent<TMP_Text>().text);
        }
        finally { UnityEngine.Object.Destroy(go); }
    }

    [Fact]
    public void StatsAndCooldownsAreCapped()
    {
        // Fifty ranks push each stat past its cap, and Get returns the capped values.
        Be(RpgClass.Warrior, 1, ("w_crit", 50), ("w_wall", 50), ("w_cry", 50), ("w_drain", 50), ("w_iron", 50));
        Assert.Equal(new[] { 0.75f, 0.8f, 0.6f, 0.3f, 500f },
            new[] { Eff.Crit, Eff.Resist, Eff.StaminaCost, Eff.LifeSteal, Eff.MaxHealth }.Select(Stats.Get));
        // GetPassive reports 1 for crit with the same ranks, above the 0.75 that Get stops at.
        Assert.Equal(1f, Stats.GetPassive(Eff.Crit), 3);
        Be(RpgClass.Rogue, 1, ("r_reflex", 50));
        Assert.Equal(0.6f, Stats.Get(Eff.MoveSpeed));

        // Cooldown reduction stops at half.
        Ready("m_well");
        RpgData d = Be(RpgClass.Mage, 11, ("m_arcana", 1), ("m_well", 1), ("m_cool", 50));
        Slot1(d, "m_well");
        // The 40 s cooldown halved is 20 s.
        Assert.InRange(Abilities.CooldownLeft("m_well"), 19.9f, 20f);
    }

    [Fact]
    public void SheetShowsMaxValuesAndReductions()
    {
        // The max health row shows the character's value rounded to a whole number. Five w_cry
        // ranks show -15%.
        Be(RpgClass.Warrior, 11, ("w_iron", 2), ("w_cry", 5));
        Play.OpenTab("ui.tab.sheet");
        Assert.Equal(Me.GetMaxHealth().ToString("0"), RowValue(L.T("sheet.max_health")));
        Assert.Equal("-15%", RowValue(L.T("sheet.stamina_cost")));
        // One frame lets the sheet redraw for the new data. m_cool 3 shows -9%, and with no
        // stamina-cost reduction that row shows a dash.
        Be(RpgClass.Mage, 11, ("m_cool", 3));
        Play.Frames(1);
        Assert.Equal("-9%", RowValue(L.T("sheet.cooldown")));
        Assert.Equal("—", RowValue(L.T("sheet.stamina_cost")));
    }

    [Fact]
    public void TranscendAndRespecConfirmations()
    {
        // Confirming transcend at level 50 resets the level to 1, clears ranks, counts one
        // transcendence and banks 10 talent points.
        RpgData d = Be(RpgClass.Warrior, 50, ("w_str1", 2));
        int messages = Me.Messages.Count;
        Play.OpenTab("ui.tab.skills");
        Play.Click(L.T("ui.transcend"));
        Play.Click(L.T("ui.confirm"));
        Assert.Equal((1, 1, 0, 10), (d.Level, d.Trans, d.Ranks.Count, d.TalentBank));
        Assert.Contains(L.F("msg.transcended", 1, 10), Me.Messages.Skip(messages));

        // The button shows only at the level cap with transcendences left.
        d.Level = 49;
        // One frame after each change lets the panel redraw before the button is looked for.
        Play.Frames(1);
        Assert.DoesNotContain(GUI.Drawn, t => t.Kind == "button" && t.Text == L.T("ui.transcend"));
        // With TranscendMax 1 and one transcendence done, none are left.
        Set(Plugin.TranscendMax, 1);
        d.Level = 50;
        Play.Frames(1);
        Assert.DoesNotContain(GUI.Drawn, t => t.Kind == "button" && t.Text == L.T("ui.transcend"));

        // Resetting the class refunds the 3 ranks onto the 1 point (4). It clears the class and
        // both slots, and the panel asks for a class again.
        d = Be(RpgClass.Warrior, 5, ("w_str1", 2), ("w_shock", 1));
        d.Slots[0] = "w_shock";
        d.Points = 1;
        Play.Click(L.T("ui.reset_class"));
        Play.Click(L.T("ui.confirm"));
        Assert.Equal((RpgClass.None, 0, 4), (d.Class, d.Ranks.Count, d.Points));
        Assert.Equal(new string[2], d.Slots);
        Assert.True(Has(L.T("ui.choose_class")));
    }
}
