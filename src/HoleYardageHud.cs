using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using TalvaTo;

public class HoleYardageHud : MonoBehaviour
{
    // Number of decimals for both values.
    public int decimals = 1;

    // Text fields — left unassigned, the script finds them itself at the
    // hierarchy paths below (Distance/Value, Remain distance/Value, ...Unit).
    public Text totalText;
    public Text remainText;

    // Unit labels ("m" / "yd") — found the same way, at Distance/Unit and
    // Remain distance/Unit.
    Text totalUnitText;
    Text remainUnitText;

    // -----------------------------------------------------------------
    // Remaining distance measured for THIS frame, for other readers:
    //   FreshRemainingMeters < 0  -> not measurable this frame
    //   TeeTotalMeters       < 0  -> hole total not captured yet
    // -----------------------------------------------------------------
    static float _remainingMeters = -1f;
    /// <summary>
    /// Starts far in the past so readers get -1 before the first Update.
    /// </summary>
    static int _remainingFrame = -100;
    static float _teeTotalMeters = -1f;

    public static float FreshRemainingMeters
    {
        // A value counts as fresh for up to two frames after it was written; older reads give -1.
        get { return (Time.frameCount - _remainingFrame) <= 2 ? _remainingMeters : -1f; }
    }

    public static float TeeTotalMeters { get { return _teeTotalMeters; } }


    // --- State ---
    PlayMakerFSM distFsm;           // FSM that holds a "distance" Float variable
    GreenCheck greenCheck;       // Supplies the game's own ball→pin distance
    bool greenFresh;

    GameObject _ball;
    FsmGameObject _holepoint;

    // Cached tee-shot HOLE TOTAL. A straight-line estimate — NEVER a path sum
    // (the path through trees is longer than the real hole distance).
    float teeTotal = -1f;
    int prevMainScore = int.MinValue;

    float greenBaseline = float.NaN;

    const float TEE_SETTLE_SEC = 2f;   // tee capture window (2s after reset, still updated)

    int _prevHoleNum = int.MinValue;
    float _prevLiveDist = -1f;
    float _teeCaptureUntil = -1f;      // Time.time; <0 = not capturing on tee


    // Discards the current hole's Total so the next measured distance locks
    // as a fresh Total. Only affects Total.
    void ResetHoleTotal()
    {
        teeTotal = -1f;
        // Opens a new capture window so the largest distance in the next 2 s becomes the Total.
        _teeCaptureUntil = Time.time + TEE_SETTLE_SEC;
    }


    // =================================================================
    // FIND TEXTS INSIDE THIS OBJECT'S HIERARCHY
    // =================================================================
    // Name comparisons below are CASE-SENSITIVE, so the object names must use
    // the exact casing here:
    //   "Distance"
    //      Value -> totalText
    //      Unit  -> totalUnitText
    //   "Remain distance"
    //      Value -> remainText
    //      Unit  -> remainUnitText
    void Awake()
    {
        AutoFindTexts();
    }

    void AutoFindTexts()
    {
        // Includes inactive children so texts under hidden panels are found too.
        Transform[] all = GetComponentsInChildren<Transform>(true);

        foreach (Transform t in all)
        {
            if (t.name == "Distance")
            {
                Transform val = t.Find("Value");
                // Fields set in the Inspector are never overwritten.
                if (totalText == null && val != null)
                {
                    totalText = val.GetComponent<Text>();
                }

                Transform unit = t.Find("Unit");
                if (totalUnitText == null && unit != null)
                {
                    totalUnitText = unit.GetComponent<Text>();
                }
            }

            if (t.name == "Remain distance")
            {
                Transform val = t.Find("Value");
                if (remainText == null && val != null)
                {
                    remainText = val.GetComponent<Text>();
                }

                Transform unit = t.Find("Unit");
                if (remainUnitText == null && unit != null)
                {
                    remainUnitText = unit.GetComponent<Text>();
                }
            }
        }
    }


    // =================================================================
    // FIND REFERENCES (distance FSM + GreenCheck)
    // =================================================================
    void FindRefs()
    {
        if (distFsm == null)
        {
            // TouchNotice FSM is the one with a "distance" Float variable
            TouchNotice tn = FindObjectOfType<TouchNotice>(true);
            if (tn != null)
            {
                PlayMakerFSM[] fsms = tn.GetComponents<PlayMakerFSM>();

                for (int i = 0; i < fsms.Length; i++)
                {
                    var f = fsms[i];
                    if (f == null) continue;
                    if (f.FsmVariables == null) continue;
                    // The first FSM holding a "distance" Float wins, checking TouchNotice first,
                    // then every FSM in the scene.
                    if (f.FsmVariables.GetFsmFloat("distance") != null)
                    {
                        distFsm = f;
                        break;
                    }
                }
            }

            if (distFsm == null)
            {
                PlayMakerFSM[] all = FindObjectsOfType<PlayMakerFSM>(true);

                for (int i = 0; i < all.Length; i++)
                {
                    var f = all[i];
                    if (f == null) continue;
                    if (f.FsmVariables == null) continue;
                    if (f.FsmVariables.GetFsmFloat("distance") != null)
                    {
                        distFsm = f;
                        break;
                    }
                }
            }
        }

        // GreenCheck carries the game's own ball→pin distance (holeDistance).
        if (greenCheck == null)
        {
            greenCheck = FindObjectOfType<GreenCheck>(true);
        }
    }


