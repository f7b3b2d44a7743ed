using System;
using System.Collections.Generic;

namespace ValheimReforged
{
    /// <summary>
    /// A class ability. When Active is false it is a passive: Effect is added to Stats
    /// per rank. When Active is true the player casts it (key binding) and Cast decides
    /// the effect.
    /// </summary>
    public class Ability
    {
        public string Id;
        public string Glyph;              // icon drawn on the tree
        public float Power = 1f;          // cast multiplier
        public RpgClass Class;
        public int Col;
        public int Row;
        public string Parent;             // id of required ability; null = root
        public Eff Effect;                // passive effect key
        public float PerRank;
        /// <summary>
        /// Capstones get their cap set in Abilities: in A for actives and in the static constructor
        /// for passives, so setting MaxRank here alone is not enough for row 4.
        /// </summary>
        public int MaxRank = 5;           // tier 5 capstones are limited to 3 ranks
        public int Cost = 1;              // skill points per rank
        public float Cooldown;
        public Func<Player, int, bool> Cast;   // rank -> success; active abilities only
        public Func<int, string> Preview;      // tooltip detail text

        public string Name { get { return L.T("ability." + Id + ".name"); } }
        /// <summary>
        /// Passives show their per-rank amount through Stats.Describe, so a passive with Effect
        /// None shows an empty magnitude; actives use their own localized text.
        /// </summary>
        public string Desc { get { return Active ? L.T("ability." + Id + ".desc") : L.F("ui.per_rank", Stats.Describe(Effect, PerRank)); } }
        /// <summary>
        /// Returns null when no localization key exists, so callers must handle a missing info
        /// line.
        /// </summary>
        public string Info { get { string key = "ability." + Id + ".info"; return L.Has(key) ? L.T(key) : null; } }
        /// <summary>
        /// An ability counts as active purely because Cast is set; assigning Cast to a passive
        /// would drop its Desc and Stats handling.
        /// </summary>
        public bool Active { get { return Cast != null; } }
    }

    /// <summary>
    /// A temporary buff applied by an ability. Mods are added to the read-through Stats
    /// values while active.
    /// </summary>
    public class Buff
    {
        public string Id;
        public string Name;
        /// <summary>
        /// Compared against UnityEngine.Time.time, so it follows game time rather than real time.
        /// </summary>
        public float Expires;              // Time.time when it ends
        public float Duration;             // full length, used by the buff bar
        public Dictionary<Eff, float> Mods = new Dictionary<Eff, float>();
    }

    public static class Buffs
    {
        public static readonly List<Buff> Active = new List<Buff>();

        /// <summary>
        /// Expires is fixed at add time; a later call with the same id replaces the buff and
        /// restarts the full duration rather than extending the old one.
        /// </summary>
        public static void Add(string id, string name, float duration, params KeyValuePair<Eff, float>[] mods)
        {
            // Same id refreshes instead of stacking.
            Active.RemoveAll(b => b.Id == id);
            var buff = new Buff { Id = id, Name = name, Expires = UnityEngine.Time.time + duration, Duration = duration };
            foreach (var m in mods)
            {
                // A repeated effect key within one call keeps only the last value.
                buff.Mods[m.Key] = m.Value;
            }
            Active.Add(buff);
        }

        public static KeyValuePair<Eff, float> M(Eff e, float v) { return new KeyValuePair<Eff, float>(e, v); }

        /// <summary>Sum of the effect across all active buffs. Expired buffs are dropped.</summary>
        public static float Get(Eff e)
        {
            float sum = 0f;
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                // A buff counts as expired on the exact frame Time.time reaches Expires.
                if (Active[i].Expires <= UnityEngine.Time.time)
                {
                    Active.RemoveAt(i);
                    continue;
                }
                float v;
                if (Active[i].Mods.TryGetValue(e, out v))
                {
                    sum += v;
                }
            }
            return sum;
        }

        public static void Clear() { Active.Clear(); }
    }
}
