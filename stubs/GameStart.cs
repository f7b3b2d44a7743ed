// Stand-in for the game's start of a world: the host steps that load a world and spawn the local player.
using UnityEngine;

public partial class Game
{
    // As the game does on loading a world: the network starts, ObjectDB and ZNetScene wake, Game
    // starts (its Start runs on the next frame), the inventory panel is made and the local player spawns.
    public static Player StartWorld(bool server = true, string worldName = "World", string playerName = "Player")
    {
        if (server) ZNet.StartServer(worldName);
        else ZNet.StartClient(worldName);
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_GameMain").AddComponent<Game>();
        new GameObject("_InventoryGui").AddComponent<InventoryGui>();
        return SpawnPlayer(playerName, 100001L);
    }

    // The local player as loaded from its profile: the profile's data, then OnSpawned.
    public static Player SpawnPlayer(string playerName, long playerID, PlayerProfile profile = null)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.m_name = playerName;
        player.m_playerID = playerID;
        Player.m_localPlayer = player;
        if (profile != null) profile.LoadPlayerData(player);
        player.OnSpawned(true);
        return player;
    }
}
