/*
 * Removes fog and mist through Harmony patches that check the config flags on every call, so
 * toggling an option affects the next call of each patched method. With RemoveFog on, fog render
 * settings are zeroed after each environment switch, and environment particle objects whose names
 * contain mist or fog are deactivated. With RemoveMistlandsMist on, the Update of both mist
 * components is skipped and their live particles are cleared. NoFogDiag.Tick only logs, throttling
 * itself to one report per 20 seconds through a static timestamp, and it must be called repeatedly
 * for any report to appear.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    // Activa RemoveFog (niebla normal) o RemoveMistlandsMist en la configuracion.

    // --- Overworld fog ---
    // After every environment change the fog render settings are pushed back to the off state.
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class NoFogEnv
    {
        /// <summary>
        /// Runs after SetEnv has applied the new environment, so these values replace whatever fog
        /// settings it just wrote; both the density and the fog switch are cleared.
        /// </summary>
        private static void Postfix()
        {
            if (!Plugin.RemoveFog.Value) return;
            RenderSettings.fogDensity = 0f;
            RenderSettings.fog = false;
        }
    }

    // While a fog option is on, logs the fog render settings and the active mist/fog-like
    // particle systems around the camera every 20 seconds.
    internal static class NoFogDiag
    {
        /// <summary>
        /// Realtime second of the next allowed report; it starts at 0, so the first qualifying call
        /// logs at once.
        /// </summary>
        private static float next;

        public static void Tick()
        {
            // The local player is required because the report reads its biome;
            // realtimeSinceStartup ignores time scale, so pausing does not stretch the interval.
            if ((!Plugin.RemoveFog.Value && !Plugin.RemoveMistlandsMist.Value) || Player.m_localPlayer == null || Time.realtimeSinceStartup < next) return;
            next = Time.realtimeSinceStartup + 20f;
            Camera cam = Utils.GetMainCamera();
            StringBuilder sb = new StringBuilder();
            sb.Append("NoFog: fog=").Append(RenderSettings.fog).Append(" mode=").Append(RenderSettings.fogMode)
              .Append(" density=").Append(RenderSettings.fogDensity).Append(" start=").Append(RenderSettings.fogStartDistance)
              .Append(" end=").Append(RenderSettings.fogEndDistance).Append(" biome=").Append(Player.m_localPlayer.GetCurrentBiome())
              .Append(" env=").Append(EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment().m_name : "?");
            Plugin.Log.LogInfo(sb.ToString());
            // Scans every loaded ParticleSystem; names are matched as lowercase substrings, so
            // "MistParticles" matches "mist", and the distance is -1 when there is no main camera.
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
            {
                if (ps == null || !ps.gameObject.activeInHierarchy || ps.particleCount == 0) continue;
                string n = ps.gameObject.name.ToLowerInvariant();
                if (n.Contains("mist") || n.Contains("fog") || n.Contains("cloud") || n.Contains("haze") || n.Contains("smoke"))
                    Plugin.Log.LogInfo("NoFog: particles '" + ps.gameObject.name + "' count=" + ps.particleCount
                        + " dist=" + (cam != null ? Mathf.RoundToInt(Vector3.Distance(cam.transform.position, ps.transform.position)) : -1));
            }
        }
    }

    // Environment particle arrays: the mist and fog objects among them are switched off.
    [HarmonyPatch(typeof(EnvMan), "SetParticleArrayEnabled")]
    internal static class NoFogParticles
    {
        /// <summary>
        /// Takes the first GameObject[] among the call's arguments and ignores the rest; only mist
        /// and fog names match here, fewer than the report's list, and deactivation after the
        /// original call overrides any enabling it did.
        /// </summary>
        private static void Postfix(object[] __args)
        {
            if (!Plugin.RemoveFog.Value || __args == null) return;
            GameObject[] objects = __args.OfType<GameObject[]>().FirstOrDefault();
            if (objects == null) return;
            foreach (GameObject go in objects)
            {
                if (go == null) continue;
                string n = go.name.ToLowerInvariant();
                if (n.Contains("mist") || n.Contains("fog")) go.SetActive(false);
            }
        }
    }

    // --- Mistlands biome mist effect ---
    // The mist updaters are skipped and their particles cleared.
    [HarmonyPatch(typeof(ParticleMist), "Update")]
    internal static class NoMistlandsMist
    {
        /// <summary>
        /// Returning false skips the original Update; the private m_ps field is read by reflection
        /// every frame, and Clear also removes particles emitted before the option was turned on.
        /// </summary>
        private static bool Prefix(ParticleMist __instance)
        {
            if (!Plugin.RemoveMistlandsMist.Value) return true;
            ParticleSystem ps = Traverse.Create(__instance).Field("m_ps").GetValue<ParticleSystem>();
            if (ps != null && ps.particleCount > 0) ps.Clear();
            return false;
        }
    }

    /// <summary>
    /// Same approach as the ParticleMist patch, but this component keeps its system in a field
    /// named m_psystem.
    /// </summary>
    [HarmonyPatch(typeof(MistEmitter), "Update")]
    internal static class NoMistEmitter
    {
        private static bool Prefix(MistEmitter __instance)
        {
            if (!Plugin.RemoveMistlandsMist.Value) return true;
            ParticleSystem ps = Traverse.Create(__instance).Field("m_psystem").GetValue<ParticleSystem>();
            if (ps != null && ps.particleCount > 0) ps.Clear();
            return false;
        }
    }

}
