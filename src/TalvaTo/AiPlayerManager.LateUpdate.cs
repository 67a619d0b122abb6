using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.UI;       // Text
using HutongGames.PlayMaker;

namespace TalvaTo {
public partial class AiPlayerManager : MonoBehaviour {
    private static bool ScoreCycleBusy(string s) { switch (s) { case "add score": case "set score": case "Request Score": case "Get Score": case "Check tag": case "get score": case "panalty": case "Request Score 2": case "Get Score 2": case "Get Score 3": return true; default: return false; } }
    // ---- OB 벌타: 채점 사이클이 끝난 뒤 홀스코어 합계가 3타(스트로크 1 + 벌타 2)가 되도록 보정 ----
    private void ApplyPendingObPenalty() {
        if (_obPenaltyPending <= 0) return;
        // The countdown only runs while a penalty is pending. If no safe write window appears
        // before it hits zero, the penalty is dropped rather than applied late.
        if (--_obPenaltyTtl <= 0) {
            ScoreTrace.Log("[OB-PENALTY] 적용 못 하고 만료 -> 취소(안전). 이 줄이 보이면 채점 사이클이 아예 안 돌았다는 뜻");
            _obPenaltyPending = 0; return;
        }
        string sm = _scoreMgrFsm != null ? (_scoreMgrFsm.ActiveStateName ?? "") : "";
        // Writing while the ScoreManager is in one of its read-modify-write states would let the
        // native write overwrite ours, so wait until it sits in an idle state. An empty state name
        // also means wait.
        if (sm.Length == 0 || ScoreCycleBusy(sm)) return;                 // 네이티브의 read-modify-write와 겹치지 않을 때까지 대기
        FsmInt v = _obPenaltyCp == 0 ? _mainScoreVar : _oppoScoreVar;
        if (v == null) return;
        // Measures how much the native cycle already added since the OB was detected, so the
        // penalty is only ever the shortfall to three.
        int extra = v.Value - _obPenaltyMsAtDetect;
        // A zero or negative difference means the native stroke has not landed yet; applying now
        // would count the penalty against the wrong baseline.
        if (extra <= 0) return;                                           // 아직 네이티브 +1이 적용되기 전 — 다음 진입을 기다림
        // Tops the hole total up to exactly three, so a native +1 yields +2 and a native +3 or
        // more adds nothing. Example: score 4 at detection, now 5, extra 1, apply 2, total 7.
        int apply = Mathf.Clamp(OB_SHOT_TOTAL - extra, 0, OB_SHOT_TOTAL);
        if (apply > 0) v.Value += apply;
        ScoreTrace.Log("[OB-PENALTY] E-5 적용: 네이티브가 이미 +" + extra + " -> 우리가 +" + apply + " (합계 " + (extra + apply)
            + "타 = 스트로크1+벌타2) cp=" + _obPenaltyCp + " " + (_obPenaltyCp == 0 ? "mainScore=" : "opponentScore=") + v.Value
            + " sm=" + sm + " tag=" + ReadGroundTag() + " gameDeclaredOB=" + (Time.frameCount - _lastObDeclaredF < 600));
        // Clearing the flag after a single write keeps the penalty from being added again on the
        // next frame.
        _obPenaltyPending = 0;
    }
    // ---- 진단 감사(결과 변경 없음): 점수/상태/보드 값을 읽어 바뀔 때만 한 줄 기록 ----
    // 값이 그대로면 아무 줄도 안 남음. 문제 재현 후 로그를 캡처해서 판독하면 됨.
    private void ScoreAudit() {
        EnsureGroundTagFsm();

        // The counter keeps going below zero; the search runs whenever it is zero or less and a
        // handle is still missing, then waits 60 frames.
        int findCd = _auditFindCd; _auditFindCd = findCd - 1;   // lazy 핸들 재탐색(1s 주기)
        if (findCd <= 0) {
            if (_scoreMgrFsm == null || _shotInfoText == null || _fieldPlayFsm == null) {
                _auditFindCd = 60;
                foreach (PlayMakerFSM f in UnityEngine.Object.FindObjectsOfType<PlayMakerFSM>(true)) {
                    if (f == null) continue;
                    if (_scoreMgrFsm == null && f.FsmName == "ScoreManager") _scoreMgrFsm = f;
                    else if (_fieldPlayFsm == null && f.FsmName == "fieldPlay") _fieldPlayFsm = f;
                }
                if (_shotInfoText == null) {   // 플레이어 NicknamePanelC.C 아래의 shot info 텍스트(상대 패널 제외)
                    foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>(true)) {
                        if (t == null || t.name != "shot info") continue;
                        bool gv = false; Transform anc = t;
                        // Walks up to the first NicknamePanelC.C ancestor; a name containing Oppon
                        // marks the opponent's panel, which is skipped.
                        while (anc != null) { if (anc.name.Contains("NicknamePanelC.C")) { gv = !anc.name.Contains("Oppon"); break; } anc = anc.parent; }
                        if (!gv) continue;
                        _shotInfoText = t.GetComponent<UnityEngine.UI.Text>(); if (_shotInfoText != null) break;
                    }
                }
            }
        }
        FsmVariables sv = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
        if (sv == null) return;
        if (_mainScoreVar == null) _mainScoreVar = sv.FindFsmInt("mainScore");
        if (_oppoScoreVar == null) _oppoScoreVar = sv.FindFsmInt("opponentScore");
        if (_holeNumVar == null) _holeNumVar = sv.FindFsmInt("CurrentHoleNumber");
        if (_mainScoreVar == null) return;

