/*
 * A named map of talent ids to ranks, with a cost computed from the current talent nodes, and a
 * text code for sharing. ToCode joins id=rank pairs with commas, encodes them as UTF-8 and Base64,
 * and puts a fixed prefix in front. FromCode reverses this, keeping only positive ranks of known
 * nodes, and returns null for input it cannot read or an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimReforged;

/// <summary>
/// A saved talent allocation. Builds are stored per character (in the player's custom data),
/// and shareable as an account-independent code.
/// </summary>
public class TalentBuild
{
    public string Name;
    public readonly Dictionary<string, int> Ranks = new Dictionary<string, int>();

    public int NodeCount => Ranks.Count;
    /// <summary>
    /// Ids no longer in Talents.Nodes add nothing; a node costing 2 at rank 3 adds 6.
    /// </summary>
    public int Cost
    {
        get
        {
            int total = 0;
            foreach (var kv in Ranks)
                if (Talents.Nodes.TryGetValue(kv.Key, out var n))
                    total += n.Cost * kv.Value;
            return total;
        }
    }

    public string ToCode()
    {
        var parts = new List<string>();
        foreach (var kv in Ranks)
            parts.Add(kv.Key + "=" + kv.Value);
        // Pairs follow the dictionary's enumeration order.
        return "VRB1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join(",", parts.ToArray())));
    }

    public static TalentBuild FromCode(string code, string name)
    {
        try
        {
            code = (code ?? "").Trim();
            if (!code.StartsWith("VRB1:"))
                return null;
            // Skips the five-character prefix; Base64 that fails to decode throws and becomes null
            // in the catch.
            string raw = Encoding.UTF8.GetString(Convert.FromBase64String(code.Substring(5)));
            var build = new TalentBuild { Name = name };
            foreach (string item in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = item.Split('=');
                if (p.Length == 2 && int.TryParse(p[1], out int rank) && rank > 0
                    && Talents.Nodes.ContainsKey(p[0]))
                    build.Ranks[p[0]] = rank;
            }
            // A code with no usable entries gives null, so an import never puts an empty build in
            // a slot.
            return build.Ranks.Count > 0 ? build : null;
        }
        catch
        {
            return null;
        }
    }
}
