/*
 * Creates, once per session, a hidden sapling prefab for each respawning pickable. Each is a clone
 * of sapling_carrot that grows into the pickable and costs one of its drop. Every later ZNetScene
 * or ObjectDB Awake re-adds these saplings to the scene prefab registry and the cultivator's build
 * pieces. Further patches scale plant grow times and pickable respawn times by the growth
 * multiplier, and add the remaining grow time to plant hover text.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Every respawning pickable becomes a cultivator piece, and grows its normal way, so
    /// GrowthTimeMultiplier applies to it too. The sapling is a clone of sapling_carrot with
    /// its grow target repointed and its build cost set to one of the drop itself; that keeps
    /// grow time, cultivator placement and the rest of the plant behaviour working.
    /// </summary>
    internal static class PlantAny
    {
        private static GameObject holder;
        private static bool built;
        private static readonly List<GameObject> made = new List<GameObject>();
        private const string SaplingPrefix = "VR_Sapling_";

        public static void Register()
        {
            // Both Awake postfixes call this; it proceeds only when the scene and the ObjectDB
            // both exist.
            if (!Plugin.PlantAll.Value || ZNetScene.instance == null || ObjectDB.instance == null) return;

            // Clones are built once; later calls only re-register the ones kept in made.
            if (!built)
            {
                GameObject baseSapling = ZNetScene.instance.GetPrefab("sapling_carrot");
                if (baseSapling == null) { Plugin.Log.LogWarning("PlantAny: sapling_carrot not found"); return; }

                var prefabs = Traverse.Create(ZNetScene.instance).Field("m_prefabs").GetValue<List<GameObject>>();
                // The user-configured pattern excludes matching prefab names, ignoring case.
                var ignore = new System.Text.RegularExpressions.Regex(Plugin.PlantAllIgnore.Value,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Harvest targets are not plantable, whatever else they look like.
                var targets = new HashSet<string>();
                foreach (var go in prefabs)
                {
                    var plant = go != null ? go.GetComponent<Plant>() : null;
                    if (plant == null || plant.m_grownPrefabs == null) continue;
                    foreach (var g in plant.m_grownPrefabs) if (g != null) targets.Add(g.name);
                }

                // Children instantiated under an inactive object stay inactive, so the clones act
                // as templates. DontDestroyOnLoad keeps them across scene loads.
                holder = new GameObject("VR_SaplingHolder");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);

                foreach (var go in prefabs.ToList())
                {
                    // Skips existing saplings so a sapling is never cloned from another.
                    if (go == null || go.name.StartsWith(SaplingPrefix)) continue;
                    var pick = go.GetComponent<Pickable>();
                    // Only pickables that respawn and yield an item qualify.
                    if (pick == null || pick.m_respawnTimeMinutes <= 0f || pick.m_itemPrefab == null) continue;
                    if (targets.Contains(go.name) || ignore.IsMatch(go.name)) continue;

                    var drop = pick.m_itemPrefab.GetComponent<ItemDrop>();
                    if (drop == null) continue;

                    var sapling = Object.Instantiate(baseSapling, holder.transform);
                    sapling.name = SaplingPrefix + go.name;
                    var plant = sapling.GetComponent<Plant>();
                    var piece = sapling.GetComponent<Piece>();

                    // Grows into the pickable itself, which then respawns as usual.
                    plant.m_grownPrefabs = new[] { go };
                    plant.m_growTime = 300f;       // scaled by the grow time multiplier patch
                    plant.m_growTimeMax = 600f;
                    plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain
                        | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands
                        | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands;
                    // Both plant and piece take the drop's display name, so menus show the food's
                    // name.
                    plant.m_name = drop.m_itemData.m_shared.m_name;
                    piece.m_name = drop.m_itemData.m_shared.m_name;
                    piece.m_description = "";
                    piece.m_icon = drop.m_itemData.GetIcon();
                    piece.m_craftingStation = null;
                    // Costs one of the dropped item, which is returned when the piece is removed.
                    piece.m_resources = new[]
                    {
                        new Piece.Requirement { m_resItem = drop, m_amount = 1, m_recover = true },
                    };

                    made.Add(sapling);
                }

                built = true;
                Plugin.Log.LogInfo("PlantAny: " + made.Count + " plantable pickables created");
            }

            // Re-seat them on every registry rebuild -- Awake runs more than once a session.
            var scenePrefabs = Traverse.Create(ZNetScene.instance).Field("m_prefabs").GetValue<List<GameObject>>();
            // The registry is keyed by the stable hash of the name, so networked lookups of the
            // sapling resolve.
            var namedPrefabs = Traverse.Create(ZNetScene.instance).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (var sapling in made)
            {
                // The Contains check keeps repeated Awake calls from adding duplicates.
                if (scenePrefabs != null && !scenePrefabs.Contains(sapling)) scenePrefabs.Add(sapling);
                if (namedPrefabs != null) namedPrefabs[sapling.name.GetStableHashCode()] = sapling;
            }

            var cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
            if (cultivator == null) return;
            // The cultivator's build menu is where the saplings become placeable.
            var pieceTable = cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (pieceTable == null) return;
            foreach (var sapling in made)
                if (!pieceTable.m_pieces.Contains(sapling)) pieceTable.m_pieces.Add(sapling);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class PlantAnyZNetScene { private static void Postfix() => PlantAny.Register(); }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class PlantAnyObjectDb { private static void Postfix() => PlantAny.Register(); }

    /// <summary>
    /// Scales every plant's grow time by the growth time multiplier.
    /// </summary>
    [HarmonyPatch(typeof(Plant), "GetGrowTime")]
    internal static class PlantGrowTime
    {
        /// <summary>
        /// A multiplier of zero or below, or within 0.0001 of 1, leaves the time alone. Example:
        /// 0.5 turns a 300 s grow into 150 s.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            float m = Plugin.GrowthTimeMultiplier.Value;
            if (m <= 0f || Mathf.Abs(m - 1f) < 0.0001f) return;
            __result *= m;
        }
    }

    [HarmonyPatch(typeof(Plant), "GetHoverText")]
    internal static class PlantGrowHover
    {
        private static void Postfix(Plant __instance, ref string __result)
        {
            if (!Plugin.PlantTimerHover.Value) return;
            try
            {
                var t = Traverse.Create(__instance);
                double grow = t.Method("GetGrowTime").GetValue<float>();
                // Both values are read through reflection; any failure is swallowed so hover text
                // still appears.
                double secondsLeft = grow - t.Method("TimeSincePlanted").GetValue<double>();
                if (secondsLeft < 0) secondsLeft = 0;
                int total = Mathf.CeilToInt((float)secondsLeft);
                // Example: 125 s shows "2m 05s", and 45 s shows "45s".
                string left = total >= 60 ? (total / 60) + "m " + (total % 60).ToString("00") + "s" : total + "s";
                __result += "\n<color=#9fd87a>" + L.F("plant.ready_in", left) + "</color>";
            }
            catch { /* hover text is cosmetic */ }
        }
    }

    /// <summary>
    /// Pickables respawn on their own clock; the growth multiplier scales it for the duration
    /// of the respawn update and the original value is restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
    internal static class PickableRespawnTime
    {
        /// <summary>
        /// The original minutes go into __state, and Postfix restores them, so the multiplier never
        /// compounds over repeated updates. Example: 60 minutes at 0.5 is treated as 30 only during
        /// this call.
        /// </summary>
        private static void Prefix(Pickable __instance, ref float __state)
        {
            __state = __instance.m_respawnTimeMinutes;
            float m = Plugin.GrowthTimeMultiplier.Value;
            if (m > 0f) __instance.m_respawnTimeMinutes = __state * m;
        }

        private static void Postfix(Pickable __instance, float __state)
        {
            __instance.m_respawnTimeMinutes = __state;
        }
    }
}