        int ms = _mainScoreVar.Value;
        int os = _oppoScoreVar != null ? _oppoScoreVar.Value : -1;
        int hole = _holeNumVar != null ? _holeNumVar.Value : -1;
        string fp = _fieldPlayFsm != null ? (_fieldPlayFsm.ActiveStateName ?? "-") : "-";
        // Records the frame of the game's own OB call, so the penalty log can report whether it
        // fell within the last 600 frames.
        if (EqualsNoSpaces(fp, "O.B")) _lastObDeclaredF = Time.frameCount;   // 게임 자체의 OB 선언
        // The OB frame above is recorded even with tracing off; only the logging below is skipped.
        if (!ScoreTrace.Enabled) return;
        string sm = _scoreMgrFsm != null ? (_scoreMgrFsm.ActiveStateName ?? "-") : "-";
        string tag = ReadGroundTag();
        string shot = _shotInfoText != null ? _shotInfoText.text : "?";
        string tot = _userTotalText != null ? _userTotalText.text : "?";
        System.Text.StringBuilder cells = new System.Text.StringBuilder();
        if (_userCells != null) for (int i = 0; i < _userCells.Length && i < 9; i++) {
            if (i > 0) cells.Append(',');
            cells.Append(_userCells[i] != null ? (_userCells[i].text == "" ? "_" : _userCells[i].text) : "?");
        }
        bool sb = _sbRoot != null && _sbRoot.activeSelf;

        string line = ms + "|" + os + "|" + hole + "|" + fp + "|" + sm + "|" + tag + "|" + cells + "|" + tot + "|" + shot + "|" + sb;
        // The line acts as a signature, so the log gets a new entry only when some value changes.
        if (line == _lastAuditSig) return; _lastAuditSig = line;

        if (!_auditHeader) {
            _auditHeader = true;
            ScoreTrace.Log("[CFG] nativeScoreOwner=" + nativeScoreOwner + " fixScoreboard=" + fixScoreboard + " fixObDrop=" + fixObDrop + " isGIS=" + PremiumCourse.IsGIS
                + " groundTagFsm=" + (_groundTagFsm != null ? _groundTagFsm.gameObject.name : "NULL")
                + "  (ms=mainScore, os=opponentScore, hole=CurrentHoleNumber 0-based, fp=fieldPlay 상태, sm=ScoreManager 상태, tag=Ground Name Check.tag, cells=player 9칸, tot=player Total, shot=shot info 텍스트, d=홀까지 남은거리 yd)");
        }
        float dNow = -1f;
        if (_activeBall != null && _holepointVar != null && _holepointVar.Value != null) dNow = Vector3.Distance(_activeBall.transform.position, _holepointVar.Value.transform.position);
        ScoreTrace.Log("ms=" + ms + " os=" + os + " hole=" + hole + " d=" + (dNow >= 0f ? dNow.ToString("F1") : "-") + " | fp=" + fp + " | sm=" + sm + " | tag=" + tag
            + " | cells=[" + cells + "] tot=" + tot + " shot=" + shot + (sb ? " | SB=ON" : ""));
    }

