/*
 * Exercises the mod's blueprint, mill and planting features in a live test world, one xUnit fact
 * per behaviour, each setting config values, spawning prefabs or ZDOs near Area, stepping frames
 * and then checking messages, inventories, piece positions and ZDO fields. The constructor moves
 * the player and camera, moves the clock 100000 s forward and lays a ground collider. Dispose
 * undoes that. Make, Spawn and Near create and find objects around Area. Ask, Msg and SaveAs talk
 * to the blueprint RPC as a connected peer would, so server replies can be read back from the
 * peer's recorded sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using ValheimReforged;
using Xunit;

// The blueprint hammer, the mill, planting any pickable, the plant grid and growth times. Area: x = 11000.
// The player stands at Area - 10 z with an empty bag; the camera looks straight down on Area.
public class BuildFarmTests : WorldTest
{
    /// <summary>
    /// A field initializer runs before the constructor body, so this holds the clock before it is
    /// advanced, and Dispose puts it back.
    /// </summary>
    readonly double time = ZNet.instance.GetTimeSeconds();

    public BuildFarmTests(World world) : base(world, new Vector3(11000f, 0f, 0f), emptyBag: true, playAs: RpgClass.Warrior)
    {
        Me.transform.position = Area + new Vector3(0f, 0f, -10f);
        // Pitch 90° turns the camera's forward axis to straight down from 30 m up, so the build
        // test expects the blueprint anchor exactly at Area.
        Camera.main.transform.SetPositionAndRotation(Area + Vector3.up * 30f, Quaternion.Euler(90f, 0f, 0f));
        ZNet.instance.SetTimeSeconds(time + 100000.0); // plant and pick times lie in the past
        // A 400 × 1 × 400 box centred 0.5 m below Area has its top face at y = 0, so pieces and
        // plants rest at Area's height.
        var ground = Make("ground", Area).AddComponent<Collider>();
        (ground.size, ground.center) = (new Vector3(400f, 1f, 400f), new Vector3(0f, -0.5f, 0f));
        FrameLoop.Run(1.1f); // past the keys' repeat guards and the chest list's cache
    }

    public override void Dispose()
    {
        // Closing the UI and dropping the active blueprint first keeps a later test from starting
        // inside the tab or with a blueprint ready to build.
        Ui.Open = false;
        Blueprints.ClearActive();
        // Removes every networked object within 400 m of Area except the player, which covers the
        // test spots between z = 60 and z = 140.
        foreach (var v in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            if (v != null && v.gameObject != Me.gameObject && Vector3.Distance(v.transform.position, Area) < 400f) ZNetScene.instance.Destroy(v.gameObject);
        // The ghost may be an object this test made, so it is cleared before those objects go
        // away.
        Traverse.Create(Me).Field("m_placementGhost").SetValue(null);
        ZNet.instance.SetTimeSeconds(time);
        base.Dispose();
    }

    /// <summary>
    /// Each object goes into made, and Last() is the one just added.
    /// </summary>
    GameObject Make(string name, Vector3 at)
    {
        made.Add(new GameObject(name));
        made.Last().transform.position = at;
        return made.Last();
    }

    /// <summary>
    /// Uses plain instantiation rather than the player's placement, so no creator is set and no
    /// cost is paid; the wall test sets creators itself.
    /// </summary>
    static GameObject Spawn(string prefab, Vector3 at) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    static T Spawn<T>(string prefab, Vector3 at) where T : Component => Spawn(prefab, at).GetComponent<T>();

    /// <summary>
    /// Counts only root objects strictly inside r, so child parts of a prefab are not counted
    /// twice; for example, a wall 6.5 m out is not found by Near(Area, 5f).
    /// </summary>
    static List<T> Near<T>(Vector3 at, float r) where T : Component =>
        UnityEngine.Object.FindObjectsOfType<T>().Where(c => c.transform.parent == null && Vector3.Distance(c.transform.position, at) < r).ToList();


    /// <summary>
    /// Clicks then steps two frames so the mod handles the click and its messages or builds exist
    /// before the test checks. Button 1 is the right click that cancels a blueprint.
    /// </summary>
    static void Mouse(int button = 0) { Input.Click(new Vector2(960f, 540f), button); FrameLoop.Step(2); }

    /// <summary>
    /// One scroll of +1 per frame, so each notch is handled as a separate input.
    /// </summary>
    static void Wheel(int notches) { for (int i = 0; i < notches; i++) { Input.Scroll(1f); FrameLoop.Step(); } }

    /// <summary>
    /// Most recent chat message; Enumerable.Last throws if there are none.
    /// </summary>
    static string Last => Me.Messages.Last();

    /// <summary>
    /// Each test passes its own uid (11001 to 11003), so its peers are told apart.
    /// </summary>
    ZNetPeer Peer(string name, long uid) => Connect(name + "-host", uid, name, Area);

    // What a client sends the server: op, its player id, then the op's fields. Returns the server's replies.
    static List<ZPackage> Ask(ZNetPeer peer, string op, long pid, Action<ZPackage> body)
    {
        // Sends already recorded are skipped, so only replies caused by this request are returned.
        // This relies on the server answering inside Receive.
        int before = peer.m_rpc.Sent.Count;
        var z = new ZPackage();
        z.Write(op);
        z.Write(pid);
        body(z);
        peer.m_rpc.Receive(Blueprints.Rpc, z);
        // Each reply's payload is copied into a fresh package, so reading starts at its first
        // field.
        return peer.m_rpc.Sent.Skip(before).Select(s => new ZPackage(((ZPackage)s.Args[0]).GetArray())).ToList();
    }

    /// <summary>
    /// Reads the kind and key of the first reply, e.g. "msg:bp.saved". The reads consume those
    /// fields, and the call throws if nothing was sent back.
    /// </summary>
    static string Msg(List<ZPackage> replies) => replies[0].ReadString() + ":" + replies[0].ReadString();

    static long SaveAs(ZNetPeer peer, long pid, string name, string data)
    {
        Assert.Equal("msg:bp.saved", Msg(Ask(peer, "save", pid, z => { z.Write(name); z.Write(data.Count(c => c == '\n')); z.Write(data); })));
        // Refreshes the local list so the new entry's id can be found. Single means names must be
        // unique in the list.
        Blueprints.RequestList(true);
        return Blueprints.List.Single(b => b.Name == name).Id;
    }

    // ---------------------------------------------------------------- blueprints

    [Fact]
    public void BlueprintHammerIsCraftedFromFiveWoodAndCannotAttack()
    {
        // Single asserts there is exactly one recipe producing the blueprint hammer.
        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == Blueprints.HammerName);
        Assert.Same(ObjectDB.instance.GetItemPrefab(Blueprints.HammerName), ZNetScene.instance.GetPrefab(Blueprints.HammerName));
        // Six wood given, five spent by the craft, so one must remain.
        Give("Wood", 6);
        InventoryGui.instance.SetRecipe(recipe, null);
        Traverse.Create(InventoryGui.instance).Method("OnCraftPressed").GetValue();
        Assert.Equal(1, Inv.CountItems("$item_wood"));
        var bpHammer = Inv.GetAllItems().Single(i => i.m_dropPrefab.name == Blueprints.HammerName);

        var hammer = Give("Hammer", 1);
        Me.EquipItem(hammer);
        Assert.True(Me.StartAttack(null, false)); // the game's own hammer swings
        FrameLoop.Run(0.7f);
        Me.EquipItem(bpHammer);
        Assert.True(Blueprints.Equipped);
        Assert.False(Me.StartAttack(null, false));
        Assert.False(Me.InAttack());
    }

    [Fact]
    public void LeftClickCopiesPlayerPiecesInTheWheelRadiusToTheServerAndTheTabDeletesIt()
    {
        Me.EquipItem(Give(Blueprints.HammerName, 1));
        // MaxRadius is lowered after scrolling, and the hint showing 5 proves the current radius
        // is capped to the new maximum.
        Wheel(4); // a radius of 6 or more under the default MaxRadius
        Set("Blueprints", "MaxRadius", 5f);
        long me = Me.GetPlayerID();
        void Wall(float x, float z, long creator) => Spawn<Piece>("woodwall", Area + new Vector3(x, 0f, z)).SetCreator(creator, default);
        Wall(2f, 0f, me);
        Wall(0f, 4.5f, me);
        Wall(6.5f, 0f, me);   // beyond MaxRadius
        Wall(-3f, 0f, 0L);    // the world's own piece
        FrameLoop.Step();
        Assert.True(Play.Shows(L.F("bp.hint_copy", 5)));

        Mouse();
        Assert.Equal(new[] { L.T("bp.saved"), L.F("bp.copied", 2) }, Me.Messages.TakeLast(2));
        var bp = Blueprints.List.Single(b => b.AuthorPid == me);
        Assert.Equal((2, "Player"), (bp.Count, bp.Author));
        string file = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(world.Root, "ValheimReforgedData", "blueprints_World.dat")));
        // Each piece line starts with its prefab and its offset from the aim point, so the wall at
        // (2, 0, 0) writes "woodwall|2|0|".
        Assert.True(file.Contains(bp.Name) && file.Contains("woodwall|2|0|") && file.Contains("woodwall|0|0|4.5|0|0|0|1"));

        Play.OpenTab("ui.tab.blueprints");
        Assert.True(Play.Shows(L.F("bp.row_info", 2, "Player")));
        Play.ClickBeside(bp.Name, L.T("bp.delete"));
        Assert.DoesNotContain(Blueprints.List, b => b.Id == bp.Id);
        Assert.False(Play.Shows(bp.Name));
        Play.Press(KeyCode.K);

        // As a client the copy goes to the server, whose list reply fills the tab's list.
        var server = ZNet.instance.BecomeClient();
        try
        {
            Mouse();
            var z = new ZPackage(((ZPackage)server.m_rpc.Sent.Last(s => s.Method == Blueprints.Rpc).Args[0]).GetArray());
            Assert.Equal(("save", me), (z.ReadString(), z.ReadLong()));
            string name = z.ReadString();
            Assert.Equal(2, z.ReadInt());
            Assert.Contains("woodwall|0|0|4.5|0|0|0|1", z.ReadString());
            var list = new ZPackage();
            // A hand-made list reply: one entry with id 9, author pid, name, author name and piece
            // count 2. Receiving it replaces the local list with that single entry.
            list.Write("list"); list.Write(1); list.Write(9L); list.Write(me); list.Write(name); list.Write("Player"); list.Write(2);
            server.m_rpc.Receive(Blueprints.Rpc, list);
            Assert.Equal((9L, name), (Blueprints.List.Single().Id, Blueprints.List[0].Name));
        }
        finally
        {
            // Runs even when an assertion fails, so later tests start as server with a refreshed
            // list.
            ZNet.instance.BecomeServer();
            Blueprints.RequestList(true);
        }
    }

    [Fact]
    public void ActiveBlueprintBuildsAtTheAimRotatedPayingFromTheBagThenChestsOrNotAtAll()
    {
        var bjorn = Peer("Bjorn", 11001);
        // Saved under Bjorn's pid 5101, so the local player is not the author, and the walls lie 1
        // m east and 2 m north of the anchor.
        long id = SaveAs(bjorn, 5101, "A two walls", "woodwall|1|0|0|0|0|0|1\nwoodwall|0|0|2|0|0|0|1\n");
        try
        {
            Me.EquipItem(Give(Blueprints.HammerName, 1));
            // One wood in the bag and two in a chest 4 m west of the player: three in reach
            // against the four that two walls need.
            Give("Wood", 1);
            var chest = Spawn<Container>("piece_chest_wood", Area + new Vector3(-4f, 0f, -10f));
            Give("Wood", 2, into: chest.GetInventory());
            FrameLoop.Run(1.1f);

            Play.OpenTab("ui.tab.blueprints");
            Play.ClickBeside("A two walls", L.T("bp.delete")); // someone else's: the button does nothing
            Assert.Contains(Blueprints.List, b => b.Id == id);
            Play.ClickBeside("A two walls", L.T("bp.use"));
            Assert.Equal("A two walls", Blueprints.ActiveName);
            Play.Press(KeyCode.K);

            Wheel(1);
            Mouse(); // 4 wood needed, 3 at hand
            Assert.Equal(L.F("bp.missing", Localization.instance.Localize("$item_wood"), 1, 4), Last);
            Assert.Empty(Near<WearNTear>(Area, 5f));
            // A failed build takes nothing from bag or chest and places nothing.
            Assert.Equal((1, 2), (Inv.CountItems("$item_wood"), chest.GetInventory().CountItems("$item_wood")));

            Give("Wood", 8, into: chest.GetInventory());
            Mouse();
            Assert.Equal(L.F("bp.built", 2), Last);
            // The chest now holds 10. The 4 wood are taken from the bag first (1 → 0), then the
            // chest (10 → 7).
            Assert.Equal((0, 7), (Inv.CountItems("$item_wood"), chest.GetInventory().CountItems("$item_wood")));
            var rot = Quaternion.Euler(0f, 15f, 0f);
            var walls = Near<Piece>(Area, 5f).Where(p => p.name.StartsWith("woodwall")).ToList();
            Assert.Equal(2, walls.Count);
            // Each saved offset is rotated by the 15° turn about y. Each built wall also carries
            // that rotation and lists the builder, not the blueprint's author, as creator.
            foreach (var off in new[] { new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 2f) })
                Assert.Contains(walls, w => Vector3.Distance(w.transform.position, Area + rot * off) < 0.01f
                    && Quaternion.Angle(w.transform.rotation, rot) < 0.1f && w.GetCreator() == Me.GetPlayerID());

            Mouse(1);
            Assert.False(Blueprints.HasActive);
            Assert.Equal(L.T("bp.cancelled"), Last);
        }
        finally { Ask(bjorn, "delete", 5101, z => z.Write(id)); }
    }

    [Fact]
    public void ServerRefusesBlueprintsTooLargeAndDeletesOnlyForTheAuthor()
    {
        var bjorn = Peer("Bjorn", 11002);
        var eve = Peer("Eve", 11003);
        string line = "woodwall|0|0|0|0|0|0|1\n";
        // Refused on the declared count alone, since the data holds a single line.
        Assert.Equal("msg:bp.err.size", Msg(Ask(bjorn, "save", 5102, z => { z.Write("huge"); z.Write(2001); z.Write(line); })));
        // Refused for the length of the data even though only one line is declared.
        Assert.Equal("msg:bp.err.size", Msg(Ask(bjorn, "save", 5102, z => { z.Write("long"); z.Write(1); z.Write(new string('x', 400001)); })));
        long id = SaveAs(bjorn, 5102, "kept", line);
        Assert.DoesNotContain(Blueprints.List, b => b.Name == "huge" || b.Name == "long");

        Assert.Equal("msg:bp.err.owner", Msg(Ask(eve, "delete", 5103, z => z.Write(id))));
        // The same pid from Eve's peer is refused, so ownership is judged by the sending peer as
        // well as the pid field.
        Assert.Equal("msg:bp.err.owner", Msg(Ask(eve, "delete", 5102, z => z.Write(id)))); // the author's id from another account
        var replies = Ask(bjorn, "delete", 5102, z => z.Write(id));
        // A successful delete answers with a message and then a list, here with zero entries.
        Assert.Equal(("msg:bp.deleted", "list", 0), (Msg(replies), replies[1].ReadString(), replies[1].ReadInt()));
    }

    // ---------------------------------------------------------------- the mill

    static bool Picked(Pickable p) => Traverse.Create(p).Field("m_picked").GetValue<bool>();

    [Fact]
    public void MillFromTheHammerHarvestsRipeCropsInRangeIntoItsChestAndReplantsWhenToggled()
    {
        // A one-second interval gives several harvest passes within the 4.5 s run below.
        Set("Mill", "Interval", 1f);
        var prefab = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Single(p => p.name == "VR_Mill");
        var piece = prefab.GetComponent<Piece>();
        Assert.Equal(("$item_wood", 5, "$piece_workbench"), (piece.m_resources.Single().m_resItem.m_itemData.m_shared.m_name, piece.m_resources[0].m_amount, piece.m_craftingStation.m_name));
        // The mill carries a Windmill but no Smelter component.
        Assert.True(prefab.GetComponent<Windmill>() != null && prefab.GetComponent<Smelter>() == null);

        var at = Area + new Vector3(0f, 0f, 60f);
        Me.PlacePiece(piece, at, Quaternion.identity, false, false);
        var mill = Near<Container>(at, 0.1f).Single();
        Give("CarrotSeeds", 2, into: mill.GetInventory());
        // Shift+E turns replanting on, as the message and the end of the hover text confirm.
        mill.Interact(Me, false, true); // Shift+E
        Assert.Equal(L.F("mill.auto", L.T("mill.on")), Last);
        Assert.EndsWith(L.F("mill.auto", L.T("mill.on")), mill.GetHoverText());
        var carrot = Spawn<Pickable>("Pickable_Carrot", at + new Vector3(3f, 0f, 0f));
        var bush = Spawn<Pickable>("RaspberryBush", at + new Vector3(0f, 0f, 3f));
        var far = Spawn<Pickable>("RaspberryBush", at + new Vector3(0f, 0f, 12f));
        // Crops 3 m away are in range and the bush 12 m away is not. The branch is in range but is
        // not a crop.
        var branch = Spawn<Pickable>("Pickable_Branch", at + new Vector3(-3f, 0f, 0f)); // not a crop
        FrameLoop.Run(4.5f);

        var store = mill.GetInventory();
        // Two seeds minus one spent replanting the carrot leaves one, next to the carrot and
        // raspberries harvested.
        Assert.Equal((1, 1, 1), (store.CountItems("$item_carrot"), store.CountItems("$item_raspberries"), store.CountItems("$item_carrotseeds")));
        // The carrot's pickable is destroyed while the bush stays as picked, since bushes regrow
        // in place.
        Assert.Equal((true, true, false, false), (carrot == null, Picked(bush), Picked(far), Picked(branch)));
        Assert.Equal("sapling_carrot", Utils.GetPrefabName(Near<Plant>(at + new Vector3(3f, 0f, 0f), 0.1f).Single().gameObject));
    }

    [Fact]
    public void ServerHarvestsMillsNoPlayerHasLoadedStraightFromTheirZdos()
    {
        Set("Mill", "Interval", 1f);
        var at = Area + new Vector3(0f, 0f, 200f);
        var zdos = new List<ZDO>();
        // Creates a bare ZDO by prefab hash at an offset from the test spot and records it for
        // cleanup in the finally block.
        ZDO Zdo(string prefab, float x, float z) { var d = ZDOMan.instance.CreateNewZDO(at + new Vector3(x, 0f, z), prefab.GetStableHashCode()); zdos.Add(d); return d; }
        try
        {
            var mill = Zdo("VR_Mill", 0f, 0f);
            mill.Set("VR_MillAuto", true);
            var store = new Inventory("Mill", null, 8, 4);
            Give("CarrotSeeds", 1, into: store);
            var pkg = new ZPackage();
            store.Save(pkg);
            // The store is written the way the mill keeps it, an inventory serialized into the
            // "items" field.
            mill.Set("items", pkg.GetArray()); // a store of seeds, replanting on
            var now = ZNet.instance.GetTime();
            var ripe = Zdo("sapling_carrot", 2f, 0f);
            ripe.Set("plantTime", now.AddSeconds(-5001).Ticks);
            var green = Zdo("sapling_carrot", -2f, 0f);
            green.Set("plantTime", now.AddSeconds(-100).Ticks);
            var bush = Zdo("RaspberryBush", 0f, 2f);
            var far = Zdo("RaspberryBush", 0f, 11f);
            FrameLoop.Run(5.1f);

            // Reads the store back from the ZDO, since no mill object was ever loaded to update.
            store.Load(new ZPackage(mill.GetByteArray("items")));
            Assert.Equal((1, 1, 0), (store.CountItems("$item_carrot"), store.CountItems("$item_raspberries"), store.CountItems("$item_carrotseeds")));
            // The ripe sapling's ZDO is gone, the green one is kept, and only the bush 2 m away is
            // picked.
            Assert.True(!ripe.IsValid() && green.IsValid() && bush.GetBool("picked") && !far.GetBool("picked"));
            var saplings = new List<ZDO>();
            int cursor = 0;
            ZDOMan.instance.GetAllZDOsWithPrefabIterative("sapling_carrot", saplings, ref cursor);
            // The replant is the sapling ZDO at the ripe one's spot other than the green one. It
            // is added to zdos so the finally block removes it too.
            zdos.Add(saplings.Single(z => z != green && Vector3.Distance(z.GetPosition(), at + new Vector3(2f, 0f, 0f)) < 0.01f));
            Assert.True(zdos.Last().GetLong("plantTime") >= now.Ticks); // replanted where the ripe one stood
        }
        finally { foreach (var z in zdos) ZDOMan.instance.DestroyZDO(z); }
    }

    // ---------------------------------------------------------------- planting

    [Fact]
    public void CultivatorPlantsEveryRegrowingPickableForOneOfItsItem()
    {
        // Grid size 1 makes the placement below plant just the one sapling.
        Set("Planting", "PlantGridSize", 1);
        var table = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // Ordinal order makes the sequence fixed regardless of culture.
        Assert.Equal(new[] { "VR_Sapling_BlueberryBush", "VR_Sapling_Pickable_Dandelion", "VR_Sapling_Pickable_Mushroom", "VR_Sapling_Pickable_Thistle", "VR_Sapling_RaspberryBush" },
            table.m_pieces.Select(p => p.name).Where(n => n.StartsWith("VR_Sapling_")).OrderBy(n => n, StringComparer.Ordinal)); // not the branch: PlantAllIgnore
        var sapling = table.m_pieces.Single(p => p.name == "VR_Sapling_RaspberryBush").GetComponent<Piece>();
        Assert.Equal(("$item_raspberries", 1), (sapling.m_resources.Single().m_resItem.m_itemData.m_shared.m_name, sapling.m_resources[0].m_amount));

        var at = Area + new Vector3(0f, 0f, 100f);
        Me.PlacePiece(sapling, at, Quaternion.identity, false, false);
        // Dating the sapling 301 s back is enough for it to turn into its pickable within two
        // frames.
        Near<Plant>(at, 0.1f).Single().GetComponent<ZNetView>().GetZDO().Set("plantTime", ZNet.instance.GetTime().AddSeconds(-301).Ticks);
        FrameLoop.Step(2);
        Assert.Empty(Near<Plant>(at, 0.1f));
        Assert.Equal("RaspberryBush", Utils.GetPrefabName(Near<Pickable>(at, 0.1f).Single().gameObject));
    }

    /// <summary>
    /// Gathers every point of the grid's line renderers, which are children of VR_PlantGrid.
    /// </summary>
    static List<Vector3> GridPoints() => UnityEngine.Object.FindObjectsOfType<LineRenderer>()
        .Where(l => l.transform.parent != null && l.transform.parent.name == "VR_PlantGrid")
        .SelectMany(l => Enumerable.Range(0, l.positionCount).Select(l.GetPosition)).ToList();

    [Fact]
    public void PlantGridShowsAroundTheGhostAndItsKeyCyclesAndSavesTheSize()
    {
        Set("Planting", "PlantGridSize", 4);
        var at = Area + new Vector3(20f, 0f, 100f);
        // With network init turned off the sapling stays a local object, usable as a placement
        // ghost.
        ZNetView.m_forceDisableInit = true;
        try { made.Add(Spawn("sapling_carrot", at)); }
        finally { ZNetView.m_forceDisableInit = false; }
        Traverse.Create(Me).Field("m_placementGhost").SetValue(made.Last());
        FrameLoop.Step();
        var pts = GridPoints(); // 2 × 4 lines of 4 points, 1 m apart (twice the grow radius)
        // The points span -2 to +1 m around the ghost on both axes.
        Assert.Equal((32, -2f, 1f, -2f, 1f), (pts.Count, pts.Min(p => p.x) - at.x, pts.Max(p => p.x) - at.x, pts.Min(p => p.z) - at.z, pts.Max(p => p.z) - at.z));

        // F8 steps the size 4 → 16, then to hidden, then back to 4, and saves each value to the
        // config file.
        Play.Press(KeyCode.F8);
        Assert.Equal(L.F("plant.grid_size", 16, 16), Last);
        Assert.Equal(2 * 16 * 16, GridPoints().Count);
        Assert.Contains("PlantGridSize = 16", File.ReadAllText(world.Plugin.Config.ConfigFilePath));
        Play.Press(KeyCode.F8);
        Assert.Empty(GridPoints());
        Play.Press(KeyCode.F8);
        Assert.Equal(4, Plugin.PlantGridSize.Value);
    }

    [Fact]
    public void PlacingOnePlantPlantsTheGridSkippingPlantedAndUncultivatedCellsUntilSeedsRunOut()
    {
        Set("Planting", "PlantGridSize", 4);
        Set("Planting", "PlantGridSpacing", 2f);
        var at = Area + new Vector3(-20f, 0f, 100f);
        // A 5 m radius reaches every cell centre of the 4 × 4 grid at 2 m spacing (-4 to +2 m)
        // except (-4, -4), which is about 5.66 m away.
        Make("heightmap", at).AddComponent<Heightmap>().Cultivate(at, 5f); // all but the corner cell (-4, -4)
        Spawn("sapling_carrot", at + new Vector3(-2f, 0f, 0f));             // already planted
        Give("CarrotSeeds", 10);
        Me.PlacePiece(ZNetScene.instance.GetPrefab("sapling_carrot").GetComponent<Piece>(), at, Quaternion.identity, false, false);

        // Positions are divided by the 2 m spacing and rounded to cell indices, then sorted by x
        // and then z.
        var cells = Near<Plant>(at, 8f).Select(p => ((int)Math.Round((p.transform.position.x - at.x) / 2f), (int)Math.Round((p.transform.position.z - at.z) / 2f)))
            .OrderBy(c => c).ToList();
        // Planting runs by x then z and stops at (1, -2) when the ten seeds are gone. (-1, 0) was
        // already there, so 11 new plants are the centre one plus ten grid cells, each of which
        // cost a seed.
        Assert.Equal(new[] { (-2, -1), (-2, 0), (-2, 1), (-1, -2), (-1, -1), (-1, 0), (-1, 1), (0, -2), (0, -1), (0, 0), (0, 1), (1, -2) }, cells);
        Assert.Equal(0, Inv.CountItems("$item_carrotseeds"));
        Assert.Equal(L.F("plant.grid_placed", 11), Last);
    }

    [Fact]
    public void GrowthMultiplierScalesGrowAndRespawnTimesThatTheHoverCountsDown()
    {
        Set("Planting", "GrowthTimeMultiplier", 0.5f);
        var at = Area + new Vector3(0f, 0f, 140f);
        var plant = Spawn<Plant>("sapling_carrot", at);
        var zdo = plant.GetComponent<ZNetView>().GetZDO();
        zdo.Set("plantTime", ZNet.instance.GetTime().AddSeconds(-1000).Ticks);
        Assert.EndsWith(L.F("plant.ready_in", "16m 40s") + "</color>", plant.GetHoverText()); // 4000 s × 0.5 - 1000 s
        Set("Planting", "ShowGrowthTimer", false);
        Assert.DoesNotContain(L.F("plant.ready_in", ""), plant.GetHoverText());
        Set("Planting", "ShowGrowthTimer", true);
        // 2001 s is past the halved 2000 s grow time, so one frame turns the plant into a
        // pickable.
        zdo.Set("plantTime", ZNet.instance.GetTime().AddSeconds(-2001).Ticks);
        FrameLoop.Step();
        Assert.Empty(Near<Plant>(at, 0.1f));
        Assert.Single(Near<Pickable>(at, 0.1f));

        var bush = Spawn<Pickable>("RaspberryBush", at + new Vector3(3f, 0f, 0f));
        Assert.True(bush.Interact(Me, false, false));
        // The 300 min regrow time halved gives 150 min.
        Assert.Equal(Localization.instance.Localize("$item_raspberries") + "\n<color=#9fd87a>" + L.F("plant.ready_in", "150m 00s") + "</color>", bush.GetHoverText());
        var bz = bush.GetComponent<ZNetView>().GetZDO();
        // Picked 151 min ago is past the halved regrow time, so the next frame clears the picked
        // flag.
        bz.Set("picked_time", ZNet.instance.GetTime().AddMinutes(-151).Ticks); // 300 min × 0.5 have passed
        FrameLoop.Step();
        Assert.False(bz.GetBool("picked"));
    }
}
