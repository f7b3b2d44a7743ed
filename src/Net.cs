using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Server hosts the settings. Every value is sent when a client connects, and again whenever
    /// a setting changes on the server.
    /// </summary>
    public static class Net
    {
        /// <summary>
        /// A null entry counts as locked when sending, so settings are pushed to clients even
        /// before this entry is bound.
        /// </summary>
        public static ConfigEntry<bool> LockConfiguration;

        public static readonly List<ISynced> All = new List<ISynced>();

        public static int Mirroring;

        // True mientras esta sesion esta unida a un host que marca la configuracion como
        // obligatoria.
        public static bool ServerLocked;

        public static void Hook(ConfigFile cfg)
        {
            // This fires for every entry in the file. Only the server rebroadcasts, so a client's
            // own edits never leave the machine this way.
            cfg.SettingChanged += (s, e) =>
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    BroadcastConfig();
            };
        }

        public static void BroadcastConfig()
        {
            try
            {
                // Peers that are not ready yet are skipped here. They still get the settings from
                // the RPC_PeerInfo postfix once their handshake finishes.
                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                    if (p != null && p.IsReady()) SendConfig(p.m_rpc);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not broadcast settings: " + ex.Message); }
        }

        // Mirror a local change to the server (used by admins from the client).
        public static void PushToServer(string key, string value)
        {
            try
            {
                // A change is pushed only while joined as a client to a locking host. Otherwise
                // the local value is already the one in use.
                if (!IsRemoteClient || !ServerLocked || ZNet.instance == null) return;
                ZRpc rpc = ZNet.instance.GetServerRPC();
                if (rpc == null)
                {
                    Plugin.Log.LogWarning("No server connection to send " + key);
                    return;
                }
                Plugin.Log.LogInfo("Sending " + key + " = " + value + " to the server (applied only if you are an admin)");
                ZPackage pkg = new ZPackage();
                pkg.Write(key);
                pkg.Write(value);
                rpc.Invoke("VR_SetConfig", pkg);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not send setting to the server: " + ex.Message); }
        }

        // El servidor recibe el cambio de un admin (solo admins de la lista del servidor)
        // y lo aplica en su equipo.
        public static void RPC_SetConfig(ZRpc rpc, ZPackage pkg)
        {
            string key = pkg.ReadString();
            string value = pkg.ReadString();
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string from = rpc.GetSocket().GetHostName();
            // Admin status is checked against the sender's socket host name. A rejected sender
            // gets the full current settings back, which overwrites its local edit.
            if (!ZNet.instance.IsAdmin(from))
            {
                Plugin.Log.LogWarning("Rejected setting change " + key + " from non-admin " + from);
                SendConfig(rpc); // corrige al cliente que lo pidio
                return;
            }
            // Only the first entry with a matching key is applied. An unknown key is dropped
            // without a log line.
            foreach (ISynced s in All)
                if (s.Key == key)
                {
                    if (s.ApplyLocal(value)) Plugin.Log.LogInfo("Admin " + from + " changed " + key + " = " + value);
                    break;
                }
        }

        public static bool IsRemoteClient
        {
            get { return ZNet.instance != null && !ZNet.instance.IsServer(); }
        }

        public static void ClearServer()
        {
            foreach (ISynced s in All) s.ClearServer();
        }

        public static void SendConfig(ZRpc rpc)
        {
            ZPackage pkg = new ZPackage();
            // The package layout is bool, count, then count key/value pairs. RPC_Config reads it
            // in exactly this order.
            bool locked = LockConfiguration == null || LockConfiguration.Value;
            pkg.Write(locked);
            // When unlocked, a count of 0 is sent so the receiver reads no pairs after it.
            pkg.Write(locked ? All.Count : 0);
            if (locked)
                foreach (ISynced s in All) { pkg.Write(s.Key); pkg.Write(s.Serialize()); }
            rpc.Invoke("VR_Config", pkg);

            // Separate message so older clients (without node lists) just ignore it.
            ZPackage np = new ZPackage();
            // An empty text tells the client to drop server node values, because SetServer treats
            // an empty string as ClearServer.
            np.Write(locked ? NodeConfig.ServerText() : "");
            rpc.Invoke("VR_Nodes", np);
        }

        public static void RPC_Nodes(ZRpc rpc, ZPackage pkg)
        {
            // The server or a local host keeps its own file and ignores this message.
            if (!IsRemoteClient) return;
            NodeConfig.SetServer(pkg.ReadString());
        }

        public static void RPC_Config(ZRpc rpc, ZPackage pkg)
        {
            if (!IsRemoteClient) return;
            bool locked = pkg.ReadBool();
            ServerLocked = locked;
            // The count is read even when unlocked, to keep the package read order fixed.
            int n = pkg.ReadInt();
            if (!locked)
            {
                // Server lets each player keep their own settings.
                ClearServer();
                Talents.Dirty = true;
                Plugin.Log.LogInfo("Server does not lock the configuration; using local settings.");
                return;
            }
            // A repeated key keeps its last value, and keys with no matching entry are ignored.
            // Entries missing from the package keep whatever server value they already had.
            Dictionary<string, string> map = new Dictionary<string, string>();
            for (int i = 0; i < n; i++)
            {
                string k = pkg.ReadString();
                string v = pkg.ReadString();
                map[k] = v;
            }
            foreach (ISynced s in All)
            {
                string v;
                if (map.TryGetValue(s.Key, out v)) s.SetServer(v);
            }
            Talents.Dirty = true;
            Plugin.Log.LogInfo("Server settings received (" + map.Count + " values).");
        }

        /// <summary>
        /// The read order (float, bool, Vector3, string) must match the order the sender wrote.
        /// </summary>
        public static void RPC_KillXp(long sender, ZPackage z)
        {
            float maxHealth = z.ReadSingle();
            bool boss = z.ReadBool();
            Vector3 pos = z.ReadVector3();
            string creature = z.ReadString();
            KillRewards.Grant(maxHealth, boss, pos);
            Quests.OnKill(creature, boss);
        }
    }

    /// <summary>
    /// Grants XP for the local player and shows the XP floater. Shared with the party, which grants
    /// a reduced XP to the other members (<see cref="KillRewards.GrantShared"/>).
    /// </summary>
    public static class KillRewards
    {
        public static void Grant(float maxHealth, bool boss, Vector3 pos)
        {
            // The killer gets full scale and the kill heal. Party members get the shared rate
            // without the heal.
            Give(maxHealth, boss, pos, 1f, true);
            Party.Share(maxHealth, boss, pos);
        }

        // XP compartido con un miembro del grupo: reducido y sin curacion por muerte.
        public static void GrantShared(float maxHealth, bool boss, Vector3 pos)
        {
            Give(maxHealth, boss, pos, Plugin.PartyXpShare.Value, false);
        }

        private static void Give(float maxHealth, bool boss, Vector3 pos, float scale, bool killer)
        {
            RpgData d = Plugin.Data;
            Player p = Player.m_localPlayer;
            if (d == null || p == null || d.Class == RpgClass.None) return;
            // Example: maxHealth 200, multiplier 1, Experience 0.1, scale 1 gives 200*0.5*1*1.1 =
            // 110 XP, and 330 if it was a boss.
            float xp = maxHealth * 0.5f * Plugin.XpMultiplier.Value * (1f + Stats.Get(Eff.Experience)) * scale;
            if (boss) xp *= 3f;
            // At least 1 XP is always granted, even for a scale of 0 or a tiny maxHealth.
            int xpInt = Mathf.Max(1, Mathf.RoundToInt(xp));
            d.AddXp(xpInt);
            if (Plugin.ShowXpFloater.Value)
                Floaters.Add(killer ? pos + Vector3.up * 1.2f : p.transform.position + Vector3.up * 2.6f,
                    "+" + xpInt + " XP" + (killer ? "" : " " + L.T("party.tag")), Floaters.XpColor, 15, 1.6f);
            float heal = Stats.Get(Eff.KillHeal);
            if (killer && heal > 0f) p.Heal(p.GetMaxHealth() * heal, true);
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class NetConnect
    {
        private static void Postfix(ZNetPeer peer)
        {
            // Handlers are registered on every new peer connection, on both server and client.
            peer.m_rpc.Register<ZPackage>("VR_Config", new Action<ZRpc, ZPackage>(Net.RPC_Config));
            peer.m_rpc.Register<ZPackage>("VR_Nodes", new Action<ZRpc, ZPackage>(Net.RPC_Nodes));
            peer.m_rpc.Register<ZPackage>("VR_Mail", new Action<ZRpc, ZPackage>(Mail.RPC));
            peer.m_rpc.Register<ZPackage>("VR_Blueprint", new Action<ZRpc, ZPackage>(Blueprints.RPC));
            peer.m_rpc.Register<ZPackage>("VR_Map", new Action<ZRpc, ZPackage>(MapShare.RPC));
            peer.m_rpc.Register<ZPackage>("VR_SetConfig", new Action<ZRpc, ZPackage>(Net.RPC_SetConfig));

            // Nueva conexion como cliente: volver a los ajustes locales hasta recibir los del host.
            if (Net.IsRemoteClient) NetLeave.Postfix();
        }
    }

    // Leaving a world destroys the ZNet: back to the local settings and nodes.
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class NetLeave
    {
        /// <summary>
        /// This is internal so NetConnect can reuse the same reset on a new client connection.
        /// </summary>
        internal static void Postfix()
        {
            Net.ClearServer();
            NodeConfig.ClearServer();
            Net.ServerLocked = false;
        }
    }

    // El servidor envia la configuracion a cada punto tras el intercambio de informacion de peer.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class NetPeerInfo
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            // The server sends settings per peer after its handshake. Failures are only logged, so
            // the connection goes on.
            if (!__instance.IsServer()) return;
            try { Net.SendConfig(rpc); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not send settings to a peer: " + ex.Message); }
        }
    }

    // Al iniciar la partida se registran los handlers enrutados y se reinicia el estado de la sesion.
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class NetGameStart
    {
        private static void Postfix()
        {
            // If the routed RPC instance does not exist yet, the kill XP handler is not registered
            // for this game.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.Register<ZPackage>("VR_KillXp2", new Action<long, ZPackage>(Net.RPC_KillXp));
            Party.Register();
            Mail.Reset();
            Quests.Reset();
            MapShare.Reset();
        }
    }
}
