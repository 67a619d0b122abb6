/*
 * Keeps a two-player golf match against a bot consistent from frame to frame. It reads and writes
 * PlayMaker globals, measures ball-to-hole distance, records each player's distance once the ball
 * comes to rest, optionally hands the turn to whoever is farther from the hole, and mirrors those
 * distances into the nameplate HUD. _userDist and _botDist are written by KeepTurnDistances, read
 * by UpdateNameplates and the public properties, and cleared on hole change and by
 * ResetMatchStateOnCourseChange. The continue button, AdvanceHoleOnContinue and ArmNextHoleReload
 * open a time window in _nextHoleReloadUntil, and a course reload inside that window keeps the
 * match's hole scores. The same code also drives the bot's swing animation from JSON keyframes and
 * writes an optional trace log.
 */
using UnityEngine;
using HutongGames.PlayMaker;

namespace TalvaTo
{
    public partial class AiPlayerManager : MonoBehaviour
    {
        #region Opponent-distance HUD refresh (topLine bot + NextHole)
        /// <summary>
        /// Returns one Text per child of the row's cell container, in child order, so entry i
        /// belongs to the i-th cell. It returns null when the row or container is missing, and an
        /// entry is null when that child has no Text, with inactive children searched too.
        /// </summary>
        private static UnityEngine.UI.Text[] RowCells(Transform sb, string row)
        {
            Transform r = sb.Find(row);
            if (r == null) return null;
            // cells live under "Hole number", otherwise under "Score number"
            Transform cont = r.Find("Hole number") ?? r.Find("Score number");
            if (cont == null) return null;
            UnityEngine.UI.Text[] cells = new UnityEngine.UI.Text[cont.childCount];
            for (int i = 0; i < cont.childCount; i++)
                cells[i] = cont.GetChild(i).GetComponentInChildren<UnityEngine.UI.Text>(true);
            return cells;
        }

        /// <summary>
        /// Walks every descendant of the row depth-first, including inactive ones and the row
        /// itself, and returns the first Text under a transform named "Total". Totals without a
        /// Text are skipped, and null comes back when none is found.
        /// </summary>
        private static UnityEngine.UI.Text RowTotal(Transform sb, string row)
        {
            Transform r = sb.Find(row);
            if (r == null) return null;
            foreach (Transform t in r.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == "Total")
                {
                    UnityEngine.UI.Text tx = t.GetComponentInChildren<UnityEngine.UI.Text>(true);
                    if (tx != null) return tx;
                }
            return null;
        }

        /// <summary>
        /// Only cells whose text parses as an integer are added, so "-" or blank cells count as
        /// zero. For example, "4", "-" and "5" sum to 9. A null array gives 0.
        /// </summary>
        private static int SumCells(UnityEngine.UI.Text[] cells)
        {
            int s = 0;
            if (cells != null) foreach (UnityEngine.UI.Text c in cells)
                    if (c != null && int.TryParse(c.text, out int v)) s += v;
            return s;
        }

        // Finds the "Value" text under the first object with the given name.
        private UnityEngine.UI.Text FindNameplateValue(string parentName)
        {
            // Scans every Transform in the scene, inactive ones included, and takes the first
            // matching name that has a "Value" child. The result can still be null if that child
            // carries no Text.
            foreach (Transform t in FindObjectsOfType<Transform>(true))
            {
                if (t == null || t.name != parentName) continue;
                Transform v = t.Find("Value");
                if (v != null) return v.GetComponent<UnityEngine.UI.Text>();
            }
            return null;
        }

