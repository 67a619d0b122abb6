/*
 * Restyles and re-lays out Unity UI Text elements of an analysis screen found under a "UIManager"
 * object at runtime. Boot creates one hidden, scene-persistent host, and its Update retries
 * TryBuild at most once a second until the detailed-information root exists, then caches Text
 * references and base geometry. Fixed fonts, offsets and scale corrections are applied once per
 * canvas, guarded by an inactive marker child. After that, each frame, the row layout routines run
 * only while their elements are active, and they recompute only when a key built from the shown
 * text changes (for some, screen size too). Most layout is done in world space through
 * GetWorldCorners and MoveX, with preferred widths scaled by lossyScale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Unifies the analysis panel typography and geometry in one pass.
///
///  1. One type system: titles 23 / body 22 / values 58, labels 18.
///  2. Body and value copy is trimmed of trailing whitespace, so a trailing
///     "\n " cannot wrap a board into a single-word-wide column.
///  3. Dependent inline values are laid out with measured preferred widths;
///     the bar speed group is centred on its label and the bar labels are
///     shrunk or wrapped until they no longer collide.
/// </summary>
public class AnalysisPageUnify : MonoBehaviour
{
    /// <summary>
    /// When false, the next Update disables this component; setting it back to true does not
    /// re-enable it, because a disabled MonoBehaviour no longer gets Update.
    /// </summary>
    public static bool Enabled = true;
    private const string ROOT = "AnalysisUI/Detailed Information";
    private const string BAR = "AnalysisUI/Analysis Panel/Bar";
    /// <summary>
    /// Name of an inactive child placed under the root once ApplyFixed has run; its presence means
    /// that canvas already carries the fixed styles and offsets.
    /// </summary>
    private const string MARK = "AnalysisPageUnify (runtime)";

    private const int TITLE_SIZE = 23;
    private const int BODY_SIZE = 22;
    private const int VALUE_SIZE = 58;
    private const int LABEL_SIZE = 18;
    /// <summary>
    /// Help blocks are raised by HELP_RAISE; WORD_GAP, BAR_GAP and LABEL_GAP are spacings in local
    /// units, and BAR_MIN is the smallest font size FitBarLabels tries.
    /// </summary>
    private const float HELP_RAISE = 26f;
    private const float WORD_GAP = 16f;
    private const float BAR_GAP = 8f;
    private const int BAR_MIN = 14;
    private const float LABEL_GAP = 14f;
    /// <summary>
    /// Guards Boot so that only one host object is created.
    /// </summary>
    private static AnalysisPageUnify _inst;

    private static readonly Color HELP_TITLE = new Color32(170, 240, 170, 255);

    /// <summary>
    /// Bar children that each carry a "Top/Text" label; FitBarLabels treats consecutive entries as
    /// neighbours, so the order matters.
    /// </summary>
    private static readonly string[] BAR_ITEMS =
    {
        "Distance", "Speed", "Tempo", "Smash Factor", "Path Angle",
        "Face Angle", "Angle Gap", "Trajectory",
    };

    /// <summary>
    /// Root-relative paths whose text gets trailing whitespace stripped; TryBuild silently drops
    /// any that are missing.
    /// </summary>
    private static readonly string[] TRIM_PATHS =
    {
        "BigScreen_SPEED/Increase Speed_Ttttle",
        "BigScreen_SPEED/Increase Speed_Ttttle/Solution Text",
        "BigScreen_SPEED/Standard Speed_Ttttle",
        "BigScreen_SPEED/Standard Speed_Ttttle/Reason Text",
        "BigScreen_Tempo/RhythmTempo/Solution/Standard Tempo_Tittle",
        "BigScreen_Tempo/RhythmTempo/Solution/Standard Tempo_Tittle/Problem Text",
        "BigScreen_Tempo/RhythmTempo/Solution/Ideal Ratio_Tittle",
        "BigScreen_Tempo/RhythmTempo/Solution/Ideal Ratio_Tittle/Reason Text",
        "BigScreen_SmashFactor/ImpactInfo/Hint",
        "BigScreen_SmashFactor/ImpactInfo/AI Coach Comment",
        "BigScreen_PathAngle/Help",
        "BigScreen_PathAngle/Help/AI Coach Comment",
        "BigScreen_FaceAngle/ImpactInfo/Face/Help (1)",
        "BigScreen_FaceAngle/ImpactInfo/Face/AI Coach Comment",
        "BigScreen_Angle Gap/Angle Gap/Hint",
        "BigScreen_Angle Gap/Angle Gap/Hint/x solution",
        "BigScreen_Angle Gap/SpinLoft/Hint",
        "BigScreen_Angle Gap/SpinLoft/Hint/x solution (1)",
        "BigScreen_Trajectory/Text/Trajectory Solution",
    };

    private Transform _root;
    private Transform _bar;
    /// <summary>
    /// Unscaled time before which no further TryBuild attempt is made.
    /// </summary>
    private float _next;

    private Text _faceLabel;
    private Text _faceNum;
    private Text _faceWord;
    private Text _pathLabel;
    private Text _pathNum;
    private Text _pathWord;
    /// <summary>
    /// Each key holds the text last laid out for its row; null forces the next pass to lay the row
    /// out again.
    /// </summary>
    private string _faceKey;
    private string _pathKey;
    /// <summary>
    /// Right edges of the face and path words in parent-local coordinates, captured at build time
    /// before AlignValueRow resizes the words.
    /// </summary>
    private float _faceWordRight;
    private float _pathWordRight;

    private Text _barLabel;
    private Text _barNum;
    private Text _barUnit;
    private string _barKey;

    private Text _carryLabel;
    private Text _carryNum;
    private Text _carryUnit;
    private Text _totalLabel;
    private Text _totalNum;
    private Text _totalUnit;
    private string _distKey;

    private Text[] _trim;

    /// <summary>
    /// Null when any bar label is missing, which turns FitBarLabels off.
    /// </summary>
    private BarLabel[] _barLabels;
    private RectTransform _barRect;
    private string _barLabelKey;

    /// <summary>
    /// Runs once when the game starts and creates a hidden host that survives scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        if (_inst != null) return;

        var go = new GameObject("AnalysisPageUnify");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideInHierarchy;
        _inst = go.AddComponent<AnalysisPageUnify>();
    }

    void Update()
    {
        // Once disabled, Unity stops calling Update, so this runs only once.
        if (!Enabled) { enabled = false; return; }

        // Throttled retry until the canvases exist.
        if (_root == null)
        {
            // While the root is missing, the Find-based build is attempted at most once per
            // unscaled second.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            if (!TryBuild()) return;
        }

        // Each routine is gated on its own element being active, so hidden pages are never
        // measured.
        if (_faceNum != null && _faceNum.gameObject.activeInHierarchy)
            AlignValueRow(_faceLabel, _faceNum, _faceWord, _faceWordRight,
                          ref _faceKey);

        if (_pathNum != null && _pathNum.gameObject.activeInHierarchy)
            AlignValueRow(_pathLabel, _pathNum, _pathWord, _pathWordRight,
                          ref _pathKey);

        if (_barNum != null && _barNum.gameObject.activeInHierarchy)
            CenterBarSpeed();

        if (_carryNum != null && _carryNum.gameObject.activeInHierarchy)
            AlignDistance();

        // Runs every frame while the root is active, but it writes text only when the last
        // character is whitespace.
        if (_root.gameObject.activeInHierarchy)
            TrimTails();

        if (_barLabels != null && _barRect != null
            && _barRect.gameObject.activeInHierarchy)
            FitBarLabels();
    }

    /// <summary>Builds once the analysis canvas exists.</summary>
    private bool TryBuild()
    {
        // GameObject.Find returns only active objects, so a disabled UIManager keeps the build
        // retrying.
        var analysis = GameObject.Find("UIManager");
        var root = analysis != null ? analysis.transform.Find(ROOT) : null;
        if (root == null) return false;

        _root = root;
        // _bar may be null; the bar speed group and the bar labels then stay off.
        _bar = analysis.transform.Find(BAR);

        // Fixed styles run once; the marker makes that survive a rebuild
        // of the same canvas.
        if (_root.Find(MARK) == null)
        {
            ApplyFixed();
            var mark = new GameObject(MARK);
            mark.transform.SetParent(_root, false);
            mark.SetActive(false);
        }

        _faceLabel = T("BigScreen_FaceAngle/ImpactInfo/Face/Text_Face Angle");
        _faceNum = T("BigScreen_FaceAngle/ImpactInfo/Face/Text_Face Angle/Degree_Face Angle");
        _faceWord = T("BigScreen_FaceAngle/ImpactInfo/Face/Text_Face Angle/Face");
        _pathLabel = T("BigScreen_PathAngle/ImpactInfo/Path/Text_Path Angle");
        _pathNum = T("BigScreen_PathAngle/ImpactInfo/Path/Text_Path Angle/Degree_Path Angle");
        _pathWord = T("BigScreen_PathAngle/ImpactInfo/Path/Text_Path Angle/Text_Path Test");

        // Clearing the number is the single flag Update checks, so a row with any missing part is
        // never aligned.
        if (_faceLabel == null || _faceWord == null) _faceNum = null;
        if (_pathLabel == null || _pathWord == null) _pathNum = null;

        // Taken as the centre plus half the width, which is the right edge when the pivot is
        // centred; for example, x 120 and width 80 give 160.
        if (_faceNum != null) _faceWordRight = _faceWord.rectTransform.anchoredPosition.x
            + _faceWord.rectTransform.rect.width * 0.5f;

        if (_pathNum != null) _pathWordRight = _pathWord.rectTransform.anchoredPosition.x
            + _pathWord.rectTransform.rect.width * 0.5f;

        // Clears every key so that all rows lay out again against the new references.
        _faceKey = _pathKey = _barKey = _distKey = null;

        _carryLabel = T("BigScreen_Distance/Text/Carry");
        _carryNum = T("BigScreen_Distance/Text/Carry/CarryDistance");
        _carryUnit = T("BigScreen_Distance/Text/Carry/Unit");
        _totalLabel = T("BigScreen_Distance/Text/Total");
        _totalNum = T("BigScreen_Distance/Text/Total/TotalDistance");
        _totalUnit = T("BigScreen_Distance/Text/Total/Unit");
        // A missing piece clears _carryNum, which keeps AlignDistance from ever running.
        if (_carryLabel == null || _carryUnit == null || _totalLabel == null
            || _totalNum == null || _totalUnit == null) _carryNum = null;

        var trim = new List<Text>();
        foreach (var p in TRIM_PATHS)
        {
            var tx = T(p);
            if (tx != null) trim.Add(tx);
        }
        _trim = trim.ToArray();

        _barLabels = null;
        _barLabelKey = null;
        _barRect = _bar as RectTransform;
        if (_bar != null)
        {
            // Captures each label's base size, rect and wrap modes so that FitBarLabels can
            // restore them before every pass; any missing label drops the whole set.
            var labels = new BarLabel[BAR_ITEMS.Length];
            for (int i = 0; i < BAR_ITEMS.Length; i++)
            {
                var tx = Tb(BAR_ITEMS[i] + "/Top/Text");
                if (tx == null)
                {
                    labels = null;
                    break;
                }
                labels[i] = new BarLabel
                {
                    Text = tx,
                    BaseSize = tx.fontSize,
                    BaseDelta = tx.rectTransform.sizeDelta,
                    BasePos = tx.rectTransform.anchoredPosition,
                    BaseWrap = tx.horizontalOverflow,
                    BaseVWrap = tx.verticalOverflow,
                };
            }
            _barLabels = labels;
        }

        _barNum = null;
        if (_bar != null)
        {
            _barLabel = Tb("Speed/Top/Text");
            _barNum = Tb("Speed/Content/Mph");
            _barUnit = Tb("Speed/Content/Text");
            // Without its label or unit, the speed group is left untouched.
            if (_barLabel == null || _barUnit == null) _barNum = null;
        }

        return true;
    }

    /// <summary>
    /// Resolves a path under the root; it returns null when the node or its Text is absent.
    /// </summary>
    private Text T(string path)
    {
        var t = _root.Find(path);
        return t != null ? t.GetComponent<Text>() : null;
    }

    private Text Tb(string path)
    {
        var t = _bar.Find(path);
        return t != null ? t.GetComponent<Text>() : null;
    }

    /// <summary>
    /// Applies one-off styles; Style, Nudge and Unstretch each skip paths that do not resolve.
    /// </summary>
    private void ApplyFixed()
    {
        // Analysis Speed: titles and body.
        Style("BigScreen_SPEED/Increase Speed_Ttttle", TITLE_SIZE, true);
        Style("BigScreen_SPEED/Increase Speed_Ttttle/Solution Text", BODY_SIZE, false, Color.white);
        Style("BigScreen_SPEED/Standard Speed_Ttttle", TITLE_SIZE, true);
        Style("BigScreen_SPEED/Standard Speed_Ttttle/Reason Text", BODY_SIZE, false, Color.white);

        // Path Angle and Face Angle help blocks.
        Style("BigScreen_PathAngle/Help", TITLE_SIZE, true);
        Style("BigScreen_PathAngle/Help/AI Coach Comment", BODY_SIZE, false, Color.white);
        Nudge("BigScreen_PathAngle/Help", 0, HELP_RAISE);
        Nudge("BigScreen_PathAngle/AngleTxt", 5, 0);

        Style("BigScreen_FaceAngle/ImpactInfo/Face/Help (1)", TITLE_SIZE, true);
        Style("BigScreen_FaceAngle/ImpactInfo/Face/AI Coach Comment", BODY_SIZE, false, Color.white);
        Nudge("BigScreen_FaceAngle/ImpactInfo/Face/Help (1)", 0, HELP_RAISE);
        Nudge("BigScreen_FaceAngle/ImpactInfo/Face/AI Coach Comment", 0, HELP_RAISE);

        // Angle Gap: undo the parent's non-uniform scale.
        Unstretch("BigScreen_Angle Gap/Angle Gap/XAngle (1)/GapX (1)", true);
        Unstretch("BigScreen_Angle Gap/Angle Gap/Hint", true);
        Unstretch("BigScreen_Angle Gap/Angle Gap/XClubImage (1)/addressClub_X/AddressX (1)", false);
        Unstretch("BigScreen_Angle Gap/Angle Gap/XClubImage (1)/impactClub_x/ImpactX (1)", false);

        Style("BigScreen_Angle Gap/Angle Gap/XAngle (1)/GapX (1)", LABEL_SIZE, true);
        Style("BigScreen_Angle Gap/Angle Gap/XAngle (1)/GapX (1)/Text", VALUE_SIZE, true);
        Style("BigScreen_Angle Gap/Angle Gap/Hint", TITLE_SIZE, true);
        Style("BigScreen_Angle Gap/Angle Gap/Hint/x solution", BODY_SIZE, false, Color.white);

        // Spin Loft title.
        Style("BigScreen_Angle Gap/SpinLoft/Hint", TITLE_SIZE, true, HELP_TITLE);

        // Last Impact Info value rows.
        Style("BigScreen_SmashFactor/ImpactInfo/SmashFactor/Text_Smash/Degree_Smash text", VALUE_SIZE, true);
        Style("BigScreen_Trajectory/Text/Trajectory Type", VALUE_SIZE, true);
        Nudge("BigScreen_Trajectory/Text/Trajectory Solution", LABEL_GAP, 0);
        // Every Text under each trajectory number child is set to overflow horizontally, so a
        // number never wraps.
        var traj = _root.Find("BigScreen_Trajectory/Trajectory Number");
        if (traj != null)
            for (int i = 0; i < traj.childCount; i++)
            {
                var n = traj.GetChild(i).Find("Text");
                var tx = n != null ? n.GetComponent<Text>() : null;
                if (tx != null)
                    tx.horizontalOverflow = HorizontalWrapMode.Overflow;
            }

        // Distance captions.
        Style("BigScreen_Distance/Text/Carry", LABEL_SIZE, true);
        Style("BigScreen_Distance/Text/Total", LABEL_SIZE, true);
        // Shifts the Carry caption 26 units left.
        Nudge("BigScreen_Distance/Text/Carry", -26, 0);
    }

    /// <summary>Strips trailing whitespace - only when there is some; a
    /// leading space survives.</summary>
    private void TrimTails()
    {
        // For example, "Keep the wrists firm.\n " becomes "Keep the wrists firm.", while " x"
        // keeps its leading space; the length check skips empty text.
        for (int i = 0; i < _trim.Length; i++)
        {
            var tx = _trim[i];
            if (tx == null) continue;
            string t = tx.text;
            if (t.Length > 0 && Char.IsWhiteSpace(t[t.Length - 1])) tx.text = t.TrimEnd();
        }
    }

    /// <summary>
    /// Carry runs left from its caption's left edge (number, then unit);
    /// Total runs right to its caption's right edge (unit, then number).
    /// </summary>
    private void AlignDistance()
    {
        // Screen width is part of the key because the world positions measured below change with
        // resolution.
        string key = _carryNum.text + "|" + _carryUnit.text + "|"
            + _totalNum.text + "|" + _totalUnit.text + "|" + Screen.width;
        if (key == _distKey) return;
        _distKey = key;

        // Fonts and alignment are set before measuring, so preferredWidth reflects VALUE_SIZE, and
        // the glyphs sit against the rect edge being aligned.
        Big(_carryNum, TextAnchor.UpperLeft);
        Big(_carryUnit, TextAnchor.UpperLeft);
        Big(_totalNum, TextAnchor.UpperRight);
        Big(_totalUnit, TextAnchor.UpperRight);

        var wc = new Vector3[4];

        // Carry, left: caption left edge, gap of two world units per scale.
        float wr = _carryNum.transform.lossyScale.x;
        float g = 2f * wr;
        // World corner 0 is bottom-left and corner 2 is top-right; the number's left edge is moved
        // onto the caption's left edge.
        _carryLabel.rectTransform.GetWorldCorners(wc);
        float carryLeft = wc[0].x;
        _carryNum.rectTransform.GetWorldCorners(wc);
        MoveX(_carryNum.rectTransform, carryLeft - wc[0].x);
        _carryUnit.rectTransform.GetWorldCorners(wc);
        // The unit starts after the number's scaled width plus the gap; for example, carryLeft
        // 100, width 40 and scale 0.5 give 20 plus a gap of 1, so the unit's left edge lands at
        // 121.
        MoveX(_carryUnit.rectTransform,
            carryLeft + _carryNum.preferredWidth * wr + g - wc[0].x);

        // Total, right: caption right edge; unit at the edge, number before it.
        _totalLabel.rectTransform.GetWorldCorners(wc);
        // Mirrors Carry: the unit's right edge goes onto the caption's right edge, and the
        // number's right edge goes one scaled unit width plus the gap further left.
        float totRight = wc[2].x;
        _totalUnit.rectTransform.GetWorldCorners(wc);
        MoveX(_totalUnit.rectTransform, totRight - wc[2].x);
        _totalNum.rectTransform.GetWorldCorners(wc);
        MoveX(_totalNum.rectTransform,
            totRight - _totalUnit.preferredWidth
            * _totalUnit.transform.lossyScale.x - g - wc[2].x);
    }

    /// <summary>
    /// Restores the bar labels to their base layout, then picks one font size
    /// for all at which neighbouring labels keep a gap; labels too wide for
    /// their share wrap onto two lines and grow upward until they fit above
    /// the bar's top edge.
    /// </summary>
    private void FitBarLabels()
    {
        // Key of all label texts plus screen size; it is stored only at the end, so an early
        // return retries on the next frame.
        var key = new System.Text.StringBuilder();
        for (int i = 0; i < _barLabels.Length; i++)
            key.Append(_barLabels[i].Text.text).Append('|');
        key.Append(Screen.width).Append('x').Append(Screen.height);
        string k = key.ToString();
        if (k == _barLabelKey) return;

        int n = _barLabels.Length;
        var c = new Vector3[4];

        // Base geometry, in bar-scaled units.
        var centers = new float[n];
        // The first label's scale stands for every label; centres are divided by it so they
        // compare with preferredWidth in local units.
        float s = _barLabels[0].Text.transform.lossyScale.x;
        if (s == 0f) return;
        // Restoring the base state first keeps shrinking and wrapping from compounding across
        // passes, and it makes the centres reflect the original layout.
        for (int i = 0; i < n; i++)
        {
            var l = _barLabels[i];
            l.Text.fontSize = l.BaseSize;
            l.Text.horizontalOverflow = l.BaseWrap;
            l.Text.verticalOverflow = l.BaseVWrap;
            l.Text.rectTransform.sizeDelta = l.BaseDelta;
            l.Text.rectTransform.anchoredPosition = l.BasePos;
            l.Text.rectTransform.GetWorldCorners(c);
            centers[i] = (c[0].x + c[2].x) * 0.5f / s;
        }

        // A label that collides with a neighbour even at the minimum size
        // becomes multi-line.
        var multi = new bool[n];
        // A label is multi-line when, even at BAR_MIN, half its width plus half a neighbour's plus
        // LABEL_GAP exceeds their centre distance: widths 120 and 100 need 124, which exceeds
        // centres 110 apart.
        for (int i = 0; i < n; i++)
        {
            float wd = Width(_barLabels[i].Text, BAR_MIN);
            float l = i > 0 ? centers[i] - centers[i - 1] : float.MaxValue;
            float r = i < n - 1 ? centers[i + 1] - centers[i] : float.MaxValue;
            float wl = i > 0 ? Width(_barLabels[i - 1].Text, BAR_MIN) : 0f;
            float wr = i < n - 1 ? Width(_barLabels[i + 1].Text, BAR_MIN) : 0f;
            multi[i] = (wd + wl) * 0.5f + LABEL_GAP > l
                    || (wd + wr) * 0.5f + LABEL_GAP > r;
        }

        // One font size for all: the largest that keeps every gap.
        int fs0 = _barLabels[0].BaseSize;
        int fs = fs0;
        for (; fs > BAR_MIN; fs--)
        {
            bool ok = true;
            for (int i = 0; i < n - 1 && ok; i++)
            {
                // A multi-line label counts half its single-line width, because it will wrap onto
                // two lines; for example, widths 90 and 70 need 94, which fits centres 100 apart.
                float wi = multi[i] ? Width(_barLabels[i].Text, fs) * 0.5f
                    : Width(_barLabels[i].Text, fs);
                float w1 = multi[i + 1] ? Width(_barLabels[i + 1].Text, fs) * 0.5f
                    : Width(_barLabels[i + 1].Text, fs);
                if ((wi + w1) * 0.5f + LABEL_GAP > centers[i + 1] - centers[i])
                    ok = false;
            }
            if (ok) break;
        }

        // If neither the size changed nor any label wraps, the restored base layout stands as it
        // is.
        bool touched = fs != fs0;
        for (int i = 0; i < n; i++) if (multi[i]) touched = true;
        if (touched)
        {
            _barRect.GetWorldCorners(c);
            // Corner 1 is the top-left corner, so this holds the y of the bar rect's top edge.
            float bottom = c[1].y;
            for (int i = 0; i < n; i++)
            {
                var tx = _barLabels[i].Text;
                tx.fontSize = fs;

                // Counts explicit line breaks only; wrapping from a narrow rect is not included.
                int lines = 1;
                string lt = tx.text;
                for (int j = 0; j < lt.Length; j++)
                    if (lt[j] == '\n') lines++;
                // A plain single-line label keeps its base position and just overflows at the
                // shared size.
                if (!multi[i] && lines == 1)
                {
                    tx.horizontalOverflow = HorizontalWrapMode.Overflow;
                    continue;
                }
                int need = multi[i] ? 2 : lines;

                // Shrink from the shared size until the raised ink fits
                // below the bar's top edge.
                for (int f = fs; f >= BAR_MIN; f--)
                {
                    tx.fontSize = f;
                    tx.horizontalOverflow = HorizontalWrapMode.Overflow;
                    tx.verticalOverflow = VerticalWrapMode.Overflow;
                    float w = tx.preferredWidth;
                    float lh = tx.preferredHeight / lines;
                    var rect = tx.rectTransform;
                    if (multi[i])
                    {
                        tx.horizontalOverflow = HorizontalWrapMode.Wrap;
                        rect.sizeDelta = new Vector2(w * 0.5f + 4f, _barLabels[i].BaseDelta.y);
                    }
                    rect.anchoredPosition = _barLabels[i].BasePos + new Vector2(0f, lh * (need - 1) * 0.5f);
                    rect.GetWorldCorners(c);
                    // The ink's top, the rect's vertical centre plus half of `need` lines scaled
                    // to world, must sit at least two scaled units below the bar's top edge.
                    if ((c[0].y + c[1].y) * 0.5f + lh * need * 0.5f * s
                            <= bottom - 2f * s)
                        break;
                }
            }
        }
        _barLabelKey = k;
    }

    /// <summary>
    /// Measures the unwrapped single-line width at a given size in local units, then restores the
    /// label's own size and overflow.
    /// </summary>
    private static float Width(Text tx, int size)
    {
        int fs0 = tx.fontSize;
        var h = tx.horizontalOverflow;
        tx.fontSize = size;
        tx.horizontalOverflow = HorizontalWrapMode.Overflow;
        float w = tx.preferredWidth;
        tx.fontSize = fs0;
        tx.horizontalOverflow = h;
        return w;
    }

    /// <summary>Fixed-size value cell: no best fit, value size, given
    /// alignment, overflowing horizontally.</summary>
    private static void Big(Text tx, TextAnchor anchor)
    {
        tx.resizeTextForBestFit = false;
        tx.fontSize = VALUE_SIZE;
        tx.alignment = anchor;
        tx.horizontalOverflow = HorizontalWrapMode.Overflow;
    }

    /// <summary>
    /// Bold text is also set to overflow horizontally; the colour changes only when one is passed.
    /// </summary>
    private void Style(string path, int size, bool bold, System.Nullable<Color> color = null)
    {
        var tx = T(path);
        if (tx == null) return;
        tx.resizeTextForBestFit = false;
        tx.fontSize = size;
        tx.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        if (bold) tx.horizontalOverflow = HorizontalWrapMode.Overflow;
        if (color.HasValue) tx.color = color.Value;
    }

    /// <summary>
    /// Adds the offset to the current anchored position, so every call moves the element further.
    /// </summary>
    private void Nudge(string path, float dx, float dy)
    {
        var rt = _root.Find(path) as RectTransform;
        if (rt != null) rt.anchoredPosition = rt.anchoredPosition + new Vector2(dx, dy);
    }

    /// <summary>
    /// Compensates a parent's non-uniform scale by scaling the element's x by
    /// the parent's y/x ratio; with keepLeft the left edge stays in place.
    /// </summary>
    private void Unstretch(string path, bool keepLeft)
    {
        // With a parent scale of x 2 and y 1 the ratio is 0.5, which halves localScale.x; ratios
        // within 1% of 1 are left alone.
        var rt = _root.Find(path) as RectTransform;
        if (rt == null || rt.parent == null) return;
        var ps = rt.parent.lossyScale;
        if (ps.y == 0f || ps.x == 0f) return;
        float ratio = ps.y / ps.x;
        if (Mathf.Abs(ratio - 1f) < 0.01f) return;
        var ls = rt.localScale;
        float w = rt.rect.width * ls.x;
        rt.localScale = new Vector3(ls.x * ratio, ls.y, ls.z);
        // Scaling about the pivot shifts the left edge, so the element moves back by width × (1 −
        // ratio) × pivot.x; width 100, ratio 0.5 and pivot 0.5 give a 25-unit shift.
        if (keepLeft)
            rt.anchoredPosition -= new Vector2(w * (1f - ratio) * rt.pivot.x, 0f);
    }

    /// <summary>
    /// Lays one row out with measured preferred widths: the number starts at
    /// the label's centred left edge, the word follows after a fixed gap and
    /// takes the width up to its original right edge (at least 60).
    /// </summary>
    private void AlignValueRow(Text label, Text num, Text word, float wordRight,
                               ref string key)
    {
        // Only text forms the key, because this layout uses parent-local anchored positions that
        // are independent of screen size.
        string s = label.text + "|" + num.text + "|" + word.text;
        if (s == key) return;
        key = s;

        // Left edge of the label's text when that text is centred on the parent origin.
        float left = -label.preferredWidth * 0.5f;

        num.resizeTextForBestFit = false;
        num.fontSize = VALUE_SIZE;
        num.alignment = TextAnchor.MiddleLeft;
        num.horizontalOverflow = HorizontalWrapMode.Overflow;
        var nrt = num.rectTransform;
        // Centres the number half its rect width to the right of that edge.
        nrt.anchoredPosition = new Vector2(left + nrt.rect.width * 0.5f, nrt.anchoredPosition.y);

        var wrt = word.rectTransform;
        // For example, label width 200 gives a left of −100, and a number width of 80 puts the
        // word at −4; wordRight 160 then gives width 164, centred at 78.
        float at = left + num.preferredWidth + WORD_GAP;
        float width = Mathf.Max(60f, wordRight - at);
        wrt.sizeDelta = new Vector2(width, wrt.sizeDelta.y);
        wrt.anchoredPosition = new Vector2(at + width * 0.5f, wrt.anchoredPosition.y);
    }

    /// <summary>
    /// Bar speed row: speed and unit as one group, centred on the Speed label,
    /// with a fixed gap between them.
    /// </summary>
    private void CenterBarSpeed()
    {
        string key = _barNum.text + "|" + _barUnit.text + "|" + Screen.width;
        if (key == _barKey) return;
        _barKey = key;

        var c = new Vector3[4];
        _barLabel.rectTransform.GetWorldCorners(c);
        // The label's horizontal centre in world space; the number, gap and unit are centred on it
        // as one group.
        float mid = (c[0].x + c[2].x) * 0.5f;

        float scale = _barNum.transform.lossyScale.x;
        float nw = _barNum.preferredWidth * scale;
        float uw = _barUnit.preferredWidth * _barUnit.transform.lossyScale.x;
        // For example, mid 500, number 60, gap 8 and unit 30 give a group 98 wide starting at 451.
        float groupLeft = mid - (nw + BAR_GAP * scale + uw) * 0.5f;

        _barNum.rectTransform.GetWorldCorners(c);
        // Puts the number's right edge at the group's left plus its width, and the unit's centre
        // after the gap plus half its own width, at 534 in the example.
        MoveX(_barNum.rectTransform, groupLeft + nw - c[2].x);
        _barUnit.rectTransform.GetWorldCorners(c);
        MoveX(_barUnit.rectTransform,
            groupLeft + nw + BAR_GAP * scale + uw * 0.5f - (c[0].x + c[2].x) * 0.5f);
    }

    /// <summary>
    /// Shifts a rect by a world-space x delta and leaves y and z as they are.
    /// </summary>
    private static void MoveX(RectTransform t, float worldDx)
    {
        var p = t.position;
        t.position = new Vector3(p.x + worldDx, p.y, p.z);
    }

    /// <summary>
    /// Base state of one bar label captured at build time; FitBarLabels restores it at the start of
    /// every layout pass.
    /// </summary>
    private sealed class BarLabel
    {
        public Text Text;
        public int BaseSize;
        public Vector2 BaseDelta;
        public Vector2 BasePos;
        public HorizontalWrapMode BaseWrap;
        public VerticalWrapMode BaseVWrap;
    }
}
