/*
 * Builds a fixed radial talent graph once, in the static constructor, and answers queries about a
 * player's purchases in it. Thirteen arms radiate from an origin node. Each arm has a ten-node
 * spine ending in a perk-carrying keystone, plus two side rails, and bridge nodes join each arm's
 * right rail to the next arm's left rail. Template strings pass through Fill, AddEntry and AddNode
 * to become TNode effects, and Link records the adjacency. At runtime, point totals, availability
 * and refunds read RpgData.TalentRanks directly, while Bonus and PerkRank read caches that are
 * rebuilt only while Dirty is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValheimReforged
{
    public static class Talents
    {
        public const string OriginId = "origin";
        public static readonly Dictionary<string, TNode> Nodes = new Dictionary<string, TNode>();
        public static readonly List<TNode> All = new List<TNode>();
        public static readonly List<KeyValuePair<TNode, TNode>> Edges = new List<KeyValuePair<TNode, TNode>>();
        public static readonly List<string> Groups = new List<string>();
        public static readonly Dictionary<string, Vector2> ArmLabel = new Dictionary<string, Vector2>();
        public static readonly Dictionary<string, Vector2> ArmKeystone = new Dictionary<string, Vector2>();
        /// <summary>
        /// While this is true, the next Bonus or PerkRank call rebuilds both caches from
        /// Plugin.Data and clears the flag. Rank changes stay invisible until the flag is set
        /// again.
        /// </summary>
        public static bool Dirty = true;

        /// <summary>
        /// Holds, per effect, the sum of node amount times rank, before TalentPower is applied.
        /// </summary>
        private static readonly Dictionary<Eff, float> cache = new Dictionary<Eff, float>();
        /// <summary>
        /// Holds the rank of the owned node carrying each perk.
        /// </summary>
        private static readonly Dictionary<TalentPerk, int> perkRanks = new Dictionary<TalentPerk, int>();

        private static readonly Dictionary<string, Color> groupColors = new Dictionary<string, Color>
        {
            {"Swords", new Color(0.92f, 0.36f, 0.26f)}, {"Knives", new Color(0.8f, 0.26f, 0.5f)},
            {"Axes", new Color(0.95f, 0.55f, 0.2f)}, {"Maces", new Color(0.72f, 0.5f, 0.32f)},
            {"Bows", new Color(0.46f, 0.82f, 0.36f)}, {"Crossbows", new Color(0.3f, 0.72f, 0.55f)},
            {"Elemental Magic", new Color(0.42f, 0.62f, 1f)}, {"Blood Magic", new Color(0.7f, 0.25f, 0.85f)},
            {"Mining", new Color(0.62f, 0.66f, 0.72f)}, {"Woodcutting", new Color(0.55f, 0.72f, 0.28f)},
            {"Farming", new Color(0.85f, 0.8f, 0.25f)}, {"Cooking", new Color(0.9f, 0.45f, 0.35f)},
            {"Fishing", new Color(0.3f, 0.65f, 0.9f)}
        };

        /// <summary>
        /// Gives the per-unit base size of each effect; any effect not listed gets 0.02.
        /// </summary>
        public static float BaseValue(Eff e)
        {
            switch (e)
            {
                case Eff.Damage: return 0.01f;
                case Eff.MaxHealth: case Eff.MaxStamina: return 1f;
                case Eff.MaxEitr: return 5f;
                case Eff.MoveSpeed: return 0.01f;
                case Eff.FishingSkill: return 1f;
                case Eff.HarvestYield: return 0.03f;
                case Eff.LifeSteal: return 0.005f;
                case Eff.AmmoSave: return 0.015f;
                case Eff.HealthRegen: return 0.1f;
                case Eff.StaminaRegen: return 0.08f;
                case Eff.ElementalResist: return 0.01f;
                default: return 0.02f;
            }
        }

        public static string GroupName(string g) => g;
        /// <summary>
        /// Groups without an entry, such as Crossroads and Origin, fall back to a pale gold.
        /// </summary>
        public static Color GroupColor(string g) => groupColors.TryGetValue(g, out Color c) ? c : new Color(0.95f, 0.82f, 0.45f);

        public static string PerkText(TalentPerk p)
        {
            // Uses invariant culture with at most two decimals, so 25 prints as 25 and 1.5 as 1.5
            // regardless of locale.
            Func<float, string> f = v => v.ToString("0.##", CultureInfo.InvariantCulture);
            return L.F("perk." + p, f(PerkValue(p)), f(PerkParam(p)));
        }

        /// <summary>
        /// PerkValue and PerkParam check these overrides first, and a missing key falls back to the
        /// built-in default.
        /// </summary>
        public static readonly Dictionary<TalentPerk, float> PerkOver = new Dictionary<TalentPerk, float>();
        public static readonly Dictionary<TalentPerk, float> PerkParamOver = new Dictionary<TalentPerk, float>();

        /// <summary>
        /// Supplies the second number in a perk's text; perks not listed get 0.
        /// </summary>
        public static float PerkParamDefault(TalentPerk p)
        {
            switch (p)
            {
                case TalentPerk.Rhythm: return 5f;
                case TalentPerk.Execute: return 25f;
                case TalentPerk.Sniper: return 20f;
                case TalentPerk.Opener: return 90f;
                case TalentPerk.Prospector: return 2f;
                case TalentPerk.Woodsman: return 2f;
                case TalentPerk.Echo: return 2f;
                default: return 0f;
            }
        }

        public static float PerkParam(TalentPerk p) => PerkParamOver.TryGetValue(p, out float v) ? v : PerkParamDefault(p);

        public static float PerkValue(TalentPerk p) => PerkOver.TryGetValue(p, out float v) ? v : PerkDefault(p);

        /// <summary>
        /// Supplies the first number in a perk's text. Each of the thirteen keystone perks has an
        /// entry, and anything else gets 0.
        /// </summary>
        private static float PerkDefault(TalentPerk p)
        {
            switch (p)
            {
                case TalentPerk.Rhythm: return 75f;
                case TalentPerk.Assassin: return 40f;
                case TalentPerk.Execute: return 40f;
                case TalentPerk.Stagger: return 50f;
                case TalentPerk.Sniper: return 30f;
                case TalentPerk.Opener: return 25f;
                case TalentPerk.Echo: return 15f;
                case TalentPerk.Siphon: return 2f;
                case TalentPerk.Prospector: return 2f;
                case TalentPerk.Woodsman: return 2f;
                case TalentPerk.Bountiful: return 20f;
                case TalentPerk.Feast: return 10f;
                case TalentPerk.Swimmer: return 35f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Picks the perk for each arm's keystone; an unknown group gets None, which Recompute
        /// skips.
        /// </summary>
        private static TalentPerk PerkForGroup(string g)
        {
            switch (g)
            {
                case "Swords": return TalentPerk.Rhythm;
                case "Knives": return TalentPerk.Assassin;
                case "Axes": return TalentPerk.Execute;
                case "Maces": return TalentPerk.Stagger;
                case "Bows": return TalentPerk.Sniper;
                case "Crossbows": return TalentPerk.Opener;
                case "Elemental Magic": return TalentPerk.Echo;
                case "Blood Magic": return TalentPerk.Siphon;
                case "Mining": return TalentPerk.Prospector;
                case "Woodcutting": return TalentPerk.Woodsman;
                case "Farming": return TalentPerk.Bountiful;
                case "Cooking": return TalentPerk.Feast;
                case "Fishing": return TalentPerk.Swimmer;
                default: return TalentPerk.None;
            }
        }
        #region layout

        /// <summary>
        /// Holds the four effects that templates refer to by the letters P, C, A and B.
        /// </summary>
        private class Arm
        {
            public string Group;
            public Eff P, C, A, B;
        }

        private static Arm MakeArm(string group, Eff p, Eff c, Eff a, Eff b)
        {
            return new Arm { Group = group, P = p, C = c, A = a, B = b };
        }

        /// <summary>
        /// Rings measure distance from the origin in Spacing units. Spine nodes occupy rings 2 to
        /// 11 and rails occupy rings 6 to 10.
        /// </summary>
        public const int FirstSpine = 2, LastSpine = 11, FirstRail = 6;
        private const float Spacing = 120f, RailOffset = 1f;

        /// <summary>
        /// Array order sets each arm's angle and its bridge neighbour: arm g bridges to arm g + 1,
        /// and the last arm wraps around to the first.
        /// </summary>
        private static readonly Arm[] Arms =
        {
            MakeArm("Swords", Eff.SwordDamage, Eff.MeleeDamage, Eff.ArmorBonus, Eff.LifeSteal),
            MakeArm("Knives", Eff.KnifeDamage, Eff.MeleeDamage, Eff.MoveSpeed, Eff.StaminaRegen),
            MakeArm("Axes", Eff.AxeDamage, Eff.MeleeDamage, Eff.MaxHealth, Eff.HealthRegen),
            MakeArm("Maces", Eff.ClubDamage, Eff.MeleeDamage, Eff.ArmorBonus, Eff.ElementalResist),
            MakeArm("Bows", Eff.BowDamage, Eff.RangedDamage, Eff.AmmoSave, Eff.StaminaRegen),
            MakeArm("Crossbows", Eff.CrossbowDamage, Eff.RangedDamage, Eff.AmmoSave, Eff.ArmorBonus),
            MakeArm("Elemental Magic", Eff.ElementalDamage, Eff.MagicDamage, Eff.MaxEitr, Eff.ElementalResist),
            MakeArm("Blood Magic", Eff.BloodDamage, Eff.MagicDamage, Eff.MaxEitr, Eff.LifeSteal),
            MakeArm("Mining", Eff.MiningDamage, Eff.Experience, Eff.MaxStamina, Eff.HealthRegen),
            MakeArm("Woodcutting", Eff.ChoppingDamage, Eff.Experience, Eff.MaxStamina, Eff.StaminaRegen),
            MakeArm("Farming", Eff.HarvestYield, Eff.Experience, Eff.MaxHealth, Eff.HealthRegen),
            MakeArm("Cooking", Eff.FoodDuration, Eff.Experience, Eff.MaxHealth, Eff.StaminaRegen),
            MakeArm("Fishing", Eff.FishingSkill, Eff.Experience, Eff.MoveSpeed, Eff.ElementalResist)
        };

        /// <summary>
        /// Vital effects survive only on minor nodes; Fill and AddNode strip them from notables and
        /// keystones.
        /// </summary>
        private static bool IsVital(Eff e)
        {
            return e == Eff.MaxHealth || e == Eff.MaxStamina ||
                   e == Eff.HealthRegen || e == Eff.StaminaRegen;
        }

        /// <summary>
        /// Has one entry per spine ring from 2 to 11. Each entry is a tier letter and a bar,
        /// followed by letter:factor pairs, where m is minor, n is notable and k is keystone.
        /// </summary>
        private static readonly string[] SpineTemplate =
        {
            "m|P:1", "m|A:1", "n|P:1,C:1", "m|P:1", "m|B:1", "n|P:1,A:1", "m|P:1", "m|B:1", "n|P:2,B:1",
            "k|P:1,C:1,A:1"
        };

        /// <summary>
        /// Rail entries cover rings 6 to 10. Left rails are offset toward deg + 90 and right rails
        /// toward deg - 90.
        /// </summary>
        private static readonly string[] LeftTemplate = {"m|P:1", "m|C:1", "n|P:1,C:1", "m|P:1", "n|P:2"};
        private static readonly string[] RightTemplate = {"m|A:1", "m|B:1", "n|A:1,B:1", "m|A:1", "n|A:1,P:1"};

        /// <summary>
        /// Bridge entries are indexed by arm and are already in name|tier|effects form with an
        /// empty name, so they skip Fill and use effect names directly.
        /// </summary>
        private static readonly string[] BridgesVitals =
            {"|m|MaxHealth:1", "|m|MaxStamina:1", "|m|MaxEitr:1", "|m|MaxHealth:1", "|m|MaxStamina:1", "|m|MaxEitr:1", "|m|MaxHealth:1", "|m|MaxStamina:1", "|m|MaxEitr:1", "|m|MaxHealth:1", "|m|MaxStamina:1", "|m|MaxEitr:1", "|m|MaxHealth:1"};

        private static readonly string[] BridgesRecovery =
            {"|m|HealthRegen:1", "|m|StaminaRegen:1", "|m|MoveSpeed:1", "|m|ElementalResist:1", "|m|ArmorBonus:1", "|m|HealthRegen:1", "|m|StaminaRegen:1", "|m|MoveSpeed:1", "|m|ElementalResist:1", "|m|ArmorBonus:1", "|m|HealthRegen:1", "|m|StaminaRegen:1", "|m|MoveSpeed:1"};

        private static readonly string[] BridgesLow =
            {"|m|Experience:1", "|m|MaxHealth:1", "|m|MaxStamina:1", "|m|ArmorBonus:1", "|m|MoveSpeed:1", "|m|Damage:1", "|m|MaxEitr:1", "|m|Experience:1", "|m|MaxHealth:1", "|m|StaminaRegen:1", "|m|ElementalResist:1", "|m|MoveSpeed:1", "|m|Experience:1"};

        private static readonly string[] BridgesHigh =
            {"|n|Experience:1,MoveSpeed:1", "|n|MaxHealth:1,ArmorBonus:1", "|n|MaxStamina:1,Experience:1", "|n|ArmorBonus:1,ElementalResist:1", "|n|MoveSpeed:1,MaxStamina:1", "|n|Damage:1,MaxHealth:1", "|n|MaxEitr:1,Experience:1", "|n|LifeSteal:1,Damage:1", "|n|HealthRegen:1,MaxHealth:1", "|n|Experience:1,ArmorBonus:1", "|n|MaxHealth:1,Experience:1", "|n|StaminaRegen:1,HealthRegen:1", "|n|Experience:1,MoveSpeed:1"};

        /// <summary>
        /// Turns a template into tier|effects by replacing each letter with the arm's effect, where
        /// any letter other than P, C or A means B. A non-minor result made only of vital effects
        /// becomes the arm's P at factor 1. For example, the Axes right rail entry n|A:1,B:1
        /// becomes n|AxeDamage:1 rather than MaxHealth and HealthRegen.
        /// </summary>
        private static string Fill(Arm arm, string template)
        {
            string[] parts = template.Split('|');
            string[] ents = parts[1].Split(',');
            for (int i = 0; i < ents.Length; i++)
            {
                string[] ea = ents[i].Split(':');
                Eff e;
                switch (ea[0])
                {
                    case "P": e = arm.P; break;
                    case "C": e = arm.C; break;
                    case "A": e = arm.A; break;
                    default: e = arm.B; break;
                }
                ents[i] = e + ":" + ea[1];
            }
            if (parts[0] != "m" && ents.All(x => IsVital((Eff)Enum.Parse(typeof(Eff), x.Split(':')[0]))))
                ents = new[] {arm.P + ":1"};
            return parts[0] + "|" + string.Join(",", ents);
        }

        /// <summary>
        /// Returns the unit vector deg degrees counter-clockwise from +x.
        /// </summary>
        private static Vector2 Dir(float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
        }

        /// <summary>
        /// Parses comma-separated Name:factor pairs with invariant culture; each name must match an
        /// Eff member, or Enum.Parse throws.
        /// </summary>
        private static TNode AddNode(string id, string name, string group, NodeTier tier, Vector2 pos, string effects)
        {
            var n = new TNode {Id = id, Group = group, Tier = tier, Pos = pos};
            if (!string.IsNullOrEmpty(effects))
                foreach (string e in effects.Split(','))
                {
                    string[] kv = e.Split(':');
                    var ef = (Eff)Enum.Parse(typeof(Eff), kv[0]);
                    if (tier != NodeTier.Minor && IsVital(ef))
                        continue; // vital stats only ride on minors
                    n.Effects.Add(new EffectAmount
                    {
                        Effect = ef,
                        Factor = float.Parse(kv[1], CultureInfo.InvariantCulture)
                    });
                }
            // an entry that lost all its rolls stays buyable as a trivial filler
            if (n.Effects.Count == 0 && tier != NodeTier.Minor && !string.IsNullOrEmpty(effects))
                n.Effects.Add(new EffectAmount {Effect = Eff.Experience, Factor = 1f});
            Nodes[id] = n;
            All.Add(n);
            return n;
        }

        /// <summary>
        /// Adds an undirected edge. A repeat in either order finds the existing link and returns,
        /// so Edges holds each pair once.
        /// </summary>
        private static void Link(string a, string b)
        {
            TNode na = Nodes[a], nb = Nodes[b];
            if (na.Links.Contains(nb))
                return;
            na.Links.Add(nb);
            nb.Links.Add(na);
            Edges.Add(new KeyValuePair<TNode, TNode>(na, nb));
        }

        /// <summary>
        /// Any unrecognised letter, including m, yields Minor.
        /// </summary>
        private static NodeTier Tier(char c)
        {
            switch (c)
            {
                case 'n': return NodeTier.Notable;
                case 'k': return NodeTier.Keystone;
                default: return NodeTier.Minor;
            }
        }

        /// <summary>
        /// Reads entry as name|tier|effects, using only the first character of the tier field.
        /// </summary>
        private static void AddEntry(string id, string entry, string group, Vector2 pos)
        {
            string[] f = entry.Split('|');
            AddNode(id, f[0], group, Tier(f[1][0]), pos, f[2]);
        }

        static Talents()
        {
            // Places the origin at (0, 0) with no effects; IsAvailable never offers it for
            // purchase.
            AddNode(OriginId, "Origin", "Origin", NodeTier.Minor, Vector2.zero, null).IsOrigin = true;

            int groupCount = Arms.Length;
            for (int g = 0; g < groupCount; g++)
            {
                Arm arm = Arms[g];
                Groups.Add(arm.Group);
                // Arm 0 points straight up at 90 degrees, and each later arm steps clockwise by
                // 360/13, about 27.7 degrees.
                float deg = 90 - g * 360f / groupCount;
                Vector2 o = Dir(deg), rp = Dir(deg + 90), rn = Dir(deg - 90);
                // Ids follow t{arm}_s{ring} for spine nodes and t{arm}_l{ring} or t{arm}_r{ring}
                // for rail nodes.
                string p = "t" + g + "_";

                for (int i = 0; i < SpineTemplate.Length; i++)
                {
                    int ring = FirstSpine + i;
                    AddEntry(p + "s" + ring, "|" + Fill(arm, SpineTemplate[i]), arm.Group, o * (ring * Spacing));
                    // Chains the spine: ring 2 hangs off the origin and each later ring hangs off
                    // the one before.
                    Link(i == 0 ? OriginId : p + "s" + (ring - 1), p + "s" + ring);
                    // The last template entry, at ring 11, is the keystone; it receives the
                    // group's perk, and its position goes into ArmKeystone.
                    if (i == SpineTemplate.Length - 1)
                    {
                        TNode key = Nodes[p + "s" + ring];
                        key.Perk = PerkForGroup(arm.Group);
                        ArmKeystone[arm.Group] = key.Pos;
                    }
                }
                for (int i = 0; i < LeftTemplate.Length; i++)
                {
                    int ring = FirstRail + i;
                    AddEntry(p + "l" + ring, "|" + Fill(arm, LeftTemplate[i]), arm.Group,
                        (o * ring + rp * RailOffset) * Spacing);
                    AddEntry(p + "r" + ring, "|" + Fill(arm, RightTemplate[i]), arm.Group,
                        (o * ring + rn * RailOffset) * Spacing);
                    // Each rail node links to the spine node on its ring, and rail nodes beyond
                    // ring 6 also link to the previous rail node.
                    Link(p + "s" + ring, p + "l" + ring);
                    Link(p + "s" + ring, p + "r" + ring);
                    if (i > 0)
                    {
                        Link(p + "l" + (ring - 1), p + "l" + ring);
                        Link(p + "r" + (ring - 1), p + "r" + ring);
                    }
                }
                // Puts the label point 12.6 rings out, beyond the ring 11 keystone.
                ArmLabel[arm.Group] = o * 12.6f * Spacing;
            }

            for (int g = 0; g < groupCount; g++)
            {
                int next = (g + 1) % groupCount;
                // Bridges cover rings 7 to 10, so ring 6 rail nodes join no neighbouring arm.
                for (int r = FirstRail + 1; r <= LastSpine - 1; r++)
                {
                    string local = "t" + g + "_r" + r, far = "t" + next + "_l" + r;
                    string id = "j" + r + "_" + g;
                    // Ring 7 uses BridgesVitals, ring 8 BridgesLow, ring 9 BridgesRecovery and
                    // ring 10 BridgesHigh. For example, j10_11 gets StaminaRegen and HealthRegen,
                    // both vital on a notable, so AddNode gives it Experience:1.
                    string entry = r == 9 ? BridgesRecovery[g] : r == 8 ? BridgesLow[g] : r == 7 ? BridgesVitals[g] : BridgesHigh[g];
                    // Places the bridge halfway between arm g's right rail and arm g+1's left rail
                    // on the same ring.
                    AddEntry(id, entry, "Crossroads", (Nodes[local].Pos + Nodes[far].Pos) * 0.5f);
                    Link(local, id);
                    Link(far, id);
                }
            }
        }

        #endregion

        #region logic

        /// <summary>
        /// A node is buyable only if it is unowned and touches the origin or an owned node.
        /// </summary>
        public static bool IsAvailable(TNode node, RpgData d)
        {
            if (node.IsOrigin || d.TalentRank(node.Id) > 0)
                return false;
            foreach (TNode n in node.Links)
                if (n.IsOrigin || d.TalentRank(n.Id) > 0)
                    return true;
            return false;
        }

        public static bool CanRefund(TNode node, RpgData d)
        {
            int rank = d.TalentRank(node.Id);
            if (node.IsOrigin || rank <= 0)
                return false;
            // Dropping one rank of a multi-rank node leaves it owned, so the graph stays
            // connected.
            if (rank > 1)
                return true;
            // At rank 1 the node is removed, and a breadth-first walk from the origin through the
            // other owned nodes must reach every one of them. If the removal strands any node, the
            // refund is refused. Owned ids with no matching node are never reached, so they also
            // block the refund.
            var remaining = new HashSet<string>(d.TalentRanks.Keys);
            remaining.Remove(node.Id);
            var seen = new HashSet<string>();
            var queue = new Queue<TNode>();
            queue.Enqueue(Nodes[OriginId]);
            while (queue.Count > 0)
                foreach (TNode n in queue.Dequeue().Links)
                    if (remaining.Contains(n.Id) && seen.Add(n.Id))
                        queue.Enqueue(n);
            return seen.Count == remaining.Count;
        }

        static readonly string[] bossKeys =
            {"defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"};
        /// <summary>
        /// Caches the last boss count for 2 seconds of real time; the -99 start forces a query on
        /// the first call.
        /// </summary>
        static int bossCache;
        static float bossCacheAt = -99f;

        public static int Bosses()
        {
            if (Time.realtimeSinceStartup - bossCacheAt < 2f) return bossCache;
            bossCacheAt = Time.realtimeSinceStartup;
            int n = 0;
            // Without a ZoneSystem instance the count is 0, and that result is cached like any
            // other.
            if (ZoneSystem.instance != null)
                foreach (string key in bossKeys)
                    if (ZoneSystem.instance.GetGlobalKey(key))
                        n++;
            return bossCache = n;
        }

        public static int Total(RpgData d)
        {
            // For example, level 10 at 1 point per level, with 2 bosses at 3 points each and an
            // empty bank, gives 16.
            return d.Level * Plugin.TalentPointsPerLevel.Value + Bosses() * Plugin.TalentPointsPerBoss.Value +
                   d.TalentBank;
        }

        public static int Spent(RpgData d)
        {
            int s = 0;
            // Ids in TalentRanks with no matching node add nothing.
            foreach (KeyValuePair<string, int> kv in d.TalentRanks)
                if (Nodes.TryGetValue(kv.Key, out TNode n))
                    s += n.Cost * kv.Value;
            return s;
        }

        /// <summary>
        /// This goes negative if Total drops below what is already spent, for instance after the
        /// per-level or per-boss settings are lowered.
        /// </summary>
        public static int Available(RpgData d)
        {
            return Total(d) - Spent(d);
        }

        public static int SpentInGroup(RpgData d, string group)
        {
            int s = 0;
            foreach (KeyValuePair<string, int> kv in d.TalentRanks)
                if (Nodes.TryGetValue(kv.Key, out TNode n) && n.Group == group)
                    s += n.Cost * kv.Value;
            return s;
        }

        private static void Recompute(RpgData d)
        {
            cache.Clear();
            perkRanks.Clear();
            foreach (KeyValuePair<string, int> kv in d.TalentRanks)
                if (Nodes.TryGetValue(kv.Key, out TNode n))
                {
                    foreach (EffectAmount e in n.Effects)
                        cache[e.Effect] = (cache.TryGetValue(e.Effect, out float v) ? v : 0) + n.Amount(e) * kv.Value;
                    if (n.Perk != TalentPerk.None)
                        perkRanks[n.Perk] = kv.Value;
                }
            Dirty = false;
        }

        public static float Bonus(Eff e)
        {
            RpgData d = Plugin.Data;
            if (d == null) return 0f;
            if (Dirty) Recompute(d);
            // TalentPower is applied on read, so changing it needs no rebuild; an effect no owned
            // node provides yields 0.
            return cache.TryGetValue(e, out float v) ? v * Plugin.TalentPower.Value : 0f;
        }

        public static int PerkRank(TalentPerk p)
        {
            RpgData d = Plugin.Data;
            // With no loaded data every perk reads as rank 0, the same as an unowned perk.
            if (d == null) return 0;
            if (Dirty) Recompute(d);
            return perkRanks.TryGetValue(p, out int r) ? r : 0;
        }

        #endregion
    }
}