        /// <summary>
        /// Each call computes both nameplate distances in meters, converts them to display units
        /// and writes them out.
        /// </summary>
        private void UpdateNameplates()
        {
            if (_userDistText == null || _botDistText == null)
            {
                // Post-decrement with a reset to 30 means lookups run on one call in 31. While
                // either text is still missing, the whole update, including the already-found
                // text, only runs on those calls.
                if (_nameplateCooldown-- > 0) return;
                _nameplateCooldown = 30;
                if (_userDistText == null) _userDistText = FindNameplateValue("Remain distance (1)");
                if (_botDistText == null) _botDistText = FindNameplateValue("Remain distance (2)");
                if (_userDistText == null && _botDistText == null) return;
            }

            // -1 until KeepTurnDistances has cached currentPlayer, so neither the user branch nor
            // the bot branch below applies.
            int cp = _currentPlayerVar != null ? _currentPlayerVar.Value : -1;
            // Nearest of the TouchNotice and GreenCheck distances.
            float active = GetActiveDistance();

            // User resting anchor: taken once the HUD remaining distance has
            // held still for 5 frames (or when no anchor exists yet).
            float fresh = HoleYardageHud.FreshRemainingMeters;
            if (cp == 0 && fresh > 0f)
            {
                // The counter grows only while successive HUD readings differ by under 0.05, and
                // it is capped at 1000 so it cannot overflow. For example, 120.00, 120.02 and
                // 120.03 each add one, while a jump to 118.0 resets it to zero. This runs only on
                // the user's turn with a positive reading.
                if (Mathf.Abs(fresh - _userHudPrev) < 0.05f)
                { if (_userHudStill < 1000) _userHudStill++; }
                else _userHudStill = 0;
                _userHudPrev = fresh;
                if (_userHudStill >= 5 || _userAtRest <= 0f) _userAtRest = fresh;
            }

            // On the user's turn the resting anchor wins over the live distance. On the bot's turn
            // the user's last stopped distance is shown, falling back to the anchor.
            float user = cp == 0 ? (_userAtRest > 0f ? _userAtRest : active)
                             : (_userDist > 0f ? _userDist : _userAtRest);   // hole reset -> '-'
            float bot = (cp >= 1 && active > 0f) ? active
                      : (_botDist > 0f ? _botDist : HoleYardageHud.TeeTotalMeters);   // bot tee = total

            // Non-positive values render as "-", and positive ones as the converted distance with
            // one decimal.
            if (_userDistText != null)
                _userDistText.text = user > 0f ? DistanceUnits.FromMeters(user).ToString("F1") : "-";
            if (_botDistText != null)
                _botDistText.text = bot > 0f ? DistanceUnits.FromMeters(bot).ToString("F1") : "-";
        }
        #endregion

        /// <summary>
        /// Polled with a cooldown, this detects a new MapPrefab(Clone) instance by comparing
        /// instance IDs. A missing map gives ID 0, so losing the map also counts as a change. On a
        /// change it clears per-hole, turn, scoreboard, ball and OB tracking state.
        /// </summary>
        private void ResetMatchStateOnCourseChange()
        {
            // The same post-decrement cooldown as the nameplate lookup, so the map check runs once
            // per 31 calls.
            if (_courseCheckCd-- > 0) return;
            _courseCheckCd = 30;

            GameObject map = GameObject.Find("MapPrefab(Clone)");
            int id = map != null ? map.GetInstanceID() : 0;
            if (id == _coursePrefabId) return;
            _coursePrefabId = id;

            // A change inside the next-hole window counts as moving to the next hole of the same
            // match. The window is closed once a new map exists, so a later change does a full
            // reset. While the ID is 0 (map gone mid-reload) the window stays open, so the map
            // reappearing is also treated as a reload.
            bool reloading = Time.unscaledTime < _nextHoleReloadUntil;
            if (reloading && id != 0) _nextHoleReloadUntil = 0f;

            _userDist = -1f;
            _botDist = -1f;
            _lastGd = -1f;
            _gdStable = 0;
            _stopWritten = false;
            _userAtRest = -1f;
            _userHudPrev = -1f;
            _userHudStill = 0;
            _userHoled = false;
            _botHoled = false;
            _userConcededThisHole = false;
            _botConcededThisHole = false;
            _prevHole = -999;
            _teeReset = false;
            _sbGateHole = -999;
            _sbActivations = 0;
            _sbShown = false;
            _sbWasActive = false;
            // Match-wide state (hole scores, hole index, opponent-turn flag, board-cleared flag)
            // is only wiped for a real course change, not a next-hole reload.
            if (!reloading)
            {
                _sawOpponentTurn = false;
                System.Array.Clear(_userHole, 0, _userHole.Length);
                System.Array.Clear(_botHole, 0, _botHole.Length);
                _curHoleIdx = 0;
                _boardClearedThisMatch = false;
            }
            _activeBall = null;
            _botShotInFlight = false;
            _haveBotBallPos = false;
            _fieldPlayFsm = null;
            _lastFieldPlayState = "";
            _lastClubInitF = 0;
            _lastStrokeF = 0;
            _playerObLieActive = false;
            _playerObLieTtl = 0;
            _obBallFlew = false;
            _obHoldFrames = 0;
            _obFaceFrames = 0;
            _obShowFrames = 0;
            _haveShotStart = false;
            _haveSafePos = false;
            _obDroppedThisOb = false;
            _maxReach = 0f;
            _shotFlew = false;
            _obCheckedThisRest = false;
            _obRelocCount = 0;
            _obRelocLastCp = -2;
            _prevBallValid = false;
            _obPrevHole = -999;
            _obPenaltyPending = 0;

            // A scoreboard popup left open from the previous course would otherwise stay on
            // screen.
            if (_sbRoot != null && _sbRoot.activeSelf)
            {
                _sbRoot.SetActive(false);
                TurnLog("[RESET] stale scoreboard popup closed");
            }
            RestorePlayCameras();
            TurnLog("[RESET] course instance changed (id=" + id + ") -> full match-state reset");
        }

