/*
 * Runs a companion NPC in one of three roles chosen by the Warrior and Miner flags: a warrior that
 * follows its owner and leaves combat to the AI, or a lumberjack or miner that gathers wood or ore
 * around a home point and hands it over. Data that must outlive a change of network owner is kept
 * on the ZDO under VR_ keys: owner id, home base, stay flag, cargo and the displayed state. Other
 * fields are per instance and are reset when this client regains ownership. Tick picks one job per
 * call in priority order: leash return, mailing, delivery, loot pickup, chopping, idling. Walk
 * does movement and stall recovery for all of these. A chop spans frames: Chop starts the attack
 * and records the tree, FinishSwing waits out the animation, and OnChopImpact applies damage at
 * most once per swing.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ValheimReforged
{
    // Autonomous worker: lumberjack or miner, tethered to owner.
    public partial class CompanionBrain : MonoBehaviour
    {
        public bool Warrior;
        public bool Miner;
        /// <summary>
        /// Warrior takes precedence over Miner; with neither flag set the role is "lumber".
        /// </summary>
        public string Kind => Warrior ? "warrior" : Miner ? "miner" : "lumber";

        /// <summary>
        /// Written by ChopPoint as a side effect and sent as the hit collider in OnChopImpact,
        /// which calls ChopPoint again just before using it.
        /// </summary>
        private Collider chopCollider;
        private Humanoid humanoid;
        private MonsterAI ai;
        private ZNetView nv;
        /// <summary>
        /// Records whether the previous Tick had network ownership. A change from false to true
        /// makes Tick reload cargo from the ZDO and clear all local targets.
        /// </summary>
        private bool wasOwner;
        private ItemDrop.ItemData animatedWeapon;
        private Component pendingTree;
        /// <summary>
        /// Set 4 s after a swing starts; FinishSwing ends the swing at this time even if no attack
        /// animation was ever reported.
        /// </summary>
        private float attackDeadline;
        /// <summary>
        /// Latched true once the humanoid reports InAttack during the current swing.
        /// </summary>
        private bool sawAttack;
        private bool swingActive;
        /// <summary>
        /// Limits each swing to one damage application, whether or not that impact passes its
        /// checks.
        /// </summary>
        private bool impactConsumed;
        private Vector3 pathDestination;
        /// <summary>
        /// The pathfinder timer is backdated only when the destination moves by more than 1 m, and
        /// nextPathReset throttles that to once every 0.5 s.
        /// </summary>
        private bool hasPathDestination;
        private float nextPathReset;
        private float nextLootScan;
        private ItemDrop lootTarget;
        /// <summary>
        /// Together with progressDistance and progressAt, the state of TrackProgress: which
        /// component is being approached, the best distance so far and when it last improved.
        /// </summary>
        private Component progressTarget;
        private float progressDistance;
        private float progressAt;
        private Mode mode;
        private Component target;
        private float nextSwing;
        private float nextScan;
        /// <summary>
        /// Maximum distance from the arm base, 0.8 m above the feet, to the contact point for
        /// OnChopImpact to land a hit. Chop stops approaching at 1.15 m, which leaves margin for
        /// drift during the swing.
        /// </summary>
        private const float ChopReach = 1.35f;
        /// <summary>
        /// Position of the tree last swung at, used as a second centre for loot searches.
        /// Vector3.zero means none, and Deliver resets it to that after emptying cargo.
        /// </summary>
        private Vector3 lastChop;

        /// <summary>
        /// Not synced. LoadCarry rebuilds it from the cargo, Deliver when anything is carried and
        /// Idle otherwise.
        /// </summary>
        private enum Mode
        {
            Idle,
            Chop,
            Pickup,
            Deliver
        }

        // Owner + inventory helpers.
        private static readonly Regex Wood = new Regex("^(Wood|FineWood|RoundLog|ElderBark|YggdrasilWood)$");
        private static readonly Regex Ore = new Regex("^(Stone|Flint|CopperOre|TinOre|IronScrap|SilverOre|BlackMetalScrap|Obsidian|FlametalOre|FlametalOreNew)$");
        /// <summary>
        /// Looked up by exact parameter types: elapsed time, destination, stop distance and a run
        /// flag. When the lookup fails it is null, and Walk and the warrior leash skip pathfinding.
        /// </summary>
        private static readonly MethodInfo moveTo = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        /// <summary>
        /// Walk backdates this private field by 10 s when its destination changes or its progress
        /// stalls.
        /// </summary>
        private static readonly FieldInfo pathTime = AccessTools.Field(typeof(BaseAI), "m_lastFindPathTime");
        private static readonly MethodInfo unalert = AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
        /// <summary>
        /// Rotations in degrees applied to the stand direction around a trunk in Chop.
        /// approachIndex rises by one on each Walk stall, so repeated stalls try 0°, then 60°, then
        /// -60°, and so on, wrapping after six.
        /// </summary>
        private static readonly float[] ApproachAngles = { 0f, 60f, -60f, 120f, -120f, 180f };
        /// <summary>
        /// One buffer shared by ClearApproach and OnChopImpact's line check; hits past the 32nd are
        /// not examined.
        /// </summary>
        private static readonly RaycastHit[] castHits = new RaycastHit[32];
        private Regex Loot => Miner ? Ore : Wood;
        /// <summary>
        /// Returns null when the owner id stored on the ZDO matches no player currently in
        /// GetAllPlayers.
        /// </summary>
        private Player OwnerPlayer()
        {
            long owner = nv.GetZDO().GetLong("VR_Owner", 0);
            return Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerID() == owner);
        }
        public float Health => humanoid == null ? 0f : humanoid.GetHealth();
        public float MaxHealth => humanoid == null ? 0f : humanoid.GetMaxHealth();
        /// <summary>
        /// Unlike Carried, which sums the local dictionary, this parses the ZDO string directly, so
        /// it reflects saved cargo even before LoadCarry has run here. Each name:count entry with
        /// an integer count is summed; for example "Wood:12;Stone:3" gives 15.
        /// </summary>
        public int Cargo
        {
            get
            {
                int total = 0;
                if (nv == null || !nv.IsValid()) return 0;
                foreach (string e in nv.GetZDO().GetString("VR_Carry", "").Split(';'))
                {
                    string[] p = e.Split(':');
                    if (p.Length == 2 && int.TryParse(p[1], out int n)) total += n;
                }
                return total;
            }
        }
        /// <summary>
        /// Logs only when the companion debug setting is on.
        /// </summary>
        private static void Dbg(string m) { if (Plugin.CompanionDebug.Value) Plugin.Log.LogInfo(m); }
        private void Awake()
        {
            humanoid = GetComponent<Humanoid>();
            ai = GetComponent<MonsterAI>();
            nv = GetComponent<ZNetView>();
        }
        /// <summary>
        /// Empty when there is no valid network view.
        /// </summary>
        public string State => nv != null && nv.IsValid() ? nv.GetZDO().GetString("VR_State", "") : "";
        /// <summary>
        /// With no VR_Base stored, home falls back to the worker's current position and so moves
        /// with it.
        /// </summary>
        private Vector3 Base => nv.GetZDO().GetVec3("VR_Base", transform.position);
        private int Carried => carry.Values.Sum();
        /// <summary>
        /// Rebuilds carry from the ZDO, keeping only names that match this role's loot pattern and
        /// positive counts. For a lumber worker, "Wood:5;CopperOre:2;Wood:0" loads Wood=5, since
        /// the ore does not match and the zero entry is dropped. The mode then becomes Deliver if
        /// anything was loaded, so a worker picked up mid-trip resumes its delivery.
        /// </summary>
        private void LoadCarry()
        {
            carry.Clear();
            foreach (string e in nv.GetZDO().GetString("VR_Carry", "").Split(';'))
            {
                string[] p = e.Split(':');
                if (p.Length == 2 && Loot.IsMatch(p[0]) && int.TryParse(p[1], out int n) && n > 0) carry[p[0]] = n;
            }
            mode = Carried > 0 ? Mode.Deliver : Mode.Idle;
            Dbg("Companion " + nv.GetZDO().m_uid + ": loaded cargo=" + Carried);
        }
        /// <summary>
        /// Writes the name:count;name:count format that LoadCarry and Cargo parse. An empty
        /// dictionary writes an empty string.
        /// </summary>
        private void SaveCarry() => nv.GetZDO().Set("VR_Carry", string.Join(";", carry.Select(kv => kv.Key + ":" + kv.Value).ToArray()));

        private readonly Dictionary<string, int> carry = new Dictionary<string, int>();
        /// <summary>
        /// Maps a component to the time until which searches skip it. Tick's one-second scan drops
        /// entries that have expired or whose object was destroyed.
        /// </summary>
        private readonly Dictionary<Component, float> ignored = new Dictionary<Component, float>();
        private bool Ignored(Component c) => ignored.TryGetValue(c, out float until) && Time.time < until;

        /// <summary>
        /// The clock restarts on a new component, or when the distance drops more than 0.5 m below
        /// the best so far. For example, with a best of 8.0 m, reaching 7.6 m does not count as
        /// progress but 7.4 m does. After 20 s with no progress the component is ignored for 60 s,
        /// cleared as the target and the worker stops, and the method returns false. OnChopImpact
        /// also resets the clock, so a tree being hit from a fixed spot is not dropped.
        /// </summary>
        private bool TrackProgress(Component c, float distance)
        {
            if (progressTarget != c || distance < progressDistance - 0.5f)
            {
                progressTarget = c; progressDistance = distance; progressAt = Time.time;
            }
            if (Time.time - progressAt < 20f) return true;
            ignored[c] = Time.time + 60f;
            Dbg("Companion " + nv.GetZDO().m_uid + ": skipping stalled target=" + c.name + " distance=" + distance.ToString("0.0"));
            if (target == c) target = null;
            progressTarget = null;
            humanoid.SetMoveDir(Vector3.zero);
            return false;
        }

        // Walk toward a point, with stall detection and sidesteps around obstacles.
        private Vector3 walkGoal, sidestepPoint, swingAim;
        /// <summary>
        /// walkBestDistance is the closest horizontal distance reached to walkGoal, and
        /// walkProgressAt is when that last improved by more than 0.15 m; sidestepUntil is when the
        /// current sidestep gives up.
        /// </summary>
        private float walkBestDistance, walkProgressAt, sidestepUntil, nextAttackDiagnostic;
        private bool hasWalkGoal;
        /// <summary>
        /// Latched by Tick while the worker is walking back to its owner.
        /// </summary>
        private bool leashed;
        private int sidestepAttempts, approachIndex;
        /// <summary>
        /// Read only by the periodic tick log.
        /// </summary>
        private string phase = "idle";
        /// <summary>
        /// Returns true only once the worker is within dist of point on the horizontal plane;
        /// otherwise it issues a movement order for this frame and returns false. Stall recovery,
        /// sidestepping and direct steering are chosen before falling back to the game's
        /// pathfinder.
        /// </summary>
        private bool Walk(float dt, Vector3 point, float dist)
        {
            phase = "walk";
            float horizontal = Utils.DistanceXZ(transform.position, point);
            // A goal that moves by more than 1 m counts as new, which resets stall tracking and
            // the sidestep budget.
            if (!hasWalkGoal || Utils.DistanceXZ(walkGoal, point) > 1f)
            {
                hasWalkGoal = true; walkGoal = point; walkBestDistance = horizontal;
                walkProgressAt = Time.time; sidestepAttempts = 0; sidestepUntil = 0f;
            }
            if (horizontal < walkBestDistance - 0.15f) { walkBestDistance = horizontal; walkProgressAt = Time.time; }
            // A sidestep runs for up to 2 s or until within 0.2 m of its point, and is dropped
            // early if the straight line to it becomes blocked.
            if (Time.time < sidestepUntil && Utils.DistanceXZ(transform.position, sidestepPoint) > 0.2f)
            {
                phase = "sidestep";
                if (ClearApproach(sidestepPoint)) { TurnTowards(sidestepPoint, dt); ai.MoveTowards(sidestepPoint - transform.position, false); return false; }
                sidestepUntil = 0f;
            }
            // Five seconds without progress: rotate the approach angle used by Chop, ask for a
            // fresh path, and try a sidestep.
            if (Time.time - walkProgressAt > 5f)
            {
                walkProgressAt = Time.time; approachIndex++;
                pathTime?.SetValue(ai, Time.time - 10f);
                if (sidestepAttempts < 2 && ZoneSystem.instance != null)
                {
                    Vector3 toward = point - transform.position; toward.y = 0f;
                    // Unity's left-handed cross product of up and the travel direction points to
                    // the worker's right.
                    Vector3 lateral = Vector3.Cross(Vector3.up, toward.normalized);
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        // Sides alternate by attempt count: with no previous sidesteps it tries
                        // 1.2 m right, then left; after one sidestep it tries left first, then
                        // right.
                        Vector3 cand = transform.position + lateral * ((sidestepAttempts + attempt) % 2 == 0 ? 1.2f : -1.2f);
                        float g = ZoneSystem.instance.GetGroundHeight(cand);
                        // Skips candidates whose ground is more than 0.6 m above or below the
                        // worker.
                        if (Mathf.Abs(g - transform.position.y) > 0.6f) continue;
                        cand.y = g;
                        if (ClearApproach(cand)) { sidestepPoint = cand; sidestepUntil = Time.time + 2f; break; }
                    }
                    // Only the first two stalls on the same goal can sidestep. Later stalls still
                    // rotate the angle and request a new path.
                    sidestepAttempts++;
                }
                Dbg("Companion " + nv.GetZDO().m_uid + ": retry route distance=" + horizontal.ToString("0.00") + " sidestep=" + (sidestepUntil > Time.time));
            }
            Vector3 to = point - transform.position;
            to.y = 0f;
            if (to.magnitude <= dist)
            {
                humanoid.SetMoveDir(Vector3.zero);
                return true;
            }
            // Within 3 m and with a clear straight line, the worker steers directly and bypasses
            // the pathfinder.
            if (to.magnitude <= 3f && ClearApproach(point))
            {
                TurnTowards(point, dt);
                ai.MoveTowards(to.normalized, false);
                return false;
            }
            if (moveTo == null)
            {
                humanoid.SetMoveDir(Vector3.zero);
                return false;
            }
            // If the throttle blocks a reset, pathDestination is left unchanged, so the reset is
            // tried again on a later call.
            if (!hasPathDestination || Vector3.Distance(pathDestination, point) > 1f)
            {
                if (Time.time >= nextPathReset)
                {
                    pathTime?.SetValue(ai, Time.time - 10f);
                    pathDestination = point;
                    hasPathDestination = true;
                    nextPathReset = Time.time + 0.5f;
                }
            }
            // Runs only while the target is more than 4 m away.
            moveTo.Invoke(ai, new object[] { dt, point, dist, to.magnitude > 4f });
            return false;
        }

        /// <summary>
        /// Sphere casts along the horizontal line at 0.45 m and 1.0 m above the feet, with 80% of
        /// the humanoid radius and at least 0.15 m. Only the worker's own colliders and item drops
        /// are ignored; any other hit, including the tree being approached, makes the line count as
        /// blocked.
        /// </summary>
        private bool ClearApproach(Vector3 point)
        {
            Vector3 path = point - transform.position;
            path.y = 0f;
            float radius = Mathf.Max(0.15f, humanoid.GetRadius() * 0.8f);
            for (int height = 0; height < 2; height++)
            {
                Vector3 start = transform.position + Vector3.up * (height == 0 ? 0.45f : 1.0f);
                int count = Physics.SphereCastNonAlloc(start, radius, path.normalized, castHits, path.magnitude, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    Collider collider = castHits[i].collider;
                    if (collider.transform.IsChildOf(transform) || collider.GetComponentInParent<ItemDrop>() != null) continue;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns at the humanoid's turn speed or 180°/s, whichever is faster. It writes both the
        /// transform and the rigidbody so the two stay in step, and also turns off running. Offsets
        /// under about 3 cm horizontally are ignored.
        /// </summary>
        private void TurnTowards(Vector3 point, float dt)
        {
            Vector3 toward = point - transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.001f) return;
            humanoid.SetLookDir(toward.normalized);
            humanoid.SetRun(false);
            Rigidbody body = GetComponent<Rigidbody>();
            Quaternion rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(toward), Mathf.Max(180f, humanoid.m_turnSpeed) * dt);
            transform.rotation = rotation;
            if (body != null) body.rotation = rotation;
        }

        /// <summary>
        /// Writes only when the value changes.
        /// </summary>
        private void SetState(string s) { if (nv.GetZDO().GetString("VR_State", "") != s) nv.GetZDO().Set("VR_State", s); }

        // Warrior: follows its owner and fights with the AI's own logic.
        // Returns false while the tether is pulling it back to the owner.
        public bool WarriorTick(float dt)
        {
            // Reports no tether whenever it cannot act: no valid owned view, no AI or humanoid,
            // dead, or owner not loaded.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || ai == null || humanoid == null || humanoid.IsDead()) return true;
            long owner = nv.GetZDO().GetLong("VR_Owner", 0);
            Player ownerPlayer = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerID() == owner);
            if (ownerPlayer == null) return true;
            // With VR_Stay set, the follow target is cleared and the AI keeps to its own
            // targeting; the state only reports whether it has a target.
            if (nv.GetZDO().GetBool("VR_Stay", false))
            {
                if (ai.GetFollowTarget() != null) ai.SetFollowTarget(null);
                SetState(ai.HaveTarget() ? "fight" : "stay");
                return true;
            }
            if (ai.GetFollowTarget() != ownerPlayer.gameObject) ai.SetFollowTarget(ownerPlayer.gameObject);
            float distance = Utils.DistanceXZ(transform.position, ownerPlayer.transform.position);
            // Beyond 50 m the warrior teleports instead of walking. Returning false tells the
            // caller the tether is active.
            if (distance > 50f) { TeleportNear(ownerPlayer.transform.position, ownerPlayer.transform.forward); return false; }
            if (distance > Plugin.CompanionLeash.Value)
            {
                // Both AI target fields are cleared on every call beyond the leash, so the move
                // toward the owner is issued with no combat target set. The move stops at 3 m and
                // runs when the owner is more than 6 m away.
                Traverse.Create(ai).Field("m_targetCreature").SetValue(null);
                Traverse.Create(ai).Field("m_targetStatic").SetValue(null);
                SetState("follow");
                if (moveTo != null) moveTo.Invoke(ai, new object[] { dt, ownerPlayer.transform.position, 3f, distance > 6f });
                return false;
            }
            SetState(ai.HaveTarget() ? "fight" : "follow");
            return true;
        }
        /// <summary>
        /// Places the companion 2 m behind the given facing, snapped to the ground plus 0.3 m. For
        /// example, an owner at x=10, z=0 facing +z gives x=10, z=-2. Ownership is claimed before
        /// the transform, rigidbody and ZDO positions are written and velocity is zeroed, and both
        /// AI targets are cleared.
        /// </summary>
        public void TeleportNear(Vector3 pos, Vector3 forward)
        {
            Vector3 to = pos - forward.normalized * 2f + Vector3.up * 0.3f;
            if (ZoneSystem.instance != null) to.y = ZoneSystem.instance.GetGroundHeight(to) + 0.3f;
            nv.ClaimOwnership();
            Traverse.Create(ai).Field("m_targetCreature").SetValue(null);
            Traverse.Create(ai).Field("m_targetStatic").SetValue(null);
            transform.position = to;
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb != null) { rb.position = to; rb.velocity = Vector3.zero; }
            nv.GetZDO().SetPosition(to);
        }
        private float nextLog;
        /// <summary>
        /// Arm-to-contact distance from the last Chop call, also shown in the tick log.
        /// </summary>
        private float lastDist;
        /// <summary>
        /// Per-frame worker logic. Each call commits to at most one job and returns.
        /// </summary>
        public void Tick(float dt)
        {
            if (Time.time > nextLog)
            {
                nextLog = Time.time + 10f;
                Dbg("Companion tick: id=" + (nv != null && nv.IsValid() ? nv.GetZDO().m_uid.ToString() : "none")
                    + " owner=" + (nv != null && nv.IsValid() && nv.IsOwner())
                    + " mode=" + mode + " phase=" + phase + " carried=" + Carried
                    + " target=" + (target != null && target ? target.name : "none")
                    + " dist=" + lastDist.ToString("0.0"));
            }
            // Losing ownership clears wasOwner, so the next regain reloads cargo instead of
            // trusting stale local state.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) { wasOwner = false; return; }
            if (humanoid == null || humanoid.IsDead()) return;
            if (!wasOwner)
            {
                LoadCarry();
                target = null; progressTarget = null; nextDelivery = 0f; swingActive = false;
                pendingTree = null; lootTarget = null; hasPathDestination = false; hasWalkGoal = false;
                wasOwner = true;
            }
            // Clear the alert latch every tick so the worker keeps moving.
            if (ai.IsAlerted()) unalert?.Invoke(ai, new object[] { false });
            // A chop swing runs to completion.
            if (swingActive) { FinishSwing(dt); return; }
            // Issue no new orders while an attack is playing.
            if (humanoid.InAttack()) { humanoid.SetMoveDir(Vector3.zero); return; }

            // Slow passive regen.
            if (humanoid.GetHealth() < humanoid.GetMaxHealth()) humanoid.Heal(dt * 2f, false);

            // Leash: too far from the owner, drop the job and walk back toward them.
            Player ownerPlayer = OwnerPlayer();
            // Once the leash trips, leashed keeps the worker returning until Walk arrives within
            // half the leash. With a 30 m leash it turns back past 30 m and walks until within 15
            // m, which keeps it from flickering at the boundary.
            if (ownerPlayer != null && (leashed || Utils.DistanceXZ(transform.position, ownerPlayer.transform.position) > Plugin.CompanionWorkerLeash.Value))
            {
                target = null; lootTarget = null;
                SetState("follow");
                leashed = !Walk(dt, ownerPlayer.transform.position, Plugin.CompanionWorkerLeash.Value * 0.5f);
                return;
            }
            float radius = Plugin.CompanionRadius.Value;
            // Floors the configured capacity with a minimum of 1; 49.7 gives 49 and 0.4 gives 1.
            int capacity = Mathf.Max(1, Mathf.FloorToInt(Plugin.CompanionCapacity.Value));
            Vector3 home = Base;
            // Sticky target: keep it while it is within the radius of home or of the worker.
            if (target != null && Vector3.Distance(target.transform.position, home) > radius + 2f
                && Vector3.Distance(target.transform.position, transform.position) > radius + 2f) target = null;

            // Mail the cargo once enough has been gathered.
            if (Carried >= Plugin.CompanionMailAt.Value && CanMail()) { MailCargo(); return; }
            bool mailing = CanMail();
            // No mail: carry up to capacity, then head home and deliver.
            if (!mailing && (Carried >= capacity || mode == Mode.Deliver && Carried > 0)) { Deliver(dt, home); return; }

            // Rescan at a fixed cadence rather than every tick.
            if (Time.time >= nextScan)
            {
                // The ignored list is purged and a new target chosen only here, once per second.
                // The !(target) test also catches Unity objects that were destroyed.
                nextScan = Time.time + 1f;
                foreach (Component c in ignored.Keys.ToList())
                    if (c == null || ignored[c] <= Time.time) ignored.Remove(c);
                if (target == null || !(target))
                {
                    // Search around home first, then around the worker.
                    target = FindTree(home, radius) ?? FindTree(transform.position, radius);
                    // A new target starts again from the head-on approach angle.
                    approachIndex = 0;
                }
            }
            // Commit to a loot pile once chosen.
            if (lootTarget != null && (Ignored(lootTarget) || (Vector3.Distance(lootTarget.transform.position, home) > radius + 2f && Vector3.Distance(lootTarget.transform.position, transform.position) > 14f))) lootTarget = null;
            // Searches around the worker every 0.35 s, then around the last chopped tree if
            // nothing is found there.
            if (lootTarget == null && Time.time >= nextLootScan) { nextLootScan = Time.time + 0.35f; lootTarget = FindLoot(transform.position); if (lootTarget == null && lastChop != Vector3.zero) lootTarget = FindLoot(lastChop); }
            ItemDrop loot = lootTarget;
            // Loot comes before chopping, so drops from the last hit are picked up before the next
            // swing.
            if (loot != null)
            {
                mode = Mode.Pickup; SetState("pickup");
                Vector3 pile = loot.transform.position;
                float distance = Vector3.Distance(transform.position, pile);
                if (!TrackProgress(loot, distance)) return;
                // Pickup triggers within 1.6 m in 3D, while Walk stops at 1.2 m horizontally, so
                // arriving always allows a pickup unless the pile sits high above or below.
                if (distance < 1.6f) { humanoid.SetMoveDir(Vector3.zero); Collect(loot); }
                else Walk(dt, pile, 1.2f);
                return;
            }
            if (target != null && target)
            {
                mode = Mode.Chop; SetState("chop");
                Chop(dt);
            }
            else if (Carried > 0 && CanMail()) { MailCargo(); }
            else if (Carried > 0) { mode = Mode.Deliver; Deliver(dt, home); }
            else
            {
                mode = Mode.Idle; SetState("idle");
                // When idle it returns to within 4 m of home if more than 7 m away, unless mail is
                // usable.
                if (!mailing && Vector3.Distance(transform.position, home) > 7f) Walk(dt, home, 4f);
                else humanoid.SetMoveDir(Vector3.zero);
            }
        }

        // Nearest tree (or rock for miners) that stays within the worker leash of the owner.
        private Component FindTree(Vector3 home, float radius)
        {
            Component best = null; float bestDist = float.MaxValue;
            Player op = OwnerPlayer();
            float leash = Plugin.CompanionWorkerLeash.Value;
            foreach (Collider c in Physics.OverlapSphere(home, radius))
            {
                Component tree;
                if (Miner) { tree = c.GetComponentInParent<MineRock5>(); if (tree == null) tree = c.GetComponentInParent<MineRock>(); }
                else { tree = c.GetComponentInParent<TreeBase>(); if (tree == null) tree = c.GetComponentInParent<TreeLog>(); }
                if (tree == null || Ignored(tree)) continue;
                if (op != null && Utils.DistanceXZ(tree.transform.position, op.transform.position) > leash) continue;
                float d = Vector3.Distance(transform.position, tree.transform.position);
                if (d < bestDist) { bestDist = d; best = tree; }
            }
            return best;
        }

        /// <summary>
        /// Returns false, leaving point at the arm base, when no enabled, active, non-trigger
        /// collider gives a point. Sets chopCollider to the collider that gave the best point.
        /// </summary>
        private bool ChopPoint(Component tree, out Vector3 point)
        {
            // Nearest point on any solid collider to the arm base.
            Vector3 armBase = transform.position + Vector3.up * 0.8f;
            point = armBase;
            float bestDist = float.MaxValue;
            foreach (Collider c in tree.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
                Vector3 p;
                // Unity's Collider.ClosestPoint does not support non-convex mesh colliders, so
                // these are measured by a ray aimed at the bounds centre at arm height, clamped 5
                // cm inside the bounds. The ray runs past the centre by the bounds diagonal so it
                // can reach the far surface.
                if (c is MeshCollider mesh && !mesh.convex)
                {
                    // Concave mesh: raycast from the arm toward the collider's centre at arm height.
                    Vector3 aimAt = c.bounds.center;
                    aimAt.y = Mathf.Clamp(armBase.y, c.bounds.min.y + 0.05f, c.bounds.max.y - 0.05f);
                    Vector3 along = aimAt - armBase;
                    if (!c.Raycast(new Ray(armBase, along.normalized), out RaycastHit hit,
                        along.magnitude + c.bounds.size.magnitude)) continue;
                    p = hit.point;
                }
                else p = c.ClosestPoint(armBase);
                float d = Vector3.Distance(armBase, p);
                if (d < bestDist) { bestDist = d; point = p; chopCollider = c; }
            }
            return bestDist < float.MaxValue;
        }
        // Flat-plane facing test shared by swing admission and impact validation.
        private bool Facing(Vector3 point)
        {
            Vector3 aim = point - transform.position;
            aim.y = 0f;
            // Passes within 25° on the horizontal plane; a point within 0.1 m of the worker always
            // passes.
            return aim.sqrMagnitude < 0.01f || Vector3.Angle(transform.forward, aim) < 25f;
        }
        // Centre of the collider nearest the contact point, at the worker's height.
        private Vector3 TreeAim(Component tree, Vector3 contact)
        {
            // Falls back to the tree's root position when it has no usable collider. SqrDistance
            // is zero for a contact inside a bounds box, so that collider wins.
            Vector3 impact = tree.transform.position;
            float closest = float.MaxValue;
            foreach (Collider c in tree.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
                float d = c.bounds.SqrDistance(contact);
                if (d < closest) { closest = d; impact = c.bounds.center; }
            }
            impact.y = transform.position.y;
            return impact;
        }
        private float TreeHealth(Component tree)
        {
            ZNetView n = tree.GetComponent<ZNetView>();
            // -1 for a missing or invalid view, which callers treat as dead.
            if (n == null || !n.IsValid()) return -1f;
            if (tree is TreeBase b) return n.GetZDO().GetFloat(ZDOVars.s_health, b.m_health);
            if (tree is TreeLog l) return n.GetZDO().GetFloat(ZDOVars.s_health, l.m_health);
            // Rocks and other non-tree targets always pass this check.
            return 1f; // unknown destructible, leave it to the engine
        }
        private void Chop(float dt)
        {
            phase = "approach tree";
            Vector3 point;
            if (!ChopPoint(target, out point))
            {
                // No usable collider: put it down for a while rather than dropping it
                // instantly (instant drop re-found it every scan, looping forever).
                ignored[target] = Time.time + 60f;
                target = null; return;
            }
            Vector3 armBase = transform.position + Vector3.up * 0.8f;
            lastDist = Vector3.Distance(armBase, point);
            if (!TrackProgress(target, lastDist)) return;
            // Stand point: 0.55 m out from the contact, along the direction from the contact
            // toward the worker, turned by the current approach angle. If the worker is due south
            // and approachIndex is 1, it stands 60° around the trunk from south.
            if (lastDist > 1.15f)
            {
                Vector3 outward = transform.position - point; outward.y = 0f;
                outward = Quaternion.Euler(0f, ApproachAngles[approachIndex % ApproachAngles.Length], 0f) * outward.normalized;
                Vector3 stand = point + outward * 0.55f;
                stand.y = transform.position.y;
                Walk(dt, stand, 0.1f); // reach is from the ARM BASE, so face-to-trunk distance must stay well under ChopReach
                return;
            }
            humanoid.SetMoveDir(Vector3.zero);
            Vector3 aim = TreeAim(target, point);
            phase = "face tree";
            TurnTowards(aim, dt);
            if (!Facing(aim)) return;
            phase = "cooldown";
            if (Time.time < nextSwing) return;
            // The cooldown is set before the tool and health checks, so a failed attempt also
            // waits a full interval.
            nextSwing = Time.time + Plugin.CompanionChopInterval.Value;
            if (!PrepareTool()) return;
            // Verify the tree is still there and alive before committing to a swing.
            if (TreeHealth(target) <= 0f) { target = null; return; }
            // Commit to this tree for the whole swing.
            pendingTree = target;
            // Stored in the tree's local space so FinishSwing and OnChopImpact recompute it from
            // the tree's current transform.
            swingAim = target.transform.InverseTransformPoint(aim);
            swingActive = true;
            impactConsumed = false;
            sawAttack = false;
            attackDeadline = Time.time + 4f;
            // No target is passed, so the attack itself applies no chop damage.
            if (!humanoid.StartAttack(null, false)) // damage is dealt by OnChopImpact
            {
                phase = "attack refused";
                if (Time.time >= nextAttackDiagnostic)
                {
                    nextAttackDiagnostic = Time.time + 5f;
                    Dbg("Companion " + nv.GetZDO().m_uid + ": StartAttack refused: inAttack=" + humanoid.InAttack()
                        + " canMove=" + humanoid.CanMove() + " stagger=" + humanoid.IsStaggering()
                        + " knockback=" + humanoid.IsKnockedBack() + " dodge=" + humanoid.InDodge());
                }
                swingActive = false; pendingTree = null;
                return;
            }
            phase = "swing";
            lastChop = target.transform.position;
        }

        /// <summary>
        /// Example: if the attack has not yet registered, this waits up to 4 s; once it has been
        /// seen and then ends, the swing closes on that frame.
        /// </summary>
        private void FinishSwing(float dt)
        {
            // Keep turning toward the swing aim while the weapon is in motion.
            humanoid.SetMoveDir(Vector3.zero);
            if (pendingTree != null) TurnTowards(pendingTree.transform.TransformPoint(swingAim), dt);
            sawAttack |= humanoid.InAttack();
            // The swing is over once the attack has been seen and has ended, or at the
            // deadline. Damage comes only from OnChopImpact.
            if ((!sawAttack || humanoid.InAttack()) && Time.time < attackDeadline) return;
            if (!impactConsumed) Plugin.Log.LogWarning("Companion " + nv.GetZDO().m_uid + ": attack ended without impact event; no damage applied");
            pendingTree = null;
            swingActive = false;
        }

        // The swing's hit frame: re-validate and damage the pending target once.
        public void OnChopImpact()
        {
            // impactConsumed is set before any validation, so a swing whose impact fails a check
            // still uses up its one impact.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || humanoid.IsDead() || !swingActive || impactConsumed) return;
            impactConsumed = true;
            Component tree = pendingTree;
            if (tree == null || TreeHealth(tree) <= 0f) return;
            Vector3 point;
            if (!ChopPoint(tree, out point)) { LogMiss("no collider"); return; }
            Vector3 aim = tree.transform.TransformPoint(swingAim);
            if (!Facing(aim)) { LogMiss("facing angle=" + Vector3.Angle(transform.forward, aim - transform.position).ToString("0.0")); return; }
            Vector3 armBase = transform.position + Vector3.up * 0.8f;
            // Reach is measured from the arm base to the freshly recomputed contact point, against
            // ChopReach.
            if (Vector3.Distance(armBase, point) > ChopReach) { LogMiss("out of reach"); return; }
            // Nothing may block the line from the arm to the hit point.
            int blocked = Physics.RaycastNonAlloc(armBase, (point - armBase).normalized, castHits,
                Vector3.Distance(armBase, point), ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < blocked; i++)
            {
                Collider hit = castHits[i].collider;
                // Only the worker's own colliders and the tree's colliders may lie on the line.
                if (hit.transform.IsChildOf(transform) || hit.transform.IsChildOf(tree.transform)) continue;
                LogMiss("blocked by " + hit.name); return;
            }
            HitData hitData = new HitData();
            // Miners deal pickaxe damage and lumber workers chop damage, both set to the
            // configured amount, with tool tier 10.
            if (Miner) hitData.m_damage.m_pickaxe = Plugin.CompanionDamage.Value; else hitData.m_damage.m_chop = Plugin.CompanionDamage.Value;
            hitData.m_hitCollider = chopCollider;
            hitData.m_toolTier = 10;
            hitData.m_point = point;
            hitData.m_dir = (point - armBase).normalized;
            hitData.SetAttacker(humanoid);
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            // Plays the equipped weapon's trigger and hit effects when a weapon is held.
            weapon?.m_shared.m_triggerEffect.Create(armBase, transform.rotation);
            weapon?.m_shared.m_hitEffect.Create(point, Quaternion.identity);
            (tree as IDestructible).Damage(hitData);
            // A landed hit counts as progress.
            progressAt = Time.time;
            Dbg("Companion " + nv.GetZDO().m_uid + ": chop impact distance=" + Vector3.Distance(armBase, point).ToString("0.00"));
        }

        private void LogMiss(string reason)
        {
            Dbg("Companion " + nv.GetZDO().m_uid + ": chop skipped: " + reason);
        }

        /// <summary>
        /// Searches 12 m around the given centre for drops whose prefab name matches this role's
        /// pattern. It picks the one nearest the worker, not the centre.
        /// </summary>
        private ItemDrop FindLoot(Vector3 around)
        {
            ItemDrop best = null; float bestDist = float.MaxValue;
            foreach (Collider c in Physics.OverlapSphere(around, 12f))
            {
                ItemDrop d = c.GetComponentInParent<ItemDrop>();
                if (d == null || Ignored(d) || !Loot.IsMatch(Utils.GetPrefabName(d.gameObject))) continue;
                float dist = Vector3.Distance(transform.position, d.transform.position);
                if (dist < bestDist) { bestDist = dist; best = d; }
            }
            return best;
        }

        /// <summary>
        /// Ownership of the drop is claimed first; if it is not granted on this call, nothing is
        /// taken and a later tick retries. Take = min(stack, capacity - carried): with capacity 50,
        /// 45 carried and a stack of 20, it takes 5 and saves the stack as 15. A whole stack is
        /// destroyed instead.
        /// </summary>
        private void Collect(ItemDrop d)
        {
            string name = Utils.GetPrefabName(d.gameObject);
            ZNetView zn = d.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;
            zn.ClaimOwnership();
            if (!zn.IsOwner()) return;
            d.Load();
            int take = Mathf.Min(d.m_itemData.m_stack, Mathf.Max(0, Mathf.FloorToInt(Plugin.CompanionCapacity.Value) - Carried));
            if (take <= 0) return; // full — leave the wood on the ground
            if (take == d.m_itemData.m_stack) ZNetScene.instance.Destroy(d.gameObject);
            else { d.m_itemData.m_stack -= take; ItemDrop.SaveToZDO(d.m_itemData, zn.GetZDO()); }
            carry.TryGetValue(name, out int c);
            carry[name] = c + take;
            SaveCarry();
            // Resets progress and forces an immediate loot rescan for the next pile.
            progressTarget = null;
            lootTarget = null; nextLootScan = 0f;
            Dbg("Companion " + nv.GetZDO().m_uid + ": collected " + name + " x" + take + ", cargo=" + Carried);
        }

        // Mail only when enabled, available, and the local player owns this worker.
        private bool CanMail()
        {
            Player me = Player.m_localPlayer;
            // Compares against the local player, so a client that holds the network view but is
            // not the stored owner never mails.
            return Plugin.CompanionMail.Value && Plugin.MailEnabled.Value && Mail.Available && me != null
                && nv.GetZDO().GetLong("VR_Owner", 0) == me.GetPlayerID();
        }
        /// <summary>
        /// Sends one mail per carried item type, using a snapshot of carry, then clears the cargo,
        /// saves it and goes idle.
        /// </summary>
        private void MailCargo()
        {
            foreach (KeyValuePair<string, int> kv in carry.ToList())
            {
                Mail.SendFromCompanion(humanoid.m_name, L.T(Miner ? "comp.mail_text_miner" : "comp.mail_text"), kv.Key, kv.Value);
                Dbg("Companion " + nv.GetZDO().m_uid + ": mailed " + kv.Key + " x" + kv.Value);
            }
            carry.Clear(); SaveCarry();
            mode = Mode.Idle; SetState("idle");
        }

        /// <summary>
        /// Spaces delivery attempts 5 s apart while standing at home.
        /// </summary>
        private float nextDelivery;
        /// <summary>
        /// Walks to within 2.5 m of home when more than 3.5 m away, then tries the containers that
        /// Cooking.Near returns within 15 m of home. Names with no item prefab are skipped and stay
        /// in cargo. A chest is used only if this client owns its view after ChestCrafting.Claim.
        /// </summary>
        private void Deliver(float dt, Vector3 home)
        {
            mode = Mode.Deliver;
            if (Vector3.Distance(transform.position, home) > 3.5f) { SetState("deliver"); Walk(dt, home, 2.5f); return; }
            humanoid.SetMoveDir(Vector3.zero);
            if (Time.time < nextDelivery) return;
            nextDelivery = Time.time + 5f; // rescan cadence
            List<Container> chests = Cooking.Near(home, 15f);
            foreach (KeyValuePair<string, int> kv in carry.ToList())
            {
                int left = kv.Value;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                if (prefab == null) continue;
                int max = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
                foreach (Container chest in chests)
                {
                    if (left <= 0) break;
                    Inventory inv = chest.GetInventory();
                    ChestCrafting.Claim(chest);
                    ZNetView zn = chest.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid() || !zn.IsOwner()) continue;
                    while (left > 0)
                    {
                        // Fit-check the whole stack first and move it in one AddItem.
                        int amt = Mathf.Min(left, max);
                        while (amt > 0 && !inv.CanAddItem(prefab, amt)) amt--;
                        if (amt <= 0) break;
                        ItemDrop.ItemData itemData = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                        itemData.m_dropPrefab = prefab;
                        itemData.m_stack = amt;
                        // If AddItem returns false, the amount added is what left the clone's
                        // stack.
                        int added = inv.AddItem(itemData) ? amt : amt - itemData.m_stack;
                        if (added <= 0) break;
                        ChestCrafting.Save(chest);
                        left -= added;
                        // Cargo is updated and saved after every add, so an ownership change
                        // mid-delivery does not resend items already stored.
                        carry[kv.Key] = left;
                        if (left == 0) carry.Remove(kv.Key);
                        SaveCarry();
                        Dbg("Companion " + nv.GetZDO().m_uid + ": delivered " + kv.Key + " x" + added + " chest=" + chest.name + ", cargo=" + Carried);
                    }
                }
            }
            // Only go idle once the cargo is actually gone. Otherwise a full/inaccessible
            // chest would free the Companion to re-pick the stuff it can't stow and ping-pong.
            if (Carried > 0) { if (State != "waiting") Dbg("Companion " + nv.GetZDO().m_uid + ": waiting for chest space, cargo=" + Carried); SetState("waiting"); }
            else { mode = Mode.Idle; SetState("idle"); target = null; progressTarget = null; lastChop = Vector3.zero; }
        }
    }
}
