using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;

namespace TalvaTo
{
    public partial class AiPlayerManager : MonoBehaviour
    {
        // 나무 위 정지/공중 정지 판정 프레임 수와 높이 여유
        const int TREE_REST_NEED = 30;
        const int FLOAT_NEED = 20;
        const float REST_SPEED = 0.1f;
        const float FLOAT_GAP = 0.2f;
        const float CUP_RADIUS = 0.1f;
        const float CUP_HOVER_LIMIT = 0.5f;

        // ---- 나무 구제: 나무(이름에 Tree) 위에 멈춘 공을 나무 밑 지면으로 내린다 ----
        void RelieveBallOnTree()
        {
            if (!fixBallOnTree) return;
            EnsureActiveBall();
            if (_activeBall == null || !_activeBall.activeInHierarchy) { _treeRestFrames = 0; return; }
            Rigidbody rb = _activeBall.GetComponent<Rigidbody>();
            float spd = rb != null ? rb.linearVelocity.magnitude : 0f;
            Vector3 pos = _activeBall.transform.position;
            // 공이 거의 멈췄고 바로 아래에 처음 닿는 것이 나무일 때만 센다
            GameObject under = FirstBelow(pos, 1f);
            bool onTree = spd < REST_SPEED && under != null && (NameFlags(under.GetInstanceID(), under) & NF_TREE) != 0;
            if (!onTree) { _treeRestFrames = 0; return; }
            // Counts consecutive calls with the ball resting on a tree. Any call that breaks this
            // resets the count, so 30 unbroken calls are needed before the ball is moved.
            if (++_treeRestFrames < TREE_REST_NEED) return;
            _treeRestFrames = 0;

            // 홀 반대쪽(뒤)부터 돌아가며 가까운 거리 순으로 나무가 아닌 지면을 찾는다 — 홀 쪽(180도)은 마지막
            Vector3 back = -Vector3.forward;
            if (_holepointVar != null && _holepointVar.Value != null)
            {
                Vector3 toHole = _holepointVar.Value.transform.position - pos;
                toHole.y = 0f;
                // Within 0.01 horizontal distance of the hole the direction is undefined, so the
                // default backward direction stays.
                if (toHole.sqrMagnitude > 0.0001f) back = -toHole.normalized;
            }
            Vector3 spot = Vector3.zero;
            bool found = false;
            // Distance is the outer loop, so every angle at the nearest distance is tried before
            // the next distance.
            for (int i = 0; i < TreeDropDist.Length && !found; i++)
            {
                for (int j = 0; j < TreeDropAngle.Length; j++)
                {
                    Vector3 dir = Quaternion.AngleAxis(TreeDropAngle[j], Vector3.up) * back;
                    Vector3 p = pos + dir * TreeDropDist[i];
                    // The ray starts 200 above the ball so it lands on the top surface at that
                    // spot. GroundBelow rejects the spot if that surface is a tree or an avatar.
                    if (GroundBelow(new Vector3(p.x, pos.y + 200f, p.z), out spot)) { found = true; break; }
                }
            }
            // 주변이 모두 나무면 공 바로 밑 지면
            if (!found && !TerrainGround(pos, out spot))
            {
                TurnLog("[TREE] ball on tree but no ground found below " + pos.ToString("F1"));
                return;
            }
            // Lifted 0.1 so the ball does not start inside the ground.
            spot += Vector3.up * 0.1f;
            _activeBall.transform.position = spot;
            if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            // A current player of 1 or more takes the bot path and records the bot's ball
            // position. A missing variable gives -1, which relocates the player's ball.
            int cp = _currentPlayerVar != null ? _currentPlayerVar.Value : -1;
            if (cp >= 1)
            {
                _botBallPos = spot;
                _haveBotBallPos = true;
                if (_onlineMgr != null) _onlineMgr.ballPosition = spot;
            }
            else RelocatePlayerBall(spot);
            // under is non-null here because onTree required it.
            TurnLog("[TREE] ball rested on '" + under.name + "' -> dropped to ground " + spot.ToString("F1") + " (cp=" + cp + ")");
        }