        /// <summary>
        /// Matches cameras by their own name and their parent's name, inactive ones included. It
        /// turns off an active Hole Camera under HoleInProcess, turns on an inactive Main Camera
        /// under Camera Control, and logs each change.
        /// </summary>
        private void RestorePlayCameras()
        {
            foreach (Camera cam in FindObjectsOfType<Camera>(true))
            {
                if (cam == null) continue;
                Transform parent = cam.transform.parent;
                if (cam.name == "Hole Camera" && parent != null && parent.name == "HoleInProcess")
                {
                    if (cam.gameObject.activeSelf)
                    {
                        cam.gameObject.SetActive(false);
                        TurnLog("[RESET] stale Hole Camera -> off");
                    }
                }
                else if (cam.name == "Main Camera" && parent != null && parent.name == "Camera Control" && !cam.gameObject.activeSelf)
                {
                    cam.gameObject.SetActive(true);
                    TurnLog("[RESET] Main Camera was off -> on");
                }
            }
        }

        /// <summary>
        /// Each call lazily caches the globals, resets per-hole state on a new hole, and measures
        /// ball-to-hole distance. It then records a player's distance once the ball rests, can
        /// re-assert the distance globals, and can force currentPlayer to the farther player.
        /// </summary>
        private void KeepTurnDistances()
        {
            FsmVariables g = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            if (g == null) return;

            // Each lookup repeats on later calls until it succeeds, and nothing below runs without
            // currentPlayer.
            if (_currentPlayerVar == null) _currentPlayerVar = g.FindFsmInt("currentPlayer");
            if (_mainDistVar == null) _mainDistVar = g.FindFsmFloat("mainDistance");
            if (_oppoDistVar == null) _oppoDistVar = g.FindFsmFloat("oppoDistance");
            if (_holeNumVar == null) _holeNumVar = g.FindFsmInt("CurrentHoleNumber");
            if (_mainScoreVar == null) _mainScoreVar = g.FindFsmInt("mainScore");
            if (_currentPlayerVar == null) return;

            int hole = _holeNumVar != null ? _holeNumVar.Value : 0;
            bool atTee = _mainScoreVar != null && _mainScoreVar.Value == 0;
            // The reset fires when the hole number changes, or on the first call with mainScore
            // back at 0. _teeReset latches it to once per stay at the tee and clears when the
            // score leaves 0. _prevHole of -999 after a course reset makes the first call always
            // reset.
            if (hole != _prevHole || (atTee && !_teeReset))
            {
                _prevHole = hole;
                if (atTee) _teeReset = true;
                _userDist = -1f;
                _botDist = -1f;
                _lastGd = -1f;
                _gdStable = 0;
                _activeBall = null;
                _holepointVar = null;
                _userHoled = false;
                _botHoled = false;
                _sawOpponentTurn = false;
            }
            if (!atTee) _teeReset = false;

            int cp = _currentPlayerVar.Value;
            if (cp != 1) _botShotInFlight = false;
            if (cp >= 1) _sawOpponentTurn = true;
            if (_holepointVar == null) _holepointVar = g.FindFsmGameObject("holepoint");

            // _cpFrames counts calls since currentPlayer last changed, capped at 100000. Distances
            // measured right after a turn switch are ignored through it.
            if (cp != _prevCp)
            {
                _prevCp = cp;
                _cpFrames = 0;
            }
            else if (_cpFrames < 100000) _cpFrames++;

            // gd stays -1 while the ball or hole point is missing, which skips the stop detection
            // below.
            EnsureActiveBall();
            float gd = -1f;
            if (_activeBall != null && _holepointVar != null && _holepointVar.Value != null)
                gd = Vector3.Distance(_activeBall.transform.position, _holepointVar.Value.transform.position);

            if (gd > 0.05f)
            {
                // Only a move of more than 0.5 from the stored baseline resets the counter and
                // re-arms the write. Smaller movements accumulate as stillness.
                if (Mathf.Abs(gd - _lastGd) > 0.5f)
                {
                    _lastGd = gd;
                    _gdStable = 0;
                    _stopWritten = false;
                }
                else if (_gdStable < 1000) _gdStable++;

                // The write happens once, exactly when the counter reaches 5, and only if the turn
                // has lasted at least 20 calls. Otherwise it waits for the next real movement. For
                // example, gd 12.34 rounds to 12.3.
                if (_gdStable == 5 && !_stopWritten && _cpFrames >= 20)
                {
                    _stopWritten = true;
                    float dist = Mathf.Round(gd * 10f) / 10f;
                    if (cp == 0)
                    {
                        _userDist = dist;
                        if (dist > NEXT_HOLE_RELOAD_WINDOW) _userHoled = false;
                        if (fixOppoDistance && _mainDistVar != null) _mainDistVar.Value = dist;
                        TurnLog("[DISTSET] ball STOP user d=" + dist.ToString("F1") + " -> mainDistance");
                    }
                    else
                    {
                        _botDist = dist;
                        if (dist > NEXT_HOLE_RELOAD_WINDOW) _botHoled = false;
                        if (fixOppoDistance && _oppoDistVar != null) _oppoDistVar.Value = dist;
                        if (_activeBall != null)
                        {
                            Vector3 pos = _activeBall.transform.position;
                            // Only positions more than 10 units from the world origin
                            // (sqrMagnitude above 100) are stored as the bot's lie.
                            if (pos.sqrMagnitude > 100f)
                            {
                                _botBallPos = pos;
                                _haveBotBallPos = true;
                            }
                        }
                        TurnLog("[DISTSET] ball STOP bot d=" + dist.ToString("F1") + " -> oppoDistance");
                    }
                }
            }

            // Re-applied every call, so any other writer of these globals is overwritten. A holed
            // player reads 0, otherwise their last stopped distance.
            if (fixOppoDistance)
            {
                if (_mainDistVar != null)
                {
                    if (_userHoled) _mainDistVar.Value = 0f;
                    else if (_userDist > 0f) _mainDistVar.Value = _userDist;
                }
                if (_oppoDistVar != null)
                {
                    if (_botHoled) _oppoDistVar.Value = 0f;
                    else if (_botDist > 0f) _oppoDistVar.Value = _botDist;
                }
            }

            float main = _mainDistVar != null ? _mainDistVar.Value : -1f;
            float oppo = _oppoDistVar != null ? _oppoDistVar.Value : -1f;

            // The player farther from the hole plays next; a player within okDistance is done.
            if (farthestPlaysTurn && _userDist > 0f && _botDist > 0f && gd > 0.05f
                && _gdStable >= 12 && _cpFrames >= 25 && _currentPlayerVar != null)
            {
                // This requires both distances, a ball at rest for at least 12 calls and a turn at
                // least 25 calls old. For example, user 30.0 and bot 25.0 give 0, and ties go to
                // the user. If the user is done (within okDistance) and the bot at 25.0 is not,
                // the result is 1. If both are done, next is -1 and the turn is left alone.
                bool userDone = _userDist <= okDistance;
                bool botDone = _botDist <= okDistance;
                int next = !userDone && !botDone ? (_userDist >= _botDist ? 0 : 1)
                         : !userDone ? 0
                         : !botDone ? 1
                         : -1;
                if (next >= 0 && _currentPlayerVar.Value != next)
                {
                    int prev = _currentPlayerVar.Value;
                    _currentPlayerVar.Value = next;
                    TurnLog("[TURN] currentPlayer " + prev + " -> " + next
                        + " | userDist=" + _userDist.ToString("F1") + " botDist=" + _botDist.ToString("F1")
                        + " uDone=" + userDone + " bDone=" + botDone);
                }
            }

            // Logs on every turn change. Otherwise it logs only when gd has moved more than 5
            // since the last logged value and at least 0.5 s of unscaled time have passed.
            if (cp != _lastCpLogged
                || (Mathf.Abs(gd - _lastLoggedHole) > 5f && Time.unscaledTime - _lastFlightLogTime >= 0.5f))
            {
                _lastCpLogged = cp;
                _lastLoggedHole = gd;
                _lastFlightLogTime = Time.unscaledTime;
                TurnLog("cp=" + cp + " gd=" + gd.ToString("F1")
                    + " HoleDist=" + HoleDistance.ToString("F1")
                    + " userDist=" + _userDist.ToString("F1") + " botDist=" + _botDist.ToString("F1")
                    + " botLie=" + (_haveBotBallPos ? _botBallPos.ToString("F1") : "-")
                    + " omBall=" + (_onlineMgr != null ? _onlineMgr.ballPosition.ToString("F1") : "?")
                    + " main=" + main.ToString("F1") + " oppo=" + oppo.ToString("F1"));
            }
        }

