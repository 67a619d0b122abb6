/*
 * Restyles a drag board's SHOT, Left, Right and Dummy controls into round buttons at runtime, and
 * puts them back when switched off. Boot creates one hidden, persistent instance after the first
 * scene loads. LateUpdate finds the board by path and calls ApplyAll, which saves each control's
 * original state in a Styled record and adds drawn children. After that, the Tick methods reapply
 * the styled look every frame. When Enabled is false, or ApplyAll throws, RestoreAll puts back the
 * saved sprites, colors, target graphics and layout and destroys the added children. The circle,
 * ring and arrow sprites are generated in code and cached in static fields.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TalvaTo
{
    /// <summary>
    /// Runtime-only round SHOT-button skin. No FSM/scene edits.
    /// Dims buttons by interactable state and restores the original look when disabled.
    /// </summary>
    public sealed class ShotButtonRound : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate reads this every frame. Setting it to false restores the original look on the
        /// next frame, and setting it back to true styles the controls again from their restored
        /// state.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// GameObject.Find only returns active objects, so LateUpdate looks for the board again
        /// once per second until it exists.
        /// </summary>
        const string P_DRAG = "UIManager/Game/FieldUI/DragBoard";
        const string P_CLUB_TEXT = "UIManager/Popup/NP Ui/CurrentClubButton/Text";

        static readonly Color ROUND_BG = new Color(16f / 255f, 20f / 255f, 28f / 255f, 0.72f);
        static readonly Color ACCENT = new Color(158f / 255f, 1f, 0f, 1f);
        static readonly Color HILITE = new Color(0.2f, 0.25f, 0.32f, 0.85f);
        /// <summary>
        /// Both ratios are fractions of SHOT's side length. SIDE_RATIO sets the side buttons'
        /// diameter and GAP_RATIO sets their gap from SHOT (see the worked example in ApplyAll).
        /// </summary>
        const float SIDE_RATIO = 299f / 546f;
        const float GAP_RATIO = 78f / 546f;

        /// <summary>
        /// Indexed by Lang(): 0 is the default, 1 is Korean and 2 is Japanese, so this order must
        /// match Lang's return values.
        /// </summary>
        static readonly string[] T_SHOT = { "SHOT", "샷", "ショット" };

        static ShotButtonRound _inst;
        /// <summary>
        /// When _drag is null, LateUpdate drops every Styled record without restoring it, because
        /// those objects may already be gone.
        /// </summary>
        Transform _drag; Styled _shot, _dummy, _left, _right;
        Text _clubText, _shotLabel;
        Font _font;
        /// <summary>
        /// Starts at (ClubType)(-1), and StyleShot resets it to that value. The next TickClub call
        /// then sees any other club as a change and writes the label.
        /// </summary>
        ClubType _shownClub = (ClubType)(-1);
        /// <summary>
        /// These are unscaledTime deadlines. They limit the board search and the language check to
        /// once per second, and they keep running when timeScale is 0.
        /// </summary>
        float _nextFind;
        float _nextLang;
        /// <summary>
        /// _applied means the records hold saved originals that Restore must undo. _failed blocks
        /// further ApplyAll attempts after an exception, until the board is lost and found again.
        /// </summary>
        bool _applied, _failed;

        static int Mode()
        {
            // Returns -9 when the PlayMaker globals or the "mode" int are missing, so TickDummy's
            // check for 1 treats that case as no swing.
            var g = PlayMakerGlobals.Instance;
            if (g == null) return -9;
            var v = g.Variables.FindFsmInt("mode");
            return v != null ? v.Value : -9;
        }


        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // DontDestroyOnLoad keeps this object across scene changes, and this guard stops a
            // second instance from being added.
            if (_inst != null) return;
            var go = new GameObject("ShotButtonRound");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<ShotButtonRound>();
        }

        /// <summary>
        /// The orig* fields hold what Capture and the Style methods overwrite, so Restore can put
        /// it back. The applied* fields and ringCol hold the target look that Tick keeps
        /// reapplying.
        /// </summary>
        sealed class Styled
        {
            public RectTransform rt;
            public Image img;
            public Button btn;
            public Sprite origSprite;
            public bool origPreserve;
            public Image.Type origType;
            public Color origColor;
            public bool origEnabled = true;
            public bool hasColors;
            public ColorBlock origColors;
            public bool moved;
            public Vector2 origPos, origSize, appliedPos, appliedSize;
            public GameObject deco;
            public Image ring;       // accent/white outline ring
            public Color ringCol;
            public Graphic[] dim;    // icon children to fade when disabled
            public Image hiddenIcon; // child icon image hidden on side buttons
            public bool hiddenIconWas;
            public Image face;       // backing disc used as the button's target graphic
            public Graphic origTarget; // Button.targetGraphic saved for restore
        }

        // ---------------------------------------------------------------- loop

        void LateUpdate()
        {
            // While no board is known, references are cleared, not restored, and the search runs
            // at most once per unscaled second.
            if (_drag == null)
            {
                _shot = _dummy = _left = _right = null;
                _applied = _failed = false;
                _clubText = null;
                _shotLabel = null;
                if (Time.unscaledTime < _nextFind) return;
                _nextFind = Time.unscaledTime + 1f;
                var go = GameObject.Find(P_DRAG);
                if (go == null) return;
                _drag = go.transform;
            }

            // A failure is final for this board: the next frame restores, and ApplyAll is not
            // tried again.
            if (!Enabled || _failed)
            {
                if (_applied) RestoreAll();
                return;
            }
            // ApplyAll can return with _applied still false (no SHOT button yet, or a side under 4
            // units), and then it is retried next frame. On an exception, _applied is forced true
            // so RestoreAll undoes the records already captured.
            if (!_applied)
            {
                try { ApplyAll(); }
                catch (System.Exception) { _applied = true; RestoreAll(); _failed = true; return; }
            }
            if (!_applied) return;

            // Each tick writes a property only when it differs from the styled value, so a frame
            // with nothing changed writes nothing.
            Tick(_shot);
            Tick(_left);
            Tick(_right);
            TickDummy();
            TickClub();
            TickShotLabel();
        }

        void TickShotLabel()
        {
            if (_shotLabel == null || _shot == null || _shot.rt == null) return;

            EventSystem es = EventSystem.current;
            // On TV builds the label turns white while SHOT is the EventSystem selection, which
            // contrasts with the accent selectedColor from SetColors. Alpha is carried over
            // because Tick's dim pass owns the label's alpha.
            if (SettingCheckList.isTv == true && es != null && es.currentSelectedGameObject == _shot.rt.gameObject)
            {
                Color c = Color.white; c.a = _shotLabel.color.a;
                if (_shotLabel.color != c) _shotLabel.color = c;
            }
            else
            {
                Color c = ACCENT; c.a = _shotLabel.color.a;
                if (_shotLabel.color != c) _shotLabel.color = c;
            }

            // The language is checked again once per unscaled second, so a language switch shows
            // within about a second.
            if (Time.unscaledTime >= _nextLang)
            {
                _nextLang = Time.unscaledTime + 1f;
                var t = T_SHOT[Lang()];
                if (_shotLabel.text != t) _shotLabel.text = t;
            }
        }

        // ---------------------------------------------------------------- apply

        void ApplyAll()
        {
            // Without the SHOT button nothing is styled, and LateUpdate tries again on the next
            // frame.
            var shotRT = _drag.Find("NextHit button") as RectTransform;
            if (shotRT == null) return;

            // Looks up the font in this order: the club button's text font, then any loaded font
            // whose name starts with a fixed prefix (FindObjectsOfTypeAll also finds assets
            // outside active scenes), then the built-in runtime font. The result is kept across
            // re-applies.
            if (_font == null)
            {
                var src = GameObject.Find(P_CLUB_TEXT);
                Text st = src != null ? src.GetComponent<Text>() : null;
                if (st != null && st.font != null) _font = st.font;
                else
                {
                    var all = Resources.FindObjectsOfTypeAll<Font>(); // include inactive paths
                    foreach (var f in all)
                        if (f != null && f.name.StartsWith("PretendardJP")) { _font = f; break; }
                }
                if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }

            // SHOT is made square using its shorter side. Under 4 units, _applied stays false so
            // the next frame tries again.
            float side = Mathf.Min(shotRT.rect.width, shotRT.rect.height);
            if (side < 4f) { _applied = false; return; }

            // SHOT: in place, round.
            _shot = StyleShot(shotRT, side);

            var dummyRT = _drag.Find("Dummy") as RectTransform;
            if (dummyRT != null) _dummy = StyleDummy(dummyRT);

            // Worked example with side = 100: d = 100 × 299/546 ≈ 54.8, and step = 50 + 14.3 +
            // 27.4 ≈ 91.7. Each side button's edge then sits about 14.3 units from SHOT's edge, on
            // the same row.
            float d = side * SIDE_RATIO;
            float step = side * 0.5f + side * GAP_RATIO + d * 0.5f;
            // Center and SquareAround both work in anchoredPosition space, so these offsets assume
            // Left and Right use the same anchors as SHOT.
            Vector2 shotC = Center(shotRT);
            var leftRT = _drag.Find("Left") as RectTransform;
            var rightRT = _drag.Find("Right") as RectTransform;
            if (leftRT != null) _left = StyleSide(leftRT, d, -1, shotC + new Vector2(-step, 0f));
            if (rightRT != null) _right = StyleSide(rightRT, d, +1, shotC + new Vector2(step, 0f));

            _applied = true;
        }

        /// <summary>
        /// Resizes the control to side × side and shifts it so its center lands on center. The
        /// pivot term makes up for the resize. For example, with pivot x 0 and width going from 120
        /// to 100, the center would move 10 left, and (0 − 0.5) × (100 − 120) = +10 cancels that.
        /// rect is read before sizeDelta is assigned, so it still holds the old size.
        /// </summary>
        static void SquareAround(Styled st, float side, Vector2 center)
        {
            var rt = st.rt;
            st.origPos = rt.anchoredPosition; st.origSize = rt.sizeDelta;
            st.appliedSize = new Vector2(side, side);
            Vector2 pv = rt.pivot;
            st.appliedPos = st.origPos + (center - Center(rt))
                + new Vector2((pv.x - 0.5f) * (side - rt.rect.width), (pv.y - 0.5f) * (side - rt.rect.height));
            rt.sizeDelta = st.appliedSize;
            rt.anchoredPosition = st.appliedPos;
            st.moved = true;
        }

        Styled StyleShot(RectTransform rt, float s)
        {
            // SHOT keeps its original size and position. A new Face disc becomes the Button's
            // targetGraphic, so the ColorBlock transitions tint the disc.
            var st = Capture(rt);
            st.deco = Deco(rt);
            var root = (RectTransform)st.deco.transform;
            st.face = AddImage(root, "Face", DiscSprite(), new Vector2(s, s), Vector2.zero, Color.white);
            if (st.btn != null)
            {
                st.origTarget = st.btn.targetGraphic;
                st.btn.targetGraphic = st.face; // face = real clickable disc
            }
            // Transparent but still enabled.
            st.img.color = new Color(1f, 1f, 1f, 0f); // hide the original sprite entirely
            SetColors(st);
            // Sets the face tint to normalColor before any transition runs.
            st.face.canvasRenderer.SetColor(ROUND_BG);
            st.ring = AddImage(root, "Ring", RingSprite(0.035714287f), new Vector2(s, s), Vector2.zero, ACCENT);
            st.ringCol = ACCENT;
            // Children are placed relative to s. With s = 100, the ball sits 25 above center, the
            // Tee 10.5 above, the SHOT label 6 below and the club name 27 below.
            var ball = AddImage(root, "Ball", DiscSprite(), new Vector2(s * 0.21f, s * 0.21f), new Vector2(0f, s * 0.25f), Color.white);
            var tee = AddImage(root, "Tee", null, new Vector2(s * 0.05f, s * 0.09f), new Vector2(0f, s * 0.105f), new Color(1f, 1f, 1f, 0.75f));
            tee.preserveAspect = false;
            var lbl = AddText(root, "Shot", T_SHOT[Lang()], Mathf.RoundToInt(s * 0.17f), new Vector2(0f, -s * 0.06f), ACCENT);
            // Both Text references point into the deco hierarchy, so RestoreAll clears them when
            // it destroys that hierarchy.
            _shotLabel = lbl;
            _clubText = AddText(root, "Club", "", Mathf.RoundToInt(s * 0.135f), new Vector2(0f, -s * 0.27f), Color.white);
            var ol = _clubText.gameObject.AddComponent<Outline>();
            ol.effectColor = new Color(0f, 0f, 0f, 0.85f); ol.effectDistance = new Vector2(1f, -1f);
            _shownClub = (ClubType)(-1);
            // Tick fades these four graphics when the button is disabled. BaseAlpha gives the Tee
            // its resting alpha of 0.75.
            st.dim = new Graphic[] { ball, tee, lbl, _clubText };
            return st;
        }

        Styled StyleSide(RectTransform rt, float side, int dir, Vector2 center)
        {
            // Side buttons keep their own Image, switched to the disc sprite. dir is −1 for Left
            // and +1 for Right, and it sets the arrow's rotation and its small offset.
            var st = Capture(rt);
            st.img.sprite = DiscSprite();
            st.img.type = Image.Type.Simple;
            st.img.preserveAspect = true;
            st.img.color = Color.white;
            SetColors(st);

            // Hide the first child icon image (replaced by the drawn arrow).
            foreach (Transform t in rt)
            {
                var ci = t.GetComponent<Image>();
                // Only direct children are checked. hiddenIconWas saves the icon's earlier enabled
                // state for Restore.
                if (ci != null) { st.hiddenIcon = ci; st.hiddenIconWas = ci.enabled; ci.enabled = false; break; }
            }

            SquareAround(st, side, center);

            st.deco = Deco(rt);
            var root = (RectTransform)st.deco.transform;
            Color mint = new Color(1f, 1f, 1f, 0.9f);
            st.ring = AddImage(root, "Ring", RingSprite(0.032608695f), new Vector2(side, side), Vector2.zero, mint);
            st.ringCol = mint;
            var arrow = AddImage(root, "Arrow", ArrowSprite(), new Vector2(side * 0.5f, side * 0.45f),
                new Vector2(dir * side * 0.04f, 0f), Color.white);
            arrow.preserveAspect = false;
            // ArrowSprite's tip points down. Rotating +90° turns it to point right and −90° to
            // point left, and the 0.04 × side offset nudges it the same way.
            arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, dir < 0 ? -90f : 90f);
            st.dim = new Graphic[] { arrow };
            return st;
        }

        Styled StyleDummy(RectTransform rt)
        {
            // Dummy is squared in place on its shorter side, gets no deco children, and stops
            // taking raycasts.
            var st = Capture(rt);
            SquareAround(st, Mathf.Min(rt.rect.width, rt.rect.height), Center(rt));
            // 0.071428575 × 128 × 4 ≈ 36.6, which RingSprite rounds to 37: a ring 9.25 texture
            // pixels thick.
            st.img.sprite = RingSprite(0.071428575f);
            st.img.type = Image.Type.Simple;
            st.img.preserveAspect = true;
            st.img.raycastTarget = false;
            return st;
        }

        static Styled Capture(RectTransform rt)
        {
            // An Image is required. If it is missing, the next line throws, and LateUpdate turns
            // that into a restore and _failed.
            var st = new Styled { rt = rt, img = rt.GetComponent<Image>(), btn = rt.GetComponent<Button>() };
            st.origSprite = st.img.sprite; st.origPreserve = st.img.preserveAspect;
            st.origType = st.img.type; st.origColor = st.img.color; st.origEnabled = st.img.enabled;
            if (st.btn != null) { st.hasColors = true; st.origColors = st.btn.colors; }
            return st;
        }

        static void SetColors(Styled st)
        {
            // A control without a Button keeps its colors, and Restore skips them because
            // hasColors stays false.
            if (st.btn == null) return;
            var cb = st.btn.colors;
            cb.normalColor = ROUND_BG;
            cb.highlightedColor = HILITE;
            cb.pressedColor = new Color(ACCENT.r, ACCENT.g, ACCENT.b, 0.9f);
            cb.disabledColor = new Color(ROUND_BG.r, ROUND_BG.g, ROUND_BG.b, 0.45f);
            // TV build highlights the selected button with the accent color
            cb.selectedColor = SettingCheckList.isTv == true ? new Color(ACCENT.r, ACCENT.g, ACCENT.b, 0.59f) : ROUND_BG;
            // A multiplier of 1 applies each state color exactly as given.
            cb.colorMultiplier = 1f;
            cb.fadeDuration = 0.05f;
            st.btn.colors = cb;
        }

        // ----------------------------------------------------------------- tick

        static void Tick(Styled st)
        {
            // Serves SHOT and the side buttons. For SHOT (which has a face), it keeps the original
            // image transparent and the face as target. For side buttons, it puts the disc sprite
            // back if it was replaced.
            if (st == null || st.rt == null) return;
            if (st.face != null)
            {
                if (st.img.color.a != 0f) { var c = st.img.color; c.a = 0f; st.img.color = c; }
                if (st.btn != null && st.btn.targetGraphic != st.face) st.btn.targetGraphic = st.face;
            }
            else if (st.img.sprite != _disc)
            {
                st.img.sprite = DiscSprite(); st.img.preserveAspect = true;
            }
            if (st.hiddenIcon != null && st.hiddenIcon.enabled) st.hiddenIcon.enabled = false;
            // Layout is reapplied only if the control sits exactly at its saved original, meaning
            // it was reset. Any other outside move is left alone.
            if (st.moved && st.rt.anchoredPosition == st.origPos && st.rt.sizeDelta == st.origSize)
            { st.rt.sizeDelta = st.appliedSize; st.rt.anchoredPosition = st.appliedPos; }

            // A control with no Button counts as interactable.
            bool interactable = st.btn == null || st.btn.IsInteractable();
            if (st.ring != null)
            {
                // ring fades when disabled
                Color c = st.ringCol;
                // When disabled, rings drop to 30% of their base alpha and dimmed graphics drop to
                // 45%.
                if (!interactable) c.a *= 0.3f;
                if (st.ring.color != c) st.ring.color = c;
            }
            if (st.dim != null)
                foreach (var g in st.dim)
                {
                    if (g == null) continue;
                    Color c = g.color;
                    float want = BaseAlpha(g) * (interactable ? 1f : 0.45f);
                    if (!Mathf.Approximately(c.a, want)) { c.a = want; g.color = c; }
                }
        }

        /// <summary>
        /// Matches by object name, so this 0.75 must agree with the Tee color set in StyleShot.
        /// </summary>
        static float BaseAlpha(Graphic g) { return g.name == "Tee" ? 0.75f : 1f; }

        // Dummy is hidden while a swing is in progress (mode 1 with SHOT hidden);
        // otherwise it is shown as a round accent-colored ring.
        void TickDummy()
        {
            if (_dummy == null || _dummy.rt == null) return;
            if (_dummy.moved && _dummy.rt.anchoredPosition == _dummy.origPos && _dummy.rt.sizeDelta == _dummy.origSize)
            { _dummy.rt.sizeDelta = _dummy.appliedSize; _dummy.rt.anchoredPosition = _dummy.appliedPos; }
            var img = _dummy.img;
            // activeSelf checks only SHOT's own active flag, not its parents'.
            bool swing = Mode() == 1 && _shot != null && _shot.rt != null
                && !_shot.rt.gameObject.activeSelf;
            if (img.enabled == swing) img.enabled = !swing;
            if (swing) return;
            // RingSprite returns the cached sprite for the same thickness, so this usually
            // compares equal and writes nothing.
            if (img.sprite != RingSprite(0.071428575f))
            { img.sprite = RingSprite(0.071428575f); img.preserveAspect = true; }
            var c = img.color;
            // Only the RGB is forced to the accent color. The image's current alpha is kept.
            var accent = new Color(ACCENT.r, ACCENT.g, ACCENT.b, c.a);
            if (c != accent) img.color = accent;
        }

        void TickClub()
        {
            if (_clubText == null) return;
            var pc = PlayerClub.instance;
            // Falls back to Driver when PlayerClub or its default club is missing. The label is
            // rewritten only when the club changes.
            var t = pc != null && pc.defaultClub != null ? pc.defaultClub.clubType : ClubType.Driver;
            if (t == _shownClub) return;
            _shownClub = t;
            _clubText.text = ClubName(t);
        }

        static string ClubName(ClubType t)
        {
            // Unlisted club values give an empty label.
            switch (t)
            {
                case ClubType.Driver: return "Driver";
                case ClubType.Wood2: return "Wood";
                case ClubType.Hybrid3: return "Hybrid";
                case ClubType.Iron3: return "3 Iron";
                case ClubType.Iron4: return "4 Iron";
                case ClubType.Iron5: return "5 Iron";
                case ClubType.Iron6: return "6 Iron";
                case ClubType.Iron7: return "7 Iron";
                case ClubType.Iron8: return "8 Iron";
                case ClubType.Iron9: return "9 Iron";
                case ClubType.Pitch: return "PW";
                case ClubType.Gap: return "GW";
                case ClubType.Sand: return "SW";
                case ClubType.Lob: return "LW";
                case ClubType.Putter: return "Putter";
                case ClubType.Iron: return "Iron";
                default: return "";
            }
        }

        // --------------------------------------------------------------- restore

        void RestoreAll()
        {
            // With _applied false afterwards, the next frame with Enabled true captures and styles
            // again from the restored state.
            Restore(_shot); Restore(_dummy); Restore(_left); Restore(_right);
            _shot = _dummy = _left = _right = null;
            _clubText = null; _shotLabel = null;
            _applied = false;
        }

        static void Restore(Styled st)
        {
            if (st == null || st.rt == null) return;
            st.img.sprite = st.origSprite;
            st.img.preserveAspect = st.origPreserve;
            st.img.type = st.origType;
            st.img.color = st.origColor;
            st.img.enabled = st.origEnabled;
            // The target is handed back only if it is still the face, so a target set by other
            // code is kept. With no saved target, the button's own image is used.
            if (st.face != null && st.btn != null && st.btn.targetGraphic == st.face)
                st.btn.targetGraphic = st.origTarget != null ? st.origTarget : (Graphic)st.img;
            if (st.hasColors && st.btn != null) st.btn.colors = st.origColors;
            if (st.hiddenIcon != null) st.hiddenIcon.enabled = st.hiddenIconWas;
            // The layout is put back only if the control still sits exactly where SquareAround
            // placed it.
            if (st.moved && st.rt.anchoredPosition == st.appliedPos && st.rt.sizeDelta == st.appliedSize)
            { st.rt.sizeDelta = st.origSize; st.rt.anchoredPosition = st.origPos; }
            // Removes Face, Ring, Ball, Tee, both labels or the arrow together. Object.Destroy
            // takes effect at the end of the frame.
            if (st.deco != null) Object.Destroy(st.deco);
        }

        // ----------------------------------------------------------------- build

        static Vector2 Center(RectTransform rt)
        {
            // Converts anchoredPosition (where the pivot sits) into the rect's center. For pivot
            // (0, 1) and size 100 × 40, the center is anchoredPosition + (50, −20).
            Vector2 sz = rt.rect.size;
            return rt.anchoredPosition + new Vector2((0.5f - rt.pivot.x) * sz.x, (0.5f - rt.pivot.y) * sz.y);
        }

        static GameObject Deco(RectTransform parent)
        {
            // A zero-size child pinned to the parent's center, so children added by AddImage and
            // AddText are offset from the button's center.
            var go = new GameObject("SgRound", typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            return go;
        }

        static Image AddImage(RectTransform parent, string name, Sprite sprite, Vector2 size, Vector2 pos, Color col)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            go.AddComponent<CanvasRenderer>();
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = col;
            // Added graphics never take clicks meant for the button. A null sprite draws a plain
            // rectangle, as with the Tee.
            img.raycastTarget = false;
            img.preserveAspect = sprite != null;
            return img;
        }

        Text AddText(RectTransform parent, string name, string s, int size, Vector2 pos, Color col)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // The box is 8× the font size wide and 1.6× tall, and both overflows are on, so text
            // is never clipped or wrapped. The font size is never below 8.
            rt.sizeDelta = new Vector2(size * 8f, size * 1.6f);
            rt.anchoredPosition = pos;
            go.AddComponent<CanvasRenderer>();
            var t = go.AddComponent<Text>();
            t.font = _font;
            t.fontSize = Mathf.Max(8, size);
            t.fontStyle = FontStyle.Bold;
            t.color = col;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.text = s;
            return t;
        }

        // ----------------------------------------------------------------- lang

        static int Lang()
        {
            string c = null;
            // Reads the live Lean Localization language, falling back to the saved PlayerPrefs key
            // if that throws or is empty. Any other language maps to 0.
            try { c = Lean.Localization.LeanLocalization.currentLanguage; } catch (System.Exception) { }
            if (string.IsNullOrEmpty(c))
            {
                try { c = PlayerPrefs.GetString("LeanLocalization.CurrentLanguage", ""); } catch (System.Exception) { }
            }
            if (c == "Korean") return 1;
            if (c == "Japanese") return 2;
            return 0;
        }

        // ------------------------------------------------------------- sprites

        static Sprite _disc;
        static Sprite _arrow;
        static readonly System.Collections.Generic.Dictionary<int, Sprite> _rings = new System.Collections.Generic.Dictionary<int, Sprite>();
        const int CIRCLE_N = 128;

        static Sprite DiscSprite()
        {
            if (_disc != null) return _disc;
            // A solid disc (ring width 0) built once and shared by all users.
            _disc = CircleSprite(0f);
            return _disc;
        }

        static Sprite RingSprite(float thicknessFrac)
        {
            // The thickness fraction is rounded to quarter pixels of the 128-pixel texture to form
            // the cache key. For example, 0.035714287 × 512 ≈ 18.3 rounds to 18, giving a
            // 4.5-pixel ring. Close fractions share one sprite.
            int px = Mathf.Max(1, Mathf.RoundToInt(thicknessFrac * CIRCLE_N * 4f));
            Sprite s;
            // The null check rebuilds a cached sprite that has been destroyed.
            if (_rings.TryGetValue(px, out s) && s != null) return s;
            s = CircleSprite(px / 4f);
            _rings[px] = s;
            return s;
        }

        static Sprite CircleSprite(float ringPx)
        {
            var tex = new Texture2D(CIRCLE_N, CIRCLE_N, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[CIRCLE_N * CIRCLE_N];
            float r = CIRCLE_N / 2f - 0.5f;
            for (int y = 0; y < CIRCLE_N; y++)
                for (int x = 0; x < CIRCLE_N; x++)
                {
                    // Pixel centers sit at x + 0.5, and r is 63.5. outer is 0.5 at d = 63.5, and
                    // inner cuts out a disc ringPx smaller. With ringPx 4.5, alpha is 0.5 at d =
                    // 59 and fully opaque at d = 61.
                    float dx = x + 0.5f - CIRCLE_N / 2f, dy = y + 0.5f - CIRCLE_N / 2f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float outer = Mathf.Clamp01(r - d + 0.5f);
                    float inner = ringPx > 0f ? Mathf.Clamp01(r - ringPx - d + 0.5f) : 0f;
                    px[y * CIRCLE_N + x] = new Color32(255, 255, 255, (byte)(outer * (1f - inner) * 255f));
                }
            tex.SetPixels32(px);
            // Uploads without mipmaps and makes the texture non-readable, freeing the CPU copy.
            tex.Apply(false, true);
            // Centered pivot. The Image's size, not the texture's, sets the size on screen.
            return Sprite.Create(tex, new Rect(0, 0, CIRCLE_N, CIRCLE_N), new Vector2(0.5f, 0.5f), 100f);
        }

        // Triangle with its tip at the bottom row, widening to full height/2
        // half-width at the top row; antialiased edges.
        static Sprite ArrowSprite()
        {
            if (_arrow != null) return _arrow;
            const int W = 64, H = 64;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // The half-width is y/63 × 32: 0 at the bottom row and 32 at the top. Alpha
                    // fades across about one pixel at that edge.
                    float wh = y / (float)(H - 1) * (W / 2f);
                    float dx = Mathf.Abs(x + 0.5f - W / 2f);
                    float a = Mathf.Clamp01(wh - dx + 0.5f);
                    px[y * W + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            _arrow = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
            return _arrow;
        }
    }
}
