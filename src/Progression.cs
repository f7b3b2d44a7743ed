/*
 * Harmony patches that plug a class and level system into the game's combat, skills and stats.
 * Plugin.Data holds the chosen class and level, and Stats.Get returns summed effect values; the
 * two are read by nearly every patch, and config switches on Plugin gate several patches. Kills
 * are credited to the killer's own client, either directly or by a routed RPC. Most patches act
 * only for Player.m_localPlayer, so each client applies the bonuses of its own character and
 * leaves others untouched.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Postfix on death that credits a kill to the attacking player, skipping the reward when no
    /// player attacker is found from the private last hit.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class KillXp
    {
        private static void Postfix(Character __instance)
        {
            // Player deaths never give kill rewards or quest progress.
            if (__instance is Player) return;
            // m_lastHit is private, so it is read through reflection; a null hit or a non-player
            // attacker ends the method.
            HitData h = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>();
            Player p = h != null ? h.GetAttacker() as Player : null;
            if (p == null) return;
            float hp = __instance.GetMaxHealth();
            bool boss = __instance.IsBoss();
            Vector3 pos = __instance.GetCenterPoint();
            string name = Utils.GetPrefabName(__instance.gameObject);
            // When the local player made the kill, rewards and quest progress run here at once,
            // with no network round trip.
            if (p == Player.m_localPlayer)
            {
                KillRewards.Grant(hp, boss, pos);
                Quests.OnKill(name, boss);
                return;
            }
            // Otherwise the kill is sent to whichever peer owns the killer's ZDO; with no RPC
            // instance, view or ZDO, nothing is sent and the reward is dropped.
            ZNetView nv = p.GetComponent<ZNetView>();
            if (ZRoutedRpc.instance != null && nv != null && nv.GetZDO() != null)
            {
                ZPackage z = new ZPackage();
                // This write order is the wire format, so the VR_KillXp2 handler must read a
                // float, a bool, a Vector3 and a string in this same order.
                z.Write(hp); z.Write(boss); z.Write(pos); z.Write(name);
                ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), "VR_KillXp2", new object[] { z });
            }
        }
    }
    // Vanilla skill gain can be switched off by config; the class system
    // replaces it and the skill screen follows the character level.
    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    internal static class NoSkillGain
    {
        /// <summary>
        /// Returning false makes Harmony skip the vanilla RaiseSkill; NoSkillRaise calls this same
        /// method, so one config value controls both patches.
        /// </summary>
        internal static bool Prefix()
        {
            return !Plugin.DisableVanillaSkillGain.Value;
        }
    }
    [HarmonyPatch(typeof(Skills.Skill), "Raise")]
    internal static class NoSkillRaise
    {
        private static bool Prefix(ref bool __result)
        {
            // Raise reports whether the skill went up, so when blocked it returns false and the
            // caller sees no level-up.
            if (!NoSkillGain.Prefix()) { __result = false; return false; }
            return true;
        }
    }
    // This is what the vanilla skill screen reads. Drive it off the real
    // character level instead.
    [HarmonyPatch(typeof(Skills), "GetSkillLevel")]
    internal static class SkillFollowsLevel
    {
        // The skills each class actually uses. The rest of the skills
        // follow at half rate.
        internal static bool Primary(RpgClass c, Skills.SkillType t)
        {
            // A class not listed in this switch, None included, treats every skill as secondary.
            switch (c)
            {
                case RpgClass.Warrior:
                    return t == Skills.SkillType.Swords || t == Skills.SkillType.Axes ||
                           t == Skills.SkillType.Clubs || t == Skills.SkillType.Polearms ||
                           t == Skills.SkillType.Blocking;
                case RpgClass.Archer:
                    return t == Skills.SkillType.Bows || t == Skills.SkillType.Crossbows ||
                           t == Skills.SkillType.Spears || t == Skills.SkillType.Jump;
                case RpgClass.Mage:
                    return t == Skills.SkillType.ElementalMagic || t == Skills.SkillType.BloodMagic;
                case RpgClass.Rogue:
                    return t == Skills.SkillType.Knives || t == Skills.SkillType.Sneak ||
                           t == Skills.SkillType.Unarmed || t == Skills.SkillType.Run;
            }
            return false;
        }

        /// <summary>
        /// Acts only when a class is chosen and vanilla gain is off, and only on the local player's
        /// own Skills object, so other characters report their vanilla levels.
        /// </summary>
        private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            RpgData d = Plugin.Data; Player me = Player.m_localPlayer;
            if (d == null || me == null || d.Class == RpgClass.None || !Plugin.DisableVanillaSkillGain.Value) return;
            if (me.GetSkills() != __instance) return;
            // The float cast avoids integer division: level 10 of 50 gives 0.2 rather than 0.
            float levelShare = (float)d.Level / Plugin.MaxLevel.Value;
            float k = Primary(d.Class, skillType) ? 1f : 0.5f;
            // With level 25 of max 50, levelShare is 0.5. A primary skill shows 50 and a secondary one
            // shows 25. Mathf.Max keeps a higher vanilla value, so a skill never drops.
            float lvl = Mathf.Max(__result, Mathf.Floor(levelShare * k * 100f));
            // The fishing bonus is added after the Max, so it raises whichever value won, vanilla
            // or level-based.
            if (skillType == Skills.SkillType.Fishing) lvl += Stats.Get(Eff.FishingSkill);
            __result = lvl;
        }
    }

    // Hide each row's current-level text and replace the total with a
    // note, since levelling drives these values.
    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    internal static class SkillsDialogNote
    {
        /// <summary>
        /// Depth-first search of the descendants of t, not t itself, returning the first transform
        /// with the given name, or null if none matches.
        /// </summary>
        private static Transform Deep(Transform t, string name)
        {
            foreach (Transform c in t)
            {
                if (c.name == name) return c;
                Transform r = Deep(c, name);
                if (r != null) return r;
            }
            return null;
        }
        /// <summary>
        /// Only changes the dialog while the class system drives skill values; any exception is
        /// logged as a warning so the dialog still opens.
        /// </summary>
        private static void Postfix(SkillsDialog __instance)
        {
            try
            {
                if (Plugin.Data == null || Plugin.Data.Class == RpgClass.None || !Plugin.DisableVanillaSkillGain.Value) return;
                // m_elements is read as a plain IList, and entries that are not GameObjects, or
                // have no currentlevel child, are skipped.
                var elements = Traverse.Create(__instance).Field("m_elements").GetValue<System.Collections.IList>();
                if (elements != null)
                    foreach (object o in elements)
                    {
                        GameObject row = o as GameObject;
                        Transform ct = row != null ? Deep(row.transform, "currentlevel") : null;
                        if (ct != null) ct.gameObject.SetActive(false);
                    }
                // The total text object is set through its text property by reflection, so any
                // component type exposing that property works, and a missing property leaves it
                // unchanged.
                object total = Traverse.Create(__instance).Field("m_totalSkillText").GetValue<object>();
                if (total != null)
                {
                    var prop = total.GetType().GetProperty("text");
                    if (prop != null) prop.SetValue(total, L.T("skills.dialog_note"), null);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("SkillsDialogNote: " + e.Message); }
        }
    }
    // The class level bonus and gear stats are added on top of the food
    // totals.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class ClassStats
    {
        /// <summary>
        /// Ref totals are raised first by the class level bonus and then by the flat MaxHealth,
        /// MaxStamina and MaxEitr stats, only for the local player.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            RpgData d = Plugin.Data;
            if (d == null || __instance != Player.m_localPlayer || d.Class == RpgClass.None) return;
            float bh, bs, be;
            Plugin.LevelBonus(d.Class, d.Level, out bh, out bs, out be);
            hp += bh; stamina += bs; eitr += be;
            hp += Stats.Get(Eff.MaxHealth);
            stamina += Stats.Get(Eff.MaxStamina);
            eitr += Stats.Get(Eff.MaxEitr);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    internal static class MoveSpeedBonus
    {
        /// <summary>
        /// The speed stat is added to the equipment modifier, so it stacks with the armour
        /// penalties or bonuses already in the result.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            if (Plugin.Data == null || __instance != Player.m_localPlayer) return;
            __result += Stats.Get(Eff.MoveSpeed);
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class DamageModifiers
    {
        /// <summary>
        /// Scales hits dealt by the local player: 1 plus Damage, plus one category bonus chosen by
        /// skill, plus the talent weapon bonus, all then multiplied by the perk multiplier. With
        /// Damage 0.1 and MeleeDamage 0.2 on a sword, no talent bonus and multiplier 1, mul is 1.3.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            Player me = Player.m_localPlayer;
            if (me == null || Plugin.Data == null || Plugin.Data.Class == RpgClass.None || hit == null) return;
            if (hit.GetAttacker() != me) return;
            float mul = 1f + Stats.Get(Eff.Damage);
            switch (hit.m_skill)
            {
                case Skills.SkillType.Swords: case Skills.SkillType.Axes: case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms: case Skills.SkillType.Unarmed: case Skills.SkillType.Spears: case Skills.SkillType.Knives:
                    mul += Stats.Get(Eff.MeleeDamage); break;
                case Skills.SkillType.Bows: case Skills.SkillType.Crossbows:
                    mul += Stats.Get(Eff.RangedDamage); break;
                case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic:
                    mul += Stats.Get(Eff.MagicDamage); break;
            }
            mul += TalentPerks.WeaponBonus(hit.m_skill);
            mul *= TalentPerks.DamageMultiplier(me, __instance, hit);
            // Siphon restores eitr equal to perk value times rank on every blood magic hit, before
            // any damage change.
            if (hit.m_skill == Skills.SkillType.BloodMagic)
            {
                int sr = Talents.PerkRank(TalentPerk.Siphon);
                if (sr > 0) me.AddEitr(Talents.PerkValue(TalentPerk.Siphon) * sr);
            }
            // The target's health fraction is read before this hit lands; execute adds below 30%
            // and opening adds above 80%, each floater tagged with a key built from the target's
            // instance id.
            float frac = __instance.GetHealthPercentage();
            float ex = Stats.Get(Eff.Execute), op = Stats.Get(Eff.Opening);
            // A zero hit point counts as unset, and the target's center is used instead.
            Vector3 hitPos = hit.m_point != Vector3.zero ? hit.m_point : __instance.GetCenterPoint();
            int tid = __instance.GetInstanceID();
            if (frac < 0.30f && ex > 0f) { mul += ex; if (Plugin.ShowCombatText.Value) Floaters.Add(hitPos + Vector3.up * 0.5f, L.T("combat.execute"), Floaters.ExecuteColor, 16, 1f, "ex" + tid, 0.8f); }
            if (frac > 0.80f && op > 0f) { mul += op; if (Plugin.ShowCombatText.Value) Floaters.Add(hitPos + Vector3.up * 0.5f, L.T("combat.opening"), Floaters.OpeningColor, 16, 1f, "op" + tid, 0.8f); }

            // Crit chance equals the stat: 0 never crits, 1 or more always does. The 1.75 factor
            // applies after all bonuses, so 1.3 becomes 2.275.
            bool crit = UnityEngine.Random.value < Stats.Get(Eff.Crit);
            if (crit)
            {
                mul *= 1.75f;
            }

            // The crit text shows the total damage after this scaling.
            if (mul != 1f) hit.m_damage.Modify(mul);
            if (crit)
            {
                if (Plugin.ShowCombatText.Value)
                    Floaters.Add(hitPos + Vector3.up * 0.2f, L.F("combat.crit", Mathf.RoundToInt(hit.GetTotalDamage())), Floaters.CritColor, 22, 1.2f, null, 0f);
            }

            float ls = Stats.Get(Eff.LifeSteal);
            // Heals a share of the scaled damage, capped at a quarter of max health: 200 damage
            // with 0.1 life steal heals 20.
            if (ls > 0f) me.Heal(Mathf.Min(hit.GetTotalDamage() * ls, me.GetMaxHealth() * 0.25f), false);
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class StaminaCostPatch
    {
        /// <summary>
        /// __0 is the stamina cost. The stat cut is capped at 60%, then swimming applies value
        /// times rank as a percent, with at least 10% of the cost kept. Cost 20 with stat 0.8
        /// becomes 8; Swimmer value 10 at rank 2 then gives 6.4.
        /// </summary>
        private static void Prefix(Player __instance, ref float __0)
        {
            if (__instance != Player.m_localPlayer || Plugin.Data == null) return;
            float r = Mathf.Min(0.60f, Stats.Get(Eff.StaminaCost));
            if (r > 0f) __0 *= (1f - r);
            int sw = __instance.IsSwimming() ? Talents.PerkRank(TalentPerk.Swimmer) : 0;
            if (sw > 0) __0 *= Mathf.Max(0.1f, 1f - Talents.PerkValue(TalentPerk.Swimmer) * sw / 100f);
        }
    }

    // Vanilla lowers every skill on death. Skip that when vanilla skill
    // gain is off or the config keeps skills on death.
    [HarmonyPatch(typeof(Skills), "LowerAllSkills")]
    internal static class NoSkillLossOnDeath
    {
        private static bool Prefix()
        {
            // Returning false skips vanilla skill loss whenever either config switch is on.
            return !Plugin.DisableVanillaSkillGain.Value && !Plugin.DeathKeepSkills.Value;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class VictimModifiers
    {
        /// <summary>
        /// Acts only when the damaged character is the local player. The general resist, capped at
        /// 80%, scales all damage; the elemental resist, capped at 75%, then scales the five
        /// elemental types again. Fire 100 with 0.2 and 0.5 becomes 80, then 40.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            Player me = Player.m_localPlayer;
            if (__instance != me || me == null || Plugin.Data == null || Plugin.Data.Class == RpgClass.None || hit == null) return;
            float r = Mathf.Min(0.8f, Stats.Get(Eff.Resist));
            if (r > 0f) hit.m_damage.Modify(1f - r);
            float er = Mathf.Min(0.75f, Stats.Get(Eff.ElementalResist));
            if (er > 0f)
            {
                hit.m_damage.m_fire *= 1f - er; hit.m_damage.m_frost *= 1f - er;
                hit.m_damage.m_lightning *= 1f - er; hit.m_damage.m_poison *= 1f - er; hit.m_damage.m_spirit *= 1f - er;
            }
        }
    }
}
