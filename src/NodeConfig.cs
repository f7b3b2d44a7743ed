/*
 * Tunes the numbers of abilities and talent nodes from three maps: built-in defaults captured
 * once, local values parsed from the file, and a server copy received over the network. Init
 * captures defaults, loads the file, rewrites it in canonical order and applies the local values.
 * Tick polls the file's write time, reloads it and applies it unless a received server copy is in
 * force. SetServer and ClearServer switch between the server and local maps, and every switch goes
 * through Apply, which writes values into the Ability and TNode objects and marks talents dirty.
 * Init must run first, because Apply and WriteFile look keys up in defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Values of every node live in a file under BepInEx/config/ValheimReforged/Nodes.yml,
    /// one "key: number" per line. Edit it and save: the game applies the change while running.
    /// The server pushes its own copy when a client connects and that one is the one in use,
    /// so a multiplayer server has everyone on the same numbers.
    /// </summary>
    public static class NodeConfig
    {
        /// <summary>
        /// Filled from the objects' values at Init; its key set also decides what counts as a
        /// standard key, so anything else under talent.&lt;id&gt;. is treated as a hand-added
        /// effect.
        /// </summary>
        private static readonly Dictionary<string, float> defaults = new Dictionary<string, float>();
        private static Dictionary<string, float> local = new Dictionary<string, float>();
        /// <summary>
        /// Only consulted while hasServer is true.
        /// </summary>
        private static Dictionary<string, float> server = new Dictionary<string, float>();
        private static bool hasServer;

        /// <summary>
        /// Write time seen at the last load or write; Tick reloads only when the file's time
        /// differs from it.
        /// </summary>
        private static DateTime stamp;
        private static float nextCheck;

        public static string FilePath
        {
            // Rebuilt on every access from the BepInEx config folder.
            get { return Path.Combine(BepInEx.Paths.ConfigPath, Path.Combine("ValheimReforged", "Nodes.yml")); }
        }

        private static string SkillKey(Ability a, string field)
        {
            return "skill." + a.Id + "." + field;
        }
        private static string TalentKey(TNode n, string field)
        {
            return "talent." + n.Id + "." + field;
        }
        // the same effect more than once on a node gets "_2", "_3"... behind the effect name
        private static string EffectKey(TNode n, int i)
        {
            // Counts earlier effects of the same kind, so effects [Damage, Speed, Damage] give
            // talent.<id>.Damage, talent.<id>.Speed and talent.<id>.Damage_2; keys depend on
            // position, so reordering a node's effects renames them.
            int dup = 0;
            for (int k = 0; k < i; k++) if (n.Effects[k].Effect == n.Effects[i].Effect) dup++;
            return TalentKey(n, n.Effects[i].Effect.ToString()) + (dup > 0 ? "_" + (dup + 1) : "");
        }

        private static string PerkHelp(TalentPerk p)
        {
            // Appended after the perk name on the file's comment line; perks not listed get no
            // extra text.
            switch (p)
            {
                case TalentPerk.Rhythm: return "  - perk: +% damage on the Nth sword hit; perk2: N (hits until the bonus)";
                case TalentPerk.Assassin: return "  - perk: +% melee damage while crouching";
                case TalentPerk.Execute: return "  - perk: +% axe damage; perk2: target health % below which it applies";
                case TalentPerk.Stagger: return "  - perk: +% mace stagger power";
                case TalentPerk.Sniper: return "  - perk: +% bow damage; perk2: minimum distance in meters";
                case TalentPerk.Opener: return "  - perk: +% crossbow damage; perk2: target health % above which it applies";
                case TalentPerk.Echo: return "  - perk: % chance of an echo with elemental magic; perk2: damage multiplier of the echo";
                case TalentPerk.Siphon: return "  - perk: eitr restored per blood magic hit";
                case TalentPerk.Prospector: return "  - perk: stamina restored per pickaxe hit; perk2: extra ore per ore drop";
                case TalentPerk.Woodsman: return "  - perk: stamina restored per axe hit on a tree; perk2: extra wood per wood drop";
                case TalentPerk.Bountiful: return "  - perk: % chance to double a harvest";
                case TalentPerk.Feast: return "  - perk: % of max health restored when eating";
                case TalentPerk.Swimmer: return "  - perk: % less stamina used while swimming";
                default: return "";
            }
        }

        /// <summary>
        /// Shared per-perk key, used only as a fallback when a node has no perk key of its own.
        /// </summary>
        private static string PerkKey(TalentPerk p)
        {
            return "perk." + p.ToString();
        }

        public static void Init()
        {
            try
            {
                // Every ability gets maxRank and cost keys; actives add cooldown and power,
                // passives a single value key, and Apply reads back the same split.
                foreach (Ability a in Abilities.All)
                {
                    defaults[SkillKey(a, "maxRank")] = a.MaxRank;
                    defaults[SkillKey(a, "cost")] = a.Cost;
                    if (a.Active)
                    {
                        defaults[SkillKey(a, "cooldown")] = a.Cooldown;
                        defaults[SkillKey(a, "power")] = a.Power;
                    }
                    else defaults[SkillKey(a, "value")] = a.PerRank;
                }
                foreach (TNode n in Talents.All)
                {
                    // Origin nodes are skipped here, in WriteFile and in Apply, so they are never
                    // tunable.
                    if (n.IsOrigin) continue;
                    defaults[TalentKey(n, "cost")] = n.Cost;
                    defaults[TalentKey(n, "maxRank")] = n.MaxRank;
                    for (int j = 0; j < n.Effects.Count; j++)
                        defaults[EffectKey(n, j)] = n.Amount(n.Effects[j]);
                    // perk parameters only exist on keystone nodes
                    if (n.Perk != TalentPerk.None)
                    {
                        defaults[TalentKey(n, "perk")] = Talents.PerkValue(n.Perk);
                        // A perk whose parameter default is 0 or less gets no perk2 key at all, so
                        // Apply never sets its parameter override.
                        if (Talents.PerkParamDefault(n.Perk) > 0) defaults[TalentKey(n, "perk2")] = Talents.PerkParamDefault(n.Perk);
                    }
                }

                // Loading comes before writing so the user's numbers survive the rewrite, while
                // any missing keys are written out with their defaults.
                LoadLocal();
                WriteFile();
                Apply(local);
                Plugin.Log.LogInfo("Node settings: " + FilePath + " (" + defaults.Count + " values)");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("NodeConfig.Init: " + ex.Message); }
        }

        /// <summary>
        /// Keeps lines of the form key: number, with the key taken before the first colon. Blank
        /// lines, lines starting with #, lines without a colon or starting with one, and values
        /// that fail to parse are dropped; a trailing "# note" also makes the value fail. Numbers
        /// use invariant culture, so "0.5" parses and "0,5" does not, and a repeated key keeps its
        /// last value.
        /// </summary>
        private static Dictionary<string, float> Parse(string text)
        {
            Dictionary<string, float> map = new Dictionary<string, float>();
            foreach (string raw in text.Split('\n'))
            {
                string ln = raw.Trim('\r').Trim();
                if (ln.Length == 0 || ln[0] == '#') continue;
                int colon = ln.IndexOf(':');
                float v;
                if (colon > 0 && float.TryParse(ln.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    map[ln.Substring(0, colon).Trim()] = v;
            }
            return map;
        }

        private static void LoadLocal()
        {
            // A missing file leaves local empty and the stamp unchanged.
            local = new Dictionary<string, float>();
            if (!File.Exists(FilePath)) return;
            local = Parse(File.ReadAllText(FilePath, Encoding.UTF8));
            stamp = File.GetLastWriteTimeUtc(FilePath);
        }

        /// <summary>
        /// Up to five decimals without trailing zeros: 0.02 gives "0.02" and 3 gives "3".
        /// </summary>
        private static string Num(float v) { return v.ToString("0.#####", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Regenerates the whole file from local values, falling back to defaults, so deleted lines
        /// come back with their built-in numbers and hand comments are not kept.
        /// </summary>
        private static void WriteFile()
        {
            StringBuilder sb = new StringBuilder();
            Action<string> line = s => sb.Append(s).Append('\n');
            Action<string> put = k =>
            {
                float v;
                if (!local.TryGetValue(k, out v)) v = defaults[k];
                line(k + ": " + Num(v));
            };
            // the perk field falls back to the shared perk.<Name> key until it is tuned on its own
            Action<TNode, string> tal = (n, field) =>
            {
                string key = TalentKey(n, field), pk = PerkKey(n.Perk);
                float v;
                // Example: a file holding only perk.Rhythm: 10 is rewritten with talent.<id>.perk:
                // 10 for the Rhythm node; the shared key itself is then dropped from the output.
                if (!local.TryGetValue(key, out v) && !(field == "perk" && local.TryGetValue(pk, out v))) v = defaults[key];
                line(key + ": " + Num(v));
            };

            line("# Valheim Reforged - values of every node. Edit the numbers and save; the game applies them while running.");
            line("# With LockConfiguration = true on the server, the server's file overrides every client.");
            line("#");
            line("# skill.<id>.maxRank / cost    ranks the node can have / skill points per rank");
            line("# skill.<id>.value             passive: bonus per rank (0.02 = 2%; flat amount for health/stamina/eitr)");
            line("# skill.<id>.cooldown / power  active: cooldown in seconds / damage and effect multiplier");
            line("# talent.<id>.cost / maxRank  talent points per rank / ranks");
            line("# talent.<id>.<Effect>        raw value of each bonus of the node, per rank (0.02 = 2%; flat amount for health/stamina/eitr)");
            line("# talent.<id>.<Effect>        you can also add a line for an effect the node does not have yet (e.g. talent.t8_s4.MaxStamina: 3); it is kept and applied");
            line("# talent.<id>.perk           keystone nodes: strength of the branch's special effect, per rank (percent, or a flat amount for Siphon/Prospector/Woodsman)");
            line("# talent.<id>.perk2          keystone nodes with a second variable: Rhythm = hits until the bonus, Execute/Opener = target health %, Sniper = distance in meters, Prospector = extra ore per rank when mining (the perk value is the stamina per hit)");
            line("");

            foreach (RpgClass cls in new[] { RpgClass.Warrior, RpgClass.Archer, RpgClass.Mage, RpgClass.Rogue })
            {
                line("# ===== " + cls + " skills =====");
                foreach (Ability a in Abilities.For(cls))
                {
                    line("# " + a.Id + " - " + a.Name + (a.Active ? "  (active)" : "  (passive)"));
                    put(SkillKey(a, "maxRank"));
                    put(SkillKey(a, "cost"));
                    if (a.Active) { put(SkillKey(a, "cooldown")); put(SkillKey(a, "power")); }
                    else put(SkillKey(a, "value"));
                }
                line("");
            }

            string group = null;
            foreach (TNode n in Talents.All)
            {
                if (n.IsOrigin) continue;
                if (n.Group != group)
                {
                    group = n.Group;
                    line("");
                    line("# ===== talents: " + group + " =====");
                }
                line("# " + n.Id + " - " + n.Name + "  (" + n.Tier + ")");
                put(TalentKey(n, "cost"));
                put(TalentKey(n, "maxRank"));
                for (int j = 0; j < n.Effects.Count; j++)
                    if (!n.Effects[j].Custom) put(EffectKey(n, j));
                if (n.Perk != TalentPerk.None)
                {
                    line("# keystone perk: " + n.Perk + PerkHelp(n.Perk));
                    tal(n, "perk");
                    if (Talents.PerkParamDefault(n.Perk) > 0) tal(n, "perk2");
                }
            }

            // custom keys (effects added on nodes by hand): kept as the user wrote them
            List<KeyValuePair<string, float>> extra = local.Where(p => !defaults.ContainsKey(p.Key) && !p.Key.StartsWith("perk.")).OrderBy(p => p.Key).ToList();
            // Keys starting with perk. are excluded, so shared perk keys do not outlive the
            // rewrite.
            if (extra.Count > 0)
            {
                line("");
                line("# ===== custom keys (extra effects added by hand, kept as written) =====");
                foreach (var p in extra) line(p.Key + ": " + Num(p.Value));
            }

            // Both sides are compared with LF endings and the file is written with CRLF and no
            // BOM; skipping an unchanged write keeps the write time, and refreshing stamp
            // afterwards stops Tick from treating its own write as an edit.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            string txt = sb.ToString();
            // write only when the content changed
            if (!File.Exists(FilePath) || File.ReadAllText(FilePath, Encoding.UTF8).Replace("\r\n", "\n") != txt)
                File.WriteAllText(FilePath, txt.Replace("\n", "\r\n"), new UTF8Encoding(false));
            stamp = File.GetLastWriteTimeUtc(FilePath);
        }

        /// <summary>
        /// Values come from the given map, then defaults, then 0. Ranks and costs are rounded and
        /// kept at least 1, so a cost of 2.6 becomes 3 and a cost of 0 becomes 1; cooldown and
        /// power are clamped at 0, while the passive value is used unclamped.
        /// </summary>
        private static void Apply(Dictionary<string, float> map)
        {
            // anything the file does not list yet falls back to the built-in value
            Func<string, float> val = k => { float v; return map.TryGetValue(k, out v) ? v : (defaults.TryGetValue(k, out v) ? v : 0f); };

            foreach (Ability a in Abilities.All)
            {
                a.MaxRank = Math.Max(1, (int)Math.Round(val(SkillKey(a, "maxRank"))));
                a.Cost = Math.Max(1, (int)Math.Round(val(SkillKey(a, "cost"))));
                if (a.Active)
                {
                    a.Cooldown = Math.Max(0f, val(SkillKey(a, "cooldown")));
                    a.Power = Math.Max(0f, val(SkillKey(a, "power")));
                }
                else a.PerRank = val(SkillKey(a, "value"));
            }
            foreach (TNode n in Talents.All)
            {
                if (n.IsOrigin) continue;
                n.CostOverride = Math.Max(1, (int)Math.Round(val(TalentKey(n, "cost"))));
                n.MaxRankOverride = Math.Max(1, (int)Math.Round(val(TalentKey(n, "maxRank"))));
                // drop effects that came from the file before re-reading it (otherwise they stack)
                n.Effects.RemoveAll(e => e.Custom);
                // keys of this node that have no built-in value add an extra effect
                string prefix = "talent." + n.Id + ".";
                // Sorted so effect order stays stable between reloads; talent.<id>.MaxStamina_2
                // yields rest MaxStamina_2 and head MaxStamina. The letter check rejects numeric
                // heads, which Enum.TryParse would otherwise accept as values.
                foreach (KeyValuePair<string, float> p in map.Where(p => p.Key.StartsWith(prefix) && !defaults.ContainsKey(p.Key)).OrderBy(p => p.Key))
                {
                    string rest = p.Key.Substring(prefix.Length);
                    int cut = rest.IndexOf('_');
                    string head = cut > 0 ? rest.Substring(0, cut) : rest;  // duplicates: "X_2"
                    Eff e;
                    if (head.Length == 0 || !char.IsLetter(head[0]) || !Enum.TryParse<Eff>(head, out e)) continue;
                    n.Effects.Add(new EffectAmount { Effect = e, Custom = true, Key = p.Key });
                }
                // Built-in effects are read by their positional key and hand-added ones by the key
                // stored on them; all raw values are clamped at 0.
                for (int i = 0; i < n.Effects.Count; i++)
                    n.Effects[i].Raw = Math.Max(0f, val(n.Effects[i].Custom ? n.Effects[i].Key : EffectKey(n, i)));
            }
            // keystone perk params live in their own maps, keyed by the perk
            foreach (TNode n in Talents.All)
            {
                if (n.IsOrigin || n.Perk == TalentPerk.None) continue;
                string key = TalentKey(n, "perk");
                float v;
                // The node key comes first, then the shared perk key, then the default. Both
                // override maps are keyed by perk, so when two nodes share a perk, the later one
                // in Talents.All wins.
                Talents.PerkOver[n.Perk] = map.TryGetValue(key, out v) ? v : (map.TryGetValue(PerkKey(n.Perk), out v) ? v : defaults[key]);
                string pk = TalentKey(n, "perk2");
                if (defaults.ContainsKey(pk)) Talents.PerkParamOver[n.Perk] = val(pk);
            }
            Talents.Dirty = true;
        }

        public static void Tick()
        {
            // The file is checked at most once every two real-time seconds.
            if (Time.realtimeSinceStartup < nextCheck) return;
            nextCheck = Time.realtimeSinceStartup + 2f;
            try
            {
                // A deleted file is recreated from the values still held in local, so deleting it
                // does not restore defaults.
                if (!File.Exists(FilePath)) { WriteFile(); return; }
                if (File.GetLastWriteTimeUtc(FilePath) == stamp) return;
                LoadLocal();
                // On a client holding the server copy, the edit is loaded but not applied; it
                // takes effect once ClearServer switches back to local.
                if (!hasServer || !Net.IsRemoteClient) Apply(local);
                // A host's own edit goes to every ready peer, and SendConfig includes the new file
                // text.
                if (ZNet.instance != null && ZNet.instance.IsServer()) Net.BroadcastConfig();
                Plugin.Log.LogInfo("Node settings reloaded.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("NodeConfig.Tick: " + ex.Message); }
        }

        /// <summary>
        /// Sends the raw file text, including comments; any read failure yields an empty string.
        /// </summary>
        public static string ServerText()
        {
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath, Encoding.UTF8) : ""; }
            catch { return ""; }
        }

        public static void SetServer(string text)
        {
            // An empty text, which is what a host sends when the configuration is not locked,
            // drops any held server copy instead of applying an empty map.
            if (string.IsNullOrEmpty(text)) { ClearServer(); return; }
            server = Parse(text);
            hasServer = true;
            Apply(server);
            Plugin.Log.LogInfo("Node settings received from the server (" + server.Count + " values).");
        }

        /// <summary>
        /// Does nothing when no server copy is held, so leaving a world without one does not
        /// re-apply local values.
        /// </summary>
        public static void ClearServer()
        {
            if (!hasServer) return;
            hasServer = false;
            Apply(local);
        }
    }
}
