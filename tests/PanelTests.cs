/*
 * Drives the RPG panel and HUD through simulated key presses, clicks and frames, then reads back
 * what GUI recorded as drawn, the plugin's data and the config. Hero and Dispose bracket the tests
 * that use a character of their own. Both clear input, the modal and the open flag before
 * switching Player.m_localPlayer, and both run frames between the unload and the spawn so the
 * plugin sees each separately. Tests that change shared statics (the server clock, chat focus, the
 * game menu flag, the cursor) put them back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using ValheimReforged;
using Xunit;
using Object = UnityEngine.Object;

// The RPG panel and the HUD, played through keys and clicks. Each test plays a character of its own,
// swapped in as the game swaps characters, and gives the world's player back at the end.
public class PanelTests : WorldTest
{
    /// <summary>
    /// Set only by Hero. Tests that never call it leave this null, and Dispose then has nothing to
    /// restore.
    /// </summary>
    Player hero;

    public PanelTests(World world) : base(world) { }

    static KeyCode Menu => Plugin.MenuKey.Value;

    // The old character unloads for a frame (the plugin drops its data), then the new one spawns.
    void Hero(string vrData = null, PlayerProfile profile = null)
    {
        // Cleared first so a held key, an open modal or typing state from the previous character
        // cannot act on the new one's first frames.
        Input.Reset();
        Ui.CloseModal();
        Ui.Open = false;
        Player.m_localPlayer = null;
        Play.Frames(1);
        // The profile is non-null only when a test simulates a reload, so the new hero's data
        // comes from what was saved into it.
        hero = Game.SpawnPlayer("Hero", 3001L, profile);
        hero.transform.position = new Vector3(3000f, 0f, 0f);
        // Written after the spawn but before the two frames, so it is in place by the time those
        // frames run. Null keeps whatever the profile carried.
        if (vrData != null) hero.m_customData["VR_Data"] = vrData;
        Play.Frames(2);
    }

    public override void Dispose()
    {
        // Unity's null check also treats a destroyed hero as absent, so a test that destroyed its
        // hero without respawning skips the swap back.
        if (hero)
        {
            Input.Reset();
            Ui.CloseModal();
            Ui.Open = false;
            // This mirrors Hero's order: remove the character, let one frame pass, then hand
            // world.Player back and give the plugin two frames to load it.
            Object.Destroy(hero.gameObject);
            Play.Frames(1);
            Player.m_localPlayer = world.Player;
            Play.Frames(2);
        }
        base.Dispose();
    }

    /// <summary>
    /// Exact match only: a label carrying extra text, such as a suffix, does not count.
    /// </summary>
    static bool Drawn(string text) => GUI.Drawn.Any(d => d.Text == text);

    /// <summary>
    /// A saved record with a class chosen. AbilityKeysDoNothingWhileThePanelIsOpen relies on it
    /// putting w_wind in the first ability slot.
    /// </summary>
    const string Warrior = "5;0;1;0;w_iron=1,w_wind=1;w_wind,;0";

    [Fact]
    public void MenuKeyOpensAndClosesThePanelAndEscapeClosesTheModalFirst()
    {
        Hero(Warrior);
        Play.Press(Menu);
        Assert.True(Ui.Open);
        Assert.True(Drawn(L.T("ui.tab.talents")));
        Play.Press(Menu);
        Assert.False(Ui.Open);
        Assert.False(Drawn(L.T("ui.tab.talents")));

        Play.Press(Menu);
        Play.Click(L.T("ui.tab.talents"));
        Play.Click(L.T("ui.reset_talents"));
        Assert.True(Play.Shows(L.T("ui.confirm_talents")));
        // With the confirm dialog up, the first Escape closes only the dialog and the panel stays
        // open. Only the second Escape closes the panel.
        Play.Press(KeyCode.Escape);
        Assert.False(Play.Shows(L.T("ui.confirm_talents")));
        Assert.True(Ui.Open);
        Play.Press(KeyCode.Escape);
        Assert.False(Ui.Open);
    }

    [Fact]
    public void MenuKeyIsIgnoredWhileChatOrTheGameMenuIsOpen()
    {
        // The game's chat is reused if there is one; otherwise a bare component is made just so
        // m_hasFocus can be set.
        var chat = Chat.instance ?? new GameObject("_Chat").AddComponent<Chat>();
        try
        {
            chat.m_hasFocus = true;
            Play.Press(Menu);
            Assert.False(Ui.Open);
            chat.m_hasFocus = false;
            global::Menu.m_visible = true;
            Play.Press(Menu);
            Assert.False(Ui.Open);
            global::Menu.m_visible = false;
            Play.Press(Menu);
            Assert.True(Ui.Open);
        }
        finally
        {
            // Reset even when an assert throws, since chat focus and the game menu flag are static
            // state later tests read.
            chat.m_hasFocus = false;
            global::Menu.m_visible = false;
        }
    }

    [Fact]
    public void AbilityKeysDoNothingWhileThePanelIsOpen()
    {
        Hero(Warrior);
        // Runs out whatever cooldown w_wind still has, so the test starts with the ability ready
        // and the zero check below means nothing was cast.
        FrameLoop.Run(Abilities.CooldownLeft("w_wind"));
        Assert.Equal("w_wind", Plugin.Data.Slots[0]);
        Play.Press(Menu);
        Play.Press(Plugin.AbilityKeys[0].Value);
        Assert.Equal(0f, Abilities.CooldownLeft("w_wind"));
        Play.Press(Menu);
        Play.Press(Plugin.AbilityKeys[0].Value);
        // With the panel closed, the same press casts the ability. The cooldown then starts near
        // 45 s, and the lower bound allows for a frame having already passed.
        Assert.InRange(Abilities.CooldownLeft("w_wind"), 44.9f, 45f);
    }

    // The slip: a name field kept Typing true after the panel closed, so the menu key never opened it again.
    [Fact]
    public void ClosingThePanelWhileTypingLetsTheMenuKeyOpenItAgain()
    {
        Hero(Warrior);
        Play.Press(Menu);
        Play.Click(L.T("ui.tab.talents"));
        Play.Click(L.T("ui.builds"));
        // Clicking the first build's name field puts the panel into text entry.
        Play.Click(GUI.Drawn.Single(d => d.Name == "vr_bname0").ScreenRect.center);
        Assert.True(Ui.Typing);
        // While typing, the menu key is taken as text, so the panel stays open.
        Play.Press(Menu);
        Assert.True(Ui.Open);
        // The topmost ✕ is the panel's own close button. Closing through it has to clear Typing as
        // well, or the menu press that follows would still be swallowed.
        Play.Click(GUI.Drawn.Where(d => d.Text == "✕").OrderBy(d => d.ScreenRect.y).First().ScreenRect.center);
        Assert.False(Ui.Open);
        Play.Press(Menu);
        Assert.True(Ui.Open);
    }

    [Fact]
    public void ChoosingWarriorSavesTheClassAndAReloadKeepsIt()
    {
        Hero();
        Play.Press(Menu);
        foreach (var c in new[] { "Warrior", "Archer", "Mage", "Rogue" })
            Assert.True(Drawn(L.T("class." + c)));
        var card = Play.Find(L.T("class.Warrior")).ScreenRect;
        // Picks the Choose button whose centre x lies within the Warrior card. The y is pinned to
        // the card's top edge, which Rect.Contains includes, so only the horizontal position
        // decides.
        var choose = GUI.Drawn.Single(d => d.Text == L.T("ui.choose") && card.Contains(new Vector2(d.ScreenRect.center.x, card.y)));
        Play.Click(choose.ScreenRect.center);
        Assert.Equal(RpgClass.Warrior, Plugin.Data.Class);
        // The record is semicolon separated, and its third field holds the class as its integer
        // value.
        Assert.Equal(((int)RpgClass.Warrior).ToString(), hero.m_customData["VR_Data"].Split(';')[2]);

        // The reload is a fresh profile saved from this hero and a new hero spawned from it, so
        // the class can only come back through the saved data.
        var profile = new PlayerProfile();
        profile.SavePlayerData(hero);
        Object.Destroy(hero.gameObject);
        Hero(null, profile);
        Assert.Equal(RpgClass.Warrior, Plugin.Data.Class);
        Play.Press(Menu);
        Assert.True(Drawn(L.T("class.Warrior")));
        // Once a class is chosen, the Choose buttons are no longer offered.
        Assert.False(Drawn(L.T("ui.choose")));

        // A malformed rank resets the main record; the talents saved beside it stay.
        string node = Talents.All.First(n => !n.IsOrigin).Id;
        hero.m_customData["VR_Data"] = "7;0;1;0;w_wind";
        hero.m_customData["VR_Tal"] = node + "=1";
        profile.SavePlayerData(hero);
        Object.Destroy(hero.gameObject);
        Hero(null, profile);
        Assert.Equal((RpgClass.None, 1, 1), (Plugin.Data.Class, Plugin.Data.Level, Plugin.Data.TalentRank(node)));
    }

    [Fact]
    public void EveryTabDrawsItsTitleWhenClicked()
    {
        // Each pair is a tab's name key and a title key its page draws.
        var tabs = new[]
        {
            ("skills", "ui.tree_bonus"), ("talents", "ui.t_points"), ("sheet", "sheet.attributes"),
            ("party", "party.title"), ("mail", "mail.title"), ("quests", "quest.title"),
            ("companions", "comp.title"), ("blueprints", "bp.title"), ("shop", "shop.title"),
        };
        Hero(Warrior);
        // These counts are taken before the panel opens, so only exceptions and error logs raised
        // while clicking through the tabs are checked.
        int exceptions = FrameLoop.Exceptions.Count, logged = ManualLogSource.Logged.Count;
        Play.Press(Menu);
        // The tab strip is drawn before any page, so the first text of each name is its button.
        var strip = tabs.Select(t => GUI.Drawn.First(d => d.Text == L.T("ui.tab." + t.Item1)
            || d.Text.StartsWith(L.T("ui.tab." + t.Item1) + " (")).ScreenRect).ToList();
        for (int i = 0; i < tabs.Length; i++)
        {
            Play.Click(strip[i].center);
            string title = L.T(tabs[i].Item2);
            // Requiring the title below the strip keeps the tab button itself from matching. The
            // tab name is passed as the failure message.
            Assert.True(GUI.Drawn.Any(d => d.Text == title && d.ScreenRect.y > strip[i].yMax), tabs[i].Item1);
        }
        Assert.Equal(exceptions, FrameLoop.Exceptions.Count);
        Assert.DoesNotContain(ManualLogSource.Logged.Skip(logged), l => l.StartsWith("[Error"));
    }

    [Fact]
    public void HudShowsLevelAbilityKeysAndTheClock()
    {
        Hero("7;0;1;0;w_iron=1,w_wind=1;w_wind,;0");
        // Saved so the finally block restores the server clock that other tests share.
        double time = ZNet.instance.GetTimeSeconds();
        try
        {
            Set(Plugin.AbilityKeys[1], KeyCode.N);
            long day = EnvMan.instance.m_dayLengthSec;
            // Day 3, 13:30 and a little.
            ZNet.instance.SetTimeSeconds(3 * day + 13.5 / 24.0 * day + 1.0);
            Set(Plugin.Clock24h, true);
            Play.Frames(1);
            Assert.True(Drawn("7"));
            var v = Play.Find(Plugin.AbilityKeys[0].Value.ToString()).ScreenRect;
            var n = Play.Find("N").ScreenRect;
            // The gap is measured between the left edges of the first and second ability key
            // labels.
            Assert.Equal(78f, n.x - v.x);
            Assert.True(Drawn(L.T("clock.day") + " 3  13:30"));
            Plugin.Clock24h.Value = false;
            Play.Frames(1);
            // The same moment in the 12-hour form: 13:30 becomes 1:30 PM.
            Assert.True(Drawn(L.T("clock.day") + " 3  1:30 PM"));
        }
        finally { ZNet.instance.SetTimeSeconds(time); }
    }

    [Fact]
    public void DraggingTheClockWithTheDragKeyWritesItsPlaceToTheConfig()
    {
        Touch("Interface", "ClockHudX");
        Touch("Interface", "ClockHudY");
        try
        {
            // In play the game hides and locks the mouse.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            Play.Frames(1);
            // The HUD clock is the last drawn element starting with the day label.
            var clock = GUI.Drawn.Last(d => d.Text.StartsWith(L.T("clock.day") + " ")).ScreenRect;
            var to = clock.center + new Vector2(-400f, 150f);
            void Drag()
            {
                Input.MouseDown(clock.center);
                Input.MouseMove(to);
                Input.MouseUp(to);
                // Two frames let the drag take effect and the new position be stored.
                Play.Frames(2);
            }
            Drag();
            // Without the drag key held, the drag changes nothing and X keeps its value of -1.
            Assert.Equal(-1f, Plugin.ClockHudX.Value);

            // The key is held from here on, so the second drag moves the clock.
            Input.Hold(Plugin.PartyHudDragKey.Value);
            Drag();
            // The new position is the clock's old top-left plus the drag offset: x − 400 and y +
            // 150.
            Assert.Equal(clock.x - 400f, Plugin.ClockHudX.Value);
            Assert.Equal(clock.y + 150f, Plugin.ClockHudY.Value);
            // The position must reach the config file on disk, not only the in-memory entry.
            string cfg = File.ReadAllText(Path.Combine(world.Root, "config", "com.peltalia.valheimreforged.cfg"));
            Assert.Contains("ClockHudX = " + (clock.x - 400f), cfg);
            Assert.Contains("ClockHudY = " + (clock.y + 150f), cfg);
        }
        finally
        {
            // The cursor is global state, so it is put back for the tests that follow.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
    }
}
