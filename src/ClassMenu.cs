/*
 * Runs the lobby class picker as a MonoBehaviour, with one pointer for each local player. Update
 * decides whether the panel shows, keeps one pointer per local player that has a controller, and
 * moves each pointer from its held stick values or from the mouse. Each pointer is registered on
 * its controller, which sets Click on a press. OnGUI draws the panel only on Repaint, hit-tests
 * every pointer against the cells and buttons it draws, and applies the clicks. After drawing the
 * pointers it clears Click, so each press acts once. Styles are rebuilt whenever the screen-height
 * scale changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UCHClasses
{
    // Class picker for the lobby. Each local player gets a coloured pointer, driven by
    // their own controller (stick or D-pad) or by the mouse, to pick classes and
    // buttons on a shared panel. The panel is drawn on top of the game with IMGUI.
    // Each pointer is the character's own cursor sprite with an arrow in the seat colour.
    internal class ClassMenu : MonoBehaviour
    {
        /// <summary>
        /// Gets input pushed into it by its controller through ReceiveEvent, which only records
        /// values. Update's call to Move turns them into motion, and OnGUI reads Pos and Click.
        /// </summary>
        private class Pointer : InputReceiver
        {
            public Character Character;      // what every choice refers to
            public Controller Controller;    // held to remove when the pointer is dropped
            public bool Keyboard;            // mouse pointer instead of a stick
            public Vector2 Pos;              // screen position, y down (GUI convention)
            public bool Click;               // pick this frame
            /// <summary>
            /// Set in Move whenever the stick passes the dead zone or the mouse moves. OnGUI takes
            /// the pointer with the largest value as the focus for the info text.
            /// </summary>
            public float LastActive;         // which one's info wins
            /// <summary>
            /// Rewritten every Update from the player's place in Locals(), so colours close up when
            /// a player leaves.
            /// </summary>
            public int Index;                // number in seat order, picks the colour

            /// <summary>
            /// Each holds the last value of its direction key. Opposite keys can both be nonzero,
            /// and Move uses their difference.
            /// </summary>
            private float up, down, left, right;
            /// <summary>
            /// Starts at Vector3.zero, so the first Move snaps a mouse pointer to the mouse unless
            /// it sits exactly at the origin. After that the pointer only follows the mouse when it
            /// moves, so stick motion on a keyboard pointer is not overwritten every frame.
            /// </summary>
            private Vector3 lastMouse;

            public void ReceiveEvent(InputEvent e)
            {
                switch (e.Key)
                {
                    case InputEvent.InputKey.Up: up = e.Valuef; break;
                    case InputEvent.InputKey.Down: down = e.Valuef; break;
                    case InputEvent.InputKey.Left: left = e.Valuef; break;
                    case InputEvent.InputKey.Right: right = e.Valuef; break;
                    // Mouse and gamepad presses arrive as different keys, so take either.
                    case InputEvent.InputKey.Mouse1:
                    case InputEvent.InputKey.Jump:
                        // Only the press edge (down and changed) sets Click, so a held button does
                        // not repeat. Click stays set until OnGUI clears it, even across frames
                        // that have no Repaint.
                        if (e.Valueb && e.Changed) Click = true;
                        break;
                }
            }

            public void Move(float speed)
            {
                // Vertical is down minus up because Pos is y-down.
                Vector2 stick = new Vector2(right - left, down - up);
                // The dead zone is squared: 0.02 is a length of about 0.141. Example: stick (0.1,
                // 0.1) gives exactly 0.02, which is not greater, so it is ignored.
                if (stick.sqrMagnitude > 0.02f)
                {
                    // ClampMagnitude keeps diagonals at full-stick speed: (1, 1) becomes about
                    // (0.707, 0.707). Unscaled time keeps pointers moving while the game's time
                    // scale is zero.
                    Pos += Vector2.ClampMagnitude(stick, 1f) * speed * Time.unscaledDeltaTime;
                    LastActive = Time.unscaledTime;
                }

                if (Keyboard)
                {
                    Vector3 m = Input.mousePosition;
                    if (m != lastMouse)
                    {
                        lastMouse = m;
                        // Input.mousePosition counts y up from the bottom, so it is flipped to the
                        // GUI's y-down.
                        Pos = new Vector2(m.x, Screen.height - m.y);
                        LastActive = Time.unscaledTime;
                    }
                }

                // Runs every call, even without input, so a screen resize pulls a pointer back
                // onto the screen.
                Pos.x = Mathf.Clamp(Pos.x, 0f, Screen.width);
                Pos.y = Mathf.Clamp(Pos.y, 0f, Screen.height);
            }
        }

        /// <summary>
        /// Kept in creation order, not seat order. Index supplies the seat.
        /// </summary>
        private readonly List<Pointer> pointers = new List<Pointer>();

        // Seat colours: eight distinguishable hues, assigned by seat order.
        private static readonly Color[] Palette =
        {
            new Color(0.78f, 0.22f, 0.18f),
            new Color(0.16f, 0.38f, 0.72f),
            new Color(0.18f, 0.55f, 0.27f),
            new Color(0.55f, 0.27f, 0.68f),
            new Color(0.85f, 0.48f, 0.10f),
            new Color(0.10f, 0.55f, 0.58f),
            new Color(0.80f, 0.30f, 0.55f),
            new Color(0.45f, 0.33f, 0.20f)
        };
        /// <summary>
        /// Text colour used on seat-coloured backgrounds: chips and picked cells.
        /// </summary>
        private static readonly Color Paper = new Color(0.95f, 0.92f, 0.85f);
        private const int Columns = 4;

        private bool open;
        /// <summary>
        /// Created lazily by BuildStyles and rebuilt when the scale changes.
        /// </summary>
        private GUIStyle title, chip, cell, cellOn, body, hint, hintRight, button;
        private Texture2D solid;
        private Material pointerMaterial, arrowMaterial;
        /// <summary>
        /// -1 never matches a clamped scale (0.6 to 2.5), which forces the first build.
        /// </summary>
        private float styleScale = -1f;

        /// <summary>
        /// The panel shows while classes are active and either the key toggled it open or a
        /// selection is running, which forces it without the toggle.
        /// </summary>
        private bool Showing { get { return Classes.Active && (open || Runtime.Selecting); } }

        private void Update()
        {
            // open is cleared outside the lobby, so the panel does not reappear by itself next
            // lobby. The key only toggles in the lobby.
            if (!Runtime.InLobby) open = false;
            else if (Plugin.MenuKey.Value.IsDown()) open = !open;

            // Hiding drops every pointer, which unregisters it from its controller. New ones are
            // made the next time the panel shows.
            if (!Showing) { DropPointers(); return; }

            List<Character> locals = Locals();

            // One pointer per local player, bound to their own controller. Dropped when
            // the player is gone or has switched to another controller.
            for (int i = pointers.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so RemoveAt does not skip the entry after a removed
                // one.
                Pointer p = pointers[i];
                Controller now = p.Character != null && p.Character.LocalPlayer != null
                    ? p.Character.LocalPlayer.UseController : null;
                // A pointer is dropped when its player is gone, no longer local, or now uses
                // another controller. The loop below rebuilds it in the same frame with the new
                // controller.
                if (p.Character == null || !locals.Contains(p.Character) || now != p.Controller)
                {
                    // Unregistering stops the controller from sending events into a dropped
                    // pointer.
                    if (p.Controller != null) p.Controller.RemoveReceiver(p);
                    pointers.RemoveAt(i);
                }
            }
            for (int i = 0; i < locals.Count; i++)
            {
                Character c = locals[i];
                if (pointers.Exists(q => q.Character == c)) continue;
                Controller ct = c.LocalPlayer != null ? c.LocalPlayer.UseController : null;
                // A player without a controller gets no pointer. The tip line at the bottom
                // reports this.
                if (ct == null) continue;
                // Start positions are spread 90 px apart around the centre. Example with three
                // locals: i = 0, 1, 2 gives offsets -90, 0 and +90.
                Pointer p = new Pointer { Character = c, Controller = ct,
                    Keyboard = ct.GetControllerType() == Controller.ControllerType.Keyboard,
                    Pos = new Vector2(Screen.width / 2f + (i - (locals.Count - 1) / 2f) * 90f,
                                      Screen.height / 2f), Index = i };
                ct.AddReceiver(p);
                pointers.Add(p);
                Plugin.LogVerbose("[Menu] Pointer for " + Classes.DisplayName(c) + " (" + (p.Keyboard ? "mouse" : "controller") + ")");
            }

            // 950 px/s at a 1080-high screen, scaled by height. Example: 720 high gives 950 ×
            // 0.667 ≈ 633 px/s. The factor is held between 0.6 and 2.5.
            float speed = 950f * Mathf.Clamp(Screen.height / 1080f, 0.6f, 2.5f);
            foreach (Pointer p in pointers)
            {
                // Re-reads the seat every frame because removals shift later players down.
                p.Index = locals.IndexOf(p.Character);
                p.Move(speed);
            }
        }

        private void DropPointers()
        {
            foreach (Pointer p in pointers) if (p.Controller != null) p.Controller.RemoveReceiver(p);
            pointers.Clear();
        }

        private void OnDestroy() { DropPointers(); }

        /// <summary>
        /// Sorting by networkNumber gives a stable seat order, and with it stable colours, whatever
        /// order Players returns.
        /// </summary>
        private static List<Character> Locals()
        {
            List<Character> result = new List<Character>();
            foreach (Character c in Classes.Players()) if (Classes.IsLocal(c)) result.Add(c);
            result.Sort((a, b) => a.networkNumber.CompareTo(b.networkNumber));
            return result;
        }

        /// <summary>
        /// True outside the lobby while abilities are allowed. OnGUI then ignores class clicks.
        /// </summary>
        private static bool Locked { get { return !Runtime.InLobby && Runtime.AbilitiesAllowed; } }

        // The Gambler's target, cycling through whoever else is in, empty allowed.
        private static int NextBet(Character self, int current)
        {
            // Gathers the distinct network numbers of everyone except self, then sorts them, so
            // repeated clicks step through a fixed order.
            List<int> others = new List<int>();
            foreach (Character c in Classes.Players())
                if (c != self && !others.Contains(c.networkNumber)) others.Add(c.networkNumber);
            // With nobody else present the bet is set to 0.
            if (others.Count == 0) return 0;
            others.Sort();
            // IndexOf gives -1 when current is not in the list, so the result is the first entry.
            // Example: others [2, 5, 7] with current 7 gives index 2, then (2 + 1) % 3 = 0, which
            // wraps to 2.
            int i = others.IndexOf(current);
            return others[(i + 1) % others.Count];
        }

        /// <summary>
        /// Font sizes are base sizes times scale. Colours come from PanelSkin when it has a
        /// texture, otherwise fixed values.
        /// </summary>
        private void BuildStyles(float scale)
        {
            styleScale = scale;
            PanelSkin.Load();
            // A single white pixel, made once. Fill tints it through GUI.color, and the arrow
            // material uses it as a plain texture.
            if (solid == null)
            {
                solid = new Texture2D(1, 1);
                solid.SetPixel(0, 0, Color.white);
                solid.Apply();
            }
            bool tex = PanelSkin.HasTexture;
            Color ink = tex ? PanelSkin.TextColor : Color.white;
            Color hintColor = tex ? PanelSkin.HintColor : new Color(0.75f, 0.78f, 0.85f);
            title = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(30 * scale),
                fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            title.normal.textColor = tex ? PanelSkin.TitleColor : new Color(1f, 0.82f, 0.25f);
            chip = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(16 * scale),
                fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false,
                clipping = TextClipping.Clip };
            chip.normal.textColor = Paper;
            cell = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(18 * scale),
                alignment = TextAnchor.MiddleCenter, wordWrap = false };
            cell.normal.textColor = ink;
            // cellOn copies cell, then becomes bold in the chip text colour for picked cells.
            cellOn = new GUIStyle(cell) { fontStyle = FontStyle.Bold };
            cellOn.normal.textColor = Paper;
            body = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(17 * scale),
                alignment = TextAnchor.UpperLeft, wordWrap = true };
            body.normal.textColor = ink;
            hint = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(14 * scale),
                alignment = TextAnchor.MiddleLeft, wordWrap = false };
            hint.normal.textColor = hintColor;
            hintRight = new GUIStyle(hint) { alignment = TextAnchor.MiddleRight, fontSize = Mathf.RoundToInt(17 * scale) };
            // button inherits cellOn's bold and colour at a larger size.
            button = new GUIStyle(cellOn) { fontSize = Mathf.RoundToInt(20 * scale) };
            Font f = FontPicker.Get();
            // When FontPicker finds a font it goes to all eight styles. Otherwise they keep the
            // skin's font.
            if (f != null) foreach (GUIStyle st in new[] { title, chip, cell, cellOn, body, hint, hintRight, button })
                st.font = f;
        }

        /// <summary>
        /// GUI.color is restored so later labels and textures are not tinted.
        /// </summary>
        private void Fill(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, solid);
            GUI.color = old;
        }

        /// <summary>
        /// Four strips of thickness t lie inside r, and the corners are drawn twice.
        /// </summary>
        private void Frame(Rect r, Color c, float t)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        /// <summary>
        /// The double modulo keeps negative indices valid. Example: -1 gives (-1 % 8 + 8) % 8 = 7.
        /// </summary>
        private static Color ColorOf(int index) { return Palette[((index % Palette.Length) + Palette.Length) % Palette.Length]; }

        // Everyone whose pointer is on a given control, for marking and for letting them play along.
        private List<Pointer> Over(Rect r, bool clickedOnly)
        {
            List<Pointer> result = new List<Pointer>();
            // Pos and r share GUI coordinates. With clickedOnly set, only pointers whose Click is
            // still set this frame count.
            foreach (Pointer p in pointers)
                if (r.Contains(p.Pos) && (!clickedOnly || p.Click)) result.Add(p);
            return result;
        }

        private void OnGUI()
        {
            // OnGUI runs once per event type each frame. Drawing and acting only on Repaint
            // applies each click once, and Click is cleared at the end of this pass.
            if (!Showing || Event.current.type != EventType.Repaint) return;
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2.5f);
            // title is null until the first build, and a changed scale means a different screen
            // height.
            if (title == null || !Mathf.Approximately(scale, styleScale)) BuildStyles(scale);

            bool picking = Runtime.Selecting;
            bool tex = PanelSkin.HasTexture;
            Color tc = tex ? PanelSkin.TitleColor : new Color(1f, 0.82f, 0.25f);
            List<Character> locals = Locals();
            float pad = (tex ? PanelSkin.Padding : 28f) * scale;
            float rowH = 36f * scale;
            // Rows round up. Example: 10 classes over 4 columns gives 3 rows.
            int rows = Mathf.CeilToInt(ClassDefs.All.Count / (float)Columns);
            float w = 1240f * scale;
            // Sums the sections drawn below: header 50, chips 48, grid, gap 16, info 84, buttons
            // 56, tip 26, plus padding top and bottom.
            float h = pad * 2 + 50f * scale + 48f * scale + rows * rowH + 16f * scale + 84f * scale + 56f * scale + 26f * scale;
            // The top is clamped to 0, so a panel taller than the screen runs off the bottom
            // rather than the top.
            Rect area = new Rect((Screen.width - w) / 2f, Mathf.Max(0f, (Screen.height - h) / 2f), w, h);
            if (tex) PanelSkin.Draw(area);
            else Fill(area, new Color(0.08f, 0.09f, 0.12f, 0.95f));
            float left = area.x + pad, innerW = w - pad * 2, y = area.y + pad;

            GUI.Label(new Rect(left, y, innerW, 40f * scale), picking ? "CHOOSE YOUR CLASS" : "CLASSES", title);
            // Shares the title's rect and is right-aligned, so the countdown sits at the far end
            // of the same line.
            if (picking)
                GUI.Label(new Rect(left, y, innerW, 40f * scale),
                    "The match starts when everyone is ready, or in "
                        + Mathf.CeilToInt(Runtime.SelectTimeLeft) + " s", hintRight);
            y += 50f * scale;

            // Each local player as a chip in their seat colour with their choice.
            if (locals.Count == 0) GUI.Label(new Rect(left, y, innerW, 40f * scale), "No local player yet.", body);
            // Chips share the inner width up to 300 px each. Max(1, ...) avoids dividing by zero
            // with no locals.
            float chipW = Mathf.Min(300f * scale, innerW / Mathf.Max(1, locals.Count));
            for (int i = 0; i < locals.Count; i++)
            {
                PlayerState ps = Classes.State(locals[i].networkNumber);
                string kind = locals[i].CharacterSprite.ToString();
                // Keeps the first character of the sprite enum name and lowercases the rest.
                kind = kind.Substring(0, 1) + kind.Substring(1).ToLowerInvariant();
                // Local chips show Chosen, while the line for others further down shows Class.
                string who = kind + ": " + ClassDefs.Get(ps.Chosen).Name + (picking && ps.Confirmed ? "  (ready)" : "");
                Rect c = new Rect(left + i * chipW, y, chipW - 8f * scale, 38f * scale);
                Fill(c, ColorOf(i));
                GUI.Label(c, who, chip);
            }
            y += 48f * scale;

            // The class grid. Each pointer frames the cell it is over in its colour;
            // a cell chosen by several players is split between their colours. Clicking
            // a cell takes that class for the pointer's player.
            Pointer focus = null;
            // Ties go to the earlier pointer in the list, since only a strictly larger LastActive
            // replaces it.
            foreach (Pointer p in pointers) if (focus == null || p.LastActive > focus.LastActive) focus = p;
            ClassInfo focused = null;
            float colW = innerW / Columns;
            for (int i = 0; i < ClassDefs.All.Count; i++)
            {
                ClassInfo ci = ClassDefs.All[i];
                // Cells fill row by row. Example: i = 5 lands in column 1, row 1, with a 3-px
                // inset on each side.
                Rect r = new Rect(left + (i % Columns) * colW + 3f * scale,
                                  y + (i / Columns) * rowH + 2f * scale, colW - 6f * scale, rowH - 4f * scale);
                // Stores seat indices, so a cell's stripes match the players' chip colours.
                List<int> pickedBy = new List<int>();
                for (int j = 0; j < locals.Count; j++)
                    if (Classes.State(locals[j].networkNumber).Chosen == ci.Id) pickedBy.Add(j);
                for (int j = 0; j < pickedBy.Count; j++)
                {
                    // Equal stripes in seat order. Example: two pickers each get half the cell.
                    float sw = r.width / pickedBy.Count;
                    Fill(new Rect(r.x + j * sw, r.y, sw, r.height), ColorOf(pickedBy[j]));
                }
                foreach (Pointer p in Over(r, false))
                {
                    Frame(r, ColorOf(p.Index), 3f * scale);
                    // Records the cell under the focus pointer for the info area below.
                    if (p == focus) focused = ci;
                }
                // Drawn after the stripes and frames so the name sits on top.
                GUI.Label(r, ci.Name, pickedBy.Count > 0 ? cellOn : cell);

                // The class portrait to the left of the name, sitting in the coloured part.
                Sprite icon = ci.Id == ClassId.None ? null : Visuals.Art("icon_" + ci.Id.ToString().ToLowerInvariant());
                if (icon != null)
                {
                    // The icon is 4 px taller than the cell and centred vertically, so it
                    // overhangs both edges slightly.
                    float s = r.height + 4f * scale;
                    GUI.DrawTexture(new Rect(r.x + 6f * scale, r.y + (r.height - s) / 2f, s, s),
                                    icon.texture, ScaleMode.ScaleToFit, true);
                }
                // Clicks apply after this cell is drawn, so the new stripes show on the next
                // repaint.
                foreach (Pointer p in Over(r, true))
                {
                    PlayerState who = Classes.State(p.Character.networkNumber);
                    if (Locked) continue;
                    // Once a player is ready, their choice stays for this selection.
                    if (picking && who.Confirmed) continue;
                    Classes.SetLocal(p.Character, ci.Id);
                }
            }
            y += rows * rowH + 16f * scale;

            // Whatever is under the pointer that acted last, else that player's class.
            ClassInfo info = focused;
            // Falls back to the focus player's chosen class when its pointer is over no cell.
            if (info == null && focus != null) info = ClassDefs.Get(Classes.State(focus.Character.networkNumber).Chosen);

            if (info != null)
            {
                // Active classes get a note about the ability button. The drawback line is added
                // only when one is set.
                string text = info.Name.ToUpperInvariant() + (info.Active ? "  (uses the ability button)" : "") + "\n"
                    + info.Ability + (string.IsNullOrEmpty(info.Drawback) ? "" : "\nDrawback: " + info.Drawback);
                Sprite pic = info.Id == ClassId.None ? null : Visuals.Art("icon_" + info.Id.ToString().ToLowerInvariant());
                float indent = 0f;
                // With a picture, the text is indented past the 84-px icon plus an 8-px gap.
                if (pic != null) { indent = 92f * scale; GUI.DrawTexture(new Rect(left, y - 4f * scale, 84f * scale, 84f * scale), pic.texture, ScaleMode.ScaleToFit, true); }
                GUI.Label(new Rect(left + indent, y, innerW - indent, 84f * scale), text, body);
            }
            y += 84f * scale;

            float bx = left;
            Rect ready = new Rect(bx, y, 200f * scale, 44f * scale);
            // Full alpha while any pointer hovers, otherwise 0.88.
            Fill(ready, new Color(tc.r, tc.g, tc.b, Over(ready, false).Count > 0 ? 1f : 0.88f));
            GUI.Label(ready, picking ? "READY" : "CLOSE", button);
            foreach (Pointer p in Over(ready, true))
            {
                // During a selection a click confirms that player once. Otherwise any click closes
                // the panel for everyone.
                if (picking) { if (!Classes.State(p.Character.networkNumber).Confirmed) Classes.Confirm(p.Character); }
                else open = false;
            }
            bx += 212f * scale;

            bool gamblerPicked = false;
            // The bet button only appears when at least one local player has the Gambler selected.
            foreach (Character c in locals) gamblerPicked |= Classes.State(c.networkNumber).Chosen == ClassId.Gambler;
            if (gamblerPicked)
            {
                List<string> names = new List<string>();
                foreach (Character c in locals)
                {
                    PlayerState ps = Classes.State(c.networkNumber);
                    if (ps.Chosen != ClassId.Gambler) continue;
                    Character target = Classes.Find(ps.Bet);
                    // Shows "nobody" when Find returns nothing or the bet points back at the
                    // player.
                    names.Add(target != null && target != c ? Classes.DisplayName(target) : "nobody");
                }
                Rect bet = new Rect(bx, y, 400f * scale, 44f * scale);
                Fill(bet, new Color(tc.r, tc.g, tc.b, Over(bet, false).Count > 0 ? 1f : 0.88f));
                GUI.Label(bet, "Bet on: " + string.Join(" / ", names.ToArray()), button);
                foreach (Pointer p in Over(bet, true))
                {
                    PlayerState ps = Classes.State(p.Character.networkNumber);
                    // Each clicking pointer advances only its own player's bet, and only if that
                    // player is the Gambler.
                    if (ps.Chosen == ClassId.Gambler) ps.Bet = NextBet(p.Character, ps.Bet);
                }
                // 400 px wide plus a 12-px gap, like 200 plus 12 for the first button.
                bx += 412f * scale;
            }

            // The rest of the table, so everyone can see who has not chosen yet.
            List<string> others = new List<string>();
            foreach (Character c in Classes.Players())
            {
                if (Classes.IsLocal(c)) continue;
                PlayerState ps = Classes.State(c.networkNumber);
                // Remote players show their Class rather than Chosen, with a ready mark during a
                // selection.
                others.Add(Classes.DisplayName(c) + ": " + ClassDefs.Get(ps.Class).Name + (picking && ps.Confirmed ? " (ready)" : ""));
            }
            if (others.Count > 0)
                GUI.Label(new Rect(bx + 10f * scale, y, left + innerW - bx - 10f * scale, 44f * scale),
                    string.Join("   ", others.ToArray()), hint);
            y += 56f * scale;

            // Locked takes priority, then a count of pointers below the number of locals, else the
            // controls help.
            string tip = Locked ? "A run is in progress. Classes can be changed again afterwards."
                : pointers.Count < locals.Count ? "A player without a controller has no pointer here."
                : "Stick or mouse moves your pointer, jump or click picks.  Ability button in the run: "
                  + Plugin.AbilityKey.Value + " or R1.";
            GUI.Label(new Rect(left, y, innerW, 24f * scale), tip, hint);

            // Last, so a pointer is never hidden behind the panel.
            foreach (Pointer p in pointers) { DrawPointer(p, scale); p.Click = false; }
        }

        // The character's own cursor sprite, drawn from its mesh and texture with GL,
        // followed by an arrow in the seat colour.
        private void DrawPointer(Pointer p, float scale)
        {
            // One unit scales both the arrow geometry and the cursor's offset from the tip.
            float unit = scale * 1.25f;
            Vector2 at = p.Pos;
            try
            {
                // Any exception while finding or drawing the cursor skips only the cursor. The
                // arrow below is still drawn.
                CharacterSpriteLibrary lib = CharacterSpriteManager.GetInstance().GetCharacterSprites(p.Character.CharacterSprite);
                Sprite cursor = lib != null ? lib.OKCursor : null;
                // Needs a texture and mesh triangles, since the sprite is drawn from its own mesh.
                if (cursor != null && cursor.texture != null && cursor.triangles.Length > 0)
                {
                    // Made once and reused. Only its texture is swapped for each pointer.
                    if (pointerMaterial == null) pointerMaterial = new Material(Shader.Find("Sprites/Default"));
                    pointerMaterial.mainTexture = cursor.texture;
                    Bounds b = cursor.bounds;
                    // Maps the sprite's longer side to 52 px × scale. Example: bounds 1.3 × 1.0 at
                    // scale 1 gives 40 px per unit. The 0.01 floor avoids dividing by zero.
                    float size = 52f * scale / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.y));
                    // Puts the cursor down and to the right of the pointer tip, leaving the tip
                    // itself for the arrow.
                    float ox = at.x + 16f * unit;
                    float oy = at.y + 18f * unit;

                    Vector2[] verts = cursor.vertices;
                    Vector2[] uvs = cursor.uv;
                    ushort[] tris = cursor.triangles;
                    pointerMaterial.SetPass(0);
                    GL.PushMatrix();
                    // A pixel matrix with top 0 matches the GUI's y-down, so Pos works unchanged
                    // as a vertex position.
                    GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f);
                    GL.Begin(GL.TRIANGLES);
                    GL.Color(Color.white);
                    for (int i = 0; i < tris.Length; i++)
                    {
                        Vector2 v = verts[tris[i]];
                        Vector2 uv = uvs[tris[i]];
                        GL.TexCoord2(uv.x, uv.y);
                        // Sprite y points up, so vertices are measured down from bounds max.y.
                        // Example: a vertex at max.y lands at oy.
                        GL.Vertex3(ox + (v.x - b.min.x) * size, oy + (b.max.y - v.y) * size, 0f);
                    }
                    GL.End();
                    GL.PopMatrix();
                }
            }
            catch (System.Exception) { /* cursors are content; anything missing gets the arrow only */ }

            // Seat colour arrow over it, so two close together stay tellable.
            if (arrowMaterial == null) { arrowMaterial = new Material(Shader.Find("Sprites/Default")); arrowMaterial.mainTexture = solid; }
            // The white one-pixel texture lets GL.Color set a flat colour.
            arrowMaterial.SetPass(0);
            GL.PushMatrix();
            GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f);
            GL.Begin(GL.TRIANGLES);
            // Outline then fill, so the hue reads against the cursor's own colours.
            Triangle(at, new Vector2(-3f, -6f), new Vector2(-3f, 31f), new Vector2(24f, 19f), unit, new Color(0.12f, 0.11f, 0.10f));
            // The coloured triangle's tip sits exactly at Pos, the point that is hit-tested.
            Triangle(at, new Vector2(0f, 0f), new Vector2(0f, 25f), new Vector2(17f, 17f), unit, ColorOf(p.Index));
            GL.End();
            GL.PopMatrix();
        }

        private static void Triangle(Vector2 origin, Vector2 a, Vector2 b, Vector2 c, float unit, Color color)
        {
            GL.Color(color);
            // One texture coordinate for all three vertices samples the single white pixel, and
            // the current GL.Color tints it.
            GL.TexCoord2(0.5f, 0.5f);
            GL.Vertex3(origin.x + a.x * unit, origin.y + a.y * unit, 0f);
            GL.Vertex3(origin.x + b.x * unit, origin.y + b.y * unit, 0f);
            GL.Vertex3(origin.x + c.x * unit, origin.y + c.y * unit, 0f);
        }
    }
}
