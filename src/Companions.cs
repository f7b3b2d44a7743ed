/*
 * Records the local player's hired companions in two m_customData strings. "VR_Comp" holds
 * comma-separated "userId:id" ZDOIDs, and "VR_CompKind" maps those same keys to a kind. Each
 * companion's own ZDO holds its owner, base position, stay flag and carried cargo. Hire spawns a
 * companion and records it, Loaded records spawned ones that are missing, and Dismiss and death
 * remove them. For each new local player, Tick purges companions not hired this session for 30
 * seconds and respawns the recorded ones once. Patches keep warriors and passive animals from
 * treating each other as enemies, handle deaths and move following warriors along on teleport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Account-bound companions hired near the player, recorded by ZDOID in
    /// the player's custom data together with their kind. A companion follows
    /// the player or stays at its spot, has a base position, and is replaced
    /// by a fresh one when the player loads in.
    /// </summary>
    public static class Companions
    {
        /// <summary>
        /// Reads "VR_Comp" from the local player, not from d. Example: "123:45,678:9" yields two
        /// ids. Entries that do not split into a long and a uint are skipped. The result is empty
        /// when there is no player or no entry.
        /// </summary>
        public static List<ZDOID> Ids(RpgData d)
        {
            var ids = new List<ZDOID>();
            string raw;
            if (Player.m_localPlayer != null
                && Player.m_localPlayer.m_customData.TryGetValue("VR_Comp", out raw))
            {
                foreach (var part in raw.Split(new[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Split(':');
                    long u; uint i;
                    if (kv.Length == 2 && long.TryParse(kv[0], out u)
                        && uint.TryParse(kv[1], out i))
                    {
                        ids.Add(new ZDOID(u, i));
                    }
                }
            }
            return ids;
        }

        // Kind per companion id: "uid:id=kind;...". Missing entries count as
        // a lumberjack.
        private static Dictionary<string, string> Kinds()
        {
            var map = new Dictionary<string, string>();
            string raw;
            if (Player.m_localPlayer != null && Player.m_localPlayer.m_customData.TryGetValue(
                "VR_CompKind", out raw))
            {
                foreach (var part in raw.Split(new[] { ';' },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Split('=');
                    if (kv.Length == 2) { map[kv[0]] = kv[1]; }
                }
            }
            return map;
        }

        /// <summary>
        /// Replaces the whole "VR_CompKind" string. Does nothing when there is no local player.
        /// </summary>
        private static void StoreKinds(Dictionary<string, string> map)
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["VR_CompKind"] = string.Join(";",
                    map.Select(kv => kv.Key + "=" + kv.Value).ToArray());
            }
        }

        /// <summary>
        /// Both records use this same "UserID:ID" form, so they match entry for entry.
        /// </summary>
        private static string Key(ZDOID z) { return z.UserID + ":" + z.ID; }

        public static string KindOf(ZDOID id)
        {
            string k;
            // An unrecorded id falls back to "lumber", which For maps to the lumberjack.
            return Kinds().TryGetValue(Key(id), out k) ? k : "lumber";
        }

        /// <summary>
        /// Removes the id from both records. The RpgData is saved only when it exists.
        /// </summary>
        private static void Forget(ZDOID id)
        {
            var d = Plugin.Data;
            var ids = Ids(d);
            ids.RemoveAll(z => z == id);
            Store(ids);
            var kinds = Kinds();
            kinds.Remove(Key(id));
            StoreKinds(kinds);
            if (d != null) { d.Save(); }
        }

        private static void Store(List<ZDOID> ids)
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["VR_Comp"] = string.Join(",",
                    ids.Select(z => z.UserID + ":" + z.ID).ToArray());
            }
        }

        private static CompanionBrain[] cache = new CompanionBrain[0];
        private static float cacheAt = -99f;

        // Companion brains in the scene, rescanned at most once a second.
        public static CompanionBrain[] Brains()
        {
            if (Time.realtimeSinceStartup - cacheAt > 1f)
            {
                cacheAt = Time.realtimeSinceStartup;
                cache = UnityEngine.Object.FindObjectsOfType<CompanionBrain>();
            }
            // Removes destroyed brains, which the cache can hold for up to a second.
            return cache.Where(b => b != null).ToArray();
        }

        public static GameObject Find(ZDOID id)
        {
            // Tries ZNetScene's instance lookup first, then scans the cached brains by ZDO uid.
            var go = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(id) : null;
            if (go != null) { return go; }
            foreach (var b in Brains())
            {
                var nv = b.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO().m_uid == id)
                {
                    return b.gameObject;
                }
            }
            return null;
        }

        // Companions owned by the current player that are spawned here; any
        // of them missing from the recorded list are added to it.
        public static List<ZDOID> Loaded(RpgData d)
        {
            var spawned = new List<ZDOID>();
            var p = Player.m_localPlayer;
            if (p == null) { return spawned; }
            foreach (var b in Brains())
            {
                var nv = b.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()
                    && nv.GetZDO().GetLong("VR_Owner", 0L) == p.GetPlayerID())
                {
                    spawned.Add(nv.GetZDO().m_uid);
                }
            }
            var ids = Ids(d);
            bool healed = false;
            var kinds = Kinds();
            // Record ones of mine that are not in the list yet, with the kind
            // their brain carries.
            foreach (var b in Brains())
            {
                var nv = b.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !spawned.Contains(nv.GetZDO().m_uid))
                {
                    continue;
                }
                var uid = nv.GetZDO().m_uid;
                // healed marks any change, so saving happens only when a record was added.
                if (!ids.Contains(uid)) { ids.Add(uid); healed = true; }
                if (!kinds.ContainsKey(Key(uid)))
                {
                    // The kind is taken from the brain itself.
                    kinds[Key(uid)] = b.Kind;
                    healed = true;
                }
            }
            if (healed)
            {
                Store(ids);
                StoreKinds(kinds);
                d.Save();
            }
            return spawned;
        }

        public static string Hire(RpgData d, string kind)
        {
            // Checked in this order: availability, then the cap, then the spawn.
            if (Player.m_localPlayer == null || CompanionPiece.For(kind) == null
                || !Plugin.CompanionsEnabled.Value)
            {
                return L.T("comp.err.unavailable");
            }
            // The cap counts recorded ids, including companions that are not currently spawned.
            if (Ids(d).Count >= Plugin.CompanionMax.Value)
            {
                return L.F("comp.err.max", Plugin.CompanionMax.Value);
            }
            // The message key is built from the kind, for example "comp.hired_warrior".
            return Spawn(d, kind) ? L.T("comp.hired_" + kind)
                : L.T("comp.err.unavailable");
        }

        // Creates one companion next to the player and records it.
        private static bool Spawn(RpgData d, string kind)
        {
            var p = Player.m_localPlayer;
            var prefab = CompanionPiece.For(kind);
            if (p == null || prefab == null) { return false; }
            var ids = Ids(d);
            // Ahead of the player by default, else the first spot around it
            // on the ground with no character in the way.
            var pos = p.transform.position + p.transform.forward * 2f;
            // Tries eight directions 45° apart, starting straight ahead and turning about the
            // vertical axis, each 2.5 m out and snapped to the ground. A spot counts as blocked
            // when any collider belonging to a Character lies within 0.8 m of the point 1 m above
            // the ground.
            for (int step = 0; step < 8; step++)
            {
                var dir = Quaternion.Euler(0f, step * 45f, 0f) * p.transform.forward;
                var at = p.transform.position + dir * 2.5f;
                if (ZoneSystem.instance != null)
                {
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                }
                var blocked = Physics.OverlapSphere(at + Vector3.up, 0.8f)
                    .Any(col => col.GetComponentInParent<Character>() != null);
                if (!blocked)
                {
                    pos = at;
                    break;
                }
            }
            // Lifts the spawn 0.3 m above the chosen point.
            pos += Vector3.up * 0.3f;
            var go = UnityEngine.Object.Instantiate(prefab, pos,
                p.transform.rotation);
            var nv = go.GetComponent<ZNetView>();
            Plugin.Log.LogInfo("Companions: hire at " + pos
                + " nview=" + (nv != null) + " valid=" + (nv != null && nv.IsValid()));
            // An invalid view means the object is not networked, so it is destroyed and nothing is
            // recorded.
            if (nv == null || !nv.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return false;
            }
            // The base is the player's position, not the spawn point.
            nv.GetZDO().Set("VR_Base", p.transform.position);
            nv.GetZDO().Set("VR_Owner", p.GetPlayerID());
            ids.Add(nv.GetZDO().m_uid);
            // Marks the companion as hired in this session, so the purge in Tick leaves it alone.
            hiredNow.Add(nv.GetZDO().m_uid);
            Store(ids);
            var kinds = Kinds();
            kinds[Key(nv.GetZDO().m_uid)] = kind;
            StoreKinds(kinds);
            d.Save();
            return true;
        }

        public static string ToggleStay(ZDOID id)
        {
            var go = Find(id);
            if (go == null) { return L.T("comp.err.far"); }
            var nv = go.GetComponent<ZNetView>();
            // Ownership is claimed before the ZDO is written.
            nv.ClaimOwnership();
            var stay = !nv.GetZDO().GetBool("VR_Stay", false);
            nv.GetZDO().Set("VR_Stay", stay);
            var monster = go.GetComponent<MonsterAI>();
            // Only the switch to staying touches MonsterAI. Switching back only clears the flag.
            if (stay && monster != null)
            {
                // Stop following and keep the current spot as the patrol point.
                monster.SetFollowTarget(null);
                // Invokes the private SetPatrolPoint, which uses the current spot.
                HarmonyLib.Traverse.Create(monster).Method("SetPatrolPoint")
                    .GetValue();
            }
            return L.T(stay ? "comp.staying" : "comp.following");
        }

        public static bool Staying(GameObject go)
        {
            var nv = go != null ? go.GetComponent<ZNetView>() : null;
            // False for a null object or a missing or invalid view.
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool("VR_Stay", false);
        }

        // Called from Character.OnDeath: the owning client drops what the
        // companion carried, and the player who hired it forgets it and is
        // told.
        public static void OnDied(CompanionBrain b)
        {
            var nv = b.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { return; }
            // Only the owner of the creature drops its cargo.
            if (nv.IsOwner()) { DropCargo(nv, b.transform.position); }
            var p = Player.m_localPlayer;
            var owner = nv.GetZDO().GetLong("VR_Owner", 0L);
            // Clients other than the hiring player stop here, so only the hirer's records change.
            if (p == null || owner != p.GetPlayerID()) { return; }
            Forget(nv.GetZDO().m_uid);
            p.Message(MessageHud.MessageType.Center,
                L.F("comp.died", b.GetComponent<Humanoid>().m_name), 0, null, false);
        }

        public static void FollowTeleport(Player p, Vector3 pos, Quaternion rot)
        {
            foreach (var c in Brains())
            {
                // Only warrior companions that are following are moved. Staying ones and other
                // kinds stay where they are.
                if (!c.Warrior || Staying(c.gameObject))
                {
                    continue;
                }
                var nv = c.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()
                    && nv.GetZDO().GetLong("VR_Owner", 0L) == p.GetPlayerID())
                {
                    c.TeleportNear(pos, rot * Vector3.forward);
                }
            }
        }

        /// <summary>
        /// Sets the base to the player's current position after claiming ownership. Reports the
        /// companion as too far when it cannot be found.
        /// </summary>
        public static string SetBase(ZDOID id)
        {
            var go = Find(id);
            var p = Player.m_localPlayer;
            if (go == null || p == null) { return L.T("comp.err.far"); }
            var nv = go.GetComponent<ZNetView>();
            nv.ClaimOwnership();
            nv.GetZDO().Set("VR_Base", p.transform.position);
            return L.T("comp.base_set");
        }

        private static void DropCargo(ZNetView nv, Vector3 at)
        {
            // The format is "prefab:amount;..." such as "Wood:20;Stone:5". Entries that are
            // malformed, have an amount of zero or less, or name an unknown prefab are skipped.
            var raw = nv.GetZDO().GetString("VR_Carry", "");
            foreach (var entry in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = entry.Split(':');
                GameObject prefab;
                int amount;
                if (kv.Length == 2 && int.TryParse(kv[1], out amount) && amount > 0
                    && (prefab = ObjectDB.instance != null
                        ? ObjectDB.instance.GetItemPrefab(kv[0]) : null) != null)
                {
                    // Each entry names an item prefab and an amount to drop.
                    var stack = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    // The drop prefab is set so the item on the ground is spawned from that
                    // prefab.
                    stack.m_dropPrefab = prefab;
                    // Drops the stack 0.5 m above the given position.
                    ItemDrop.DropItem(stack, amount, at + Vector3.up * 0.5f,
                        Quaternion.identity);
                }
            }
            // Cleared even when entries were skipped, so the cargo cannot drop twice.
            nv.GetZDO().Set("VR_Carry", "");
        }

        // When a player loads in, for the next 30 seconds every 3 seconds the
        // companions of that player (or of no one) that were not hired in
        // this session are removed, their cargo dropped; on the first pass
        // the recorded ones are spawned afresh.
        private static readonly HashSet<ZDOID> hiredNow = new HashSet<ZDOID>();
        /// <summary>
        /// A change of Player object starts a new window, and a null player resets this so the next
        /// one starts a window too.
        /// </summary>
        private static Player lastPlayer;
        private static float purgeUntil;
        private static float nextPurge;
        private static bool respawnPending;

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null) { lastPlayer = null; return; }
            if (p != lastPlayer)
            {
                lastPlayer = p;
                hiredNow.Clear();
                respawnPending = true;
                // Example: a load at t=100 sets the window end to 130 and the first pass to 103.
                // That gives passes about every 3 s up to 130, roughly ten in all.
                purgeUntil = Time.realtimeSinceStartup + 30f;
                nextPurge = Time.realtimeSinceStartup + 3f;
            }
            if (Time.realtimeSinceStartup > purgeUntil
                || Time.realtimeSinceStartup < nextPurge || Plugin.Data == null)
            {
                return;
            }
            nextPurge = Time.realtimeSinceStartup + 3f;
            List<string> kinds = null;
            // The kinds to respawn are captured before the records are pruned below.
            if (respawnPending)
            {
                respawnPending = false;
                var map = Kinds();
                kinds = Ids(Plugin.Data).Where(id => !hiredNow.Contains(id))
                    .Select(id => { string k; return map.TryGetValue(Key(id), out k) ? k : "lumber"; })
                    .ToList();
            }
            // Scans the scene directly rather than using the one-second brain cache.
            foreach (var b in UnityEngine.Object.FindObjectsOfType<CompanionBrain>())
            {
                var nv = b.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) { continue; }
                var owner = nv.GetZDO().GetLong("VR_Owner", 0L);
                // Companions with no owner (0) are purged along with the player's own.
                if (owner != 0L && owner != p.GetPlayerID()) { continue; }
                // Spares this session's hires, including those respawned on the first pass,
                // because Spawn adds them to hiredNow.
                if (hiredNow.Contains(nv.GetZDO().m_uid)) { continue; }
                // Ownership is claimed before the cargo is cleared and the object destroyed.
                nv.ClaimOwnership();
                DropCargo(nv, b.transform.position);
                ZNetScene.instance.Destroy(b.gameObject);
            }
            // Keep only the entries hired in this session.
            Store(Ids(Plugin.Data).Where(hiredNow.Contains).ToList());
            StoreKinds(Kinds().Where(kv => hiredNow
                .Any(z => Key(z) == kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));
            if (kinds != null)
            {
                // Example: a cap of 3 with one companion hired this session respawns at most 2 of
                // the recorded kinds. A zero or negative count respawns none, and kinds without a
                // prefab are skipped.
                foreach (var kind in kinds.Take(Plugin.CompanionMax.Value - hiredNow.Count))
                {
                    if (CompanionPiece.For(kind) != null)
                    {
                        Spawn(Plugin.Data, kind);
                    }
                }
            }
            // Saves on every pass of the window.
            Plugin.Data.Save();
        }

        public static string Dismiss(RpgData d, ZDOID id)
        {
            var go = Find(id);
            Ids(d);
            // A companion that cannot be found here is only removed from the records.
            if (go == null)
            {
                Forget(id);
                return L.T("comp.removed");
            }
            var nv = go.GetComponent<ZNetView>();
            nv.ClaimOwnership();
            // The cargo is dropped where the companion stands before it is destroyed.
            DropCargo(nv, go.transform.position);
            ZNetScene.instance.Destroy(go);
            Forget(id);
            return L.T("comp.dismissed");
        }
    }

    // Warrior companions and passive animals never count each other as
    // enemies.
    [HarmonyLib.HarmonyPatch(typeof(BaseAI), "IsEnemy",
        new[] { typeof(Character), typeof(Character) })]
    internal static class CompanionOnlyHostiles
    {
        private static bool Warrior(Character c)
        {
            var b = c != null ? c.GetComponent<CompanionBrain>() : null;
            return b != null && b.Warrior;
        }

        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // Only ever turns a true result into false, so no new hostility is created.
            if (!__result) { return; }
            // The check works in both argument orders, so an warrior ignores passive animals and
            // they ignore it.
            if ((Warrior(a) && b.GetFaction() == Character.Faction.AnimalsVeg)
                || (Warrior(b) && a.GetFaction() == Character.Faction.AnimalsVeg))
            {
                __result = false;
            }
        }
    }

    // Death cleanup for companions.
    [HarmonyLib.HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CompanionDeath
    {
        private static void Postfix(Character __instance)
        {
            var b = __instance.GetComponent<CompanionBrain>();
            if (b == null) { return; }
            // Exceptions are logged and kept from leaving the OnDeath postfix.
            try { Companions.OnDied(b); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Companion death: " + e.Message);
            }
        }
    }

    // When the local player teleports, the following warrior companions come
    // along; staying companions keep their post.
    [HarmonyLib.HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class CompanionFollowTeleport
    {
        private static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
        {
            // Acts only on a successful teleport of the local player.
            if (!__result || __instance != Player.m_localPlayer) { return; }
            try { Companions.FollowTeleport(__instance, pos, rot); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Companion teleport: " + e.Message);
            }
        }
    }
}