    void Update()
    {
        // Auto-find at runtime
        if (totalText == null || remainText == null)
        {
            AutoFindTexts();
        }

        // Runs if either text exists; each one is updated only when present.
        if (totalText == null && remainText == null)
        {
            return;
        }


        // ==========================================================
        // BALL / HOLE OBJECT CACHE
        // ==========================================================
        // Looked up again while missing; the FsmGameObject's Value is read
        // fresh every frame, so it follows the current hole.
        if (_ball == null)
        {
            // Exact name lookup; a null result is retried every frame, which costs a scene search
            // each time.
            _ball = GameObject.Find("GolfBall");
        }

        PlayMakerGlobals pg = PlayMakerGlobals.Instance;

        if (_holepoint == null)
        {
            if (pg != null)
            {
                // The FsmGameObject reference is kept, but its Value is read every frame so it
                // follows the current hole.
                _holepoint = pg.Variables.FindFsmGameObject("holepoint");
            }
        }


        // ==========================================================
        // LIVE ball -> hole distance (straight line)
        // ==========================================================
        float liveDist = -1f;

        if (_ball != null && _holepoint != null)
        {
            if (_holepoint.Value != null)
            {
                liveDist = Vector3.Distance(_ball.transform.position, _holepoint.Value.transform.position);
            }
        }


        // ==========================================================
        // PER-HOLE RESET
        // ==========================================================
        // Two resets:
        //   1) CurrentHoleNumber changed -> a new hole has started.
        //   2) The live distance jumped by more than 100 m -> the ball was
        //      placed on a new tee.
        int curHole = 0;

        if (pg != null)
        {
            FsmInt hn = pg.Variables.FindFsmInt("CurrentHoleNumber");
            if (hn != null)
            {
                // With no globals or no variable the hole number stays 0, so the reset below fires
                // only once.
                curHole = hn.Value;
            }
        }

        if (curHole != _prevHoleNum)
        {
            _prevHoleNum = curHole;
            ResetHoleTotal();
        }

        // Both distances must be valid; -1 from a missing ball or hole never triggers this reset.
        if (liveDist > 0f && _prevLiveDist > 0f)
        {
            // A jump above 100 m between frames is taken as the ball being placed on a new tee.
            if (liveDist > _prevLiveDist + 100f)
            {
                ResetHoleTotal();
            }
        }

        // Saved even when -1, so the frame after a gap never counts as a jump.
        _prevLiveDist = liveDist;


        // ==========================================================
        // CAPTURE HOLE TOTAL ON THE TEE
        // ==========================================================
        // Total is captured at the hole start as the straight-line distance
        // ball → hole and then held fixed over the whole hole; only Remaining
        // counts down.
        if (liveDist > 0f)
        {
            // While no Total is held the window keeps being pushed forward, so capture starts at
            // the first valid distance.
            if (teeTotal < 0f)
            {
                // Fresh (re)teeing / new hole: arm the 2s capture window.
                _teeCaptureUntil = Time.time + TEE_SETTLE_SEC;
            }

            // Within the window the largest reading wins; e.g. 380.2 then 381.0 gives a Total of
            // 381.0.
            if (Time.time <= _teeCaptureUntil)
            {
                // 캡처 창 2s 동안 가장 큰 거리를 Total로 잡는다.
                // 창이 끝나면 더 이상 갱신하지 않는다.
                teeTotal = Mathf.Max(teeTotal, liveDist);
            }
        }


        // ==========================================================
        // GREEN CHECK LOOKUP
        // ==========================================================
        if (greenCheck == null)
        {
            greenCheck = FindObjectOfType<GreenCheck>(true);
        }

        // --- Remaining distance for THIS frame (for other readers).
        //     GreenCheck.holeDistance is used when it is valid and within 10 m
        //     of the live ball→pin distance; otherwise the live distance.
        float mainCur = (greenCheck != null) ? greenCheck.holeDistance : -1f;
        float remainMeters = -1f;

        // Without a live distance the GreenCheck value is used as is, even when it is -1.
        if (liveDist <= 0f)
        {
            remainMeters = mainCur;
        }
        else if (mainCur > 0.05f && Mathf.Abs(mainCur - liveDist) < 10f)
        {
            remainMeters = mainCur;
        }
        else
        {
            remainMeters = liveDist;
        }

        _remainingMeters = remainMeters;
        _remainingFrame = Time.frameCount;
        // Published together with the frame number so readers can judge freshness.
        _teeTotalMeters = teeTotal;   // -1 until this hole's teebox distance is locked


        // --- Decimal formatting (SAME decimals on BOTH values) ---
        string fmt = "F" + Mathf.Max(0, decimals);

        // --- Distance display unit: Metric stays as-is, Yard converts ---
        float distFactor = DistanceUnits.IsYard ? 1.093613f : 1.0f;


        // ==========================================================
        // SHOW VALUES
        // ==========================================================
        if (totalText != null)
        {
            // Until a Total is captured the text keeps whatever it showed before.
            if (teeTotal > 0f)
            {
                totalText.text = (teeTotal * distFactor).ToString(fmt);
            }
        }

        if (remainText != null)
        {
            if (remainMeters > 0f)
            {
                remainText.text = (remainMeters * distFactor).ToString(fmt);
            }
        }

        // Refresh the unit labels (only assigns when the text actually differs)
        string unitLabel = DistanceUnits.Label;

        if (totalUnitText != null)
        {
            // Assigning only on change avoids rebuilding the UI text every frame.
            if (totalUnitText.text != unitLabel)
            {
                totalUnitText.text = unitLabel;
            }
        }

        if (remainUnitText != null)
        {
            if (remainUnitText.text != unitLabel)
            {
                remainUnitText.text = unitLabel;
            }
        }
    }
}