    void LateUpdate() {
        KeepPlayerObLie();
        EnableShotUi();
        KeepMatchGreenMarkers();
        // Cells, HUD and totals are written before the gate, so the board holds current values in
        // the frame it first appears.
        if (fixScoreboard) { WriteScoreCells(); RefreshHudScore(); ApplyScoreboardTotals(); GateScoreboard(); }
        // Runs after the score writes and outside the fixScoreboard switch, because the penalty
        // changes the result.
        ApplyPendingObPenalty();   // 판독 모드에서도 항상 실행(벌타는 생산 로직, 결과에 반영됨)
        ScoreAudit();          // 진단
        // OB(네이티브 0, 좌표 있음 -> FieldResult가 "OB Drop And Play"로 갈라 표시) -> "O.B" 라벨로 교정. 시각만, 결과 미변경.
        // 네이티브가 이 프레임 끝에 라벨을 또 그려도 이김: 우리 갱신이 항상 마지막 쓰기가 되도록 여기서 몇 프레임 반복
        if (fixObDrop && _obShowFrames > 0) {
            _obShowFrames--;
            // The FieldResult lookup runs only while the relabel window is open and the handle is
            // missing.
            if (_fieldResultFsm == null) foreach (PlayMakerFSM f in UnityEngine.Object.FindObjectsOfType<PlayMakerFSM>(true)) {
                if (f == null) continue;
                if (f.gameObject.name == "FieldResult" && f.FsmName == "Show Result") { _fieldResultFsm = f; break; }
            }
            if (_fieldResultFsm != null && _fieldResultFsm.isActiveAndEnabled) {
                string asn = _fieldResultFsm.ActiveStateName ?? "";
                // Sent only when the label differs from O.B, ignoring spaces, so a correct label
                // is not sent the event again.
                if (asn.Length > 0 && asn.Replace(" ", "") != "O.B") { _fieldResultFsm.SendEvent("O.B"); ScoreTrace.Log("[OB-SHOW] 판정 라벨 '" + (asn == "" ? "-" : asn) + "' -> O.B 로 교정 (창 " + _obShowFrames + "f 남음)"); }
            } else if (_obShowFrames % 30 == 0) ScoreTrace.Log("[OB-SHOW] FieldResult 'Show Result' FSM 못 찾음");
        }
        if (fixCameraGround) KeepCameraAboveGround();   // 홀 카메라가 지면 아래로 내려가지 않게
    }
    private void LeftyTeeCam() {
        Camera mc = UnityEngine.Camera.main;
        if (mc == null) { _camNudging = false; return; }
        if (LeftyTeeShotActive()) {
            Vector3 right = mc.transform.right; right.y = 0f;            // 카메라가 바라보는 방향 기준 "옆"
            // A camera looking straight up or down has almost no horizontal right vector;
            // normalizing it would give an unstable direction.
            if (right.sqrMagnitude < 1e-4f) return;
            Vector3 push = right.normalized * leftyTeeCamShift;
            Vector3 cur = mc.transform.position;
            // If the camera moved more than 2 cm from where it was last set, the game's tracking
            // has moved it, so the shift is reapplied from the new spot instead of stacking.
            if (!_camNudging || (cur - _camLastSet).sqrMagnitude > 0.0004f) {   // 게임(카메라 추적)이 그동안 움직이면 기준점을 재설정
                mc.transform.position = cur + push;
                _camLastSet = mc.transform.position;
                _camApplied = push;
                _camNudging = true;
            }
        } else if (_camNudging) {       // 이동 조건이 깨지면 원위치로 복원(카메라가 아직 우리가 건드린 위치에 있을 때만)
            Vector3 cur = mc.transform.position;
            // Undo the shift only if the camera is still where it was put; otherwise the game has
            // repositioned it and subtracting would move it wrongly.
            if ((cur - _camLastSet).sqrMagnitude < 0.0004f) mc.transform.position = cur - _camApplied;
            _camNudging = false;
            _camApplied = Vector3.zero;
        }
    }
    private bool LeftyTeeShotActive() {
        if (!PremiumCourse.IsGIS) return false;                 // GIS 코스 전용
        if (_handVar == null || _handVar.Value) return false;   // 왼손(hand==false)일 때만
        if (_currentPlayerVar == null || _currentPlayerVar.Value != 0) return false;
        if (_activeBall == null || !_activeBall.activeInHierarchy) return false;
        // The tee list is rebuilt every 90 frames because markers are destroyed with each hole.
        if (_teeMarkers == null || --_teeScanCd <= 0) { _teeScanCd = 90; ScanTees(); }
        Vector3 bp = _activeBall.transform.position;
        if (_teeMarkers != null) foreach (Transform t in _teeMarkers)
            if (t != null && (t.position - bp).sqrMagnitude < 4f * 4f) return true;   // 공이 티마커 4m 안
        return false;
    }
    private void ScanTees() {
        _teeMarkers = new List<Transform>();
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>()) {        // 홀이 내려갈 때 Destroy되므로 lazy 핸들 무용
            if (t == null) continue;
            string n = t.name; if (n == "TEE1" || n == "TEE2" || n == "TEE3") _teeMarkers.Add(t);
        }
    }
    // GIS 코스: 카메라가 지형 높이 + 여유값 아래로 내려가면 끌어올림
    private void KeepCameraAboveGround() {
        if (!PremiumCourse.IsGIS) return;
        Camera mc = UnityEngine.Camera.main;
        if (mc == null) return;
        // Leaves the editor hole-review camera in place.
        if (mc.name == "Hole Camera" && mc.transform.parent != null && mc.transform.parent.name == "HoleInProcess") return;   // 에디터 홀리뷰 보호
        if (_camTerr == null || _camTerr.terrainData == null) _camTerr = Terrain.activeTerrain;
        if (_camTerr == null || _camTerr.terrainData == null) return;
        Vector3 cp = mc.transform.position, td = _camTerr.transform.position;
        Vector3 sz = _camTerr.terrainData.size;
        // Normalized terrain coordinates; anything outside 0 to 1 means the camera is off this
        // terrain and its height sample would not apply.
        float tx = (cp.x - td.x) / sz.x, tz = (cp.z - td.z) / sz.z;
        if (tx < 0f || tx > 1f || tz < 0f || tz > 1f) return;                 // 지형 밖 - 판단 보류
        // SampleHeight is relative to the terrain origin, so the terrain's own y is added back
        // before the margin.
        float min = td.y + _camTerr.SampleHeight(cp) + cameraGroundMargin;
        if (cp.y < min) mc.transform.position = new Vector3(cp.x, min, cp.z);
    }
    private void GateScoreboard() {
        if (_sbRoot == null) return;
        HookContinueButton();
        int hole = _holeNumVar != null ? _holeNumVar.Value : 0;
        // Any change of hole number resets the whole gate, so a pop count from the previous hole
        // cannot unlock this one early.
        if (hole != _sbGateHole) {                            // 홀 전환 -> 게이트 리셋
            _sbGateHole = hole; _sbActivations = 0; _sbWasActive = false; _sbShown = false;
            _sbFirstPopTime = 0f; _sbShownByTimeout = false; _continuePending = false;
        }
        bool act = _sbRoot.activeSelf;
        if (act) ShowOpponentRowInBotMatch();                 // 봇전: 네이티브가 안 만드는 상대 행 표시
        // 첫 팝업 뒤 SB_WAIT_TIMEOUT 동안 다음 팝업이 없으면(상대가 홀아웃하지 않음) 그냥 표시
        if (!act && !_sbShown && _sbActivations > 0 && _sbFirstPopTime > 0f && Time.unscaledTime - _sbFirstPopTime > SB_WAIT_TIMEOUT) {
            _sbRoot.SetActive(true); act = true; _sbShown = true; _sbShownByTimeout = true;
            TurnLog("[SBGATE] timeout " + SB_WAIT_TIMEOUT + "s -> show anyway (상대가 홀아웃하지 않음)");
        }
        if (act && !_sbWasActive) { _sbActivations++; if (_sbFirstPopTime <= 0f) _sbFirstPopTime = Time.unscaledTime;
            // 상대 차례가 있었으면 두 번째 팝업(둘 다 홀아웃)부터 표시, 첫 팝업은 숨김
            int need = _sawOpponentTurn ? 2 : 1;
            // The native code opened the board this frame; closing it here hides the early pop,
            // and act is cleared so it is not counted as shown.
            if (!_sbShown && _sbActivations < need) { _sbRoot.SetActive(false); act = false; TurnLog("[SBGATE] hide pop #" + _sbActivations + " (waiting for both)"); }
            else { _sbShown = true; TurnLog("[SBGATE] show pop #" + _sbActivations + (_sawOpponentTurn ? " (both finished)" : " (solo)")); }
        } else if (!act && _sbWasActive && _sbShown) {
            bool byTimeout = _sbShownByTimeout;
            _sbActivations = 0; _sbShown = false; _sbFirstPopTime = 0f; _sbShownByTimeout = false;
            // Clearing these lets WatchGimme score the next hole; without it the second hole's
            // hole-out would be ignored.
            _userHoled = false; _botHoled = false;   // 게이트 팝업이 닫힌(=다음 홀 진입) 시점에 gimme 재무장
            TurnLog("[SBGATE] dismissed -> reset gate (+ re-armed concede flags)");
            // Advance only on a pressed Continue, or when no button hook exists and the board did
            // not appear by timeout. A timeout-shown board without a hook never advances from
            // here.
            if (_continuePending || (!_continueHooked && !byTimeout)) AdvanceHoleOnContinue();   // Continue가 눌렸거나, 버튼 연결이 없고 타임아웃 표시가 아니면 다음 홀로 진행
            _continuePending = false;
        }
        if (act) {   // HUD: 보드 표시 중 플레이어 nameplate가 꺼져 있으면 다시 켬
            if (_playerNameplate == null) foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>(true)) { if (t != null && t.name == "NicknamePanelC.C") { _playerNameplate = t.gameObject; break; } }
            if (_playerNameplate != null && !_playerNameplate.activeSelf) { _playerNameplate.SetActive(true); TurnLog("[HUD] re-enabled player nameplate"); }
        }
        _sbWasActive = act;
    }

    // ---- gimme 추적: fieldPlay 상태가 Protexton2/Hole2로 바뀔 때 홀아웃/컨시드 판정 ----
    private void WatchGimme() {
        if (_fieldPlayFsm == null) foreach (PlayMakerFSM f in UnityEngine.Object.FindObjectsOfType<PlayMakerFSM>(true)) { if (f != null && f.FsmName == "fieldPlay") { _fieldPlayFsm = f; break; } }
        if (_fieldPlayFsm == null) return;
        string cur = _fieldPlayFsm.ActiveStateName;
        // Acts only on a state change, so a state that lasts many frames is judged once.
        if (cur == _lastFieldPlayState) return;
        _lastFieldPlayState = cur; TurnLog("[FP] state -> " + cur);
        if ((cur ?? "").Replace(" ", "") == "GotoClubInit") _lastClubInitF = Time.frameCount;   // '공을 집어 티에 놓음'(GotoClubInit)
        string st = cur != null ? cur.Replace(" ", "") : "";
        if (st == "Protexton2" || st == "Hole2") {
            int ncp = _currentPlayerVar != null ? _currentPlayerVar.Value : -1;
            float dBall = (_activeBall != null && _holepointVar != null && _holepointVar.Value != null)
                ? Vector3.Distance(_activeBall.transform.position, _holepointVar.Value.transform.position) : 999f;
            float dSlot = GetActiveDistance();
            float dist = Mathf.Min(dBall, dSlot >= 0f ? dSlot : 999f);
            // Takes the nearer of the ball distance and the slot distance; with neither available
            // both fall back to 999 and the result counts as a concede.
            bool holed = dist < 0.5f;                       // 공/슬롯이 홀 0.5 안: 홀아웃, 그 외는 컨시드
            if (ncp == 0 && _mainScoreVar != null && !_userHoled) {   // 플레이어(cp=0): 홀아웃이면 +0, 컨시드면 +1
                int apply = holed ? 0 : 1;
                // 컨시드인데 마지막 스트로크 뒤 GotoClubInit이 없으면 기록만 남김
                if (!holed && _lastStrokeF > _lastClubInitF) TurnLog("[GIMME] note: no club-init seen after the last stroke (stroke f" + _lastStrokeF + " > clubInit f" + _lastClubInitF + ") — score unchanged per user rule");
                // With the native owner on, the native handler is expected to score, so this only
                // logs and never writes mainScore.
                if (nativeScoreOwner) ScoreTrace.Log("[GIMME-OBSERVE] user " + st + (holed ? " holed" : " concede") + " d=" + dist.ToString("F1") + " ms=" + (_mainScoreVar != null ? _mainScoreVar.Value : -1) + " (C# +" + apply + " 안 함 / 네이티브 ok 핸들러 기대)");
                else if (apply > 0) { _mainScoreVar.Value += apply; TurnLog("[GIMME] +" + apply + " user (" + st + (holed ? " holed" : " concede") + " d=" + dist.ToString("F1") + ") -> mainScore=" + _mainScoreVar.Value); }
                else TurnLog("[GIMME] user HOLED via " + st + " (d=" + dist.ToString("F1") + ") -> no +1");
                _userHoled = true;
            }
            else if (ncp >= 1 && _oppoScoreVar != null && !_botHoled && st == "Protexton2" && !nativeScoreOwner) {   // 봇은 Protexton2(컨시드)에서만 +1
                _oppoScoreVar.Value += 1; _botHoled = true; TurnLog("[GIMME] +1 bot (concede d=" + dist.ToString("F1") + ") -> opponentScore=" + _oppoScoreVar.Value);
            }
            else if (ncp >= 1 && !_botHoled && st == "Protexton2" && nativeScoreOwner) { _botHoled = true; ScoreTrace.Log("[GIMME-OBSERVE] bot concede d=" + dist.ToString("F1") + " os=" + (_oppoScoreVar != null ? _oppoScoreVar.Value : -1) + " (C# +1 안 함)"); }
        }
    }

    // ---- 봇 차례의 컨시드 프롬프트(WaitingConcede) -> fieldPlay에 'ok'를 보내 홀아웃 처리 ----
    private void WatchBotConcede() {
        if (!fixScoreboard) return;                                // fixScoreboard off에선 컨시드 자동 탭도 하지 않음(사용자가 직접 처리)
        // Searching every Transform is costly, so while the prompt is missing the search runs only
        // once every 60 frames.
        if (_concedePrompt == null) { if (_botConcedeFindCd-- > 0) return; _botConcedeFindCd = 60;
            foreach (UnityEngine.Transform t in UnityEngine.Object.FindObjectsOfType<UnityEngine.Transform>(true)) {
                if (t != null && t.name == "WaitingConcede") { _concedePrompt = t.gameObject; break; } }
            if (_concedePrompt == null) return; }                   // 60프레임마다 재탐색
        if (!_concedePrompt.activeInHierarchy) { _botConcedeCd = 0; return; }   // 프롬프트가 닫히면 쿨다운 해제
        int cp = _currentPlayerVar != null ? _currentPlayerVar.Value : -1;
        if (cp == 0) {   // 플레이어 차례의 컨시드 프롬프트: 해당 홀을 gimme로 표시
            int hn = _holeNumVar != null ? _holeNumVar.Value : -1;
            // The gimme array is indexed by the one-based hole, so hn + 1 must stay below its
            // length; each hole is marked once.
            if (hn >= 0 && hn + 1 < _userGimme.Length && !_userGimme[hn + 1]) { _userGimme[hn + 1] = true; TurnLog("[GIMME-USER] hole " + (hn + 1) + " marked gimme (+1 to player cell)"); }
            return; }
        if (_botConcedeCd > 0) { _botConcedeCd--; return; }
        if (_fieldPlayFsm == null) foreach (PlayMakerFSM f in UnityEngine.Object.FindObjectsOfType<PlayMakerFSM>(true)) { if (f != null && f.FsmName == "fieldPlay") { _fieldPlayFsm = f; break; } }
        if (_fieldPlayFsm == null) return;
        // Sending ok is what accepts the concede; the cooldown below keeps it from firing every
        // frame while the same prompt is still up, and is cleared once that prompt is gone.
        _fieldPlayFsm.SendEvent("ok");                             // 컨시드 수락 = 봇 샷 스킵하고 홀아웃
        _botConcedeCd = 150;                                       // ~2.5s: 같은 프롬프트에 중복 전송 방지
        TurnLog("[GIMME-AUTO] bot gimme prompt up (cp=" + cp + ") -> sent 'ok' to fieldPlay (hole out)");
    }

    /// <summary>
    /// 스코어보드("ScoreBoard (9)")의 player/Opponent 행 셀·합계·이름 텍스트와 HUD 이름 텍스트를 찾아 캐시하고,
    /// 찾은 핸들과 상대 행 구성을 로그로 남긴다.
    /// </summary>
    private void EnsureScoreboardCells() {
        // Returns early once player cells and total are cached; the opponent row and names are
        // only read in the same pass.
        if (_userCells != null && _userTotalText != null) return;
        // Retries every 30 frames while the board is missing.
        if (_sbCooldown-- > 0) return;
        _sbCooldown = 30;   // 0.5s 주기 재탐색
        Transform sb = null;
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>(true)) { if (t == null) continue;
            if (sb == null && t.name == "ScoreBoard (9)") sb = t;
            if (_hudNickText == null && t.name == "nickName") { Text x = t.GetComponent<Text>(); if (x != null) _hudNickText = x; }
            if (_hudOppoText == null && t.name == "opponentName") { Text x = t.GetComponent<Text>(); if (x != null) _hudOppoText = x; } }
        if (sb == null) return;
        _sbRoot = sb.gameObject;   // 보드 루트 캐시(GateScoreboard용)
        _userCells   = RowCells(sb, "player");
        _userTotalText = RowTotal(sb, "player");
        _botCells  = RowCells(sb, "Opponent");
        _botTotalText = RowTotal(sb, "Opponent");
        // 이름 텍스트(행당 쓰기): "player/Player"·"Opponent/Player" 아래 Text 재귀 탐색
        Transform me = sb.Find("player/Player");
        if (me != null) _userNameLabel = me.GetComponentInChildren<UnityEngine.UI.Text>(true);
        Transform them = sb.Find("Opponent/Player");
        if (them != null) _botNameLabel = them.GetComponentInChildren<UnityEngine.UI.Text>(true);
        TurnLog("[SBINIT] uCells=" + (_userCells != null ? _userCells.Length : -1) + " uTot=" + (_userTotalText != null) + " bCells=" + (_botCells != null ? _botCells.Length : -1) + " bTot=" + (_botTotalText != null));
        Transform opp = sb.Find("Opponent");   // 상대 행 자식 목록 로그
        if (opp != null) { var sV = new System.Text.StringBuilder("[SBOPP] "); foreach (Transform i in opp.GetComponentsInChildren<Transform>(true)) sV.Append(i.name).Append('|'); TurnLog(sV.ToString()); }
    }
}
}
