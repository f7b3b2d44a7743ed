/*
 * Builds companion prefabs at runtime. Each one is a clone of the Skeleton prefab kept under an
 * inactive holder: its default weapon is swapped, its random equipment pools are emptied and its
 * loot is removed. The clones are then added to ZNetScene's prefab list and its hash lookup so
 * they can be networked. Register runs after both ZNetScene.Awake and ObjectDB.Awake. It builds
 * the clones once, when both the skeleton and the bronze axe can be found, and registers them with
 * every scene. Before stripping, the skeleton's native melee animations are recorded. Two patches
 * route MonsterAI.UpdateAI and Humanoid.OnAttackTrigger to CompanionBrain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    // Placeable helper NPCs cloned from the game's own Skeleton prefab: a lumberjack with
    // a bronze axe, a warrior with the skeleton's sword and a miner with a pickaxe. All are
    // on the players' faction, drop no loot and are driven by CompanionBrain.
    public static class CompanionPiece
    {
        /// <summary>
        /// These names are hashed with GetStableHashCode to key the prefabs in ZNetScene. Changing
        /// one means existing instances no longer resolve to the prefab.
        /// </summary>
        public const string PrefabName = "VR_Companion";
        public const string WarriorName = "VR_CompanionArcher";
        public const string MinerName = "VR_CompanionMiner";

        private static GameObject prefab;
        private static GameObject warrior;
        private static GameObject miner;
        /// <summary>
        /// Each getter returns null until Register has built that clone. Warrior and Miner also
        /// stay null if their weapon could not be found.
        /// </summary>
        public static GameObject Prefab { get { return prefab; } }
        public static GameObject Warrior { get { return warrior; } }
        public static GameObject Miner { get { return miner; } }

        /// <summary>
        /// Any other kind, including null or "lumber", returns the lumberjack prefab.
        /// </summary>
        public static GameObject For(string kind)
        {
            if (kind == "warrior") return warrior;
            if (kind == "miner") return miner;
            return prefab;
        }

        // Native attacks of the skeleton's own weapons, animation name -> move state,
        // captured before the weapon pools are stripped.
        public static readonly Dictionary<string, ItemDrop.ItemData.AnimationState> MeleeAnimations =
            new Dictionary<string, ItemDrop.ItemData.AnimationState>();

        private static void MakeMiner(GameObject baseNpc)
        {
            // Falls back to the antler pickaxe when the bronze one is missing. Needs holder to
            // exist, so it runs only from Register.
            GameObject pickaxe = ObjectDB.instance.GetItemPrefab("PickaxeBronze") ?? ObjectDB.instance.GetItemPrefab("PickaxeAntler");
            if (pickaxe == null) { Plugin.Log.LogWarning("Companions: pickaxe not found; no miner"); return; }

            // Parenting the clone under the inactive holder keeps it inactive, so it is not
            // started as a live creature.
            miner = UnityEngine.Object.Instantiate(baseNpc, holder.transform);
            miner.name = MinerName;
            Humanoid m = miner.GetComponent<Humanoid>();
            m.m_name = "Miner";
            m.m_faction = Character.Faction.Players;
            m.m_health = 400f;
            // The default weapon is set before Strip, which leaves m_defaultItems untouched.
            m.m_defaultItems = new[] { pickaxe };
            Strip(m);
            miner.AddComponent<CompanionBrain>().Miner = true;
            Plugin.Log.LogInfo("Companions: Skeleton miner created, pickaxe=" + pickaxe.name);
        }

        // First native sword from the skeleton's pools, else the skeleton sword prefab.
        private static GameObject FindSword(Humanoid h)
        {
            // Searched in order: default items, random weapons, then each random set's items. The
            // first item whose skill type is Swords wins.
            var pool = new List<GameObject>();
            pool.AddRange(h.m_defaultItems ?? new GameObject[0]);
            pool.AddRange(h.m_randomWeapon ?? new GameObject[0]);
            // m_randomSets and each set's m_items are read by reflection, and a missing field just
            // adds nothing to the pool.
            FieldInfo sets = typeof(Humanoid).GetField("m_randomSets");
            var arr = sets != null ? sets.GetValue(h) as Array : null;
            if (arr != null)
                foreach (object e in arr)
                {
                    var items = e != null ? e.GetType().GetField("m_items")?.GetValue(e) as GameObject[] : null;
                    if (items != null) pool.AddRange(items);
                }
            foreach (GameObject o in pool)
            {
                ItemDrop.ItemData d = o != null ? o.GetComponent<ItemDrop>()?.m_itemData : null;
                if (d != null && d.m_shared.m_skillType == Skills.SkillType.Swords) return o;
            }
            // Null when ObjectDB is not loaded or has no item by that name.
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("skeleton_sword") : null;
        }

        // Empty the weapon/armor/shield pools so the clone's Start() renders nothing.
        private static void Strip(Humanoid h)
        {
            foreach (string f in new[] { "m_randomWeapon", "m_randomArmor", "m_randomShield", "m_randomSets", "m_randomItems" })
            {
                // GetField finds only public instance fields. A missing or non-array field is
                // skipped, and each array field gets a zero-length array of its own element type.
                FieldInfo fi = typeof(Humanoid).GetField(f);
                if (fi != null && fi.FieldType.IsArray)
                    fi.SetValue(h, Array.CreateInstance(fi.FieldType.GetElementType(), 0));
            }
            CharacterDrop drop = h.GetComponent<CharacterDrop>(); // skeleton loot would drop on death
            // DestroyImmediate removes the component from the template at once, before anything
            // clones it.
            if (drop != null) UnityEngine.Object.DestroyImmediate(drop);
        }

        private static GameObject holder; // inactive container keeping the prefab clones alive

        private static void MakeWarrior(GameObject baseNpc)
        {
            // Looks in the unmodified skeleton's pools, which still hold its native weapons.
            GameObject sword = FindSword(baseNpc.GetComponent<Humanoid>());
            if (sword == null) { Plugin.Log.LogWarning("Companions: skeleton sword not found; no warrior"); return; }

            warrior = UnityEngine.Object.Instantiate(baseNpc, holder.transform);
            warrior.name = WarriorName;
            Humanoid a = warrior.GetComponent<Humanoid>();
            a.m_name = "Warrior";
            a.m_faction = Character.Faction.Players;
            a.m_health = 300f;
            a.m_defaultItems = new[] { sword };
            Strip(a);

            // Driven by CompanionBrain; it does not attack player-built objects.
            MonsterAI ai = warrior.GetComponent<MonsterAI>();
            // The Warrior flag makes CompanionAi hand each frame to WarriorTick, which may still let
            // vanilla AI run, hence turning off attacks on player objects.
            if (ai != null) ai.m_attackPlayerObjects = false;
            warrior.AddComponent<CompanionBrain>().Warrior = true;
            Plugin.Log.LogInfo("Companions: Skeleton warrior created, sword=" + sword.name);
        }

        public static void Register()
        {
            // Stops when the feature is off or no scene exists.
            if (!Plugin.CompanionsEnabled.Value || ZNetScene.instance == null) return;

            // Building happens once per process. If the skeleton or the axe was missing, for
            // example because ObjectDB was not ready during ZNetScene.Awake, the next call tries
            // again.
            if (prefab == null)
            {
                GameObject baseNpc = ZNetScene.instance.GetPrefab("Skeleton");
                GameObject axe = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("AxeBronze") : null;
                if (baseNpc == null || axe == null)
                {
                    Plugin.Log.LogWarning("Companions: base prefab not found (Skeleton=" + (baseNpc != null)
                        + ", AxeBronze=" + (axe != null) + ")");
                    return;
                }

                holder = new GameObject("VR_CompanionHolder");
                // Set inactive before any clone is parented under it.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder); // survives scene changes

                prefab = UnityEngine.Object.Instantiate(baseNpc, holder.transform);
                prefab.name = PrefabName;
                Humanoid h = prefab.GetComponent<Humanoid>();
                // Cleared so that a rebuild never mixes in old entries.
                MeleeAnimations.Clear();
                foreach (ItemDrop.ItemData d in (h.m_defaultItems ?? new GameObject[0]).Concat(h.m_randomWeapon ?? new GameObject[0])
                    .Select(o => o != null ? o.GetComponent<ItemDrop>()?.m_itemData : null))
                {
                    if (d == null) continue;
                    Attack att = d.m_shared.m_attack;
                    if (att == null || String.IsNullOrEmpty(att.m_attackAnimation)) continue;
                    // Only horizontal and vertical melee attacks are recorded.
                    if (att.m_attackType != Attack.AttackType.Horizontal && att.m_attackType != Attack.AttackType.Vertical) continue;
                    // n is the larger of the chain levels and the random animation count. Example:
                    // "swing" with 3 chain levels gives the keys swing0, swing1 and swing2. With n
                    // of 0 or 1 the single key is "swing". Every key maps to the weapon's
                    // animation state.
                    int n = Mathf.Max(att.m_attackChainLevels, att.m_attackRandomAnimations);
                    for (int i = 0; i < Mathf.Max(1, n); i++)
                        MeleeAnimations[att.m_attackAnimation + (n > 1 ? i.ToString() : "")] = d.m_shared.m_animationState;
                }
                h.m_name = "Lumberjack";
                h.m_faction = Character.Faction.Players;
                h.m_health = 400f;
                h.m_defaultItems = new[] { axe };
                // Empties the pools only after the animations above have been captured from them.
                foreach (string f in new[] { "m_randomWeapon", "m_randomArmor", "m_randomShield", "m_randomSets", "m_randomItems" })
                {
                    FieldInfo fi = typeof(Humanoid).GetField(f);
                    if (fi != null && fi.FieldType.IsArray) fi.SetValue(h, Array.CreateInstance(fi.FieldType.GetElementType(), 0));
                }
                CharacterDrop drop = prefab.GetComponent<CharacterDrop>(); // skeleton loot would drop on death
                if (drop != null) UnityEngine.Object.DestroyImmediate(drop);
                // A brain with neither the Warrior flag nor the Miner flag marks the lumberjack.
                prefab.AddComponent<CompanionBrain>();

                // Both clones come from the untouched baseNpc, not from the lumberjack being
                // built.
                MakeWarrior(baseNpc);
                MakeMiner(baseNpc);

                Plugin.Log.LogInfo("Companions: Skeleton lumberjack created, axe=AxeBronze, native melee=" + String.Join(",", MeleeAnimations.Keys)
                    + " (MonsterAI=" + (prefab.GetComponent<MonsterAI>() != null) + ", Humanoid=" + (h != null) + ")");
            }

            // m_prefabs and m_namedPrefabs are read by reflection. The Contains checks stop
            // duplicates when both Awake postfixes register into the same scene, and the
            // dictionary write simply overwrites.
            List<GameObject> prefabs = Traverse.Create(ZNetScene.instance).Field("m_prefabs").GetValue<List<GameObject>>();
            if (prefabs != null && !prefabs.Contains(prefab)) prefabs.Add(prefab);
            Dictionary<int, GameObject> named = Traverse.Create(ZNetScene.instance).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            if (named != null) named[StringExtensionMethods.GetStableHashCode(PrefabName)] = prefab;

            // A kind whose clone was not built is not registered.
            if (warrior != null)
            {
                if (prefabs != null && !prefabs.Contains(warrior)) prefabs.Add(warrior);
                if (named != null) named[StringExtensionMethods.GetStableHashCode(WarriorName)] = warrior;
            }

            if (miner != null)
            {
                if (prefabs != null && !prefabs.Contains(miner)) prefabs.Add(miner);
                if (named != null) named[StringExtensionMethods.GetStableHashCode(MinerName)] = miner;
            }
        }
    }

    // Registers the companion prefabs with every new ZNetScene and ObjectDB.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class CompanionZNetScene
    {
        static void Postfix() { CompanionPiece.Register(); }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class CompanionObjectDb
    {
        static void Postfix() { CompanionPiece.Register(); }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class CompanionAi
    {
        /// <summary>
        /// Returning false skips vanilla UpdateAI, and __result = true reports that the AI was
        /// handled.
        /// </summary>
        static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            CompanionBrain b = __instance.GetComponent<CompanionBrain>();
            // Creatures without a CompanionBrain are left to vanilla.
            if (b == null) return true;
            if (b.Warrior)
            {
                // WarriorTick returning true lets vanilla AI run this frame; otherwise the brain
                // alone handles it.
                if (b.WarriorTick(dt)) return true; // vanilla AI runs this frame
                __result = true;
                return false;
            }
            __result = true;
            b.Tick(dt);
            return false; // fully driven by the brain
        }
    }

    // Non-warrior companions handle their swing's impact themselves.
    [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
    internal static class CompanionChopImpact
    {
        /// <summary>
        /// Lumberjacks and miners skip the vanilla attack trigger, and OnChopImpact applies the hit
        /// instead. Warriors and ordinary creatures keep the vanilla trigger.
        /// </summary>
        static bool Prefix(Humanoid __instance)
        {
            CompanionBrain b = __instance.GetComponent<CompanionBrain>();
            if (b == null || b.Warrior) return true;
            b.OnChopImpact();
            return false;
        }
    }
}
