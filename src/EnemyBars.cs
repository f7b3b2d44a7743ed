/*
 * Adds a current/max health label to each non-player enemy health bar and scales the bar, in a
 * postfix that runs after every EnemyHud.UpdateHuds. It walks the hud's private map from character
 * to bar object. It reuses the bar's own health text, or else a label cloned once from the name
 * text.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ValheimReforged
{
    // Shows current/max health on enemy health bars and scales the bars.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class EnemyBars
    {
        private const string TextName = "VR_HpText";

        private static void Postfix(EnemyHud __instance)
        {
            if (!Plugin.EnemyBarDetails.Value) return;
            // m_huds is private, so the field goes through Traverse.
            IDictionary huds = Traverse.Create(__instance).Field("m_huds").GetValue<IDictionary>();
            if (huds == null) return;
            foreach (DictionaryEntry entry in huds)
            {
                var character = entry.Key as Character;
                Traverse hud = Traverse.Create(entry.Value);
                GameObject gui = hud.Field("m_gui").GetValue<GameObject>();
                if (character == null || gui == null || character.IsPlayer()) continue;

                float scale = Plugin.EnemyBarScale.Value;
                // The scale is written only when it differs by more than 0.001, so an unchanged
                // setting does not rewrite the transform every frame.
                if (Mathf.Abs(gui.transform.localScale.x - scale) > 0.001f)
                    gui.transform.localScale = Vector3.one * scale;

                // Use the hud's own health text if it has one, otherwise a label cloned from the name text.
                TMP_Text label = hud.Field("m_healthText").GetValue<TMP_Text>();
                if (label == null)
                {
                    Component fast = hud.Field("m_healthFast").GetValue<Component>();
                    TMP_Text nameText = hud.Field("m_name").GetValue<TMP_Text>();
                    if (fast == null || nameText == null) continue;
                    // The fixed child name lets later frames find the clone, so each bar gets a
                    // single label.
                    Transform existing = fast.transform.Find(TextName);
                    if (existing != null) label = existing.GetComponent<TMP_Text>();
                    else
                    {
                        GameObject go = Object.Instantiate(nameText.gameObject, fast.transform, false);
                        go.name = TextName;
                        label = go.GetComponent<TMP_Text>();
                        RectTransform rt = go.GetComponent<RectTransform>();
                        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                        rt.localScale = Vector3.one;
                        label.alignment = TextAlignmentOptions.Center;
                        label.enableWordWrapping = false;
                        // The clone is stretched to fill the health bar at 70% of the name's font
                        // size, with a minimum of 8. A size of 18 gives 12.6 and a size of 10
                        // gives 8.
                        label.fontSize = Mathf.Max(8f, nameText.fontSize * 0.7f);
                        label.color = Color.white;
                        label.raycastTarget = false;
                    }
                }
                if (label == null) continue;
                label.gameObject.SetActive(true);
                // Both values round up, so 12.3 of 50 shows as "13 / 50".
                label.text = Mathf.CeilToInt(character.GetHealth()) + " / " + Mathf.CeilToInt(character.GetMaxHealth());
            }
        }
    }
}
