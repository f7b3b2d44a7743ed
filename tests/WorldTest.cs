using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimReforged;
using Xunit;

// What every test class of the shared world sets up and gives back: the panel closed and no keys held,
// the player (moved to the class's area, facing north) and the camera put back, the bag emptied and
// refilled (worn items worn again) if asked, the class to play, the frame time, settings changed through
// Set back to default, objects spawned through Place destroyed, peers that Connect made disconnected.
[Collection("world")]
public abstract class WorldTest : IDisposable
{
    protected readonly World world;
    protected readonly Vector3 Area;
    protected readonly List<GameObject> made = new List<GameObject>(); // destroyed by Dispose
    readonly List<ConfigEntryBase> touched = new List<ConfigEntryBase>();
    readonly List<(ISynced Entry, string Value)> synced = new List<(ISynced, string)>();
    readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    readonly float deltaTime = FrameLoop.DeltaTime;
    readonly List<ItemDrop.ItemData> bag, worn;
    readonly RpgClass? oldClass;
    readonly Vector3 oldPos, oldCamPos;
    readonly Quaternion oldRot, oldCamRot;

    protected static Player Me => Player.m_localPlayer;
    protected static Inventory Inv => Me.GetInventory();
    protected static InventoryGui Gui => InventoryGui.instance;

    protected static ItemDrop.ItemData Give(string prefab, int n, int quality = 1, Inventory into = null) =>
        (into ?? Inv).AddItem(prefab, n, quality, 0, 0L, "");

    protected static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    protected WorldTest(World world, Vector3? area = null, bool emptyBag = false, RpgClass? playAs = null)
    {
        this.world = world;
        Input.Reset();
        Ui.CloseModal();
        Ui.Open = false;
        (oldPos, oldRot) = (Me.transform.position, Me.transform.rotation);
        (oldCamPos, oldCamRot) = (Camera.main.transform.position, Camera.main.transform.rotation);
        if (area != null)
        {
            Area = area.Value;
            Me.transform.SetPositionAndRotation(Area, Quaternion.identity);
        }
        if (emptyBag)
        {
            bag = Inv.GetAllItems().ToList();
            worn = bag.Where(i => i.m_equipped).ToList();
            foreach (var item in worn) Me.UnequipItem(item);
            Inv.RemoveAll();
        }
        if (playAs != null)
        {
            oldClass = Plugin.Data.Class;
            Plugin.Data.Class = playAs.Value;
        }
    }

    public virtual void Dispose()
    {
        FrameLoop.DeltaTime = deltaTime;
        Input.Reset();
        Ui.CloseModal();
        Ui.Open = false;
        foreach (var peer in peers) ZNet.instance.Disconnect(peer);
        foreach (var entry in touched) entry.BoxedValue = entry.DefaultValue;
        foreach (var (entry, value) in synced) entry.ApplyLocal(value);
        DestroyPlaced();
        if (bag != null)
        {
            foreach (var item in Inv.GetAllItems().Where(i => i.m_equipped).ToList()) Me.UnequipItem(item);
            Inv.RemoveAll();
            Inv.GetAllItems().AddRange(bag);
            foreach (var item in worn) Me.EquipItem(item);
        }
        if (oldClass != null) Plugin.Data.Class = oldClass.Value;
        Me.transform.SetPositionAndRotation(oldPos, oldRot);
        Camera.main.transform.SetPositionAndRotation(oldCamPos, oldCamRot);
        FrameLoop.Step();
    }

    // Another machine connecting to this server; Dispose disconnects it.
    protected ZNetPeer Connect(string host, long uid, string name, Vector3 at = default)
    {
        peers.Add(ZNet.instance.Connect(host, uid, name, at));
        return peers.Last();
    }

    // A setting this test changes, or lets the mod change; Dispose sets it back to its default.
    protected ConfigEntryBase Touch(string section, string key)
    {
        var entry = world.Plugin.Config[new ConfigDefinition(section, key)];
        touched.Add(entry);
        return entry;
    }

    protected void Set(string section, string key, object value) => Touch(section, key).BoxedValue = value;

    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        touched.Add(entry);
        entry.Value = value;
    }

    // A server-synced setting changed for this test; Dispose gives it back its value from before.
    protected void Set(ISynced entry, object value)
    {
        synced.Insert(0, (entry, entry.Serialize()));
        entry.ApplyLocal(Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    // A prefab spawned for this test; Dispose destroys it.
    protected T Place<T>(string prefab, Vector3 at) where T : Component
    {
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        made.Add(go);
        return go.GetComponent<T>();
    }

    protected T Place<T>(string prefab, float x, float z) where T : Component => Place<T>(prefab, Area + new Vector3(x, 0f, z));

    protected void DestroyPlaced()
    {
        foreach (var go in made) if (go) ZNetScene.instance.Destroy(go);
        made.Clear();
    }
}