        // ---- 공중 정지: 멈췄는데 밑에 받칠 것이 없는 공을 지면에 내려놓고, 컵 위에 떠 있는 공은 컵으로 ----
        void SettleFloatingBall()
        {
            if (!fixFloatingBall) return;
            EnsureActiveBall();
            if (_activeBall == null || !_activeBall.activeInHierarchy) { _floatFrames = 0; _cupHoverTime = 0f; return; }
            Rigidbody rb = _activeBall.GetComponent<Rigidbody>();
            float spd = rb != null ? rb.linearVelocity.magnitude : 0f;
            Vector3 pos = _activeBall.transform.position;
            // Any movement resets both the float count and the cup timer.
            if (spd >= REST_SPEED) { _floatFrames = 0; _cupHoverTime = 0f; return; }

            // 컵 위: 홀 반지름 안에서 홀 높이보다 위에 멈춰 있으면 잠시 뒤 컵 안으로 내린다
            if (_holepointVar != null && _holepointVar.Value != null)
            {
                Vector3 hole = _holepointVar.Value.transform.position;
                if (Flat(pos, hole) < CUP_RADIUS && pos.y > hole.y)
                {
                    // CUP_HOVER_LIMIT is seconds of accumulated frame time, while FLOAT_NEED and
                    // TREE_REST_NEED count calls.
                    _cupHoverTime += Time.deltaTime;
                    if (_cupHoverTime >= CUP_HOVER_LIMIT)
                    {
                        _cupHoverTime = 0f;
                        _activeBall.transform.position = hole;
                        if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                        TurnLog("[FLOAT] ball hovering over the cup -> into the cup " + hole.ToString("F1"));
                    }
                    // Returning here keeps a ball above the cup out of the ground settling below,
                    // even before the limit is reached. After the move the ball sits at hole
                    // height, so this branch no longer applies.
                    return;
                }
            }
            _cupHoverTime = 0f;

            // 받침: 공 바로 밑 FLOAT_GAP 안에 무엇이든 있으면 떠 있는 것이 아니다(나무는 RelieveBallOnTree 몫)
            if (FirstBelow(pos, FLOAT_GAP) != null) { _floatFrames = 0; return; }
            Vector3 ground;
            // Starts 0.05 above the ball, and the ball's own colliders are skipped. If no collider
            // qualifies, or the first one is a tree or avatar, the terrain height is used.
            if (!GroundBelow(pos + Vector3.up * 0.05f, out ground) && !TerrainGround(pos, out ground)) { _floatFrames = 0; return; }
            // Example: a ball at 5.3 over ground at 5.0 is 0.3 above, more than FLOAT_GAP 0.2, so
            // it counts as floating.
            if (pos.y - ground.y <= FLOAT_GAP) { _floatFrames = 0; return; }
            if (++_floatFrames < FLOAT_NEED) return;
            _floatFrames = 0;
            Vector3 spot = ground + Vector3.up * 0.1f;
            _activeBall.transform.position = spot;
            if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            if (_currentPlayerVar != null && _currentPlayerVar.Value >= 1) { _botBallPos = spot; _haveBotBallPos = true; }
            TurnLog("[FLOAT] ball floating " + (pos.y - ground.y).ToString("F2") + " above ground -> settled " + spot.ToString("F1"));
        }

        // 공 자신을 빼고 pos 밑으로 maxDist 안에 처음 닿는 물체
        GameObject FirstBelow(Vector3 pos, float maxDist)
        {
            foreach (RaycastHit h in Physics.RaycastAll(pos, Vector3.down, maxDist))
            {
                if (h.collider == null || IsBallCollider(h.collider)) continue;
                return h.collider.gameObject;
            }
            return null;
        }

