/*
 * Draws an on-screen box with Unity's immediate-mode GUI that shows either a scrolling hit log or
 * a fight scoreboard, where the scoreboard has current, session, history, saved and detail views.
 * Draw is the entry point on each GUI pass. It builds styles and background textures on demand,
 * places and sizes the box from offsets measured from the bottom-right corner, then hands the area
 * under the title bar to DrawBody or DrawFight. Toggles, size and position persist in BepInEx
 * config entries. Drag state, scroll positions, the cached plain-text log and the set of expanded
 * players live only in fields. Static helpers turn a FightSnapshot into rich-text strings, so the
 * same text serves both the on-screen labels and the clipboard copy.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace GalraVan
{
    // The on-screen box: the hit log, the fight scoreboard, or saved fights.
    internal class Widget
    {
        // Switches inside the widget, while the mouse is free.
        private enum View { Current, Session, History, Saved, Detail }

        /// <summary>
        /// Default distance from both screen edges and the value a right-click on the title bar
        /// resets to. The recap also uses it as vertical padding.
        /// </summary>
        private const float Margin = 12f;
        private const float BarHeight = 22f;
        /// <summary>
        /// Size of the corner marker label, and the width the recap text is narrowed by. The grip's
        /// hit area in HandleResize is a separate 20 by 20 pixels.
        /// </summary>
        private const float Grip = 16f;
        /// <summary>
        /// Lower bounds used both when Draw clamps the size and while the corner is dragged.
        /// </summary>
        private const float MinW = 280f;
        private const float MinH = 82f;
        /// <summary>
        /// Only the last this-many log items are drawn and copied. With 150 items, drawing starts
        /// at index 30.
        /// </summary>
        private const int MaxShown = 120;

        private readonly ConfigEntry<bool> visible;      // F8
        private readonly ConfigEntry<bool> minimized;    // click the bar's ▾
        private readonly ConfigEntry<bool> detailAll;    // full text with no need to click first
        private readonly ConfigEntry<bool> fightTab;     // which tab to open on
        private readonly ConfigEntry<int> width;
        private readonly ConfigEntry<int> height;
        private readonly ConfigEntry<int> fontSize;
        /// <summary>
        /// Saved only when a move drag ends or on reset; curX and curY carry the live value in
        /// between.
        /// </summary>
        private readonly ConfigEntry<float> offsetX;     // distance from the right edge
        private readonly ConfigEntry<float> offsetY;     // distance from the bottom edge
        private readonly ConfigEntry<float> opacity;

        /// <summary>
        /// Clamped again on every Draw, and written back to width and height only when the resize
        /// drag ends.
        /// </summary>
        private float curW, curH;                        // size while dragging the corner
        private Vector2 scroll;
        private Vector2 fightScroll;
        /// <summary>
        /// Measured on Repaint from the end marker in DrawBody, then compared with the scroll
        /// position to decide whether to keep following the log.
        /// </summary>
        private float contentHeight;
        private bool resizing;
        /// <summary>
        /// Mouse position and box size captured at mouse-down. Each drag event recomputes the size
        /// from these rather than adding up small steps, so the size does not drift.
        /// </summary>
        private Vector2 resizeMouse;
        private Vector2 resizeSize;

        private bool moving;
        private float curX, curY;                        // position while dragging by the title bar
        private Vector2 moveMouse;
        private Vector2 moveOffset;
        /// <summary>
        /// Not kept in config, so every session starts in the normal rich view.
        /// </summary>
        private bool textMode;
        private bool stick = true;                       // following the end of the log
        private int seenAdded = -1;                      // so it scrolls to bottom when something new appears
        /// <summary>
        /// Cache for PlainText, valid while the log's added count and the detail setting match the
        /// values it was built with.
        /// </summary>
        private string plain;
        private int plainAdded = -1;
        private bool plainDetail;

        /// <summary>
        /// The message and the unscaled-time deadline for the title-bar flash. Unscaled time lets
        /// it expire even when the game's time scale is zero.
        /// </summary>
        private string toast;
        private float toastUntil;

        /// <summary>
        /// Starts at Current, the first enum member.
        /// </summary>
        private View view;
        /// <summary>
        /// Keyed by player name and shared by every snapshot, so opening one player's breakdown
        /// opens it in every fight view that lists that name.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> expanded = new System.Collections.Generic.HashSet<string>();

        // Styles, built lazily and rebuilt when the font size changes.
        private GUIStyle text, entry, title, button, area;
        /// <summary>
        /// hover is made in Init; bg and bar are made in Backgrounds.
        /// </summary>
        private Texture2D bg, bar, hover;
        private float bgOpacity;                         // the opacity bg and bar were built with
        /// <summary>
        /// -1 is outside the allowed font range of 9 to 24, so the first Init always builds the
        /// styles.
        /// </summary>
        private int styledFont = -1;

        /// <summary>
        /// Binds every setting under the "Widget" section, then seeds the live position and size
        /// from the saved values.
        /// </summary>
        public Widget(ConfigFile config)
        {
            visible     = config.Bind("Widget", "Visible", true, "Widget shown (F8 toggles).");
            minimized   = config.Bind("Widget", "Minimized", false, "Only the title bar with the last line.");
            detailAll   = config.Bind("Widget", "Detailed", false, "Show every hit detailed (otherwise click a hit to expand it).");
            fightTab    = config.Bind("Widget", "Fight tab", false, "Show the fight scoreboard instead of the hit log.");
            width       = config.Bind("Widget", "Width", 560, "Width in pixels (drag the top-left corner to resize).");
            height      = config.Bind("Widget", "Height", 260, "Height in pixels.");
            fontSize    = config.Bind("Widget", "Font size", 13, new ConfigDescription("Text size.", new AcceptableValueRange<int>(9, 24)));
            opacity     = config.Bind("Widget", "Background opacity", 0.6f,
                          new ConfigDescription("0 = transparent, 1 = solid.", new AcceptableValueRange<float>(0f, 1f)));
            offsetX     = config.Bind("Widget", "Offset from right", Margin,
                          "Distance from the right edge of the screen (drag the title bar to move).");
            offsetY     = config.Bind("Widget", "Offset from bottom", Margin,
                          "Distance from the bottom edge of the screen.");
            // Drags work on these live copies, and the config is only written when a drag ends.
            curX = offsetX.Value;
            curY = offsetY.Value;
            curW = width.Value;
            curH = height.Value;
        }

        /// <summary>
        /// Flips the config entry, so the hidden or shown state persists.
        /// </summary>
        public void ToggleVisible()
        {
            visible.Value = !visible.Value;
        }

        /// <summary>
        /// Builds every style in one go and rebuilds all of them whenever the font size setting
        /// changes. Each rebuild also makes a fresh hover texture.
        /// </summary>
        private void Init()
        {
            // The skin only exists from inside OnGUI, hence built lazily instead of in the constructor.
            if (text != null && styledFont == fontSize.Value)
                return;
            styledFont = fontSize.Value;

            // Every text style starts from the skin's label and is then adjusted, so it keeps the
            // skin's font.
            text = new GUIStyle(GUI.skin.label);
            // Lines carry tags like <color> and <b>.
            text.richText = true;
            text.wordWrap = true;
            text.fontSize = fontSize.Value;
            text.margin = new RectOffset(2, 2, 1, 1);
            text.padding = new RectOffset(4, 4, 1, 1);
            text.normal.textColor = new Color(0.92f, 0.90f, 0.85f);

            hover = Solid(new Color(1f, 1f, 1f, 0.08f));

            // Clickable rows copy the plain text style, so they look like ordinary lines until the
            // pointer is over them or they are pressed.
            entry = new GUIStyle(text);
            entry.hover.background = hover;
            entry.hover.textColor = Color.white;
            entry.active.background = hover;
            entry.active.textColor = Color.white;

            title = new GUIStyle(text);
            // Must live on one line, otherwise the bar grows a strip when it cut itself off.
            title.wordWrap = false;
            title.clipping = TextClipping.Clip;
            title.fontStyle = FontStyle.Bold;
            title.alignment = TextAnchor.MiddleLeft;

            // Text mode shows the log through this text area. Rich text is off, so tags appear as
            // written, and the backgrounds are cleared so it blends into the box.
            area = new GUIStyle(GUI.skin.textArea);
            area.richText = false;
            area.wordWrap = true;
            area.fontSize = fontSize.Value;
            area.normal.background = null;
            area.focused.background = null;
            area.hover.background = null;
            area.normal.textColor = new Color(0.92f, 0.90f, 0.85f);
            area.focused.textColor = area.normal.textColor;
            area.hover.textColor = area.normal.textColor;

            // The skin's button, with rich text and a smaller font.
            button = new GUIStyle(GUI.skin.button);
            button.richText = true;
            // Two points smaller than the text, never below 10. A font of 13 gives 11; a font of 9
            // gives 10.
            button.fontSize = Mathf.Max(10, fontSize.Value - 2);
            button.padding = new RectOffset(4, 4, 1, 1);
        }

        /// <summary>
        /// A one-pixel texture that GUI.DrawTexture stretches over any rectangle to fill it with
        /// one colour.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        // (Re)built when the opacity changes, so the slider shows up straight away.
        private void Backgrounds()
        {
            // Compared with the opacity they were built with, not the texture's alpha, which the
            // texture keeps in 8 bits and so may never equal the setting.
            if (bg == null || bgOpacity != opacity.Value)
            {
                bgOpacity = opacity.Value;
                // The box uses the opacity as is.
                bg = Solid(new Color(0.03f, 0.03f, 0.03f, opacity.Value));
                // The bar is 0.2 more opaque than the box, capped at 1. An opacity of 0.6 gives
                // 0.8; 0.9 gives 1.
                bar = Solid(new Color(0.12f, 0.10f, 0.07f, Mathf.Min(1f, opacity.Value + 0.2f)));
            }
        }

        // Drawn from OnGUI in Plugin, because GUI only exists there.
        public void Draw()
        {
            // Only while playing (the game exists only once a character is entering or in the world).
            if (Game.instance == null)
                return;

            // Runs before the recap and the visibility check, because the recap also needs the
            // text style and the bar texture.
            Init();
            Backgrounds();

            // The recap shows even while the widget is hidden.
            if (Log.RecapVisible)
                DrawRecap();

            if (!visible.Value)
                return;

            // A visible cursor is taken to mean the mouse is free. Buttons, dragging, resizing and
            // clickable rows all depend on this flag.
            bool freeMouse = Cursor.visible;
            // Width is clamped to the minimum and to the screen less 24 pixels. When minimized,
            // the height is just the title bar.
            float w = Mathf.Clamp(curW, MinW, Screen.width - 24f);
            float h = minimized.Value ? BarHeight : Mathf.Clamp(curH, MinH, Screen.height - 24f);
            // Keeps the box on screen. On a 1920-pixel-wide screen with a 560-pixel box, curX can
            // be at most 1360.
            curX = Mathf.Clamp(curX, 0f, Mathf.Max(0f, Screen.width - w));
            curY = Mathf.Clamp(curY, 0f, Mathf.Max(0f, Screen.height - h));
            // Converts the right and bottom offsets into Unity's top-left rectangle. With a screen
            // 1920 wide, a box 560 wide and curX of 12, x is 1920 - 560 - 12 = 1348.
            Rect r = new Rect(Screen.width - w - curX, Screen.height - h - curY, w, h);

            if (freeMouse && !minimized.Value)
            {
                // Handled before the title-bar buttons and the move area, so a press on the grip
                // is used here first.
                HandleResize(r);
            }
            
           
            GUI.DrawTexture(r, bg);

            // The bar: the buttons on it only show while the mouse is free; with the
            // mouse locked there is nothing to point with, and they would only take
            // clicks that belong to the game.
            Rect titleBar = new Rect(r.x, r.y, w, BarHeight);
            GUI.DrawTexture(titleBar, bar);

            // x walks left from the right edge. Each button takes its width plus a 2-pixel gap,
            // and the final x marks where the title text has to stop.
            float x = r.xMax - 4f;
            if (freeMouse)
            {
                x -= BarHeight + 2f;
                if (GUI.Button(new Rect(x, r.y + 2f, BarHeight, 18f), minimized.Value ? "▴" : "▾", button))
                    minimized.Value = !minimized.Value;

                if (!minimized.Value)
                {
                    x -= 82f;
                    if (GUI.Button(new Rect(x, r.y + 2f, 80f, 18f), Lang.S(detailAll.Value ? "w_detailed" : "w_list"), button))
                        detailAll.Value = !detailAll.Value;

                    x -= 58f;
                    if (GUI.Button(new Rect(x, r.y + 2f, 56f, 18f), Lang.S(textMode ? "w_normal" : "w_text"), button))
                        textMode = !textMode;

                    x -= 62f;
                    if (GUI.Button(new Rect(x, r.y + 2f, 60f, 18f), Lang.S("w_copy"), button))
                        Copy(fightTab.Value ? Log.Plain(ViewText()) : PlainText(), Lang.S("w_copied_log"));

                    x -= 58f;                    
                    if (GUI.Button(new Rect(x, r.y + 2f, 56f, 18f), Lang.S(fightTab.Value ? "w_tab_log" : "w_tab_fight"), button))
                        fightTab.Value = !fightTab.Value;
                }
            }

            // Collapsed, the last line rides on the title bar so it is still readable.
            string label = Lang.S("w_title");
            // Only one extra goes on the bar, in this order: a live toast, then the fight meter
            // when minimized, then the last log line when minimized, then the free-mouse hint
            // while the mouse is locked.
            if (toast != null && Time.unscaledTime < toastUntil)
                label += "   <color=#8fe08f>" + toast + "</color>";
            else if (minimized.Value && Meter() != null)
                label += "   " + Meter();
            else if (minimized.Value && Log.Items.Count > 0)
                label += "   " + Log.Items[Log.Items.Count - 1].Compact;
            else if (!freeMouse)
                label += "   <color=#8a8a8a><size=" + Mathf.Max(9, fontSize.Value - 2)
                       + ">" + Lang.S("w_free_mouse") + "</size></color>";

            // The resize grip takes the left corner, so the title starts after it.
            float left = r.x + (freeMouse && !minimized.Value ? 20f : 6f);
            // The title stops 4 pixels short of the leftmost button. With the mouse locked, x
            // never moved, so the title spans nearly the whole bar.
            Rect titleArea = new Rect(left, r.y, x - left - 4f, BarHeight);
            if (freeMouse)
                HandleMove(titleArea, w, h);
            GUI.Label(titleArea, label, title);

            if (freeMouse && !minimized.Value)
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, Grip, Grip), "<color=#c8a860>◤</color>", text);

            if (minimized.Value)
                return;

            // The body sits 2 pixels inside the box and starts just below the title bar.
            if (fightTab.Value)
                DrawFight(new Rect(r.x + 2f, r.y + BarHeight + 2f, w - 4f, h - BarHeight - 4f), freeMouse);
            else
                DrawBody(new Rect(r.x + 2f, r.y + BarHeight + 2f, w - 4f, h - BarHeight - 4f), freeMouse);
        }

        // "12:34" for fight durations.
        private static string Dur(float seconds)
        {
            // Rounds to whole seconds, then splits into minutes and zero-padded seconds. For
            // example, 125.3 becomes 125, which shows as "2:05".
            int s = Mathf.RoundToInt(seconds);
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        // The running fight's standing, on one line for the title bar.
        private static string Meter()
        {
            // Returns null when there is no fight, the fight has ended or it has no rows. Draw
            // then falls back to the last log line.
            FightSnapshot f = Stats.Current;
            if (f == null || f.Ended || f.Rows.Count == 0)
                return null;

            string r = "<color=#ffcc40>⚔ " + Dur(f.Duration) + "</color>";
            // Shows at most the first two rows.
            for (int i = 0; i < Mathf.Min(2, f.Rows.Count); i++)
            {
                FightSnapshot.Row x = f.Rows[i];
                // The damage per second divides by at least one second, so a 300-damage hit in a
                // 0.4-second fight shows 300 rather than 750.
                r += "   " + x.Name + " " + Combat.N(x.Done) + " (" + Lang.S("f_dps", Combat.N(x.Done / Mathf.Max(1f, f.Duration))) + ")";
            }
            return r;
        }

        private static FightSnapshot CurrentFight()
        {
            // Prefers a running fight. Otherwise it returns the last fight, or the current one
            // when there is no last. Because ?: binds looser than ??, the ?? applies only to the
            // else branch.
            return Stats.Current != null && !Stats.Current.Ended ? Stats.Current : Stats.Last ?? Stats.Current;
        }

        /// <summary>
        /// Counts the foes not marked dead for the "alive of total" figure.
        /// </summary>
        private static string FightHeader(FightSnapshot f, string title)
        {
            int alive = 0;
            foreach (FightSnapshot.Foe m in f.Foes)
                if (!m.Dead)
                    alive++;

            string h = "<color=#e0c070>" + title + "</color>  ·  " + Dur(f.Duration);
            if (f.Foes.Count > 0)
                h += "  ·  " + Lang.S("f_foes") + " " + Lang.S("f_alive_count", alive, f.Foes.Count);
            return h;
        }

        // The two lines one player gets: a bar of their share with the numbers, then the odds and ends.
        private static string RowText(FightSnapshot f, FightSnapshot.Row r, float total)
        {
            Player lp = Player.m_localPlayer;
            // A total of zero gives a share of zero, which avoids a division by zero.
            float share = total > 0 ? r.Done / total : 0f;

            // A 12-cell bar. A share of 0.5 gives 6 gold cells and 6 grey ones; a share of 0.04
            // rounds to 0 gold cells.
            int n = Mathf.RoundToInt(share * 12f);
            string bar = "<color=#c8a860>" + new string('█', n) + "</color>" +
                         "<color=#3a3a3a>" + new string('█', 12 - n) + "</color>";

            // The local player's own row gets a blue name.
            string who = lp != null && r.Name == lp.GetPlayerName()
                       ? "<color=#9ad0ff>" + r.Name + "</color>" : r.Name;
            string rest = "      " + Lang.S("f_taken", Combat.N(r.Taken)) + "  ·  " +
                          Lang.S("f_heal", Combat.N(r.Healing)) + "  ·  " +
                          Lang.S("f_kills", r.Kills);
            // Overkill is only shown from 1 upward, so rounding leftovers don't add noise.
            if (r.Overkill >= 1f)
                rest += "  ·  " + Lang.S("f_overkill", Combat.N(r.Overkill));

            return bar + "  <b>" + who + "</b>  " +
                   Combat.N(r.Done) + " (" + Combat.N(share * 100f) + "%)  ·  " +
                   Lang.S("f_dps", Combat.N(r.Done / Mathf.Max(1f, f.Duration))) + "\n" +
                   "<color=#b8b8b8>" + rest + "</color>";
        }

        // Where the damage came from: skill, pet, hit count. Empty when there is nothing to say.
        private static string BreakdownText(FightSnapshot.Row r)
        {
            StringBuilderLite sb = new StringBuilderLite();

            // Sorts a copy of the row's skill totals, so the row itself is left untouched, in
            // descending order of damage.
            var skills = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, float>>(r.Skills);
            skills.Sort((a, b) => b.Value.CompareTo(a.Value));
            // The sum over skills is the base for both the percentages and the average hit. Skills
            // of 300 and 100 give 75% and 25%, and 8 hits give an average of 400 / 8 = 50.
            float by = 0f;
            foreach (var p in skills)
                by += p.Value;

            if (skills.Count > 0)
            {
                sb.Line("<color=#e0c070>        " + Lang.S("f_by_skill") + "</color>");
                foreach (var p in skills)
                {
                    // Key 0 is shown with the "no skill" label instead of a skill name.
                    string what = p.Key == 0 ? Lang.S("f_skill_none") : Log.SkillName((Skills.SkillType)p.Key);
                    sb.Line("<color=#d8d8d8>          " + what + ": " + Combat.N(p.Value) +
                            " (" + Combat.N(by > 0 ? p.Value / by * 100f : 0f) + "%)</color>");
                }
            }

            if (r.Pets.Count > 0)
            {
                sb.Line("<color=#e0c070>        " + Lang.S("f_by_pet") + "</color>");
                foreach (var p in r.Pets)
                    sb.Line("<color=#8fe08f>          ↳ " + Lang.R(p.Key) + ": " + Combat.N(p.Value) + "</color>");
            }

            if (r.Hits > 0)
                sb.Line("<color=#b8b8b8>        " + Lang.S("f_hits", r.Hits, Combat.N(by / r.Hits)) + "</color>");

            return sb.ToString();
        }

        /// <summary>
        /// Puts a newline between lines but not after the last one, so nothing added means an empty
        /// string. Callers rely on this when they check Length &gt; 0. Line("") after earlier text
        /// adds a blank line.
        /// </summary>
        private class StringBuilderLite
        {
            private readonly System.Text.StringBuilder sb = new System.Text.StringBuilder();
            public void Line(string s)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(s);
            }
            public override string ToString() { return sb.ToString(); }
        }

        // Enemies grouped by name, with how many of them died and the damage they took.
        private static string FoesText(FightSnapshot f)
        {
            // order keeps the names in the order first seen. counts[nm][0] holds how many foes
            // have that name and counts[nm][1] how many of them died.
            var order = new System.Collections.Generic.List<string>();
            var counts = new System.Collections.Generic.Dictionary<string, int[]>();
            var taken = new System.Collections.Generic.Dictionary<string, float>();
            foreach (FightSnapshot.Foe m in f.Foes)
            {
                string nm = Lang.R(m.Name);
                if (!counts.ContainsKey(nm)) { counts[nm] = new int[2]; taken[nm] = 0; order.Add(nm); }
                counts[nm][0]++;
                if (m.Dead) counts[nm][1]++;
                taken[nm] += m.Taken;
            }

            var parts = new System.Collections.Generic.List<string>();
            foreach (string nm in order)
            {
                int[] c = counts[nm];
                // A single foe gets a dead or alive word; a group gets a count of dead. Three foes
                // with one name, two of them dead, show "×3" with the count 2 and their combined
                // damage taken.
                string st = c[0] == 1
                          ? Lang.S(c[1] == 1 ? "f_dead" : "f_alive")
                          : Lang.S("f_dead_count", c[1]);
                parts.Add(nm + (c[0] > 1 ? " ×" + c[0] : "") + " (" + st + ", " + Combat.N(taken[nm]) + ")");
            }
            return "<color=#b8b8b8>" + Lang.S("f_foes") + ": " + string.Join(", ", parts.ToArray()) + "</color>";
        }

        // A full write-up of one snapshot, for Copy.
        private static string FightText(FightSnapshot f, string title)
        {
            // Null gives the "no fight" text, so Copy always has something to put on the
            // clipboard.
            if (f == null)
                return Lang.S("f_none");

            StringBuilderLite sb = new StringBuilderLite();
            sb.Line(FightHeader(f, title));

            // Unlike the on-screen view, this includes every row's breakdown whether it is
            // expanded or not.
            float total = 0f;
            foreach (FightSnapshot.Row r in f.Rows)
                total += r.Done;

            foreach (FightSnapshot.Row r in f.Rows)
            {
                sb.Line("");
                sb.Line(RowText(f, r, total));
                string b = BreakdownText(r);
                if (b.Length > 0)
                    sb.Line(b);
            }
            if (f.Foes.Count > 0)
            {
                sb.Line("");
                sb.Line(FoesText(f));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The entry shown in the Detail view. It stays set after leaving Detail and is what the
        /// back button and the tab highlight test against.
        /// </summary>
        private Fights.Entry viewing;

        /// <summary>
        /// The History and Saved lists fall to the default case, so copying while looking at a list
        /// copies the current or last fight.
        /// </summary>
        private string ViewText()
        {
            switch (view)
            {
                case View.Session: return FightText(Fights.Session(), Lang.S("f_session_title", Fights.History.Count));
                case View.Detail: return viewing == null ? "" : FightText(viewing.Snap, Fights.Title(viewing.Snap));
                default:
                    FightSnapshot f = CurrentFight();
                    return FightText(f, f != null && !f.Ended ? Lang.S("f_active") : Lang.S("f_last"));
            }
        }

        private void Tab(View v, string key)
        {
            // In Detail, either History or Saved is highlighted, depending on whether the viewed
            // entry is in the saved list.
            bool on = view == v || (v == View.History && view == View.Detail && viewing != null && !Fights.Saved.Contains(viewing))
                    || (v == View.Saved && view == View.Detail && viewing != null && Fights.Saved.Contains(viewing));

            if (GUILayout.Button((on ? "<b>" : "") + Lang.S(key) + (on ? "</b>" : ""), button, GUILayout.ExpandWidth(false)))
            {
                view = v;
                // Every tab change starts at the top.
                fightScroll = Vector2.zero;
            }
        }

        private void DrawFight(Rect body, bool interactive)
        {
            // Tabs are drawn only while the mouse is free. With the mouse locked, the selected
            // view is still shown, but read-only.
            GUILayout.BeginArea(body);

            if (interactive)
            {
                GUILayout.BeginHorizontal();
                Tab(View.Current, "f_view_current");
                Tab(View.Session, "f_view_session");
                Tab(View.History, "f_view_history");
                Tab(View.Saved, "f_view_saved");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            // GUIStyle.none for the horizontal bar hides it, leaving only the vertical scrollbar.
            fightScroll = GUILayout.BeginScrollView(fightScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar);

            switch (view)
            {
                case View.Current:
                {
                    FightSnapshot f = CurrentFight();
                    if (f == null)
                        GUILayout.Label("<color=#8a8a8a>" + Lang.S("f_none") + "</color>", text);
                    else
                    {
                        DrawSnapshot(f, f.Ended ? Lang.S("f_last") : Lang.S("f_active"), interactive);
                        // The save button appears only for an ended fight that can be found in
                        // History.
                        Fights.Entry e = Fights.History.Find(x => x.Snap == f);
                        if (interactive && f.Ended && e != null)
                            SaveButton(e);
                    }
                    break;
                }
                case View.Session:
                {
                    if (Fights.History.Count == 0)
                        GUILayout.Label("<color=#8a8a8a>" + Lang.S("f_history_empty") + "</color>", text);
                    else
                        DrawSnapshot(Fights.Session(), Lang.S("f_session_title", Fights.History.Count), interactive);
                    break;
                }
                case View.History:
                {
                    DrawList(Fights.History, false, interactive);
                    break;
                }
                case View.Saved:
                {
                    DrawList(Fights.Saved, true, interactive);
                    break;
                }
                default:
                {
                    // Detail with nothing selected falls back to History for this pass.
                    if (viewing == null) { view = View.History; break; }
                    bool saved = Fights.Saved.Contains(viewing);
                    if (interactive && GUILayout.Button(Lang.S("f_back"), button, GUILayout.ExpandWidth(false)))
                    { view = saved ? View.Saved : View.History; break; }
                    // Shows day, month and time, then the fight's title.
                    DrawSnapshot(viewing.Snap, viewing.When.ToString("dd/MM HH:mm") + "  ·  " + Fights.Title(viewing.Snap), interactive);
                    // Only fights not yet in Saved are offered a save button.
                    if (interactive && !saved)
                        SaveButton(viewing);
                    break;
                }
            }

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        // One snapshot, one entry per player, with the breakdown behind a click.
        private void DrawSnapshot(FightSnapshot f, string title, bool interactive)
        {
            GUILayout.Label(FightHeader(f, title), text);

            float total = 0f;
            foreach (FightSnapshot.Row r in f.Rows)
                total += r.Done;

            foreach (FightSnapshot.Row r in f.Rows)
            {
                GUILayout.Space(3f);
                string rt = RowText(f, r, total);
                // Read before the click is handled, so a toggle shows its effect on the next pass.
                bool open = expanded.Contains(r.Name);

                if (interactive)
                {
                    if (GUILayout.Button(rt, entry))
                    {
                        if (open) expanded.Remove(r.Name); else expanded.Add(r.Name);
                    }
                }
                else
                    GUILayout.Label(rt, text);

                // Rows opened earlier stay open while the mouse is locked, even though they can't
                // be clicked then.
                if (open)
                {
                    string b = BreakdownText(r);
                    if (b.Length > 0)
                        GUILayout.Label(b, text);
                }
            }

            if (f.Foes.Count > 0)
            {
                GUILayout.Space(4f);
                GUILayout.Label(FoesText(f), text);
            }

            // The hint is only shown when there is a row to click.
            if (interactive && f.Rows.Count > 0)
                GUILayout.Label("<color=#8a8a8a><size=" + Mathf.Max(9, fontSize.Value - 2) + ">"
                              + Lang.S("f_click_hint") + "</size></color>", text);
        }

        private void SaveButton(Fights.Entry entry)
        {
            GUILayout.Space(4f);
            // Once the fight is saved, the button turns into a "saved" label on the next pass.
            if (Fights.IsSaved(entry.Snap, entry.When))
                GUILayout.Label("<color=#8fe08f>" + Lang.S("f_is_saved") + "</color>", text);
            else if (GUILayout.Button(Lang.S("f_save"), button, GUILayout.ExpandWidth(false)))
            {
                Fights.Save(entry.Snap, entry.When);
                ShowToast(Lang.S("f_saved_ok"));
            }
        }

        private void DrawList(System.Collections.Generic.List<Fights.Entry> list, bool saved, bool interactive)
        {
            if (list.Count == 0)
            {
                GUILayout.Label("<color=#8a8a8a>" + Lang.S(saved ? "f_saved_empty" : "f_history_empty") + "</color>", text);
                return;
            }

            // Deleting is held until after the loop, so the list isn't changed while it is being
            // enumerated.
            Fights.Entry remove = null;
            foreach (Fights.Entry e in list)
            {
                float done = 0f;
                foreach (FightSnapshot.Row r in e.Snap.Rows)
                    done += r.Done;

                // Saved fights show the date and time, history entries only the time.
                string rt = "<color=#e0c070>" + e.When.ToString(saved ? "dd/MM HH:mm" : "HH:mm") + "</color>  " +
                            Dur(e.Snap.Duration) + "  ·  " + Fights.Title(e.Snap) + "  ·  " +
                            Lang.S("f_players", e.Snap.Rows.Count) + ", " + Lang.S("dmg", Combat.N(done));

                GUILayout.BeginHorizontal();
                if (interactive)
                {
                    if (GUILayout.Button(rt, entry))
                    { viewing = e; view = View.Detail; fightScroll = Vector2.zero; }
                    // Only saved fights can be deleted.
                    if (saved && GUILayout.Button(Lang.S("f_delete"), button, GUILayout.ExpandWidth(false)))
                        remove = e;
                }
                else
                    GUILayout.Label(rt, text);
                GUILayout.EndHorizontal();
            }

            if (remove != null)
                Fights.Delete(remove);
        }

        // A small flash in the title bar, for things that happen off to the side.
        private void ShowToast(string message)
        {
            // The message shows for two seconds of unscaled time, in place of the other title
            // extras.
            toast = message;
            toastUntil = Time.unscaledTime + 2f;
        }

        // Right-click to reset, left-drag on the title bar to move.
        private void HandleMove(Rect area, float w, float h)
        {
            // A right-click resets both offsets to Margin and saves them at once. A left press
            // starts a drag from the current offsets.
            Event e = Event.current;

            if (e.type == EventType.MouseDown && area.Contains(e.mousePosition))
            {
                if (e.button == 1)
                {
                    curX = curY = Margin;
                    offsetX.Value = Margin;
                    offsetY.Value = Margin;
                    e.Use();
                    return;
                }
                if (e.button == 0)
                {
                    moving = true;
                    moveMouse = e.mousePosition;
                    // Remembers where the drag started, so each drag event computes an absolute
                    // position from this point.
                    moveOffset = new Vector2(curX, curY);
                    e.Use();
                    return;
                }
            }
            else if (moving && e.type == EventType.MouseDrag)
            {
                // The offsets count from the right and bottom edges, so moving right or down lowers them.
                curX = Mathf.Clamp(moveOffset.x - (e.mousePosition.x - moveMouse.x), 0f, Mathf.Max(0f, Screen.width - w));
                // Moving the mouse down by 30 pixels from an offset of 100 gives 70. The result is
                // clamped so the box stays on screen.
                curY = Mathf.Clamp(moveOffset.y - (e.mousePosition.y - moveMouse.y), 0f, Mathf.Max(0f, Screen.height - h));
                e.Use();
            }
            else if (moving && e.rawType == EventType.MouseUp)
            {
                moving = false;
                // Only now is the position written to the config.
                offsetX.Value = curX;
                offsetY.Value = curY;
                e.Use();
            }
        }

        // Left-drag the top-left corner; the box stays anchored at the bottom right.
        private void HandleResize(Rect r)
        {
            Event e = Event.current;
            // The hit area is 20 by 20 at the top-left corner, a little larger than the drawn
            // marker.
            Rect grip = new Rect(r.x, r.y, 20f, 20f);

            if (e.type == EventType.MouseDown && e.button == 0 && grip.Contains(e.mousePosition))
            {
                resizing = true;
                resizeMouse = e.mousePosition;
                resizeSize = new Vector2(r.width, r.height);
                e.Use();
                return;
            }

            if (resizing && e.type == EventType.MouseDrag)
            {
                // Dragging left or up grows the box. A 560-pixel box dragged 40 pixels left
                // becomes 600, and the maximum Screen.width - curX keeps its left edge on screen.
                curW = Mathf.Clamp(resizeSize.x + (resizeMouse.x - e.mousePosition.x), MinW, Screen.width - curX);
                curH = Mathf.Clamp(resizeSize.y + (resizeMouse.y - e.mousePosition.y), MinH, Screen.height - curY);
                e.Use();
                return;
            }
            
            if (resizing && e.rawType == EventType.MouseUp)
            {
                resizing = false;
                // Rounded because the size settings hold whole pixels.
                width.Value = Mathf.RoundToInt(curW);
                height.Value = Mathf.RoundToInt(curH);
                e.Use();
            }
        }
        
        private void DrawBody(Rect body, bool interactive)
        {
            // Any change in the log's added count counts as new content.
            if (Log.Added != seenAdded)
            {
                seenAdded = Log.Added;
                if (stick)
                    scroll.y = float.MaxValue;    // clamps to the bottom when drawn
            }

            GUILayout.BeginArea(body);
            scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);

            if (textMode)
                // Copy-paste works on textarea, so the whole log is one selectable string.
                GUILayout.TextArea(PlainText(), area);
            else if (Log.Items.Count == 0)
                GUILayout.Label("<color=#8a8a8a>" + Lang.S("w_empty") + "</color>", text);

            // Only the last MaxShown items are drawn.
            int first = Mathf.Max(0, Log.Items.Count - MaxShown);
            // The !textMode test skips every row in text mode, where the text area above already
            // shows them.
            for (int i = first; !textMode && i < Log.Items.Count; i++)
            {
                Log.Item it = Log.Items[i];
                // An item with no detail always shows its short form.
                bool show = it.Detail != null && (detailAll.Value || it.Expanded);
                string rt = show ? it.Detail : it.Compact;

                // A row is clickable only when it has detail to expand and not everything is
                // already detailed.
                if (interactive && it.Detail != null && !detailAll.Value)
                {
                    if (GUILayout.Button(rt, entry))
                    {
                        // A right-click copies the plain detail and shows a toast; a left-click
                        // opens or closes that one item.
                        if (Event.current.button == 1)
                            Copy(Log.Plain(it.Detail), Lang.S("w_copied_hit"));
                        else
                            it.Expanded = !it.Expanded;
                    }
                }
                else
                    GUILayout.Label(rt, text);

                // A gap after each open item separates it from the next line.
                if (show)
                    GUILayout.Space(4f);
            }

            // Marks the end of the content, so its height can be measured.
            GUILayout.Label("", GUIStyle.none, GUILayout.Height(0f));
            // Layout rectangles are only final on Repaint, so the height is read then.
            if (Event.current.type == EventType.Repaint)
                contentHeight = GUILayoutUtility.GetLastRect().yMax;

            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Keeps following the log while the view is within 8 pixels of the bottom. With
            // content 900 high and a body 236 high, that holds for a scroll of 656 or more.
            if (Event.current.type == EventType.Repaint)
                stick = scroll.y >= contentHeight - body.height - 8f;
        }

        // Everything shown, in the view mode's level of detail.
        private string PlainText()
        {
            // Rebuilt only when the log's added count or the detail setting has changed since the
            // last build.
            if (plain != null && plainAdded == Log.Added && plainDetail == detailAll.Value)
                return plain;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int first = Mathf.Max(0, Log.Items.Count - MaxShown);
            for (int i = first; i < Log.Items.Count; i++)
            {
                Log.Item it = Log.Items[i];
                bool show = it.Detail != null && (detailAll.Value || it.Expanded);
                // Detailed entries get a blank line after them, like the gap on screen.
                sb.Append(Log.Plain(show ? it.Detail : it.Compact)).AppendLine();
                if (show)
                    sb.AppendLine();
            }

            plain = sb.ToString();
            plainAdded = Log.Added;
            plainDetail = detailAll.Value;
            return plain;
        }

        private void Copy(string s, string what)
        {
            // Puts the text on the system clipboard, then flashes the given label in the title bar
            // for two seconds.
            GUIUtility.systemCopyBuffer = s;
            toast = what;
            toastUntil = Time.unscaledTime + 2f;
        }

        // The summary held on screen, wherever you are standing.
        private void DrawRecap()
        {
            // Centred horizontally at 10% down the screen, at most 680 pixels wide, and as tall as
            // the text needs plus Margin.
            string message = Log.RecapText();
            float w = Mathf.Min(680f, Screen.width - 2f * Margin);
            GUIContent content = new GUIContent(message);
            // Measured at the same narrowed width the label uses, so the wrapped text fits the
            // box.
            float h = text.CalcHeight(content, w - Grip) + Margin;
            Rect r = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.1f, w, h);
            GUI.DrawTexture(r, bar);
            GUI.Label(new Rect(r.x + 8f, r.y + 6f, w - Grip, h), content, text);
        }
    }
}
