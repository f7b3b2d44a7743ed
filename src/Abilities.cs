/*
 * Registers every class's passive and active abilities once, in the static constructor, into a
 * flat list and a per-class index, then casts actives from hotbar slots for the local player. Cast
 * looks up the slotted ability, checks rank and cooldown, sets the shared CurrentPower and runs
 * the ability's delegate. The delegates use the helpers to aim, pay eitr or arrows, add buffs,
 * heal, or damage enemies in a radius. Damage and buff strength read CurrentPower, so it must be
 * set before any Cast or Preview delegate runs. Cooldowns are stored as absolute Time.time end
 * points keyed by ability id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Defines every class ability and what it does. Slot abilities are cast from the
    /// hotbar; passives contribute through Stats.
    /// </summary>
    public static class Abilities
    {
        /// <summary>
        /// Filled in registration order by Add; the tree and Stats read it through For and Find.
        /// </summary>
        public static readonly List<Ability> All = new List<Ability>();
        /// <summary>
        /// Per-class view of All, built alongside it in Add so both hold the same abilities in the
        /// same order.
        /// </summary>
        private static readonly Dictionary<RpgClass, List<Ability>> byClass = new Dictionary<RpgClass, List<Ability>>();

        /// <summary>
        /// A class with no registered abilities gets a fresh empty list that is not stored, so
        /// adding to it changes nothing here.
        /// </summary>
        public static List<Ability> For(RpgClass c)
        {
            List<Ability> list;
            return byClass.TryGetValue(c, out list) ? list : new List<Ability>();
        }

        /// <summary>
        /// Linear search returning the first ability with the id, or null when none matches.
        /// </summary>
        public static Ability Find(string id) { return All.FirstOrDefault(a => a.Id == id); }

        // Cooldowns per ability for the local player.
        private static readonly Dictionary<string, float> ready = new Dictionary<string, float>();
        /// <summary>
        /// Length of the most recent cooldown applied per id, after reduction.
        /// </summary>
        private static readonly Dictionary<string, float> total = new Dictionary<string, float>();

        public static float CooldownLeft(string id)
        {
            float t;
            // Stored values are end times, so the remaining time is the end minus now, clamped to
            // 0 once passed; an id never cast also reports 0.
            return ready.TryGetValue(id, out t) ? Mathf.Max(0f, t - Time.time) : 0f;
        }

        public static float CooldownTotal(string id)
        {
            float t;
            // An id never cast reports 1 instead of 0.
            return total.TryGetValue(id, out t) ? t : 1f;
        }

        /// <summary>Power of the ability being cast or previewed; scales its damage.</summary>
        private static float CurrentPower = 1f;

        /// <summary>
        /// Nothing happens for an empty slot, a passive, an unlearned ability or one still cooling
        /// down; only the cooldown case shows a message.
        /// </summary>
        public static void Cast(Player p, RpgData d, int slot)
        {
            string id = d.Slots[slot];
            Ability a = id == null ? null : Find(id);
            if (a == null || !a.Active)
            {
                return;
            }
            int rank = d.Rank(a.Id);
            if (rank <= 0)
            {
                return;
            }
            if (CooldownLeft(a.Id) > 0f)
            {
                p.Message(MessageHud.MessageType.TopLeft, L.F("msg.cooldown", a.Name));
                return;
            }

            // Set before the delegate runs so Scale and FrenzyDamage inside it use this ability's
            // Power.
            CurrentPower = a.Power;
            // A false result means the cast was refused, for example for lack of eitr or arrows,
            // and no cooldown is started.
            if (!a.Cast(p, rank))
            {
                return;
            }

            // The Cooldown stat is capped at half here. Example: an 18 s ability with a 0.1 stat
            // waits 18 × 0.9 = 16.2 s; a stat of 0.7 still leaves 9 s.
            float cd = a.Cooldown * (1f - Mathf.Min(0.5f, Stats.Get(Eff.Cooldown)));
            ready[a.Id] = Time.time + cd;
            total[a.Id] = cd;
        }

        // ---------------- helpers ----------------

        private static float FrenzyTime(int rank)
        {
            // Buff length in seconds: rank 3 gives 9 s.
            return 6f + rank;
        }

        /// <summary>Bonus bow and crossbow damage Frenzy grants, 20% climbing by 6% a rank,
        /// times the cast Power.</summary>
        private static float FrenzyDamage(int rank)
        {
            // Rank 3 at Power 1 gives 0.2 + 0.18 = 0.38, a 38% bonus.
            return (0.2f + 0.06f * rank) * CurrentPower;
        }

        // Ability damage: base plus per-rank amount, scaled by level, ability power,
        // the configured multiplier and the cast Power.
        private static float Scale(int rank, float basis, float perRank)
        {
            // Example: rank 2 with basis 25 and 15 per rank is 55; at level 10 that becomes 55 ×
            // 1.2 = 66, before ability power, the config multiplier and Power. With no data loaded
            // the level factor uses level 1.
            return (basis + perRank * rank) * (1f + 0.02f * (Plugin.Data != null ? Plugin.Data.Level : 1)) * (1f + Stats.Get(Eff.AbilityPower)) * Plugin.AbilityDamage.Value * CurrentPower;
        }

        /// <summary>
        /// Hits every living enemy of the caster whose position lies within radius of center,
        /// measured in 3D, so height differences count.
        /// </summary>
        private static void Burst(Player p, Vector3 center, float radius, HitData.DamageTypes dmg, float push)
        {
            // Iterates over a copy, so changes to the character list while damage is applied do
            // not disturb the loop.
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c == p || c.IsDead() || !BaseAI.IsEnemy(p, c))
                {
                    continue;
                }
                if (Vector3.Distance(c.transform.position, center) > radius)
                {
                    continue;
                }
                Strike(p, c, center, dmg, push);
            }
        }

        /// <summary>
        /// Push direction runs from the burst center to the target, so knockback points away from
        /// the blast.
        /// </summary>
        private static void Strike(Player p, Character c, Vector3 from, HitData.DamageTypes dmg, float push)
        {
            var hit = new HitData
            {
                m_damage = dmg,
                m_attacker = p.GetZDOID(),
                m_point = c.GetCenterPoint(),
                m_dir = (c.transform.position - from).normalized,
                m_pushForce = push
            };
            c.Damage(hit);
        }

        private static Vector3 AimPoint(Player p, float max)
        {
            // Without a game camera the ray starts from the player's own transform.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            // The ray stops at the first collider within max; a miss aims at the point max units
            // straight ahead.
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, max))
            {
                return hit.point;
            }
            return cam.position + cam.forward * max;
        }

        private static ItemDrop.ItemData FindArrows(Player p, int count)
        {
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
            {
                // Only a single stack holding at least count arrows qualifies; smaller stacks are
                // not combined.
                if (i.m_shared.m_ammoType == "$ammo_arrows" && i.m_stack >= count)
                {
                    return i;
                }
            }
            return null;
        }

        /// <summary>Spends eitr for a cast, or tells the player there is not enough.</summary>
        private static bool SpendEitr(Player p, float cost)
        {
            // Checked before spending, so a player who is short loses nothing.
            if (!p.HaveEitr(cost))
            {
                p.Message(MessageHud.MessageType.Center, L.T("msg.no_eitr"));
                return false;
            }
            p.UseEitr(cost);
            return true;
        }

        /// <summary>
        /// Returns the pierce damage of the arrows taken, or -1 when no stack is big enough, in
        /// which case nothing is removed.
        /// </summary>
        private static float TakeArrows(Player p, int cost)
        {
            ItemDrop.ItemData ammo = FindArrows(p, cost);
            if (ammo == null)
            {
                p.Message(MessageHud.MessageType.Center, L.F("msg.need_arrows", cost));
                return -1f;
            }
            float pierce = ammo.GetDamage().m_pierce;
            p.GetInventory().RemoveItem(ammo, cost);
            return pierce;
        }

        // ---------------- registration ----------------

        private static Ability P(RpgClass cls, string id, int col, int row, string parent, Eff e, float per, string glyph)
        {
            // Passives carry an Effect and PerRank but no Cast delegate, which is what makes
            // Active false.
            var a = new Ability { Id = id, Class = cls, Col = col, Row = row, Parent = parent, Effect = e, PerRank = per, Glyph = glyph };
            Add(a);
            return a;
        }

        private static Ability A(RpgClass cls, string id, int col, int row, string parent, float cd, string glyph, Func<Player, int, bool> cast)
        {
            var a = new Ability { Id = id, Class = cls, Col = col, Row = row, Parent = parent, Cooldown = cd, Glyph = glyph, Cast = cast };
            // Row 4 (tier 5) is a capstone, limited to 3 ranks.
            if (row == 4)
            {
                a.MaxRank = 3;
            }
            Add(a);
            return a;
        }

        private static void Tip(string id, Func<int, string> preview)
        {
            // Find(id) must already return the ability, so Tip is only called after registration.
            // The wrapper swaps CurrentPower in and restores it in finally, so showing a tooltip
            // leaves the last cast's Power unchanged even if preview throws.
            Find(id).Preview = r =>
            {
                // Preview with the ability's own Power, not whatever was cast last.
                float saved = CurrentPower;
                CurrentPower = Find(id).Power;
                try { return preview(r); }
                finally { CurrentPower = saved; }
            };
        }

        private static void Add(Ability a)
        {
            // A repeated id would be added again, and Find would then return the first copy.
            All.Add(a);
            List<Ability> list;
            if (!byClass.TryGetValue(a.Class, out list))
            {
                byClass[a.Class] = list = new List<Ability>();
            }
            list.Add(a);
        }

        /// <summary>
        /// Col is the tree column, Row the tier, and Parent the ability above it in the same
        /// column; each column's root has no parent. Each class has three columns of four
        /// abilities, rows 1 to 4, and two actives, both on row 2.
        /// </summary>
        static Abilities()
        {
            RpgClass W = RpgClass.Warrior, Ar = RpgClass.Archer, M = RpgClass.Mage, R = RpgClass.Rogue;

            // ------------------ Warrior ------------------
            P(W, "w_str1", 0, 1, null, Eff.Damage, 0.02f, "sword");
            // Centered on the caster: radius 6 blunt damage with a strong push.
            A(W, "w_shock", 0, 2, "w_str1", 18f, "w_shock", (p, r) =>
            {
                Vfx.Cast("w_shock", p.transform.position, p.transform.position);
                Burst(p, p.transform.position, 6f, new HitData.DamageTypes { m_blunt = Scale(r, 25f, 15f) }, 40f);
                return true;
            });
            P(W, "w_crit", 0, 3, "w_shock", Eff.Crit, 0.02f, "crit");
            P(W, "w_rage", 0, 4, "w_crit", Eff.MeleeDamage, 0.06f, "sword");

            P(W, "w_iron", 1, 1, null, Eff.MaxHealth, 10f, "heart");
            A(W, "w_wind", 1, 2, "w_iron", 45f, "w_wind", (p, r) =>
            {
                Vfx.Cast("w_wind", p.transform.position, p.transform.position);
                // Heals 15% of max health plus 5% a rank, so rank 3 restores 30%, and refills
                // stamina completely.
                p.Heal(p.GetMaxHealth() * (0.15f + 0.05f * r), true);
                p.AddStamina(p.GetMaxStamina());
                return true;
            });
            P(W, "w_regen", 1, 3, "w_wind", Eff.HealthRegen, 0.25f, "w_wind");
            P(W, "w_wall", 1, 4, "w_regen", Eff.Resist, 0.05f, "w_iron");

            P(W, "w_stam", 2, 1, null, Eff.MaxStamina, 6f, "a_endur");
            P(W, "w_cry", 2, 2, "w_stam", Eff.StaminaCost, 0.03f, "r_reflex");
            P(W, "w_drain", 2, 3, "w_cry", Eff.LifeSteal, 0.015f, "m_well");
            P(W, "w_quake", 2, 4, "w_drain", Eff.Execute, 0.15f, "w_shock");

            // ------------------ Archer ------------------
            P(Ar, "a_sharp", 0, 1, null, Eff.Damage, 0.02f, "sword");
            A(Ar, "a_rain", 0, 2, "a_sharp", 22f, "a_rain", (p, r) =>
            {
                // Arrows are paid first; without a stack of five the cast fails before aiming.
                float pierce = TakeArrows(p, 5);
                if (pierce < 0f)
                {
                    return false;
                }
                Vector3 spot = AimPoint(p, 40f);
                Vfx.Cast("a_rain", p.transform.position, spot);
                // The consumed arrows' pierce adds twice its value on top of the scaled damage.
                Burst(p, spot, 7f, new HitData.DamageTypes { m_pierce = Scale(r, 30f, 15f) + pierce * 2f }, 10f);
                return true;
            });
            P(Ar, "a_crit", 0, 3, "a_rain", Eff.Crit, 0.02f, "crit");
            P(Ar, "a_volley", 0, 4, "a_crit", Eff.RangedDamage, 0.06f, "a_rain");

            P(Ar, "a_endur", 1, 1, null, Eff.MaxStamina, 4f, "a_endur");
            A(Ar, "a_leap", 1, 2, "a_endur", 25f, "a_leap", (p, r) =>
            {
                Vfx.Cast("a_leap", p.transform.position, p.transform.position);
                float k = FrenzyDamage(r);
                // Recasting replaces the running buff, since Buffs.Add drops an existing buff with
                // the same id.
                Buffs.Add("a_leap", L.T("ability.a_leap.name"), FrenzyTime(r), Buffs.M(Eff.BowDamage, k), Buffs.M(Eff.CrossbowDamage, k), Buffs.M(Eff.FreeAmmo, 1f));
                return true;
            });
            P(Ar, "a_swift", 1, 3, "a_leap", Eff.MoveSpeed, 0.02f, "r_reflex");
            P(Ar, "a_focus", 1, 4, "a_swift", Eff.Opening, 0.15f, "crit");

            P(Ar, "a_vigor", 2, 1, null, Eff.MaxHealth, 6f, "heart");
            P(Ar, "a_herbs", 2, 2, "a_vigor", Eff.KillHeal, 0.01f, "w_wind");
            P(Ar, "a_second", 2, 3, "a_herbs", Eff.StaminaRegen, 0.4f, "a_endur");
            P(Ar, "a_frost", 2, 4, "a_second", Eff.Execute, 0.15f, "snow");

            // ------------------ Mage ------------------
            P(M, "m_power", 0, 1, null, Eff.AbilityPower, 0.03f, "m_blast");
            A(M, "m_blast", 0, 2, "m_power", 14f, "m_blast", (p, r) =>
            {
                // Costs 25 eitr, checked before aiming; failure returns false so no cooldown
                // starts.
                if (!SpendEitr(p, 25f))
                {
                    return false;
                }
                Vector3 target = AimPoint(p, 35f);
                Vfx.Cast("m_blast", p.transform.position, target);
                Burst(p, target, 5f, new HitData.DamageTypes { m_lightning = Scale(r, 35f, 20f) }, 20f);
                return true;
            });
            P(M, "m_crit", 0, 3, "m_blast", Eff.Crit, 0.02f, "crit");
            P(M, "m_storm", 0, 4, "m_crit", Eff.MagicDamage, 0.06f, "m_blast");

            P(M, "m_arcana", 1, 1, null, Eff.MaxEitr, 8f, "m_arcana");
            A(M, "m_well", 1, 2, "m_arcana", 40f, "m_well", (p, r) =>
            {
                Vfx.Cast("m_well", p.transform.position, p.transform.position);
                // Restores 30% of max eitr plus 10% a rank: rank 2 gives 50%.
                p.AddEitr(p.GetMaxEitr() * (0.3f + 0.1f * r));
                return true;
            });
            P(M, "m_flow", 1, 3, "m_well", Eff.EitrRegen, 0.4f, "m_well");
            P(M, "m_shield", 1, 4, "m_flow", Eff.Resist, 0.05f, "w_iron");

            P(M, "m_vit", 2, 1, null, Eff.MaxHealth, 5f, "heart");
            P(M, "m_frost", 2, 2, "m_vit", Eff.KillHeal, 0.01f, "snow");
            P(M, "m_cool", 2, 3, "m_frost", Eff.Cooldown, 0.03f, "clock");
            P(M, "m_meteor", 2, 4, "m_cool", Eff.AbilityPower, 0.08f, "fire");

            // ------------------ Rogue ------------------
            P(R, "r_blade", 0, 1, null, Eff.Damage, 0.02f, "sword");
            A(R, "r_step", 0, 2, "r_blade", 20f, "r_reflex", (p, r) =>
            {
                Vfx.Cast("r_step", p.transform.position, p.transform.position);
                // Rank 2 lasts 7 s and adds 0.3 move speed, which Stats caps together with other
                // sources at 0.6.
                Buffs.Add("r_step", "Disparada", 5f + r, Buffs.M(Eff.MoveSpeed, 0.2f + 0.05f * r));
                return true;
            });
            P(R, "r_crit", 0, 3, "r_step", Eff.Crit, 0.03f, "crit");
            P(R, "r_execute", 0, 4, "r_crit", Eff.Execute, 0.15f, "crit");

            P(R, "r_reflex", 1, 1, null, Eff.MoveSpeed, 0.02f, "r_reflex");
            P(R, "r_smoke", 1, 2, "r_reflex", Eff.Resist, 0.03f, "r_venom");
            P(R, "r_agile", 1, 3, "r_smoke", Eff.StaminaRegen, 0.4f, "a_endur");
            P(R, "r_shadow", 1, 4, "r_agile", Eff.Opening, 0.15f, "r_step");

            P(R, "r_vit", 2, 1, null, Eff.MaxHealth, 4f, "heart");
            A(R, "r_venom", 2, 2, "r_vit", 20f, "r_venom", (p, r) =>
            {
                Vfx.Cast("r_venom", p.transform.position, p.transform.position);
                // Both damage types scale separately; rank 1 at level 1 with every multiplier at 1
                // gives 90 × 1.02 ≈ 91.8 poison and 23 × 1.02 ≈ 23.5 pierce.
                Burst(p, p.transform.position, 5f, new HitData.DamageTypes { m_poison = Scale(r, 60f, 30f), m_pierce = Scale(r, 15f, 8f) }, 0f);
                return true;
            });
            P(R, "r_leech", 2, 3, "r_venom", Eff.LifeSteal, 0.01f, "m_well");
            P(R, "r_plague", 2, 4, "r_leech", Eff.AbilityPower, 0.08f, "r_venom");

            // The preview numbers repeat each cast's formula and must be changed together with it.
            Tip("w_shock", r => L.F("ability.w_shock.preview", Scale(r, 25f, 15f).ToString("0")));
            Tip("w_wind", r => L.F("ability.w_wind.preview", ((0.15f + 0.05f * r) * 100f).ToString("0")));
            Tip("a_rain", r => L.F("ability.a_rain.preview", Scale(r, 30f, 15f).ToString("0")));
            // Rank 3 shows 9 seconds and 38 percent.
            Tip("a_leap", r => L.F("ability.a_leap.preview", FrenzyTime(r).ToString("0"), Mathf.RoundToInt(FrenzyDamage(r) * 100f)));
            Tip("m_blast", r => L.F("ability.m_blast.preview", Scale(r, 35f, 20f).ToString("0")));
            Tip("m_well", r => L.F("ability.m_well.preview", ((0.3f + 0.1f * r) * 100f).ToString("0")));
            Tip("r_step", r => L.F("ability.r_step.preview", ((0.2f + 0.05f * r) * 100f).ToString("0"), 5 + r));
            Tip("r_venom", r => L.F("ability.r_venom.preview", Scale(r, 60f, 30f).ToString("0"), Scale(r, 15f, 8f).ToString("0")));

            // P does not set MaxRank, so row 4 passives are capped here; actives on row 4 already
            // got it in A.
            foreach (Ability a in All)
            {
                // Row 4 (tier 5) is a capstone, limited to 3 ranks.
                if (!a.Active && a.Row == 4)
                {
                    a.MaxRank = 3;
                }
            }
        }
    }
}
