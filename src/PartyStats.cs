/*
 * Keeps a party roster on each client and syncs it over routed RPCs. Only the leader edits the
 * roster. An invite opens a 60-second window, RPC_Accept adds the joiner, and joins, leaves and
 * kicks are serialized by Broadcast into a "leader|uid:pid:name|..." string that RPC_State parses
 * on the other members. Register must run first: it wipes old state and binds each handler to its
 * RPC name. Tick drops members missing from the game's player list, Update sends health, stamina
 * and position twice a second, and Share forwards kill XP, which members apply only within range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// A party. The leader (the first to invite while alone, so normally the inviter) owns the
    /// roster and rebroadcasts it to every member. Everything goes over routed RPCs.
    /// </summary>
    public class PartyMember
    {
        /// <summary>
        /// Session id: it is compared against Me and the player list's UserID, and it is the RPC
        /// routing target.
        /// </summary>
        public long Uid;
        public long Pid;
        public string Name;
    }

    public class PartyInvite
    {
        public long From;
        public string Name;
        /// <summary>
        /// Seconds on the Time.realtimeSinceStartup clock.
        /// </summary>
        public float Expires;
    }

    public static class Party
    {
        /// <summary>
        /// Includes the local player, so a count of 1 means "alone" and InParty needs at least two
        /// entries.
        /// </summary>
        public static readonly List<PartyMember> Members = new List<PartyMember>();
        public static long Leader;
        public static PartyInvite Pending;

        // Remember who I accepted an invite from, so their first roster is taken while still valid.
        private static long acceptedFrom;
        /// <summary>
        /// End of the 15-second window in which RPC_State from acceptedFrom is believed.
        /// </summary>
        private static float acceptedUntil;

        private static float nextTick;
        private static float nextStat;
        /// <summary>
        /// Invited uid mapped to the time its invite lapses; RPC_Accept consumes an entry and
        /// refuses uids that are missing or expired.
        /// </summary>
        private static readonly Dictionary<long, float> invited = new Dictionary<long, float>();

        public const string InviteRpc = "VR_PartyInvite";
        public const string AcceptRpc = "VR_PartyAccept";
        public const string StateRpc = "VR_PartyState";
        public const string LeaveRpc = "VR_PartyLeave";
        public const string XpRpc = "VR_PartyXp";
        public const string StatRpc = "VR_PartyStat";

        public static bool Available => Plugin.PartyEnabled.Value && ZNet.instance != null
            && ZRoutedRpc.instance != null && Player.m_localPlayer != null;
        public static long Me => ZDOMan.GetSessionID();
        public static bool InParty => Members.Count > 1;
        /// <summary>
        /// True while alone, which is what lets a solo player send the first invite.
        /// </summary>
        public static bool IsLeader => !InParty || Leader == Me;

        public static bool IsMember(long uid) => Members.Any(m => m.Uid == uid);

        /// <summary>
        /// Also drops received stats and presence timers, so nothing from a previous party lingers.
        /// </summary>
        public static void Clear()
        {
            Members.Clear();
            Stats.Clear();
            missingSince.Clear();
            Leader = 0;
            Pending = null;
            invited.Clear();
            acceptedFrom = 0;
        }

        // Online players other than me, from the game's own list.
        public static List<PartyMember> Online()
        {
            var result = new List<PartyMember>();
            if (ZNet.instance == null) return result;
            // Entries with UserID 0 and the local player are skipped; Pid is left at 0 because the
            // list does not supply it.
            foreach (var player in ZNet.instance.GetPlayerList())
            {
                long uid = player.m_characterID.UserID;
                if (uid == 0 || uid == Me) continue;
                result.Add(new PartyMember { Uid = uid, Name = player.m_name });
            }
            return result;
        }

        /// <summary>
        /// Strips the ':' and '|' separators that Broadcast's payload uses, as well as ';', so a
        /// name cannot add fields or roster entries.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace(";", "").Replace(":", "").Replace("|", "");

        private static void Say(string text)
        {
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text, 0, null);
        }

        /// <summary>
        /// Failures are logged rather than thrown, so a dead target cannot abort a loop over
        /// members.
        /// </summary>
        private static void Send(long uid, string method, params object[] args)
        {
            try { ZRoutedRpc.instance.InvokeRoutedRPC(uid, method, args); }
            catch (Exception e) { Plugin.Log.LogWarning("Party RPC " + method + ": " + e.Message); }
        }

        private static string MyName => Clean(Player.m_localPlayer.GetPlayerName());
        private static long MyPid => Player.m_localPlayer.GetPlayerID();

        // ---- Commands ----

        public static string SendInvite(PartyMember target)
        {
            // Returns a localized message for the caller to show; the checks run in this order, so
            // an unavailable network is reported before leadership or size.
            if (!Available) return L.T("party.unavailable");
            if (!IsLeader) return L.T("party.only_leader");
            if (Members.Count >= Plugin.PartyMaxSize.Value) return L.F("party.full", Plugin.PartyMaxSize.Value);
            if (IsMember(target.Uid)) return L.T("party.already");

            // Forming a party costs nothing -- the first member is you, alone. Two people
            // without it were inviting each other and never able to build one.
            if (!InParty)
            {
                Members.Clear();
                Members.Add(new PartyMember { Uid = Me, Pid = MyPid, Name = MyName });
                Leader = Me;
            }

            // The target has 60 seconds to accept before RPC_Accept ignores it.
            invited[target.Uid] = Time.realtimeSinceStartup + 60f;
            Send(target.Uid, InviteRpc, MyName);
            return L.F("party.invite_sent", target.Name);
        }

        public static void AcceptInvite()
        {
            // Pending is cleared before any check, so a stale or repeated accept uses the invite
            // up exactly once.
            var invite = Pending;
            Pending = null;
            if (invite == null || invite.Expires < Time.realtimeSinceStartup || !Available) return;
            if (InParty) Leave();   // one party at a time; there is no soft way to switch
            // The leader is not yet known here, so RPC_State trusts this sender for the next 15
            // seconds.
            acceptedFrom = invite.From;
            acceptedUntil = Time.realtimeSinceStartup + 15f;
            // The arguments match RPC_Accept's (name, pid) signature.
            Send(invite.From, AcceptRpc, MyName, MyPid);
        }

        public static void Decline() => Pending = null;

        public static void Leave()
        {
            if (!InParty) { Clear(); return; }
            if (Leader == Me)
            {
                // Leaving as leader hands command to the next member in the roster.
                Members.RemoveAll(m => m.Uid == Me);
                // InParty guaranteed at least two members, so one remains after removal. With two
                // members, the other is promoted, gets a one-entry roster and disbands itself, and
                // Broadcast then clears this side too.
                Leader = Members[0].Uid;
                Broadcast();
            }
            else Send(Leader, LeaveRpc, "");
            Clear();
        }

        public static void Kick(long uid)
        {
            if (Leader != Me || uid == Me) return;
            Members.RemoveAll(m => m.Uid == uid);
            // An empty payload reaches the kicked player from the leader, so their RPC_State
            // clears their party.
            Send(uid, StateRpc, "");
            Broadcast();
        }

        // ---- RPC handlers ----

        public static void RPC_Invite(long sender, string name)
        {
            if (!Available) return;
            // Any sender's invite replaces the previous pending one.
            Pending = new PartyInvite { From = sender, Name = name, Expires = Time.realtimeSinceStartup + 60f };
            Say(L.F("party.invited", name));
        }

        public static void RPC_Accept(long sender, string name, long pid)
        {
            if (!Available || Leader != Me) return;
            // The invite is consumed even if the join then fails for size, so the invitee must be
            // invited again.
            if (!invited.TryGetValue(sender, out float expires) || expires < Time.realtimeSinceStartup) return;
            invited.Remove(sender);
            if (Members.Count >= Plugin.PartyMaxSize.Value || IsMember(sender)) return;
            Members.Add(new PartyMember { Uid = sender, Pid = pid, Name = Clean(name) });
            Say(L.F("party.joined", Clean(name)));
            Broadcast();
        }

        public static void RPC_Leave(long sender, string unused)
        {
            if (Leader != Me || !IsMember(sender)) return;
            var who = Members.First(x => x.Uid == sender);
            Members.Remove(who);
            Say(L.F("party.left", who.Name));
            Broadcast();
        }

        public static void RPC_State(long sender, string payload)
        {
            // Only the leader may rewrite the roster; everyone else's state packet is spoofing.
            bool fromLeader = sender == Leader && InParty;
            // Before I've heard of the party I take the roster and Leader from the player whose
            // invite I just accepted, but only for a short while after accepting.
            bool fromInviter = sender == acceptedFrom && Time.realtimeSinceStartup < acceptedUntil;
            if (!fromLeader && !fromInviter) return;

            var incoming = new List<PartyMember>();
            long leader = 0;
            if (!string.IsNullOrEmpty(payload))
            {
                // Example: "5|5:11:Ann|9:22:Bo" yields leader 5 and members (5,11,Ann) and
                // (9,22,Bo). Cells without exactly three fields or with unparsable numbers are
                // skipped. A bad leader cell leaves leader at 0.
                string[] cells = payload.Split('|');
                long.TryParse(cells[0], out leader);
                for (int i = 1; i < cells.Length; i++)
                {
                    string[] f = cells[i].Split(':');
                    if (f.Length != 3) continue;
                    if (!long.TryParse(f[0], out long uid) || !long.TryParse(f[1], out long pid)) continue;
                    incoming.Add(new PartyMember { Uid = uid, Pid = pid, Name = f[2] });
                }
            }

            if (incoming.Count <= 1 || !incoming.Any(m => m.Uid == Me))
            {
                if (InParty) Say(L.T("party.disbanded"));
                Clear();
                return;
            }

            bool joined = !InParty;
            Members.Clear();
            Members.AddRange(incoming);
            Leader = leader;
            // From now on only the announced Leader can send roster updates.
            acceptedFrom = 0;
            if (joined) Say(L.T("party.you_joined"));
        }

        private static void Broadcast()
        {
            // The leader comes first, then one uid:pid:name cell per member, in the same order
            // RPC_State reads them.
            string payload = Leader + "|" + string.Join("|", Members.Select(m => m.Uid + ":" + m.Pid + ":" + Clean(m.Name)).ToArray());
            foreach (var m in Members)
                if (m.Uid != Me) Send(m.Uid, StateRpc, payload);
            // When only the local player is left, the roster is reset to empty.
            if (Members.Count <= 1) Clear();
        }

        // Presence, checked against the game's own player list every 5s.
        public static void Tick()
        {
            // Runs at most every 5 seconds whatever the call rate.
            if (Time.realtimeSinceStartup < nextTick) return;
            nextTick = Time.realtimeSinceStartup + 5f;

            if (Pending != null && Pending.Expires < Time.realtimeSinceStartup) Pending = null;

            if (!InParty || ZNet.instance == null) return;
            var online = new List<long> { Me };
            var onlineNames = new HashSet<string>();
            foreach (var player in ZNet.instance.GetPlayerList())
            {
                if (player.m_characterID.UserID != 0) online.Add(player.m_characterID.UserID);
                // Names are collected too, so a member whose uid is missing from the list still
                // counts as present if their name matches.
                onlineNames.Add(Clean(player.m_name));
            }

            // A member is only dropped after more than 45s of continuous misses.
            float now = Time.realtimeSinceStartup;
            foreach (var m in Members)
            {
                bool present = m.Uid == Me || online.Contains(m.Uid) || onlineNames.Contains(Clean(m.Name));
                // A sighting resets the timer; a miss starts it only the first time, so it
                // measures continuous absence.
                if (present) missingSince.Remove(m.Uid);
                else if (!missingSince.ContainsKey(m.Uid)) missingSince[m.Uid] = now;
            }
            int before = Members.Count;
            // Example: first missed at t=100. The tick at t=145 keeps the member (45 is not > 45),
            // and the tick at t=150 drops them.
            Members.RemoveAll(m => m.Uid != Me && missingSince.ContainsKey(m.Uid)
                && now - missingSince[m.Uid] > 45f);
            foreach (long gone in missingSince.Keys.Where(u => !IsMember(u)).ToList())
                missingSince.Remove(gone);
            // Stats are pruned with the roster so the bars stop showing removed members.
            foreach (long gone in Stats.Keys.Where(u => !IsMember(u)).ToList()) Stats.Remove(gone);

            if (Members.Count <= 1) { Say(L.T("party.disbanded")); Clear(); return; }
            // Every client with the same roster picks the same leader without exchanging messages.
            if (!IsMember(Leader)) Leader = Members.Min(m => m.Uid);  // deterministic: lowest uid leads
            if (Members.Count != before) Say(L.T("party.updated"));
        }

        // ---- Bars and shared XP ----

        public static readonly Dictionary<long, MemberStat> Stats = new Dictionary<long, MemberStat>();
        /// <summary>
        /// Uid mapped to the time it was first seen missing from the player list.
        /// </summary>
        private static readonly Dictionary<long, float> missingSince = new Dictionary<long, float>();

        public static void Update()
        {
            if (!Available || !InParty || Time.realtimeSinceStartup < nextStat) return;
            nextStat = Time.realtimeSinceStartup + 0.5f;   // smooth enough, well under any flood limit
            var player = Player.m_localPlayer;
            foreach (var m in Members)
            {
                if (m.Uid == Me) continue;
                // A package is written per member. The field order must match the reads in
                // RPC_Stat.
                var z = new ZPackage();
                z.Write(player.GetHealth());
                z.Write(player.GetMaxHealth());
                z.Write(player.GetStamina());
                z.Write(player.GetMaxStamina());
                z.Write(player.transform.position);
                Send(m.Uid, StatRpc, z);
            }
        }

        public static void RPC_Stat(long sender, ZPackage z)
        {
            // Packets from non-members are dropped; Time records arrival so the data's age can be
            // judged.
            if (!IsMember(sender)) return;
            Stats[sender] = new MemberStat
            {
                Hp = z.ReadSingle(), MaxHp = z.ReadSingle(),
                Stamina = z.ReadSingle(), MaxStamina = z.ReadSingle(),
                Pos = z.ReadVector3(), Time = Time.realtimeSinceStartup,
            };
        }

        // Sends a kill's shared XP to every other member; each one applies it only if in range.
        public static void Share(float maxHealth, bool boss, Vector3 pos)
        {
            if (!Available || !InParty) return;
            foreach (var m in Members)
            {
                if (m.Uid == Me) continue;
                Send(m.Uid, XpRpc, maxHealth, boss, pos);
            }
        }

        public static void RPC_Xp(long sender, float maxHealth, bool boss, Vector3 pos)
        {
            if (!Available || !IsMember(sender)) return;
            // Range is measured from the receiver's own position to the kill's position.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, pos) > Plugin.PartyRange.Value) return;
            KillRewards.GrantShared(maxHealth, boss, pos);
        }

        public static void Register()
        {
            Clear();  // a stale party must never outlive the world it was formed in
            var r = ZRoutedRpc.instance;
            if (r == null) return;
            r.Register<string>(InviteRpc, RPC_Invite);
            // The explicit delegate casts select the multi-argument Register overloads.
            r.Register(AcceptRpc, (System.Action<long, string, long>)RPC_Accept);
            r.Register<string>(StateRpc, RPC_State);
            r.Register<string>(LeaveRpc, RPC_Leave);
            r.Register(XpRpc, (System.Action<long, float, bool, Vector3>)RPC_Xp);
            r.Register(StatRpc, (System.Action<long, ZPackage>)RPC_Stat);
        }
    }

    /// <summary>
    /// Latest values received from a party member; Time is the local receive time.
    /// </summary>
    public class MemberStat
    {
        public float Hp, MaxHp, Stamina, MaxStamina, Time;
        public Vector3 Pos;
    }
}
