using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimReforged
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class KillXp
    {
        private static void Postfix(Character __instance)
        {
            if (__instance is Player) return;
            HitData h = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>();
            // Only kills of non-players count, and only when the last hit came from a player.
            Player p = h != null ? h.GetAttacker() as Player : null;
            if (p == null) return;
            float hp = __instance.GetMaxHealth();
            bool boss = __instance.IsBoss();
            Vector3 pos = __instance.GetCenterPoint();
            string name = Utils.GetPrefabName(__instance.gameObject);
            // The local killer is rewarded at once. Anyone else gets the kill sent to the owner of
            // their ZDO, because rewards and quests act on the receiving client's own data.
            if (p == Player.m_localPlayer)
            {
                KillRewards.Grant(hp, boss, pos);
                Quests.OnKill(name, boss);
                return;
            }
            ZNetView nv = p.GetComponent<ZNetView>();
            if (ZRoutedRpc.instance != null && nv != null && nv.GetZDO() != null)
            {
                ZPackage z = new ZPackage();
                // The handler for "VR_KillXp2" must read these four values in exactly this order:
                // max health, boss flag, position, prefab name.
                z.Write(hp); z.Write(boss); z.Write(pos); z.Write(name);
                ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), "VR_KillXp2", new object[] { z });
            }
        }
    }
    // Vanilla skill gain can be switched off by config; the class system
    // replaces it and the skill screen follows the character level.
    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    internal static class NoSkillGain
    {
        internal static bool Prefix()
        {
            return !Plugin.DisableVanillaSkillGain.Value;
        }
    }
    [HarmonyPatch(typeof(Skills.Skill), "Raise")]
    internal static class NoSkillRaise
    {
        private static bool Prefix(ref bool __result)
        {
            // Shares the config check with NoSkillGain. When gain is off, Raise is skipped and
            // reports no level-up.
            if (!NoSkillGain.Prefix()) { __result = false; return false; }
            return true;
        }
    }
    // This is what the vanilla skill screen reads. Drive it off the real
    // character level instead.
    [HarmonyPatch(typeof(Skills), "GetSkillLevel")]
    internal static class SkillFollowsLevel
    {
        // The skills each class actually uses. The rest of the skills
        // follow at half rate.
        internal static bool Primary(RpgClass c, Skills.SkillType t)
        {
            switch (c)
            {
                case RpgClass.Warrior:
                    return t == Skills.SkillType.Swords || t == Skills.SkillType.Axes ||
                           t == Skills.SkillType.Clubs || t == Skills.SkillType.Polearms ||
                           t == Skills.SkillType.Blocking;
                case RpgClass.Archer:
                    return t == Skills.SkillType.Bows || t == Skills.SkillType.Crossbows ||
                           t == Skills.SkillType.Spears || t == Skills.SkillType.Jump;
                case RpgClass.Mage:
                    return t == Skills.SkillType.ElementalMagic || t == Skills.SkillType.BloodMagic;
                case RpgClass.Rogue:
                    return t == Skills.SkillType.Knives || t == Skills.SkillType.Sneak ||
                           t == Skills.SkillType.Unarmed || t == Skills.SkillType.Run;
            }
            // RpgClass.None and any other value fall through here, so every skill counts as
            // secondary.
            return false;
        }

        private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            RpgData d = Plugin.Data; Player me = Player.m_localPlayer;
            if (d == null || me == null || d.Class == RpgClass.None || !Plugin.DisableVanillaSkillGain.Value) return;
            // Only the local player's own Skills object is changed. Other characters keep their
            // vanilla values.
            if (me.GetSkills() != __instance) return;
            float max = (float)d.Level / Plugin.MaxLevel.Value;
            float k = Primary(d.Class, skillType) ? 1f : 0.5f;
            // With level 25 of max 50, max is 0.5. A primary skill shows 50 and a secondary one
            // shows 25. Mathf.Max keeps a higher vanilla value, so a skill never drops.
            float lvl = Mathf.Max(__result, Mathf.Floor(max * k * 100f));
            // The fishing bonus goes on after the floor, so it can lift the value above the level
            // curve.
            if (skillType == Skills.SkillType.Fishing) lvl += Stats.Get(Eff.FishingSkill);
            __result = lvl;
        }
    }

    // Hide each row's current-level text and replace the total with a
    // note, since levelling drives these values.
    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    internal static class SkillsDialogNote
    {
        /// <summary>
        /// Depth-first search that returns the first descendant with this name. The root itself is
        /// not checked.
        /// </summary>
        private static Transform Deep(Transform t, string name)
        {
            foreach (Transform c in t)
            {
                if (c.name == name) return c;
                Transform r = Deep(c, name);
                if (r != null) return r;
            }
            return null;
        }
        private static void Postfix(SkillsDialog __instance)
        {
            try
            {
                if (Plugin.Data == null || Plugin.Data.Class == RpgClass.None || !Plugin.DisableVanillaSkillGain.Value) return;
                var elements = Traverse.Create(__instance).Field("m_elements").GetValue<System.Collections.IList>();
                if (elements != null)
                    foreach (object o in elements)
                    {
                        GameObject row = o as GameObject;
                        Transform ct = row != null ? Deep(row.transform, "currentlevel") : null;
                        if (ct != null) ct.gameObject.SetActive(false);
                    }
                object total = Traverse.Create(__instance).Field("m_totalSkillText").GetValue<object>();
                if (total != null)
                {
                    // The text is set through reflection on the "text" property, so any text
                    // component type that has one works.
                    var prop = total.GetType().GetProperty("text");
                    if (prop != null) prop.SetValue(total, L.T("skills.dialog_note"), null);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("SkillsDialogNote: " + e.Message); }
        }
    }
    // The class level bonus and gear stats are added on top of the food
    // totals.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class ClassStats
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            RpgData d = Plugin.Data;
            // Only the local player gets class and gear bonuses. The food totals of other players
            // stay unchanged.
            if (d == null || __instance != Player.m_localPlayer || d.Class == RpgClass.None) return;
            float bh, bs, be;
            Plugin.LevelBonus(d.Class, d.Level, out bh, out bs, out be);
            hp += bh; stamina += bs; eitr += be;
            hp += Stats.Get(Eff.MaxHealth);
            stamina += Stats.Get(Eff.MaxStamina);
            eitr += Stats.Get(Eff.MaxEitr);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    internal static class RogueSpeed
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (Plugin.Data == null || __instance != Player.m_localPlayer) return;
            __result += Stats.Get(Eff.MoveSpeed);
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class DamageModifiers
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            Player me = Player.m_localPlayer;
            if (me == null || Plugin.Data == null || Plugin.Data.Class == RpgClass.None || hit == null) return;
            if (hit.GetAttacker() != me) return;
            // The flat bonuses add up before talents multiply. Damage 0.1 plus melee 0.2 gives
            // 1.3, and a crit turns that into 2.275.
            float mul = 1f + Stats.Get(Eff.Damage);
            switch (hit.m_skill)
            {
                case Skills.SkillType.Swords: case Skills.SkillType.Axes: case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms: case Skills.SkillType.Unarmed: case Skills.SkillType.Spears: case Skills.SkillType.Knives:
                    mul += Stats.Get(Eff.MeleeDamage); break;
                case Skills.SkillType.Bows: case Skills.SkillType.Crossbows:
                    mul += Stats.Get(Eff.RangedDamage); break;
                case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic:
                    mul += Stats.Get(Eff.MagicDamage); break;
            }
            // The weapon bonus is additive, but DamageMultiplier scales everything gathered so
            // far, so the order of these steps changes the result.
            mul += TalentPerks.WeaponBonus(hit.m_skill);
            mul *= TalentPerks.DamageMultiplier(me, __instance, hit);
            if (hit.m_skill == Skills.SkillType.BloodMagic)
            {
                int sr = Talents.PerkRank(TalentPerk.Siphon);
                if (sr > 0) me.AddEitr(Talents.PerkValue(TalentPerk.Siphon) * sr);
            }
            // Health is read before this hit lands. Execute checks below 30% and Opening above
            // 80%, and the two can never apply together.
            float frac = __instance.GetHealthPercentage();
            float ex = Stats.Get(Eff.Execute), op = Stats.Get(Eff.Opening);
            Vector3 hp = hit.m_point != Vector3.zero ? hit.m_point : __instance.GetCenterPoint();
            int tid = __instance.GetInstanceID();
            // The floater key includes the target's instance id, so repeated hits on one target
            // reuse one label.
            if (frac < 0.30f && ex > 0f) { mul += ex; if (Plugin.ShowCombatText.Value) Floaters.Add(hp + Vector3.up * 0.5f, L.T("combat.execute"), Floaters.ExecuteColor, 16, 1f, "ex" + tid, 0.8f); }
            if (frac > 0.80f && op > 0f) { mul += op; if (Plugin.ShowCombatText.Value) Floaters.Add(hp + Vector3.up * 0.5f, L.T("combat.opening"), Floaters.OpeningColor, 16, 1f, "op" + tid, 0.8f); }

            bool crit = UnityEngine.Random.value < Stats.Get(Eff.Crit);
            if (crit)
            {
                mul *= 1.75f;
            }

            // A multiplier of exactly 1 leaves the hit untouched.
            if (mul != 1f) hit.m_damage.Modify(mul);
            // The crit number is read after Modify, so it shows the final scaled damage.
            if (crit)
            {
                if (Plugin.ShowCombatText.Value)
                    Floaters.Add(hp + Vector3.up * 0.2f, L.F("combat.crit", Mathf.RoundToInt(hit.GetTotalDamage())), Floaters.CritColor, 22, 1.2f, null, 0f);
            }

            float ls = Stats.Get(Eff.LifeSteal);
            // Life steal is capped at a quarter of max health per hit. 200 damage at 0.1 heals 20.
            if (ls > 0f) me.Heal(Mathf.Min(hit.GetTotalDamage() * ls, me.GetMaxHealth() * 0.25f), false);
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class StaminaCostPatch
    {
        private static void Prefix(Player __instance, ref float __0)
        {
            if (__instance != Player.m_localPlayer || Plugin.Data == null) return;
            // Stamina cost reduction is capped at 60%.
            float r = Mathf.Min(0.60f, Stats.Get(Eff.StaminaCost));
            if (r > 0f) __0 *= (1f - r);
            int sw = __instance.IsSwimming() ? Talents.PerkRank(TalentPerk.Swimmer) : 0;
            // The Swimmer value is a percent per rank. At rank 3 and value 20 the cost becomes 0.4
            // of itself, and it never goes below 0.1.
            if (sw > 0) __0 *= Mathf.Max(0.1f, 1f - Talents.PerkValue(TalentPerk.Swimmer) * sw / 100f);
        }
    }

    // Vanilla lowers every skill on death. Skip that when vanilla skill
    // gain is off or the config keeps skills on death.
    [HarmonyPatch(typeof(Skills), "LowerAllSkills")]
    internal static class NoSkillLossOnDeath
    {
        private static bool Prefix()
        {
            // Skills drop on death only when vanilla gain is on and the config doesn't keep them.
            return !Plugin.DisableVanillaSkillGain.Value && !Plugin.DeathKeepSkills.Value;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class VictimModifiers
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            Player me = Player.m_localPlayer;
            // RPC_Damage runs where the victim is owned, so this protects only the local player.
            if (__instance != me || me == null || Plugin.Data == null || Plugin.Data.Class == RpgClass.None || hit == null) return;
            float r = Mathf.Min(0.8f, Stats.Get(Eff.Resist));
            // The general resist, capped at 0.8, scales every damage type. The elemental resist
            // then stacks on top by multiplying.
            if (r > 0f) hit.m_damage.Modify(1f - r);
            float er = Mathf.Min(0.75f, Stats.Get(Eff.ElementalResist));
            if (er > 0f)
            {
                // With fire 100, resist 0.5 and elemental 0.5, 25 fire remains.
                hit.m_damage.m_fire *= 1f - er; hit.m_damage.m_frost *= 1f - er;
                hit.m_damage.m_lightning *= 1f - er; hit.m_damage.m_poison *= 1f - er; hit.m_damage.m_spirit *= 1f - er;
            }
        }
    }
    // Portals on the map: the server collects them and broadcasts pins to
    // clients, and clicking a pin teleports you to that portal.
    public static class PortalMap
    {
        public struct Info { public Vector3 Pos; public Quaternion Rot; public string Tag; }
        private static float nextScan;
        private static string lastSig = "";
        private static int lastCount = -1;

        private static List<Info> Collect()
        {
            List<Info> list = new List<Info>();
            ZDOMan man = ZDOMan.instance;
            if (man == null) return list;
            List<ZDO> raw = new List<ZDO>();
            // The portal field is read first, and the GetPortals method is the fallback. Either
            // one may hold nested collections.
            Flatten(Traverse.Create(man).Field("m_portalObjects").GetValue(), raw, 0);
            if (raw.Count == 0)
                Flatten(Traverse.Create(man).Method("GetPortals").GetValue(), raw, 0);
            foreach (ZDO z in raw)
            {
                // ZDOs the manager no longer knows about are skipped.
                if (z == null || man.GetZDO(z.m_uid) == null) continue;
                list.Add(new Info { Pos = z.GetPosition(), Rot = z.GetRotation(), Tag = z.GetString("tag", "") });
            }
            return list;
        }
        private static void Flatten(object o, List<ZDO> into, int depth)
        {
            // Depth stops at 3, which is enough for a list inside a dictionary. Duplicates are
            // dropped with Contains.
            if (o == null || depth > 3) return;
            ZDO z = o as ZDO;
            if (z != null) { if (!into.Contains(z)) into.Add(z); return; }
            if (!(o is System.Collections.IEnumerable e)) return;
            foreach (object item in e)
            {
                if (item == null) continue;
                Type t = item.GetType();
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                {
                    Flatten(t.GetProperty("Value").GetValue(item, null), into, depth + 1);
                    Flatten(t.GetProperty("Key").GetValue(item, null), into, depth + 1);
                }
                else Flatten(item, into, depth + 1);
            }
        }
        private static ZPackage Pack(List<Info> list)
        {
            ZPackage z = new ZPackage();
            // Wire format: the header string, the count, then position, rotation and tag for each
            // portal. Client skips the header.
            z.Write("portals");
            z.Write(list.Count);
            foreach (Info i in list) { z.Write(i.Pos); z.Write(i.Rot); z.Write(i.Tag ?? ""); }
            return z;
        }
        // Answers a map request with the current portal list.
        public static void SendAll(System.Action<ZPackage> reply)
        {
            if (!Plugin.PortalMapEnabled.Value) return;
            reply(Pack(Collect()));
        }
        public static void ServerTick()
        {
            if (!Plugin.PortalMapEnabled.Value || Time.realtimeSinceStartup < nextScan) return;
            // Portals are scanned at most once every 4 seconds of real time.
            nextScan = Time.realtimeSinceStartup + 4f;
            List<Info> list = Collect();
            if (list.Count != lastCount)
            {
                lastCount = list.Count;
                Plugin.Log.LogInfo("Portals on the map: " + list.Count);
            }
            // The signature uses rounded x/z and tag, sorted so that list order doesn't matter. A
            // broadcast goes out only when it changes.
            string sig = string.Join(";", list.Select(i => Mathf.RoundToInt(i.Pos.x) + "," + Mathf.RoundToInt(i.Pos.z) + "," + i.Tag).OrderBy(s => s).ToArray());
            if (sig == lastSig) return;
            lastSig = sig;
            ZPackage m = Pack(list);
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer != null && peer.IsReady()) peer.m_rpc.Invoke("VR_Map", m);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Portals broadcast: " + e.Message); }
            // A host that also plays applies the same list locally, reading from a copy.
            if (Player.m_localPlayer != null) Client(new ZPackage(m.GetArray()));
        }
        /// <summary>
        /// Clearing lastSig makes the next tick broadcast again.
        /// </summary>
        public static void Reset() { pins.Clear(); destinations.Clear(); lastSig = ""; }

        private static readonly Dictionary<string, Minimap.PinData> pins = new Dictionary<string, Minimap.PinData>();
        private static readonly Dictionary<Minimap.PinData, Info> destinations = new Dictionary<Minimap.PinData, Info>();

        /// <summary>
        /// Pins are keyed by position rounded to whole units, so two portals within the same unit
        /// share one pin.
        /// </summary>
        private static string Key(Info i) { return Mathf.RoundToInt(i.Pos.x) + "," + Mathf.RoundToInt(i.Pos.y) + "," + Mathf.RoundToInt(i.Pos.z); }

        private static Sprite icon;
        // A red ring with a centre dot and swirl, drawn in code so there is
        // no asset to ship.
        private static Sprite Icon()
        {
            // The sprite is built once and then reused.
            if (icon != null) return icon;
            Texture2D t = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[48 * 48];
            // 23.5 is the exact pixel centre of a 48-pixel grid.
            float c = 23.5f;
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 48; x++)
                {
                    float dx = x - c, dy = y - c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // ring, centre dot and swirl arms
                    float fr = Mathf.Clamp01(1f - Mathf.Abs(r - 17f) / 3.2f);
                    // Ring at radius 17 with a half-width of 3.2, and a dot fading out by radius
                    // 6.
                    float hi = Mathf.Clamp01(1f - r / 6f);
                    float ang = Mathf.Atan2(dy, dx);
                    float d45 = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Repeat(ang * 1.5f + r * 0.35f, Mathf.PI) - Mathf.PI / 2f) / 0.5f)
                        * Mathf.Clamp01((14f - r) / 4f) * (r > 5f ? 1f : 0f);
                    float a = Mathf.Max(fr, Mathf.Max(hi, d45 * 0.8f));
                    px[y * 48 + x] = new Color(0.95f, 0.10f, 0.08f, a);
                }
            t.SetPixels(px);
            t.Apply();
            icon = Sprite.Create(t, new Rect(0, 0, 48, 48), new Vector2(0.5f, 0.5f), 100f);
            return icon;
        }

        public static void Client(ZPackage z)
        {
            if (Minimap.instance == null) return;
            ZPackage read = new ZPackage(z.GetArray());
            read.ReadString();
            int n = read.ReadInt();
            List<Info> list = new List<Info>();
            for (int i = 0; i < n; i++)
                list.Add(new Info { Pos = read.ReadVector3(), Rot = read.ReadQuaternion(), Tag = read.ReadString() });
            HashSet<string> keep = new HashSet<string>(list.Select(Key));

            // ToList makes a copy so pins can be removed while looping.
            foreach (KeyValuePair<string, Minimap.PinData> kv in pins.ToList())
                if (!keep.Contains(kv.Key))
                {
                    Minimap.instance.RemovePin(kv.Value);
                    destinations.Remove(kv.Value);
                    pins.Remove(kv.Key);
                }

            foreach (Info info in list)
            {
                string k = Key(info);
                Minimap.PinData pin;
                if (pins.TryGetValue(k, out pin))
                {
                    // Keep the pin while its label still matches the tag;
                    // otherwise replace it.
                    if ((pin.m_name ?? "") == (info.Tag ?? "")) continue;
                    Minimap.instance.RemovePin(pin);
                    destinations.Remove(pin);
                    pins.Remove(k);
                }
                // Pins are not saved, so they exist only while the list keeps sending them.
                Minimap.PinData made = Minimap.instance.AddPin(info.Pos, Minimap.PinType.Icon3, info.Tag ?? "", false, false, 0L, new Splatform.PlatformUserID());
                if (made != null)
                {
                    made.m_icon = Icon();
                    made.m_save = false;
                    made.m_doubleSize = false;
                    pins[k] = made;
                    destinations[made] = info;
                }
            }
        }

        // Finds the portal pin nearest to the click on the flat map and
        // teleports in front of that portal.
        public static bool TryTeleportFromClick()
        {
            if (pins.Count == 0 || Player.m_localPlayer == null || Minimap.instance == null) return false;
            Minimap m = Minimap.instance;
            Vector3 p;
            float r;
            try
            {
                p = Traverse.Create(m).Method("ScreenToWorldPoint", new object[] { Input.mousePosition }).GetValue<Vector3>();
                r = Traverse.Create(m).Property("PinInteractRadius").GetValue<float>();
                // Falls back to a radius of 6 when the reflected radius isn't positive.
                if (r <= 0f) r = 6f;
            }
            catch { return false; }

            Minimap.PinData best = null;
            float bestD = r;
            foreach (KeyValuePair<string, Minimap.PinData> kv in pins)
            {
                float d = Vector2.Distance(new Vector2(kv.Value.m_pos.x, kv.Value.m_pos.z), new Vector2(p.x, p.z));
                // The closest pin within the radius wins. Ties go to the later one.
                if (d <= bestD) { bestD = d; best = kv.Value; }
            }
            if (best == null) return false;

            Info info;
            if (!destinations.TryGetValue(best, out info)) return false;
            Player pl = Player.m_localPlayer;
            if (!pl.IsTeleportable())
            {
                pl.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_noteleport"));
                // Returns true even when teleport is refused, so the vanilla click doesn't also
                // run.
                return true;
            }
            Vector3 forward = info.Rot * Vector3.forward;
            // The player lands 2 units in front of the portal and half a unit up, so they aren't
            // placed inside it.
            Vector3 dest = info.Pos + forward * 2f + Vector3.up * 0.5f;
            pl.TeleportTo(dest, info.Rot, true);
            return true;
        }
    }
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class PortalMapClick
    {
        // Only a click on a portal pin is taken; every other click runs as
        // it did before.
        private static bool Prefix()
        {
            if (!Plugin.PortalMapEnabled.Value) return true;
            // An exception falls back to the vanilla click.
            try { return !PortalMap.TryTeleportFromClick(); }
            catch (Exception e) { Plugin.Log.LogWarning("Portal click: " + e.Message); return true; }
        }
    }
    // A data-driven quest definition.
    public class QuestDef
    {
        public string Id, Requires, Title, Desc;
        public bool Optional;
        /// <summary>
        /// Defaults to "easy" when the data gives no difficulty.
        /// </summary>
        public string Difficulty = "easy";
        // The player's level at which this quest becomes available.
        public int MinLevel = 1;
        public readonly List<QObjective> Objectives = new List<QObjective>();
        public readonly List<QReward> Rewards = new List<QReward>();
    }
    /// <summary>
    /// Count defaults to 1, so a plain objective needs one completion.
    /// </summary>
    public class QObjective { public string Type, Target; public int Count = 1; }
    public class QReward { public string Type, Target; public float Amount; }

    [HarmonyPatch(typeof(Game), "RequestRespawn")]
    internal static class QuickRespawn
    {
        // The respawn delay is clamped to the configured value, never
        // lengthened.
        private static void Prefix(ref float __0)
        {
            // A negative config value is raised to zero.
            if (Plugin.QuickRespawn.Value) __0 = Mathf.Min(__0, Mathf.Max(0f, Plugin.RespawnDelay.Value));
        }
    }
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class QuickTeleport
    {
        // Scales the teleport timer step so the portal wait runs faster.
        private static void Prefix(Player __instance, ref float __0)
        {
            if (Plugin.QuickTeleport.Value && __instance == Player.m_localPlayer)
                __0 *= Mathf.Max(1f, Plugin.TeleportSpeed.Value);
        }
    }
}
