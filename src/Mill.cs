using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    // The mill: a wood chest (or the windmill model, if that is chosen) with its own inventory. Every
    // interval it harvests ripe crops within reach into itself and, once switched on with Shift+E,
    // replants from the seeds it holds.
    internal static class MillPiece
    {
        public const string PrefabName = "VR_Mill";
        internal const string AutoKey = "VR_MillAuto";

        private static GameObject prefab;
        private static GameObject holder;

        public static bool IsMill(Component c)
        {
            return c != null && c.GetComponent<MillWorker>() != null;
        }

        public static bool AutoOn(ZNetView nv)
        {
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(AutoKey, false);
        }

        public static void Toggle(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return;
            // Ownership is claimed before writing, so the toggle is stored on this client's copy
            // of the ZDO.
            nv.ClaimOwnership();
            nv.GetZDO().Set(AutoKey, !AutoOn(nv));
        }

        public static void Register()
        {
            if (!Plugin.MillEnabled.Value || ZNetScene.instance == null) return;

            // The prefab is built only once. Later calls just register it again in the scene lists
            // and the hammer, which both tolerate duplicates.
            if (prefab == null)
            {
                var wood = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Wood") : null;
                var workbench = ZNetScene.instance.GetPrefab("piece_workbench");
                // The windmill model when it is chosen; the wood chest otherwise or if it isn't there.
                var model = Plugin.MillModel.Value == "Windmill" ? ZNetScene.instance.GetPrefab("windmill") : null;
                var baseObj = model ?? ZNetScene.instance.GetPrefab("piece_chest_wood");
                if (baseObj == null || wood == null)
                {
                    Plugin.Log.LogWarning($"Mill: base prefab or Wood not found (base={baseObj != null}, wood={wood != null})");
                    return;
                }

                holder = new GameObject("VR_MillHolder");
                // The holder is inactive, so the cloned prefab beneath it never wakes or runs
                // MillWorker as a scene object. DontDestroyOnLoad keeps it alive across scene
                // loads.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);

                prefab = UnityEngine.Object.Instantiate(baseObj, holder.transform);
                prefab.name = PrefabName;
                if (model != null)
                {
                    // Strip the windmill's own smelting and switch behaviour, put in a container if the
                    // model doesn't carry one, scale it and log what it is made of.
                    foreach (var mb in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                        if (mb is Smelter || mb is Switch) UnityEngine.Object.DestroyImmediate(mb);
                    if (prefab.GetComponent<Container>() == null) prefab.AddComponent<Container>();
                    // The scale is clamped to between 0.2 and 2.
                    prefab.transform.localScale = Vector3.one * Mathf.Clamp(Plugin.MillScale.Value, 0.2f, 2f);
                    var names = new System.Text.StringBuilder("Mill (windmill model): ");
                    foreach (var c in prefab.GetComponentsInChildren<Component>(true)) names.Append(c.GetType().Name).Append(' ');
                    Plugin.Log.LogInfo(names.ToString());
                }

                var piece = prefab.GetComponent<Piece>();
                piece.m_name = "Mill";
                piece.m_description = "Harvests mature crops around it, stores them and can replant from its own seeds (Shift+E).";
                piece.m_craftingStation = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
                piece.m_resources = new Piece.Requirement[]
                {
                    new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = Mathf.Max(1, Plugin.MillWoodCost.Value), m_recover = true }
                };

                var chest = prefab.GetComponent<Container>();
                chest.m_name = "Mill";
                chest.m_width = 8;
                chest.m_height = 4;

                if (model == null)
                {
                    var green = new Color(0.35f, 0.85f, 0.35f);
                    foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        var mats = r.materials;
                        foreach (var m in mats)
                        {
                            if (m.HasProperty("_Color")) m.color = green;
                            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(0.05f, 0.2f, 0.05f));
                        }
                        r.materials = mats;
                    }
                }

                prefab.AddComponent<MillWorker>();
            }

            // The prefab is added to both the scene list and the name-hash map, so a placed or
            // saved mill ZDO can resolve to it.
            var list = Traverse.Create(ZNetScene.instance).Field("m_prefabs").GetValue<List<GameObject>>();
            if (list != null && !list.Contains(prefab)) list.Add(prefab);
            var named = Traverse.Create(ZNetScene.instance).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            if (named != null) named[PrefabName.GetStableHashCode()] = prefab;

            AddToHammer();
            Plugin.Log.LogInfo($"Mill: registered ({Plugin.MillModel.Value})");
        }

        public static void AddToHammer()
        {
            if (prefab == null || ObjectDB.instance == null) return;
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            if (hammer == null) { Plugin.Log.LogWarning("Mill: Hammer not found in ObjectDB"); return; }
            var table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (table != null && !table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class MillZNetScene
    {
        private static void Postfix()
        {
            MillPiece.Register();
        }
    }

    // ObjectDB may come up after ZNetScene, so registering again here puts the mill in the hammer
    // once the Wood and Hammer items are there.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class MillObjectDb
    {
        private static void Postfix()
        {
            MillPiece.Register();
        }
    }

    // Shift+E (the alt interaction) on a mill toggles replanting instead of opening the chest.
    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class MillInteract
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt)
        {
            // Only a plain alt press on a mill is taken over. Hold presses and other containers
            // fall through to the normal Interact.
            if (!alt || hold || !MillPiece.IsMill(__instance)) return true;
            var nv = __instance.GetComponent<ZNetView>();
            MillPiece.Toggle(nv);
            if (character != null)
                character.Message(MessageHud.MessageType.Center,
                    L.F("mill.auto", MillPiece.AutoOn(nv) ? L.T("mill.on") : L.T("mill.off")));
            return false;
        }
    }

    // Adds the Shift+E line with the current replant setting to the chest's hover text.
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class MillHover
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (!MillPiece.IsMill(__instance)) return;
            var line = L.F("mill.auto", MillPiece.AutoOn(__instance.GetComponent<ZNetView>()) ? L.T("mill.on") : L.T("mill.off"));
            __result = __result + $"\n[<color=yellow><b>Shift+E</b></color>] {line}";
        }
    }

    // Lives on the mill root: its own chest with a remembered setting, plus a periodic sweep.
    public class MillWorker : MonoBehaviour
    {
        public static Dictionary<string, Plant> plantByCrop;
        public static Dictionary<int, Plant> plantByHash;
        private static Dictionary<string, Plant> plantByItem;
        private ZNetView nv;
        private Container cont;
        private float next;

        // The plant whose seed item is the harvested item; the fallback if there is none.
        public static Plant PlantFor(string harvestedItem, Plant fallback)
        {
            return harvestedItem != null && plantByItem != null && plantByItem.TryGetValue(harvestedItem, out var p) ? p : fallback;
        }

        private static bool IsSeedPlant(Plant p)
        {
            var piece = p.GetComponent<Piece>();
            // A plant counts as seed-backed when the item name of its first recipe resource
            // contains "seed", ignoring case.
            return piece != null && piece.m_resources != null && piece.m_resources.Length > 0 && piece.m_resources[0].m_resItem != null &&
                   piece.m_resources[0].m_resItem.gameObject.name.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // What a harvested item may replant as: the harvested plant itself and the plant whose seed the
        // item is, with plants planted from a seed item tried first.
        public static List<Plant> Candidates(string harvestedItem, Plant plant)
        {
            var via = PlantFor(harvestedItem, plant);
            var list = new List<Plant> { plant };
            if (via != plant) list.Add(via);
            // The sort is stable, so among seed-backed plants the harvested plant still comes
            // before the one found through its item.
            return list.OrderBy(p => IsSeedPlant(p) ? 0 : 1).ToList();
        }

        private void Awake()
        {
            nv = GetComponent<ZNetView>();
            cont = GetComponent<Container>();
            // A random 1 to 4 s first delay keeps mills placed at the same time from all sweeping
            // on the same frame.
            next = Time.time + UnityEngine.Random.Range(1f, 4f); // de-phase the mills from one another
        }

        // Maps crop pickable name -> plant, from the plants in the ZNetScene. Rebuilt while empty.
        public static void EnsureMap()
        {
            // The map is rebuilt while it is empty. A call made before the ZNetScene's prefabs are
            // loaded therefore gets retried on a later tick.
            if (plantByCrop == null || plantByCrop.Count == 0) BuildMap();
        }

        private static void BuildMap()
        {
            plantByCrop = new Dictionary<string, Plant>();
            plantByHash = new Dictionary<int, Plant>();
            plantByItem = new Dictionary<string, Plant>();
            if (ZNetScene.instance == null) return;
            foreach (var go in Traverse.Create(ZNetScene.instance).Field("m_prefabs").GetValue<List<GameObject>>())
            {
                if (go == null) continue;
                var plant = go.GetComponent<Plant>();
                if (plant == null || plant.m_grownPrefabs == null) continue;
                bool any = false;
                foreach (var grown in plant.m_grownPrefabs)
                {
                    // When several plants grow the same pickable, the first one listed in
                    // m_prefabs keeps it.
                    if (grown != null && grown.GetComponent<Pickable>() != null && !plantByCrop.ContainsKey(grown.name))
                    {
                        plantByCrop[grown.name] = plant;
                        any = true;
                    }
                }
                if (any)
                {
                    // Plants are looked up by the stable hash of their prefab name, which is what
                    // a ZDO's GetPrefab returns.
                    plantByHash[go.name.GetStableHashCode()] = plant;
                    // the plant's seed item, back to the plant
                    var piece = go.GetComponent<Piece>();
                    if (piece != null && piece.m_resources != null && piece.m_resources.Length > 0 && piece.m_resources[0].m_resItem != null)
                        plantByItem[piece.m_resources[0].m_resItem.gameObject.name] = plant;
                }
            }
        }

        private void Update()
        {
            if (Time.time < next) return;
            // The next run is rescheduled before the enabled and owner checks, so a disabled or
            // non-owned mill still waits at least 1 s between attempts.
            next = Time.time + Mathf.Max(1f, Plugin.MillInterval.Value);
            if (!Plugin.MillEnabled.Value) return;
            // Only the ZDO's owner changes anything.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            if (cont == null) return;

            EnsureMap();
            Work();
        }

        private void Work()
        {
            var inv = cont.GetInventory();
            if (inv == null) return;

            bool replant = MillPiece.AutoOn(nv);
            int done = 0;
            var seen = new HashSet<Pickable>();
            foreach (var col in Physics.OverlapSphere(transform.position, Plugin.MillRange.Value))
            {
                var p = col.GetComponentInParent<Pickable>();
                if (p == null || !seen.Add(p)) continue;
                var cropNv = p.GetComponent<ZNetView>();
                if (cropNv == null || !cropNv.IsValid()) continue;
                var crop = Utils.GetPrefabName(p.gameObject);
                Plant plant;
                if (!plantByCrop.TryGetValue(crop, out plant)) continue;
                // m_picked is private, so it is read through reflection. A picked regrowing crop
                // keeps its collider and would otherwise be harvested on every tick.
                if (Traverse.Create(p).Field("m_picked").GetValue<bool>()) continue; // already picked
                if (p.m_itemPrefab == null) continue; // nothing to collect
                int amount = Mathf.Max(1, p.m_amount);
                if (p.m_itemPrefab.GetComponent<ItemDrop>() == null) continue;
                // The check runs before anything changes, so a full chest leaves the crop
                // untouched and the item is never lost.
                if (!inv.CanAddItem(p.m_itemPrefab, amount)) continue; // chest full — leave it standing
                var pos = p.transform.position;
                var rot = p.transform.rotation;
                inv.AddItem(p.m_itemPrefab.name, amount, 1, 0, 0L, "", false, false);
                // Ownership of the crop is claimed first, so the RPC or Destroy that follows acts
                // as its owner.
                cropNv.ClaimOwnership();
                if (p.m_respawnTimeMinutes > 0f)
                {
                    // a regrowing crop: mark it picked and let it grow again in place
                    cropNv.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", new object[] { true });
                    // per-tick cap
                    if (++done >= 12) break;
                }
                else
                {
                    cropNv.Destroy();
                    if (replant)
                        // the first candidate there are seeds for in the chest
                        foreach (var cand in Candidates(p.m_itemPrefab.name, plant))
                            if (Replant(inv, cand, pos, rot)) break;
                    if (++done >= 12) break;
                }
            }
        }

        // Plants one seedling from the chest's own store, same place, same facing. Costs the seedling's own
        // recipe. Returns false (and plants nothing) if the plant isn't seed-backed or there are none.
        private static bool Replant(Inventory inv, Plant plant, Vector3 pos, Quaternion rot)
        {
            var piece = plant.GetComponent<Piece>();
            if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0) return false;
            var seedItem = piece.m_resources[0].m_resItem;
            if (seedItem == null) return false;
            // Counting and removal go by the shared display name, not the prefab name.
            var seedName = seedItem.m_itemData.m_shared.m_name; // the name CountItems/RemoveItem match on
            int cost = Mathf.Max(1, piece.m_resources[0].m_amount);
            if (inv.CountItems(seedName, -1, true) < cost) return false; // no seeds — the patch just empties
            inv.RemoveItem(seedName, cost, -1, true);
            UnityEngine.Object.Instantiate(plant.gameObject, pos, rot);
            return true;
        }
    }

    // The part of the mill that needs no player nearby: the server sweeps the saved mills whose objects
    // aren't instantiated, reading and writing their stores and the crops around them straight from the ZDOs.
    internal static class MillOffline
    {
        private static readonly List<ZDO> mills = new List<ZDO>();
        private static readonly List<ZDO> near = new List<ZDO>();
        private static readonly List<ZDO> far = new List<ZDO>();
        private static float next;

        public static void Tick()
        {
            if (!Plugin.MillEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;
            if (Time.time < next) return;
            next = Time.time + Mathf.Max(1f, Plugin.MillInterval.Value);

            MillWorker.EnsureMap();
            mills.Clear();
            // Collects every mill ZDO in batches; the call returns true once the walk is complete.
            // The guard caps the loop at 2000 rounds, so a walk that never finishes cannot stall
            // the server tick.
            for (int cursor = 0, guard = 0; guard < 2000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(MillPiece.PrefabName, mills, ref cursor); guard++) { }

            foreach (var zdo in mills.ToList()) Work(zdo);
        }

        /// <summary>
        /// An unowned ZDO counts as this server's as well as one it already owns.
        /// </summary>
        private static bool IsMine(ZDO z) => z.GetOwner() == 0 || z.IsOwner();

        private static void Work(ZDO mill)
        {
            if (mill == null || !IsMine(mill)) return;
            // A mill whose object is loaded is handled by its own MillWorker; skipping it here
            // keeps one mill from being swept twice in a tick.
            if (ZNetScene.instance.FindInstance(mill) != null) return; // its own MillWorker is live

            // the structure's own store
            var packed = mill.GetByteArray("items", null);
            var inv = new Inventory("Mill", null, 8, 4);
            if (packed != null && packed.Length > 0) inv.Load(new ZPackage(packed));

            bool replant = mill.GetBool(MillPiece.AutoKey, false);
            var now = ZNet.instance.GetTime();
            var m = mill.GetPosition();
            float range = Plugin.MillRange.Value;
            int done = 0;
            bool stocked = false;

            near.Clear();
            far.Clear();
            var z = ZoneSystem.GetZone(m);
            // Scans the mill's zone and the eight zones around it. A range wider than one zone
            // would still miss crops beyond them.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    Traverse.Create(ZDOMan.instance).Method("FindObjects", new object[] { new Vector2i(z.x + dx, z.y + dy), near }).GetValue();

            foreach (var obj in near.ToList())
            {
                // Like the live sweep, at most 12 objects are harvested per mill per tick.
                if (done >= 12) break;
                if (obj == null || obj == mill) continue;
                // The distance test uses squared lengths, so no square root is needed.
                if ((obj.GetPosition() - m).sqrMagnitude > range * range) continue;
                if (!IsMine(obj)) continue;
                // A crop whose object is loaded is left to the live sweep, which reads its
                // Pickable directly.
                if (ZNetScene.instance.FindInstance(obj) != null) continue; // its Pickable is live

                // What this ZDO is and whether its picking is due. Two shapes: a growing plant (ripe
                // once plantTime is old enough) and a crop pickable (due unless picked and not yet respawned).
                int hash = obj.GetPrefab();
                Plant plant = null;
                GameObject pickableGo = null;
                if (MillWorker.plantByHash.TryGetValue(hash, out plant))
                {
                    var since = obj.GetLong("plantTime");
                    // A plantTime of 0 means there is no clock to read, so the plant's age cannot
                    // be known and it is skipped.
                    if (since == 0) continue; // no clock to read: leave it be
                    // Ripeness is judged by the plant's longest grow time scaled by the growth
                    // multiplier. For example, a 4000 s m_growTimeMax with a multiplier of 0.5
                    // counts as ripe 2000 s after plantTime.
                    if ((now - new DateTime(since)).TotalSeconds < plant.m_growTimeMax * Plugin.GrowthTimeMultiplier.Value) continue;
                    pickableGo = plant.m_grownPrefabs.FirstOrDefault(g => g != null && g.GetComponent<Pickable>() != null);
                }
                else
                {
                    var prefab = ZNetScene.instance.GetPrefab(hash);
                    var crop = prefab != null ? prefab.name : null;
                    if (crop == null || !MillWorker.plantByCrop.TryGetValue(crop, out plant)) continue; // not a mill crop
                    pickableGo = ZNetScene.instance.GetPrefab(hash); // this pose's own pickable
                    var pk = pickableGo != null ? pickableGo.GetComponent<Pickable>() : null;
                    if (obj.GetBool("picked"))
                    {
                        if (pk == null || pk.m_respawnTimeMinutes <= 0f) continue; // permanently picked
                        var at = obj.GetLong("picked_time");
                        if (at == 0) continue;
                        // Respawn minutes become seconds and are scaled the same way. For example,
                        // 10 minutes with a multiplier of 2 makes the crop due again 1200 s after
                        // picked_time.
                        if ((now - new DateTime(at)).TotalSeconds < pk.m_respawnTimeMinutes * 60.0 * Plugin.GrowthTimeMultiplier.Value) continue;
                    }
                }
                if (pickableGo == null) continue;
                var pickable = pickableGo.GetComponent<Pickable>();
                if (pickable == null || pickable.m_itemPrefab == null) continue;
                int amount = Mathf.Max(1, pickable.m_amount);
                if (!inv.CanAddItem(pickable.m_itemPrefab, amount)) continue; // full: leave it standing

                var pos = obj.GetPosition();
                var rot = obj.GetRotation();
                inv.AddItem(pickable.m_itemPrefab.name, amount, 1, 0, 0L, "", false, false);
                // The harvested ZDO is taken over by this session before it is marked or
                // destroyed, so the change is made as its owner.
                obj.SetOwner(ZDOMan.GetSessionID());
                stocked = true;
                done++;

                if (pickable.m_respawnTimeMinutes > 0f)
                {
                    // A regrowing crop: if this ZDO is the pickable itself, mark it picked; otherwise
                    // replace it with a picked pickable in the same place.
                    var isPickableItself = hash == pickableGo.name.GetStableHashCode() ||
                                   ZNetScene.instance.GetPrefab(hash) == pickableGo;
                    if (isPickableItself)
                    {
                        obj.Set("picked", true);
                        obj.Set("picked_time", now.Ticks);
                    }
                    else
                    {
                        // A ripe plant ZDO is not itself a pickable. It is replaced by a new ZDO
                        // of the pickable prefab at the same spot and facing, already marked
                        // picked, so it can regrow there.
                        ZDOMan.instance.DestroyZDO(obj);
                        ZDO pz = ZDOMan.instance.CreateNewZDO(pos, pickableGo.name.GetStableHashCode());
                        var pzv = pickableGo.GetComponent<ZNetView>();
                        pz.Persistent = pzv != null ? pzv.m_persistent : true;
                        pz.Distant = pzv != null && pzv.m_distant;
                        pz.Type = pzv != null ? pzv.m_type : ZDO.ObjectType.Default;
                        pz.SetRotation(rot);
                        pz.Set("picked", true);
                        pz.Set("picked_time", now.Ticks);
                    }
                    continue;
                }
                // a non-regrowing crop: the object is gone
                ZDOMan.instance.DestroyZDO(obj);

                if (replant)
                {
                    // the first candidate there are seeds for is paid for from the store and planted
                    foreach (var cand in MillWorker.Candidates(pickable.m_itemPrefab.name, plant))
                        if (Seed(inv, cand)) { Plant(cand, pos, rot); break; }
                }
            }

            // The packed store is written back only after a harvest, so a mill with nothing nearby
            // never gets its items array rewritten or its ownership taken.
            if (!stocked) return; // nothing harvested: leave the packed store untouched
            var bytes = new ZPackage();
            inv.Save(bytes);
            // The server takes ownership of the mill before writing its items, the same as it does
            // for each harvested crop ZDO above.
            mill.SetOwner(ZDOMan.GetSessionID());
            mill.Set("items", bytes.GetArray());
        }

        private static bool Seed(Inventory inv, Plant plant)
        {
            var piece = plant.GetComponent<Piece>();
            if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0 || piece.m_resources[0].m_resItem == null) return false;
            var name = piece.m_resources[0].m_resItem.m_itemData.m_shared.m_name;
            int cost = Mathf.Max(1, piece.m_resources[0].m_amount);
            if (inv.CountItems(name, -1, true) < cost) return false;
            inv.RemoveItem(name, cost, -1, true);
            return true;
        }

        // A planted seedling is just its own ZDO, with its growth clocked from now.
        private static void Plant(Plant plant, Vector3 pos, Quaternion rot)
        {
            var pv = plant.GetComponent<ZNetView>();
            var zdo = ZDOMan.instance.CreateNewZDO(pos, plant.gameObject.name.GetStableHashCode());
            zdo.Persistent = pv != null ? pv.m_persistent : true;
            zdo.Distant = pv != null && pv.m_distant;
            zdo.Type = pv != null ? pv.m_type : ZDO.ObjectType.Default;
            zdo.SetRotation(rot);
            zdo.Set("plantTime", ZNet.instance.GetTime().Ticks);
        }
    }
}
