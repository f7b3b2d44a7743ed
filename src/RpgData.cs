/*
 * Holds the local player's RPG state: level, XP, class, ability ranks, a two-slot ability bar,
 * talent ranks and builds, quests, optional offers and transcendence count. The state is stored as
 * several delimited strings in Player.m_customData. Mutating methods check their rules, change
 * fields, set Talents.Dirty when talent ranks change, and call Save. Save rewrites every key from
 * the current state and does nothing without a local player. Load parses each key on its own and
 * skips bad entries, except the main record, which falls back to defaults on any parse error. It
 * then clears bar slots that no longer hold a learned active ability and re-equips learned
 * actives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimReforged;

/// <summary>
/// RPG state for one player, persisted in the player's custom data so it
/// follows the character.
/// </summary>
public class RpgData
{
    /// <summary>
    /// Main record: level, XP, class number, ability points, ability ranks, bar slots and
    /// transcendences, joined with semicolons in that order.
    /// </summary>
    private const string Key = "VR_Data";

    /// <summary>
    /// XP within the current level: AddXp subtracts the cost of each level gained, and XP is held
    /// at 0 at the level cap.
    /// </summary>
    public long Xp;
    public int Level = 1;
    public RpgClass Class = RpgClass.None;
    /// <summary>
    /// Unspent ability points, which Spend uses and Refund and Respec return.
    /// </summary>
    public int Points;
    /// <summary>
    /// Transcendence count; each one adds to TalentBank.
    /// </summary>
    public int Trans;
    public readonly Dictionary<string, int> Ranks = new Dictionary<string, int>();
    /// <summary>
    /// Number of stored talent builds; Load ignores any saved segments past this count.
    /// </summary>
    public const int BuildSlots = 6;
    public readonly Dictionary<string, int> TalentRanks = new Dictionary<string, int>();
    public readonly HashSet<string> QuestsDone = new HashSet<string>();
    public readonly List<OptOffer> OptOffers = new List<OptOffer>();
    public readonly List<OptActive> OptActive = new List<OptActive>();
    public int OptLastOfferDay = -1;
    /// <summary>
    /// Counters per quest id, stored as an int array.
    /// </summary>
    public readonly Dictionary<string, int[]> QuestProgress = new Dictionary<string, int[]>();
    public readonly TalentBuild[] Builds = new TalentBuild[BuildSlots];
    /// <summary>
    /// The ability bar: each entry is an ability id or null.
    /// </summary>
    public readonly string[] Slots = new string[2];

    /// <summary>
    /// With 3 transcendences and 5 talent points per transcendence, the bank is 15.
    /// </summary>
    public int TalentBank => Trans * Plugin.TalentPointsPerTranscend.Value;

    /// <summary>
    /// Base times level to the exponent, truncated; base 100, exponent 1.5 and level 4 give 800.
    /// </summary>
    public static long XpForNext(int level) =>
        (long)(Plugin.XpBase.Value * Math.Pow(level, Plugin.XpExponent.Value));

    // ------------------------------------------------------------------ talents

    public int TalentRank(string id) => TalentRanks.TryGetValue(id, out int r) ? r : 0;

    /// <summary>
    /// Adds one rank and returns null on success, or returns a localized reason. The origin node
    /// returns null and changes nothing. A node's first rank needs Talents.IsAvailable, and every
    /// rank needs enough available points.
    /// </summary>
    public string BuyTalent(TNode n)
    {
        if (n.IsOrigin)
            return null;
        if (TalentRank(n.Id) >= n.MaxRank)
            return L.T("ui.rank_max");
        if (TalentRank(n.Id) == 0 && !Talents.IsAvailable(n, this))
            return L.T("msg.talent_neighbor");
        if (Talents.Available(this) < n.Cost)
            return L.F("msg.talent_points_needed", n.Cost);
        TalentRanks[n.Id] = TalentRank(n.Id) + 1;
        Talents.Dirty = true;
        Save();
        return null;
    }

    /// <summary>
    /// Removes one rank, only when Talents.CanRefund allows it; a node's last rank removes its
    /// entry, so no zero ranks are stored.
    /// </summary>
    public string RefundTalent(TNode n)
    {
        if (TalentRank(n.Id) == 0)
            return L.T("msg.nothing_refund");
        if (!Talents.CanRefund(n, this))
            return L.T("msg.would_disconnect");
        int r = TalentRank(n.Id);
        if (r == 1)
            TalentRanks.Remove(n.Id);
        else
            TalentRanks[n.Id] = r - 1;
        Talents.Dirty = true;
        Save();
        return null;
    }

    /// <summary>
    /// Copies the current talent ranks into the slot under a cleaned name, replacing whatever the
    /// slot held.
    /// </summary>
    public void SaveBuild(int slot, string name)
    {
        var build = new TalentBuild { Name = CleanName(name, slot) };
        foreach (var kv in TalentRanks)
            build.Ranks[kv.Key] = kv.Value;
        Builds[slot] = build;
        Save();
    }

    public void DeleteBuild(int slot)
    {
        Builds[slot] = null;
        Save();
    }

    /// <summary>
    /// An imported build keeps the slot's current name, cleaned, or the default name; a code
    /// FromCode rejects leaves the slot unchanged.
    /// </summary>
    public bool ImportBuild(int slot, string code)
    {
        var b = TalentBuild.FromCode(code,
            CleanName(Builds[slot]?.Name, slot));
        if (b == null)
            return false;
        Builds[slot] = b;
        Save();
        return true;
    }

    /// <summary>
    /// Strips the characters Save uses as separators, and control characters. The name is then
    /// trimmed and cut to 18 characters; an empty result becomes the default name numbered slot +
    /// 1.
    /// </summary>
    private static string CleanName(string name, int slot)
    {
        var sb = new StringBuilder();
        string n = name ?? "";
        for (int i = 0; i < n.Length; i++)
        {
            char c = n[i];
            if (c != '~' && c != '|' && c != ',' && c != ';' && c != '=' && !char.IsControl(c))
                sb.Append(c);
        }
        string clean = sb.ToString().Trim();
        if (clean.Length > 18)
            clean = clean.Substring(0, 18);
        return clean.Length > 0 ? clean : L.F("ui.build_default", slot + 1);
    }

    /// <summary>Refunds everything and applies a build, best effort: nodes that cannot be
    /// afforded or reached yet are skipped.</summary>
    public string LoadBuild(int slot)
    {
        TalentBuild b = Builds[slot];
        if (b == null)
            return L.T("msg.build_empty");
        // Breadth-first depth from the origin for a roughly connected order.
        var depth = new Dictionary<string, int> { { Talents.OriginId, 0 } };
        var q = new Queue<TNode>();
        q.Enqueue(Talents.Nodes[Talents.OriginId]);
        while (q.Count > 0)
        {
            TNode n = q.Dequeue();
            foreach (TNode nb in n.Links)
                if (!depth.ContainsKey(nb.Id))
                {
                    depth[nb.Id] = depth[n.Id] + 1;
                    q.Enqueue(nb);
                }
        }
        // All talent ranks are cleared before the build is applied, so the current allocation is
        // given up even when the build only partly fits.
        TalentRanks.Clear();
        Talents.Dirty = true;
        // Ids that are no longer talent nodes are dropped; nodes the search did not reach sort
        // last.
        var wanted = b.Ranks.Where(kv => Talents.Nodes.ContainsKey(kv.Key))
            .OrderBy(kv => depth.TryGetValue(kv.Key, out int d) ? d : int.MaxValue).ToList();
        // The goal caps each wanted rank at the node's MaxRank, and it counts ranks, not points.
        int target = wanted.Sum(kv => Math.Min(kv.Value, Talents.Nodes[kv.Key].MaxRank));
        bool progress = true;
        // Each pass adds at most one rank per node. Passes repeat until one adds nothing, so a
        // node that only becomes reachable or affordable after others are bought is still picked
        // up.
        while (progress)
        {
            progress = false;
            foreach (var kv in wanted)
            {
                TNode n = Talents.Nodes[kv.Key];
                int cur = TalentRank(n.Id);
                if (cur >= Math.Min(kv.Value, n.MaxRank))
                    continue;
                if (cur == 0 && !Talents.IsAvailable(n, this))
                    continue;
                if (Talents.Available(this) < n.Cost)
                    continue;
                TalentRanks[n.Id] = cur + 1;
                Talents.Dirty = true;
                progress = true;
            }
        }
        Save();
        // Ranks gained are compared with the capped goal; any shortfall gives the partial message
        // with both counts.
        int gotten = TalentRanks.Values.Sum();
        if (gotten < target)
            return L.F("msg.build_partial", gotten, target);
        return L.T("msg.build_loaded");
    }

    public void RespecTalents()
    {
        TalentRanks.Clear();
        Talents.Dirty = true;
        Save();
    }

    public int Rank(string id) => Ranks.TryGetValue(id, out int r) ? r : 0;

    /// <summary>
    /// Does nothing with no class or a non-positive amount. At level 1 needing 100, with 283 for
    /// level 2, gaining 250 reaches level 2 with 150 XP kept.
    /// </summary>
    public void AddXp(long amount)
    {
        if (Class == RpgClass.None || amount <= 0)
            return;
        Xp += amount;
        int before = Level;
        int pointsBefore = Points;
        // Several levels can be gained from one call, each adding PointsPerLevel, until XP runs
        // short or the cap is reached.
        while (Level < Plugin.MaxLevel.Value && Xp >= XpForNext(Level))
        {
            Xp -= XpForNext(Level);
            Level++;
            Points += Plugin.PointsPerLevel.Value;
        }
        if (Level > before && Player.m_localPlayer != null)
        {
            // The talent points in the message are the levels gained times TalentPointsPerLevel;
            // nothing here stores them.
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                L.F("msg.level_up", Level, Points - pointsBefore,
                    (Level - before) * Plugin.TalentPointsPerLevel.Value));
            Vfx.LevelUp(Player.m_localPlayer.transform.position);
        }
        if (Level >= Plugin.MaxLevel.Value)
            Xp = 0;
        Save();
    }

    /// <summary>
    /// Needs a class, the level cap, and fewer transcendences than the configured maximum.
    /// </summary>
    public bool CanTranscend =>
        Class != RpgClass.None && Level >= Plugin.MaxLevel.Value
        && Trans < Plugin.TranscendMax.Value;

    /// <summary>Soft prestige: restart the level and keep an increasing talent allowance.</summary>
    public void Transcend()
    {
        if (!CanTranscend)
        {
            Plugin.Log.LogInfo("Transcend refused: class=" + Class + " level=" + Level + "/"
                + Plugin.MaxLevel.Value + " transcendences=" + Trans + "/" + Plugin.TranscendMax.Value);
            return;
        }
        // Level, XP, ability points, ability ranks, talent ranks, bar slots and buffs are reset;
        // class, quests, offers and builds are kept.
        Trans++;
        Level = 1;
        Xp = 0;
        Points = 0;
        Ranks.Clear();
        TalentRanks.Clear();
        for (int i = 0; i < Slots.Length; i++)
            Slots[i] = null;
        Buffs.Clear();
        Talents.Dirty = true;
        Save();
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            p.Message(MessageHud.MessageType.Center,
                L.F("msg.transcended", Trans, Plugin.TalentPointsPerTranscend.Value));
            Vfx.LevelUp(p.transform.position);
        }
    }

    /// <summary>
    /// A class can only be set while none is chosen; Respec is what sets it back to None.
    /// </summary>
    public void ChooseClass(RpgClass c)
    {
        if (Class != RpgClass.None)
            return; // permanent
        Class = c;
        Save();
    }

    /// <summary>
    /// An ability with a parent needs at least one rank in that parent.
    /// </summary>
    public bool Available(Ability a) => a.Parent == null || Rank(a.Parent) > 0;

    /// <summary>
    /// Buys one rank when points, the rank cap and the parent allow it; a new active ability goes
    /// into the first free bar slot.
    /// </summary>
    public bool Spend(Ability a)
    {
        if (Points < a.Cost || Rank(a.Id) >= a.MaxRank || !Available(a))
            return false;
        Points -= a.Cost;
        Ranks[a.Id] = Rank(a.Id) + 1;
        if (a.Active)
            AutoEquip(a.Id);
        Save();
        return true;
    }

    public void SpendAll(Ability a)
    {
        // Buys ranks until Spend refuses, whether from points, the rank cap or availability.
        while (Spend(a)) { }
    }

    /// <returns>null on success, or a reason string.</returns>
    public string Refund(Ability a)
    {
        // The child check applies only when the last rank is refunded, since the parent then drops
        // to rank 0.
        int r = Rank(a.Id);
        if (r <= 0)
            return L.T("msg.nothing_refund");
        if (r == 1)
        {
            // Children must be refunded first so the tree stays consistent.
            foreach (Ability child in Abilities.For(Class))
                if (child.Parent == a.Id && Rank(child.Id) > 0)
                    return L.F("msg.refund_first", child.Name);
        }
        // One rank's cost is returned; refunding the last rank also removes the ability from the
        // bar.
        Points += a.Cost;
        if (r == 1)
        {
            Ranks.Remove(a.Id);
            for (int i = 0; i < Slots.Length; i++)
                if (Slots[i] == a.Id)
                    Slots[i] = null;
        }
        else
            Ranks[a.Id] = r - 1;
        Save();
        return null;
    }

    /// <summary>Assigns the ability to a specific bar slot, taking it from wherever it sits.</summary>
    public string EquipTo(Ability a, int slot)
    {
        if (!a.Active || Rank(a.Id) == 0)
            return L.T("msg.buy_first");
        // Ability in slot 0 equipped to slot 1, which holds X, leaves slot 1 with the ability and
        // slot 0 with X. If the ability was not on the bar, the ability in slot 1 is removed from
        // the bar.
        int from = Array.IndexOf(Slots, a.Id);
        string displaced = Slots[slot];
        Slots[slot] = a.Id;
        if (from >= 0 && from != slot)
            Slots[from] = displaced; // swap
        Save();
        return L.F("msg.in_slot", a.Name, slot + 1);
    }

    /// <summary>
    /// Takes the first empty slot; if the bar is full, the ability stays unequipped.
    /// </summary>
    private void AutoEquip(string id)
    {
        if (Array.IndexOf(Slots, id) >= 0)
            return;
        for (int i = 0; i < Slots.Length; i++)
            if (Slots[i] == null)
            {
                Slots[i] = id;
                return;
            }
    }

    /// <returns>null on success, or a reason string.</returns>
    public string ToggleSlot(Ability a)
    {
        if (!a.Active || Rank(a.Id) == 0)
            return L.T("msg.buy_first");
        int i = Array.IndexOf(Slots, a.Id);
        if (i >= 0)
        {
            Slots[i] = null;
            Save();
            return L.F("msg.removed", a.Name);
        }
        for (int s = 0; s < Slots.Length; s++)
            if (Slots[s] == null)
            {
                Slots[s] = a.Id;
                Save();
                return L.F("msg.equipped", a.Name);
            }
        return L.T("msg.bar_full");
    }

    public void ClearSlot(int i)
    {
        Slots[i] = null;
        Save();
    }

    /// <summary>Refunds everything, including equipped and passive buffs.</summary>
    public void Respec()
    {
        // Each rank returns its ability's cost; ids that Abilities.Find no longer knows count as
        // cost 1 per rank.
        int refund = 0;
        foreach (var kv in Ranks)
        {
            Ability a = Abilities.Find(kv.Key);
            refund += kv.Value * (a != null ? a.Cost : 1);
        }
        Points += refund;
        Ranks.Clear();
        for (int i = 0; i < Slots.Length; i++)
            Slots[i] = null;
        Buffs.Clear();
        // Class goes back to None, so ChooseClass works again; talent ranks are not touched.
        Class = RpgClass.None;
        Save();
    }

    /// <summary>
    /// Each key is rebuilt whole from current state, so the delimiters below must match the ones
    /// Load splits on.
    /// </summary>
    public void Save()
    {
        var p = Player.m_localPlayer;
        if (p == null)
            return;
        var parts = new List<string>();
        foreach (var kv in Ranks)
            parts.Add(kv.Key + "=" + kv.Value);
        var talentParts = new List<string>();
        foreach (var kv in TalentRanks)
            talentParts.Add(kv.Key + "=" + kv.Value);
        p.m_customData["VR_Tal"] = string.Join(",", talentParts.ToArray());
        // Completed quest ids joined with commas, then a pipe, then entries of id colon
        // comma-joined counters, joined with semicolons.
        p.m_customData["VR_Quests"] = string.Join(",", QuestsDone.ToArray()) + "|"
            + string.Join(";", QuestProgress.Select(kv => kv.Key + ":"
            + string.Join(",", kv.Value.Select(v => v.ToString()).ToArray())).ToArray());
        // Last offer day, a pipe, offers as id colon day, a pipe, active ones as id colon accepted
        // value.
        p.m_customData["VR_Opt"] = OptLastOfferDay + "|"
            + string.Join(",", OptOffers.Select(o => o.Id + ":" + o.Day).ToArray()) + "|"
            + string.Join(",", OptActive.Select(a => a.Id + ":" + a.Accepted).ToArray());
        // Builds are joined with tildes, and an empty slot writes an empty string so the positions
        // stay in step on load.
        p.m_customData["VR_Builds"] = string.Join("~", Builds.Select(x =>
            x == null ? "" : x.Name + "|"
            + string.Join(",", x.Ranks.Select(kv => kv.Key + "=" + kv.Value).ToArray()))
            .ToArray());
        p.m_customData[Key] = string.Join(";", new[]
        {
            Level.ToString(),
            Xp.ToString(),
            ((int)Class).ToString(),
            Points.ToString(),
            string.Join(",", parts.ToArray()),
            string.Join(",", Slots.Select(x => x ?? "").ToArray()),
            Trans.ToString()
        });
    }

    public static RpgData Load(Player p)
    {
        // Talent ranks are replaced here, so the talent cache is marked stale.
        var d = new RpgData();
        Talents.Dirty = true;
        // Rank entries for ids that are no longer talent nodes, or with a non-numeric rank, are
        // skipped.
        if (p.m_customData.TryGetValue("VR_Tal", out string tal) && tal.Length > 0)
            foreach (string item in tal.Split(','))
            {
                string[] kv = item.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1], out int r)
                    && Talents.Nodes.ContainsKey(kv[0]))
                    d.TalentRanks[kv[0]] = r;
            }
        if (p.m_customData.TryGetValue("VR_Quests", out string quests) && quests.Length > 0)
        {
            string[] qParts = quests.Split('|');
            foreach (string id in qParts[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                d.QuestsDone.Add(id);
            if (qParts.Length > 1)
                foreach (string item in qParts[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = item.Split(':');
                    if (kv.Length == 2)
                    {
                        var cnt = new List<int>();
                        foreach (string v in kv[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            cnt.Add(int.TryParse(v, out int n) ? n : 0);
                        d.QuestProgress[kv[0]] = cnt.ToArray();
                    }
                }
        }
        if (p.m_customData.TryGetValue("VR_Opt", out string opt) && opt.Length > 0)
        {
            string[] seg = opt.Split('|');
            if (seg.Length > 0 && int.TryParse(seg[0], out int day))
                d.OptLastOfferDay = day;
            // Parses comma-separated id colon number pairs and passes each valid one to the given
            // add action.
            Action<string, Action<string, int>> pairs = (txt, add) =>
            {
                foreach (string it in txt.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = it.Split(':');
                    if (kv.Length == 2 && int.TryParse(kv[1], out int n))
                        add(kv[0], n);
                }
            };
            if (seg.Length > 1)
                pairs(seg[1], (id, n) => d.OptOffers.Add(new OptOffer { Id = id, Day = n }));
            if (seg.Length > 2)
                pairs(seg[2], (id, n) => d.OptActive.Add(new OptActive { Id = id, Accepted = n }));
        }
        if (p.m_customData.TryGetValue("VR_Builds", out string bld) && bld.Length > 0)
        {
            string[] slots = bld.Split('~');
            for (int i = 0; i < slots.Length && i < BuildSlots; i++)
            {
                // An empty segment leaves that build slot null.
                if (slots[i].Length == 0)
                    continue;
                string[] buildParts = slots[i].Split('|');
                var build = new TalentBuild { Name = buildParts[0] };
                if (buildParts.Length > 1)
                    foreach (string it in buildParts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] kv = it.Split('=');
                        if (kv.Length == 2 && int.TryParse(kv[1], out int rk)
                            && Talents.Nodes.ContainsKey(kv[0]))
                            build.Ranks[kv[0]] = rk;
                    }
                d.Builds[i] = build;
            }
        }
        // Without the main record, the defaults are kept alongside whatever other keys were
        // loaded.
        if (!p.m_customData.TryGetValue(Key, out string s))
            return d;
        try
        {
            string[] f = s.Split(';');
            // The first four fields are required: fewer fields or a bad number throws and falls
            // into the catch.
            d.Level = int.Parse(f[0], System.Globalization.CultureInfo.InvariantCulture);
            d.Xp = long.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture);
            d.Class = (RpgClass)int.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture);
            d.Points = int.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture);
            // Transcendences are optional, for records with fewer fields; a failed parse leaves 0.
            if (f.Length > 6)
                int.TryParse(f[6], out d.Trans);
            if (f.Length > 5)
            {
                string[] sl = f[5].Split(',');
                // Empty entries become null; at most two slots are read.
                for (int i = 0; i < d.Slots.Length && i < sl.Length; i++)
                    d.Slots[i] = sl[i].Length > 0 ? sl[i] : null;
            }
            if (f.Length > 4 && f[4].Length > 0)
                foreach (string item in f[4].Split(','))
                {
                    string[] kv = item.Split('=');
                    // A malformed rank throws and resets the main record in the catch, unlike the
                    // tolerant parsing of the other keys.
                    d.Ranks[kv[0]] = int.Parse(kv[1], System.Globalization.CultureInfo.InvariantCulture);
                }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Corrupt RPG data, resetting: " + e.Message);
            // Only the main record goes back to its defaults; the talents, quests, offers and
            // builds already parsed into d are kept.
            var fresh = new RpgData();
            (d.Level, d.Xp, d.Class, d.Points, d.Trans) = (fresh.Level, fresh.Xp, fresh.Class, fresh.Points, fresh.Trans);
            d.Ranks.Clear();
            Array.Clear(d.Slots, 0, d.Slots.Length);
            return d;
        }
        // Drop anything no longer valid for the class or from older versions.
        for (int i = 0; i < d.Slots.Length; i++)
            if (d.Slots[i] != null
                && (Abilities.Find(d.Slots[i]) == null || !Abilities.Find(d.Slots[i]).Active
                    || d.Rank(d.Slots[i]) == 0))
                d.Slots[i] = null;
        // Re-equip learned actives missing from the bar (old saves).
        foreach (Ability a in Abilities.For(d.Class))
            if (a.Active && d.Rank(a.Id) > 0)
                d.AutoEquip(a.Id);
        return d;
    }
}
