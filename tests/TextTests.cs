using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using ValheimReforged;
using Xunit;

// The embedded English text and the translation files laid over it.
public class TextTests : WorldTest
{
    public TextTests(World world) : base(world) { }

    static readonly Regex RawKey = new Regex(@"\b(ui|hud|msg|sheet|stat|party|mail|quest|shop|comp|bp|equip|class|branch|eff|perk|ability|talent|group|skill|clock|combat|plant|mill)\.[A-Za-z]");

    static void ClickButton(string text)
    {
        var b = GUI.Drawn.Where(d => d.Text == text || d.Text.StartsWith(text + " (")).OrderBy(d => d.ScreenRect.x).First();
        Play.Click(b.ScreenRect.center);
    }

    // Opens the panel without a class, picks the first class card and clicks every tab; returns the
    // drawn texts that are still keys.
    static string[] RawKeysOnEveryTab()
    {
        var raw = new System.Collections.Generic.List<string>();
        Play.Press(Plugin.MenuKey.Value);
        raw.AddRange(GUI.Drawn.Select(d => d.Text).Where(t => t != null && RawKey.IsMatch(t)));
        ClickButton(L.T("ui.choose"));
        foreach (string tab in new[] { "skills", "talents", "sheet", "party", "mail", "quests", "companions", "blueprints", "shop" })
        {
            ClickButton(L.T("ui.tab." + tab));
            raw.AddRange(GUI.Drawn.Select(d => d.Text).Where(t => t != null && RawKey.IsMatch(t)));
        }
        Play.Press(Plugin.MenuKey.Value);
        return raw.Distinct().ToArray();
    }

    [Fact]
    public void EnglishCoversEveryFamilyAndATranslationFileOverridesIt()
    {
        var d = Plugin.Data;
        var was = d.Class;
        string file = Path.Combine(Paths.ConfigPath, "ValheimReforged", "Translations", "German.yml");
        try
        {
            // One key of each family, literal or built at run time, is English text.
            foreach (string key in new[] { "ui.tab.skills", "msg.level_up", "class.Mage", "class.Mage.desc", "branch.Rogue.2",
                "ability.m_well.name", "ability.m_well.desc", "talent.j10_12", "talent.t6_s11", "group.Blood Magic", "skill.ElementalMagic",
                "equip.wisp", "comp.state.waiting", "comp.hire_miner", "comp.hired_warrior", "comp.name_lumber", "quest.biome.deepnorth",
                "quest.diff.epic", "quest.boss.gdking", "mail.err.full", "bp.err.owner" })
                Assert.False(L.T(key) == key || string.IsNullOrWhiteSpace(L.T(key)), key);
            // Formatted texts get the values the mod computes.
            Assert.Equal("+10 max health", Stats.Describe(Eff.MaxHealth, 10f));
            Assert.Equal("+30% bow damage beyond 20 m", Talents.PerkText(TalentPerk.Sniper));
            Assert.Equal("+30% move speed for 7s", Abilities.Find("r_step").Preview(2));

            // Without a class yet, neither the class cards nor any tab shows a key.
            d.Class = RpgClass.None;
            Assert.Empty(RawKeysOnEveryTab());
            Assert.Equal(RpgClass.Warrior, d.Class);

            // A file for the game's language overrides its keys; the rest stays English.
            File.WriteAllText(file, "# test\nui.tab.skills: \"Fertigkeiten\"\nui.level: 'Stufe {0}'\n");
            Localization.instance.SetLanguage("German");
            FrameLoop.Run(1.1f);
            Assert.Equal("Stufe 7", L.F("ui.level", 7));
            Assert.Equal("Ready!", L.T("hud.ready"));
            Play.Press(Plugin.MenuKey.Value);
            Assert.True(Play.Shows("Fertigkeiten") && Play.Shows("Stufe " + d.Level));
            Assert.Contains(GUI.Drawn, t => t.Text == "Shop");
            Play.Press(Plugin.MenuKey.Value);
        }
        finally
        {
            File.Delete(file);
            Localization.instance.SetLanguage("English");
            FrameLoop.Run(1.1f);
            d.Class = was;
            d.Save();
        }
        Assert.Equal("Skills", L.T("ui.tab.skills"));
    }
}