        // from 에서 아래로 내려가 처음 닿는 것이 나무·아바타가 아니면 그 지점
        bool GroundBelow(Vector3 from, out Vector3 point)
        {
            point = Vector3.zero;
            foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, 600f))
            {
                if (h.collider == null || IsBallCollider(h.collider)) continue;
                if ((NameFlags(h.collider.gameObject.GetInstanceID(), h.collider.gameObject) & (NF_TREE | NF_AVATAR)) != 0) return false;
                point = h.point;
                return true;
            }
            return false;
        }

        static bool TerrainGround(Vector3 pos, out Vector3 point)
        {
            point = Vector3.zero;
            Terrain t = Terrain.activeTerrain;
            if (t == null) return false;
            // SampleHeight is relative to the terrain's origin, so the terrain's own y is added to
            // get a world height.
            point = new Vector3(pos.x, t.SampleHeight(pos) + t.transform.position.y, pos.z);
            return true;
        }

        bool IsBallCollider(Collider c)
        {
            return _activeBall != null && (c.gameObject == _activeBall || c.transform.IsChildOf(_activeBall.transform));
        }

        // ---- 중앙 전광판: 홀별 타수 기록(네이티브 점수 → 홀 칸) ----
        void UpdateScoreboard()
        {
            if (!fixScoreboard) return;
            EnsureScoreboardCells();
            FsmVariables g = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            if (g == null) return;
            if (_mainScoreVar == null) _mainScoreVar = g.FindFsmInt("mainScore");
            if (_oppoScoreVar == null) _oppoScoreVar = g.FindFsmInt("opponentScore");
            if (_holeNumVar == null) _holeNumVar = g.FindFsmInt("CurrentHoleNumber");
            if (_mainScoreVar == null || _holeNumVar == null) return;

            // 새 매치의 첫 표시: 지난 매치가 남긴 칸/합계를 비운다
            if (!_boardClearedThisMatch && _userCells != null)
            {
                ClearCells(_userCells);
                ClearCells(_botCells);
                if (_userTotalText != null) _userTotalText.text = "";
                if (_botTotalText != null) _botTotalText.text = "";
                _boardClearedThisMatch = true;
                TurnLog("[SB] new match -> board cleared");
            }

            // CurrentHoleNumber 는 0부터, 칸 배열은 1부터(index = hole)
            int idx = _holeNumVar.Value + 1;
            // Hole numbers outside the arrays are ignored, and the board stays unchanged.
            if (idx < 1 || idx >= _userHole.Length) return;
            if (idx != _lastHoleLogged)
            {
                _lastHoleLogged = idx;
                TurnLog("[SB] hole " + _curHoleIdx + " -> " + idx);
            }
            _curHoleIdx = idx;

            int ms = _mainScoreVar.Value;
            int os = _oppoScoreVar != null ? _oppoScoreVar.Value : 0;
            // 같은 홀에서 점수가 기록보다 내려가면 네이티브가 판을 리셋한 것 — 봇 샷이 나는 동안은 리셋을 막는다
            RecordHole(_userHole, idx, ms, "user");
            RecordHole(_botHole, idx, os, "bot");

            // The signature only limits the log to one line per change.
            string sig = idx + ":" + _userHole[idx] + "/" + _botHole[idx];
            if (sig != _lastSbVal)
            {
                _lastSbVal = sig;
                TurnLog("[SB] hole " + idx + " user=" + _userHole[idx] + " bot=" + _botHole[idx]);
            }
        }

        void RecordHole(int[] holes, int idx, int score, string who)
        {
            if (score == holes[idx]) return;
            // A rise is always recorded. A drop is taken as a reset, except while a bot shot is in
            // flight, when the higher recorded value is kept.
            if (score < holes[idx])
            {
                if (_botShotInFlight) return;
                TurnLog("[SB] " + who + " hole " + idx + " reset " + holes[idx] + " -> " + score);
            }
            holes[idx] = score;
        }

        static void ClearCells(Text[] cells)
        {
            if (cells == null) return;
            foreach (Text c in cells) if (c != null) c.text = "";
        }

        // 지금 홀까지의 칸에 기록된 홀 점수를 쓴다(플레이어 gimme 홀은 +1, 0타는 빈 칸). 뒤 홀 칸은 건드리지 않는다.
        void WriteScoreCells()
        {
            WriteRow(_userCells, _userHole, _userGimme);
            WriteRow(_botCells, _botHole, null);
            // 행 이름: 전역 닉네임
            FsmVariables g = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            if (g != null)
            {
                if (_nickVar == null) _nickVar = g.FindFsmString("nickName");
                if (_oppoVar == null) _oppoVar = g.FindFsmString("opponentName");
            }
            if (_userNameLabel != null && _nickVar != null && !string.IsNullOrEmpty(_nickVar.Value) && _userNameLabel.text != _nickVar.Value) _userNameLabel.text = _nickVar.Value;
            if (_botNameLabel != null && _oppoVar != null && !string.IsNullOrEmpty(_oppoVar.Value) && _botNameLabel.text != _oppoVar.Value) _botNameLabel.text = _oppoVar.Value;
        }

        void WriteRow(Text[] cells, int[] holes, bool[] gimme)
        {
            if (cells == null) return;
            for (int i = 0; i < cells.Length; i++)
            {
                int h = i + 1;
                // Cells past the current hole are left as they are; the match-start clear empties
                // them.
                if (h > _curHoleIdx || h >= holes.Length) break;
                if (cells[i] == null) continue;
                // A score of 0 or less leaves the cell empty. A player gimme hole shows one extra
                // stroke, e.g. 3 recorded shows 4.
                string s = holes[h] > 0 ? Num(holes[h] + (gimme != null && h < gimme.Length && gimme[h] ? 1 : 0)) : "";
                if (cells[i].text != s) cells[i].text = s;
            }
        }

        // HUD 이름판의 누적 타수(플레이어/상대)와 이름
        void RefreshHudScore()
        {
            if (_hudUserScoreText == null || _hudBotScoreText == null || _botNickText == null)
            {
                // While any text is missing, the scene-wide search runs at most once every 60
                // calls. A counter at zero searches at once.
                if (_hudScoreFindCd-- <= 0)
                {
                    _hudScoreFindCd = 60;
                    foreach (Transform t in FindObjectsOfType<Transform>(true))
                    {
                        if (t == null || (t.name != "Score" && t.name != "nickName")) continue;
                        // 가장 가까운 NicknamePanelC.C 조상: 이름에 Oppon 이 있으면 상대 패널
                        Transform anc = t.parent;
                        while (anc != null && !anc.name.Contains("NicknamePanelC.C")) anc = anc.parent;
                        if (anc == null) continue;
                        bool oppo = anc.name.Contains("Oppon");
                        Text x = t.GetComponent<Text>();
                        if (x == null) continue;
                        if (t.name == "Score")
                        {
                            if (oppo && _hudBotScoreText == null) _hudBotScoreText = x;
                            else if (!oppo && _hudUserScoreText == null) _hudUserScoreText = x;
                        }
                        else if (oppo && _botNickText == null) _botNickText = x;
                    }
                }
            }
            int us = SumHoles(_userHole, _userGimme);
            int bs = SumHoles(_botHole, null);
            if (_hudUserScoreText != null && us != _lastHudUs)
            {
                _lastHudUs = us;
                _hudUserScoreText.text = Num(us);
            }
            if (_hudBotScoreText != null && bs != _lastHudBs)
            {
                _lastHudBs = bs;
                _hudBotScoreText.text = Num(bs);
                TurnLog("[HUD] score user=" + us + " bot=" + bs);
            }
            if (_botNickText != null && _oppoVar != null && !string.IsNullOrEmpty(_oppoVar.Value) && _botNickText.text != _oppoVar.Value) _botNickText.text = _oppoVar.Value;
        }

        static int SumHoles(int[] holes, bool[] gimme)
        {
            int s = 0;
            // Starts at 1 because slot 0 is unused.
            for (int h = 1; h < holes.Length; h++)
                if (holes[h] > 0) s += holes[h] + (gimme != null && h < gimme.Length && gimme[h] ? 1 : 0);
            return s;
        }

        // 합계 칸 = 그 행 칸들의 합
        void ApplyScoreboardTotals()
        {
            if (_userTotalText != null && _userCells != null)
            {
                string s = Num(SumCells(_userCells));
                if (_userTotalText.text != s) _userTotalText.text = s;
            }
            if (_botTotalText != null && _botCells != null)
            {
                string s = Num(SumCells(_botCells));
                if (_botTotalText.text != s) _botTotalText.text = s;
            }
        }

        // ---- 'Ground Name Check' FSM(공이 놓인 지면 tag) 핸들 ----
        void EnsureGroundTagFsm()
        {
            if (_groundTagFsm != null) return;
            // Same throttle as the HUD search: one search per 60 calls until the FSM is found.
            if (_groundTagFindCd-- > 0) return;
            _groundTagFindCd = 60;
            foreach (PlayMakerFSM f in FindObjectsOfType<PlayMakerFSM>(true))
            {
                if (f != null && f.FsmName == "Ground Name Check") { _groundTagFsm = f; break; }
            }
        }

        string ReadGroundTag()
        {
            // "-" stands for no FSM or no tag.
            if (_groundTagFsm == null || _groundTagFsm.FsmVariables == null) return "-";
            FsmString tag = _groundTagFsm.FsmVariables.GetFsmString("tag");
            return tag != null && !string.IsNullOrEmpty(tag.Value) ? tag.Value : "-";
        }
    }
}
