/*
 * Provides a timer queue and ground-ring effects. After queues an action with its due time in game
 * time and, on first use, creates a hidden object that survives scene loads and whose Update
 * drains the queue. Ring draws a closed LineRenderer circle and uses After to destroy it. LevelUp
 * and Cast build on Ring.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Short-lived effects: line rings on the ground, and delayed actions run from the Update of
    /// a hidden object made on first use.
    /// </summary>
    public static class Vfx
    {
        class Runner : MonoBehaviour
        {
            void Update() { Vfx.Update(); }
        }

        static GameObject host;
        static Material mat;
        /// <summary>
        /// Due times come from Time.time, so a paused or slowed time scale delays the actions with
        /// it.
        /// </summary>
        static readonly List<KeyValuePair<float, Action>> pending = new List<KeyValuePair<float, Action>>();

        public static void After(float seconds, Action action)
        {
            if (host == null)
            {
                host = new GameObject("VR_Vfx");
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<Runner>();
            }
            pending.Add(new KeyValuePair<float, Action>(Time.time + seconds, action));
        }

        static void Update()
        {
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].Key > Time.time) continue;
                var a = pending[i].Value;
                // Each action is removed before it runs, so one that throws is not repeated. i--
                // keeps the index on the item that moved into this slot. An action queued from
                // inside another is checked in the same pass if it is already due.
                pending.RemoveAt(i--);
                try { a(); }
                catch (Exception e) { Plugin.Log.LogWarning("Vfx: " + e.Message); }
            }
        }

        public static void Ring(Vector3 pos, float radius, Color color, float seconds)
        {
            if (mat == null) mat = new Material(Shader.Find("Sprites/Default"));
            var go = new GameObject("VR_Ring");
            var lr = go.AddComponent<LineRenderer>();
            lr.material = mat;
            lr.startWidth = lr.endWidth = 0.06f;
            lr.startColor = lr.endColor = color;
            lr.loop = true;
            lr.useWorldSpace = true;
            lr.positionCount = 48;
            for (int i = 0; i < 48; i++)
            {
                // 48 points 7.5° apart. loop = true joins the last point back to the first.
                float a = i / 48f * Mathf.PI * 2f;
                lr.SetPosition(i, pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
            }
            // The null check uses Unity's comparison, so a ring destroyed elsewhere is skipped.
            After(seconds, () => { if (go != null) UnityEngine.Object.Destroy(go); });
        }

        public static void LevelUp(Vector3 pos)
        {
            Color gold = new Color(1f, 0.85f, 0.35f);
            Ring(pos + Vector3.up * 0.2f, 1.2f, gold, 1.2f);
            Ring(pos + Vector3.up * 1.2f, 0.8f, gold, 1.2f);
        }

        public static void Cast(string abilityId, Vector3 from, Vector3 to)
        {
            var a = Abilities.Find(abilityId);
            // An unknown ability id falls back to the accent colour for RpgClass.None.
            Ring(to + Vector3.up * 0.2f, 1.5f, Icons.Accent(a != null ? a.Class : RpgClass.None), 0.8f);
        }
    }
}
