/*
 * Plays quests, optional quests and the shop as a level-5 Warrior. Each test writes its own
 * catalog file and lets Quests.Tick reload it. It then kills creatures, gives items, moves the
 * world day and clicks the panel through Play, checking Plugin.Data, the bag and what was drawn.
 * The quest files, world time, boss keys, biome, level and XP are saved at construction and
 * restored in Dispose. Quest state lives in Plugin.Data, and the shop stock in the character's
 * VR_Shop custom data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimReforged;
using Xunit;

// Quests, optional quests and the shop, played at x = 9000.
public class QuestShopTests : WorldTest
{
    /// <summary>
    /// The gear each tier can stock, sorted by name so the lists compare with the sorted shop
    /// stock. Tier12 is what the shop sells once gdking is defeated.
    /// </summary>
    static readonly string[] Tier0 = { "ArmorLeatherChest", "ArmorLeatherLegs", "Bow", "Club", "HelmetLeather", "KnifeFlint", "PickaxeAntler", "ShieldWood" };
    static readonly string[] Tier12 = { "ArmorBronzeChest", "ArmorBronzeLegs", "AxeBronze", "CapeDeerHide", "CrossbowArbalest", "HelmetBronze", "PickaxeBronze", "SwordBronze" };

    /// <summary>
    /// Both catalogs are read before any test writes them, so Dispose can put them back.
    /// </summary>
    readonly string questsYml = File.ReadAllText(Quests.FilePath), optYml = File.ReadAllText(Quests.OptFilePath);
    readonly (int, long) was = (D.Level, D.Xp);
    readonly double time = ZNet.instance.GetTimeSeconds();

    public QuestShopTests(World world) : base(world, new Vector3(9000f, 0f, 0f), emptyBag: true, playAs: RpgClass.Warrior)
    {
        // Every test starts at level 5 with no XP and no quests. The last offer day is reset so
        // that an offer can roll on the test's first day.
        D.Level = 5;
        D.Xp = 0;
        ClearQuests();
        D.OptLastOfferDay = -1;
    }

    public override void Dispose()
    {
        // Boss keys set by tests are removed, so shop tiers and boss objectives start over.
        foreach (var boss in new[] { "eikthyr", "gdking" }) ZoneSystem.instance.RemoveGlobalKey("defeated_" + boss);
        world.Player.m_currentBiome = Heightmap.Biome.Meadows;
        ZNet.instance.SetTimeSeconds(time);
        ClearQuests();
        (D.Level, D.Xp) = was;
        base.Dispose();
        // The files are compared first, so an untouched catalog isn't rewritten. After a rewrite,
        // Tick lets the reload run.
        if (File.ReadAllText(Quests.FilePath) != questsYml || File.ReadAllText(Quests.OptFilePath) != optYml)
        {
            File.WriteAllText(Quests.FilePath, questsYml);
            File.WriteAllText(Quests.OptFilePath, optYml);
            Tick();
        }
    }

    static RpgData D => Plugin.Data;

    static void ClearQuests()
    {
        D.QuestsDone.Clear();
        D.QuestProgress.Clear();
        D.OptOffers.Clear();
        D.OptActive.Clear();
    }

    /// <summary>
    /// Bags count items by their shared name, not by prefab name, so counts go through this lookup.
    /// </summary>
    static string Name(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    int Count(string prefab) => Inv.CountItems(Name(prefab));
    /// <summary>
    /// Asserting the add means a full bag fails right here instead of later.
    /// </summary>
    void Give(string prefab, int n) => Assert.True(Inv.AddItem(ObjectDB.instance.GetItemPrefab(prefab), n));
    /// <summary>
    /// Fills every empty slot with a club, so the next item has no room.
    /// </summary>
    void FillBag() { while (Inv.GetEmptySlots() > 0) Give("Club", 1); }
    // Quests.Tick runs every two seconds: file reloads, the optional-quest day, biomes.
    static void Tick() => FrameLoop.Run(2.1f);
    /// <summary>
    /// Tick runs after the write, so the change is read before the test goes on.
    /// </summary>
    static void Write(string path, string yml) { File.WriteAllText(path, yml); Tick(); }
    /// <summary>
    /// Example: Day(100) is 100 day lengths plus 60 s, one minute into day 100.
    /// </summary>
    static void Day(int day) => ZNet.instance.SetTimeSeconds(day * (double)EnvMan.instance.m_dayLengthSec + 60.0);
    /// <summary>
    /// Joins one string per item with commas, so a whole list is checked in one assert.
    /// </summary>
    static string Ids<T>(IEnumerable<T> list, Func<T, string> f) => string.Join(",", list.Select(f));

    // The player's hit kills the creature: Character.OnDeath, which the mod patches.
    void Kill(string prefab)
    {
        // The creature spawns near the test area. A 1000-blunt hit with the player as attacker
        // kills it, and two frames let the death handling run.
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(9002f, 0f, 0f), Quaternion.identity);
        var hit = new HitData();
        hit.m_damage.m_blunt = 1000f;
        hit.SetAttacker(world.Player);
        go.GetComponent<Character>().Damage(hit);
        Play.Frames(2);
    }

    /// <summary>
    /// Unlike Play.Find, which takes the last match, this clicks the first one drawn.
    /// </summary>
    static void ClickFirst(string text) => Play.Click(GUI.Drawn.First(t => t.Text == text).ScreenRect.center);

    [Fact]
    public void CatalogsAreWrittenAtLoadAndReadAgainWhenEdited()
    {
        // Both files were missing at load: written with the default catalogs, then read.
        Assert.StartsWith("# Valheim Reforged - quest campaign.", questsYml);
        // The defaults hold 13 campaign quests, starting with first_blood, and 15 optional quests.
        Assert.Equal(13, Quests.Catalog.Count);
        Assert.Equal("first_blood", Quests.Catalog[0].Id);
        Assert.StartsWith("# Valheim Reforged - optional quests.", optYml);
        Assert.Equal(15, Quests.OptCatalog.Count);

        // An unreadable line and an unknown objective are skipped with a warning; the rest loads.
        Write(Quests.FilePath, "- id: t_one\n  objective: kill Boar 2\n  this line cannot be read\n  objective: dance Boar 3\n- id: t_two\n  objective: level 2\n");
        // Only t_one's kill objective remains. Both skipped lines are logged as warnings that name
        // where they sit in the file.
        Assert.Equal("t_one,t_two", Ids(Quests.Catalog, q => q.Id));
        Assert.Equal("kill", Quests.Catalog[0].Objectives.Single().Type);
        Assert.Contains(BepInEx.Logging.ManualLogSource.Logged, l => l.Contains("Warning") && l.Contains("line 3: unexpected 'this line cannot be read'"));
        Assert.Contains(BepInEx.Logging.ManualLogSource.Logged, l => l.Contains("Warning") && l.Contains("line 4: invalid objective 'dance Boar 3'"));
    }

    [Fact]
    public void CampaignQuestAdvancesByEachObjectiveAndIsTurnedInFromThePanel()
    {
        // t_trial has one objective of each type. t_next requires it, and t_far requires t_next.
        Write(Quests.FilePath,
            "- id: t_trial\n  title: Trial of Nine\n  objective: kill Boar 2\n  objective: deliver Wood 5\n  objective: collect Stone 2\n" +
            "  objective: boss eikthyr\n  objective: biome BlackForest\n  objective: level 6\n  reward: xp 10\n  reward: xpp 50\n  reward: item Coins 7\n" +
            "- id: t_next\n  title: Second Step\n  requires: t_trial\n  objective: kill Neck 1\n" +
            "- id: t_far\n  title: Far Away\n  requires: t_next\n  objective: level 1\n");
        var q = Quests.Find("t_trial");
        Assert.True(Play.Shows("Trial of Nine")); // the tracker

        // One kill made here and one reported through VR_KillXp2 (prefab name with "(Clone)") both
        // count, giving kill progress 2.
        Kill("Boar");
        var z = new ZPackage();
        z.Write(10f); z.Write(false); z.Write(new Vector3(9002f, 0f, 0f)); z.Write("Boar(Clone)");
        ZRoutedRpc.instance.Receive(77L, "VR_KillXp2", z); // a kill made on another machine
        Assert.Equal(2, D.QuestProgress["t_trial"][0]);
        // While objectives are left, Turnin returns the incomplete message and nothing is marked
        // done.
        Assert.Equal(L.T("quest.err.incomplete"), Quests.Turnin(D, q));
        Assert.Empty(D.QuestsDone);

        // 8 wood for a 5-wood delivery: the progress stops at 5.
        Give("Wood", 8);
        Give("Stone", 2);
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        world.Player.m_currentBiome = Heightmap.Biome.BlackForest;
        Tick();
        // Per objective: kill 2, deliver 5, collect 2, boss 1, biome 1, level 5. The level is
        // still 5 at this point.
        Assert.Equal("2,5,2,1,1,5", string.Join(",", Enumerable.Range(0, 6).Select(i => Quests.Progress(D, q, i))));
        // Level 6 completes the last objective. The bag is filled so that the item reward can't go
        // in.
        D.Level = 6;
        FillBag();
        long xp = D.Xp;

        Play.Press(KeyCode.K);
        Play.Click(L.T("ui.tab.quests"));
        Play.Click(L.T("quest.turnin"));
        // The delivery takes 5 of the 8 wood. Collected stone stays in the bag.
        Assert.Equal(3, Count("Wood"));
        Assert.Equal(2, Count("Stone"));
        // 10 flat XP plus 50% of XpForNext(6).
        Assert.Equal(xp + 10 + (long)(RpgData.XpForNext(6) * 50 / 100f), D.Xp);
        // The bag is full: the coins fall at the player's feet.
        var coins = UnityEngine.Object.FindObjectsOfType<ItemDrop>()
            .Single(i => i.m_itemData.m_shared.m_name == Name("Coins") && Vector3.Distance(i.transform.position, world.Player.transform.position) < 3f);
        Assert.Equal(7, coins.m_itemData.m_stack);
        UnityEngine.Object.Destroy(coins.gameObject);
        Assert.Equal("t_trial", string.Join(",", D.QuestsDone));

        // requires: opens the next one; the one after it stays locked.
        ClickFirst("Far Away");
        Assert.True(Play.Shows(L.F("quest.locked", "Second Step")));
        Assert.Equal(L.T("quest.err.unavailable"), Quests.Turnin(D, Quests.Find("t_far")));
        // Closing the panel leaves the tracker, which now shows the next quest and not the
        // finished one.
        Play.Press(KeyCode.K);
        Assert.True(Play.Shows("Second Step"));
        Assert.False(Play.Shows("Trial of Nine"));
    }

    [Fact]
    public void OptionalQuestIsOfferedAcceptedAndTurnedInFromThePanel()
    {
        // On day 100 only o_boar is offered.
        Day(100);
        Write(Quests.OptFilePath, "- id: o_boar\n  title: Boar Cull\n  objective: kill Boar 1\n- id: o_far\n  minlevel: 99\n  objective: kill Boar 1\n");
        Assert.Equal("o_boar:100", Ids(D.OptOffers, o => o.Id + ":" + o.Day));

        Play.Press(KeyCode.K);
        Play.Click(L.T("ui.tab.quests"));
        Play.Click(L.T("quest.mode.optional"));
        // Accepting records the day it was accepted, 100.
        Play.Click(L.T("quest.accept"));
        Assert.Equal("o_boar:100", Ids(D.OptActive, a => a.Id + ":" + a.Accepted));
        Play.Press(KeyCode.K);
        Assert.True(Play.Shows("Boar Cull")); // the optional tracker
        Day(101);
        Tick();
        Assert.Empty(D.OptOffers); // o_far's minlevel is not met

        // The boar kill completes it. Reopening the panel keeps the quests tab in optional mode,
        // so turn-in is clicked directly.
        Kill("Boar");
        long xp = D.Xp;
        Play.Press(KeyCode.K);
        Play.Click(L.T("quest.turnin"));
        // With no reward lines, the payout is OptionalXpEasy percent of XpForNext at level 5.
        // Optional turn-ins stay out of QuestsDone.
        Assert.Equal(xp + (long)(RpgData.XpForNext(5) * Plugin.OptionalXpEasy.Value / 100f), D.Xp);
        Assert.Empty(D.OptActive);
        Assert.Empty(D.QuestsDone);
        Play.Click(L.T("quest.mode.campaign"));
    }

    [Fact]
    public void OptionalOffersRollByTheDayAndActiveQuestsLapse()
    {
        // At most one offer and one active quest.
        Set(Plugin.OptionalMaxOffers, 1);
        Set(Plugin.OptionalMaxActive, 1);
        Day(200);
        Write(Quests.OptFilePath, "- id: o_a\n  objective: kill Boar 1\n" +
            "- id: o_b\n  title: Big Haul\n  difficulty: epic\n  objective: deliver Wood 2\n  reward: xp 40\n  reward: item Coins 3\n");
        // The test reads back which quest was offered rather than assuming one.
        string first = D.OptOffers.Single().Id;
        Tick();
        Assert.Equal(first + ":200", Ids(D.OptOffers, o => o.Id + ":" + o.Day)); // one offer a day
        Day(201);
        Tick();
        Assert.NotEqual(first, D.OptOffers.Single().Id); // past OptionalMaxOffers the oldest goes
        Set(Plugin.OptionalMaxOffers, 5);
        // With the offer limit raised, day 204 gives a new offer. On day 205 a second one joins
        // it.
        Day(204);
        Tick();
        Assert.Equal(204, D.OptOffers.Single().Day); // the day-201 offer was withdrawn after OptionalOfferDays
        Day(205);
        Tick();
        Assert.Equal(2, D.OptOffers.Count);

        QuestDef a = Quests.Find("o_a"), b = Quests.Find("o_b");
        // b takes the single active place, so a is refused with the limit.
        Quests.Accept(D, b);
        Assert.Equal(L.F("quest.opt.full", 1), Quests.Accept(D, a));
        Give("Wood", 2);
        long xp = D.Xp;
        Quests.Turnin(D, b); // its own xp line replaces the epic percent
        Assert.Equal(xp + 40, D.Xp);
        // The item line pays 3 coins, and both delivered wood are taken.
        Assert.Equal(3, Count("Coins"));
        Assert.Equal(0, Count("Wood"));
        Quests.Accept(D, a);
        // Abandoning empties the active list without a reward.
        Quests.Abandon(D, a);
        Assert.Empty(D.OptActive);

        Day(206);
        Tick();
        var next = Quests.Find(D.OptOffers.Single().Id);
        Quests.Accept(D, next);
        // OptionalDays after acceptance, the active quest lapses with an expiry message.
        Day(206 + Plugin.OptionalDays.Value);
        Tick();
        Assert.Empty(D.OptActive);
        Assert.Contains(L.F("quest.opt.expired", Quests.Title(next)), world.Player.Messages);
    }

    [Fact]
    public void ShopSellsGearOfTheOpenTierFromThePanel()
    {
        // The reroll costs 5 coins (200 → 195). With no boss defeated, it stocks tier 0 gear.
        Give("Coins", 200);
        Play.Press(KeyCode.K);
        Play.Click(L.T("ui.tab.shop"));
        Play.Click(L.F("shop.reroll", Shop.RerollCost));
        Assert.Equal(195, Count("Coins"));
        Assert.Equal(Tier0, Shop.Stock.Select(o => o.Prefab).OrderBy(s => s));
        Assert.True(Play.Shows(L.F("shop.rules", Shop.BiomeName(0))));

        // Bow: (10 wood + 8 leather) x 2 x 1.5 = 54 coins.
        var name = Play.Find("Bow").ScreenRect;
        // The buy button closest in height to the Bow's row is clicked.
        var buy = GUI.Drawn.Where(t => t.Text == L.T("shop.buy")).OrderBy(t => Mathf.Abs(t.ScreenRect.y - name.y)).First();
        Play.Click(buy.ScreenRect.center);
        // 195 − 54 = 141.
        Assert.Equal(141, Count("Coins"));
        Assert.Equal(1, Count("Bow"));
        Assert.DoesNotContain(Shop.Stock, o => o.Prefab == "Bow");
        // The bought offer leaves both the live stock and the saved VR_Shop string.
        Assert.DoesNotContain("Bow:", world.Player.m_customData["VR_Shop"]);
        Assert.True(Play.Shows(L.F("shop.bought", "Bow", 54)));
    }

    [Fact]
    public void ShopFollowsBossesRefusesWhatItCannotSellAndKeepsItsStock()
    {
        // With gdking defeated the stock is tier 12 gear. Size 3 draws 3 of the 8 items.
        Give("Coins", 100);
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        Set(Plugin.ShopSize, 3);
        Shop.Reroll();
        Assert.Equal(3, Shop.Stock.Count);
        Assert.Subset(Tier12.ToHashSet(), Shop.Stock.Select(o => o.Prefab).ToHashSet());
        Set(Plugin.ShopSize, 12);
        var old = Shop.Stock[0];
        // Size 12 asks for more than the 8 items, so all 8 are stocked. Two rerolls cost 10 coins:
        // 100 → 90.
        Shop.Reroll();
        Assert.Equal(Tier12, Shop.Stock.Select(o => o.Prefab).OrderBy(s => s));
        Assert.Equal(90, Count("Coins"));

        // An offer from before the reroll is no longer in stock.
        Assert.Equal(L.T("shop.err.gone"), Shop.Buy(old));
        var crossbow = Shop.Stock.Single(o => o.Prefab == "CrossbowArbalest");
        Assert.Equal(390, crossbow.Price); // (10 wood x 2 + 20 iron x 12) x 1.5
        // 90 coins can't pay 390.
        Assert.Equal(L.F("shop.err.coins", 390), Shop.Buy(crossbow));
        FillBag();
        // A full bag refuses the cape. None of these refused buys takes coins or removes stock.
        Assert.Equal(L.T("shop.err.full"), Shop.Buy(Shop.Stock.Single(o => o.Prefab == "CapeDeerHide")));
        Assert.Equal(90, Count("Coins"));
        Assert.Equal(8, Shop.Stock.Count);
        Inv.RemoveItem(Name("Coins"), 90);
        // With no coins the reroll is refused, and the stock keeps the same offer objects.
        Assert.Equal(L.F("shop.err.coins", Shop.RerollCost), Shop.Reroll());
        Assert.Same(crossbow, Shop.Stock.Single(o => o.Prefab == "CrossbowArbalest"));

        // The stock lives in the character's data: another character restocks once its stamp is older
        // than RestockMinutes, and the first one finds its own stock again.
        string saved = world.Player.m_customData["VR_Shop"];
        // The saved value is the stock as prefab:amount:price:tier, joined by commas, then '|' and
        // a time stamp in ticks.
        Assert.Equal(Ids(Shop.Stock, o => o.Prefab + ":" + o.Amount + ":" + o.Price + ":" + o.Tier), saved.Split('|')[0]);
        Play.Press(KeyCode.K);
        Play.Click(L.T("ui.tab.shop"));
        // A second character becomes the local player. Its stamp is one minute past
        // RestockMinutes, so its stored Club offer is replaced by a fresh Tier12 stock.
        var other = Game.SpawnPlayer("Shopper", 9009L);
        try
        {
            other.m_customData["VR_Shop"] = "Club:1:99:0|" + DateTime.UtcNow.AddMinutes(-Plugin.ShopRestockMinutes.Value - 1).Ticks;
            Play.Frames(2);
            Assert.Equal(Tier12, Shop.Stock.Select(o => o.Prefab).OrderBy(s => s));
        }
        finally
        {
            // The first character is made local again. Two frames later its saved string and its
            // stock are as they were.
            Player.m_localPlayer = world.Player;
            UnityEngine.Object.Destroy(other.gameObject);
        }
        Play.Frames(2);
        Assert.Equal(saved, world.Player.m_customData["VR_Shop"]);
        Assert.Equal(saved.Split('|')[0], Ids(Shop.Stock, o => o.Prefab + ":" + o.Amount + ":" + o.Price + ":" + o.Tier));
    }
}
