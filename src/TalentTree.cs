/*
 * Holds the data for talent tree nodes: each node has a position, tier, links to other nodes and a
 * list of effect amounts. Cost and maximum rank follow from the tier unless an override of zero or
 * more is set, and each effect's amount is either a fixed raw value or a factor scaled by a base
 * value and the tier.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimReforged
{
    public class EffectAmount
    {
        public Eff Effect;
        public float Factor;
        public float Raw = float.NaN;
        public bool Custom;
        public string Key;
    }

    public class TNode
    {
        public string Id, Group;
        public NodeTier Tier;
        public Vector2 Pos;
        public bool IsOrigin;
        public TalentPerk Perk;
        public string Name { get { return L.T("talent." + Id); } }
        /// <summary>Skill points needed to take this node (0 for the origin).</summary>
        public int Cost { get { return IsOrigin ? 0 : CostOverride >= 0 ? CostOverride : Tier == NodeTier.Keystone ? 3 : Tier == NodeTier.Notable ? 2 : 1; } }
        /// <summary>
        /// Keystones allow three ranks and all other tiers one, unless MaxRankOverride is zero or
        /// more.
        /// </summary>
        public int MaxRank { get { return IsOrigin ? 1 : MaxRankOverride >= 0 ? MaxRankOverride : Tier == NodeTier.Keystone ? 3 : 1; } }
        public float TierMultiplier { get { return Tier == NodeTier.Keystone ? 3f : (Tier == NodeTier.Notable ? 2f : 1f); } }
        /// <summary>
        /// A Raw value other than NaN is returned as is. Otherwise, Factor 0.5 with base 10 on a
        /// Notable node gives 0.5 × 10 × 2 = 10; positive results for max health, stamina, eitr or
        /// fishing are raised to at least 1.
        /// </summary>
        public float Amount(EffectAmount e)
        {
            if (!float.IsNaN(e.Raw)) return e.Raw;
            float amount = e.Factor * Talents.BaseValue(e.Effect) * TierMultiplier;
            return (e.Effect == Eff.MaxHealth || e.Effect == Eff.MaxStamina || e.Effect == Eff.MaxEitr || e.Effect == Eff.FishingSkill) && amount > 0 ? Mathf.Max(1f, amount) : amount;
        }
        public readonly List<EffectAmount> Effects = new List<EffectAmount>();
        public readonly List<TNode> Links = new List<TNode>();
        public int CostOverride = -1;
        public int MaxRankOverride = -1;
    }
}
