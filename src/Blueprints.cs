/*
 * Provides a blueprint hammer that copies player-built structures into a text blueprint and
 * rebuilds saved blueprints elsewhere. Each frame, Tick either shows a radius circle and copies
 * the pieces inside it on left click, or shows a ghost of the selected blueprint and builds it on
 * left click. Copies go to the server through ToServer, and the server keeps one store file per
 * world. The server answers with "list", "data" or "msg" packages, which Client applies to List,
 * the active blueprint or a toast. On a host, ToServer calls Server directly and feeds each reply
 * back through Client, so both cases take the same path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace ValheimReforged;

// ============================================================================
// Blueprint tool (VR_BlueprintHammer)
//
// Reads and rebuilds the RECIPE-BEARING structures only: only prefabs with a Piece
// are recorded and rebuilt, and the building cost of every piece comes out of the
// player's inventory (and, if enabled, nearby chests) before anything is placed.
// ============================================================================
public static class Blueprints
{
    /// <summary>
    /// A stored blueprint. Client copies built from a "list" reply leave Data empty, because
    /// ListPkg does not send it.
    /// </summary>
    public class Bp
    {
        /// <summary>
        /// Assigned by the server from nextId and never by the client.
        /// </summary>
        public long Id;
        /// <summary>
        /// The character id that saved the blueprint; only this id may delete it.
        /// </summary>
        public long AuthorPid;
        public string Name = "", Author = "";
        public int Count;
        /// <summary>
        /// One line per piece, "prefab|x|y|z|qx|qy|qz|qw". Positions and rotations are relative to
        /// the copy center and to the copier's facing.
        /// </summary>
        public string Data = "";
    }

    /// <summary>
    /// A parsed blueprint piece whose Pos and Rot are relative to the blueprint origin.
    /// </summary>
    public class BpPiece
    {
        public GameObject Prefab;
        public Vector3 Pos;
        public Quaternion Rot;
    }

    /// <summary>
    /// Server-side blueprints keyed by Id. EnsureStore loads them lazily from the current world's
    /// file.
    /// </summary>
    private static readonly Dictionary<long, Bp> store = new();
    /// <summary>
    /// Binds each character id to the socket host name first seen using it. It is kept in memory
    /// only, so it starts empty on every launch.
    /// </summary>
    private static readonly Dictionary<long, string> owners = new();
    /// <summary>
    /// Saved in the file header, so ids keep rising after deletes and a deleted id is not handed
    /// out again.
    /// </summary>
    private static long nextId = 1;
    /// <summary>
    /// The client's copy of the last "list" reply, sorted by name and without Data.
    /// </summary>
    public static readonly List<Bp> List = new();

    public const string Rpc = "VR_Blueprint";
    /// <summary>
    /// Caps both the Copy loop and the piece count the server accepts.
    /// </summary>
    private const int MaxPieces = 2000;
    /// <summary>
    /// Limit on the length of the Data string, in characters.
    /// </summary>
    private const int MaxData = 400000;
    /// <summary>
    /// The blueprint selected for placement. While it is non-empty, Tick is in placement mode
    /// instead of copy mode.
    /// </summary>
    private static readonly List<BpPiece> active = new();

    public const string HammerName = "VR_BlueprintHammer";
    /// <summary>
    /// The holder is inactive and survives scene loads, so the hammer clone parented under it stays
    /// an inactive template.
    /// </summary>
    private static GameObject hammer, holder;
    /// <summary>
    /// The store path currently loaded into store. A different world name makes EnsureStore reload.
    /// </summary>
    private static string loadedPath;
    public static string ActiveName;
    /// <summary>
    /// Extra yaw in degrees, changed 15 per wheel notch and reset to 0 when a blueprint is
    /// selected.
    /// </summary>
    private static float rotation;
    /// <summary>
    /// Copy radius in metres, kept between 2 and the configured maximum.
    /// </summary>
    private static float radius = 8f;

    // --- item registration -----------------------------------------------------

    public static void RegisterItem()
    {
        // Called from several ObjectDB and ZNetScene postfixes, so every step below checks before
        // it adds anything.
        ObjectDB db = ObjectDB.instance;
        if (db == null) return;

        // The clone and its edits are made only once; later calls just register the same object
        // again.
        if (hammer == null)
        {
            GameObject src = db.GetItemPrefab("Hammer");
            if (src == null) return;
            holder = new GameObject("VR_BlueprintHolder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            hammer = UnityEngine.Object.Instantiate(src, holder.transform);
            hammer.name = HammerName;

            ItemDrop drop = hammer.GetComponent<ItemDrop>();
            // Gives the clone its own shallow copy of the shared item data before renaming it, so
            // the edits land on that copy.
            MethodInfo mi = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)mi.Invoke(drop.m_itemData.m_shared, null);
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = "Blueprint Hammer";
            s.m_description = "Copies the buildings around a point into a blueprint and builds saved blueprints. Mouse wheel: radius or rotation. Left click: copy or build. Right click: cancel.";
            // Drops the piece table the hammer carried.
            s.m_buildPieces = null;

            foreach (Renderer rend in hammer.GetComponentsInChildren<Renderer>(true))
            {
                // Reading `materials` returns per-renderer instances, so the green tint changes
                // only this clone.
                Material[] mats = rend.materials;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i].HasProperty("_Color"))
                        mats[i].color = new Color(0.35f, 0.9f, 0.4f);
                rend.materials = mats; // set `materials`, not `sharedMaterials`
            }
        }

        // A new ObjectDB (after Awake or CopyOtherDB) needs the hammer again; Contains keeps
        // repeat calls from adding duplicates.
        if (!db.m_items.Contains(hammer)) db.m_items.Add(hammer);
        // Writes into the private hash lookup so lookups by the hammer's name or hash find it
        // without a rebuild of the table.
        Dictionary<int, GameObject> byHash = Traverse.Create(db).Field("m_itemByHash").GetValue<Dictionary<int, GameObject>>();
        if (byHash != null) byHash[StringExtensionMethods.GetStableHashCode(HammerName)] = hammer;

        ItemDrop item = hammer.GetComponent<ItemDrop>();
        GameObject wood = db.GetItemPrefab("Wood");
        // Adds the recipe only when Wood exists and no recipe yet makes this item: 5 wood,
        // recoverable, no station.
        if (wood != null && !db.m_recipes.Any(r => r != null && r.m_item == item))
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_VR_BlueprintHammer";
            recipe.m_item = item;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = null; // hand crafted, no station needed
            recipe.m_minStationLevel = 1;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 5, m_recover = true } };
            db.m_recipes.Add(recipe);
        }

        // ZNetScene may not exist yet when ObjectDB wakes, which is why its own Awake postfix
        // calls this again.
        if (ZNetScene.instance != null)
        {
            List<GameObject> prefabs = Traverse.Create(ZNetScene.instance).Field("m_prefabs").GetValue<List<GameObject>>();
            if (prefabs != null && !prefabs.Contains(hammer)) prefabs.Add(hammer);
            Dictionary<int, GameObject> named = Traverse.Create(ZNetScene.instance).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            if (named != null) named[StringExtensionMethods.GetStableHashCode(HammerName)] = hammer;
        }
    }

    /// <summary>
    /// True only when the local player exists and the item in the private right-hand slot came from
    /// the hammer prefab.
    /// </summary>
    public static bool Equipped
    {
        get
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData right = p != null ? Traverse.Create(p).Field("m_rightItem").GetValue<ItemDrop.ItemData>() : null;
            return right != null && right.m_dropPrefab != null && right.m_dropPrefab.name == HammerName;
        }
    }

    // --- persistent store at the SERVER ------------------------------------------

    private static string StorePath()
    {
        // Without a ZNet the name "world" is used. Invalid file-name characters become '_', giving
        // one file per world.
        string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "world";
        foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
        string dir = Path.Combine(Paths.BepInExRootPath, "ValheimReforgedData");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "blueprints_" + world + ".dat");
    }

    private static void EnsureStore()
    {
        // Reloads only when the world's path changes; otherwise the in-memory store is the current
        // state.
        string path = StorePath();
        if (loadedPath == path) return;
        loadedPath = path;
        store.Clear();
        nextId = 1;
        // A missing file means an empty store with ids starting at 1.
        if (!File.Exists(path)) return;
        try
        {
            // File layout: nextId, count, then per blueprint Id, AuthorPid, Name, Author, Count
            // and Data, in the order SaveStore writes them.
            ZPackage z = new(File.ReadAllBytes(path));
            nextId = z.ReadLong();
            int count = z.ReadInt();
            for (int i = 0; i < count; i++)
            {
                Bp b = new() { Id = z.ReadLong(), AuthorPid = z.ReadLong(), Name = z.ReadString(), Author = z.ReadString(), Count = z.ReadInt(), Data = z.ReadString() };
                store[b.Id] = b;
            }
            Plugin.Log.LogInfo("Blueprints: " + store.Count + " loaded from " + path);
        }
        catch (Exception e)
        {
            // The unreadable file is copied aside as .bad. Entries read before the error stay in
            // the store.
            Plugin.Log.LogWarning("Blueprints: could not read " + path + ": " + e.Message + "; kept as " + path + ".bad");
            File.Copy(path, path + ".bad", true);
        }
    }

    private static void SaveStore()
    {
        // Writes the full store each time, in the same layout EnsureStore reads.
        ZPackage z = new();
        z.Write(nextId);
        z.Write(store.Count);
        foreach (Bp b in store.Values)
        {
            z.Write(b.Id); z.Write(b.AuthorPid); z.Write(b.Name); z.Write(b.Author); z.Write(b.Count); z.Write(b.Data);
        }
        string path = StorePath();
        string tmp = path + ".tmp";
        // Writing to a .tmp file first means a failed write leaves the previous file untouched.
        File.WriteAllBytes(tmp, z.GetArray());
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }

    // --- wire format --------------------------------------------------------------

    private static ZPackage ListPkg()
    {
        // Entries are sorted by name and omit Data to keep the list small. Client's "list" case
        // reads the same five fields per entry.
        ZPackage z = new();
        z.Write("list");
        z.Write(store.Count);
        foreach (Bp b in store.Values.OrderBy(x => x.Name))
        {
            z.Write(b.Id); z.Write(b.AuthorPid); z.Write(b.Name); z.Write(b.Author); z.Write(b.Count);
        }
        return z;
    }

    /// <summary>
    /// The key is a localization key; Client shows it through L.T.
    /// </summary>
    private static ZPackage Msg(string key) { ZPackage z = new(); z.Write("msg"); z.Write(key); return z; }

    // --- server --------------------------------------------------------------------

    private static void Server(string op, long pid, string name, ZPackage z, Action<ZPackage> reply)
    {
        // The package arrives already past the op and the player id; an unknown op gets no reply.
        EnsureStore();
        switch (op)
        {
            case "list":
                reply(ListPkg());
                break;
            case "save":
            {
                Bp b = new()
                {
                    AuthorPid = pid,
                    Author = name ?? "",
                    Name = z.ReadString(),
                    Count = z.ReadInt(),
                    Data = z.ReadString(),
                };
                // Rejects empty or over-long Data and counts outside 1..MaxPieces with a size
                // error.
                if (b.Data.Length == 0 || b.Data.Length > MaxData || b.Count <= 0 || b.Count > MaxPieces)
                {
                    reply(Msg("bp.err.size"));
                    break;
                }
                // Names are cut to 60 characters.
                if (b.Name.Length > 60) b.Name = b.Name.Substring(0, 60);
                b.Id = nextId++;
                store[b.Id] = b;
                // Only report success once the blueprint actually hit the disk, and undo the
                // in-memory entry if it did not.
                try { SaveStore(); }
                catch (Exception e)
                {
                    store.Remove(b.Id);
                    Plugin.Log.LogWarning("Blueprints: save failed: " + e.Message);
                    reply(Msg("bp.err.server"));
                    break;
                }
                reply(Msg("bp.saved"));
                reply(ListPkg());
                break;
            }
            case "get":
            {
                // Replies "data" with id, name and the full Data, which Client turns into the
                // active blueprint.
                long id = z.ReadLong();
                if (!store.TryGetValue(id, out Bp b)) { reply(Msg("bp.err.missing")); break; }
                ZPackage r = new();
                r.Write("data"); r.Write(b.Id); r.Write(b.Name); r.Write(b.Data);
                reply(r);
                break;
            }
            case "delete":
            {
                long id = z.ReadLong();
                if (!store.TryGetValue(id, out Bp b)) { reply(Msg("bp.err.missing")); break; }
                // Only the saving character id may delete. RPC has already tied that id to one
                // account.
                if (b.AuthorPid != pid) { reply(Msg("bp.err.owner")); break; }
                store.Remove(id);
                // A failed disk write is only logged here; the entry is gone from memory and the
                // client is told it was deleted.
                try { SaveStore(); }
                catch (Exception e) { Plugin.Log.LogWarning("Blueprints: save failed: " + e.Message); }
                reply(Msg("bp.deleted"));
                reply(ListPkg());
                break;
            }
        }
    }

    /// <summary>
    /// The same handler runs on both sides. Client packages carry op, player id, payload; server
    /// packages carry op, payload.
    /// </summary>
    public static void RPC(ZRpc rpc, ZPackage z)
    {
        // The whole exchange is wrapped: reading past the end of a malformed package
        // must not escape the RPC handler.
        try
        {
            string op = z.ReadString();

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                long pid = z.ReadLong();
                // Packages from a connection that is not a known peer are dropped without a reply.
                ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(x => x.m_rpc == rpc);
                if (peer == null) return;
                // Only the account that first spoke for a character id may use it later, so no
                // client deletes or saves under another player's id.
                string acct = rpc.GetSocket().GetHostName();
                // Example: if id 5 first arrives from host A, a later package for id 5 from host B
                // gets "bp.err.owner".
                if (!owners.TryGetValue(pid, out string owner)) owners[pid] = acct;
                else if (owner != acct) { rpc.Invoke(Rpc, Msg("bp.err.owner")); return; }
                // Every reply goes back over the same connection under the same RPC name.
                Server(op, pid, peer.m_playerName, z, r => rpc.Invoke(Rpc, r));
            }
            else
            {
                Client(op, z);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Blueprint RPC: " + e.Message); }
    }

    // --- client ---------------------------------------------------------------------

    private static void ToServer(string op, Action<ZPackage> write)
    {
        // Nothing is sent without a local player and a ZNet.
        Player p = Player.m_localPlayer;
        if (p == null || ZNet.instance == null) return;
        ZPackage z = new();
        z.Write(op);
        z.Write(p.GetPlayerID());
        write?.Invoke(z);

        // On a host the package is reread from its bytes, skipping op and id, so Server sees the
        // same position it would over the network.
        if (ZNet.instance.IsServer())
        {
            ZPackage local = new(z.GetArray());
            local.ReadString();
            local.ReadLong();
            Server(op, p.GetPlayerID(), p.GetPlayerName(), local, reply =>
            {
                // Each reply is copied so Client reads it from the start, exactly as a received
                // package.
                ZPackage copy = new(reply.GetArray());
                Client(copy.ReadString(), copy);
            });
            return;
        }
        ZRpc rpc = ZNet.instance.GetServerRPC();
        if (rpc != null) rpc.Invoke(Rpc, z);
    }

    private static void Client(string op, ZPackage z)
    {
        switch (op)
        {
            case "list":
            {
                // The list is replaced, not merged, so deleted blueprints drop out.
                List.Clear();
                int count = z.ReadInt();
                for (int i = 0; i < count; i++)
                    List.Add(new Bp { Id = z.ReadLong(), AuthorPid = z.ReadLong(), Name = z.ReadString(), Author = z.ReadString(), Count = z.ReadInt() });
                break;
            }
            case "data":
            {
                // The blueprint id is not needed for placement.
                z.ReadLong();
                string name = z.ReadString();
                string data = z.ReadString();
                // Unresolved lines are counted, and the toast reports them. The new selection
                // replaces the old one, and its ghost is rebuilt.
                List<BpPiece> pieces = Parse(data, out int skipped);
                ClearActive();
                active.AddRange(pieces);
                ActiveName = name;
                rotation = 0f;
                Ui.BlueprintToast(skipped > 0 ? L.F("bp.selected_missing", name, skipped) : L.F("bp.selected", name));
                break;
            }
            case "msg":
                Ui.BlueprintToast(L.T(z.ReadString()));
                break;
        }
    }

    /// <summary>
    /// Invariant culture with up to three decimals, so 1.23456 becomes "1.235" with a '.' on every
    /// machine.
    /// </summary>
    private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Lines without exactly eight fields are skipped uncounted, including the empty one after the
    /// final '\n'. Unknown prefabs, non-pieces and bad numbers count as missing.
    /// </summary>
    private static List<BpPiece> Parse(string data, out int missing)
    {
        missing = 0;
        List<BpPiece> result = new();
        foreach (string line in data.Split('\n'))
        {
            string[] f = line.Split('|');
            if (f.Length != 8) continue;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(f[0]) : null;
            if (prefab == null || prefab.GetComponent<Piece>() == null) { missing++; continue; }
            float[] v = new float[7];
            bool ok = true;
            // Parses all seven numbers; any failure marks the whole line bad.
            for (int i = 0; i < 7; i++) ok &= float.TryParse(f[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
            if (!ok) { missing++; continue; }
            result.Add(new BpPiece { Prefab = prefab, Pos = new Vector3(v[0], v[1], v[2]), Rot = new Quaternion(v[3], v[4], v[5], v[6]) });
        }
        return result;
    }

    /// <summary>
    /// Casts from the camera along its forward axis for up to 60 m, ignoring triggers.
    /// </summary>
    private static bool Aim(out Vector3 point)
    {
        point = Vector3.zero;
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return false;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 60f, mask,
            QueryTriggerInteraction.Ignore)) return false;
        point = hit.point;
        return true;
    }

    public static void Tick()
    {
        // When the tool is put away or a UI is open, circle and ghost are hidden once, on the
        // change, and not every frame.
        if (!Equipped || Ui.Open || Ui.BlockedByOtherUi())
        {
            if (wasEquipped) { HideCircle(); if (ghost != null) ghost.SetActive(false); }
            wasEquipped = false;
            return;
        }
        wasEquipped = true;

        Player p = Player.m_localPlayer;
        float wheel = Input.mouseScrollDelta.y;
        bool hitSomething = Aim(out Vector3 point);

        if (HasActive)
        {
            HideCircle();
            // One wheel notch turns the blueprint 15 degrees in the wheel's direction.
            if (wheel != 0f) rotation += Mathf.Sign(wheel) * 15f;

            // Right click drops the selection and destroys the ghost.
            if (Input.GetMouseButtonDown(1)) { ClearActive(); Ui.BlueprintToast(L.T("bp.cancelled")); return; }
            if (!hitSomething) { if (ghost != null) ghost.SetActive(false); return; }

            // Pieces were stored relative to the copier's facing, so they appear turned to the
            // current player's facing plus the extra rotation.
            Quaternion rot = Quaternion.Euler(0f, p.transform.eulerAngles.y + rotation, 0f);
            point.y = RestHeight(point, rot);
            ShowGhost(point, rot);

            if (Input.GetMouseButtonDown(0)) Build(p, point, rot);
        }
        else
        {
            if (ghost != null) ghost.SetActive(false);
            // One wheel notch changes the radius by one metre, e.g. 8 to 9, within 2 and the
            // configured maximum.
            radius = Mathf.Clamp(radius + (wheel != 0f ? Mathf.Sign(wheel) : 0f), 2f, Plugin.BlueprintMaxRadius.Value);
            if (!hitSomething) { HideCircle(); return; }

            ShowCircle(point);
            if (Input.GetMouseButtonDown(0)) Copy(p, point);
        }
    }

    public static string Hint
    {
        get
        {
            if (!Equipped || Ui.Open) return null;
            return HasActive ? L.F("bp.hint_place", ActiveName, active.Count) : L.F("bp.hint_copy", Mathf.RoundToInt(radius));
        }
    }

    // --- placement -------------------------------------------------------------------

    private static float RestHeight(Vector3 at, Quaternion rot)
    {
        // Probes straight down under the lowest pieces (within 0.5 m of the lowest, at most 64),
        // from 40 m above the aim point over 80 m. The highest hit becomes the floor. Returning h
        // - minY puts the lowest piece there: minY -0.2 and floor 10.3 give origin 10.5. With no
        // hit the aim height is kept.
        float minY = active.Min(b => b.Pos.y);
        IEnumerable<BpPiece> ground = active.Where(b => b.Pos.y <= minY + 0.5f).Take(64);
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        float h = float.MinValue;
        foreach (BpPiece b in ground)
        {
            Vector3 world = at + rot * b.Pos;
            if (Physics.Raycast(new Vector3(world.x, at.y + 40f, world.z), Vector3.down, out RaycastHit hit, 80f, mask,
                QueryTriggerInteraction.Ignore)) h = Mathf.Max(h, hit.point.y);
        }
        return h > float.MinValue ? h - minY : at.y;
    }

    // --- copy ------------------------------------------------------------------------

    private static void Copy(Player p, Vector3 center)
    {
        // A piece with several colliders is visited once through seen.
        HashSet<Piece> seen = new();
        StringBuilder sb = new();
        // Removes the player's yaw, so offsets are stored relative to the direction the copier
        // faced.
        Quaternion invert = Quaternion.Inverse(Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f));
        int count = 0;

        foreach (Collider c in Physics.OverlapSphere(center, radius))
        {
            Piece piece = c.GetComponentInParent<Piece>();
            if (piece == null || !seen.Add(piece)) continue;
            if (piece.GetCreator() == 0L) continue; // the world's own pieces are not ours to copy
            // The sphere test matched a collider; this keeps only pieces whose own position is
            // inside the radius.
            if (Vector3.Distance(piece.transform.position, center) > radius) continue;

            ZNetView nview = piece.GetComponent<ZNetView>();
            // Only pieces with a valid network view are recorded.
            if (nview == null || !nview.IsValid()) continue;

            // Parse later resolves this name through ZNetScene.
            string prefab = Utils.GetPrefabName(piece.gameObject);
            Vector3 pos = invert * (piece.transform.position - center);
            Quaternion rot = invert * piece.transform.rotation;

            sb.Append(prefab).Append('|').Append(F(pos.x)).Append('|').Append(F(pos.y)).Append('|').Append(F(pos.z))
              .Append('|').Append(F(rot.x)).Append('|').Append(F(rot.y)).Append('|').Append(F(rot.z)).Append('|').Append(F(rot.w)).Append('\n');

            // Stops at MaxPieces, so the server's count check passes.
            if (++count >= MaxPieces) break;
        }

        if (count == 0) { Ui.BlueprintToast(L.T("bp.nothing")); return; }

        // The default name uses local time and the piece count. The toast below shows before the
        // server answers with saved or an error.
        string bpName = L.F("bp.default_name", DateTime.Now.ToString("dd/MM HH:mm"), count);
        string data = sb.ToString();
        ToServer("save", z => { z.Write(bpName); z.Write(count); z.Write(data); });
        Ui.BlueprintToast(L.F("bp.copied", count));
    }

    // --- ground area -------------------------------------------------------------------

    private static GameObject circle;
    private static LineRenderer ring;

    /// <summary>
    /// Draws 64 points around the center, each set to ground height plus 0.15 m when ZoneSystem
    /// exists.
    /// </summary>
    private static void ShowCircle(Vector3 c)
    {
        if (circle == null)
        {
            circle = new GameObject("VR_BlueprintCircle");
            ring = circle.AddComponent<LineRenderer>();
            ring.material = new Material(Shader.Find("Sprites/Default"));
            ring.startWidth = ring.endWidth = 0.08f;
            ring.startColor = ring.endColor = new Color(0.4f, 1f, 0.5f, 0.9f);
            ring.loop = true;
            ring.useWorldSpace = true;
            ring.positionCount = 64;
        }
        circle.SetActive(true);
        for (int i = 0; i < 64; i++)
        {
            float a = i / 64f * Mathf.PI * 2f;
            Vector3 pt = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            if (ZoneSystem.instance != null) pt.y = ZoneSystem.instance.GetGroundHeight(pt);
            ring.SetPosition(i, pt + Vector3.up * 0.15f);
        }
    }

    private static void HideCircle()
    {
        if (circle != null) circle.SetActive(false);
    }

    // --- ghost preview --------------------------------------------------------------------

    private static GameObject ghost;
    /// <summary>
    /// Time of the last list request. Starting at -99 lets the first request through.
    /// </summary>
    private static float listAt = -99f;

    /// <summary>
    /// Built once per selection; ClearActive destroys it so the next selection builds a new one.
    /// </summary>
    private static void ShowGhost(Vector3 at, Quaternion rot)
    {
        if (ghost == null)
        {
            ghost = new GameObject("VR_BlueprintGhost");
            // Keeps the preview copies' network views from initializing. The finally resets it
            // even if an Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try
            {
                foreach (BpPiece b in active)
                {
                    GameObject g = UnityEngine.Object.Instantiate(b.Prefab, ghost.transform, false);
                    g.transform.localPosition = b.Pos;
                    g.transform.localRotation = b.Rot;
                    // Joints and rigidbodies are removed, and colliders and scripts disabled, so
                    // the preview neither collides, falls nor runs piece logic.
                    foreach (Joint j in g.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.Destroy(j);
                    foreach (Rigidbody r in g.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(r);
                    foreach (Collider col in g.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                    foreach (MonoBehaviour m in g.GetComponentsInChildren<MonoBehaviour>(true)) m.enabled = false;
                }
            }
            finally { ZNetView.m_forceDisableInit = false; }
        }
        ghost.SetActive(true);
        // Only moved each frame; its children keep the blueprint's relative layout.
        ghost.transform.SetPositionAndRotation(at, rot);
    }

    private static void DestroyGhost() { if (ghost != null) UnityEngine.Object.Destroy(ghost); ghost = null; }

    // --- building --------------------------------------------------------------------------

    private static void Build(Player p, Vector3 at, Quaternion rot)
    {
        // The blueprint's whole cost is read and checked before anything is taken,
        // so an incomplete one changes nothing.
        Dictionary<string, int> need = new();
        // Localized item names for the shortage message.
        Dictionary<string, string> names = new();
        foreach (BpPiece b in active)
        {
            Piece piece = b.Prefab.GetComponent<Piece>();
            if (piece == null || piece.m_resources == null) continue;
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r.m_resItem == null || r.m_amount <= 0) continue;
                string item = r.m_resItem.m_itemData.m_shared.m_name;
                // Sums costs per item, e.g. pieces costing 2 and 3 of one item need 5.
                need[item] = need.TryGetValue(item, out int have) ? have + r.m_amount : r.m_amount;
                names[item] = Localization.instance.Localize(item);
            }
        }

        Inventory inv = p.GetInventory();
        // When chest crafting is off, only the player's inventory counts.
        bool chests = ChestCrafting.Enabled;

        foreach (var kv in need)
        {
            // Raw is raised only around the inventory call and always lowered again in the
            // finally.
            ChestCrafting.Raw++;
            int have;
            try { have = inv.CountItems(kv.Key); }
            finally { ChestCrafting.Raw--; }

            if (chests) have += ChestCrafting.CountInChests(kv.Key, -1, false);

            // The first item that falls short stops the build before anything is taken.
            if (have < kv.Value)
            {
                Ui.BlueprintToast(L.F("bp.missing", names[kv.Key], kv.Value - have, kv.Value));
                return;
            }
        }

        // First the player's own items, then - if enabled - the chests around.
        foreach (var kv in need)
        {
            ChestCrafting.Raw++;
            int had;
            try
            {
                had = inv.CountItems(kv.Key);
                // Example: need 10, have 6 takes 6 from the inventory and leaves 4 for the chests.
                int take = Mathf.Min(had, kv.Value);
                if (take > 0) inv.RemoveItem(kv.Key, take);
            }
            finally { ChestCrafting.Raw--; }

            int shortfall = kv.Value - Mathf.Min(had, kv.Value);
            if (shortfall > 0 && chests) ChestCrafting.TakeFromChests(kv.Key, shortfall, -1, false);
        }

        bool sfx = true;
        // Pieces are placed from the lowest up.
        foreach (BpPiece b in active.OrderBy(x => x.Pos.y))
        {
            // Local offset and rotation are turned by the placement rotation and moved to the aim
            // point.
            GameObject obj = UnityEngine.Object.Instantiate(b.Prefab, at + rot * b.Pos, rot * b.Rot);
            Piece piece = obj.GetComponent<Piece>();
            if (piece == null) continue;
            // A non-zero creator also makes these pieces copyable again, since Copy skips creator
            // 0.
            piece.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);

            WearNTear wear = obj.GetComponent<WearNTear>();
            if (wear != null) wear.OnPlaced();

            if (sfx)
            {
                piece.m_placeEffect.Create(obj.transform.position, obj.transform.rotation, obj.transform, 1f);
                sfx = false; // one sound for the whole blueprint, not one per log
            }
        }
        Ui.BlueprintToast(L.F("bp.built", active.Count));
    }

    /// <summary>
    /// Lets Tick hide the circle and ghost only once after the tool stops being active.
    /// </summary>
    private static bool wasEquipped;

    /// <summary>
    /// Also destroys the ghost, so a later selection gets a fresh preview.
    /// </summary>
    public static void ClearActive()
    {
        active.Clear();
        ActiveName = null;
        DestroyGhost();
    }

    public static bool HasActive => active.Count > 0;

    /// <summary>
    /// Requests are throttled to one per 5 seconds unless forced.
    /// </summary>
    public static void RequestList(bool force = false)
    {
        if (!force && Time.realtimeSinceStartup - listAt < 5f) return;
        listAt = Time.realtimeSinceStartup;
        ToServer("list", null);
    }

    /// <summary>
    /// The server answers with "data" or a missing-blueprint message.
    /// </summary>
    public static void Select(Bp b) => ToServer("get", z => z.Write(b.Id));

    /// <summary>
    /// The server deletes only for the author's id and then sends a new list.
    /// </summary>
    public static void Delete(Bp b) => ToServer("delete", z => z.Write(b.Id));
}
