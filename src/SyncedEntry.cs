using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    // A config entry whose value comes from the SERVER on a remote multiplayer client.
    //
    // While the server's value is set, the local entry mirrors it; on leaving, the local entry goes back
    // to what this client had before.
    public class SyncedEntry<T> : ISynced
    {
        private readonly ConfigEntry<T> local;
        private readonly string key;
        private bool hasServer;
        private bool hasBackup;
        private T server;
        private T backup;

        public SyncedEntry(ConfigFile cfg, string section, string name, T defaultValue, string description, AcceptableValueBase range = null)
        {
            local = cfg.Bind(section, name, defaultValue,
                new ConfigDescription(description + " [synced from the server]", range));
            key = section + "." + name;
            Net.All.Add(this);
            // a local change is pushed to the server, unless it is only mirroring the server's value
            local.SettingChanged += (s, e) => { if (Net.Mirroring == 0) Net.PushToServer(key, Serialize()); };
        }

        // What the rest of the mod should read: the host's value, but only while a host owns it.
        public T Value => hasServer && Net.IsRemoteClient ? server : local.Value;

        public string Key => key;
        public string Serialize() => Convert.ToString(local.Value, CultureInfo.InvariantCulture);

        // Keeps the local entry mirroring the server.
        private void Mirror(T v)
        {
            Net.Mirroring++;
            try { if (!Equals(local.Value, v)) local.Value = v; }
            finally { Net.Mirroring--; }
        }

        public void SetServer(string value)
        {
            try
            {
                // A value that fails to convert is logged, and the previous server state is kept.
                server = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                // The local value is saved only when the first server value arrives. Later updates
                // do not overwrite the backup with a mirrored value.
                if (!hasServer && !hasBackup) { backup = local.Value; hasBackup = true; }
                hasServer = true;
                Mirror(server);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Bad synced value for {key}: {e.Message}"); }
        }

        public void ClearServer()
        {
            hasServer = false;
            if (!hasBackup) return;
            hasBackup = false;
            // The mirrored value is dropped, and the setting held before the first server value is
            // restored.
            Mirror(backup);  // left the world: back to what this client had locally
        }

        public bool ApplyLocal(string value)
        {
            try
            {
                var v = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                // Assigning the value raises SettingChanged. Outside mirroring, that pushes the
                // value to the server.
                if (!Equals(local.Value, v)) local.Value = v;
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Bad value for {key}: {e.Message}"); return false; }
        }
    }
}