        /// <summary>
        /// Finds the ball by name once per 31 calls until found. The cache is cleared on hole
        /// change and course reset, which restarts the search.
        /// </summary>
        private void EnsureActiveBall()
        {
            if (_activeBall != null) return;
            if (_ballCooldown-- > 0) return;
            _ballCooldown = 30;
            _activeBall = GameObject.Find("GolfBall");
        }

        private float GetActiveDistance()
        {
            // Re-discovers the TouchNotice FSM holding a "distance" float whenever the cached one
            // is gone or lacks that variable.
            if (_userDistFsm == null || _userDistFsm.FsmVariables == null
                || _userDistFsm.FsmVariables.GetFsmFloat("distance") == null)
            {
                _userDistFsm = null;
                TouchNotice touch = FindObjectOfType<TouchNotice>(true);
                if (touch != null)
                {
                    foreach (PlayMakerFSM fsm in touch.GetComponents<PlayMakerFSM>())
                    {
                        if (fsm != null && fsm.FsmVariables != null && fsm.FsmVariables.GetFsmFloat("distance") != null)
                        {
                            _userDistFsm = fsm;
                            break;
                        }
                    }
                }
            }

            float touchDist = -1f;
            if (_userDistFsm != null)
            {
                FsmFloat v = _userDistFsm.FsmVariables.GetFsmFloat("distance");
                if (v != null) touchDist = v.Value;
            }

            if (_greenCheck == null) _greenCheck = FindObjectOfType<GreenCheck>(true);
            float greenDist = _greenCheck != null ? _greenCheck.holeDistance : -1f;
            // GreenCheck wins when above 0.05 and either the touch distance is non-positive or
            // larger. For example, touch 8.0 and green 7.6 return 7.6, while green 0 returns the
            // touch value, which may be -1.
            if (greenDist > 0.05f && (touchDist <= 0f || greenDist < touchDist))
                return greenDist;
            return touchDist;
        }

