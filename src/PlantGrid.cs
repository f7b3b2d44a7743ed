/*
 * While the placement ghost is a plant, draws an N×N line grid around it. After the local player
 * places that plant, fills the other cells too. N comes from config and cycles 1, 4, 16 with a
 * key, and 1 turns the grid off. The Placing flag stops the PlacePiece postfix from re-entering
 * itself while PlaceRest places the extra plants through PlacePiece.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    internal static class PlantGrid
    {
        private static readonly int[] Sizes = { 1, 4, 16 };
        private static GameObject root;
        private static readonly List<LineRenderer> lines = new List<LineRenderer>();
        private static Material mat;
        private static Vector3 lastPos;
        private static float lastYaw;
        private static int lastN;
        private static float lastSpacing;

        /// <summary>
        /// True only while PlaceRest is placing, which keeps the PlacePiece postfix from firing for
        /// those placements.
        /// </summary>
        public static bool Placing;

        public static int N => Plugin.PlantGridSize.Value;

        private static GameObject Ghost()
        {
            var player = Player.m_localPlayer;
            if (player == null) return null;
            // The ghost is read by reflection; an inactive ghost counts as none.
            var ghost = Traverse.Create(player).Field("m_placementGhost").GetValue<GameObject>();
            return ghost != null && ghost.activeSelf ? ghost : null;
        }

        /// <summary>The configured spacing if set, otherwise the game's own grow spacing.</summary>
        public static float Spacing(Plant plant)
        {
            if (Plugin.PlantGridSpacing.Value > 0f) return Plugin.PlantGridSpacing.Value;
            // Example: grow radius 0.5 gives 1.0 m, with a floor of 0.5 m.
            return Mathf.Max(0.5f, plant.m_growRadius * 2f);
        }

        public static Vector3 Cell(Vector3 center, float yaw, float spacing, int i, int j)
        {
            int n = N;
            var r = Quaternion.Euler(0f, yaw, 0f);
            // Integer division picks the anchor cell. For n = 4, i = 0..3 gives offsets -2, -1, 0
            // and 1 spacings, and cell (2,2) sits exactly on center.
            var p = center + r * new Vector3((i - n / 2) * spacing, 0f, (j - n / 2) * spacing);
            // The cell is snapped to the solid ground height when the zone system can report it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h))
                p.y = h;
            return p;
        }

        public static void Tick()
        {
            if (!Plugin.PlantGridEnabled.Value) { Hide(); return; }
            var player = Player.m_localPlayer;
            if (player == null) { Hide(); return; }
            var ghostGo = Ghost();
            var plant = ghostGo ? ghostGo.GetComponent<Plant>() : null;
            if (plant == null) { Hide(); return; }

            if (Input.GetKeyDown(Plugin.PlantGridKey.Value))
            {
                // If the configured size is not in Sizes, IndexOf gives -1 and the next size is
                // Sizes[0], which is 1.
                int i = System.Array.IndexOf(Sizes, N);
                int next = Sizes[(i + 1) % Sizes.Length];
                Plugin.PlantGridSize.Value = next;
                player.Message(MessageHud.MessageType.TopLeft, L.F("plant.grid_size", next, next), 0, null);
            }
            if (N <= 1) { Hide(); return; }

            Vector3 center = ghostGo.transform.position;
            float yaw = ghostGo.transform.eulerAngles.y;
            float spacing = Spacing(plant);

            if (root != null && root.activeSelf)
            {
                // Redraws only after a move of 0.02 m or more, a yaw change, or a change in size
                // or spacing.
                if ((center - lastPos).sqrMagnitude < 0.0004f
                    && Mathf.Abs(yaw - lastYaw) < 0.01f
                    && lastN == N
                    && Mathf.Abs(lastSpacing - spacing) < 0.001f) return;
            }
            lastPos = center; lastYaw = yaw; lastN = N; lastSpacing = spacing;
            Draw(center, yaw, spacing);
        }

        private static void Ensure()
        {
            if (root != null) return;
            root = new GameObject("VR_PlantGrid");
            Object.DontDestroyOnLoad(root);
            mat = new Material(Shader.Find("Sprites/Default"));
        }

        /// <summary>
        /// The pool grows on demand and lines are reused across redraws.
        /// </summary>
        private static LineRenderer Line(int idx)
        {
            while (lines.Count <= idx)
            {
                var go = new GameObject("l");
                go.transform.SetParent(root.transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.material = mat;
                lr.startWidth = lr.endWidth = 0.05f;
                lr.startColor = lr.endColor = new Color(0.5f, 1f, 0.4f, 0.8f);
                lr.useWorldSpace = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lines.Add(lr);
            }
            return lines[idx];
        }

        /// <summary>
        /// Draws n lines along one axis and n along the other, 2n in all, lifted 0.1 m above the
        /// ground. Pooled lines beyond that are hidden.
        /// </summary>
        private static void Draw(Vector3 center, float yaw, float spacing)
        {
            Ensure();
            root.SetActive(true);
            int n = N;
            int used = 0;
            for (int i = 0; i < n; i++)
            {
                var lr = Line(used++);
                lr.positionCount = n;
                lr.gameObject.SetActive(true);
                for (int j = 0; j < n; j++)
                    lr.SetPosition(j, Cell(center, yaw, spacing, i, j) + Vector3.up * 0.1f);
            }
            for (int i = 0; i < n; i++)
            {
                var lr = Line(used++);
                lr.positionCount = n;
                lr.gameObject.SetActive(true);
                for (int j = 0; j < n; j++)
                    lr.SetPosition(j, Cell(center, yaw, spacing, j, i) + Vector3.up * 0.1f);
            }
            for (int i = used; i < lines.Count; i++) lines[i].gameObject.SetActive(false);
        }

        private static void Hide()
        {
            if (root != null && root.activeSelf) root.SetActive(false);
        }

        // Another plant or pickable where a cell would go blocks it, as does uncultivated
        // ground for pieces that need cultivated ground.
        private static bool Free(Vector3 p, float radius, Piece piece)
        {
            // The overlap radius is 0.45 spacing, so only something inside a cell's own area
            // blocks it.
            foreach (var c in Physics.OverlapSphere(p, radius))
            {
                if (c.GetComponentInParent<Plant>() != null) return false;
                if (c.GetComponentInParent<Pickable>() != null) return false;
            }
            if (piece.m_cultivatedGroundOnly)
            {
                var hm = Heightmap.FindHeightmap(p);
                if (hm == null || !hm.IsCultivated(p)) return false;
            }
            return true;
        }

        /// <summary>
        /// The center cell already holds the piece the player placed, so it is skipped. Each other
        /// free cell is placed and paid for separately.
        /// </summary>
        public static void PlaceRest(Player player, Piece piece, Vector3 pos, Quaternion rot)
        {
            var plant = piece.GetComponent<Plant>();
            if (plant == null || N <= 1) return;
            float spacing = Spacing(plant);
            float yaw = rot.eulerAngles.y;
            int n = N;
            int placed = 0;
            bool outOfResources = false;
            Placing = true;
            try
            {
                for (int i = 0; i < n && !outOfResources; i++)
                for (int j = 0; j < n; j++)
                {
                    if (i == n / 2 && j == n / 2) continue;
                    // The break ends the inner loop, and outOfResources then stops the outer one,
                    // so placement halts at the first unaffordable cell.
                    if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) { outOfResources = true; break; }
                    var p = Cell(pos, yaw, spacing, i, j);
                    if (!Free(p, spacing * 0.45f, piece)) continue;
                    player.PlacePiece(piece, p, rot, false, false);
                    player.ConsumeResources(piece.m_resources, 0);
                    placed++;
                }
            }
            finally { Placing = false; }
            // The reported count adds one for the plant the player placed directly.
            if (placed > 0)
                player.Message(MessageHud.MessageType.TopLeft, L.F("plant.grid_placed", placed + 1), 0, null);
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class PlantGridPlace
    {
        /// <summary>
        /// Runs after every PlacePiece; it ignores its own nested placements and any player other
        /// than the local one.
        /// </summary>
        private static void Postfix(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
        {
            if (PlantGrid.Placing || !Plugin.PlantGridEnabled.Value) return;
            if (__instance != Player.m_localPlayer) return;
            PlantGrid.PlaceRest(__instance, piece, pos, rot);
        }
    }
}
