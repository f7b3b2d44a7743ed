/*
 * Keeps a static list of text pop-ups tied to world positions and draws them on screen. Add
 * records each pop-up with its start time, can drop repeats per key, and keeps the list at 40 or
 * fewer. Draw ages each pop-up and removes the expired ones. It paints the rest rising and fading,
 * with a dark shadow underneath. Draw uses GUI.Label, so it must run inside an IMGUI pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Pop-up numbers: floating up and fading, projected from world to screen through Camera.main.
    /// </summary>
    public static class Floaters
    {
        public static readonly Color CritColor = new Color(1f, 0.82f, 0.25f);
        public static readonly Color ExecuteColor = new Color(1f, 0.40f, 0.35f);
        public static readonly Color OpeningColor = new Color(1f, 0.65f, 0.30f);
        public static readonly Color XpColor = new Color(0.55f, 0.75f, 1f);

        private class Popup
        {
            public Vector3 Pos;
            public string Text;
            public Color Color;
            public int Size;
            public float T0, Dur;
        }
        private static readonly List<Popup> list = new List<Popup>();
        private static readonly Dictionary<string, float> lastShown = new Dictionary<string, float>();
        private static GUIStyle style;

        // `throttleKey` suppresses repeats, `throttle` is the minimum interval per key.
        public static void Add(Vector3 pos, string text, Color color, int size = 18, float dur = 1.2f, string throttleKey = null, float throttle = 0f)
        {
            if (throttleKey != null)
            {
                // With the default throttle of 0 nothing is suppressed, since the elapsed time is
                // never below zero.
                if (lastShown.TryGetValue(throttleKey, out float last) && Time.time - last < throttle)
                    return;
                lastShown[throttleKey] = Time.time;
                // Clearing forgets every key, so right after it any key may show again at once.
                if (lastShown.Count > 200) lastShown.Clear(); // Long sessions mustn't leak.
            }
            list.Add(new Popup { Pos = pos, Text = text, Color = color, Size = size, T0 = Time.time, Dur = dur });
            // The oldest pop-up goes first when the cap is passed.
            if (list.Count > 40) list.RemoveAt(0);
        }

        // `s` is the GUI scale: screen positions are divided by it.
        public static void Draw(float s)
        {
            if (list.Count == 0)
                return;
            var cam = Camera.main;
            if (cam == null)
                return;
            if (style == null)
                style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // Walking backwards lets RemoveAt drop an entry without skipping the next one.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var f = list[i];
                float e = (Time.time - f.T0) / f.Dur; // 0-1
                if (e >= 1f)
                {
                    list.RemoveAt(i);
                    continue;
                }
                // A pop-up rises 1.4 world units over its life; at e = 0.5 it is 0.7 units above
                // Pos.
                var sp = cam.WorldToScreenPoint(f.Pos + Vector3.up * (e * 1.4f));
                // A z of zero or less means the point is behind the camera.
                if (sp.z <= 0f)
                    continue;
                // Screen y counts up from the bottom and GUI y down from the top, hence the flip.
                float x = sp.x / s, y = (Screen.height - sp.y) / s;
                // Text starts at 1.35 times its size and is back to normal size by e = 1/7; size
                // 18 starts at 24.
                float pulse = 1f + 0.35f * Mathf.Clamp01(1f - e * 7f);
                style.fontSize = Mathf.RoundToInt(f.Size * pulse);
                // At e = 0.5 the alpha is 0.75.
                float a = 1f - e * e;
                var r = new Rect(x - 150f, y - 20f, 300f, 40f);
                style.normal.textColor = new Color(0f, 0f, 0f, 0.85f * a);
                GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), f.Text, style);
                style.normal.textColor = new Color(f.Color.r, f.Color.g, f.Color.b, a);
                GUI.Label(r, f.Text, style);
            }
        }
    }
}