        public float UserRemainingDistance
        {
            // -1 until a stopped distance is recorded for the current hole.
            get { return _userDist; }
        }

        public float BotRemainingDistance
        {
            get { return _botDist; }
        }

        /// <summary>
        /// Builds a single diagnostic log line covering the distance globals, the hole position and
        /// each tagged ball's distance. It also adds every TouchNotice's and the GreenCheck's
        /// holeDistance.
        /// </summary>
        private void DumpSources(int cp, FsmVariables g)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("cp=").Append(cp);

            FsmFloat main = g.FindFsmFloat("mainDistance");
            FsmFloat oppo = g.FindFsmFloat("oppoDistance");
            sb.Append(" mainDist=").Append(main == null ? "?" : main.Value.ToString("F1"));
            sb.Append(" oppoDist=").Append(oppo == null ? "?" : oppo.Value.ToString("F1"));

            FsmGameObject holepoint = g.FindFsmGameObject("holepoint");
            FsmGameObject holecup = g.FindFsmGameObject("Holecup");
            // The hole comes from "holepoint" and falls back to "Holecup"; without either, ball
            // distances print as -1.
            GameObject hole = holepoint != null && holepoint.Value != null ? holepoint.Value
                            : (holecup != null ? holecup.Value : null);
            bool haveHole = hole != null;
            sb.Append(" hole=").Append(haveHole ? hole.transform.position.ToString("F0") : "null");

