/*
 * Loads a quest campaign and a pool of optional quests from two line-based YAML-style files,
 * tracks one character's progress against them and pays out rewards on turn-in. Init writes
 * default files when they are missing and parses both into lists plus id maps that Find searches
 * together. Tick runs at most every two seconds: it reloads a file whose write time changed, runs
 * the daily optional-offer cycle, records visited biomes and announces quests that are ready. Kill
 * and biome progress is stored in RpgData.QuestProgress; collect, deliver, boss and level
 * objectives are read live from the inventory, world keys and character level. All state lives on
 * the RpgData passed in, except the in-memory announced set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimReforged
{
    // ─── Quests ──────────────────────────────────────────────────
    // A customizable quest campaign read from BepInEx/config/ValheimReforged/Quests.yml.
    // Quests are done in order (or after the quest named in requires:); objectives are
    // kill / collect / deliver / boss / biome / level. A few optional quests are offered on
    // top of the main catalog: one every in-game day, a few days to finish, and the XP is by
    // difficulty (a percent of the XP needed for your next level). Everything is per character
    // and saved with the character's RpgData.
    public static class Quests
    {
        // ─── Optional quests ───────────────────────────────────────────────────
        // Separate file, same format, plus difficulty: easy|medium|hard|epic, minlevel: <n> and optional 'reward: item ...' lines. The XP comes from the difficulty
        // (Optional: XP easy/medium/hard/epic in the config) unless the quest has its own 'reward: xp' / 'reward: xpp' line.
        public static readonly List<QuestDef> OptCatalog = new List<QuestDef>();
        /// <summary>
        /// Id lookup for the optional list; filled and cleared together with OptCatalog by
        /// LoadOptional.
        /// </summary>
        private static readonly Dictionary<string, QuestDef> optById = new Dictionary<string, QuestDef>();
        /// <summary>
        /// UTC write time of the optional file at its last load. CheckOptionalFile compares it with
        /// the current write time to decide whether to reload.
        /// </summary>
        private static DateTime optStamp;

        /// <summary>
        /// Campaign quests in file order. Available and Prerequisite depend on this order when a
        /// quest has no requires: line.
        /// </summary>
        public static readonly List<QuestDef> Catalog = new List<QuestDef>();
        /// <summary>
        /// Campaign id map, also consulted by Commit so that an optional entry cannot reuse a
        /// campaign id.
        /// </summary>
        private static readonly Dictionary<string, QuestDef> byId = new Dictionary<string, QuestDef>();
        /// <summary>
        /// Ids already announced as ready to turn in. It is not saved, so it is emptied by Reset
        /// and whenever a quest is finished, abandoned or expires, which lets a later run announce
        /// it again.
        /// </summary>
        private static readonly HashSet<string> announced = new HashSet<string>();
        /// <summary>
        /// UTC write time of Quests.yml at its last load; Tick reloads the file when the current
        /// write time differs.
        /// </summary>
        private static DateTime stamp;
        /// <summary>
        /// Realtime value before which Tick does nothing. This gives the two-second throttle.
        /// </summary>
        private static float nextTick;

        /// <summary>
        /// Written as OptionalQuests.yml when that file does not exist yet. Every entry has at
        /// least one objective, so all of them pass Commit.
        /// </summary>
        private const string OptionalDefault =
            "# Valheim Reforged - optional quests.\r\n" +
            "# Every in-game day one new quest from this list is offered (see the Quests tab > Optional). Once accepted you have a number of\r\n" +
            "# in-game days to finish it, and you can have several at once. Saving this file while the game is running reloads it.\r\n" +
            "#\r\n" +
            "# Same format as Quests.yml (objective: kill/collect/deliver/biome ...). Extra keys:\r\n" +
            "# difficulty: easy | medium | hard | epic      sets the default XP (percent of the XP for your next level; see the config)\r\n" +
            "# minlevel: <n>                                character level needed before it can be offered\r\n" +
            "# reward: item <ItemPrefab> <amount>           optional extra reward; XP is given by the difficulty unless you add 'reward: xp' / 'xpp'\r\n" +
            "\r\n" +
            "- id: opt_boar_hunt\r\n  difficulty: easy\r\n  objective: kill Boar 8\r\n  reward: item Coins 15\r\n\r\n" +
            "- id: opt_venison\r\n  difficulty: easy\r\n  objective: kill Deer 6\r\n  reward: item Coins 15\r\n\r\n" +
            "- id: opt_lumber\r\n  difficulty: easy\r\n  objective: deliver Wood 50\r\n  reward: item Coins 15\r\n\r\n" +
            "- id: opt_quarry\r\n  difficulty: easy\r\n  objective: deliver Stone 40\r\n  reward: item Coins 15\r\n\r\n" +
            "- id: opt_flint\r\n  difficulty: easy\r\n  objective: deliver Flint 15\r\n  reward: item Coins 15\r\n\r\n" +
            "- id: opt_forest\r\n  difficulty: medium\r\n  minlevel: 8\r\n  objective: kill Greydwarf 15\r\n  reward: item Coins 40\r\n\r\n" +
            "- id: opt_necks\r\n  difficulty: medium\r\n  minlevel: 8\r\n  objective: kill Neck 12\r\n  reward: item Coins 40\r\n\r\n" +
            "- id: opt_copper\r\n  difficulty: medium\r\n  minlevel: 10\r\n  objective: deliver CopperOre 20\r\n  reward: item Coins 50\r\n\r\n" +
            "- id: opt_tin\r\n  difficulty: medium\r\n  minlevel: 10\r\n  objective: deliver TinOre 15\r\n  reward: item Coins 50\r\n\r\n" +
            "- id: opt_swamp\r\n  difficulty: hard\r\n  minlevel: 18\r\n  objective: kill Draugr 15\r\n  reward: item Coins 90\r\n\r\n" +
            "- id: opt_iron\r\n  difficulty: hard\r\n  minlevel: 18\r\n  objective: deliver IronScrap 20\r\n  reward: item Coins 100\r\n\r\n" +
            "- id: opt_wolves\r\n  difficulty: hard\r\n  minlevel: 22\r\n  objective: kill Wolf 12\r\n  reward: item Coins 100\r\n\r\n" +
            "- id: opt_goblins\r\n  difficulty: epic\r\n  minlevel: 30\r\n  objective: kill Goblin 20\r\n  reward: item Coins 200\r\n\r\n" +
            "- id: opt_silver\r\n  difficulty: epic\r\n  minlevel: 30\r\n  objective: deliver SilverOre 20\r\n  reward: item Coins 220\r\n\r\n" +
            "- id: opt_lox\r\n  difficulty: epic\r\n  minlevel: 32\r\n  objective: kill Lox 5\r\n  reward: item Coins 250\r\n";

        /// <summary>
        /// Lives beside Quests.yml in the same ValheimReforged config subfolder.
        /// </summary>
        public static string OptFilePath => Path.Combine(BepInEx.Paths.ConfigPath,
            Path.Combine("ValheimReforged", "OptionalQuests.yml"));

        /// <summary>
        /// Runs after Init has created the config folder, so the file write only has to create the
        /// file itself.
        /// </summary>
        private static void InitOptional()
        {
            // The Replace pair turns any line endings into CRLF. UTF8Encoding(false) writes the
            // file without a byte-order mark.
            if (!File.Exists(OptFilePath))
                File.WriteAllText(OptFilePath, OptionalDefault.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    new UTF8Encoding(false));
            LoadOptional();
        }

        /// <summary>
        /// Clears the optional list and map before parsing. If parsing throws, the optional pool
        /// stays empty, and optStamp is left unchanged so the next check tries again.
        /// </summary>
        private static void LoadOptional()
        {
            OptCatalog.Clear();
            optById.Clear();
            // The write time is read before parsing. A save that lands during the parse then gives
            // a newer time than the stored one, so the file is reloaded again.
            DateTime at = File.GetLastWriteTimeUtc(OptFilePath);
            ParseFile(OptFilePath, OptCatalog, optById, true);
            optStamp = at;
            Plugin.Log.LogInfo("Optional quests: " + OptCatalog.Count + " loaded from " + OptFilePath);
        }

        /// <summary>
        /// Called from Tick. A deleted file is ignored and the last loaded pool stays in use.
        /// </summary>
        private static void CheckOptionalFile()
        {
            if (File.Exists(OptFilePath) && File.GetLastWriteTimeUtc(OptFilePath) != optStamp)
                LoadOptional();
        }

        // Calendar day of the world (EnvMan day), so offers and deadlines roll over at the normal in-game day change.
        private static int Today()
        {
            // Returns -1 before the world is up. OptionalTick treats a negative day as "not yet"
            // and does nothing.
            if (EnvMan.instance == null || ZNet.instance == null)
                return -1;
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }

        /// <summary>
        /// Matches by id only, so an accepted quest is found even after a reload replaced its
        /// QuestDef object.
        /// </summary>
        public static bool IsActiveOptional(RpgData d, QuestDef q)
        {
            return q != null && q.Optional && d.OptActive.Any(a => a.Id == q.Id);
        }

        /// <summary>
        /// An offer is an OptOffer entry in the character data; only quests parsed as optional can
        /// count as offered.
        /// </summary>
        public static bool IsOffered(RpgData d, QuestDef q)
        {
            return q != null && q.Optional && d.OptOffers.Any(o => o.Id == q.Id);
        }

        // Days left to finish an accepted quest, or to accept an offered one.
        public static int DaysLeft(RpgData d, QuestDef q)
        {
            int now = Today();
            OptActive active = d.OptActive.FirstOrDefault(x => x.Id == q.Id);
            if (active != null)
                return Mathf.Max(0, Plugin.OptionalDays.Value - (now - active.Accepted));
            OptOffer offer = d.OptOffers.FirstOrDefault(x => x.Id == q.Id);
            if (offer == null)
                return 0;
            return Mathf.Max(0, Plugin.OptionalOfferDays.Value - (now - offer.Day));
        }

        // The open campaign quests plus the accepted optional ones.
        public static IEnumerable<QuestDef> Tracked(RpgData d)
        {
            foreach (QuestDef q in Catalog)
            {
                if (Available(d, q))
                    yield return q;
            }

            if (!Plugin.OptionalQuests.Value)
                yield break;
            // Iterates a snapshot copy, so OptActive may be changed while the caller is still
            // enumerating without breaking the loop. Ids with no loaded quest are skipped here and
            // removed later by OptionalTick.
            foreach (OptActive a in d.OptActive.ToList())
            {
                QuestDef q = Find(a.Id);
                if (q != null)
                    yield return q;
            }
        }

        /// <summary>
        /// Looks up the localized label under quest.diff.&lt;easy|medium|hard|epic&gt;, using the
        /// normalized name from Difficulty.
        /// </summary>
        public static string DifficultyName(QuestDef q)
        {
            return L.T("quest.diff." + Difficulty(q));
        }

        /// <summary>
        /// Case-insensitive. A null, empty or unknown difficulty falls back to "easy", so every
        /// caller below sees one of four values.
        /// </summary>
        public static string Difficulty(QuestDef q)
        {
            string diff = (q.Difficulty ?? "").ToLowerInvariant();
            return diff == "medium" || diff == "hard" || diff == "epic" ? diff : "easy";
        }

        /// <summary>
        /// Colors for the four difficulty names; the default branch covers easy and anything
        /// normalized to it.
        /// </summary>
        public static Color DifficultyColor(QuestDef q)
        {
            switch (Difficulty(q))
            {
                case "medium": return new Color(0.45f, 0.75f, 0.95f);
                case "hard": return new Color(0.95f, 0.6f, 0.25f);
                case "epic": return new Color(0.8f, 0.45f, 0.95f);
                default: return new Color(0.55f, 0.85f, 0.45f);
            }
        }

        /// <summary>
        /// Returns a percent of the XP needed for the next level, taken from the config entry for
        /// the difficulty. Turnin applies it as an "xpp" reward.
        /// </summary>
        public static float DefaultXpPercent(QuestDef q)
        {
            switch (Difficulty(q))
            {
                case "medium": return Plugin.OptionalXpMedium.Value;
                case "hard": return Plugin.OptionalXpHard.Value;
                case "epic": return Plugin.OptionalXpEpic.Value;
                default: return Plugin.OptionalXpEasy.Value;
            }
        }

        // The quest's rewards; an optional quest without its own XP line gets the difficulty's XP first.
        public static List<QReward> RewardsFor(QuestDef q)
        {
            // Works on a copy so the inserted default XP never ends up in q.Rewards. Otherwise
            // every call would add another entry.
            List<QReward> rewards = new List<QReward>(q.Rewards);
            // Only an optional quest with no xp or xpp line of its own gets the default. Example:
            // an easy quest with just "reward: item Coins 15", when OptionalXpEasy is 25, yields
            // [xpp 25, item Coins 15]. Campaign quests are returned unchanged.
            if (q.Optional && !rewards.Any(r => r.Type == "xp" || r.Type == "xpp"))
                rewards.Insert(0, new QReward { Type = "xpp", Amount = DefaultXpPercent(q) });
            return rewards;
        }

        // Optional quests: one new quest from the catalog every day (today is a new calendar day),
        // kept for OptionalOfferDays (at most OptionalMaxOffers, the oldest dropped first); an accepted
        // one expires after OptionalDays in-game days.
        private static void OptionalTick(RpgData d)
        {
            // Skips the whole cycle when optional quests are switched off. Accepted quests and
            // offers then keep their saved state without expiring.
            if (!Plugin.OptionalQuests.Value)
                return;
            int now = Today();
            if (now < 0)
                return;
            bool changed = false;

            // Loops over a copy because entries are removed inside the loop. Entries whose id no
            // longer resolves after a reload are dropped without a message.
            foreach (OptActive a in d.OptActive.ToList())
            {
                QuestDef q = Find(a.Id);
                if (q == null)
                {
                    d.OptActive.Remove(a);
                    changed = true;
                    continue;
                }

                // A quest expires once the full OptionalDays have passed since the day it was
                // accepted. Its kill and biome progress and its ready announcement are cleared so
                // a later acceptance starts from zero.
                if (now - a.Accepted >= Plugin.OptionalDays.Value)
                {
                    Plugin.Log.LogInfo("Optional quest expired: " + a.Id + " accepted day " + a.Accepted +
                                     ", today " + now);
                    d.OptActive.Remove(a);
                    d.QuestProgress.Remove(a.Id);
                    announced.Remove(a.Id);
                    Notify(L.F("quest.opt.expired", Title(q)), MessageHud.MessageType.Center);
                    changed = true;
                }
            }

            foreach (OptOffer o in d.OptOffers.ToList())
            {
                // Offers expire after OptionalOfferDays, or at once if the quest was removed from
                // the file.
                if (Find(o.Id) == null || now - o.Day >= Plugin.OptionalOfferDays.Value)
                {
                    d.OptOffers.Remove(o);
                    changed = true;
                }
            }

            // Runs at most once per calendar day. OptLastOfferDay is set even when no quest
            // qualifies, so the next attempt waits for the following day instead of repeating
            // every tick.
            if (d.OptLastOfferDay < now && OptCatalog.Count > 0)
            {
                // Candidates must meet MinLevel against the character's current level and must not
                // already be offered or accepted. With 15 default quests and a level-1 character,
                // only the 5 quests without minlevel qualify.
                List<QuestDef> candidates = OptCatalog
                    .Where(q => q.MinLevel <= d.Level && !IsOffered(d, q) && !IsActiveOptional(d, q)).ToList();
                if (candidates.Count > 0)
                {
                    // Random.Range with int arguments excludes the upper bound, so the index is
                    // always within the list.
                    QuestDef offered = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                    d.OptOffers.Add(new OptOffer { Id = offered.Id, Day = now });
                    // Offers are appended, so index 0 is always the oldest. Trimming from the
                    // front drops the oldest offers when the limit is exceeded.
                    while (d.OptOffers.Count > Plugin.OptionalMaxOffers.Value)
                        d.OptOffers.RemoveAt(0);
                    Notify(L.F("quest.opt.new", Title(offered)), MessageHud.MessageType.TopLeft);
                }

                d.OptLastOfferDay = now;
                changed = true;
            }

            // Saves once per tick, and only when something changed.
            if (changed)
                d.Save();
        }

        // Accept an optional quest that is currently offered (and room for it).
        public static string Accept(RpgData d, QuestDef q)
        {
            // Logged before any check, so refused attempts also show in the log.
            Plugin.Log.LogInfo("Optional quest accept: " + q.Id + " offered=" + IsOffered(d, q) + " active=" +
                             d.OptActive.Count + " day=" + Today());
            // Only a current offer can be accepted. Expired or already-accepted quests return the
            // same unavailable text.
            if (!IsOffered(d, q))
                return L.T("quest.err.unavailable");
            // OptionalMaxActive limits how many optional quests run at once; the offer is kept
            // when the limit is hit.
            if (d.OptActive.Count >= Plugin.OptionalMaxActive.Value)
                return L.F("quest.opt.full", Plugin.OptionalMaxActive.Value);
            // Removes the offer and starts the deadline on today's calendar day. Leftover progress
            // under this id is cleared so old kills do not count.
            d.OptOffers.RemoveAll(o => o.Id == q.Id);
            d.OptActive.Add(new OptActive { Id = q.Id, Accepted = Today() });
            d.QuestProgress.Remove(q.Id);
            d.Save();
            return L.F("quest.opt.accepted", Title(q), Plugin.OptionalDays.Value);
        }

        // Give up an active optional quest.
        public static string Abandon(RpgData d, QuestDef q)
        {
            if (!IsActiveOptional(d, q))
                return L.T("quest.err.unavailable");
            FinishOptional(d, q);
            d.QuestProgress.Remove(q.Id);
            announced.Remove(q.Id);
            d.Save();
            return L.F("quest.opt.abandoned", Title(q));
        }

        /// <summary>
        /// Shared by Abandon and Turnin. It removes the active entry but leaves QuestProgress to
        /// the caller.
        /// </summary>
        private static void FinishOptional(RpgData d, QuestDef q)
        {
            d.OptActive.RemoveAll(a => a.Id == q.Id);
            announced.Remove(q.Id);
        }

        // ─── Catalog file ─────────────────────────────────────────────────────
        // Written as Quests.yml when the file does not exist yet.
        private const string DefaultCatalog =
            "# Valheim Reforged - quest campaign.\r\n" +
            "# Quests are done in order (or after the quest named in 'requires'). Progress is saved on the character.\r\n" +
            "# Saving this file while the game is running reloads it.\r\n" +
            "#\r\n" +
            "# objective: kill <CreaturePrefab|*|boss> <count>   e.g. kill Boar 5\r\n" +
            "# objective: collect <ItemPrefab> <count>           have the items in the inventory (not consumed)\r\n" +
            "# objective: deliver <ItemPrefab> <count>           have the items; they are taken when you turn the quest in\r\n" +
            "# objective: boss <eikthyr|gdking|bonemass|dragon|goblinking|queen|fader>   defeat the boss\r\n" +
            "# objective: biome <Meadows|BlackForest|Swamp|Mountain|Plains|Mistlands|AshLands|DeepNorth>   visit it\r\n" +
            "# objective: level <n>                               reach character level n\r\n" +
            "# reward: xp <amount>        fixed XP\r\n" +
            "# reward: xpp <percent>      percent of the XP needed for your next level\r\n" +
            "# reward: item <ItemPrefab> <amount>\r\n" +
            "# title / description are optional; translations come from quest.<id>.title / quest.<id>.desc in the language files.\r\n" +
            "\r\n" +
            "- id: first_blood\r\n  objective: kill Boar 3\r\n  reward: xpp 40\r\n  reward: item Coins 25\r\n\r\n" +
            "- id: gatherer\r\n  objective: deliver Wood 30\r\n  objective: deliver Stone 20\r\n  reward: xpp 50\r\n  reward: item Coins 40\r\n\r\n" +
            "- id: neck_hunter\r\n  objective: kill Neck 5\r\n  objective: kill Greyling 5\r\n  reward: xpp 60\r\n  reward: item Coins 60\r\n\r\n" +
            "- id: eikthyr\r\n  objective: boss eikthyr\r\n  reward: xpp 150\r\n  reward: item Coins 150\r\n\r\n" +
            "- id: deep_forest\r\n  objective: biome BlackForest\r\n  objective: kill Greydwarf 10\r\n  reward: xpp 80\r\n  reward: item Coins 100\r\n\r\n" +
            "- id: copper_age\r\n  objective: deliver CopperOre 15\r\n  objective: deliver Coal 10\r\n  reward: xpp 90\r\n  reward: item Coins 100\r\n\r\n" +
            "- id: the_elder\r\n  objective: boss gdking\r\n  reward: xpp 200\r\n  reward: item Coins 250\r\n\r\n" +
            "- id: swamp_trek\r\n  objective: biome Swamp\r\n  objective: kill Draugr 8\r\n  reward: xpp 120\r\n  reward: item Coins 200\r\n\r\n" +
            "- id: bonemass\r\n  objective: boss bonemass\r\n  reward: xpp 250\r\n  reward: item Coins 400\r\n\r\n" +
            "- id: mountain_pass\r\n  objective: biome Mountain\r\n  objective: kill Wolf 6\r\n  reward: xpp 150\r\n  reward: item Coins 300\r\n\r\n" +
            "- id: moder\r\n  objective: boss dragon\r\n  reward: xpp 300\r\n  reward: item Coins 600\r\n\r\n" +
            "- id: plains_raid\r\n  objective: biome Plains\r\n  objective: kill Goblin 10\r\n  reward: xpp 180\r\n  reward: item Coins 500\r\n\r\n" +
            "- id: yagluth\r\n  objective: boss goblinking\r\n  reward: xpp 350\r\n  reward: item Coins 900\r\n";

        /// <summary>
        /// Same config subfolder as OptFilePath; Init creates the folder before writing here.
        /// </summary>
        public static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath,
            Path.Combine("ValheimReforged", "Quests.yml"));

        /// <summary>
        /// Campaign ids are checked first. Commit skips optional entries whose id is already in the
        /// campaign map, and a null id returns null instead of throwing.
        /// </summary>
        public static QuestDef Find(string id)
        {
            return id != null && (byId.TryGetValue(id, out QuestDef q) || optById.TryGetValue(id, out q)) ? q : null;
        }

        /// <summary>
        /// Must run before Tick or any lookup, because until then both catalogs are empty. Any
        /// failure is logged as a warning and leaves whatever was loaded so far.
        /// </summary>
        public static void Init()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    // Creates the ValheimReforged folder, which InitOptional then relies on for
                    // its own file.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    // Normalizes the embedded text to CRLF and writes it without a byte-order
                    // mark, as InitOptional does.
                    File.WriteAllText(FilePath, DefaultCatalog.Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(false));
                }
                Load();
                InitOptional();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Quests.Init: " + e.Message); }
        }

        // ─── YAML ────────────────────────────────────────────────────────────
        // A '#' starts a comment (after whitespace), everything else after the first ':' is the value.
        private static string Strip(string v)
        {
            // A comment marker must follow a space, so "Coins#2" keeps the '#'. Only the first "
            // #" counts.
            int h = v.IndexOf(" #", StringComparison.Ordinal);
            if (h >= 0)
                v = v.Substring(0, h);
            v = v.Trim();
            // One matching pair of outer quotes is removed. Example: "'First Blood'  # starter"
            // becomes First Blood.
            if (v.Length >= 2 && ((v[0] == '"' && v[v.Length - 1] == '"') || (v[0] == '\'' && v[v.Length - 1] == '\'')))
                v = v.Substring(1, v.Length - 2);
            return v;
        }

        /// <summary>
        /// Clears the campaign before parsing, so during a reload Find and Available see an empty
        /// campaign until ParseFile finishes.
        /// </summary>
        private static void Load()
        {
            Catalog.Clear();
            byId.Clear();
            DateTime at = File.GetLastWriteTimeUtc(FilePath);
            ParseFile(FilePath, Catalog, byId, false);
            // Stamped once read, so a file that could not be read is tried again on the next tick.
            stamp = at;
            Plugin.Log.LogInfo("Quests: " + Catalog.Count + " quests loaded from " + FilePath);
        }

        // Shared by Quests.yml and OptionalQuests.yml (optional entries get the difficulty on board).
        private static void ParseFile(string path, List<QuestDef> list, Dictionary<string, QuestDef> map, bool optional)
        {
            // The entry being built. It stays null until the first "- " line, so key lines before
            // it are reported as unexpected.
            QuestDef cur = null;
            int lineNo = 0;
            // Splits on '\n' and trims a trailing '\r' per line, so LF and CRLF files parse alike.
            // Line numbers in warnings count blank and comment lines too.
            foreach (string raw in File.ReadAllText(path, Encoding.UTF8).Split('\n'))
            {
                lineNo++;
                string line = raw.Trim('\r').Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                // A "- " line closes the previous entry and starts a new one. Its remainder, such
                // as "id: x", is parsed as the entry's first key.
                if (line.StartsWith("- "))
                {
                    Commit(cur, list, map);
                    cur = new QuestDef { Optional = optional };
                    line = line.Substring(2).Trim();
                }
                // Only the first ':' separates key from value, so values may contain colons. A
                // line with no colon, or starting with one, is warned about and skipped.
                int c = line.IndexOf(':');
                if (c <= 0 || cur == null)
                {
                    Plugin.Log.LogWarning("Quests.yml line " + lineNo + ": unexpected '" + line + "'");
                    continue;
                }

                // Keys are matched case-insensitively. A repeated id, title or description
                // overwrites the earlier value, while repeated objective and reward lines add up.
                string key = line.Substring(0, c).Trim().ToLowerInvariant();
                string val = Strip(line.Substring(c + 1));
                switch (key)
                {
                    case "id": cur.Id = val; break;
                    case "requires": cur.Requires = val; break;
                    case "title": cur.Title = val; break;
                    case "description": cur.Desc = val; break;
                    case "difficulty": cur.Difficulty = val.ToLowerInvariant(); break;
                    // Non-numeric minlevel values are ignored and the default of 1 is kept. Values
                    // below 1 are raised to 1.
                    case "minlevel": if (int.TryParse(val, out int m)) cur.MinLevel = Math.Max(1, m); break;
                    case "objective": AddObjective(cur, val, lineNo); break;
                    case "reward": AddReward(cur, val, lineNo); break;
                    default: Plugin.Log.LogWarning("Quests.yml line " + lineNo + ": unknown key '" + key + "'"); break;
                }
            }
            // Commits the last entry, which no later "- " line would close.
            Commit(cur, list, map);
        }

        private static void Commit(QuestDef q, List<QuestDef> list, Dictionary<string, QuestDef> map)
        {
            // Null means the file had no "- " entry at all.
            if (q == null) return;
            // Ids must be unique across both files: an optional entry is checked against the
            // campaign map as well as its own, so on a clash the optional entry is the one
            // dropped, whichever file loads again.
            if (string.IsNullOrEmpty(q.Id) || map.ContainsKey(q.Id) || (q.Optional && byId.ContainsKey(q.Id)))
            {
                Plugin.Log.LogWarning("Quests: quest without a unique id was skipped");
                return;
            }
            // A quest without objectives would count as complete at once in Complete, so it is
            // rejected here.
            if (q.Objectives.Count == 0)
            {
                Plugin.Log.LogWarning("Quests: quest '" + q.Id + "' has no objectives and was skipped");
                return;
            }
            list.Add(q);
            // Commit runs only on the list and map being filled, so later duplicates of this id in
            // the same file are rejected.
            map[q.Id] = q;
        }

        /// <summary>
        /// Reads token i as an invariant-culture integer, at least 1. If the token is missing or
        /// not a number, def is used. Examples: "kill Boar 0" gives 1; "kill Boar" gives 1 when def
        /// is 1.
        /// </summary>
        private static int Num(string[] t, int i, int def)
        {
            return t.Length > i && int.TryParse(t[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? Math.Max(1, n) : def;
        }

        private static void AddObjective(QuestDef q, string v, int lineNo)
        {
            // Splits on spaces and tabs with empty parts removed, so extra spacing between tokens
            // does not matter.
            string[] t = v.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0)
                return;
            // The type is lowercased, but the target keeps its case. Kill matching and biome
            // comparison ignore case anyway; boss keys and localization keys lowercase it later.
            QObjective o = new QObjective { Type = t[0].ToLowerInvariant() };
            bool valid;
            switch (o.Type)
            {
                case "kill":
                case "collect":
                case "deliver":
                    // Kill, collect and deliver need a target; a missing count becomes 1.
                    valid = t.Length >= 2;
                    if (valid)
                    {
                        o.Target = t[1];
                        o.Count = Num(t, 2, 1);
                    }
                    break;
                case "boss":
                case "biome":
                    // Boss and biome keep no count; Need treats them as 1.
                    valid = t.Length >= 2;
                    if (valid)
                        o.Target = t[1];
                    break;
                case "level":
                    // "level" alone is accepted and means level 1.
                    valid = true;
                    o.Count = Num(t, 1, 1);
                    break;
                default:
                    valid = false;
                    break;
            }
            // Invalid objectives are dropped with a warning; the rest of the quest is still
            // parsed.
            if (!valid)
            {
                Plugin.Log.LogWarning("Quests.yml line " + lineNo + ": invalid objective '" + v + "'");
                return;
            }
            q.Objectives.Add(o);
        }

        private static void AddReward(QuestDef q, string v, int lineNo)
        {
            string[] t = v.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty value yields type "" and falls through to the invalid-reward warning.
            QReward r = new QReward { Type = t.Length > 0 ? t[0].ToLowerInvariant() : "" };
            // XP amounts are invariant-culture floats, so "12.5" works in every locale. Xp is a
            // fixed amount; xpp is a percent that Turnin scales.
            if ((r.Type == "xp" || r.Type == "xpp") && t.Length >= 2 &&
                float.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float a))
            {
                r.Amount = a;
            }
            else if (r.Type == "item" && t.Length >= 2)
            {
                r.Target = t[1];
                // Item amounts use Num, so they are whole numbers of at least 1.
                r.Amount = Num(t, 2, 1);
            }
            else
            {
                Plugin.Log.LogWarning("Quests.yml line " + lineNo + ": invalid reward '" + v + "'");
                return;
            }
            q.Rewards.Add(r);
        }

        /// <summary>
        /// Optional quests are never added to QuestsDone and always count as not done here, so they
        /// can be repeated.
        /// </summary>
        public static bool IsDone(RpgData d, QuestDef q)
        {
            return !q.Optional && d.QuestsDone.Contains(q.Id);
        }

        // Open = not done and its predecessor (requires, or the previous catalog entry) is done.
        public static bool Available(RpgData d, QuestDef q)
        {
            // Optional quests are never "available" in the campaign sense. Turnin accepts them
            // through IsActiveOptional instead.
            if (q.Optional || IsDone(d, q))
                return false;
            if (!string.IsNullOrEmpty(q.Requires))
            {
                // A requires: that names no loaded quest does not block the quest, which then
                // counts as open.
                QuestDef req = Find(q.Requires);
                return req == null || IsDone(d, req);
            }

            // Without requires:, the entry before it in the file must be done. Index 0 has no
            // predecessor, and a quest missing from Catalog (-1) is also open. Example:
            // [first_blood, gatherer] opens gatherer once first_blood is in QuestsDone.
            int i = Catalog.IndexOf(q);
            return i <= 0 || IsDone(d, Catalog[i - 1]);
        }

        // The quest that has to be done first (null for the first open one).
        public static QuestDef Prerequisite(QuestDef q)
        {
            if (!string.IsNullOrEmpty(q.Requires))
                return Find(q.Requires);
            int i = Catalog.IndexOf(q);
            return i <= 0 ? null : Catalog[i - 1];
        }

        // ─── Progress ────────────────────────────────────────────────────────
        private static string Normalize(string s)
        {
            // Unity names spawned copies "<prefab>(Clone)". Stripping the suffix and lowercasing
            // lets "Boar(Clone)" match a target written as "Boar".
            return (s ?? "").Replace("(Clone)", "").Trim().ToLowerInvariant();
        }

        private static int Stored(RpgData d, QuestDef q, int i)
        {
            // Returns 0 when nothing is stored or the array is shorter than the objective index,
            // which can happen after objectives were added to the file.
            return d.QuestProgress.TryGetValue(q.Id, out int[] p) && i < p.Length ? p[i] : 0;
        }

        /// <summary>
        /// Counts by the item's shared name token, not the prefab name, so the count follows the
        /// inventory's own matching. An unknown prefab or a missing player counts as 0.
        /// </summary>
        private static int HaveItems(string prefab)
        {
            Player pl = Player.m_localPlayer;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (pl == null || drop == null)
                return 0;
            return pl.GetInventory().CountItems(drop.m_itemData.m_shared.m_name, -1, true);
        }

        /// <summary>
        /// Boss kills are read from the world's global keys, e.g. "gdking" checks
        /// "defeated_gdking". This makes them a world fact shared by everyone in it rather than per
        /// character.
        /// </summary>
        public static bool BossDefeated(string key)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_" + key.ToLowerInvariant());
        }

        /// <summary>
        /// Boss and biome objectives are yes/no, so their need is 1 whatever Count holds.
        /// </summary>
        public static int Need(QObjective o)
        {
            return o.Type == "boss" || o.Type == "biome" ? 1 : o.Count;
        }

        /// <summary>
        /// Only kill and biome (the default branch) come from stored progress; the other types are
        /// read fresh on every call. Collect and deliver can therefore go down again if items leave
        /// the inventory. The result is capped at Need, so level 12 against "level 10" reports 10.
        /// </summary>
        public static int Progress(RpgData d, QuestDef q, int i)
        {
            QObjective o = q.Objectives[i];
            int have;
            switch (o.Type)
            {
                case "collect":
                case "deliver":
                    have = HaveItems(o.Target);
                    break;
                case "boss":
                    have = BossDefeated(o.Target) ? 1 : 0;
                    break;
                case "level":
                    have = d.Level;
                    break;
                default:
                    have = Stored(d, q, i);
                    break;
            }
            return Mathf.Min(have, Need(o));
        }

        /// <summary>
        /// Every objective must reach its need; one short objective makes the quest incomplete.
        /// </summary>
        public static bool Complete(RpgData d, QuestDef q)
        {
            for (int i = 0; i < q.Objectives.Count; i++)
            {
                if (Progress(d, q, i) < Need(q.Objectives[i]))
                    return false;
            }
            return true;
        }

        // ─── Text ────────────────────────────────────────────────────────────
        public static string Title(QuestDef q)
        {
            string key = "quest." + q.Id + ".title";
            if (L.Has(key))
                return L.T(key);
            return !string.IsNullOrEmpty(q.Title) ? q.Title : q.Id;
        }

        /// <summary>
        /// Like Title, but without a fallback to the id: a missing description gives an empty
        /// string.
        /// </summary>
        public static string Description(QuestDef q)
        {
            string key = "quest." + q.Id + ".desc";
            if (L.Has(key))
                return L.T(key);
            return q.Desc ?? "";
        }

        /// <summary>
        /// "*" and "boss" are the wildcard kill targets that OnKill understands; they get their own
        /// labels.
        /// </summary>
        private static string CreatureName(string prefab)
        {
            if (prefab == "*")
                return L.T("quest.any_creature");
            if (prefab.ToLowerInvariant() == "boss")
                return L.T("quest.any_boss");
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            // Uses the creature's localized display name when the prefab is known, otherwise the
            // raw prefab text.
            return c != null ? Localization.instance.Localize(c.m_name) : prefab;
        }

        /// <summary>
        /// Falls back to the raw prefab name when ObjectDB is not ready or the prefab has no
        /// ItemDrop.
        /// </summary>
        private static string ItemName(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
        }

        public static string Describe(QObjective o)
        {
            switch (o.Type)
            {
                case "kill":
                    return L.F("quest.obj.kill", CreatureName(o.Target), o.Count);
                case "collect":
                    return L.F("quest.obj.collect", ItemName(o.Target), o.Count);
                case "deliver":
                    return L.F("quest.obj.deliver", ItemName(o.Target), o.Count);
                case "boss":
                {
                    // Boss and biome labels come from quest.boss.<target> and quest.biome.<target>
                    // if present, otherwise the target as written in the file.
                    string key = "quest.boss." + o.Target.ToLowerInvariant();
                    return L.F("quest.obj.boss", L.Has(key) ? L.T(key) : o.Target);
                }
                case "biome":
                {
                    string key = "quest.biome." + o.Target.ToLowerInvariant();
                    return L.F("quest.obj.biome", L.Has(key) ? L.T(key) : o.Target);
                }
                case "level":
                    return L.F("quest.obj.level", o.Count);
                default:
                    // Any other type is shown as its raw type string.
                    return o.Type;
            }
        }

        /// <summary>
        /// Amounts are rounded only for display; an xpp line shows the percent, not the XP it will
        /// give.
        /// </summary>
        public static string Describe(QReward r)
        {
            switch (r.Type)
            {
                case "xp":
                    return L.F("quest.rw.xp", Mathf.RoundToInt(r.Amount));
                case "xpp":
                    return L.F("quest.rw.xpp", Mathf.RoundToInt(r.Amount));
                case "item":
                    return L.F("quest.rw.item", Mathf.RoundToInt(r.Amount), ItemName(r.Target));
                default:
                    return r.Type;
            }
        }

        private static void Notify(string text, MessageHud.MessageType type)
        {
            // Messages are dropped silently when there is no local player.
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(type, text, 0, null, false);
        }

        // ─── Events ──────────────────────────────────────────────────────────
        public static void OnKill(string prefab, bool boss)
        {
            RpgData d = Plugin.Data;
            if (d == null || !Plugin.QuestsEnabled.Value)
                return;
            string killed = Normalize(prefab);
            foreach (QuestDef q in Tracked(d))
            {
                for (int i = 0; i < q.Objectives.Count; i++)
                {
                    QObjective o = q.Objectives[i];
                    if (o.Type != "kill")
                        continue;
                    string target = Normalize(o.Target);
                    // A target of "*" matches any kill, and "boss" matches when the caller flags
                    // the kill as a boss. Any other target must equal the normalized prefab name.
                    if (target != "*" && target != killed && !(target == "boss" && boss))
                        continue;
                    int have = Stored(d, q, i);
                    // Objectives already at their count are left alone, so progress never goes
                    // past Count.
                    if (have >= o.Count)
                        continue;
                    // Creates the progress array on first use, or grows it when the quest has
                    // gained objectives since it was saved. Resize keeps the existing counts.
                    int[] p = d.QuestProgress.ContainsKey(q.Id) ? d.QuestProgress[q.Id] : new int[q.Objectives.Count];
                    if (p.Length < q.Objectives.Count)
                        Array.Resize(ref p, q.Objectives.Count);
                    p[i] = have + 1;
                    d.QuestProgress[q.Id] = p;
                    // Saves and notifies per increment, e.g. "First Blood: 2/3".
                    d.Save();
                    Notify(Title(q) + ": " + (have + 1) + "/" + o.Count, MessageHud.MessageType.TopLeft);
                }
            }
        }

        // Every two seconds: reload changed files, run the optional-quest day, mark visited biomes
        // and announce quests that became ready to turn in.
        public static void Tick()
        {
            RpgData d = Plugin.Data;
            // Needs loaded data, quests switched on and a local player. The realtime check gives
            // the two-second throttle without allocating anything.
            if (d == null || !Plugin.QuestsEnabled.Value || Player.m_localPlayer == null || Time.realtimeSinceStartup < nextTick)
                return;
            // The next run is scheduled before the work, so a throw below is still retried only
            // after two seconds.
            nextTick = Time.realtimeSinceStartup + 2f;
            try
            {
                // Reloads first, so the rest of the tick sees the current definitions.
                if (File.Exists(FilePath) && File.GetLastWriteTimeUtc(FilePath) != stamp)
                    Load();
                CheckOptionalFile();
                // The biome enum's name, such as "BlackForest", is compared without case with the
                // objective target.
                string biome = Player.m_localPlayer.GetCurrentBiome().ToString();
                // Runs before Tracked is walked, so expired optional quests are already gone from
                // this tick's biome marks and announcements.
                OptionalTick(d);
                foreach (QuestDef q in Tracked(d))
                {
                    for (int i = 0; i < q.Objectives.Count; i++)
                    {
                        QObjective o = q.Objectives[i];
                        // A biome objective is marked once and never cleared by leaving the biome.
                        // Objectives already marked are skipped.
                        if (o.Type != "biome" || Stored(d, q, i) > 0 ||
                            !string.Equals(o.Target, biome, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Same create-or-grow handling of the progress array as in OnKill.
                        int[] p = d.QuestProgress.ContainsKey(q.Id) ? d.QuestProgress[q.Id] : new int[q.Objectives.Count];
                        if (p.Length < q.Objectives.Count)
                            Array.Resize(ref p, q.Objectives.Count);
                        p[i] = 1;
                        d.QuestProgress[q.Id] = p;
                        d.Save();
                    }

                    // Announces each ready quest once until its id is removed from announced. The
                    // check runs after the biome marking above, so a quest finished by reaching a
                    // biome is announced in the same tick.
                    if (!announced.Contains(q.Id) && Complete(d, q))
                    {
                        announced.Add(q.Id);
                        Notify(L.F("quest.ready", Title(q)), MessageHud.MessageType.Center);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Quests.Tick: " + e.Message); }
        }

        /// <summary>
        /// Clears the announcement memory so ready quests are announced again, for example when
        /// another character's data is loaded.
        /// </summary>
        public static void Reset()
        {
            announced.Clear();
        }

        // Takes the delivered items, hands out the rewards (items that don't fit are dropped in front
        // of the player) and marks the quest done.
        public static string Turnin(RpgData d, QuestDef q)
        {
            // Accepts an open campaign quest or an accepted optional one; anything else is refused
            // without side effects.
            if (!Available(d, q) && !IsActiveOptional(d, q))
                return L.T("quest.err.unavailable");
            if (!Complete(d, q))
                return L.T("quest.err.incomplete");
            Player pl = Player.m_localPlayer;
            // Only deliver objectives take items; collect items stay in the inventory. The count
            // removed is the objective's Count, which Complete has already confirmed is present.
            foreach (QObjective o in q.Objectives)
            {
                if (o.Type != "deliver")
                    continue;
                GameObject go = ObjectDB.instance.GetItemPrefab(o.Target);
                pl.GetInventory().RemoveItem(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, o.Count, -1, true);
            }

            // Uses RewardsFor, so optional quests get their difficulty XP first.
            foreach (QReward r in RewardsFor(q))
            {
                switch (r.Type)
                {
                    case "xp":
                        // Fixed XP is truncated to a whole number when cast to long.
                        d.AddXp((long)r.Amount);
                        break;
                    case "xpp":
                        // Scaled from XpForNext at d.Level as it stands when this reward is
                        // reached. Example: XpForNext 1000 and xpp 40 give 400 XP.
                        d.AddXp((long)(RpgData.XpForNext(d.Level) * r.Amount / 100f));
                        break;
                    case "item":
                        GameObject go = ObjectDB.instance.GetItemPrefab(r.Target);
                        if (go == null)
                        {
                            Plugin.Log.LogWarning("Quest reward: unknown item " + r.Target);
                            break;
                        }
                        Inventory inv = pl.GetInventory();
                        int amount = Mathf.RoundToInt(r.Amount);
                        // If the inventory cannot take the whole stack, a copy of the prefab's
                        // item data is dropped one unit in front of and above the player, carrying
                        // the full amount.
                        if (!inv.AddItem(go, amount))
                        {
                            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
                            item.m_dropPrefab = go;
                            ItemDrop.DropItem(item, amount, pl.transform.position + pl.transform.forward + Vector3.up, Quaternion.identity);
                        }
                        break;
                }
            }

            // Only campaign quests are recorded as done; an optional quest just leaves the active
            // list and can be offered again later.
            if (q.Optional)
                FinishOptional(d, q);
            else
                d.QuestsDone.Add(q.Id);
            // Progress is cleared for both kinds, so a repeated optional quest starts from zero.
            d.QuestProgress.Remove(q.Id);
            d.Save();
            Notify(L.F("quest.completed", Title(q)), MessageHud.MessageType.Center);
            Vfx.LevelUp(pl.transform.position);
            // Returns the same text as the on-screen notice.
            return L.F("quest.completed", Title(q));
        }
    }
    // A data-driven quest definition.
    public class QuestDef
    {
        public string Id, Requires, Title, Desc;
        public bool Optional;
        /// <summary>
        /// Only the four values that Difficulty recognizes matter; the parser lowercases whatever
        /// it reads.
        /// </summary>
        public string Difficulty = "easy";
        // The player's level at which this quest becomes available.
        public int MinLevel = 1;
        /// <summary>
        /// Read-only references, so a reload builds new QuestDef objects rather than editing these
        /// lists.
        /// </summary>
        public readonly List<QObjective> Objectives = new List<QObjective>();
        public readonly List<QReward> Rewards = new List<QReward>();
    }
    /// <summary>
    /// Type is lowercased by the parser. Count is the kill, item or level target and defaults to 1;
    /// boss and biome ignore it.
    /// </summary>
    public class QObjective { public string Type, Target; public int Count = 1; }
    /// <summary>
    /// Amount holds XP points for "xp", a percent for "xpp" and a whole count for "item". Target is
    /// used only for items.
    /// </summary>
    public class QReward { public string Type, Target; public float Amount; }
}
