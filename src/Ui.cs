/*
 * Draws the mod's whole IMGUI overlay: Draw scales GUI.matrix so every layout number below works
 * in a virtual space 1080 units tall. It then paints floaters, either the compact HUD or the big
 * panel, and the party, quest, clock, equipment and blueprint overlays on top. The panel routes on
 * the static tab and modal fields to one view method per tab, and those views read and change
 * RpgData and the feature classes directly. Scroll offsets, selections, drag states and message
 * timers live in static fields so they persist from one GUI event to the next. IMGUI calls all of
 * this once per event (layout, repaint, mouse, key), so each control draws and handles its click
 * in the same pass, and input it takes is consumed with Event.Use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using static ValheimReforged.Icons;

namespace ValheimReforged
{
    /// <summary>IMGUI ARPG overlay: class select, skill tree, talents, skill bar, buffs and side panels.</summary>
    public static class Ui
    {
        // Palette
        static readonly Color WoodBg    = new Color(0.235f, 0.170f, 0.150f, 0.99f);
        /// <summary>
        /// WoodEdge, SlotBg, SlotEdge, Orange and Tan, together with WoodBg above, are used only by
        /// the equipment column, its item picker and its tooltip; every other part of the overlay
        /// builds on the Gold-based colours that follow.
        /// </summary>
        static readonly Color WoodEdge  = new Color(0.600f, 0.400f, 0.200f, 1f);
        static readonly Color SlotBg    = new Color(0.145f, 0.100f, 0.090f, 1f);
        static readonly Color SlotEdge  = new Color(0.420f, 0.290f, 0.190f, 1f);
        static readonly Color Orange    = new Color(1.000f, 0.670f, 0.180f, 1f);
        static readonly Color Tan       = new Color(0.800f, 0.680f, 0.560f, 1f);
        /// <summary>
        /// Gold is the base of most frames, dividers and headings; many call sites scale its
        /// channels by 0.4 to 0.6 to get darker borders rather than declaring separate colours.
        /// </summary>
        static readonly Color Gold = new Color(0.83f, 0.68f, 0.32f);
        static readonly Color GoldBright = new Color(1f, 0.86f, 0.42f);
        static readonly Color Parchment = new Color(0.93f, 0.88f, 0.75f);
        static readonly Color Muted = new Color(0.66f, 0.62f, 0.54f);
        static readonly Color Silver = new Color(0.74f, 0.76f, 0.80f);
        /// <summary>
        /// Locked greys out empty skill-bar slots, key boxes of empty slots and tree nodes that
        /// cannot be bought yet.
        /// </summary>
        static readonly Color Locked = new Color(0.30f, 0.29f, 0.28f);
        static readonly Color Red = new Color(1f, 0.52f, 0.46f);
        static readonly Color Green = new Color(0.55f, 0.92f, 0.55f);

        /// <summary>
        /// Public switch between the two modes: while false Draw shows the HUD and clears both
        /// typing flags; while true DrawPanel runs every GUI event.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// Index into the tab labels built in Main; the label array's order and the if-chain that
        /// dispatches on tab must stay in step with this list.
        /// </summary>
        static int tab; // 0 skills, 1 talents, 2 sheet, 3 party, 4 mail, 5 quests, 6 companions, 7 blueprints, 8 shop
        /// <summary>UI scale of the current frame, so GL can be drawn in pixel space while IMGUI is in UI units.</summary>
        static float uiScale = 1f;
        /// <summary>
        /// Skill-tree pan: where the tree-space origin sits inside the tree viewport, in UI units;
        /// P in Main adds it after scaling by zoom.
        /// </summary>
        static Vector2 pan;
        /// <summary>
        /// Skill-tree zoom factor; overwritten by the fit-to-view value whenever treeInit is false.
        /// </summary>
        static float zoom = 0.85f;
        /// <summary>
        /// When false, Main recomputes zoom and pan on its next pass; cleared by the Center button,
        /// by maximizing, and by DrawPanel after the panel was closed.
        /// </summary>
        static bool treeInit;
        /// <summary>
        /// True between a mouse-down on empty tree canvas (or a middle click) and the next
        /// mouse-up; dragLast holds the previous mouse position so each drag event pans by the
        /// difference.
        /// </summary>
        static bool dragging;
        static Vector2 dragLast;
        /// <summary>
        /// DrawPanel reads this: 1 to 3 show ConfirmModal with the matching text and action, 4
        /// shows BuildsModal, and any non-zero value stops the panel content from taking input.
        /// </summary>
        static int modal; // 0 none, 1 reset talents, 2 reset class, 3 transcend, 4 builds
        /// <summary>
        /// Vertical distance between ability tiers in skill-tree space; NodeCenter multiplies the
        /// row number by it, so row 2 sits 72 + 248 = 320 units down.
        /// </summary>
        const float RowPitch = 124f; // tier spacing in tree space
        /// <summary>
        /// Time.frameCount at the last DrawPanel call; a gap of more than two frames means the
        /// panel was closed in between.
        /// </summary>
        static int lastDrawFrame;
        /// <summary>
        /// One label style shared by every Text and TextH call; Style overwrites its size, weight,
        /// alignment and wrap each time it is handed out.
        /// </summary>
        static GUIStyle lbl;
        /// <summary>
        /// Per skill-bar slot: the cooldown seen on the previous pass, used to notice the moment a
        /// cooldown reaches zero.
        /// </summary>
        static readonly float[] prevCd = new float[2];
        /// <summary>
        /// Per skill-bar slot: realtime until which the "ready" glow and label are drawn, set 0.8 s
        /// ahead when a cooldown ends.
        /// </summary>
        static readonly float[] flashUntil = new float[2];
        /// <summary>
        /// Equipment column metrics in UI units: slot size, gap between slots and inner padding;
        /// Sheet also subtracts EqSlot when sizing its three columns.
        /// </summary>
        const float EqSlot = 56f, EqGap = 6f, EqPad = 8f;
        /// <summary>
        /// Tree-space x of the three ability arms; NodeCenter and the arm nameplates subtract 30
        /// from each.
        /// </summary>
        static readonly float[] ColX = { 150f, 410f, 670f }; // the three arms' x in tree space
        /// <summary>
        /// Message shown in the panel footers and in the builds modal until toastUntil (realtime);
        /// Toast sets both.
        /// </summary>
        static string toast;
        static float toastUntil;
        /// <summary>
        /// When true the panel fills the screen minus a margin; toggling it resets both trees so
        /// they refit the new viewport size.
        /// </summary>
        static bool maximized;

        // Talents view state.
        static float tzoom = 0.42f;
        /// <summary>
        /// Talent-tree pan: where the tree origin sits inside the talent viewport, in UI units;
        /// TreeToView and DrawTalentLinks both start from it.
        /// </summary>
        static Vector2 tpan;
        static Vector2 tDragLast;
        static bool tDragging;
        static bool tInit;
        /// <summary>
        /// Material for the GL pass that draws talent links; created on first use in
        /// DrawTalentLinks and kept for the rest of the session.
        /// </summary>
        static Material glMat;

        /// <summary>
        /// Entry point called once per GUI event; everything else in this class is reached from
        /// here or from the public helpers.
        /// </summary>
        public static void Draw()
        {
            // Nothing is drawn, not even the overlays, until both the RPG data and the local
            // player exist.
            var d = Plugin.Data;
            if (d == null || Player.m_localPlayer == null) return;

            // UI scale from screen height, held to 0.7..2: a 1440-pixel screen gives 1.333, a
            // 720-pixel screen would give 0.667 and is raised to 0.7.
            float ui = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            // Stored so DrawTalentLinks, which draws with GL and ignores GUI.matrix, can convert
            // UI units back to screen pixels.
            uiScale = ui;
            // The previous matrix is restored at the end of Draw so the scale does not leak into
            // other IMGUI code drawn later in the same event.
            var old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(ui, ui, 1f));
            // Virtual screen size in UI units; a 2560x1440 screen at scale 1.333 becomes
            // 1920x1080, so layouts can be written against a fixed height.
            float vw = Screen.width / ui, vh = Screen.height / ui;

            Floaters.Draw(ui);
            // The HUD is hidden while the panel is open and before a class has been chosen.
            if (d.Class != RpgClass.None && !Open) Hud(d, vw, vh);
            if (Open) DrawPanel(d, vw, vh);
            // A closed panel has no focused field, so the menu key can open it again.
            else typingMail = typingBuilds = false;
            // These overlays are drawn after the panel, so IMGUI paints them on top of it and they
            // see mouse events after the panel's controls.
            if (Plugin.PartyHud.Value && Party.InParty) PartyHud(vw, vh);
            QuestTracker(d, vw, vh);
            OptionalTracker(d, vw, vh);
            ClockHud(vw, vh);
            EquipPanel(vw, vh);
            BlueprintHud(vw, vh);
            // Undo the UI scale set at the start of this call.
            GUI.matrix = old;
        }

        /// <summary>True while the player is typing into one of the panel's text fields.</summary>
        public static bool Typing => typingBuilds || typingMail;

        /// <summary>Closes an open modal; false when there was none.</summary>
        public static bool CloseModal()
        {
            // Zero means no modal is open; any other value is reset, which makes DrawPanel stop
            // drawing both ConfirmModal and BuildsModal on its next pass.
            if (modal == 0) return false;
            modal = 0;
            return true;
        }

        /// <summary>True while another game screen (inventory, chat, menu, console, text input) has the mouse.</summary>
        public static bool BlockedByOtherUi() =>
            (InventoryGui.instance != null && InventoryGui.IsVisible())
            || (Chat.instance != null && Chat.instance.HasFocus())
            || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible();

        // --- HUD: level disc, skill bar, buff tray, XP strip ---

        static void Hud(RpgData d, float vw, float vh)
        {
            // Class colour used for the XP fill; Icons.Accent is also used for class cards and the
            // panel.
            var accent = Icons.Accent(d.Class);
            float t = Time.realtimeSinceStartup;
            // XP fraction of the current level, forced to 1 at the level cap; with 150 XP of a 600
            // XP level the bar fills a quarter of the screen width.
            float frac = d.Level >= Plugin.MaxLevel.Value ? 1f : (float)d.Xp / RpgData.XpForNext(d.Level);

            // The XP strip is 7 units tall along the very bottom of the virtual screen and spans
            // its full width.
            var xpBar = new Rect(0f, vh - 7f, vw, 7f);
            Fill(xpBar, new Color(0.04f, 0.04f, 0.05f, 0.85f));
            Fill(new Rect(0f, xpBar.y, vw * frac, xpBar.height), accent);
            // A 2-unit highlight along the top of the fill, halfway between the class colour and
            // white.
            Fill(new Rect(0f, xpBar.y, vw * frac, 2f), Color.Lerp(accent, Color.white, 0.5f));
            // Nine dark ticks at each tenth of the width, e.g. at 192, 384, ... on a 1920-unit
            // wide screen.
            for (int i = 1; i < 10; i++)
                Fill(new Rect(vw * i / 10f - 1f, xpBar.y, 2f, xpBar.height), new Color(0, 0, 0, 0.55f));
            Fill(new Rect(0f, xpBar.y - 1f, vw, 1f), new Color(Gold.r, Gold.g, Gold.b, 0.6f));

            const float barW = 142f;
            // x0 is the left edge of the first skill-bar slot; the level disc sits 84 units to its
            // left, and HudY is measured upward from the bottom edge.
            float x0 = Plugin.HudX.Value + 84f;
            float y0 = vh - Plugin.HudY.Value;
            var lvl = new Rect(x0 - 84f, y0 + 2f, 60f, 60f);
            // While skill points are unspent a glow pulses behind the level disc, its alpha
            // swinging between 0.10 and 0.60 about once every two seconds.
            if (d.Points > 0)
            {
                float glow = 0.35f + 0.25f * Mathf.Sin(t * 3f);
                Img(new Rect(lvl.x - 26f, lvl.y - 26f, 112f, 112f), Tex.Glow, new Color(GoldBright.r, GoldBright.g, GoldBright.b, glow));
            }
            Img(lvl, Tex.Disc, new Color(0.06f, 0.06f, 0.07f, 0.92f));
            Img(new Rect(lvl.x - 6f, lvl.y - 6f, 72f, 72f), Tex.RoundFrame, d.Points > 0 ? GoldBright : Gold);
            Text(lvl, d.Level.ToString(), 22, Parchment, TextAnchor.MiddleCenter, true, false, true);
            if (d.Points > 0)
                Text(new Rect(lvl.x - 20f, lvl.yMax + 8f, 100f, 18f), L.F("hud.skill_points", d.Points, Plugin.MenuKey.Value),
                    12, GoldBright, TextAnchor.MiddleCenter, true, false, true);
            // When both labels show, the talent-point label moves 16 units below the skill-point
            // label (offset 24 instead of 8).
            int talentPts = Talents.Available(d);
            if (talentPts > 0)
                Text(new Rect(lvl.x - 20f, lvl.yMax + (d.Points > 0 ? 24 : 8), 100f, 18f), L.F("hud.talent_points", talentPts),
                    12, GoldBright, TextAnchor.MiddleCenter, true, false, true);

            // Two ability slots, 78 units apart, each bound to the matching entry of
            // Plugin.AbilityKeys.
            for (int i = 0; i < 2; i++)
            {
                var slot = new Rect(x0 + i * 78f, y0, 64f, 64f);
                // An empty slot, or an id Abilities.Find does not resolve, leaves ab null and
                // draws only the frame and the greyed key box.
                var ab = d.Slots[i] == null ? null : Abilities.Find(d.Slots[i]);
                string key = Plugin.AbilityKeys[i].Value.ToString();
                float cd = ab == null ? 0f : Abilities.CooldownLeft(ab.Id);
                // A slot flashes when its cooldown was positive on the previous pass and is zero
                // or below now; prevCd is updated on every call, not only on repaints.
                if (prevCd[i] > 0f && cd <= 0f && ab != null) flashUntil[i] = t + 0.8f;
                prevCd[i] = cd;

                Img(new Rect(slot.x - 5f, slot.y - 5f, 74f, 74f), Tex.Disc, new Color(0.05f, 0.05f, 0.06f, 0.8f));
                if (ab != null)
                {
                    GUI.DrawTexture(new Rect(slot.x + 2f, slot.y + 2f, 60f, 60f), Icons.ForAbility(ab));
                    if (cd > 0f)
                    {
                        // Dark overlay shrinks from the top down as the cooldown runs out: 6 s
                        // left of a 12 s cooldown gives f = 0.5 and darkens the top 32 units,
                        // clipped by the group.
                        float f = Mathf.Clamp01(cd / Abilities.CooldownTotal(ab.Id));
                        GUI.BeginGroup(new Rect(slot.x, slot.y, 64f, 64f * f));
                        Img(new Rect(0f, 0f, 64f, 64f), Tex.Disc, new Color(0, 0, 0, 0.7f));
                        GUI.EndGroup();
                        // Ten seconds or more show whole seconds ("12"); below that one decimal
                        // ("4.3").
                        Text(slot, cd.ToString(cd >= 10f ? "0" : "0.0"), 20, Parchment, TextAnchor.MiddleCenter, true, false, true);
                    }
                }
                // Frame colour: Locked for an empty slot, Muted while cooling down, Gold when
                // ready.
                Img(new Rect(slot.x - 9f, slot.y - 9f, 82f, 82f), Tex.RoundFrame, ab == null ? Locked : cd > 0f ? Muted : Gold);
                if (t < flashUntil[i])
                {
                    // k falls from 1 to 0 over the 0.8 s flash; the glow fades with it and the
                    // label rises 14 units while fading.
                    float k = (flashUntil[i] - t) / 0.8f;
                    Img(new Rect(slot.x - 30f, slot.y - 30f, 124f, 124f), Tex.Glow, new Color(GoldBright.r, GoldBright.g, GoldBright.b, k * 0.9f));
                    Text(new Rect(slot.x - 20f, slot.y - 30f - (1f - k) * 14f, 104f, 18f), L.T("hud.ready"), 12,
                        new Color(GoldBright.r, GoldBright.g, GoldBright.b, k), TextAnchor.MiddleCenter, true, false, true);
                }
                // Key-binding box centred under the slot, 7 units below it, with a 1-unit border
                // drawn as a larger fill first.
                var keyBox = new Rect(slot.center.x - 13f, slot.yMax + 7f, 26f, 18f);
                Fill(new Rect(keyBox.x - 1f, keyBox.y - 1f, 28f, 20f), ab == null ? Locked : Gold);
                Fill(keyBox, new Color(0.07f, 0.07f, 0.08f, 0.95f));
                Text(keyBox, key, 11, ab == null ? Muted : Parchment, TextAnchor.MiddleCenter, true);
            }

            // The buff tray starts 40 units right of the 142-unit skill-bar width, and each buff
            // takes 58 units.
            float bx = x0 + barW + 40f;
            foreach (var buff in Buffs.Active)
            {
                // Buff expiry is compared against game time (Time.time), while the HUD's other
                // timers use realtime; entries already past expiry are skipped and take no space.
                float left = buff.Expires - Time.time;
                if (left <= 0f) continue;
                var ab = Abilities.Find(buff.Id);
                var r = new Rect(bx, y0 + 10f, 40f, 40f);
                Img(new Rect(r.x - 3f, r.y - 3f, 46f, 46f), Tex.Disc, new Color(0.05f, 0.05f, 0.06f, 0.85f));
                if (ab != null) GUI.DrawTexture(r, Icons.ForAbility(ab));
                Img(new Rect(r.x - 6f, r.y - 6f, 52f, 52f), Tex.RoundFrame, GoldBright);
                Fill(new Rect(r.x - 2f, r.yMax + 8f, 44f, 4f), new Color(0, 0, 0, 0.8f));
                // Remaining fraction of the buff's duration; the duration is floored at 0.1 so a
                // zero duration cannot divide by zero.
                Fill(new Rect(r.x - 2f, r.yMax + 8f, 44f * Mathf.Clamp01(left / Mathf.Max(0.1f, buff.Duration)), 4f), GoldBright);
                Text(new Rect(r.x - 10f, r.yMax + 12f, 60f, 16f), left.ToString("0") + "s", 11, Parchment, TextAnchor.MiddleCenter, true, false, true);
                bx += 58f;
            }
        }

        // --- Panel frame ---

        static void DrawPanel(RpgData d, float vw, float vh)
        {
            // Normal size is 1040x770 UI units; maximized leaves 20 units each side and 12 at top
            // and bottom.
            float w = maximized ? vw - 40f : 1040f;
            float h = maximized ? vh - 24f : 770f;
            // Centred horizontally; vertically centred but never closer than 6 units to the top
            // when the screen is short.
            var p = new Rect((vw - w) / 2f, maximized ? 12f : Mathf.Max(6f, (vh - h) / 2f), w, h);
            // Before a class is chosen there is no class colour, so Gold stands in as the accent.
            var accent = d.Class == RpgClass.None ? Gold : Icons.Accent(d.Class);

            // Reopened after a pause: recentre the tree and drop any stale drag.
            if (Time.frameCount - lastDrawFrame > 2) { treeInit = false; dragging = false; }
            // Stamped on every call; several events in one frame share one frameCount, so only a
            // closed panel produces the gap of three or more frames that triggers the reset above.
            lastDrawFrame = Time.frameCount;

            // Dims the whole game view behind the panel.
            Fill(new Rect(0, 0, vw, vh), new Color(0, 0, 0, 0.55f));
            // Drop shadow offset 8 right and 10 down; the gold border and a thin dark line are
            // layered on next, then the stone texture.
            Fill(new Rect(p.x + 8f, p.y + 10f, w, h), new Color(0, 0, 0, 0.5f));
            Fill(new Rect(p.x - 4f, p.y - 4f, w + 8f, h + 8f), new Color(Gold.r * 0.55f, Gold.g * 0.55f, Gold.b * 0.55f, 1f));
            Fill(new Rect(p.x - 1f, p.y - 1f, w + 2f, h + 2f), new Color(0.04f, 0.035f, 0.03f));
            GUI.DrawTexture(p, Tex.Stone);
            Img(p, Tex.Vignette, Color.white);
            Frame(new Rect(p.x + 9f, p.y + 9f, w - 18f, h - 18f), new Color(Gold.r, Gold.g, Gold.b, 0.55f), 1f);
            // One 48-unit ornament per corner, mirrored by Corner so each points into its own
            // corner.
            Corner(p.x + 2f, p.y + 2f, false, false);
            Corner(p.xMax - 50f, p.y + 2f, true, false);
            Corner(p.x + 2f, p.yMax - 50f, false, true);
            Corner(p.xMax - 50f, p.yMax - 50f, true, true);

            // Cleared here and set again only by MailCompose while the mail text field has focus,
            // so leaving the mail tab ends the typing state.
            typingMail = false;
            // While a modal is up the panel content is drawn only on Repaint: it stays visible
            // behind the dimmer but never receives clicks, keys or scrolls, which go to the modal
            // alone.
            if (modal == 0 || Event.current.type == EventType.Repaint)
            {
                if (d.Class == RpgClass.None) ClassSelect(d, p);
                else Main(d, p, accent);
            }
            // The class-select screen has no modals, so any leftover modal value is dropped there.
            if (d.Class == RpgClass.None) modal = 0;
            // Modal 4 is the builds editor; 1, 2 and 3 share ConfirmModal, which chooses its text
            // and action from the value.
            if (modal == 4) BuildsModal(d, vw, vh);
            else if (modal != 0) ConfirmModal(d, p, vw, vh);
            // typingBuilds only means anything while the builds modal has a focused name field.
            if (modal != 4) typingBuilds = false;

            // Close and maximize buttons are drawn after the modal, so they stay clickable even
            // while a modal is open.
            if (Btn(new Rect(p.xMax - 52f, p.y + 16f, 32f, 32f), "✕", new Color(0.2f, 0.17f, 0.14f), true, 16))
                Open = false;
            var mx = new Rect(p.xMax - 90f, p.y + 16f, 32f, 32f);
            // The maximize button has no label; its icon is drawn with Frame below. Toggling
            // resets both trees so each refits the new viewport.
            if (Btn(mx, "", new Color(0.2f, 0.17f, 0.14f), true, 16))
            {
                maximized = !maximized;
                treeInit = false;
                tInit = false;
            }
            // Not maximized: one square means "maximize". Maximized: two offset squares mean
            // "restore".
            if (!maximized)
            {
                Frame(new Rect(mx.x + 9f, mx.y + 9f, 14f, 14f), Parchment, 2f);
                return;
            }
            Frame(new Rect(mx.x + 8f, mx.y + 13f, 12f, 12f), Parchment, 2f);
            Frame(new Rect(mx.x + 12f, mx.y + 8f, 12f, 12f), Parchment, 2f);
        }

        /// <summary>The active blueprint hint, drawn just above the skill bar.</summary>
        static void BlueprintHud(float vw, float vh)
        {
            // A null hint means no blueprint is active and nothing is drawn.
            string hint = Blueprints.Hint;
            if (hint == null) return;
            // A 600x26 bar centred horizontally, 170 units above the bottom edge.
            var r = new Rect(vw / 2f - 300f, vh - 170f, 600f, 26f);
            Fill(r, new Color(0.05f, 0.045f, 0.04f, 0.7f));
            Text(r, hint, 13, Parchment, TextAnchor.MiddleCenter, true);
        }

        // --- Blueprints tab ---

        static Vector2 bpScroll;
        static string bpMsg;
        static float bpMsgUntil;

        /// <summary>
        /// Stores the message for the Blueprints tab for five seconds and, while the panel is
        /// closed, also sends it to the game's top-left message area so it is seen.
        /// </summary>
        public static void BlueprintToast(string msg)
        {
            bpMsg = msg;
            bpMsgUntil = Time.realtimeSinceStartup + 5f;
            if (Player.m_localPlayer != null && !Open)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, msg);
        }

        static void BlueprintView(RpgData d, Rect p, Color accent)
        {
            // Content area shared by the full-width tabs: 40-unit margins, starting 150 units
            // below the panel top under the header and tab row.
            float x = p.x + 40f, y = p.y + 150f, w = p.width - 80f;
            Text(new Rect(x, y, w, 26), L.T("bp.title"), 20, Parchment, TextAnchor.MiddleLeft, true, false, true);
            Text(new Rect(x, y + 28f, w, 40f), L.T("bp.rules"), 13, Muted, wrap: true);
            Img(new Rect(x, y + 70f, w, 14f), Tex.Divider, Gold);
            // Called on every pass of this view, before Blueprints.List is read further down.
            Blueprints.RequestList();

            float ry = y + 96f;
            Text(new Rect(x, ry, w - 260f, 30f),
                Blueprints.HasActive ? L.F("bp.active", Blueprints.ActiveName) : L.T("bp.none_active"),
                14, Gold, TextAnchor.MiddleLeft, true);
            // RawBtn fires on mouse-down; the clear button is disabled unless a blueprint is
            // active.
            if (RawBtn(new Rect(x + w - 240f, ry - 2f, 240f, 34f), L.T("bp.clear"),
                new Color(0.2f, 0.17f, 0.14f), Blueprints.HasActive, 13))
                Blueprints.ClearActive();

            // RowH is the 44-unit constant declared with the party HUD.
            ry += RowH;
            // The list box runs down to 90 units above the panel bottom, leaving room for the
            // message line.
            var box = new Rect(x, ry, w, p.yMax - ry - 90f);
            Fill(new Rect(box.x - 2f, box.y - 2f, box.width + 4f, box.height + 4f), new Color(Gold.r * 0.45f, Gold.g * 0.45f, Gold.b * 0.45f, 1));
            Fill(box, new Color(0.06f, 0.055f, 0.05f, 0.96f));

            var list = Blueprints.List;
            if (list.Count == 0)
                Text(new Rect(box.x + 14f, box.y + 12f, box.width - 28f, 40f),
                    L.T("bp.empty"), 14, Muted, wrap: true);

            float rowH = 46f;
            var view = new Rect(box.x + 4f, box.y + 4f, box.width - 8f, box.height - 8f);
            // Scroll content is at least as tall as the view so the scroll view does not collapse;
            // 12 blueprints at 46 units need 552 units.
            var content = new Rect(0, 0, view.width - 18f, Mathf.Max(view.height, list.Count * rowH));
            bpScroll = GUI.BeginScrollView(view, bpScroll, content);
            // With no local player the id is 0 and the delete button compares against that.
            long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                // Row rectangles are relative to the scroll content, not the panel.
                var row = new Rect(4f, i * rowH + 2f, content.width - 8f, rowH - 6f);
                Fill(row, new Color(1, 1, 1, 0.04f));
                Text(new Rect(row.x + 10f, row.y + 2f, row.width - 330f, 22f), b.Name, 15, GoldBright, TextAnchor.MiddleLeft, true);
                Text(new Rect(row.x + 10f, row.y + 22f, row.width - 330f, 18f),
                    L.F("bp.row_info", b.Count, b.Author), 11, Silver, TextAnchor.MiddleLeft);
                if (RawBtn(new Rect(row.xMax - 300f, row.y + 4f, 140f, 32f), L.T("bp.use"),
                    new Color(0.15f, 0.30f, 0.18f), true, 13))
                    Blueprints.Select(b);
                // Delete is enabled only on blueprints whose AuthorPid matches the local player
                // id.
                if (RawBtn(new Rect(row.xMax - 150f, row.y + 4f, 140f, 32f), L.T("bp.delete"),
                    new Color(0.35f, 0.12f, 0.10f), b.AuthorPid == me, 13))
                    Blueprints.Delete(b);
            }
            GUI.EndScrollView();

            // The message line stays until its five-second window from BlueprintToast runs out.
            if (bpMsg != null && Time.realtimeSinceStartup < bpMsgUntil)
                Text(new Rect(x, p.yMax - 62f, w, 26), bpMsg, 15, GoldBright, TextAnchor.MiddleLeft, true, false, true);
        }

        // --- Companions tab ---

        static string compMsg;
        /// <summary>
        /// Realtime until which compMsg is shown at the foot of the Companions tab; each action
        /// sets it four seconds ahead.
        /// </summary>
        static float compMsgUntil;

        static void CompanionView(RpgData d, Rect p, Color accent)
        {
            float x = p.x + 40f, y = p.y + 150f, w = p.width - 80f;
            Text(new Rect(x, y, w, 26), L.T("comp.title"), 20, Parchment, TextAnchor.MiddleLeft, true, false, true);
            // The rules text embeds the configured companion cap.
            Text(new Rect(x, y + 28f, w, 40f), L.F("comp.rules", Plugin.CompanionMax.Value), 13, Muted, wrap: true);
            Img(new Rect(x, y + 70f, w, 14f), Tex.Divider, Gold);

            // With companions switched off or without the companion prefab, the tab shows a single
            // notice and returns.
            if (!Plugin.CompanionsEnabled.Value || CompanionPiece.Prefab == null)
            { Text(new Rect(x, y + 100f, w, 40), L.T("comp.unavailable"), 15, Muted, wrap: true); return; }

            // Runs before Companions.Ids is read for this pass.
            Companions.Loaded(d);
            var ids = Companions.Ids(d);
            float ry = y + 96f;
            Text(new Rect(x, ry, w - 640f, 30f), L.F("comp.count", ids.Count, Plugin.CompanionMax.Value), 15, Gold, TextAnchor.MiddleLeft, true);
            // room gates all hire buttons: at the cap none of them can be clicked.
            bool room = ids.Count < Plugin.CompanionMax.Value;
            var kinds = new[] { "lumber", "miner", "warrior" };
            for (int k = 0; k < kinds.Length; k++)
            {
                // Three 200-unit hire buttons packed against the right edge, 6 units apart: k = 2
                // sits at x + w - 200, k = 0 at x + w - 600 - 12.
                var hire = new Rect(x + w - 200 * (kinds.Length - k) - 6 * (kinds.Length - 1 - k), ry - 2f, 200f, 36f);
                // A hire button also needs a prefab for its kind; the returned string is shown as
                // the message.
                if (RawBtn(hire, L.T("comp.hire_" + kinds[k]), new Color(0.15f, 0.26f, 0.2f),
                    room && CompanionPiece.For(kinds[k]) != null, 13))
                { compMsg = Companions.Hire(d, kinds[k]); compMsgUntil = Time.realtimeSinceStartup + 4f; }
            }

            ry += 46f;
            var box = new Rect(x, ry, w, p.yMax - ry - 90f);
            Fill(new Rect(box.x - 2f, box.y - 2f, box.width + 4f, box.height + 4f), new Color(Gold.r * 0.45f, Gold.g * 0.45f, Gold.b * 0.45f, 1));
            Fill(box, new Color(0.06f, 0.055f, 0.05f, 0.96f));
            if (ids.Count == 0)
                Text(new Rect(box.x + 14f, box.y + 12f, box.width - 28f, 40f), L.T("comp.none"), 14, Muted, wrap: true);

            float rowY = box.y + 8f;
            for (int i = 0; i < ids.Count; i++)
            {
                var id = ids[i];
                // go is null when the companion cannot be found; then brain is null, the status
                // reads as far away and the kind comes from Companions.KindOf instead.
                var go = Companions.Find(id);
                var brain = go != null ? go.GetComponent<CompanionBrain>() : null;
                string kind = brain != null ? brain.Kind : Companions.KindOf(id);
                // A blank or missing state shows as "idle". Miners use an "m_"-prefixed state key
                // when one exists, so "work" becomes "m_work" only if that key is defined.
                string state = brain == null || string.IsNullOrEmpty(brain.State) ? "idle" : brain.State;
                if (kind == "miner" && L.Has("comp.state.m_" + state)) state = "m_" + state;
                string status = brain == null ? L.T("comp.state.far") : L.T("comp.state." + state);
                string info = "";
                // Health, max health and distance in whole metres appear only when the companion's
                // brain is present; warriors have no cargo line.
                if (brain != null && Player.m_localPlayer != null)
                {
                    info = L.F("comp.info", Mathf.CeilToInt(brain.Health), Mathf.CeilToInt(brain.MaxHealth),
                        Mathf.RoundToInt(Vector3.Distance(go.transform.position, Player.m_localPlayer.transform.position)));
                    if (kind != "warrior") info += L.F("comp.cargo", brain.Cargo);
                }

                // Rows are RowH (44) tall but placed 50 apart, leaving a 6-unit gap.
                var row = new Rect(box.x + 8f, rowY, box.width - 16f, RowH);
                Fill(row, new Color(1, 1, 1, 0.04f));
                Text(new Rect(row.x + 12f, row.y, 190f, row.height), L.F("comp.name_" + kind, i + 1), 15, GoldBright, TextAnchor.MiddleLeft, true);
                Text(new Rect(row.x + 205f, row.y + 3f, row.width - 525f, 20f), status, 13, brain == null ? Muted : Green, TextAnchor.MiddleLeft);
                Text(new Rect(row.x + 205f, row.y + 22f, row.width - 525f, 18f), info, 11, Silver, TextAnchor.MiddleLeft);
                // Warriors get a stay/follow toggle, other kinds a set-base button; both need a
                // live brain and write their result string to compMsg.
                if (kind == "warrior")
                {
                    bool staying = Companions.Staying(go);
                    if (RawBtn(new Rect(row.xMax - 310f, row.y + 6f, 150f, 32f), L.T(staying ? "comp.follow" : "comp.stay"),
                        new Color(0.2f, 0.17f, 0.14f), brain != null, 13))
                    { compMsg = Companions.ToggleStay(id); compMsgUntil = Time.realtimeSinceStartup + 4f; }
                }
                else if (RawBtn(new Rect(row.xMax - 310f, row.y + 6f, 150f, 32f), L.T("comp.setbase"),
                    new Color(0.2f, 0.17f, 0.14f), brain != null, 13))
                { compMsg = Companions.SetBase(id); compMsgUntil = Time.realtimeSinceStartup + 4f; }
                // Dismiss stops the loop, so no further rows are drawn from the id list read
                // before the dismissal.
                if (RawBtn(new Rect(row.xMax - 150f, row.y + 6f, 140f, 32f), L.T("comp.dismiss"),
                    new Color(0.35f, 0.12f, 0.10f), true, 13))
                {
                    compMsg = Companions.Dismiss(d, id);
                    compMsgUntil = Time.realtimeSinceStartup + 4f;
                    break;
                }
                rowY += 50f;
            }

            if (compMsg != null && Time.realtimeSinceStartup < compMsgUntil)
                Text(new Rect(x, p.yMax - 62f, w, 26), compMsg, 15, GoldBright, TextAnchor.MiddleLeft, true, false, true);
        }

        // --- Equipment panel beside the inventory ---

        static string pickerSlot;

        /// <summary>
        /// Draws just the sprite's region of its texture, since Sprite has no IMGUI draw call;
        /// sprites without a texture are skipped.
        /// </summary>
        static void DrawSprite(Rect r, Sprite sp)
        {
            if (sp == null || sp.texture == null) return;
            var tr = sp.textureRect;
            var tex = sp.texture;
            // textureRect is in texture pixels, so each part is divided by the texture size: a
            // 64x64 sprite at (128, 0) in a 512x256 atlas becomes (0.25, 0, 0.125, 0.25).
            var uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
            GUI.DrawTextureWithTexCoords(r, tex, uv);
        }

        /// <summary>Where the equipment column sits: right of the crafting panel, or left of it when the screen runs out.</summary>
        static bool EquipBox(out Rect box)
        {
            // Returns false, with an empty box, unless the equipment panel is enabled, there is a
            // player, the inventory is showing and its crafting panel is active.
            box = default(Rect);
            var inv = InventoryGui.instance;
            var crafting = inv != null ? inv.m_crafting : null;
            if (!Plugin.EquipmentPanel.Value || Player.m_localPlayer == null || !InventoryGui.IsVisible()
                || crafting == null || !crafting.gameObject.activeInHierarchy) return false;
            // Same scale formula as Draw, recomputed because PlaceRepairButton calls this outside
            // Draw.
            float ui = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            float vw = Screen.width / ui, vh = Screen.height / ui;
            var corners = new Vector3[4];
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right; the code
            // treats them as screen pixels with y pointing up, so the top edge is flipped to
            // y-down and everything is divided by the UI scale.
            crafting.GetWorldCorners(corners);
            float left = corners[0].x / ui, right = corners[2].x / ui;
            float top = (Screen.height - corners[1].y) / ui;
            // One slot per entry in EquipSlots.AllIds.
            int n = EquipSlots.AllIds.Length;
            // Column size: 56 + 16 = 72 wide; with four slots, 26 (title) + 4 x 62 + 8 = 282 tall.
            float w = EqSlot + 2f * EqPad, h = 26f + n * (EqSlot + EqGap) + EqPad;
            // Right of the crafting panel if it fits on screen, otherwise to its left, but never
            // past the left edge.
            float x = right + w <= vw ? right : Mathf.Max(0f, left - w);
            // Top aligned with the crafting panel, clamped so the column stays 6 units inside the
            // screen top and bottom.
            float y = Mathf.Clamp(top, 6f, Mathf.Max(6f, vh - h - 6f));
            box = new Rect(x, y, w, h);
            return true;
        }

        /// <summary>Moves the game's repair button under the equipment column.</summary>
        public static void PlaceRepairButton()
        {
            // Only acts while the equipment column is shown; the column's box gives the target
            // position.
            if (!EquipBox(out var box)) return;
            // m_repairButton is read through HarmonyLib's Traverse reflection; a missing or
            // inactive button leaves everything unchanged.
            var btn = Traverse.Create(InventoryGui.instance).Field("m_repairButton").GetValue<Component>();
            var rt = btn != null && btn.gameObject.activeInHierarchy ? btn.transform as RectTransform : null;
            if (rt == null) return;
            float ui = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // Button height in screen pixels, from its top-left and bottom-left corners.
            float bh = corners[1].y - corners[0].y;
            float px = box.center.x * ui;
            // Converts back to y-up screen pixels: with scale 1, a 1080-pixel screen, box.yMax 400
            // and a 40-pixel button, py = 1080 - 408 - 20 = 652.
            float py = Screen.height - (box.yMax + 8f) * ui - bh / 2f;
            rt.position = new Vector3(px, py, rt.position.z);
        }

        static void EquipPanel(float vw, float vh)
        {
            // Hiding the column also forgets an open picker, so it is not shown again when the
            // inventory reopens.
            if (!EquipBox(out var box)) { pickerSlot = null; return; }
            var ids = EquipSlots.AllIds;
            Fill(new Rect(box.x - 2f, box.y - 2f, box.width + 4f, box.height + 4f), WoodEdge);
            Fill(box, WoodBg);
            Text(new Rect(box.x, box.y + 2f, box.width, 20f), L.T("equip.title"), 12, Orange, TextAnchor.MiddleCenter, true);

            var e = Event.current;
            // Only a left mouse-down counts as a click for slots, picker rows and closing the
            // picker.
            bool click = e.type == EventType.MouseDown && e.button == 0;
            string hoverSlot = null;
            Rect hoverRect = default(Rect);
            bool overPicker = false;
            List<ItemDrop.ItemData> candidates = null;
            Rect picker = default(Rect);
            // The picker's rectangle is computed before the slots so that slots lying under it are
            // not treated as hovered.
            if (pickerSlot != null)
            {
                candidates = EquipSlots.Candidates(pickerSlot);
                int idx = Array.IndexOf(ids, pickerSlot);
                // The picker opens level with its slot, 6 units right of the column, 28 units per
                // candidate plus 8, and at least 34 units tall.
                float py = box.y + 26f + idx * (EqSlot + EqGap);
                picker = new Rect(box.xMax + 6f, py, 230f, Mathf.Max(34f, candidates.Count * 28f + 8f));
                overPicker = picker.Contains(e.mousePosition);
            }

            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i];
                var slot = new Rect(box.x + EqPad, box.y + 26f + i * (EqSlot + EqGap), EqSlot, EqSlot);
                bool extra = EquipSlots.IsExtra(id);
                // Extra slots hold items of their own (InExtra); the other slots show what the
                // game has equipped.
                var item = extra ? EquipSlots.InExtra(id) : EquipSlots.Equipped(id);
                bool hov = slot.Contains(e.mousePosition) && !overPicker;
                // Border is orange while hovered or while this slot's picker is open.
                Fill(new Rect(slot.x - 1f, slot.y - 1f, slot.width + 2f, slot.height + 2f), hov || pickerSlot == id ? Orange : SlotEdge);
                Fill(slot, SlotBg);
                // Items without icons, and empty slots, show the slot's name instead.
                if (item != null && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0)
                    DrawSprite(new Rect(slot.x + 5f, slot.y + 5f, 46f, 46f), item.m_shared.m_icons[0]);
                else
                    Text(new Rect(slot.x + 2f, slot.y, slot.width - 4f, slot.height), L.T("equip." + id), 10, Tan, TextAnchor.MiddleCenter, true, true);
                // A small diamond in the corner marks the extra slots.
                if (extra)
                    Text(new Rect(slot.x + 2f, slot.yMax - 14f, slot.width - 4f, 12f), "◆", 9, Orange, TextAnchor.LowerRight);
                if (hov) { hoverSlot = id; hoverRect = slot; }
                // Clicking a game slot calls ClickVanilla; a filled extra slot gives its item back
                // with Take; an empty extra slot toggles its picker. The click is consumed so
                // nothing below sees it.
                if (click && hov)
                {
                    if (!extra) { EquipSlots.ClickVanilla(id); pickerSlot = null; }
                    else if (EquipSlots.InExtra(id) != null) { EquipSlots.Take(id); pickerSlot = null; }
                    else pickerSlot = pickerSlot == id ? null : id;
                    e.Use();
                }
            }

            // A picker opened by this very click has no candidates yet; it draws from the next event on.
            if (pickerSlot != null && candidates != null)
            {
                // Picker frame and background, drawn after the slots so they cover anything
                // beneath.
                Fill(new Rect(picker.x - 2f, picker.y - 2f, picker.width + 4f, picker.height + 4f), WoodEdge);
                Fill(picker, WoodBg);
                // An empty candidate list still opens the picker, with a single "none" line.
                if (candidates.Count == 0)
                    Text(new Rect(picker.x + 8f, picker.y + 4f, picker.width - 16f, 26f), L.T("equip.none"), 11, Tan, TextAnchor.MiddleLeft, false, true);
                for (int i = 0; i < candidates.Count; i++)
                {
                    var it = candidates[i];
                    var row = new Rect(picker.x + 4f, picker.y + 4f + i * 28f, picker.width - 8f, 26f);
                    // Picker rows are 26 units tall on a 28-unit pitch.
                    bool hov = row.Contains(e.mousePosition);
                    Fill(row, hov ? new Color(Orange.r, Orange.g, Orange.b, 0.35f) : SlotBg);
                    if (it.m_shared.m_icons != null && it.m_shared.m_icons.Length > 0)
                        DrawSprite(new Rect(row.x + 2f, row.y + 1f, 24f, 24f), it.m_shared.m_icons[0]);
                    Text(new Rect(row.x + 30f, row.y, row.width - 34f, row.height),
                        Localization.instance.Localize(it.m_shared.m_name) + (it.m_stack > 1 ? "  x" + it.m_stack : ""),
                        12, Tan, TextAnchor.MiddleLeft);
                    // Picking an item places it, closes the picker and consumes the click; the
                    // loop stops because the picker is gone.
                    if (click && hov)
                    {
                        EquipSlots.Place(pickerSlot, it);
                        pickerSlot = null;
                        e.Use();
                        break;
                    }
                }
                // A click anywhere else closes the picker.
                if (click && !overPicker && hoverSlot != pickerSlot && e.type == EventType.MouseDown)
                    pickerSlot = null;
            }

            // No tooltip while a picker is open.
            if (hoverSlot != null && pickerSlot == null)
            {
                bool extra = EquipSlots.IsExtra(hoverSlot);
                var item = extra ? EquipSlots.InExtra(hoverSlot) : EquipSlots.Equipped(hoverSlot);
                // The hint text names the click action: take or unequip when filled, choose or
                // equip when empty, by slot kind.
                string hint = L.T(item != null ? (extra ? "equip.click_take" : "equip.click_unequip")
                    : (extra ? "equip.click_choose" : "equip.click_equip"));
                string tip;
                if (item != null)
                {
                    string name = Localization.instance.Localize(item.m_shared.m_name);
                    string body = "";
                    // Any exception from the game tooltip is logged as a warning and the tooltip
                    // shows without a body; tags are stripped because the label style has rich
                    // text off.
                    try { body = StripTags(Localization.instance.Localize(item.GetTooltip(-1))); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Equipment tooltip: " + ex.Message); }
                    tip = name + "\n" + (body.Length > 0 ? body + "\n" : "") + hint;
                }
                else tip = L.T("equip." + hoverSlot) + "\n" + hint;

                // Tip height from the text wrapped at 304 units (320 minus padding), at least 40.
                float th = Mathf.Max(40f, TextH(tip, 12, 304f, false) + 14f);
                float tx = hoverRect.xMax + 12f, ty = hoverRect.y;
                // The tip opens right of the slot, or left of it when it would run off the screen.
                if (tx + 320f > vw) tx = hoverRect.x - 320f - 12f;
                ty = Mathf.Clamp(ty, 4f, Mathf.Max(4f, vh - th - 4f));
                var tipBox = new Rect(tx, ty, 320f, th);
                Fill(new Rect(tipBox.x - 2f, tipBox.y - 2f, tipBox.width + 4f, tipBox.height + 4f), WoodEdge);
                Fill(tipBox, WoodBg);
                Text(new Rect(tipBox.x + 8f, tipBox.y + 6f, tipBox.width - 16f, tipBox.height - 8f), tip, 12, Tan, TextAnchor.UpperLeft, false, true);
            }
        }

        /// <summary>
        /// Removes every &lt;...&gt; tag; null gives an empty string, and
        /// "&lt;color=yellow&gt;5&lt;/color&gt; armor" gives "5 armor".
        /// </summary>
        static string StripTags(string t) => Regex.Replace(t ?? "", "<[^>]+>", "");

        // --- Clock ---

        /// <summary>A small day+time readout, draggable with the party HUD's modifier key.</summary>
        static Vector2 clockGrab;
        /// <summary>
        /// True from a left mouse-down on the clock until any mouse-up; clockGrab is the mouse
        /// offset from the box's corner at the start.
        /// </summary>
        static bool clockDragging;

        /// <summary>
        /// Shows the in-game day and time in a movable box; does nothing when disabled or before
        /// EnvMan exists.
        /// </summary>
        static void ClockHud(float vw, float vh)
        {
            if (!Plugin.ClockHud.Value || EnvMan.instance == null) return;
            const float w = 150f, h = 26f;
            // Day fraction to minutes: 0.5 gives 720, i.e. 12:00; the modulo wraps a fraction of
            // exactly 1 back to 0.
            int minutes = Mathf.FloorToInt(EnvMan.instance.GetDayFraction() * 24f * 60f) % 1440;
            int hh = minutes / 60, mm = minutes % 60;
            // 12-hour form: hour 0 shows as 12 AM, 13 as 1 PM, 12 as 12 PM.
            string time = Plugin.Clock24h.Value ? hh.ToString("00") + ":" + mm.ToString("00")
                : ((hh % 12 == 0 ? 12 : hh % 12) + ":" + mm.ToString("00") + (hh < 12 ? " AM" : " PM"));
            string line = L.T("clock.day") + " " + EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) + "  " + time;

            // A negative saved X means "not placed yet": the clock sits 24 units from the right
            // edge.
            float x = Plugin.ClockHudX.Value < 0f ? vw - w - 24f : Plugin.ClockHudX.Value;
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, vw - w));
            float y = Mathf.Clamp(Plugin.ClockHudY.Value, 0f, Mathf.Max(0f, vh - h));
            var box = new Rect(x, y, w, h);
            // Dragging works whenever the cursor is visible or unlocked, or while the drag
            // modifier is held.
            bool canMove = Cursor.visible || Cursor.lockState == CursorLockMode.None || HudDragHeld;
            var evt = Event.current;
            // The grab offset keeps the box from jumping so its corner lands under the cursor.
            if (canMove && evt.type == EventType.MouseDown && evt.button == 0 && box.Contains(evt.mousePosition))
            {
                clockDragging = true;
                clockGrab = evt.mousePosition - new Vector2(x, y);
                evt.Use();
            }
            else if (clockDragging && evt.type == EventType.MouseDrag)
            {
                var p = evt.mousePosition - clockGrab;
                // Each drag event writes the clamped position straight into the config entries,
                // which the next pass reads back.
                Plugin.ClockHudX.Value = Mathf.Clamp(p.x, 0f, Mathf.Max(0f, vw - w));
                Plugin.ClockHudY.Value = Mathf.Clamp(p.y, 0f, Mathf.Max(0f, vh - h));
                evt.Use();
            }
            // rawType still reports the mouse-up after another control has used the event, so the
            // drag cannot stick on.
            if (evt.rawType == EventType.MouseUp) clockDragging = false;

            // The border turns bright while the clock can be moved and is hovered or being
            // dragged.
            bool move = canMove && (clockDragging || box.Contains(evt.mousePosition));
            Fill(new Rect(box.x - 1, box.y - 1, box.width + 2, box.height + 2), move ? GoldBright : new Color(Gold.r * 0.5f, Gold.g * 0.5f, Gold.b * 0.5f, 0.8f));
            Fill(box, new Color(0.05f, 0.045f, 0.04f, 0.7f));
            Text(box, line, 13, Gold, TextAnchor.MiddleCenter, true);
        }

        // --- Party HUD: every member's bar, in one compact overlay ---

        /// <summary>Height/width in UI units. The overlay is draggable with a modifier key so it never sits on the HUD.</summary>
        static Vector2 hudGrab;
        /// <summary>
        /// True during a party-HUD drag; hudGrab holds the grab offset, as with the clock.
        /// </summary>
        static bool hudDragging;
        /// <summary>
        /// RowH is also the row height of invite, companion and blueprint rows; HeadH is the party
        /// HUD's title strip.
        /// </summary>
        const float HudW = 236f, RowH = 44f, HeadH = 20f;

        /// <summary>True while the player is holding the drag modifier and able to grab a HUD (overlay-type mouse).</summary>
        public static bool HudDragHeld =>
            (Plugin.PartyHud.Value && Party.InParty || Plugin.QuestTracker.Value && Plugin.QuestsEnabled.Value || Plugin.ClockHud.Value)
              && !Open && Input.GetKey(Plugin.PartyHudDragKey.Value) && !BlockedByOtherUi();

        /// <summary>
        /// Compact health/stamina list of party members, drawn with the same drag pattern as the
        /// clock.
        /// </summary>
        static void PartyHud(float vw, float vh)
        {
            var members = Party.Members;
            var me = Player.m_localPlayer;
            if (members.Count < 2 || me == null) return; // nobody to follow yet

            // Box height: with three members, 20 + 3 x 44 + 6 = 158 units.
            float w = HudW, h = HeadH + members.Count * RowH + 6f;
            float x = Mathf.Clamp(Plugin.PartyHudX.Value, 0f, Mathf.Max(0f, vw - w));
            float y = Mathf.Clamp(Plugin.PartyHudY.Value, 0f, Mathf.Max(0f, vh - h));
            var box = new Rect(x, y, w, h);

            // Dragging works two ways, together: a drag grip you unlock by holding the modifier, and the
            // menu's own mouse. The grip only appears while the mouse is free, so it stays click-through at
            // all other times.
            bool canMove = Cursor.visible || Cursor.lockState == CursorLockMode.None || HudDragHeld;
            // Mouse-down on the box starts a drag, drag events move it and write the config, and
            // any mouse-up ends it.
            var evt = Event.current;
            if (canMove && evt.type == EventType.MouseDown && evt.button == 0 && box.Contains(evt.mousePosition))
            {
                hudDragging = true;
                hudGrab = evt.mousePosition - new Vector2(x, y);
                evt.Use();
            }
            else if (hudDragging && evt.type == EventType.MouseDrag)
            {
                var p = evt.mousePosition - hudGrab;
                Plugin.PartyHudX.Value = Mathf.Clamp(p.x, 0f, Mathf.Max(0f, vw - w));
                Plugin.PartyHudY.Value = Mathf.Clamp(p.y, 0f, Mathf.Max(0f, vh - h));
                evt.Use();
            }
            if (evt.rawType == EventType.MouseUp) hudDragging = false;

            Fill(new Rect(box.x - 1, box.y - 1, box.width + 2, box.height + 2), new Color(Gold.r * 0.5f, Gold.g * 0.5f, Gold.b * 0.5f, 0.9f));
            Fill(box, new Color(0.05f, 0.045f, 0.04f, 0.82f));
            // The title changes to a drag hint while the HUD can be moved.
            Text(new Rect(box.x + 8f, box.y + 1f, box.width - 16f, 18f),
                canMove ? L.T("party.hud_drag") : L.T("party.title"), 11, canMove ? GoldBright : Gold, TextAnchor.MiddleLeft, true);

            float rowY = box.y + HeadH;
            foreach (var m in members)
            {
                var row = new Rect(box.x + 6f, rowY + 2f, box.width - 12f, 40f);
                bool isMe = m.Uid == Party.Me;

                float hp, maxHp, st, maxSt, dist; bool remote;
                // Figures for the local player come from the live Player; others come from the
                // last entry in Party.Stats, which counts as stale after six seconds.
                if (isMe)
                {
                    hp = me.GetHealth(); maxHp = me.GetMaxHealth();
                    st = me.GetStamina(); maxSt = me.GetMaxStamina();
                    dist = 0f; remote = false;
                }
                else if (Party.Stats.TryGetValue(m.Uid, out var s))
                {
                    hp = s.Hp; maxHp = s.MaxHp; st = s.Stamina; maxSt = s.MaxStamina;
                    dist = Vector3.Distance(me.transform.position, s.Pos);
                    remote = Time.realtimeSinceStartup - s.Time > 6f;
                }
                else { hp = maxHp = st = maxSt = 0f; dist = 0f; remote = true; } // heard of, not heard from yet

                bool leader = m.Uid == Party.Leader;
                // Name colour: muted for stale or unheard members, red for another member at zero
                // health, parchment otherwise.
                var col = remote ? Muted : hp <= 0 && !isMe ? Red : Parchment;
                Text(new Rect(row.x + 2f, row.y, row.width - 70f, 16f),
                    (leader ? "★ " : "") + (isMe ? me.GetPlayerName() : m.Name), 12, col, TextAnchor.MiddleLeft, true);

                // Distance text: empty for yourself, a dash when stale, capped at ">999 m",
                // otherwise rounded metres.
                string sub = isMe ? "" : remote ? "—" : dist >= 1000f ? ">999 m" : Mathf.RoundToInt(dist) + " m";
                // Green distance means within PartyRange.
                bool near = !isMe && !remote && dist <= Plugin.PartyRange.Value;
                Text(new Rect(row.xMax - 66f, row.y, 64f, 16f), sub, 11, near ? Green : Muted, TextAnchor.MiddleRight, true);

                var bar = new Rect(row.x, row.y + 19f, row.width, 9f);
                Fill(new Rect(bar.x - 1, bar.y - 1, bar.width + 2, bar.height + 2), new Color(0, 0, 0, 0.85f));
                // A zero maximum gives an empty bar rather than dividing by zero.
                float hpF = maxHp > 0 ? Mathf.Clamp01(hp / maxHp) : 0f;
                // Health colour blends from red at 0 to green at full; a stale member gets a flat
                // grey.
                Fill(new Rect(bar.x, bar.y, bar.width * hpF, bar.height),
                    remote ? new Color(0.35f, 0.30f, 0.30f) : Color.Lerp(new Color(0.85f, 0.15f, 0.12f), new Color(0.35f, 0.8f, 0.3f), hpF));
                if (!remote && maxHp > 0)
                    Text(bar, Mathf.CeilToInt(hp) + "/" + Mathf.CeilToInt(maxHp), 9, Color.white, TextAnchor.MiddleCenter, true);

                var sbar = new Rect(row.x, row.y + 31f, row.width, 5f);
                Fill(new Rect(sbar.x - 1, sbar.y - 1, sbar.width + 2, sbar.height + 2), new Color(0, 0, 0, 0.85f));
                // Stamina uses the same zero guard as health, under a thinner 5-unit bar.
                float stF = maxSt > 0 ? Mathf.Clamp01(st / maxSt) : 0f;
                Fill(new Rect(sbar.x, sbar.y, sbar.width * stF, sbar.height), remote ? new Color(0.35f, 0.33f, 0.28f) : new Color(0.95f, 0.80f, 0.25f));

                rowY += RowH;
            }
        }

        // --- Optional quests: offers the player can accept or abandon ---

        /// <summary>
        /// The campaign/optional split at the top of the Quests panel. Shown only when optional quests
        /// are on. Returns true while the optional view is showing.
        /// </summary>
        static bool QuestModeButtons(Rect p)
        {
            // With optional quests turned off the mode is forced back to the campaign log and no
            // buttons are drawn.
            if (!Plugin.OptionalQuests.Value) { optMode = false; return false; }
            float x = p.x + 40f, w = p.width - 80f, y = p.y + 150f;
            // The button of the current mode is drawn in the brighter colour; clicking sets
            // optMode for this and later passes.
            if (Btn(new Rect(x + w - 330f, y, 160f, 28), L.T("quest.mode.campaign"),
                    optMode ? new Color(0.2f, 0.18f, 0.14f) : new Color(0.35f, 0.28f, 0.1f), true, 13))
                optMode = false;
            if (Btn(new Rect(x + w - 164f, y, 164f, 28), L.T("quest.mode.optional"),
                    optMode ? new Color(0.35f, 0.28f, 0.1f) : new Color(0.2f, 0.18f, 0.14f), true, 13))
                optMode = true;
            return optMode;
        }

        /// <summary>The optional-quest log: active quests, then open offers, with the selection's detail beside them.</summary>
        static void OptionalView(RpgData d, Rect p)
        {
            float x = p.x + 40f, y = p.y + 150f, w = p.width - 80f;
            // The log starts 76 units below the content top, under the title, rules and mode
            // buttons, matching QuestView.
            y += 76f;
            float h = p.yMax - y - 78f;
            const float listW = 300f;
            var list = new Rect(x, y, listW, h);
            var detail = new Rect(x + listW + 20f, y, w - listW - 20f, h);
            // Both panes get the same darkened-gold border and dark fill.
            foreach (var r in new[] { list, detail })
            {
                Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(Gold.r * 0.45f, Gold.g * 0.45f, Gold.b * 0.45f, 1));
                Fill(r, new Color(0.06f, 0.055f, 0.05f, 0.96f));
            }

            // Active slots, then offers, each group under its own header.
            var rows = new List<KeyValuePair<string, QuestDef>>();
            // A row with a null value is a header; a row with a null key is a quest. The header
            // embeds the active count and cap.
            rows.Add(new KeyValuePair<string, QuestDef>(L.F("quest.opt.active", d.OptActive.Count, Plugin.OptionalMaxActive.Value), null));
            foreach (var a in d.OptActive)
            {
                var def = Quests.Find(a.Id);
                // Ids that no longer resolve to a quest are skipped.
                if (def != null) rows.Add(new KeyValuePair<string, QuestDef>(null, def));
            }
            rows.Add(new KeyValuePair<string, QuestDef>(L.F("quest.opt.offers", d.OptOffers.Count), null));
            foreach (var o in d.OptOffers)
            {
                var def = Quests.Find(o.Id);
                if (def != null) rows.Add(new KeyValuePair<string, QuestDef>(null, def));
            }
            // Only the quest rows, for choosing a default selection.
            var visible = rows.Where(r => r.Value != null).Select(r => r.Value).ToList();
            if (visible.Count == 0)
            {
                Text(new Rect(list.x + 10f, list.y + 120f, list.width - 20f, 80f),
                    L.T("quest.opt.none"), 14, Muted, wrap: true);
                // With nothing listed the selection is cleared; otherwise a selection that
                // vanished falls back to the first quest.
                selectedOpt = null;
            }
            else if (selectedOpt == null || visible.All(q => q.Id != selectedOpt))
                selectedOpt = visible[0].Id;

            float rowH = 36f;
            var view = new Rect(list.x + 4f, list.y + 6f, list.width - 8f, list.height - 12f);
            // Headers take a row in the scroll height too, so the height counts every row.
            var content = new Rect(0, 0, view.width - 18f, Mathf.Max(view.height, rows.Count * rowH));
            optScroll = GUI.BeginScrollView(view, optScroll, content);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = new Rect(0, i * rowH, content.width, rowH - 3f);
                var r = rows[i];
                // Header rows draw text only and take no click.
                if (r.Value == null) { Text(new Rect(row.x + 6f, row.y, row.width - 10f, row.height), r.Key, 13, Gold, TextAnchor.MiddleLeft, true); continue; }
                var q = r.Value;
                bool sel = q.Id == selectedOpt;
                bool active = Quests.IsActiveOptional(d, q);
                // A quest is due when it is running and its objectives are met; due quests get "!
                // " and the bright colour.
                bool due = active && Quests.Complete(d, q);
                // Selected row tinted gold; the 4-unit strip on the left shows difficulty.
                Fill(row, sel ? new Color(Gold.r, Gold.g, Gold.b, 0.22f) : new Color(1, 1, 1, 0.04f));
                Fill(new Rect(row.x, row.y, 4f, row.height), Quests.DifficultyColor(q));
                var col = due ? GoldBright : Parchment;
                Text(new Rect(row.x + 12f, row.y, row.width - 70f, row.height),
                    (due ? "! " : "") + Quests.Title(q), 13, col, TextAnchor.MiddleLeft, active);
                // Days left turn red at three or fewer.
                Text(new Rect(row.xMax - 58f, row.y, 54f, row.height),
                    L.F("quest.opt.days", Quests.DaysLeft(d, q)), 11,
                    Quests.DaysLeft(d, q) <= 3 ? Red : Silver, TextAnchor.MiddleRight);
                // A transparent left-click-only button over the whole row selects the quest.
                if (LeftButton(row, GUIContent.none, GUIStyle.none)) selectedOpt = q.Id;
            }
            GUI.EndScrollView();

            var picked = selectedOpt != null ? Quests.Find(selectedOpt) : null;
            // The detail pane is the same one the campaign log uses.
            if (picked != null) QuestDetail(d, detail, picked);

            if (questMsg != null && Time.realtimeSinceStartup < questMsgUntil)
                Text(new Rect(x, p.yMax - 62f, w, 26), questMsg, 15, GoldBright, TextAnchor.MiddleLeft, true, false, true);
        }

        /// <summary>
        /// Lists every running optional quest with its objectives and days left, in a corner box
        /// that drags like the other HUD panels.
        /// </summary>
        static void OptionalTracker(RpgData d, float vw, float vh)
        {
            // Shown only when the tracker, quests and optional quests are all enabled and some
            // optional quest is running.
            if (!Plugin.QuestTracker.Value || !Plugin.QuestsEnabled.Value || !Plugin.OptionalQuests.Value
                || d.OptActive.Count == 0) return;
            var running = d.OptActive.Select(a => Quests.Find(a.Id)).Where(q => q != null).ToList();
            if (running.Count == 0) return;
            const float w = 270f;
            float bodyh = 6f;
            // Height: 6, plus 22 per quest title and 18 per objective; two quests with 2 and 3
            // objectives give 6 + 22 + 36 + 22 + 54 = 140.
            foreach (var q in running) bodyh += 22f + q.Objectives.Count * 18f;
            // Negative saved X means the default spot 24 units from the right edge.
            float x = Plugin.OptTrackerX.Value < 0f ? vw - w - 24f : Plugin.OptTrackerX.Value;
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, vw - w));
            float y = Mathf.Clamp(Plugin.OptTrackerY.Value, 0f, Mathf.Max(0f, vh - bodyh));
            var box = new Rect(x, y, w, bodyh);
            bool canMove = Cursor.visible || Cursor.lockState == CursorLockMode.None || HudDragHeld;
            var ev = Event.current;
            // Same grab-drag-release handling as the clock, with its own state and config entries.
            if (canMove && ev.type == EventType.MouseDown && ev.button == 0 && box.Contains(ev.mousePosition))
            { optTrackerDragging = true; optTrackerGrab = ev.mousePosition - new Vector2(x, y); ev.Use(); }
            else if (optTrackerDragging && ev.type == EventType.MouseDrag)
            {
                var pos = ev.mousePosition - optTrackerGrab;
                Plugin.OptTrackerX.Value = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, vw - w));
                Plugin.OptTrackerY.Value = Mathf.Clamp(pos.y, 0f, Mathf.Max(0f, vh - bodyh));
                ev.Use();
            }
            if (ev.rawType == EventType.MouseUp) optTrackerDragging = false;
            bool move = canMove && (optTrackerDragging || box.Contains(ev.mousePosition));
            Fill(new Rect(box.x - 1, box.y - 1, box.width + 2, box.height + 2), move ? GoldBright : new Color(Gold.r * 0.5f, Gold.g * 0.5f, Gold.b * 0.5f, 0.8f));
            Fill(box, new Color(0.05f, 0.045f, 0.04f, 0.7f));
            float ty = box.y + 3f;
            foreach (var def in running)
            {
                bool done = Quests.Complete(d, def);
                // Difficulty strip beside each title; "!" marks a quest ready to turn in.
                Fill(new Rect(box.x + 3f, ty + 3f, 3f, 16f), Quests.DifficultyColor(def));
                Text(new Rect(box.x + 10f, ty, box.width - 60f, 22f), Quests.Title(def) + (done ? "  !" : ""),
                    12, done ? GoldBright : Gold, TextAnchor.MiddleLeft, true);
                Text(new Rect(box.xMax - 50f, ty, 44f, 22f), L.F("quest.opt.days", Quests.DaysLeft(d, def)),
                    11, Quests.DaysLeft(d, def) <= 3 ? Red : Silver, TextAnchor.MiddleRight);
                ty += 22f;
                for (int i = 0; i < def.Objectives.Count; i++)
                {
                    // Progress against the amount needed; an objective turns green once progress
                    // reaches it.
                    int p = Quests.Progress(d, def, i), n = Quests.Need(def.Objectives[i]);
                    bool dn = p >= n;
                    Text(new Rect(box.x + 14f, ty, box.width - 68f, 18f),
                        Quests.Describe(def.Objectives[i]), 11, dn ? Green : Parchment, TextAnchor.MiddleLeft);
                    Text(new Rect(box.xMax - 54f, ty, 46f, 18f), p + "/" + n, 11, dn ? Green : Silver, TextAnchor.MiddleRight, true);
                    ty += 18f;
                }
            }
        }

        // --- Quests tab ---

        static string selectedQuest;
        /// <summary>
        /// Id of the quest selected in the optional log, or null.
        /// </summary>
        static string selectedOpt;
        /// <summary>
        /// Drag state for the optional-quest tracker.
        /// </summary>
        static bool optTrackerDragging;
        static Vector2 optTrackerGrab;
        /// <summary>
        /// Message from the last turn-in, accept or abandon, shown until questMsgUntil.
        /// </summary>
        static string questMsg;
        static float questMsgUntil;
        static Vector2 questScroll;
        static Vector2 optScroll;
        /// <summary>
        /// Toggled by QuestModeButtons; forced back to false while optional quests are disabled.
        /// </summary>
        static bool optMode; // false = the campaign log, true = the optional log

        /// <summary>
        /// Campaign quest log, or the optional log when that mode is selected.
        /// </summary>
        static void QuestView(RpgData d, Rect p, Color accent)
        {
            float x = p.x + 40f, y = p.y + 150f, w = p.width - 80f;
            Text(new Rect(x, y, w, 26), L.T("quest.title"), 20, Parchment, TextAnchor.MiddleLeft, true, false, true);
            Text(new Rect(x, y + 28f, w, 22), L.T("quest.rules"), 13, Muted, wrap: true);
            Img(new Rect(x, y + 50f, w, 14f), Tex.Divider, Gold);

            // With quests off or an empty catalogue, a single notice replaces the tab.
            if (!Plugin.QuestsEnabled.Value || Quests.Catalog.Count == 0)
            { Text(new Rect(x, y + 84f, w, 40), L.T("quest.none"), 15, Muted, wrap: true); return; }

            // In optional mode OptionalView draws the whole lower area and this view stops.
            if (QuestModeButtons(p)) { OptionalView(d, p); return; }

            // A selection that is missing or no longer resolves falls back to the first available
            // quest, or to the first quest in the catalogue if none is available.
            if (selectedQuest == null || Quests.Find(selectedQuest) == null)
                selectedQuest = (Quests.Catalog.FirstOrDefault(q => Quests.Available(d, q)) ?? Quests.Catalog[0]).Id;

            y = y + 76f;
            float h = p.yMax - y - 78f;
            const float listW = 300f;
            var list = new Rect(x, y, listW, h);
            var detail = new Rect(x + listW + 20f, y, w - listW - 20f, h);
            foreach (var r in new[] { list, detail })
            {
                Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(Gold.r * 0.45f, Gold.g * 0.45f, Gold.b * 0.45f, 1));
                Fill(r, new Color(0.06f, 0.055f, 0.05f, 0.96f));
            }

            // Count of finished quests for the "done of total" heading.
            int done = Quests.Catalog.Count(q => Quests.IsDone(d, q));
            Text(new Rect(list.x + 10f, list.y + 6f, list.width - 20f, 22),
                L.F("quest.count", done, Quests.Catalog.Count), 14, Gold, TextAnchor.MiddleLeft, true);

            float rowH = 34f;
            var view = new Rect(list.x + 4f, list.y + 34f, list.width - 8f, list.height - 40f);
            // Scroll content is one 34-unit row per catalogue quest.
            var content = new Rect(0, 0, view.width - 18f, Mathf.Max(view.height, Quests.Catalog.Count * rowH));
            questScroll = GUI.BeginScrollView(view, questScroll, content);
            for (int i = 0; i < Quests.Catalog.Count; i++)
            {
                var q = Quests.Catalog[i];
                bool isDone = Quests.IsDone(d, q);
                bool avail = Quests.Available(d, q);
                bool sel = q.Id == selectedQuest;
                var row = new Rect(0, i * rowH, content.width, rowH - 3f);
                Fill(row, sel ? new Color(Gold.r, Gold.g, Gold.b, 0.22f) : new Color(1, 1, 1, 0.04f));
                // Mark and colour: finished ✓ in green; available and complete "!" in bright gold;
                // available ▶; anything else a muted dot.
                string mark = isDone ? "✓" : avail ? (Quests.Complete(d, q) ? "!" : "▶") : "·";
                Color col = isDone ? Green : avail ? (Quests.Complete(d, q) ? GoldBright : Parchment) : Muted;
                Text(new Rect(row.x + 8f, row.y, 22f, row.height), mark, 15, col, TextAnchor.MiddleCenter, true);
                // Title is bold only for available quests.
                Text(new Rect(row.x + 34f, row.y, row.width - 40f, row.height), Quests.Title(q), 13, col, TextAnchor.MiddleLeft, avail);
                if (LeftButton(row, GUIContent.none, GUIStyle.none)) selectedQuest = q.Id;
            }
            GUI.EndScrollView();

            // The selection was just checked, so this is only null if the catalogue changed in
            // between, which QuestDetail handles.
            QuestDetail(d, detail, Quests.Find(selectedQuest));

            if (questMsg != null && Time.realtimeSinceStartup < questMsgUntil)
                Text(new Rect(x, p.yMax - 62f, w, 26), questMsg, 15, GoldBright, TextAnchor.MiddleLeft, true, false, true);
        }

        /// <summary>What the detail pane shows for whichever log — campaign or optional — has the selection.</summary>
        static void QuestDetail(RpgData d, Rect box, QuestDef q)
        {
            // Nothing is drawn without a quest.
            if (q == null) return;
            // A running optional quest counts as available even if Quests.Available says
            // otherwise.
            bool active = Quests.IsActiveOptional(d, q), isDone = Quests.IsDone(d, q);
            bool avail = Quests.Available(d, q) || active;
            float dx = box.x + 16f, dw = box.width - 32f, dy = box.y + 12f;
            // The title is muted only for a locked campaign quest that is not finished.
            Text(new Rect(dx, dy, dw, 28), Quests.Title(q), 20, avail || isDone || q.Optional ? GoldBright : Muted, TextAnchor.MiddleLeft, true, false, true);
            dy += 34f;
            // Optional quests add difficulty and days left, worded differently for a running quest
            // and an open offer.
            if (q.Optional)
            {
                Text(new Rect(dx, dy, dw, 20), Quests.DifficultyName(q) + "  •  "
                    + L.F(active ? "quest.opt.left_active" : "quest.opt.left_offer", Quests.DaysLeft(d, q)),
                    13, Quests.DifficultyColor(q), TextAnchor.MiddleLeft, true);
                dy += 26f;
            }
            string desc = Quests.Description(q);
            if (desc.Length > 0)
            {
                // Description height is measured at the pane width so following lines start below
                // it.
                float hh = TextH(desc, 13, dw, false);
                Text(new Rect(dx, dy, dw, hh), desc, 13, Parchment, wrap: true);
                dy += hh + 10f;
            }
            // Locked campaign quests name their prerequisite, or "?" when it cannot be found.
            if (!avail && !isDone && !q.Optional)
            {
                var pre = Quests.Prerequisite(q);
                Text(new Rect(dx, dy, dw, 24), L.F("quest.locked", pre != null ? Quests.Title(pre) : "?"), 14, Red, bold: true);
                dy += 30f;
            }
            if (isDone)
            {
                Text(new Rect(dx, dy, dw, 24), L.T("quest.done"), 14, Green, bold: true);
                dy += 30f;
            }
            Text(new Rect(dx, dy, dw, 20), L.T("quest.objectives"), 13, Gold, TextAnchor.MiddleLeft, true);
            dy += 24f;
            for (int i = 0; i < q.Objectives.Count; i++)
            {
                var o = q.Objectives[i];
                // Finished quests show every objective at its full amount instead of live
                // progress.
                int p = isDone ? Quests.Need(o) : Quests.Progress(d, q, i), need = Quests.Need(o);
                bool dn = p >= need;
                Text(new Rect(dx, dy, dw - 70f, 20), (dn ? "✓ " : "• ") + Quests.Describe(o), 13, dn ? Green : Parchment, TextAnchor.MiddleLeft);
                Text(new Rect(dx + dw - 70f, dy, 70f, 20), p + "/" + need, 13, dn ? Green : Silver, TextAnchor.MiddleRight, true);
                var bar = new Rect(dx, dy + 20f, dw, 4f);
                Fill(bar, new Color(0, 0, 0, 0.7f));
                // Bar fill is progress over need, clamped to 0..1: 3 of 5 fills 60%.
                Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01((float)p / need), bar.height), dn ? Green : Gold);
                dy += 32f;
            }
            dy += 4f;
            var rewards = Quests.RewardsFor(q);
            if (rewards.Count > 0)
            {
                Text(new Rect(dx, dy, dw, 20), L.T("quest.rewards"), 13, Gold, TextAnchor.MiddleLeft, true);
                dy += 22f;
                foreach (var r in rewards)
                {
                    Text(new Rect(dx, dy, dw, 20), "• " + Quests.Describe(r), 13, Parchment, TextAnchor.MiddleLeft);
                    dy += 20f;
                }
            }
            // Turn-in appears for available quests and is enabled only when every objective is
            // met.
            if (avail && Btn(new Rect(box.xMax - 196f, box.yMax - 50f, 180f, 38f), L.T("quest.turnin"),
                new Color(0.15f, 0.30f, 0.18f), Quests.Complete(d, q), 14))
            { questMsg = Quests.Turnin(d, q); questMsgUntil = Time.realtimeSinceStartup + 4f; }
            // Abandon sits left of the turn-in spot and appears only for running optional quests.
            if (q.Optional && active && RawBtn(new Rect(box.xMax - 306f, box.yMax - 50f, 100f, 38f),
                L.T("quest.abandon"), new Color(0.35f, 0.12f, 0.10f), true, 13))
            { questMsg = Quests.Abandon(d, q); questMsgUntil = Time.realtimeSinceStartup + 4f; }
            // Accept is drawn in the same rectangle as Turn in, for optional quests still on offer
            // but not running.
            if (q.Optional && !active && Quests.IsOffered(d, q) && RawBtn(new Rect(box.xMax - 196f, box.yMax - 50f, 180f, 38f),
                L.T("quest.accept"), new Color(0.15f, 0.30f, 0.18f), true, 14))
            { questMsg = Quests.Accept(d, q); questMsgUntil = Time.realtimeSinceStartup + 4f; }
        }

        /// <summary>
        /// Drag state for the campaign quest tracker.
        /// </summary>
        static bool trackerDragging;
        static Vector2 trackerGrab;

        /// <summary>
        /// The loose quest log: the next unfinished quest with each objective beside its live count,
        /// pinned to the corner and draggable by the same grip as the party HUD.
        /// </summary>
        static void QuestTracker(RpgData d, float vw, float vh)
        {
            if (!Plugin.QuestTracker.Value || !Plugin.QuestsEnabled.Value) return;
            // The tracked quest is the first available one in catalogue order.
            var q = Quests.Catalog.FirstOrDefault(def => Quests.Available(d, def));
            if (q == null) return;
            const float w = 270f;
            // Height: 26-unit title plus 18 per objective plus 6; three objectives give 86.
            float h = 26f + q.Objectives.Count * 18f + 6f;
            float x = Plugin.QuestTrackerX.Value < 0f ? vw - w - 24f : Plugin.QuestTrackerX.Value;
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, vw - w));
            float y = Mathf.Clamp(Plugin.QuestTrackerY.Value, 0f, Mathf.Max(0f, vh - h));
            var box = new Rect(x, y, w, h);

            bool canMove = Cursor.visible || Cursor.lockState == CursorLockMode.None || HudDragHeld;
            var e = Event.current;
            // Same grab-drag-release handling as the clock and party HUD.
            if (canMove && e.type == EventType.MouseDown && e.button == 0 && box.Contains(e.mousePosition))
            { trackerDragging = true; trackerGrab = e.mousePosition - new Vector2(x, y); e.Use(); }
            else if (trackerDragging && e.type == EventType.MouseDrag)
            {
                var pos = e.mousePosition - trackerGrab;
                Plugin.QuestTrackerX.Value = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, vw - w));
                Plugin.QuestTrackerY.Value = Mathf.Clamp(pos.y, 0f, Mathf.Max(0f, vh - h));
                e.Use();
            }
            if (e.rawType == EventType.MouseUp) trackerDragging = false;

            bool move = canMove && (trackerDragging || box.Contains(e.mousePosition));
            Fill(new Rect(box.x - 1, box.y - 1, box.width + 2, box.height + 2), move ? GoldBright : new Color(Gold.r * 0.5f, Gold.g * 0.5f, Gold.b * 0.5f, 0.8f));
            Fill(box, new Color(0.05f, 0.045f, 0.04f, 0.7f));
            // "!" marks the quest as ready to turn in.
            bool done = Quests.Complete(d, q);
            Text(new Rect(box.x + 8f, box.y + 2f, box.width - 16f, 22f),
                Quests.Title(q) + (done ? "  !" : ""), 13, done ? GoldBright : Gold, TextAnchor.MiddleLeft, true);
            float ty = box.y + 26f;
            for (int i = 0; i < q.Objectives.Count; i++)
            {
                int p = Quests.Progress(d, q, i), n = Quests.Need(q.Objectives[i]);
                bool dn = p >= n;
                Text(new Rect(box.x + 10f, ty, box.width - 64f, 18f), Quests.Describe(q.Objectives[i]),
                    11, dn ? Green : Parchment, TextAnchor.MiddleLeft);
                Text(new Rect(box.xMax - 54f, ty, 46f, 18f), p + "/" + n, 11, dn ? Green : Silver, TextAnchor.MiddleRight, true);
                ty += 18f;
            }
        }

        // --- Shop tab ---

        static Vector2 shopScroll;
        /// <summary>
        /// Result of the last buy or reroll, shown until shopMsgUntil.
        /// </summary>
        static string shopMsg;
        static float shopMsgUntil;

        static void ShopView(RpgData d, Rect p, Color accent)
        {
            // Runs on every pass of the shop view before stock, coins and timers are read.
            Shop.Refresh();
            float x = p.x + 40f, y = p.y + 150f, w = p.width - 80f;
            Text(new Rect(x, y, w, 26), L.T("shop.title"), 20, Parchment, TextAnchor.MiddleLeft, true, false, true);
            // The rules text lists the biome names of every tier.
            Text(new Rect(x, y + 28f, w, 40f), L.F("shop.rules", string.Join(", ", Shop.Tiers().Select(Shop.BiomeName).ToArray())),
                13, Muted, wrap: true);
            Img(new Rect(x, y + 70f, w, 14f), Tex.Divider, Gold);

            float ry = y + 96f;
            var left = Shop.UntilRestock;
            Text(new Rect(x, ry, w / 2f, 28f), L.F("shop.coins", Shop.Coins()), 15, GoldBright, TextAnchor.MiddleLeft, true);
            // Restock countdown as whole minutes and two-digit seconds: 75 seconds left shows
            // "1:15".
            Text(new Rect(x + w / 2f, ry, w / 2f - 200f, 28f), L.F("shop.restock", ((int)left.TotalMinutes) + ":" + left.Seconds.ToString("00")),
                13, Silver, TextAnchor.MiddleRight);
            // Reroll is enabled only when the coins cover its cost.
            if (RawBtn(new Rect(x + w - 190f, ry - 2f, 190f, 32f), L.F("shop.reroll", Shop.RerollCost), new Color(0.2f,0.17f,0.14f), Shop.Coins() >= Shop.RerollCost, 13))
            { shopMsg = Shop.Reroll(); shopMsgUntil = Time.realtimeSinceStartup + 4f; }

            ry += 36f;
            var box = new Rect(x, ry, w, p.yMax - ry - 90f);
            Fill(new Rect(box.x - 2f, box.y - 2f, box.width + 4f, box.height + 4f), new Color(Gold.r * 0.45f, Gold.g * 0.45f, Gold.b * 0.45f, 1));
            Fill(box, new Color(0.06f, 0.055f, 0.05f, 0.96f));

            var stock = Shop.Stock;
            if (stock.Count == 0)
                Text(new Rect(box.x + 14f, box.y + 12f, box.width - 28f, 40f), L.T("shop.empty"), 14, Muted, wrap: true);

            float rowH = 48f;
            var view = new Rect(box.x + 4f, box.y + 4f, box.width - 8f, box.height - 8f);
            var content = new Rect(0, 0, view.width - 18f, Mathf.Max(view.height, stock.Count * rowH));
            shopScroll = GUI.BeginScrollView(view, shopScroll, content);
            // Coins are read once and used for every row's price colour and buy button.
            int coins = Shop.Coins();
            // Loops over a copy, takes each offer's index in the live list for its row position,
            // and stops right after a purchase.
            foreach (var o in stock.ToList())
            {
                int i = stock.IndexOf(o);
                var row = new Rect(4f, i * rowH + 2f, content.width - 8f, rowH - 6f);
                Fill(row, new Color(1, 1, 1, 0.04f));
                // The item prefab gives the icon and name; without it the row shows the raw prefab
                // name.
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(o.Prefab) : null;
                var item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData : null;
                if (item != null && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0)
                    DrawSprite(new Rect(row.x + 6f, row.y + 3f, 36f, 36f), item.m_shared.m_icons[0]);
                string name = item != null ? Localization.instance.Localize(item.m_shared.m_name) : o.Prefab;
                Text(new Rect(row.x + 50f, row.y + 2f, row.width - 330f, 22f), name + (o.Amount > 1 ? "  x" + o.Amount : ""),
                    14, Parchment, TextAnchor.MiddleLeft, true);
                Text(new Rect(row.x + 50f, row.y + 22f, row.width - 330f, 18f), Shop.BiomeName(o.Tier), 11, Silver, TextAnchor.MiddleLeft);
                // Prices the player cannot afford are red and their buy button is disabled.
                Text(new Rect(row.xMax - 290f, row.y, 130f, row.height), L.F("shop.price", o.Price), 14,
                    coins >= o.Price ? GoldBright : Red, TextAnchor.MiddleRight, true);
                if (RawBtn(new Rect(row.xMax - 150f, row.y + 5f, 140f, 32f), L.T("shop.buy"),
                    new Color(0.15f, 0.3f, 0.18f), coins >= o.Price, 13))
                {
                    shopMsg = Shop.Buy(o);
                    shopMsgUntil = Time.realtimeSinceStartup + 4f;
                    break;
                }
            }
            GUI.EndScrollView();

            if (shopMsg != null && Time.realtimeSinceStartup < shopMsgUntil)
                Text(new Rect(x, p.yMax - 62f, w, 26), shopMsg, 15, GoldBright, TextAnchor.MiddleLeft, true, false, true);
        }

        // --- Talents: the shared passive tree, pannable ---

        static void TalentsView(RpgData d, Rect p, Color accent)
        {
            float ft = UnityEngine.Time.realtimeSinceStartup;
            // Same viewport as the skill tree: 26 units in, 144 down, leaving 254 units on the
            // right for the sidebar and 118 at the bottom for the footer.
            var view = new Rect(p.x + 26f, p.y + 144f, p.width - 280f, p.height - 262f);
            // The Center button sits in the viewport's top-right corner; clicks on it never start
            // a pan.
            var centerBtn = new Rect(view.xMax - 122f, view.y + 8f, 114f, 26f);
            var evt = UnityEngine.Event.current;
            var mp = evt.mousePosition;
            bool over = view.Contains(mp);

            // tInit is cleared by the Center button, by maximizing, and by Main whenever the
            // skills tab draws, so coming back here recentres the tree.
            if (!tInit)
            {
                // Zoom scales with the view height: a 508-unit tall view gives 0.42, held to
                // 0.2..0.9.
                tzoom = Mathf.Clamp(0.42f * view.height / 508f, 0.2f, 0.9f);
                // Tree y points up, so the origin node lands at the middle of the view.
                tpan = new Vector2(view.width / 2f, view.height / 2f); // content origin at the centre of the view
                tInit = true;
            }

            // Wheel zoom about the cursor: one notch of delta 2 takes 0.4 to 0.36, within
            // 0.15..1.3, a wider range than the initial 0.2..0.9.
            if (evt.type == EventType.ScrollWheel && over)
            {
                float nz = Mathf.Clamp(tzoom * (1f - evt.delta.y * 0.05f), 0.15f, 1.3f);
                var local = mp - new Vector2(view.x, view.y);
                // Keeps the tree point under the cursor still: with the cursor at (300, 200), tpan
                // (100, 100) and the ratio 0.9, tpan becomes (300, 200) - (180, 90) = (120, 110).
                tpan = local - (local - tpan) * (nz / tzoom);
                tzoom = nz;
                evt.Use();
            }

            Fill(view, new Color(0.02f, 0.02f, 0.025f, 0.92f));
            Frame(view, new Color(Gold.r, Gold.g, Gold.b, 0.3f), 1f);
            // Links go down first with a GL pass, under the nodes.
            float lz = tzoom;
            // Links are drawn with GL in screen pixels before the group opens, so nodes painted
            // next cover their ends.
            DrawTalentLinks(d, view);
            // Inside the group, coordinates and the mouse position are relative to the viewport's
            // corner.
            GUI.BeginGroup(view);

            // Font size scaled by zoom, never below 8.
            System.Func<float, int> sz = s => Mathf.Max(8, Mathf.RoundToInt(s * lz));
            var localMouse = UnityEngine.Event.current.mousePosition;

            // One big name beside each arm.
            foreach (var kv in Talents.ArmLabel)
            {
                // Branch titles are skipped once more than 100 units sideways or 30 vertically
                // outside the view.
                var sp = TreeToView(kv.Value);
                if (sp.x < -100f || sp.y < -30f || sp.x > view.width + 100f || sp.y > view.height + 30f) continue;
                Text(new Rect(sp.x - 120f, sp.y - 14f, 240f, 28f), L.T("group." + kv.Key).ToUpper(),
                    Mathf.Max(10, sz(17f)), Talents.GroupColor(kv.Key), TextAnchor.MiddleCenter, true, false, true);
            }

            TNode hovered = null;
            Vector2 hovPos = Vector2.zero;
            float hovR = 0f;
            int avail = Talents.Available(d);

            foreach (var n in Talents.All)
            {
                var sp = TreeToView(n.Pos);
                // Base size in tree units: origin 88, keystone 98, notable 74, minor 56.
                float gs = n.IsOrigin ? 88f : n.Tier == NodeTier.Keystone ? 98f : n.Tier == NodeTier.Notable ? 74f : 56f;
                float R = gs * lz;
                // Nodes more than a radius outside the view are culled.
                if (sp.x < -R || sp.y < -R || sp.x > view.width + R || sp.y > view.height + R) continue;
                int rank = d.TalentRank(n.Id);
                bool can = Talents.IsAvailable(n, d);
                bool full = rank >= n.MaxRank;
                Color ringc = n.IsOrigin ? Gold : Talents.GroupColor(n.Group);
                // Rim colour: gold when maxed or origin, branch colour when partly bought, silver
                // when buyable, grey when locked.
                Color rim = n.IsOrigin || full ? GoldBright : rank > 0 ? ringc : can ? Silver : Locked;
                // Hover uses a circle of radius 0.55 R: a minor node at zoom 0.42 has R 23.5 and a
                // hit radius of about 12.9 units.
                bool hov = over && (localMouse - sp).sqrMagnitude <= R * 0.55f * R * 0.55f;
                if (hov) { hovered = n; hovPos = sp; hovR = R * 0.55f; }
                // Hovered nodes draw 12% larger.
                float r = R * (hov ? 1.12f : 1f);
                // Bought nodes glow in their branch colour, keystones more strongly; buyable nodes
                // with enough points pulse silver, phase-shifted by x so neighbours do not pulse
                // together.
                if (rank > 0 || n.IsOrigin)
                    Img(new Rect(sp.x - r, sp.y - r, r * 2, r * 2), Tex.Glow,
                        new Color(ringc.r, ringc.g, ringc.b, n.Tier == NodeTier.Keystone ? 0.5f : 0.28f));
                else if (can && avail >= n.Cost)
                    Img(new Rect(sp.x - r * 0.95f, sp.y - r * 0.95f, r * 1.9f, r * 1.9f), Tex.Glow,
                        new Color(Silver.r, Silver.g, Silver.b, 0.16f + 0.14f * Mathf.Sin(ft * 3.2f + n.Pos.x * 0.01f)));
                // Below this zoom the art is just a dab of colour — skip the five draws per node.
                if (lz < 0.24f) { Img(new Rect(sp.x - r * 0.4f, sp.y - r * 0.4f, r * 0.8f, r * 0.8f), Tex.Disc, rim); continue; }
                // Dark backing disc, then the glyph tinted by state; GUI.color is put back to
                // white after the icon.
                Img(new Rect(sp.x - r * 0.4f, sp.y - r * 0.4f, r * 0.8f, r * 0.8f), Tex.Disc, new Color(0.04f, 0.04f, 0.05f, 0.95f));
                GUI.color = rank > 0 || n.IsOrigin ? Color.white : can ? new Color(1, 1, 1, 0.75f) : new Color(0.4f, 0.4f, 0.4f, 0.55f);
                GUI.DrawTexture(new Rect(sp.x - r * 0.36f, sp.y - r * 0.36f, r * 0.72f, r * 0.72f), Icons.ForGlyph(TalentGlyph(n), ringc));
                GUI.color = Color.white;
                var f = hov ? Color.white : rim;
                // Origin and minor nodes use the round frame, notables and keystones the diamond;
                // keystones add a faint outer ring.
                if (n.IsOrigin)
                    Img(new Rect(sp.x - r * 0.5f, sp.y - r * 0.5f, r, r), Tex.RoundFrame, f);
                else if (n.Tier == NodeTier.Minor)
                    Img(new Rect(sp.x - r * 0.5f, sp.y - r * 0.5f, r, r), Tex.RoundFrame, f);
                else
                {
                    float sc = n.Tier == NodeTier.Keystone ? 1.18f : 1.08f;
                    Img(new Rect(sp.x - r * sc * 0.5f, sp.y - r * sc * 0.5f, r * sc, r * sc), Tex.DiamondFrame, f);
                    if (n.Tier == NodeTier.Keystone) // extra ring around the keystone
                        Img(new Rect(sp.x - r * 0.66f, sp.y - r * 0.66f, r * 1.32f, r * 1.32f), Tex.RoundFrame, new Color(f.r, f.g, f.b, 0.55f));
                }
                // Rank badge such as "2/3", only on multi-rank nodes and only at zoom 0.3 or
                // above.
                if (n.MaxRank > 1 && lz >= 0.3f)
                {
                    var br = new Rect(sp.x + r * 0.22f, sp.y + r * 0.3f, r * 0.5f, r * 0.26f);
                    Fill(br, new Color(0.03f, 0.03f, 0.04f, 0.92f));
                    Text(br, rank + "/" + n.MaxRank, sz(11f), full ? GoldBright : Color.white, TextAnchor.MiddleCenter, true);
                }
            }
            GUI.EndGroup();

            // mp was captured before the group, so it is in panel coordinates like view and
            // centerBtn.
            var e2 = UnityEngine.Event.current;
            // Panning starts on a middle click anywhere in the view, or a left click where no node
            // is hovered.
            if (e2.type == EventType.MouseDown && over && !centerBtn.Contains(mp) && (e2.button == 2 || e2.button == 0 && hovered == null))
            {
                tDragging = true;
                tDragLast = mp;
                e2.Use();
            }
            else if (tDragging && e2.type == EventType.MouseDrag)
            {
                // Pan moves by the mouse delta since the last drag event.
                tpan += mp - tDragLast;
                tDragLast = mp;
                e2.Use();
            }
            // rawType catches a release even after the event was used or the mouse left the view,
            // so a drag never sticks.
            if (e2.rawType == EventType.MouseUp) tDragging = false;

            // Right-click on a hovered node refunds it; a null result from RefundTalent shows the
            // generic "refunded" text. The origin cannot be refunded.
            if (hovered != null && !hovered.IsOrigin && UnityEngine.Event.current.type == EventType.MouseDown && UnityEngine.Event.current.button == 1)
            {
                Toast(d.RefundTalent(hovered) ?? L.T("ui.refunded"));
                UnityEngine.Event.current.Use();
            }
            else if (hovered != null && !hovered.IsOrigin)
            {
                bool ctrl = UnityEngine.Event.current.control;
                // An invisible button over the hovered node's hit circle, rebuilt in panel
                // coordinates; ctrl turns the click into a refund.
                if (LeftButton(new Rect(view.x + hovPos.x - hovR, view.y + hovPos.y - hovR, hovR * 2f, hovR * 2f), GUIContent.none, GUIStyle.none))
                    ClickTalent(d, hovered, ctrl);
            }

            // Clearing tInit makes the next pass recentre and refit the zoom.
            if (Btn(centerBtn, L.T("ui.center"), new Color(0.2f, 0.17f, 0.14f), true, 12)) tInit = false;
            Text(new Rect(view.x + 10f, view.yMax - 22f, 460f, 18f), L.T("ui.hint_talents_view"), 11, Muted, TextAnchor.MiddleLeft, false, false, true);

            // Sidebar and footer first, tooltip last so it sits above everything.
            TalentSidebar(d, p, view);
            TalentFooter(d, p);
            if (hovered != null)
                TalentTooltip(d, hovered, new Vector2(view.x, view.y) + hovPos, p);
        }

        /// <summary>
        /// Ctrl-click refunds; a plain click buys and shows the error string when BuyTalent returns
        /// one.
        /// </summary>
        static void ClickTalent(RpgData d, TNode n, bool ctrl)
        {
            if (ctrl) { Toast(d.RefundTalent(n) ?? L.T("ui.refunded")); return; }
            var err = d.BuyTalent(n);
            if (err != null) Toast(err);
        }

        /// <summary>Liang–Barsky clip of a segment (in content space) to a viewport rect.</summary>
        static bool ClipSegment(ref Vector2 a, ref Vector2 b, Rect r)
        {
            float t0 = 0f, t1 = 1f, dx = b.x - a.x, dy = b.y - a.y;
            float[] p = { -dx, dx, -dy, dy };
            float[] q = { a.x - r.xMin, r.xMax - a.x, a.y - r.yMin, r.yMax - a.y };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to an edge is dropped if it lies outside that edge, and
                // otherwise ignored for that edge.
                if (Mathf.Approximately(p[i], 0f)) { if (q[i] < 0f) return false; continue; }
                float t = q[i] / p[i];
                // Entering edges raise t0, leaving edges lower t1; if they cross, nothing is
                // visible. From (-10, 5) to (10, 5) against a 20x10 rect at the origin, the left
                // edge gives t0 = 0.5 and the start moves to (0, 5).
                if (p[i] < 0f) { if (t > t1) return false; if (t > t0) t0 = t; }
                else { if (t < t0) return false; if (t < t1) t1 = t; }
            }
            // Both endpoints are rebuilt from the final t0 and t1 and written back through the ref
            // parameters.
            var na = new Vector2(a.x + t0 * dx, a.y + t0 * dy);
            var nb = new Vector2(a.x + t1 * dx, a.y + t1 * dy);
            a = na; b = nb;
            return true;
        }

        /// <summary>A flat quad of width w between two screen points.</summary>
        static void Quad(Vector2 a, Vector2 b, float w, Color c)
        {
            var d = b - a;
            // Segments shorter than 0.1 pixels are skipped, which also avoids normalizing a zero
            // vector.
            if (d.sqrMagnitude < 0.01f) return;
            d.Normalize();
            // Half-width perpendicular offset; the four vertices go round the quad in order for
            // GL.QUADS.
            var n = new Vector2(-d.y, d.x) * (w * 0.5f);
            GL.Color(c);
            GL.Vertex3(a.x + n.x, a.y + n.y, 0);
            GL.Vertex3(a.x - n.x, a.y - n.y, 0);
            GL.Vertex3(b.x - n.x, b.y - n.y, 0);
            GL.Vertex3(b.x + n.x, b.y + n.y, 0);
        }

        /// <summary>
        /// The web: drawn under the nodes, flat and proportioned to what it joins. Broken runs dim and
        /// thin; a path with both ends bought takes the colour of its branch, with a soft bed underneath.
        /// </summary>
        static void DrawTalentLinks(RpgData d, Rect vp)
        {
            // GL draws at once rather than queuing like IMGUI, so this runs only during Repaint;
            // other events would draw nothing useful.
            if (UnityEngine.Event.current.type != EventType.Repaint) return;
            if (glMat == null)
            {
                // Falls back to Unity's built-in coloured shader; with neither found, links are
                // not drawn.
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
                if (sh == null) return;
                // HideAndDontSave keeps the material out of the scene and stops it being unloaded
                // with scenes.
                glMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }
            float ui = uiScale;
            float z = tzoom;
            // The viewport in screen pixels, used both for clipping and for the origin.
            var full = new Rect(vp.x * ui, vp.y * ui, vp.width * ui, vp.height * ui);
            // Tree origin in screen pixels: viewport corner plus pan, both scaled by the UI scale.
            var origin = new Vector2(full.x + tpan.x * ui, full.y + tpan.y * ui);
            var broken = new List<Vector2[]>();
            var sparse = new List<Vector2[]>();
            var bought = new List<KeyValuePair<Vector2[], Color>>();
            var dim = new Color(0.17f, 0.16f, 0.15f, 1f);
            foreach (var e in Talents.Edges)
            {
                // GL ignores GUI.matrix, so positions are rebuilt in screen pixels by multiplying
                // by the UI scale; tree y points up, hence the minus, matching TreeToView.
                var a = new Vector2(origin.x + e.Key.Pos.x * z * ui, origin.y - e.Key.Pos.y * z * ui);
                var b = new Vector2(origin.x + e.Value.Pos.x * z * ui, origin.y - e.Value.Pos.y * z * ui);
                // Links entirely outside the viewport are skipped; the rest are cut to its edges.
                if (!ClipSegment(ref a, ref b, full)) continue;
                // The origin counts as bought at each end.
                bool ka = e.Key.IsOrigin || d.TalentRank(e.Key.Id) > 0;
                bool kb = e.Value.IsOrigin || d.TalentRank(e.Value.Id) > 0;
                var pts = new[] { a, b };
                if (ka && kb)
                {
                    // A fully bought link takes the branch of its first node unless that node is
                    // the origin or a Crossroads node; Origin and Crossroads links are gold.
                    string grp = !e.Key.IsOrigin && e.Key.Group != "Crossroads" ? e.Key.Group : e.Value.Group;
                    bought.Add(new KeyValuePair<Vector2[], Color>(pts, grp == "Origin" || grp == "Crossroads" ? Gold : Talents.GroupColor(grp)));
                }
                else if (ka || kb) sparse.Add(pts);
                else broken.Add(pts);
            }
            GL.PushMatrix();
            // A pixel projection with y growing downward, matching the converted points.
            GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f); // y down, pixels
            glMat.SetPass(0);
            GL.Begin(GL.QUADS);
            // Widths grow with zoom and UI scale but keep a floor: at zoom 0.42 and scale 1,
            // locked links are 1.2 pixels (floor), half-bought 1.6 (floor) and bought 2.1.
            float dw = Mathf.Max(1.2f, 2.5f * z * ui);
            float sw = Mathf.Max(1.6f, 3.2f * z * ui);
            float bw = Mathf.Max(2f, 5f * z * ui);
            // Drawn locked first, then half-bought, then a wide translucent bed under bought
            // links, then the bought links, so later kinds cover earlier ones.
            foreach (var l in broken) Quad(l[0], l[1], dw, dim);
            foreach (var l in sparse) Quad(l[0], l[1], sw, new Color(Silver.r, Silver.g, Silver.b, 0.6f));
            foreach (var l in bought) Quad(l.Key[0], l.Key[1], bw * 2.4f, new Color(l.Value.r, l.Value.g, l.Value.b, 0.18f)); // bed
            foreach (var l in bought) Quad(l.Key[0], l.Key[1], bw, l.Value);
            GL.End();
            GL.PopMatrix();
        }

        /// <summary>Right rail: where your points are going, per branch.</summary>
        static void TalentSidebar(RpgData d, Rect p, Rect vp)
        {
            // Same place and size as the skills-tab sidebar.
            var r = new Rect(p.xMax - 240f, p.y + 144f, 214f, p.height - 262f);
            Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(Gold.r * 0.45f, Gold.g * 0.45f, Gold.b * 0.45f, 1));
            Fill(r, new Color(0.06f, 0.055f, 0.05f, 0.96f));
            float y0 = r.y;
            Text(new Rect(r.x, y0 + 8f, r.width, 20), L.T("ui.t_points"), 13, Gold, TextAnchor.MiddleCenter, true);
            Img(new Rect(r.x + 14f, y0 + 28f, r.width - 28f, 12f), Tex.Divider, Gold);
            int total = Talents.Total(d), spent = Talents.Spent(d);
            // Points from levels shown as level times points per level; bosses likewise times
            // points per boss.
            SidebarRow(r, y0 + 46f, L.F("ui.t_level", d.Level, Plugin.TalentPointsPerLevel.Value), (d.Level * Plugin.TalentPointsPerLevel.Value).ToString(), Parchment);
            SidebarRow(r, y0 + 66f, L.F("ui.t_bosses", Talents.Bosses(), Plugin.TalentPointsPerBoss.Value), (Talents.Bosses() * Plugin.TalentPointsPerBoss.Value).ToString(), Parchment);
            SidebarRow(r, y0 + 86f, L.T("ui.t_spent"), spent + " / " + total, Muted);
            // Transcend count and banked talent points appear only after at least one transcend.
            if (d.Trans > 0)
                Text(new Rect(r.x + 12f, y0 + 96f, r.width - 24f, 18f), L.F("ui.t_trans", d.Trans, d.TalentBank), 11, GoldBright, TextAnchor.MiddleLeft);
            Text(new Rect(r.x, y0 + 116f, r.width, 20), L.T("ui.t_branches"), 13, Gold, TextAnchor.MiddleCenter, true);
            Img(new Rect(r.x + 14f, y0 + 136f, r.width - 28f, 12f), Tex.Divider, Gold);
            float gy = y0 + 154f;
            foreach (var g in Talents.Groups)
            {
                var row = new Rect(r.x + 8f, gy, r.width - 16f, 22f);
                // Branch rows highlight under the mouse and can be clicked.
                if (row.Contains(UnityEngine.Event.current.mousePosition)) Fill(row, new Color(1, 1, 1, 0.07f));
                Fill(new Rect(row.x + 4f, row.y + 6f, 10f, 10f), Talents.GroupColor(g));
                Text(new Rect(row.x + 20f, row.y, 120f, 22), L.T("group." + g), 12, Parchment, TextAnchor.MiddleLeft);
                int s = Talents.SpentInGroup(d, g);
                Text(new Rect(row.xMax - 54f, row.y, 50f, 22), s > 0 ? L.F("ui.pts", s) : "—", 12, s > 0 ? GoldBright : Muted, TextAnchor.MiddleRight, true);
                // Click to jump the camera to that branch.
                if (LeftButton(row, GUIContent.none, GUIStyle.none))
                { CenterOn(Talents.ArmKeystone[g] * 0.62f, 0.55f, vp); tInit = true; }
                gy += 24f;
            }
            Text(new Rect(r.x + 10f, gy + 6f, r.width - 20f, 40), L.T("ui.t_branch_hint"), 11, Muted, wrap: true);
        }

        /// <summary>
        /// Label and value share one rectangle, aligned left and right.
        /// </summary>
        static void SidebarRow(Rect r, float y, string label, string value, Color vc)
        {
            Text(new Rect(r.x + 12f, y, r.width - 24f, 18f), label, 12, Muted, TextAnchor.MiddleLeft);
            Text(new Rect(r.x + 12f, y, r.width - 24f, 18f), value, 12, vc, TextAnchor.MiddleRight, true);
        }

        /// <summary>Turn a tree-space position into a point inside the tab (before the group transform).</summary>
        static Vector2 TreeToView(Vector2 treePos) => new Vector2(tpan.x + treePos.x * tzoom, tpan.y - treePos.y * tzoom);

        /// <summary>
        /// Puts treePos at the viewport centre: view 800x500, treePos (200, 100), zoom 0.55 gives
        /// tpan (290, 305), and TreeToView then returns (400, 250).
        /// </summary>
        static void CenterOn(Vector2 treePos, float zoom, Rect vp)
        { tzoom = zoom; tpan = new Vector2(vp.width / 2f - treePos.x * zoom, vp.height / 2f + treePos.y * zoom); }

        static void TalentFooter(RpgData d, Rect p)
        {
            Img(new Rect(p.x + 26f, p.yMax - 112f, p.width - 52f, 16f), Tex.Divider, Gold);
            int avail = Talents.Available(d);
            // Free talent points, bright when above zero.
            Text(new Rect(p.x + 34f, p.yMax - 82f, 420f, 24f), L.F("ui.free_points", avail), 18, avail > 0 ? GoldBright : Muted, TextAnchor.MiddleLeft, true);
            Text(new Rect(p.x + 34f, p.yMax - 56f, 420f, 20f), L.T("ui.t_rule"), 12, Muted, TextAnchor.MiddleLeft);
            if (toast != null && Time.realtimeSinceStartup < toastUntil)
                Text(new Rect(p.x + 460f, p.yMax - 86f, 340f, 22), toast, 15, GoldBright, TextAnchor.MiddleLeft, true, false, true);
            // Opens the confirm modal for a talent reset.
            if (Btn(new Rect(p.xMax - 300f, p.yMax - 62f, 270f, 40f), L.T("ui.reset_talents"), new Color(0.2f, 0.17f, 0.14f), true, 14))
                modal = 1;
            // Clearing the cached names makes BuildsModal reload them from the saved builds when
            // it opens.
            if (Btn(new Rect(p.xMax - 470f, p.yMax - 62f, 150f, 40f), L.T("ui.builds"), new Color(0.30f, 0.24f, 0.10f), true, 14))
            { for (int i = 0; i < buildNames.Length; i++) buildNames[i] = null; modal = 4; }
        }

        static void TalentTooltip(RpgData d, TNode n, Vector2 nodePos, Rect panel)
        {
            var col = n.IsOrigin ? Gold : Talents.GroupColor(n.Group);
            int rank = d.TalentRank(n.Id);
            bool full = rank >= n.MaxRank;
            var lines = new List<TipLine>();
            // Each line keeps its own size, colour and weight so TipBox can measure and draw it.
            Action<string, int, Color, bool> add = (t, s, c, b) => lines.Add(new TipLine { T = t, Size = s, C = c, Bold = b });

            add(n.Name, 19, Parchment, true);
            // The origin gets a short tooltip and returns early.
            if (n.IsOrigin)
            {
                add(L.T("ui.origin_title"), 12, Gold, true);
                add(L.T("ui.origin_desc"), 13, Parchment, false);
                TipBox(lines, nodePos, col, panel);
                return;
            }
            string tier = n.Tier == NodeTier.Keystone ? L.T("ui.tier.keystone") : n.Tier == NodeTier.Notable ? L.T("ui.tier.notable") : L.T("ui.tier.minor");
            // Tier, branch and, for multi-rank nodes, the current rank.
            add(tier + "  •  " + L.T("group." + n.Group) + (n.MaxRank > 1 ? "  •  " + L.F("ui.rank_of", rank, n.MaxRank) : ""), 12, col, true);
            foreach (var ea in n.Effects)
            {
                // Effects scale linearly with rank: the "now" line is amount x rank and the "next"
                // line amount x (rank + 1).
                float amount = n.Amount(ea);
                if (rank > 0)
                    add(L.T("ui.now") + Stats.Describe(ea.Effect, amount * rank), 13, Green, false);
                if (!full)
                    add((rank > 0 ? L.T("ui.next_rank") : L.T("ui.gives")) + Stats.Describe(ea.Effect, amount * (rank + 1)), 13, rank > 0 ? Silver : Parchment, false);
            }
            // A node's perk line is marked "per rank" when the node has several ranks.
            if (n.Perk != 0)
                add("★ " + Talents.PerkText(n.Perk) + (n.MaxRank > 1 ? L.T("ui.per_rank_paren") : ""), 13, GoldBright, false);
            bool can = Talents.IsAvailable(n, d);
            int avail = Talents.Available(d);
            // Status line, first match wins: maxed, then locked (unbought and unreachable), then
            // too few points, then the click-to-buy cost.
            if (full) add(L.T("ui.rank_max"), 13, GoldBright, true);
            else if (rank == 0 && !can) add(L.T("ui.locked_neighbor"), 13, Red, true);
            else if (avail < n.Cost) add(L.F("ui.missing_points", n.Cost - avail, n.Cost), 13, Red, true);
            else add(L.F("ui.click_buy", n.Cost), 13, Green, true);
            if (rank > 0) add(L.T("ui.ctrl_refund"), 11, Muted, false);
            TipBox(lines, nodePos, col, panel);
        }

        // --- Party tab: the leader forms it, everyone else joins it ---

        static void PartyView(RpgData d, Rect p, Color accent)
        {
            // The rules text embeds range, XP share as a percentage (0.25 shows 25) and the
            // maximum party size.
            float x = p.x + 40f, y = p.y + 150f;
            Text(new Rect(x, y, p.width - 80, 26), L.T("party.title"), 20, Parchment, TextAnchor.MiddleLeft, true, false, true);
            Text(new Rect(x, y + 28f, p.width - 80, 36f),
                L.F("party.rules", Mathf.RoundToInt(Plugin.PartyRange.Value), Mathf.RoundToInt(Plugin.PartyXpShare.Value * 100f), Plugin.PartyMaxSize.Value),
                13, Muted, wrap: true);
            Img(new Rect(x, y + 66f, p.width - 80, 14), Tex.Divider, Gold);

            // Without party support the tab shows a notice only.
            if (!Party.Available)
            {
                Text(new Rect(x, y + 100f, p.width - 80, 40), L.T("party.unavailable"), 15, Muted, wrap: true);
                return;
            }

            float ry = y + 92f;

            // An invitation alerts above everything else, so you never miss one.
            var invite = Party.Pending;
            // A pending invite takes a row at the top with accept and decline, pushing everything
            // else down 58 units.
            if (invite != null)
            {
                var box = new Rect(x, ry, p.width - 80, RowH);
                Fill(new Rect(box.x - 2, box.y - 2, box.width + 4, box.height + 4), GoldBright);
                Fill(box, new Color(0.1f, 0.085f, 0.05f));
                Text(new Rect(box.x + 14, box.y, box.width - 330, box.height), L.F("party.invite_from", invite.Name), 15, GoldBright, TextAnchor.MiddleLeft, true);
                // Accepting also clears the old message line.
                if (Btn(new Rect(box.xMax - 300f, box.y + 6f, 140f, 32f), L.T("party.accept"), new Color(0.15f, 0.30f, 0.18f), true, 14))
                { Party.AcceptInvite(); partyMsg = null; }
                else if (Btn(new Rect(box.xMax - 150f, box.y + 6f, 140f, 32f), L.T("party.decline"), new Color(0.4f, 0.14f, 0.12f), true, 14))
                    Party.Decline();
                ry += 58f;
            }

            float gap = 20f;
            // Two equal columns with a 20-unit gap: members on the left, online players on the
            // right.
            float w = (p.width - 100f) / 2f;
            var listBox = new Rect(x, ry, w, p.yMax - ry - 80);
            var onlineBox = new Rect(x + w + gap, ry, w, listBox.height);
            foreach (var b in new[] { listBox, onlineBox })
            {
                Fill(new Rect(b.x - 2, b.y - 2, b.width + 4, b.height + 4), new Color(Gold.r * 0.45f, Gold.g * 0.45f, Gold.b * 0.45f, 1));
                Fill(b, new Color(0.06f, 0.055f, 0.05f, 0.96f));
            }

            Text(new Rect(listBox.x, listBox.y + 8, listBox.width, 22),
                L.F("party.members", Party.InParty ? Party.Members.Count : 1, Plugin.PartyMaxSize.Value), 14, Gold, TextAnchor.MiddleCenter, true);
            float my = listBox.y + 38f;
            string myName = Player.m_localPlayer.GetPlayerName();
            var listed = new List<PartyMember>();
            // Outside a party the list holds just you, built from your own id and name.
            if (Party.InParty) listed.AddRange(Party.Members);
            else listed.Add(new PartyMember { Uid = Party.Me, Name = myName });

            foreach (var m in listed)
            {
                var row = new Rect(listBox.x + 10f, my, listBox.width - 20f, 32f);
                Fill(row, new Color(1, 1, 1, 0.04f));
                bool isLead = Party.InParty && m.Uid == Party.Leader;
                Text(new Rect(row.x + 10f, row.y, row.width - 130f, row.height),
                    (isLead ? "★ " : "") + (m.Uid == Party.Me ? myName : m.Name), 14,
                    isLead ? GoldBright : Parchment, TextAnchor.MiddleLeft, true);
                // Kick buttons appear only for the leader, on rows other than the leader's own.
                if (Party.InParty && Party.Leader == Party.Me && m.Uid != Party.Me &&
                    Btn(new Rect(row.xMax - 100f, row.y + 2f, 96f, 28f), L.T("party.kick"), new Color(0.4f, 0.14f, 0.12f), true, 12))
                {
                    Party.Kick(m.Uid);
                    partyMsg = L.F("party.kicked", m.Name);
                    partyMsgUntil = Time.realtimeSinceStartup + 3f;
                }
                my += 36f;
            }
            if (Party.InParty && Btn(new Rect(listBox.x + 10f, listBox.yMax - 46f, listBox.width - 20, 36),
                L.T("party.leave"), new Color(0.4f, 0.14f, 0.12f), true, 14))
                Party.Leave();

            Text(new Rect(onlineBox.x, onlineBox.y + 8, onlineBox.width, 22), L.T("party.online"), 14, Gold, TextAnchor.MiddleCenter, true);
            my = onlineBox.y + 38f;
            var online = Party.Online();
            if (online.Count == 0)
                Text(new Rect(onlineBox.x + 14, my, onlineBox.width - 28, 40), L.T("party.nobody"), 13, Muted, wrap: true);
            foreach (var pm in online)
            {
                // Online rows stop once the next would pass 40 units above the box bottom; the
                // list does not scroll.
                if (my > onlineBox.yMax - 40) break;
                var row = new Rect(onlineBox.x + 10f, my, onlineBox.width - 20f, 32f);
                Fill(row, new Color(1, 1, 1, 0.04f));
                bool inside = Party.IsMember(pm.Uid);
                Text(new Rect(row.x + 10f, row.y, row.width - 130f, row.height), pm.Name + (inside ? "  ✓" : ""),
                    14, inside ? GoldBright : Parchment, TextAnchor.MiddleLeft, true);
                // Players already in the party are ticked and get no invite button.
                if (!inside && Btn(new Rect(row.xMax - 116f, row.y + 2f, 112f, 28f), L.T("party.invite"), new Color(0.15f, 0.30f, 0.18f), true, 12))
                {
                    partyMsg = Party.SendInvite(pm);
                    partyMsgUntil = Time.realtimeSinceStartup + 3f;
                }
                my += 36f;
            }

            if (partyMsg != null && Time.realtimeSinceStartup < partyMsgUntil)
                Text(new Rect(x, p.yMax - 66f, p.width - 80, 26), partyMsg, 15, GoldBright, TextAnchor.MiddleLeft, true, false, true);
        }

        /// <summary>
        /// Feedback from kicks and invites, shown until partyMsgUntil (three seconds).
        /// </summary>
        static string partyMsg;
        static float partyMsgUntil;

        // --- Mail tab: messages and items to party members ---

        static long mailTo = -1;
        /// <summary>
        /// Composed text; capped at 160 characters by the text area and cleared after sending.
        /// </summary>
        static string mailText = "";
        /// <summary>
        /// Inventory items marked for attaching, held by reference; entries no longer in the
        /// inventory are pruned each pass.
        /// </summary>
        static readonly HashSet<ItemDrop.ItemData> attached = new HashSet<ItemDrop.ItemData>();
        static string mailMsg;
        static float mailMsgUntil;
        /// <summary>
        /// Realtime of the last automatic refresh; MailView refreshes again after eight seconds.
        /// </summary>
        static float mailFetchedAt;
        static Vector2 inboxScroll;
        static Vector2 attachScroll;
        /// <summary>
        /// Id of the message open in the detail pane; it matches nothing until a row is clicked.
        /// </summary>
        static long selectedMail;

        /// <summary>Success/failure feedback shown at the foot of the tab.</summary>
        public static void MailToast(string t)
        {
            // Sets the message and shows it for four seconds at the foot of the mail tab.
            mailMsg = t;
            mailMsgUntil = Time.realtimeSinceStartup + 4f;
        }

        /// <summary>One line per attachment — icons don't survive into a string, names do.</summary>
        static string ItemLine(Mail.Item i) => i.Name + (i.Stack > 1 ? "  x" + i.Stack : "");

        static void MailView(RpgData d, Rect p, Color accent)
        {
            float x = p.x + 40f, y = p.y + 150f, w = p.width - 80f;
            Text(new Rect(x, y, w, 26), L.T("mail.title"), 20, Parchment, TextAnchor.MiddleLeft, true, false, true);
            Text(new Rect(x, y + 28f, w, 22f), L.T("mail.rules"), 13, Muted, wrap: true);
            Img(new Rect(x, y + 50f, w, 14f), Tex.Divider, Gold);

            if (!Mail.Available)
            { Text(new Rect(x, y + 84f, w, 40), L.T("mail.unavailable"), 15, Muted, wrap: true); return; }

            // While the mail tab is showing, the inbox is refreshed at most every eight seconds.
            if (Time.realtimeSinceStartup - mailFetchedAt > 8f)
            { mailFetchedAt = Time.realtimeSinceStartup; Mail.Refresh(); }
            // A waiting line shows until Mail reports it has synced.
            if (!Mail.Synced)
                Text(new Rect(x, y + 70f, w, 20), L.T("mail.waiting"), 12, Muted);

            float top = y + 92f;
            float body = p.yMax - top - 78f;
            // Inbox and compose panes split the width evenly around a 20-unit gap.
            float half = (w - 20f) / 2f;
            var inbox = new Rect(x, top, half, body);
            var compose = new Rect(x + half + 20f, top, half, body);
            foreach (var b in new[] { inbox, compose })
            {
                Fill(new Rect(b.x - 2, b.y - 2, b.width + 4, b.height + 4), new Color(Gold.r * 0.45f, Gold.g * 0.45f, Gold.b * 0.45f, 1));
                Fill(b, new Color(0.06f, 0.055f, 0.05f, 0.96f));
            }

            MailInbox(inbox);
            MailCompose(compose);

            if (mailMsg != null && Time.realtimeSinceStartup < mailMsgUntil)
                Text(new Rect(x, p.yMax - 62f, w, 26), mailMsg, 15, GoldBright, TextAnchor.MiddleLeft, true, false, true);
        }

        static void MailInbox(Rect box)
        {
            var inbox = Mail.Inbox;
            Text(new Rect(box.x + 10f, box.y + 6f, box.width - 250f, 24), L.F("mail.inbox", inbox.Count),
                14, Gold, TextAnchor.MiddleLeft, true);
            // Manual refresh, independent of the eight-second timer.
            if (Btn(new Rect(box.xMax - 104f, box.y + 6f, 96f, 24f), L.T("mail.refresh"), new Color(0.2f, 0.17f, 0.14f), true, 12))
                Mail.Refresh();
            // Claim-all is enabled only if some message carries items; it claims from a copy so
            // the inbox can change while it runs.
            if (RawBtn(new Rect(box.xMax - 230f, box.y + 6f, 120f, 24f), L.T("mail.claim_all"), new Color(0.15f, 0.30f, 0.18f),
                inbox.Any(x => x.Items.Count > 0), 12))
                foreach (var m in inbox.Where(x => x.Items.Count > 0).ToList()) Mail.Claim(m);

            // The message list takes 42% of the pane below its header; the detail view takes the
            // rest.
            float listH = (box.height - 40f) * 0.42f;
            var view = new Rect(box.x + 6f, box.y + 36f, box.width - 12f, listH);
            float rowH = 46f;
            var content = new Rect(0, 0, view.width - 18f, Mathf.Max(view.height, inbox.Count * rowH));
            inboxScroll = GUI.BeginScrollView(view, inboxScroll, content);
            for (int i = 0; i < inbox.Count; i++)
            {
                var m = inbox[i];
                var row = new Rect(0, i * rowH, content.width, rowH - 4f);
                bool sel = m.Id == selectedMail;
                Fill(row, sel ? new Color(Gold.r, Gold.g, Gold.b, 0.22f) : new Color(1, 1, 1, 0.05f));
                // Previews flatten newlines to spaces; an empty body shows a dash.
                string preview = m.Text.Length > 0 ? m.Text.Replace('\n', ' ') : "—";
                Text(new Rect(row.x + 8f, row.y + 2f, row.width - 16f, 20f),
                    L.F("mail.from", m.FromName) + (m.Items.Count > 0 ? "  •  " + L.F("mail.items", m.Items.Count) : ""),
                    13, sel ? GoldBright : Parchment, TextAnchor.MiddleLeft, true);
                Text(new Rect(row.x + 8f, row.y + 22f, row.width - 16f, 18f), preview, 11, Muted, TextAnchor.MiddleLeft);
                // Clicking a row opens it in the detail view.
                if (LeftButton(row, GUIContent.none, GUIStyle.none)) selectedMail = m.Id;
            }
            GUI.EndScrollView();

            // With no match the detail shows "empty" or "select a message" and stops.
            var chosen = inbox.FirstOrDefault(m => m.Id == selectedMail);
            var detail = new Rect(box.x + 8f, view.yMax + 8f, box.width - 16f, box.yMax - view.yMax - 16f);
            Fill(detail, new Color(0f, 0f, 0f, 0.25f));
            if (chosen == null)
            {
                Text(new Rect(detail.x + 10f, detail.y + 8f, detail.width - 20f, 40),
                    inbox.Count == 0 ? L.T("mail.empty") : L.T("mail.select"), 13, Muted, wrap: true);
                return;
            }
            float dy = detail.y + 6f;
            Text(new Rect(detail.x + 10f, dy, detail.width - 20f, 20), L.F("mail.from", chosen.FromName),
                14, GoldBright, TextAnchor.MiddleLeft, true);
            dy += 22f;
            if (chosen.Text.Length > 0)
            {
                // The body is shown at most 54 units tall; longer text is clipped.
                float th = Mathf.Min(54f, TextH(chosen.Text, 13, detail.width - 20f, false));
                Text(new Rect(detail.x + 10f, dy, detail.width - 20f, th), chosen.Text, 13, Parchment, wrap: true);
                dy += th + 4f;
            }
            foreach (var it in chosen.Items)
            {
                // Item lines stop 40 units above the detail bottom to leave room for the button.
                if (dy > detail.yMax - 40f) break;
                Text(new Rect(detail.x + 10f, dy, detail.width - 20f, 18f), "• " + ItemLine(it), 12, Silver, TextAnchor.MiddleLeft);
                dy += 18f;
            }
            // The button claims when the message has items and dismisses when it has none; both go
            // through Mail.Claim.
            if (Btn(new Rect(detail.xMax - 170f, detail.yMax - 38f, 160f, 30f),
                chosen.Items.Count > 0 ? L.T("mail.claim") : L.T("mail.dismiss"), new Color(0.15f, 0.30f, 0.18f), true, 13))
                Mail.Claim(chosen);
        }

        static void MailCompose(Rect box)
        {
            Text(new Rect(box.x + 10f, box.y + 6f, box.width - 20f, 24), L.T("mail.compose"), 14, Gold, TextAnchor.MiddleLeft, true);
            // Recipients are the other party members; outside a party there are none and the pane
            // shows a hint.
            var members = Party.InParty ? Party.Members.Where(m => m.Uid != Party.Me).ToList() : new List<PartyMember>();
            if (members.Count == 0)
            {
                Text(new Rect(box.x + 12f, box.y + 40f, box.width - 24f, 60), L.T("mail.need_party"), 13, Muted, wrap: true);
                return;
            }
            // If the chosen recipient is not among them, the first member becomes the recipient.
            if (!members.Any(m => m.Uid == mailTo)) mailTo = members[0].Uid;

            // Recipient picker: one button per member.
            float each = Mathf.Min(120f, (box.width - 20f - (members.Count - 1) * 4) / members.Count);
            for (int i = 0; i < members.Count; i++)
            {
                var m = members[i];
                bool sel = m.Uid == mailTo;
                if (Btn(new Rect(box.x + 10f + i * (each + 4f), box.y + 34f, each, 28f), m.Name,
                    sel ? new Color(0.45f, 0.33f, 0.08f) : new Color(0.2f, 0.17f, 0.14f), true, 12))
                    mailTo = m.Uid;
            }

            // Wrapping multi-line text box.
            if (mailField == null)
            {
                // Built once, inside OnGUI, because GUI.skin can only be read during GUI calls.
                mailField = new GUIStyle(GUI.skin.textArea) { fontSize = 13, wordWrap = true };
                mailField.normal.textColor = mailField.focused.textColor = mailField.hover.textColor = Parchment;
                mailField.normal.background = mailField.focused.background = mailField.hover.background = Texture2D.whiteTexture;
                mailField.padding = new RectOffset(8, 8, 6, 6);
            }
            var textRect = new Rect(box.x + 10f, box.y + 70f, box.width - 20f, 58f);
            Fill(new Rect(textRect.x - 1, textRect.y - 1, textRect.width + 2, textRect.height + 2), new Color(Gold.r * 0.5f, Gold.g * 0.5f, Gold.b * 0.5f, 1));
            Fill(textRect, new Color(0.04f, 0.04f, 0.05f));
            // Naming the control lets the focus check below see whether this field is being typed
            // into.
            GUI.SetNextControlName("vr_mailtext");
            mailText = GUI.TextArea(textRect, mailText, 160, mailField);
            // Set on every pass of this pane; DrawPanel clears it first.
            typingMail = GUI.GetNameOfFocusedControl() == "vr_mailtext";

            Text(new Rect(box.x + 10f, textRect.yMax + 6f, box.width - 20f, 20),
                L.F("mail.attach", attached.Count, Plugin.MailMaxItems.Value), 13, Gold, TextAnchor.MiddleLeft, true);
            // Only unequipped items with a drop prefab can be attached.
            var inv = Player.m_localPlayer.GetInventory().GetAllItems()
                .Where(i => !i.m_equipped && i.m_dropPrefab != null).ToList();
            attached.RemoveWhere(a => !inv.Contains(a)); // drop attachments you've since consumed
            var listView = new Rect(box.x + 6f, textRect.yMax + 30f, box.width - 12f, box.yMax - textRect.yMax - 30f - 48f);
            float rowH = 26f;
            var content = new Rect(0, 0, listView.width - 18f, Mathf.Max(listView.height, inv.Count * rowH));
            attachScroll = GUI.BeginScrollView(listView, attachScroll, content);
            for (int i = 0; i < inv.Count; i++)
            {
                var item = inv[i];
                var row = new Rect(0, i * rowH, content.width, rowH - 2f);
                bool on = attached.Contains(item);
                Fill(row, on ? new Color(Gold.r, Gold.g, Gold.b, 0.25f) : new Color(1, 1, 1, 0.04f));
                string name = Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? "  x" + item.m_stack : "");
                Text(new Rect(row.x + 8f, row.y, row.width - 40f, row.height), name, 12, on ? GoldBright : Parchment, TextAnchor.MiddleLeft);
                if (on) Text(new Rect(row.xMax - 28f, row.y, 22f, row.height), "✓", 14, GoldBright, TextAnchor.MiddleCenter, true);
                if (LeftButton(row, GUIContent.none, GUIStyle.none))
                {
                    // Clicking toggles an item; past the configured maximum a message is shown
                    // instead.
                    if (on) attached.Remove(item);
                    else if (attached.Count < Plugin.MailMaxItems.Value) attached.Add(item);
                    else MailToast(L.F("mail.err.items_max", Plugin.MailMaxItems.Value));
                }
            }
            GUI.EndScrollView();

            // Sending needs non-blank text or at least one attachment.
            bool can = mailText.Trim().Length > 0 || attached.Count > 0;
            if (Btn(new Rect(box.xMax - 170f, box.yMax - 40f, 160f, 32f), L.T("mail.send"), new Color(0.15f, 0.30f, 0.18f), can, 14))
            {
                // mailTo was just checked against members, so First finds it.
                var to = members.First(m => m.Uid == mailTo);
                // Attachments are copied and cleared before sending, and the text is reset after.
                var items = attached.ToList();
                attached.Clear();
                Mail.Send(to, mailText.Trim(), items);
                mailText = "";
            }
        }

        static bool typingMail;
        static GUIStyle mailField;

        // --- Talent builds ---

        static GUIStyle nameField;
        /// <summary>
        /// True while a build-name field has focus; Typing reports it to callers outside this
        /// class.
        /// </summary>
        static bool typingBuilds;
        /// <summary>
        /// Working names for each build slot; a null entry is reloaded from the saved build or the
        /// default name on the next pass.
        /// </summary>
        static readonly string[] buildNames = new string[RpgData.BuildSlots];

        static void BuildsModal(RpgData d, float vw, float vh)
        {
            Fill(new Rect(0, 0, vw, vh), new Color(0, 0, 0, 0.6f));
            const float rowH = 52f, w = 780f;
            // Height: 118 for the title area plus 52 per slot plus 56 for the close row.
            float h = 118f + RpgData.BuildSlots * rowH + 56f;
            var box = new Rect(vw / 2f - w / 2f, Mathf.Max(8f, vh / 2f - h / 2f), w, h);
            Fill(new Rect(box.x - 3, box.y - 3, box.width + 6, box.height + 6), Gold);
            Fill(box, new Color(0.07f, 0.06f, 0.05f));
            Text(new Rect(box.x + 20f, box.y + 12f, box.width - 40f, 30f), L.T("ui.builds"), 22, Parchment, TextAnchor.MiddleCenter, true, false, true);
            Text(new Rect(box.x + 30f, box.y + 46f, box.width - 60f, 40f), L.T("ui.builds_hint"), 13, Muted, TextAnchor.MiddleCenter, false, true);
            Img(new Rect(box.x + 26f, box.y + 88f, box.width - 52f, 14f), Tex.Divider, Gold);

            if (nameField == null)
            {
                nameField = new GUIStyle(GUI.skin.textField) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
                nameField.normal.textColor = nameField.focused.textColor = nameField.hover.textColor = Parchment;
                nameField.normal.background = nameField.focused.background = nameField.hover.background = Texture2D.whiteTexture;
                nameField.padding = new RectOffset(8, 8, 4, 4);
            }

            bool focused = false;
            for (int k = 0; k < RpgData.BuildSlots; k++)
            {
                var b = d.Builds[k];
                // Fills an empty cache entry from the saved build, or "Build n" style default for
                // an empty slot.
                if (buildNames[k] == null) buildNames[k] = b != null ? b.Name : L.F("ui.build_default", k + 1);
                float ry = box.y + 108f + k * rowH;
                var field = new Rect(box.x + 20f, ry + 6f, 190f, 34f);
                Fill(new Rect(field.x - 1, field.y - 1, field.width + 2, field.height + 2), new Color(Gold.r * 0.5f, Gold.g * 0.5f, Gold.b * 0.5f));
                Fill(field, new Color(0.04f, 0.04f, 0.05f));
                GUI.SetNextControlName("vr_bname" + k);
                // Names are limited to 18 characters by the text field.
                buildNames[k] = GUI.TextField(field, buildNames[k], 18, nameField);
                // Any focused name field marks the modal as typing.
                if (GUI.GetNameOfFocusedControl() == "vr_bname" + k) focused = true;

                string summary = b == null ? L.T("ui.build_empty") : L.F("ui.build_summary", b.NodeCount, b.Cost);
                Text(new Rect(box.x + 220f, ry + 6f, 130f, 34f), summary, 12, b == null ? Muted : Parchment, TextAnchor.MiddleLeft);

                float bx = box.x + 356f, bw = 80f;
                if (Btn(new Rect(bx, ry + 6f, bw, 34f), L.T("ui.build_save"), new Color(0.2f, 0.17f, 0.14f), true, 13))
                {
                    // After saving, the name is read back from the stored build so the field shows
                    // what was kept.
                    d.SaveBuild(k, buildNames[k]);
                    buildNames[k] = d.Builds[k].Name;
                    Toast(L.T("msg.build_saved"));
                }
                if (Btn(new Rect(bx + bw + 6f, ry + 6f, bw, 34f), L.T("ui.build_load"), new Color(0.15f, 0.30f, 0.18f), b != null, 13))
                    Toast(d.LoadBuild(k));
                if (Btn(new Rect(bx + (bw + 6f) * 2f, ry + 6f, 70f, 34f), L.T("ui.build_copy"), new Color(0.2f, 0.17f, 0.14f), b != null, 13))
                {
                    // Copy puts the build's code on the system clipboard; disabled for empty
                    // slots.
                    GUIUtility.systemCopyBuffer = b.ToCode();
                    Toast(L.T("msg.build_copied"));
                }
                if (Btn(new Rect(bx + (bw + 6f) * 2f + 76f, ry + 6f, 70f, 34f), L.T("ui.build_paste"), new Color(0.2f, 0.17f, 0.14f), true, 13))
                {
                    // Paste imports from the clipboard into this slot and refreshes its name, or
                    // reports a bad code.
                    if (d.ImportBuild(k, GUIUtility.systemCopyBuffer))
                    {
                        buildNames[k] = d.Builds[k].Name;
                        Toast(L.T("msg.build_imported"));
                    }
                    else Toast(L.T("msg.build_bad_code"));
                }
                if (Btn(new Rect(bx + (bw + 6f) * 2f + 152f, ry + 6f, 40f, 34f), "✕", new Color(0.4f, 0.14f, 0.12f), b != null, 13))
                {
                    // Deleting resets the field to the default name.
                    d.DeleteBuild(k);
                    buildNames[k] = L.F("ui.build_default", k + 1);
                }
            }
            // Reflects only the fields drawn in this pass.
            typingBuilds = focused;

            if (toast != null && Time.realtimeSinceStartup < toastUntil)
                Text(new Rect(box.x + 20f, box.yMax - 50f, 460f, 30f), toast, 14, GoldBright, TextAnchor.MiddleLeft, true, false, true);
            if (Btn(new Rect(box.xMax - 190f, box.yMax - 54f, 160f, 38f), L.T("ui.build_close"), new Color(0.2f, 0.17f, 0.14f), true, 14))
                modal = 0;
        }

        static void ConfirmModal(RpgData d, Rect p, float vw, float vh)
        {
            Fill(new Rect(0, 0, vw, vh), new Color(0, 0, 0, 0.6f));
            // A fixed 460x190 box centred on the screen.
            var box = new Rect(vw / 2f - 230f, vh / 2f - 95f, 460f, 190f);
            Fill(new Rect(box.x - 3, box.y - 3, box.width + 6, box.height + 6), Gold);
            Fill(box, new Color(0.07f, 0.06f, 0.05f));
            // Modal 1 resets talents, 3 transcends, and anything else (2) resets the class.
            Text(new Rect(box.x + 20f, box.y + 14f, box.width - 40f, 30f), L.T(modal == 1 ? "ui.reset_talents" : modal == 3 ? "ui.transcend" : "ui.reset_class"), 20, Parchment, TextAnchor.MiddleCenter, true, false, true);
            Text(new Rect(box.x + 24f, box.y + 52f, box.width - 48f, 64f),
                modal == 3 ? L.F("ui.confirm_transcend", Plugin.TalentPointsPerTranscend.Value)
                : L.T(modal == 1 ? "ui.confirm_talents" : "ui.confirm_class"), 14, Muted, TextAnchor.MiddleCenter, false, true);
            if (Btn(new Rect(box.x + 30f, box.yMax - 58f, 190f, 40f), L.T("ui.confirm"), new Color(0.5f, 0.15f, 0.12f), true, 15))
            {
                // The chosen action runs, then the modal closes; only the talent reset shows a
                // toast here.
                if (modal == 1) { d.RespecTalents(); Toast(L.T("ui.talents_reset")); }
                else if (modal == 3) d.Transcend();
                else d.Respec();
                modal = 0;
            }
            if (Btn(new Rect(box.xMax - 220f, box.yMax - 58f, 190f, 40f), L.T("ui.cancel"), new Color(0.2f, 0.17f, 0.14f), true, 15))
                modal = 0;
        }

        static string ClassInfo(RpgClass c)
        {
            // Class description followed by the names of its active abilities, one per line.
            string s = L.T("class." + c + ".desc") + "\n\n" + L.T("ui.actives_label");
            foreach (var a in Abilities.For(c))
                if (a.Active) s += "\n" + a.Name;
            return s;
        }

        // --- Class select ---

        static void ClassSelect(RpgData d, Rect p)
        {
            Text(new Rect(p.x, p.y + 28f, p.width, 44f), L.T("ui.choose_class"), 32, Parchment, TextAnchor.MiddleCenter, true, false, true);
            Img(new Rect(p.center.x - 260f, p.y + 76f, 520f, 20f), Tex.Divider, Gold);
            Text(new Rect(p.x, p.y + 100f, p.width, 24f), L.T("ui.choose_hint"), 14, Muted, TextAnchor.MiddleCenter);

            // The four class cards, left to right in this order.
            var cls = new[] { RpgClass.Warrior, RpgClass.Archer, RpgClass.Mage, RpgClass.Rogue };
            var names = new[] { L.T("class.Warrior"), L.T("class.Archer"), L.T("class.Mage"), L.T("class.Rogue") };
            var info = new string[4];
            for (int i = 0; i < 4; i++) info[i] = ClassInfo(cls[i]);

            // Four 220-unit cards with 22-unit gaps span 946 units, centred in the panel.
            float w = 220f, gap = 22f, total = w * 4f + gap * 3f;
            float x0 = p.x + (p.width - total) / 2f;
            for (int i = 0; i < 4; i++)
            {
                var r = new Rect(x0 + i * (w + gap), p.y + 150f, w, 520f);
                var accent = Icons.Accent(cls[i]);
                bool hover = r.Contains(UnityEngine.Event.current.mousePosition);
                Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), hover ? accent : new Color(accent.r * 0.5f, accent.g * 0.5f, accent.b * 0.5f));
                Fill(r, new Color(0.08f, 0.075f, 0.07f));
                if (hover) Img(new Rect(r.x - 40, r.y - 40, r.width + 80, 300), Tex.Glow, new Color(accent.r, accent.g, accent.b, 0.35f));

                // The hovered card's frame and icon grow 5% about the icon centre; the matrix is
                // put back right after.
                float s = hover ? 1.05f : 1f;
                var old = GUI.matrix;
                ScaleAbout(Vector2.one * s, new Vector2(r.center.x, r.y + 100f));

                Img(new Rect(r.center.x - 62, r.y + 38f, 124, 124), Tex.RoundFrame, accent);
                GUI.DrawTexture(new Rect(r.center.x - 48, r.y + 52f, 96, 96), Icons.ForClass(cls[i]));
                GUI.matrix = old;

                Text(new Rect(r.x, r.y + 184f, w, 36), names[i], 26, Parchment, TextAnchor.MiddleCenter, true);
                Img(new Rect(r.x + 20, r.y + 224f, w - 40, 14f), Tex.Divider, accent);
                Text(new Rect(r.x + 16, r.y + 250f, w - 32, 200f), info[i], 14, Parchment, TextAnchor.UpperCenter, false, true);

                // Choosing sets the class; the next pass then draws the main view instead of this
                // screen.
                if (Btn(new Rect(r.x + 24, r.yMax - 64f, w - 48, 42f), L.T("ui.choose"), new Color(accent.r * 0.55f, accent.g * 0.55f, accent.b * 0.55f), true, 18))
                    d.ChooseClass(cls[i]);
            }
        }

        // --- Main panel ---

        // The skill tree's own space: the root sits at x 380, the three arms on ColX shifted 30 left;
        // tier rows sit RowPitch apart.
        static Vector2 NodeCenter(Rect p, int col, int row) =>
            new Vector2(row == 0 ? 380f : ColX[col] - 30f, 72f + row * RowPitch);

        /// <summary>
        /// Labels of the three arms of the class's tree, by column.
        /// </summary>
        static string[] BranchNames(RpgClass c) => new[] { L.T("branch." + c + ".0"), L.T("branch." + c + ".1"), L.T("branch." + c + ".2") };

        static void Main(RpgData d, Rect p, Color accent)
        {
            float t = Time.realtimeSinceStartup;
            // Header: class icon + name + levels + XP bar.
            Img(new Rect(p.x + 26f, p.y + 16f, 96, 96), Tex.RoundFrame, accent);
            GUI.DrawTexture(new Rect(p.x + 26f + 12, p.y + 28, 72, 72), Icons.ForClass(d.Class));
            Text(new Rect(p.x + 138f, p.y + 16f, 460, 38), ClassName(d.Class), 30, Parchment, TextAnchor.MiddleLeft, true, false, true);
            Text(new Rect(p.x + 140f, p.y + 50f, 300, 22), L.F("ui.level", d.Level), 16, accent, TextAnchor.MiddleLeft, true);
            if (d.Trans > 0)
                Text(new Rect(p.x + 260f, p.y + 50f, 300f, 22), L.F("ui.trans_count", d.Trans, Plugin.TranscendMax.Value), 14, GoldBright, TextAnchor.MiddleLeft, true);

            // At the level cap the bar is full and shows the max-level text instead of numbers.
            bool maxed = d.Level >= Plugin.MaxLevel.Value;
            float frac = maxed ? 1f : (float)d.Xp / RpgData.XpForNext(d.Level);
            var bar = new Rect(p.x + 140f, p.y + 78f, 520f, 20f);
            Fill(new Rect(bar.x - 2, bar.y - 2, bar.width + 4, bar.height + 4), new Color(Gold.r * 0.6f, Gold.g * 0.6f, Gold.b * 0.6f));
            Fill(bar, new Color(0.04f, 0.04f, 0.05f));
            Fill(new Rect(bar.x, bar.y, bar.width * frac, bar.height), accent);
            Fill(new Rect(bar.x, bar.y, bar.width * frac, 6f), Color.Lerp(accent, Color.white, 0.45f));
            for (int i = 1; i < 10; i++)
                Fill(new Rect(bar.x + bar.width * i / 10f - 1, bar.y, 2f, bar.height), new Color(0, 0, 0, 0.5f));
            Text(bar, maxed ? L.T("ui.max_level") : (d.Xp + " / " + RpgData.XpForNext(d.Level) + " XP"), 12, Color.white, TextAnchor.MiddleCenter, true, false, true);

            // Right header: points, tabs.
            var tabs = new[]
            {
                L.T("ui.tab.skills"),
                L.T("ui.tab.talents"),
                L.T("ui.tab.sheet"),
                L.T("ui.tab.party"),
                L.T("ui.tab.mail") + (Mail.Inbox.Count > 0 ? " (" + Mail.Inbox.Count + ")" : ""),
                L.T("ui.tab.quests"),
                L.T("ui.tab.companions"),
                L.T("ui.tab.blueprints"),
                L.T("ui.tab.shop")
            };
            // The points box shows talent points on the talents tab and skill points everywhere
            // else.
            int pts = tab == 1 ? Talents.Available(d) : d.Points;
            var ptsBox = new Rect(p.xMax - 240f, p.y + 56f, 200f, 54f);
            if (pts > 0)
                Img(new Rect(ptsBox.x - 30, ptsBox.y - 18, ptsBox.width + 60, ptsBox.height + 36), Tex.Glow,
                    new Color(GoldBright.r, GoldBright.g, GoldBright.b, 0.22f + 0.15f * Mathf.Sin(t * 3f)));
            Fill(new Rect(ptsBox.x - 2, ptsBox.y - 2, ptsBox.width + 4, ptsBox.height + 4), pts > 0 ? GoldBright : new Color(Gold.r * 0.5f, Gold.g * 0.5f, Gold.b * 0.5f));
            Fill(ptsBox, new Color(0.07f, 0.065f, 0.06f));
            Text(new Rect(ptsBox.x, ptsBox.y + 1f, ptsBox.width, 34f), pts.ToString(), 28, pts > 0 ? GoldBright : Muted, TextAnchor.MiddleCenter, true);
            Text(new Rect(ptsBox.x, ptsBox.y + 34f, ptsBox.width, 18f), tab == 1 ? L.T("ui.points_talent") : L.T("ui.points_skill"), 11, Muted, TextAnchor.MiddleCenter, true);
            Img(new Rect(p.x + 26f, p.y + 112f, p.width - 52f, 26f), Tex.Runes, new Color(Gold.r, Gold.g, Gold.b, 0.4f));
            // Tabs share the width evenly: a 1040-unit panel gives (988 - 48) / 9 ≈ 104 units per
            // tab.
            float tgap = 6f, tw = (p.width - 52f - tgap * (tabs.Length - 1)) / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
                if (Btn(new Rect(p.x + 26f + i * (tw + tgap), p.y + 114f, tw, 24f), tabs[i], tab == i ? new Color(accent.r * 0.55f, accent.g * 0.55f, accent.b * 0.55f) : new Color(0.15f, 0.13f, 0.11f), true, 13))
                    tab = i;

            // The transcend button appears, glowing, only while RpgData allows transcending.
            if (d.CanTranscend)
            {
                var br = new Rect(p.xMax - 372f, p.y + 62f, 128f, 38f);
                Img(new Rect(br.x - 30, br.y - 14, br.width + 60, br.height + 28), Tex.Glow,
                    new Color(GoldBright.r, GoldBright.g, GoldBright.b, 0.25f + 0.15f * Mathf.Sin(t * 3f)));
                if (Btn(br, L.T("ui.transcend"), new Color(0.45f, 0.33f, 0.08f), true, 15)) modal = 3;
            }
            // Each non-skill tab draws itself and returns; the skills tree below runs only for tab
            // 0.
            if (tab == 1) { TalentsView(d, p, accent); return; }
            if (tab == 2) { Sheet(d, p, accent); Footer(d, p, accent); return; }   // footer over the info panel, like Skills
            if (tab == 3) { PartyView(d, p, accent); return; }
            if (tab == 4) { MailView(d, p, accent); return; }
            if (tab == 5) { QuestView(d, p, accent); return; }
            if (tab == 6) { CompanionView(d, p, accent); return; }
            if (tab == 7) { BlueprintView(d, p, accent); return; }
            if (tab == 8) { ShopView(d, p, accent); return; }

            // Being on the skills tab means the talent view will recentre when next shown.
            tInit = false;
            var abils = Abilities.For(d.Class);
            var names = BranchNames(d.Class);

            // Tree viewport, full ARPG size, same pan/zoom as the talents view.
            var tree = new Rect(p.x + 26f, p.y + 144f, p.width - 280f, p.height - 262f);
            var centerBtn = new Rect(tree.xMax - 122f, tree.y + 8f, 114f, 26f);
            if (!treeInit)
            {
                // Zoom fits a 690x650 tree into the viewport, held to 0.45..1.4: a 760x508
                // viewport gives min(1.10, 0.78) = 0.78.
                zoom = Mathf.Clamp(Mathf.Min(tree.width / 690f, tree.height / 650f), 0.45f, 1.4f);
                // Centres tree point (380, 330) in the viewport.
                pan = new Vector2(tree.width / 2f - 380f * zoom, tree.height / 2f - 330f * zoom);
                treeInit = true;
            }

            var evt = UnityEngine.Event.current;
            var mp = evt.mousePosition;
            bool over = tree.Contains(mp);
            if (evt.type == EventType.ScrollWheel && over)
            {
                // Zoom about the cursor, as in the talents view, held to 0.45..1.6.
                float nz = Mathf.Clamp(zoom * (1f - evt.delta.y * 0.05f), 0.45f, 1.6f);
                var local = mp - new Vector2(tree.x, tree.y);
                pan = local - (local - pan) * (nz / zoom);   // zoom about the cursor
                zoom = nz;
                evt.Use();
            }

            Fill(tree, new Color(0f, 0f, 0f, 0.28f));
            Frame(tree, new Color(Gold.r, Gold.g, Gold.b, 0.3f), 1f);
            GUI.BeginGroup(tree);
            float z = zoom;
            // P maps skill-tree space to viewport space; unlike the talents tree, y is not
            // flipped.
            Func<Vector2, Vector2> P = v => new Vector2(pan.x + v.x * z, pan.y + v.y * z);
            System.Func<float, int> sz = s => Mathf.Max(8, Mathf.RoundToInt(s * z));

            // Links first, under the nodes: bought runs solid with a moving pip, open ones dashed, locked ones dim.
            var root = P(NodeCenter(p, 1, 0));
            foreach (var a in abils)
            {
                // Each link runs from the parent's node (the root when there is none), at the
                // child's column and the parent's row, to the node itself.
                var pp = a.Parent == null ? root : P(NodeCenter(p, a.Col, Abilities.Find(a.Parent).Row));
                var mine = P(NodeCenter(p, a.Col, a.Row));
                // Bought links are solid with a moving pip, buyable ones dashed, the rest dim.
                bool got = d.Rank(a.Id) > 0, open = !got && d.Available(a);
                if (got)
                {
                    Stroke(pp, mine, 11f * z, new Color(accent.r, accent.g, accent.b, 0.18f));
                    Stroke(pp, mine, 5f * z, accent);
                    // The pip loops along the link about every 1.7 s, offset by column and row so
                    // links do not move in step.
                    var f = Vector2.Lerp(pp, mine, (t * 0.6f + a.Col * 0.31f + a.Row * 0.17f) % 1f);
                    Img(new Rect(f.x - 5 * z, f.y - 5 * z, 10 * z, 10 * z), Tex.Pip, Color.white);
                }
                else if (open)
                    DashedStroke(pp, mine, 4f * z, Silver, 16f * z, 9f * z);
                else Stroke(pp, mine, 3f * z, new Color(0.17f, 0.16f, 0.15f));
            }

            // The three arm nameplates, pinned at the top of their columns.
            for (int col = 0; col < 3; col++)
            {
                // Nameplates sit at tree y 132, above each arm's first node.
                var sp = P(new Vector2(ColX[col] - 30f, 132));
                var nb = new Rect(sp.x - 105f * z, sp.y, 210f * z, 20f * z);
                Fill(nb, new Color(0.06f, 0.055f, 0.05f, 0.95f));
                Frame(nb, new Color(Gold.r, Gold.g, Gold.b, 0.5f), 1f);
                Text(nb, names[col], sz(12f), Gold, TextAnchor.MiddleCenter, true);
            }

            // The root: the class icon, ringed with your class colour.
            Img(new Rect(root.x - 54f * z, root.y - 54f * z, 108f * z, 108f * z), Tex.Glow, new Color(accent.r, accent.g, accent.b, 0.35f));
            Img(new Rect(root.x - 44f * z, root.y - 44f * z, 88f * z, 88f * z), Tex.RoundFrame, accent);
            GUI.DrawTexture(new Rect(root.x - 32f * z, root.y - 32f * z, 64f * z, 64f * z), Icons.ForClass(d.Class));

            Ability hovered = null;
            Vector2 hovPos = Vector2.zero;
            foreach (var a in abils)
            {
                var sp = P(NodeCenter(p, a.Col, a.Row));
                // Hit box 72 x zoom units square around the node centre.
                var r = new Rect(sp.x - 36f * z, sp.y - 36f * z, 72f * z, 72f * z);
                int rank = d.Rank(a.Id);
                bool avail = d.Available(a), full = rank >= a.MaxRank;
                bool hov = over && r.Contains(UnityEngine.Event.current.mousePosition);
                if (hov) { hovered = a; hovPos = sp; }

                // Hovered nodes draw 9% larger.
                float boost = z * (hov ? 1.09f : 1f);
                var frameColor = full ? GoldBright : rank > 0 ? accent : avail ? Silver : Locked;
                // Active abilities get a larger diamond frame, passives a round one.
                float rim = (a.Active ? 98f : 84f) * boost;
                float icon = 58f * boost;
                // Glow: gold when maxed, class colour when partly bought, a silver pulse when
                // buyable with points to spend.
                if (full) Img(new Rect(sp.x - 70f * boost, sp.y - 70f * boost, 140f * boost, 140f * boost), Tex.Glow, new Color(GoldBright.r, GoldBright.g, GoldBright.b, 0.45f));
                else if (rank > 0) Img(new Rect(sp.x - 62f * boost, sp.y - 62f * boost, 124f * boost, 124f * boost), Tex.Glow, new Color(accent.r, accent.g, accent.b, 0.3f));
                else if (avail && d.Points > 0)
                    Img(new Rect(sp.x - 66f * boost, sp.y - 66f * boost, 132f * boost, 132f * boost), Tex.Glow, new Color(Silver.r, Silver.g, Silver.b, 0.18f + 0.16f * Mathf.Sin(t * 3.2f + a.Col + a.Row)));
                Img(new Rect(sp.x - 33f * boost, sp.y - 33f * boost, 66f * boost, 66f * boost), Tex.Disc, new Color(0.04f, 0.04f, 0.05f, 0.95f));
                GUI.color = rank > 0 ? Color.white : avail ? new Color(1, 1, 1, 0.75f) : new Color(0.4f, 0.4f, 0.4f, 0.55f);
                GUI.DrawTexture(new Rect(sp.x - icon / 2, sp.y - icon / 2, icon, icon), Icons.ForAbility(a));
                GUI.color = Color.white;
                Img(new Rect(sp.x - rim / 2, sp.y - rim / 2, rim, rim), a.Active ? Tex.DiamondFrame : Tex.RoundFrame, hov ? Color.white : frameColor);

                float pw = 11f * boost;
                // Rank pips are centred under the node: MaxRank 5 at 11 units each makes a 55-unit
                // row.
                float pr = a.MaxRank * pw;
                float rankY = sp.y + (a.Active ? 51f : 44f) * boost;
                Fill(new Rect(sp.x - pr / 2 - 3 * boost, rankY - boost, pr + 6 * boost, 13f * boost), new Color(0.04f, 0.04f, 0.05f, 0.92f));
                for (int k = 0; k < a.MaxRank; k++)
                    Img(new Rect(sp.x - pr / 2 + k * pw, rankY, pw, pw), Tex.Pip, k < rank ? (full ? GoldBright : accent) : new Color(0.22f, 0.21f, 0.2f));

                // A node in a skill-bar slot shows that slot's key binding in its corner.
                int s = Array.IndexOf(d.Slots, a.Id);
                if (s >= 0)
                {
                    var key = new Rect(sp.x + 22f * boost, sp.y - 46f * boost, 22f * boost, 20f * boost);
                    Fill(new Rect(key.x - 1, key.y - 1, key.width + 2, key.height + 2), Gold);
                    Fill(key, new Color(0.07f, 0.065f, 0.06f));
                    Text(key, Plugin.AbilityKeys[s].Value.ToString(), sz(12f), GoldBright, TextAnchor.MiddleCenter, true);
                }

                var e = UnityEngine.Event.current;
                // Right-click on a node goes down the same path as a ctrl-click.
                if (over && e.type == EventType.MouseDown && e.button == 1 && r.Contains(e.mousePosition))
                { Click(d, a, avail, false, true); e.Use(); }
                else
                {
                    bool shift = e.shift, ctrl = e.control;
                    // Shift and ctrl are read before the button runs and go into Click.
                    if (over && LeftButton(r, GUIContent.none, GUIStyle.none))
                        Click(d, a, avail, shift, ctrl);
                }
            }

            // Pan: middle-drag anywhere, left-drag on empty canvas.
            var e2 = UnityEngine.Event.current;
            // Pan: middle drag anywhere, left drag on empty canvas, never from the Center button.
            if (e2.type == EventType.MouseDown && over && !centerBtn.Contains(mp) && (e2.button == 2 || (e2.button == 0 && hovered == null)))
            {
                dragging = true; dragLast = mp; e2.Use();
            }
            else if (dragging && e2.type == EventType.MouseDrag)
            {
                pan += mp - dragLast; dragLast = mp; e2.Use();
            }
            // Any mouse-up ends the pan, even one used elsewhere.
            if (e2.rawType == EventType.MouseUp) dragging = false;

            GUI.EndGroup();

            if (Btn(centerBtn, L.T("ui.center"), new Color(0.2f, 0.17f, 0.14f), true, 12))
                treeInit = false;
            Text(new Rect(tree.x + 10, tree.yMax - 22f, 360, 18), L.T("ui.hint_zoom_pan"), 11, Muted, TextAnchor.MiddleLeft, false, false, true);

            // Number keys equip the hovered ability to slot 1/2.
            if (hovered != null && hovered.Active && UnityEngine.Event.current.type == EventType.KeyDown
                && (UnityEngine.Event.current.keyCode == KeyCode.Alpha1 || UnityEngine.Event.current.keyCode == KeyCode.Alpha2))
            {
                Toast(d.EquipTo(hovered, UnityEngine.Event.current.keyCode == KeyCode.Alpha1 ? 0 : 1));
                UnityEngine.Event.current.Use();
            }

            Sidebar(d, p, accent);
            Footer(d, p, accent);

            // Tooltip last so it draws above everything.
            if (hovered != null)
                Tooltip(d, hovered, new Vector2(tree.x, tree.y) + hovPos, accent, p);
        }

        static void Click(RpgData d, Ability a, bool avail, bool shift, bool ctrl)
        {
            // Ctrl refunds when refunds are allowed and shows a notice when they are not;
            // RefundTalent-style null means success.
            if (ctrl)
            {
                if (!Plugin.AllowRefund.Value) { Toast(L.T("ui.refund_disabled")); return; }
                Toast(d.Refund(a) ?? L.T("ui.refunded"));
                return;
            }
            // Shift spends every point it can on the ability.
            if (shift) { d.SpendAll(a); return; }
            // On a failed spend the message names the reason: missing parent, too few points, or
            // max rank.
            if (!d.Spend(a))
                Toast(!avail ? L.F("ui.requires", Abilities.Find(a.Parent).Name)
                    : d.Points < a.Cost ? L.T("ui.no_points") : L.T("ui.rank_max"));
        }

        /// <summary>Right rail of the skills tab: the tree's bonuses so far, then how to use it.</summary>
        static void Sidebar(RpgData d, Rect p, Color accent)
        {
            var r = new Rect(p.xMax - 240f, p.y + 144f, 214f, p.height - 262f);
            Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(Gold.r * 0.45f, Gold.g * 0.45f, Gold.b * 0.45f, 1));
            Fill(r, new Color(0.06f, 0.055f, 0.05f, 0.96f));
            float y = r.y + 10f;
            Text(new Rect(r.x, y, r.width, 20), L.T("ui.tree_bonus"), 13, Gold, TextAnchor.MiddleCenter, true);
            Img(new Rect(r.x + 14f, y + 20f, r.width - 28f, 12f), Tex.Divider, Gold);
            y += 40f;
            bool any = false;
            // Lists every effect with a positive tree total, skipping value 0, and stops once the
            // list passes 215 units down.
            foreach (Eff e in Enum.GetValues(typeof(Eff)))
            {
                if (e == 0) continue;
                float v = Stats.GetTree(e);
                if (v <= 0f) continue;
                any = true;
                string line = Stats.Describe(e, v);
                float th = TextH(line, 12, r.width - 24f, false);
                Text(new Rect(r.x + 12f, y, r.width - 24f, th), line, 12, Parchment, wrap: true);
                y += th + 5f;
                if (y > r.y + 215f) break;
            }
            if (!any)
                Text(new Rect(r.x + 12f, y, r.width - 24f, 40f), L.T("ui.no_passives"), 12, Muted, wrap: true);

            // The how-to block sits at a fixed offset whatever the bonus list used.
            y = r.y + 232f;
            Text(new Rect(r.x, y, r.width, 20), L.T("ui.how_to"), 13, Gold, TextAnchor.MiddleCenter, true);
            Img(new Rect(r.x + 14f, y + 20f, r.width - 28f, 12f), Tex.Divider, Gold);
            y += 36f;
            foreach (var hint in new[] { L.T("ui.hint.buy"), L.T("ui.hint.shift"),
                Plugin.AllowRefund.Value ? L.T("ui.hint.refund") : L.T("ui.hint.refund_off"),
                L.T("ui.hint.rclick"), L.T("ui.hint.numkeys"), L.T("ui.hint.zoom"), L.T("ui.hint.drag") })
            {
                float th = TextH(hint, 11, r.width - 24f, false);
                Text(new Rect(r.x + 12f, y, r.width - 24f, th), hint, 11, Muted, wrap: true);
                y += th + 4f;
            }
        }

        /// <summary>Bottom strip: the two ability slots, the toast, and the class reset.</summary>
        static void Footer(RpgData d, Rect p, Color accent)
        {
            Img(new Rect(p.x + 26f, p.yMax - 112f, p.width - 52f, 16f), Tex.Divider, Gold);
            Text(new Rect(p.x + 30f, p.yMax - 90f, 220f, 16f), L.T("ui.skillbar"), 11, Muted, TextAnchor.MiddleLeft, true);
            // The two skill-bar slots; clicking a filled slot clears it.
            for (int i = 0; i < 2; i++)
            {
                var slot = new Rect(p.x + 34f + i * 82, p.yMax - 70f, 54f, 54f);
                var ab = d.Slots[i] == null ? null : Abilities.Find(d.Slots[i]);
                Img(new Rect(slot.x - 4f, slot.y - 4f, 62f, 62f), Tex.Disc, new Color(0.05f, 0.05f, 0.06f, 0.9f));
                if (ab != null) GUI.DrawTexture(slot, Icons.ForAbility(ab));
                Img(new Rect(slot.x - 8f, slot.y - 8f, 70f, 70f), Tex.RoundFrame, ab == null ? Locked : Gold);
                var key = new Rect(slot.xMax - 4f, slot.yMax - 14f, 22f, 18f);
                Fill(new Rect(key.x - 1f, key.y - 1f, 24f, 20f), Gold);
                Fill(key, new Color(0.07f, 0.065f, 0.06f));
                Text(key, Plugin.AbilityKeys[i].Value.ToString(), 11, Parchment, TextAnchor.MiddleCenter, true);
                if (ab != null)
                {
                    if (LeftButton(slot, GUIContent.none, GUIStyle.none)) d.ClearSlot(i);
                    if (slot.Contains(UnityEngine.Event.current.mousePosition))
                        Text(new Rect(slot.x - 20f, slot.y - 38f, 100f, 16f), L.T("ui.click_remove"), 10, Muted, TextAnchor.MiddleCenter, false, false, true);
                }
            }
            // Toasts show in the strip between the slots and the reset button.
            if (toast != null && Time.realtimeSinceStartup < toastUntil)
                Text(new Rect(p.x + 220f, p.yMax - 56f, 480f, 26f), toast, 15, GoldBright, TextAnchor.MiddleLeft, true, false, true);
            if (Btn(new Rect(p.xMax - 300f, p.yMax - 62f, 270f, 40f), L.T("ui.reset_class"), new Color(0.2f, 0.17f, 0.14f), true, 14))
                modal = 2;
        }

        static void Tooltip(RpgData d, Ability a, Vector2 nodePos, Color accent, Rect panel)
        {
            int rank = d.Rank(a.Id);
            bool full = rank >= a.MaxRank;
            var lines = new List<TipLine>();
            Action<string, int, Color, bool> add = (t, s, c, b) => lines.Add(new TipLine { T = t, Size = s, C = c, Bold = b });

            add(a.Name, 19, Parchment, true);
            string kind = a.Active ? L.T("ui.active") : L.T("ui.passive");
            add(kind + "  •  " + L.F("ui.rank_of", rank, a.MaxRank), 12, a.Active ? GoldBright : accent, true);
            if (a.Cost != 1) add(L.F("ui.cost_each", a.Cost), 12, Muted, false);
            add(a.Desc, 13, Parchment, false);
            if (a.Active)
            {
                // Cooldown reduction is capped at 50%: a 0.2 reduction on a 20 s cooldown shows
                // 16.
                float mult = 1f - Mathf.Min(0.5f, Stats.Get(Eff.Cooldown));
                add(L.F("ui.cooldown", (a.Cooldown * mult).ToString("0.#")) + (mult < 1f ? L.T("ui.reduced") : ""), 12, Muted, false);
                if (!string.IsNullOrEmpty(a.Info)) add(a.Info, 12, Muted, false);
                // Active abilities with a preview show the current and next rank's figures.
                if (a.Preview != null)
                {
                    if (rank > 0) add(L.T("ui.now") + a.Preview(rank), 13, Green, false);
                    if (!full) add(L.T("ui.next_rank") + a.Preview(rank + 1), 13, Silver, false);
                }
            }
            else
            {
                // Passive effects scale linearly: PerRank x rank now, x (rank + 1) next.
                if (rank > 0) add(L.T("ui.now") + Stats.Describe(a.Effect, a.PerRank * rank), 13, Green, false);
                if (!full) add(L.T("ui.next_rank") + Stats.Describe(a.Effect, a.PerRank * (rank + 1)), 13, Silver, false);
            }
            // Status line, first match wins: locked by parent, maxed, buyable, no points.
            if (!d.Available(a)) add(L.F("ui.locked_requires", Abilities.Find(a.Parent).Name), 13, Red, true);
            else if (full) add(L.T("ui.rank_max"), 13, GoldBright, true);
            else if (d.Points > 0) add(L.T("ui.click_buy_one"), 13, Green, true);
            else add(L.T("ui.no_talent_points"), 13, Muted, false);
            if (a.Active && rank > 0) add(L.T("ui.right_click_hint"), 11, Muted, false);
            TipBox(lines, nodePos, accent, panel);
        }

        /// <summary>A stone tooltip beside the node, kept inside the panel, with a divider under the first two lines.</summary>
        static void TipBox(List<TipLine> lines, Vector2 nodePos, Color accent, Rect panel)
        {
            // Height: 24 of padding plus each line's wrapped height and a 4-unit gap.
            float h = 24f;
            foreach (var l in lines) h += TextH(l.T, l.Size, 296f, l.Bold) + 4f;
            float x = nodePos.x + 56f, y = nodePos.y - 30f;
            // The box opens right of the node, or left of it when it would pass the panel's right
            // edge.
            if (x + 320f > panel.xMax - 10f) x = nodePos.x - 56f - 320f;
            // Then it is pushed up to stay inside the panel bottom, and down to stay inside its
            // top.
            if (y + h > panel.yMax - 10f) y = panel.yMax - 10f - h;
            if (y < panel.y + 10f) y = panel.y + 10f;
            var box = new Rect(x, y, 320f, h);
            Fill(new Rect(box.x + 5f, box.y + 6f, box.width, box.height), new Color(0, 0, 0, 0.55f));
            Fill(new Rect(box.x - 2f, box.y - 2f, box.width + 4f, box.height + 4f), new Color(accent.r * 0.8f, accent.g * 0.8f, accent.b * 0.8f));
            Fill(new Rect(box.x - 1f, box.y - 1f, box.width + 2f, box.height + 2f), new Color(0.03f, 0.03f, 0.03f));
            GUI.DrawTexture(box, Tex.Stone);
            Fill(box, new Color(0.04f, 0.035f, 0.03f, 0.55f));
            float ty = box.y + 12f;
            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                float lh = TextH(l.T, l.Size, 296f, l.Bold);
                Text(new Rect(box.x + 12f, ty, 296f, lh), l.T, l.Size, l.C, TextAnchor.UpperLeft, l.Bold, true);
                ty += lh + 4f;
                // The divider goes under the second line, which is the name and type header.
                if (i == 1)
                    Img(new Rect(box.x + 12f, ty - 2f, 296f, 10f), Tex.Divider, new Color(accent.r, accent.g, accent.b, 0.8f));
            }
        }

        // --- Sheet tab: live stats + weapon mastery ---

        static string Pct(float v) => (v >= 0 ? "+" : "") + (v * 100f).ToString("0.#") + "%";

        /// <summary>
        /// Label on the left 62%, value right-aligned in the right half, then y moves down 25
        /// units.
        /// </summary>
        static void Row(ref float y, Rect col, string label, string value, Color vc)
        {
            Text(new Rect(col.x + 14f, y, col.width * 0.62f, 20f), label, 13, Muted, TextAnchor.MiddleLeft);
            Text(new Rect(col.x + col.width * 0.5f, y, col.width * 0.5f - 14f, 20f), value, 13, vc, TextAnchor.MiddleRight, true);
            y += 25f;
        }

        /// <summary>Stat line showing the total and, when the trees contribute, how much of it they are.</summary>
        static void StatRow(ref float y, Rect col, string label, float total, float passive, bool pct, string suffix = "")
        {
            // Percent values use Pct ("+12.5%"); others show one decimal with a sign and suffix,
            // e.g. "+1.5 /s".
            string v = pct ? Pct(total) : ((total >= 0 ? "+" : "") + total.ToString("0.0") + suffix);
            // A total beyond the passive part means the trees add to it (reductions come in
            // negated); the small margin absorbs float error.
            bool fromTree = Mathf.Abs(total) > Mathf.Abs(passive) + 0.0001f;
            // Zero shows a dash; tree-boosted values are bright and marked with an asterisk.
            Row(ref y, col, label, total != 0f ? v + (fromTree ? " *" : "") : "—", total != 0f ? (fromTree ? GoldBright : Parchment) : Muted);
        }

        /// <summary>
        /// Framed column with a centred title and divider; returns the same rect for the caller.
        /// </summary>
        static Rect Section(Rect col, string title)
        {
            Fill(new Rect(col.x - 2, col.y - 2, col.width + 4, col.height + 4), new Color(Gold.r * 0.45f, Gold.g * 0.45f, Gold.b * 0.45f, 1));
            Fill(col, new Color(0.06f, 0.055f, 0.05f, 0.96f));
            Text(new Rect(col.x, col.y + 8f, col.width, 20f), title, 13, Gold, TextAnchor.MiddleCenter, true);
            Img(new Rect(col.x + 14f, col.y + 28f, col.width - 28f, 12f), Tex.Divider, Gold);
            return col;
        }

        static void Sheet(RpgData d, Rect p, Color accent)
        {
            var pl = Player.m_localPlayer;
            if (pl == null) return;
            float y0 = p.y + 148f, rh = p.height - 270f;
            // Three equal columns: a 1040-unit panel gives (1040 - 56 - 28) / 3 ≈ 318.7 units
            // each, 14 apart.
            float colW = (p.width - EqSlot - 28f) / 3f, gap = 14f;
            var a = Section(new Rect(p.x + 28f, y0, colW, rh), L.T("sheet.attributes"));
            var c = Section(new Rect(p.x + 28f + colW + gap, y0, colW, rh), L.T("sheet.combat"));
            var w = Section(new Rect(p.x + 28f + (colW + gap) * 2f, y0, colW, rh), L.T("sheet.weapons"));
            // S gives a stat's total and N its passive part, for StatRow's comparison.
            System.Func<Eff, float> S = e => Stats.Get(e);
            System.Func<Eff, float> N = e => Stats.GetPassive(e);

            float y = a.y + 50f;
            Row(ref y, a, L.T("sheet.max_health"), pl.GetMaxHealth().ToString("0"), Parchment);
            Row(ref y, a, L.T("sheet.max_stamina"), pl.GetMaxStamina().ToString("0"), Parchment);
            Row(ref y, a, L.T("sheet.max_eitr"), pl.GetMaxEitr().ToString("0"), Parchment);
            y += 8;
            StatRow(ref y, a, L.T("sheet.move_speed"), S(Eff.MoveSpeed), N(Eff.MoveSpeed), true);
            StatRow(ref y, a, L.T("sheet.regen_health"), S(Eff.HealthRegen), N(Eff.HealthRegen), false, " /s");
            StatRow(ref y, a, L.T("sheet.regen_stamina"), S(Eff.StaminaRegen), N(Eff.StaminaRegen), false, " /s");
            StatRow(ref y, a, L.T("sheet.regen_eitr"), S(Eff.EitrRegen), N(Eff.EitrRegen), false, " /s");
            // Stamina cost and cooldown reductions are negated so they read as negative
            // percentages.
            StatRow(ref y, a, L.T("sheet.stamina_cost"), -S(Eff.StaminaCost), -N(Eff.StaminaCost), true);
            StatRow(ref y, a, L.T("sheet.cooldown"), -S(Eff.Cooldown), -N(Eff.Cooldown), true);
            y += 8;
            StatRow(ref y, a, L.T("sheet.armor"), S(Eff.ArmorBonus), N(Eff.ArmorBonus), true);
            // Elemental resist shows capped at 75% and damage taken at 80%, for both total and
            // passive.
            StatRow(ref y, a, L.T("sheet.elemental_resist"), Mathf.Min(0.75f, S(Eff.ElementalResist)), Mathf.Min(0.75f, N(Eff.ElementalResist)), true);
            StatRow(ref y, a, L.T("sheet.experience"), S(Eff.Experience), N(Eff.Experience), true);
            StatRow(ref y, a, L.T("sheet.ammo_save"), S(Eff.AmmoSave), N(Eff.AmmoSave), true);
            // Level bonus text: health always, stamina and eitr only when above zero.
            Plugin.LevelBonus(d.Class, d.Level, out var hp, out var st, out var ea);
            y += 10;
            Text(new Rect(a.x + 14f, y, a.width - 28f, 70f),
                L.F("sheet.level_bonus", d.Level) + "\n+" + hp.ToString("0") + " " + L.T("stat.life") +
                (st > 0 ? "   +" + st.ToString("0.#") + " " + L.T("stat.stamina") : "") +
                (ea > 0 ? "   +" + ea.ToString("0") + " " + L.T("stat.eitr") : ""),
                12, Muted, wrap: true);

            y = c.y + 50f;
            StatRow(ref y, c, L.T("sheet.damage"), S(Eff.Damage), N(Eff.Damage), true);
            StatRow(ref y, c, L.T("sheet.melee"), S(Eff.Damage) + S(Eff.MeleeDamage), N(Eff.Damage) + N(Eff.MeleeDamage), true);
            StatRow(ref y, c, L.T("sheet.ranged"), S(Eff.Damage) + S(Eff.RangedDamage), N(Eff.Damage) + N(Eff.RangedDamage), true);
            StatRow(ref y, c, L.T("sheet.magic"), S(Eff.Damage) + S(Eff.MagicDamage), N(Eff.Damage) + N(Eff.MagicDamage), true);
            StatRow(ref y, c, L.T("sheet.ability_power"), S(Eff.AbilityPower), N(Eff.AbilityPower), true);
            y += 8;
            StatRow(ref y, c, L.T("sheet.crit"), S(Eff.Crit), N(Eff.Crit), true);
            StatRow(ref y, c, L.T("sheet.lifesteal"), S(Eff.LifeSteal), N(Eff.LifeSteal), true);
            StatRow(ref y, c, L.T("sheet.execute"), S(Eff.Execute), N(Eff.Execute), true);
            StatRow(ref y, c, L.T("sheet.opening"), S(Eff.Opening), N(Eff.Opening), true);
            y += 8;
            StatRow(ref y, c, L.T("sheet.damage_taken"), Mathf.Min(0.8f, S(Eff.Resist)), Mathf.Min(0.8f, N(Eff.Resist)), true);
            StatRow(ref y, c, L.T("sheet.kill_heal"), S(Eff.KillHeal), N(Eff.KillHeal), true);
            y += 8;
            StatRow(ref y, c, L.T("sheet.mining"), S(Eff.MiningDamage), N(Eff.MiningDamage), true);
            StatRow(ref y, c, L.T("sheet.chopping"), S(Eff.ChoppingDamage), N(Eff.ChoppingDamage), true);
            StatRow(ref y, c, L.T("sheet.harvest"), S(Eff.HarvestYield), N(Eff.HarvestYield), true);
            StatRow(ref y, c, L.T("sheet.food"), S(Eff.FoodDuration), N(Eff.FoodDuration), true);
            StatRow(ref y, c, L.T("sheet.fishing"), S(Eff.FishingSkill), N(Eff.FishingSkill), false);

            // Weapon mastery: the engine's own skill levels — 1.0 is max.
            Text(new Rect(w.x + 14f, w.y + 46f, w.width - 28f, 34f), L.T("sheet.weapons_hint"), 11, Muted, wrap: true);
            var skills = new[] { Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Axes,
                Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Bows, Skills.SkillType.Crossbows,
                Skills.SkillType.Unarmed, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic, Skills.SkillType.Blocking };
            y = w.y + 92f;
            foreach (var s in skills)
            {
                // The game's skill factor runs 0..1 and shows as 0..100; primary skills of the
                // class are starred and brighter.
                float f = pl.GetSkills().GetSkillFactor(s);
                bool mine = SkillFollowsLevel.Primary(d.Class, s);
                Text(new Rect(w.x + 14f, y, 110f, 20f), (mine ? "★ " : "") + SkillName(s), 13, mine ? GoldBright : Parchment, TextAnchor.MiddleLeft, mine);
                var track = new Rect(w.x + 128f, y + 4f, 80f, 12f);
                Fill(new Rect(track.x - 1, track.y - 1, track.width + 2, track.height + 2), new Color(Gold.r * 0.4f, Gold.g * 0.4f, Gold.b * 0.4f, 1));
                Fill(track, new Color(0.04f, 0.04f, 0.05f));
                Fill(new Rect(track.x, track.y, track.width * Mathf.Clamp01(f), track.height), mine ? accent : new Color(accent.r * 0.6f, accent.g * 0.6f, accent.b * 0.6f));
                Text(new Rect(w.x + 210f, y, 30f, 20f), Mathf.RoundToInt(f * 100f).ToString(), 13, Parchment, TextAnchor.MiddleRight, true);
                // Shown weapon bonus: general damage plus the weapon perk plus the melee, ranged
                // or magic bonus for that weapon type.
                float dmg = S(Eff.Damage) + TalentPerks.WeaponBonus(s) + CategoryBonus(s);
                Text(new Rect(w.xMax - 68f, y, 58f, 20f), dmg > 0f ? Pct(dmg) : "—", 13, dmg > 0f ? Green : Muted, TextAnchor.MiddleRight, true);
                y += 30f;
            }
        }

        /// <summary>The per-type melee/ranged/magic bonus that weapon of that type actually gets.</summary>
        static float CategoryBonus(Skills.SkillType s)
        {
            // Maps each weapon skill to its damage category; blocking and unlisted skills get
            // nothing.
            switch (s)
            {
                case Skills.SkillType.Swords: case Skills.SkillType.Knives: case Skills.SkillType.Axes:
                case Skills.SkillType.Clubs: case Skills.SkillType.Unarmed: case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears: return Stats.Get(Eff.MeleeDamage);
                case Skills.SkillType.Bows: case Skills.SkillType.Crossbows: return Stats.Get(Eff.RangedDamage);
                case Skills.SkillType.BloodMagic: case Skills.SkillType.ElementalMagic: return Stats.Get(Eff.MagicDamage);
                default: return 0f;
            }
        }

        static string SkillName(Skills.SkillType s) => L.T("skill." + s);

        /// <summary>A glyph for each talent icon, picked by the node's first effect.</summary>
        static string TalentGlyph(TNode n)
        {
            // Origin is a star; other nodes pick a glyph from their first effect, so non-origin
            // nodes need at least one effect.
            if (n.IsOrigin) return "star";
            switch (n.Effects[0].Effect)
            {
                case Eff.Damage: case Eff.MeleeDamage: case Eff.SwordDamage: case Eff.KnifeDamage:
                case Eff.AxeDamage: case Eff.ClubDamage: return "sword";
                case Eff.RangedDamage: case Eff.BowDamage: case Eff.CrossbowDamage: case Eff.AmmoSave: return "a_rain";
                case Eff.MagicDamage: case Eff.ElementalDamage: case Eff.BloodDamage: return "m_blast";
                case Eff.MaxHealth: return "heart";
                case Eff.MaxStamina: return "a_endur";
                case Eff.MaxEitr: return "m_arcana";
                case Eff.MoveSpeed: return "r_reflex";
                case Eff.Experience: return "star";
                case Eff.ArmorBonus: case Eff.ElementalResist: return "w_iron";
                case Eff.MiningDamage: return "pick";
                case Eff.ChoppingDamage: return "axe";
                case Eff.HarvestYield: return "leaf";
                case Eff.FoodDuration: return "bowl";
                case Eff.FishingSkill: return "fish";
                case Eff.LifeSteal: return "m_well";
                case Eff.HealthRegen: return "w_wind";
                case Eff.StaminaRegen: return "clock";
                default: return "star";
            }
        }

        // --- Drawing helpers ---

        static void Toast(string t)
        {
            // Toasts last 2.5 seconds of realtime.
            toast = t;
            toastUntil = Time.realtimeSinceStartup + 2.5f;
        }

        static string ClassName(RpgClass c) => c != RpgClass.None ? L.T("class." + c) : "";

        static void Img(Rect r, Texture2D t, Color tint)
        {
            // Tints by GUI.color and puts the previous colour back so the tint does not leak.
            var old = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(r, t);
            GUI.color = old;
        }

        /// <summary>A gold corner ornament, mirrored to fit each corner of the panel.</summary>
        static void Corner(float x, float y, bool flipX, bool flipY)
        {
            var old = GUI.matrix;
            var pivot = new Vector2(x + 24f, y + 24f);
            // The ornament is mirrored in y unless flipY, and in x when flipX, about its own
            // centre.
            ScaleAbout(new Vector2(flipX ? -1f : 1f, flipY ? 1f : -1f), pivot);
            Img(new Rect(x, y, 48f, 48f), Tex.Corner, Gold);
            GUI.matrix = old;
        }

        static void Frame(Rect r, Color c, float t)
        {
            // Four strips of thickness t along the inside of the rectangle.
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        /// <summary>A line of width w: a plain fill when straight, otherwise a run of overlapping discs.</summary>
        static void Stroke(Vector2 a, Vector2 b, float w, Color c)
        {
            // Vertical and horizontal lines are a single fill.
            if (Mathf.Abs(a.x - b.x) < 0.5f)
            {
                Fill(new Rect(a.x - w / 2f, Mathf.Min(a.y, b.y), w, Mathf.Abs(b.y - a.y)), c);
                return;
            }
            if (Mathf.Abs(a.y - b.y) < 0.5f)
            {
                Fill(new Rect(Mathf.Min(a.x, b.x), a.y - w / 2f, Mathf.Abs(b.x - a.x), w), c);
                return;
            }
            // Other lines are a run of discs every 40% of the width: width 5 over 100 units gives
            // 51 discs.
            float len = (b - a).magnitude;
            float step = Mathf.Max(1f, w * 0.4f);
            var dir = (b - a) / len;
            for (float s = 0f; s <= len; s += step)
            {
                var q = a + dir * s;
                Img(new Rect(q.x - w / 2f, q.y - w / 2f, w, w), Tex.Disc, c);
            }
        }

        static void DashedStroke(Vector2 a, Vector2 b, float w, Color c, float period, float dash)
        {
            // Dashes of length dash every period: period 16 and dash 9 give 9 drawn, 7 empty; the
            // last dash stops at the end.
            float len = (b - a).magnitude;
            var dir = (b - a) / len;
            for (float s = 0f; s < len; s += period)
                Stroke(a + dir * s, a + dir * Mathf.Min(len, s + dash), w, c);
        }

        static void ScaleAbout(Vector2 scale, Vector2 pivot)
        {
            // Translates to the pivot, scales, then translates back, appended to the current
            // matrix so it stacks on the UI scale.
            GUI.matrix = GUI.matrix
                * Matrix4x4.TRS(pivot, Quaternion.identity, Vector3.one)
                * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f))
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        }

        /// <summary>An invisible button that only answers the left mouse button.</summary>
        static bool LeftButton(Rect r, GUIContent content, GUIStyle style)
        {
            // The button index is read before GUI.Button runs, and only a left click counts.
            int button = Event.current.button;
            return GUI.Button(r, content, style) && button == 0;
        }

        static void Fill(Rect r, Color c)
        {
            // A solid rectangle: the white texture tinted by GUI.color, which is then restored.
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        static GUIStyle Style(int size, bool bold, TextAnchor anchor, bool wrap)
        {
            // Created once inside OnGUI with rich text off; each call reconfigures the same
            // instance, so callers use it right away.
            if (lbl == null) lbl = new GUIStyle(GUI.skin.label) { richText = false };
            lbl.fontSize = size;
            lbl.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            lbl.alignment = anchor;
            lbl.wordWrap = wrap;
            return lbl;
        }

        /// <summary>
        /// Measures wrapped height at a width, as Text would draw it with wrap on.
        /// </summary>
        static float TextH(string t, int size, float width, bool bold) =>
            Style(size, bold, TextAnchor.UpperLeft, true).CalcHeight(new GUIContent(t), width);

        static void Text(Rect r, string t, int size, Color c, TextAnchor anchor = TextAnchor.UpperLeft, bool bold = false, bool wrap = false, bool shadow = false)
        {
            var st = Style(size, bold, anchor, wrap);
            // The shadow is the same text in near-black, one unit down and right, under the
            // coloured copy.
            if (shadow)
            {
                st.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), t, st);
            }
            st.normal.textColor = c;
            GUI.Label(r, t, st);
        }

        /// <summary>A button that fires on mouse-down, before anything underneath can take the click.</summary>
        static bool RawBtn(Rect r, string label, Color col, bool enabled, int size)
        {
            // Fires on the mouse-down itself and uses the event, so controls drawn later in the
            // same event do not get it.
            var e = Event.current;
            bool hov = enabled && r.Contains(e.mousePosition);
            Fill(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f),
                new Color(Gold.r * (hov ? 0.9f : 0.5f), Gold.g * (hov ? 0.9f : 0.5f), Gold.b * (hov ? 0.9f : 0.5f)));
            Fill(r, hov ? Color.Lerp(col, Color.white, 0.12f) : col);
            Text(r, label, size, enabled ? Parchment : new Color(1f, 1f, 1f, 0.35f), TextAnchor.MiddleCenter, true);
            if (enabled && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                e.Use();
                return true;
            }
            return false;
        }

        static bool Btn(Rect r, string label, Color col, bool enabled, int size)
        {
            // Disabled buttons do not highlight; the non-short-circuit & still runs LeftButton so
            // the IMGUI control sequence stays the same whether enabled or not.
            bool hov = enabled && r.Contains(Event.current.mousePosition);
            Fill(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f),
                new Color(Gold.r * (hov ? 0.9f : 0.5f), Gold.g * (hov ? 0.9f : 0.5f), Gold.b * (hov ? 0.9f : 0.5f)));
            Fill(r, hov ? Color.Lerp(col, Color.white, 0.12f) : col);
            Text(r, label, size, enabled ? Parchment : new Color(1f, 1f, 1f, 0.35f), TextAnchor.MiddleCenter, true);
            return LeftButton(r, GUIContent.none, GUIStyle.none) & enabled;
        }

        /// <summary>
        /// One tooltip line: text, font size, colour and weight, filled in by Tooltip and
        /// TalentTooltip for TipBox.
        /// </summary>
        class TipLine
        {
            public string T;
            public int Size;
            public Color C;
            public bool Bold;
        }
    }
}