            // Unity throws when the tag is not defined in the project, so the catch records that
            // instead of aborting the dump.
            try
            {
                foreach (GameObject ball in GameObject.FindGameObjectsWithTag("GolfBall"))
                {
                    if (ball == null) continue;
                    float d = haveHole ? Vector3.Distance(ball.transform.position, hole.transform.position) : -1f;
                    sb.Append(" [").Append(ball.name).Append("@")
                      .Append(ball.transform.position.ToString("F0"))
                      .Append(" d=").Append(d.ToString("F1")).Append("]");
                }
            }
            catch
            {
                sb.Append(" (no GolfBall tag)");
            }

            foreach (TouchNotice tn in FindObjectsOfType<TouchNotice>(true))
            {
                if (tn != null)
                    sb.Append(" TN(").Append(tn.gameObject.name).Append(").hd=").Append(tn.holeDistance.ToString("F1"));
            }

            if (_greenCheck == null) _greenCheck = FindObjectOfType<GreenCheck>(true);
            if (_greenCheck != null)
                sb.Append(" Green.hd=").Append(_greenCheck.holeDistance.ToString("F1"));

            TurnLog(sb.ToString());
        }

        private void HookContinueButton()
        {
            // The latch is set only after at least one listener was added, so a board whose button
            // is not built yet is retried on later calls.
            if (_continueHooked || _sbRoot == null) return;
            int hooked = 0;
            hooked += HookOne(_sbRoot.transform);
            Transform parent = _sbRoot.transform.parent;
            if (parent != null)
            {
                // A second scoreboard sibling gets the same listener so either board's button
                // works.
                Transform second = parent.Find("ScoreBoard (9)_2");
                if (second != null) hooked += HookOne(second);
            }
            if (hooked > 0)
            {
                _continueHooked = true;
                TurnLog("[NEXTHOLE] ContinueBtn 후킹 " + hooked + "개");
            }
        }

        private int HookOne(Transform board)
        {
            if (board == null) return 0;
            // The path is relative to the board, and the return value counts listeners added (0 or
            // 1).
            Transform btnTr = board.Find("Game Continue Message/ContinueBtn");
            if (btnTr == null) return 0;
            UnityEngine.UI.Button btn = btnTr.GetComponent<UnityEngine.UI.Button>();
            if (btn == null) return 0;
            btn.onClick.AddListener(OnContinuePressed);
            return 1;
        }

        /// <summary>
        /// Opening the reload window here lets the course reload caused by continuing keep the
        /// match's hole scores.
        /// </summary>
        private void OnContinuePressed()
        {
            TurnLog("[NEXTHOLE] ContinueBtn 클릭 -> 보드가 내려간 뒤 전진 예약");
            _continuePending = true;
            _nextHoleReloadUntil = Time.unscaledTime + NEXT_HOLE_RELOAD_WINDOW;
        }

        public void ArmNextHoleReload()
        {
            _nextHoleReloadUntil = Time.unscaledTime + NEXT_HOLE_RELOAD_WINDOW;
        }

        /// <summary>
        /// Acts only when the option is on and isAi is true. The window is reopened before the
        /// event is sent, so the resulting map reload is handled as a next-hole reload. The logged
        /// hole number is the value before the event.
        /// </summary>
        private void AdvanceHoleOnContinue()
        {
            if (!advanceHoleOnContinue) return;
            _nextHoleReloadUntil = Time.unscaledTime + NEXT_HOLE_RELOAD_WINDOW;

            FsmVariables g = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            if (g == null) return;
            FsmBool isAi = g.FindFsmBool("isAi");
            if (isAi == null || !isAi.Value) return;

            if (_terrainFsm == null)
            {
                GameObject terrain = GameObject.Find("GameManager/TerrainManager");
                if (terrain == null) return;
                // The TerrainManager FSM is picked by FsmName among the object's FSMs and cached
                // for later calls.
                foreach (PlayMakerFSM fsm in terrain.GetComponents<PlayMakerFSM>())
                {
                    if (fsm.FsmName == "TerrainManager")
                    {
                        _terrainFsm = fsm;
                        break;
                    }
                }
            }
            if (_terrainFsm == null) return;

            FsmInt holeVar = g.FindFsmInt("CurrentHoleNumber");
            int hole = holeVar != null ? holeVar.Value : -1;
            _terrainFsm.SendEvent("NextHole");
            TurnLog("[NEXTHOLE] 계속하기 -> TerrainManager 'NextHole' 전송 (CurrentHoleNumber " + hole + " ->)");
        }

