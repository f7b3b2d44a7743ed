using System.Collections.Generic;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Central read-through accessor. Every call site that needs an effect goes through
    /// here instead of hardcoding a number, so letting points/passives contribute later
    /// is a change in one place, not across all patches.
    /// </summary>
    public static class Stats
    {
        // Upper limits so stacked bonuses can't become runaway god modes.
        private static readonly Dictionary<Eff, float> Caps = new Dictionary<Eff, float>
        {
            { Eff.MoveSpeed, 0.6f }, { Eff.Crit, 0.75f }, { Eff.LifeSteal, 0.3f },
            { Eff.Cooldown, 0.5f }, { Eff.StaminaCost, 0.6f }, { Eff.Resist, 0.8f },
            { Eff.ElementalResist, 0.75f }, { Eff.AmmoSave, 0.75f }
        };

        /// <summary>Total from class abilities (rank-scaled) + talents + active buffs.</summary>
        public static float Get(Eff e)
        {
            var d = Plugin.Data;
            // With no data or no class, buffs and talents count for nothing either, not just the
            // tree.
            if (d == null || d.Class == RpgClass.None)
            {
                return 0f;
            }

            float v = Buffs.Get(e) + Talents.Bonus(e);
            foreach (var a in Abilities.For(d.Class))
            {
                if (a.Effect == e)
                {
                    v += a.PerRank * d.Rank(a.Id);
                }
            }
            float cap;
            return Caps.TryGetValue(e, out cap) ? Mathf.Min(v, cap) : v;
        }

        /// <summary>Passive tree plus talents, ignoring buffs.</summary>
        public static float GetPassive(Eff e)
        {
            return GetTree(e) + Talents.Bonus(e);
        }

        /// <summary>Tree passives only, no buffs and no talents.</summary>
        public static float GetTree(Eff e)
        {
            var d = Plugin.Data;
            if (d == null || d.Class == RpgClass.None)
            {
                return 0f;
            }
            float v = 0f;
            foreach (var a in Abilities.For(d.Class))
            {
                if (a.Effect == e)
                {
                    v += a.PerRank * d.Rank(a.Id);
                }
            }
            return v;
        }

        /// <summary>Human readable magnitude for the given effect.</summary>
        public static string Describe(Eff e, float amount)
        {
            if (e == Eff.None)
            {
                return "";
            }

            string n;
            switch (e)
            {
                case Eff.MaxHealth:
                case Eff.MaxStamina:
                case Eff.MaxEitr:
                case Eff.FishingSkill:
                    n = amount.ToString("0.#");
                    break;
                case Eff.HealthRegen:
                case Eff.StaminaRegen:
                case Eff.EitrRegen:
                    n = amount.ToString("0.0");
                    break;
                default:
                    n = (amount * 100f).ToString("0.#");
                    break;
            }
            return L.F("eff." + e.ToString(), n);
        }
    }
}
