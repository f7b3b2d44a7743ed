using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged;

// Weapon perks (Rhythm, Assassin, Stagger, Execute, Sniper, Opener, Echo) ranked on the Talents page,
// plus the flat weapon damage and armor bonuses taken from the character's Stats.
public static class TalentPerks
{
    // ---- damage ---------------------------------------------------------

    static bool IsMelee(Skills.SkillType s) =>
        s == Skills.SkillType.Swords || s == Skills.SkillType.Knives || s == Skills.SkillType.Axes
        || s == Skills.SkillType.Clubs || s == Skills.SkillType.Unarmed || s == Skills.SkillType.Polearms
        || s == Skills.SkillType.Spears;

    public static float WeaponBonus(Skills.SkillType s) => s switch
    {
        Skills.SkillType.Swords => Stats.Get(Eff.SwordDamage),
        Skills.SkillType.Knives => Stats.Get(Eff.KnifeDamage),
        Skills.SkillType.Axes => Stats.Get(Eff.AxeDamage),
        Skills.SkillType.Clubs => Stats.Get(Eff.ClubDamage),
        Skills.SkillType.Bows => Stats.Get(Eff.BowDamage),
        Skills.SkillType.Crossbows => Stats.Get(Eff.CrossbowDamage),
        Skills.SkillType.ElementalMagic => Stats.Get(Eff.ElementalDamage),
        Skills.SkillType.BloodMagic => Stats.Get(Eff.BloodDamage),
        _ => 0,
    };

    // sword combo count per player
    static readonly Dictionary<ZDOID, int> swordHits = new();

    // Multipliers that depend on what is being hit and how (`victim` is whatever the hit landed on).
    public static float DamageMultiplier(Player p, Character victim, HitData hit)
    {
        float mul = 1f;
        var skill = hit.m_skill;

        // Rhythm: every Nth sword hit
        if (skill == Skills.SkillType.Swords)
        {
            int rank = Talents.PerkRank(TalentPerk.Rhythm);
            if (rank > 0)
            {
                var id = p.GetZDOID();
                swordHits.TryGetValue(id, out int n);
                // The hit that reaches the Nth count gets the bonus and resets the count. Example:
                // with param 3, every third sword hit is boosted.
                if (++n >= Mathf.Max(1, Mathf.RoundToInt(Talents.PerkParam(TalentPerk.Rhythm))))
                {
                    n = 0;
                    mul *= 1f + Talents.PerkValue(TalentPerk.Rhythm) * rank / 100f;
                }
                // The whole table is dropped once it holds more than 64 players, which also resets
                // everyone's combo.
                if (swordHits.Count > 64) swordHits.Clear();
                swordHits[id] = n;
            }
        }

        // Assassin: melee while crouched
        if (IsMelee(skill))
        {
            int rank = Talents.PerkRank(TalentPerk.Assassin);
            if (rank > 0 && p.IsCrouching())
                mul *= 1f + Talents.PerkValue(TalentPerk.Assassin) * rank / 100f;
        }

        // Execute: bonus vs low-health enemies
        if (skill == Skills.SkillType.Axes)
        {
            int rank = Talents.PerkRank(TalentPerk.Execute);
            // Health is compared as a fraction, so a param of 30 means below 30 % health.
            if (rank > 0 && victim.GetHealthPercentage() < Talents.PerkParam(TalentPerk.Execute) / 100f)
                mul *= 1f + Talents.PerkValue(TalentPerk.Execute) * rank / 100f;
        }

        // Stagger: more stagger on club hits
        if (skill == Skills.SkillType.Clubs)
        {
            int rank = Talents.PerkRank(TalentPerk.Stagger);
            // Stagger changes the hit itself rather than the returned damage multiplier.
            if (rank > 0) hit.m_staggerMultiplier *= 1f + Talents.PerkValue(TalentPerk.Stagger) * rank / 100f;
        }

        // Sniper: bow shots beyond a distance
        if (skill == Skills.SkillType.Bows)
        {
            int rank = Talents.PerkRank(TalentPerk.Sniper);
            if (rank > 0 && Vector3.Distance(p.transform.position, victim.transform.position) > Talents.PerkParam(TalentPerk.Sniper))
                mul *= 1f + Talents.PerkValue(TalentPerk.Sniper) * rank / 100f;
        }

        // Opener: crossbow hits on a target at or above a health threshold
        if (skill == Skills.SkillType.Crossbows)
        {
            int rank = Talents.PerkRank(TalentPerk.Opener);
            if (rank > 0 && victim.GetHealthPercentage() >= Talents.PerkParam(TalentPerk.Opener) / 100f)
                mul *= 1f + Talents.PerkValue(TalentPerk.Opener) * rank / 100f;
        }

        // Echo: chance for an elemental magic hit to be multiplied
        if (skill == Skills.SkillType.ElementalMagic)
        {
            int rank = Talents.PerkRank(TalentPerk.Echo);
            // PerkValue × rank is the percent chance, so rank 2 at value 10 gives 20 %. On success
            // the multiplier is set to the raw param, not 1 + percent.
            if (rank > 0 && Random.value * 100f < Talents.PerkValue(TalentPerk.Echo) * rank)
                mul *= Talents.PerkParam(TalentPerk.Echo);
        }

        return mul;
    }

}

// ---- armor ------------------------------------------------------------

[HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
static class TalentArmor
{
    // applied to the local player only (the localPlayer check); damage mitigation is per client anyway
    static void Postfix(Player __instance, ref float __result)
    {
        if (__instance != Player.m_localPlayer) return;
        float v = Stats.Get(Eff.ArmorBonus);
        // ArmorBonus is a fraction: 0.1 raises body armor by 10 %. Values of zero or below are
        // ignored.
        if (v > 0) __result *= 1f + v;
    }
}