        private void ShowOpponentRowInBotMatch()
        {
            // A bot match here means global mode equal to 1 together with isAi true.
            if (!IsBotMatch()) return;
            ShowOpponentRow(_sbRoot.transform);
            Transform parent = _sbRoot.transform.parent;
            if (parent != null) ShowOpponentRow(parent.Find("ScoreBoard (9)_2"));
        }

        private static void ShowOpponentRow(Transform board)
        {
            // Boards that are inactive in the hierarchy are left untouched, and an already active
            // row is not re-activated.
            if (board == null || !board.gameObject.activeInHierarchy) return;
            Transform row = board.Find("Opponent");
            if (row != null && !row.gameObject.activeSelf) row.gameObject.SetActive(true);
        }

        private static bool IsBotMatch()
        {
            FsmVariables g = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            if (g == null) return false;
            FsmInt mode = g.FindFsmInt("mode");
            FsmBool isAi = g.FindFsmBool("isAi");
            return mode != null && mode.Value == 1 && isAi != null && isAi.Value;
        }

        /// <summary>
        /// Runs only in mode 1. Looking up the green map UI is throttled to once per second of
        /// unscaled time while it is missing. Green_Field is taken from the root objects of the
        /// UI's own scene, and both marker parents are re-activated with a log only when something
        /// changed.
        /// </summary>
        private void KeepMatchGreenMarkers()
        {
            FsmVariables g = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            FsmInt mode = g != null ? g.FindFsmInt("mode") : null;
            if (mode == null || mode.Value != 1) return;

            if (_greenMapUi == null)
            {
                if (Time.unscaledTime < _greenFindAt) return;
                _greenFindAt = Time.unscaledTime + 1f;
                _greenMapUi = GameObject.Find(GREEN_MAP_PATH);
                if (_greenMapUi == null) return;
            }
            if (!_greenMapUi.activeInHierarchy) return;

            Transform greenR = _greenMapUi.transform.Find("Green R");
            if (greenR == null) return;

            if (_greenField == null)
            {
                foreach (GameObject root in _greenMapUi.scene.GetRootGameObjects())
                {
                    if (root.name == "Green_Field")
                    {
                        _greenField = root;
                        break;
                    }
                }
            }

            bool changed = false;
            if (_greenField != null && !_greenField.activeSelf)
            {
                _greenField.SetActive(true);
                changed = true;
            }
            if (!greenR.gameObject.activeSelf)
            {
                greenR.gameObject.SetActive(true);
                changed = true;
            }
            if (changed) TurnLog("[GREENMARK] 1:1 그린맵 마커 부모 켬 (Green_Field / Green R)");
        }

        /// <summary>
        /// The log file sits in the parent of Application.dataPath, and each line is prefixed with
        /// the frame count. Any IO error is swallowed so logging never interrupts the frame.
        /// </summary>
        private void TurnLog(string msg)
        {
            if (!writeTurnTraceLog) return;
            try
            {
                if (_turnLogPath == null)
                    _turnLogPath = System.IO.Path.Combine(Application.dataPath, "../turn_trace.log");
                System.IO.File.AppendAllText(_turnLogPath, "[f" + Time.frameCount + "] " + msg + "\n");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks the bot shot as in flight and picks the swing type. Distances above OB_GREEN_ZONE
        /// give a large swing, otherwise a small one. Putting and bunker overrides come after that,
        /// with bunker applied last. Setting isAimapping starts the mapping.
        /// </summary>
        public void AiAnimationPlay()
        {
            _botShotInFlight = true;
            if (!IsPutting && !IsBunker)
            {
                if (HoleDistance > OB_GREEN_ZONE) SwingType_ = SwingType.LargeSwing;
                else SwingType_ = SwingType.SmallSwing;
            }
            if (IsPutting) SwingType_ = SwingType.Putting;
            if (IsBunker) SwingType_ = SwingType.SmallSwing;
            isAimapping = true;
        }

        /// <summary>
        /// Parses the JSON and fills Angles and ClubQua up to ArraySize, so those arrays and KFDS
        /// must hold at least that many entries. Curves use angle as key time and frame time as
        /// value. Frames before TopTime go to the upswing curve. A frame within 0.0001 of TopTime
        /// adds an extra top key to the downswing and switches over, so that frame and all later
        /// ones go to the downswing. If no frame matches TopTime, every key lands in the upswing.
        /// </summary>
        public void AiAnimationJson(string Json, AiSwingData aiSwingData_)
        {
            bool pastTop = false;
            AnimationCurve upSwing = new AnimationCurve();
            AnimationCurve downSwing = new AnimationCurve();
            SwingDataClass data = JsonUtility.FromJson<SwingDataClass>(Json);
            aiSwingData_.TopTime = float.Parse(data.TopTime);
            aiSwingData_.TotalTime = float.Parse(data.TotalTime);

            KeyFrameDataStruct[] frames = data.KFDS;
            for (int i = 0; i < data.ArraySize; i++)
            {
                KeyFrameDataStruct frame = frames[i];
                aiSwingData_.Angles[i] = float.Parse(frame.Angle);
                aiSwingData_.ClubQua[i] = frame.Quater;
                float time = float.Parse(frame.Time);
                if (aiSwingData_.TopTime - 0.0001f < time && time < aiSwingData_.TopTime + 0.0001f)
                {
                    downSwing.AddKey(new Keyframe(aiSwingData_.Angles[i], aiSwingData_.TopTime));
                    pastTop = true;
                }
                if (!pastTop) upSwing.AddKey(new Keyframe(aiSwingData_.Angles[i], time));
                else downSwing.AddKey(new Keyframe(aiSwingData_.Angles[i], time));
            }
            aiSwingData_.UpSwingMap = upSwing;
            aiSwingData_.DownSwingMap = downSwing;
        }

        /// <summary>
        /// Each call advances index and Time_ by MAPPING_TIME_UNIT, sampling angles at
        /// index*rollindex and club rotations at index*clubindex. An out-of-range sample clears the
        /// swing data. Before TopTime the upswing pose plays, after it the downswing pose.
        /// </summary>
        private void AiMapping(AiSwingData aiSwingData_)
        {
            if (aiSwingData_.Angles.Length != 0 && aiSwingData_.ClubQua.Length != 0)
            {
                try
                {
                    Rollangle = aiSwingData_.Angles[index * rollindex];
                    Geometry_.SetOppositeClub(aiSwingData_.ClubQua[index * clubindex]);
                }
                catch
                {
                    ClearAISwingData();
                }
                index++;
                Time_ += MAPPING_TIME_UNIT;
            }
            if (Time_ >= aiSwingData_.TotalTime) ClearAISwingData();

            if (Time_ < aiSwingData_.TopTime)
            {
                ShotAnimator_.UpSwingPose(aiSwingData_, Rollangle);
                return;
            }
            ShotAnimator_.DownSwingPose(aiSwingData_, Rollangle);
            // Fires the shot once per swing, latched by checkRollZero, when the downswing roll
            // angle first rises above -30. Any pending OB aim is applied first.
            if (Rollangle > -30f && !checkRollZero)
            {
                if (_botObAimPending) AimBotAtHoleAfterOb(true);
                Add_Force.SendEvent(AI_SHOT_EVENT);
                checkRollZero = true;
            }
        }

        public void GroundCheck(string Tag_)
        {
            // Needs a non-null tag, compared case-sensitively. "Green" means putting and "Bunker"
            // means bunker, and any other tag clears both, so both flags are never set at once.
            if (Tag_.Equals("Green"))
            {
                IsPutting = true;
                IsBunker = false;
                return;
            }
            if (Tag_.Equals("Bunker"))
            {
                IsPutting = false;
                IsBunker = true;
                return;
            }
            IsPutting = false;
            IsBunker = false;
        }
    }
}
