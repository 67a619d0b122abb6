/*
 * Handles out-of-bounds relief and glare reduction for a golf controller. The relief code samples
 * along a shot line, classifies the ground by texture name, and finds where the ball crossed O.B
 * and where to drop it, searching outward in rings of downward raycasts for rough or fairway.
 * PlaceBallAt moves the ball and records hold state; for the human turn it also arms a timed lie
 * that KeepPlayerObLie reasserts, through ForcePlayerLie's PlayMaker variables, until the ball is
 * played or the counter runs out. KillLiveGlare flattens gloss, reflections, flares, bloom and
 * light intensity on a 0.5 s cycle, with a heavier material pass every 3 s, and logs diagnostics
 * once per terrain.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using Newtonsoft.Json;

namespace TalvaTo
{
    // 봇 플레이어 컨트롤러
    public partial class AiPlayerManager : MonoBehaviour
    {
        // 봇  OB 선 판정

        bool LineCrossesOB(Vector3 from, Vector3 to,
                           out Vector3 lastInBounds) {
            // lastInBounds starts at the origin, so a short line, or a crossing with no usable
            // sample before it, reports the shot origin as the last in-bounds point.
            lastInBounds = from;
            bool sawFairway = false;
            Vector3 lastRough = from;
            var t = Terrain.activeTerrain;
            var a = new Vector2(from.x, from.z);
            var b = new Vector2(to.x, to.z);
            float dist = Vector2.Distance(a, b);
            // Lines shorter than 2 units horizontally are treated as never crossing O.B.
            if (dist < 2f) return false;
            Vector2 dir = (b - a) / dist;
            // Samples every 3 units starting at the origin itself. The endpoint is only sampled
            // when the distance is a multiple of 3; for dist 10 the samples fall at s = 0, 3, 6
            // and 9.
            for (float s = 0f; s <= dist; s += 3f) {
                var p2 = a + dir * s;
                var p = new Vector3(p2.x, 0f, p2.y);
                // Without an active terrain, sample heights stay at y = 0 when the texture is
                // looked up.
                if (t != null)
                    p.y = t.SampleHeight(p) + t.transform.position.y;
                string gtx = DragTable.GetMainTexture(p);
                // At the first O.B sample the result depends on what came before it. If a fairway
                // was seen, lastInBounds stays at the last fairway sample. Otherwise it falls back
                // to the last rough-type sample, or to the origin.
                if (gtx == "O.B") {
                    if (!sawFairway) {
                        lastInBounds = lastRough;
                    }
                    return true;
                }
                if (gtx == "Fairway") {
                    // Each fairway sample overwrites lastInBounds, lifted 0.1 above the ground, so
                    // the last fairway before the boundary wins.
                    lastInBounds = p + Vector3.up * 0.1f;
                    sawFairway = true;
                    continue;
                }
                // Rough candidates are recorded only until a fairway appears. Bunker, hazard,
                // green and unmapped surfaces are skipped, so the fallback never lands on them.
                if (!sawFairway &&
                    gtx != "Bunker" && gtx != "Hazard" &&
                    gtx != "Green" && gtx != "no-ground" &&
                    gtx != "not GIS")
                    lastRough = p + Vector3.up * 0.1f;
            }
            // No O.B was found, but lastInBounds may still have moved to the last fairway sample
            // along the line.
            return false;
        }

        /// <summary>
        /// Walks from the shot origin toward the target until it hits O.B or leaves the origin's
        /// hole. It then picks a drop in priority order: rough or fairway seen after a green, the
        /// last fairway, the ground-snapped last playable sample if it is rough or fairway, the
        /// nearest rough in the same hole, and finally that last sample regardless of surface.
        /// </summary>
        Vector3 LastInHoleOnLine(Vector3 from, Vector3 to) {
            var t = Terrain.activeTerrain;
            // A negative hole number turns off the same-hole check both here and in
            // FindNearestRough.
            int ring = GraceHoleOB.HoleOf(from);              // 이번 샷이 속한 홀
            var a = new Vector2(from.x, from.z);
            var b = new Vector2(to.x, to.z);
            float dist = Vector2.Distance(a, b);
            // Lines under 1 unit return the origin unchanged, without logging.
            if (dist < 1f) return from;
            Vector2 dir = (b - a) / dist;
            bool seenFair = false, seenGreen = false, seenGreenRough = false;
            Vector3 lastFair = from, lastGreenRough = Vector3.zero, lastInside = from;
            for (float s = 0f; s <= dist; s += 3f) {
                var p2 = a + dir * s;
                var p = new Vector3(p2.x, 0f, p2.y);
                if (t != null)
                    p.y = t.SampleHeight(p) + t.transform.position.y;
                // Stopping here keeps every recorded point on the origin's side of the hole
                // boundary.
                if (ring >= 0 && GraceHoleOB.HoleOf(p) != ring) break;   // 링을 벗어나면 중단(직전 지점이 경계)
                string gtx = DragTable.GetMainTexture(p);
                if (gtx == "O.B") break;
                // Green samples only set the flag. They never become lastInside, so a drop is not
                // chosen on the green through this path.
                if (gtx == "Green") { seenGreen = true; continue; }
                if (gtx == "Bunker" || gtx == "Hazard" ||
                    gtx == "no-ground" || gtx == "not GIS") continue;
                // Any sample reaching this line (rough, fairway or any other texture not excluded
                // above) becomes the last inside point, lifted 0.1.
                var q = p + Vector3.up * 0.1f;
                lastInside = q;
                if (gtx == "Fairway") { seenFair = true; lastFair = q; }
                // Rough or fairway met after a green has been crossed counts as ground around the
                // green, and it outranks plain fairway. For example, a line crossing fairway, then
                // green, then rough before O.B drops on that rough.
                if (seenGreen && (gtx == "Rough" || gtx == "Fairway")) {
                    seenGreenRough = true; lastGreenRough = q;
                }
            }
            if (seenGreenRough) {
                TurnLog("[OB] cross-hole drop = rough by the green "
                        + lastGreenRough.ToString("F1"));
                return lastGreenRough;
            }
            if (seenFair) {
                TurnLog("[OB] cross-hole drop = last fairway "
                        + lastFair.ToString("F1"));
                return lastFair;
            }
            // 페어웨이가 없으면 마지막 지점을 ground-snap, 아니면 '가장 가까운 rough'
            if (t != null)
                lastInside.y = t.SampleHeight(lastInside) + t.transform.position.y + 0.1f;
            // The texture is re-read at the re-grounded point, so a last sample that was neither
            // rough nor fairway, or the bare origin, goes on to the radial search.
            string sg = DragTable.GetMainTexture(lastInside);
            if (sg == "Rough" || sg == "Fairway") {
                TurnLog("[OB] cross-hole drop = ground-snapped origin (" + sg + ") "
                        + lastInside.ToString("F1"));
                return lastInside;
            }
            // The search radius is OB_GREEN_ZONE, limited to points in the same hole. A
            // Vector3.zero result means nothing was found.
            var r = FindNearestRough(lastInside, OB_GREEN_ZONE, ring);
            if (r != Vector3.zero) {
                TurnLog("[OB] cross-hole drop = nearest rough " + r.ToString("F1"));
                return r;
            }
            TurnLog("[OB] cross-hole drop = ground-snapped origin (no rough within 60m, surface="
                    + sg + ") " + lastInside.ToString("F1"));
            return lastInside;
        }

        /// <summary>
        /// Searches outward in rings 4 units apart, from radius 4 up to maxR. Each ring has 16
        /// directions 22.5° apart, starting on +x and turning counterclockwise. The first rough or
        /// fairway hit is returned, so nearer rings always win; with maxR 60 there are at most 15
        /// rings and 240 rays.
        /// </summary>
        Vector3 FindNearestRough(Vector3 center, float maxR, int holeRing) {
            for (float rad = 4f; rad <= maxR; rad += 4f) {
                for (int i = 0; i < 16; i++) {
                    float ang = i * (Mathf.PI * 2f / 16f);
                    float x = center.x + Mathf.Cos(ang) * rad;
                    float z = center.z + Mathf.Sin(ang) * rad;
                    // Each ray starts 200 above the center's height and reaches 600 down. It
                    // reports the first collider of any kind, and the texture is then read at that
                    // hit point.
                    if (!Physics.Raycast(new Vector3(x, center.y + 200f, z),
                                         Vector3.down, out RaycastHit h, 600f))
                        continue;
                    if (holeRing >= 0
                        && GraceHoleOB.HoleOf(h.point) != holeRing) continue;
                    string gt = DragTable.GetMainTexture(h.point);
                    if (gt == "Rough" || gt == "Fairway")
                        return h.point + Vector3.up * 0.1f;
                }
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Moves the player's ball position variables. If a drop hold is active, it also retargets
        /// the hold, so KeepPlayerObLie does not drag the ball back to the old drop spot.
        /// </summary>
        public void RelocatePlayerBall(Vector3 pos) {
            ForcePlayerLie(pos);
            if (_playerObLieActive) {
                _playerObLie = pos;
                TurnLog("[PLIE] hold target moved to relief " + pos.ToString("F1"));
            }
        }

        
        /// <summary>
        /// Writes one position into the mainPos and ballCurrPos global FSM vectors, and into the
        /// StartShot FSM's BallPoint. The globals are looked up again on each call until they are
        /// found, then kept.
        /// </summary>
        void ForcePlayerLie(Vector3 pos) {   // 공 좌표 강제 지정
            var gv = PlayMakerGlobals.Instance != null
                     ? PlayMakerGlobals.Instance.Variables : null;
            if (gv != null) {
                if (_mainPosVar == null)
                    _mainPosVar = gv.FindFsmVector3("mainPos");
                if (_ballCurrPosVar == null)
                    _ballCurrPosVar = gv.FindFsmVector3("ballCurrPos");
            }
            if (_mainPosVar != null)    _mainPosVar.Value = pos;
            if (_ballCurrPosVar != null) _ballCurrPosVar.Value = pos;
            // The scene-wide StartShot search is throttled. After a miss the counter resets to 60
            // and counts down by one per call, so the search runs again on every 61st call until
            // BallPoint is cached.
            if (_startShotBallPoint == null && _startShotFindCd-- <= 0) {
                _startShotFindCd = 60;
                var all = FindObjectsOfType<PlayMakerFSM>(true);                 // StartShot/BallPoint 캐시
                for (int i = 0; i < all.Length; i++) {
                    var f = all[i];
                    if (f != null && f.FsmName == "StartShot" &&
                        f.FsmVariables != null &&
                        f.FsmVariables.GetFsmVector3("BallPoint") != null) {
                        _startShotBallPoint = f.FsmVariables.GetFsmVector3("BallPoint");
                        break;
                    }
                }
            }
            if (_startShotBallPoint != null)
                _startShotBallPoint.Value = pos;
        }

        // 플레이어 턴에만 개입: 공을 드랍한 위치로 되돌리고 아바타를 홀 방향 공 뒤에 둔다
        void KeepPlayerObLie() {
            // The TTL drops on every call, whoever's turn it is. With 3600 from PlaceBallAt, the
            // hold expires after 3600 calls even if never used.
            if (!_playerObLieActive) return;
            if (--_playerObLieTtl <= 0) {
                _playerObLieActive = false;
                TurnLog("[PLIE] cleared (timeout)");
                return;
            }
            // Acts only while current player 0 is up. It does nothing if that variable was never
            // found.
            if (_currentPlayerVar == null || _currentPlayerVar.Value != 0)
                return;
            var rb = _activeBall != null ? _activeBall.GetComponent<Rigidbody>() : null;
            float spd = rb != null ? rb.linearVelocity.magnitude : 0f;
            // With no ball, speed counts as 0 and the offset as 999, so only the ForcePlayerLie
            // write and the avatar placement can happen.
            float off = _activeBall != null
                        ? Vector3.Distance(_activeBall.transform.position, _playerObLie)
                        : 999f;
            // Any speed above 4 latches that the ball has been struck. The latch is cleared only
            // by PlaceBallAt.
            if (spd > 4f) _obBallFlew = true;
            // A struck ball more than 8 units from the drop means the shot was taken from the
            // relief spot, so the hold ends. A struck ball still within 8 units is left alone, so
            // its movement is not disturbed.
            if (_obBallFlew && off > 8f) {
                _playerObLieActive = false;
                TurnLog("[PLIE] cleared: played from drop (off=" + off.ToString("F0") + ")");
                return;
            }
            if (_obBallFlew) return;
            ForcePlayerLie(_playerObLie);
            // A ball that drifted more than 2 units while nearly still (under 1.5) is put back on
            // the drop and its velocities are zeroed.
            if (_activeBall != null && off > 2f && spd < 1.5f) {
                _activeBall.transform.position = _playerObLie;
                if (rb != null) { rb.linearVelocity = Vector3.zero;
                                  rb.angularVelocity = Vector3.zero; }
                TurnLog("[PLIE] re-assert ball (was " + off.ToString("F0") + " off)");
            }
            // Same throttled search as for StartShot: the first object named UMA_avatar, inactive
            // ones included, is cached.
            if (_umaAvatar == null && _umaFindCd-- <= 0) {
                _umaFindCd = 60;  // 캐시 ("UMA_avatar" 이름)
                var tf = FindObjectsOfType<Transform>(true);
                for (int i = 0; i < tf.Length; i++) {
                    var t = tf[i];
                    if (t != null && t.name == "UMA_avatar") { _umaAvatar = t; break; }
                }
            }
            if (_umaAvatar != null && _holepointVar != null
                && _holepointVar.Value != null) {
                // The avatar stands 0.4 units behind the drop, on the side away from the hole,
                // using only the horizontal direction and keeping the drop's height. This is
                // skipped when the hole is within 0.5 units horizontally (sqrMagnitude 0.25). The
                // position is set on every call; only moves over 3 units are logged.
                var toHole = _holepointVar.Value.transform.position - _playerObLie;
                toHole.y = 0f;
                if (toHole.sqrMagnitude > 0.25f) {
                    var pos = _playerObLie - toHole.normalized * 0.4f;
                    float d = Vector3.Distance(_umaAvatar.position, pos);
                    if (d > 3f) {
                        TurnLog("[PLIE] avatar was " + d.ToString("F0")
                            + " off -> moved to drop (cp="
                            + (_currentPlayerVar != null ? _currentPlayerVar.Value : -1) + ")");
                    }
                    _umaAvatar.position = pos;
                }
            }
        }

        /// <summary>
        /// Drops the ball on the nearest fairway within 90 units that is no closer to the hole than
        /// the crossing point. If none qualifies, the ball goes on the crossing point itself.
        /// </summary>
        void DropAtFirstFairway(Vector3 from) {
            EnsureActiveBall();       
            if (_activeBall == null) return;
            if (_holepointVar == null) {
                var gv = PlayMakerGlobals.Instance != null
                     ? PlayMakerGlobals.Instance.Variables : null;
                if (gv != null) _holepointVar = gv.FindFsmGameObject("holepoint");
            }
            // Without a hole object, hole equals from and refDist is 0, which turns off the
            // not-closer filter. The nearest fairway in any direction is then used.
            Vector3 hole = (_holepointVar != null && _holepointVar.Value != null)
                           ? _holepointVar.Value.transform.position : from;
            float refDist = Flat(from, hole);
            Vector3 spot = FindNearestFairway(from, 90f, hole, refDist);         // 홀에 더 가까워지지 않는 페어웨이
            if (spot == Vector3.zero) {
                ScoreTrace.Log("[OB-DROP] E-5: 조건 맞는 페어웨이 없음 -> 경계 지점에 드랍 "
                               + from.ToString("F0") + " (홀까지 " + refDist.ToString("F1") + "yd)");
                PlaceBallAt(from);
                return;
            }
            ScoreTrace.Log("[OB-DROP] E-5 페어웨이 구제 " + spot.ToString("F0")
                           + " (경계지점 홀까지 " + refDist.ToString("F1")
                           + " -> 드랍 " + Flat(spot, hole).ToString("F1") + "yd)");
            PlaceBallAt(spot);
        }

        /// <summary>
        /// Horizontal distance only; for example, (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) {       // 수평거리만
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// A refDist of -1 disables the not-closer-to-hole filter.
        /// </summary>
        Vector3 FindNearestFairway(Vector3 center, float maxR) {
            return FindNearestFairway(center, maxR, Vector3.zero, -1f);
        }

        /// <summary>refDist&gt;0이면 원지점 구제: 홀에 refDist보다 가까이 오지 않는
        /// 페어웨이 포인트만. 가까운 것부터 링으로 확장해 찾음.</summary>
        
        Vector3 FindNearestFairway(Vector3 center, float maxR, Vector3 hole, float refDist) {
            // Uses the same ring pattern as FindNearestRough, but with no same-hole check. With
            // maxR 90 it covers radii 4 to 88, at most 22 rings and 352 rays.
            for (float rad = 4f; rad <= maxR; rad += 4f) {
                for (int i = 0; i < 16; i++) {
                    float ang = i * (Mathf.PI * 2f / 16f);
                    float x = center.x + Mathf.Cos(ang) * rad;
                    float z = center.z + Mathf.Sin(ang) * rad;
                    if (!Physics.Raycast(new Vector3(x, center.y + 200f, z),
                                         Vector3.down, out RaycastHit h, 600f))
                        continue;
                    // For example, with refDist 50, a fairway point 48 units from the hole is
                    // rejected and the search continues.
                    if (refDist > 0f && Flat(h.point, hole) < refDist) continue;
                    if (DragTable.GetMainTexture(h.point) == "Fairway")
                        return h.point + Vector3.up * 0.1f;
                }
            }
            return Vector3.zero;
        }

        
        /// <summary>
        /// Teleports the active ball, zeroes its motion and records a hold target, a 300-count
        /// timeout and the current player. On a bot turn, a bot aim toward the hole is queued.
        /// </summary>
        void PlaceBallAt(Vector3 pos) {
            if (_activeBall == null) return;
            _activeBall.transform.position = pos;
            var rb = _activeBall.GetComponent<Rigidbody>();
            if (rb != null) { rb.linearVelocity = Vector3.zero;
                              rb.angularVelocity = Vector3.zero; }
            _obDroppedThisOb = true;
            _obHoldTarget = pos; _obHoldFrames = 300; // 안전 타임아웃
            _obHoldCp = _currentPlayerVar != null ? _currentPlayerVar.Value : -1;   // 지금 차례(=드랍한 사람)
            bool botTurn = _currentPlayerVar != null && _currentPlayerVar.Value >= 1;
            if (botTurn) {
                _botObAimPending = true;
                _botObAimHole = _holepointVar != null ? _holepointVar.Value : null;
            }
            // Only a bot turn with an online manager publishes the position as the bot's ball.
            // Every other case arms the player drop hold: player 0, an unknown current player, or
            // a bot turn without a manager.
            if (botTurn && _onlineMgr != null) {
                _onlineMgr.ballPosition = pos;
                _botBallPos = pos;
                _haveBotBallPos = true;
            } else {                                    // 내(플레이어) OB: 공을 드랍 위치에 유지
                _playerObLie = pos;
                _playerObLieActive = true;
                _playerObLieTtl = 3600;                 // 최대 60초
                _obBallFlew = false;
                ForcePlayerLie(pos);
            }
            // The 90-count face timer is started only on player 0's turn.
            if (_currentPlayerVar != null && _currentPlayerVar.Value == 0)
                _obFaceFrames = 90;
            TurnLog("[OB] relocated to LastPoint (my hole) " + pos.ToString("F1")
                    + " botTurn=" + botTurn);
        }

        
        /// <summary>
        /// Spaces are skipped only in s. A target containing a space therefore never matches, while
        /// "O . B" matches "O.B". A null s returns false, and an empty s matches only an empty
        /// target.
        /// </summary>
        static bool EqualsNoSpaces(string s, string target) {
            if (s == null) return false;
            int j = 0;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (c == ' ') continue;
                if (j >= target.Length || c != target[j]) return false;
                j++;
            }
            return j == target.Length;
        }


        /// <summary>
        /// Flag bits from the object name: 1 for names containing tmaker or O.B, 2 for Tree, 4 for
        /// Avatar. Results are cached per instance ID, so renames go unseen until KillLiveGlare
        /// clears the cache on a terrain change.
        /// </summary>
        byte NameFlags(int id, GameObject go) {
            if (_nameFlags.TryGetValue(id, out byte f)) return f;
            string n = go.name;
            f = 0;
            if (n.Contains("tmaker") || n.Contains("O.B")) f |= 1;
            if (n.Contains("Tree"))                        f |= 2;
            if (n.Contains("Avatar"))                      f |= 4;
            _nameFlags[id] = f;
            return f;
        }

        /// <summary>
        /// The uint cast turns negatives into very large values, so they skip the cache. For
        /// example, -1 becomes 4294967295, which is beyond any array length.
        /// </summary>
        static string Num(int v) {     // 정수 -> 문자열(캐시; 매번 new string 방지)
            return (uint)v < _numStr.Length
                   ? (_numStr[v] ?? (_numStr[v] = v.ToString()))
                   : v.ToString();
        }

        // 글래어 완화
        void KillLiveGlare() {
            if (!fixGlare) return;
            var curTerrain = Terrain.activeTerrain;
            // A terrain change forces an immediate full pass, including the heavy material pass,
            // and re-arms the one-time diagnostics.
            bool terrainSwap = curTerrain != _lastGlareTerrain;
            if (terrainSwap) { _lastGlareTerrain = curTerrain; _glareLogged = false; }
            // Uses unscaled time, so the 0.5 s throttle keeps running even when time scale is 0.
            float ut = Time.unscaledTime;         // 0.5s 주기
            if (ut < _glareNextLight && !terrainSwap) return;
            _glareNextLight = ut + 0.5f;
            foreach (var terrain in Terrain.activeTerrains) {    // ① 터레인 머티리얼/레이어
                if (terrain == null) continue;
                if (terrain.materialTemplate != null)
                    KillGlossMat(terrain.materialTemplate, true);
                var td = terrain.terrainData;
                if (td != null && td.terrainLayers != null)
                    foreach (var layer in td.terrainLayers)
                        if (layer != null) {
                            layer.smoothness = 0f;
                            layer.metallic = 0f;
                            layer.specular = Color.black;
                        }
            }
            int nProbes = 0;
            foreach (var pr in FindObjectsOfType<ReflectionProbe>(true))    // 리플렉션 프로브 끔
                if (pr != null && pr.enabled) { pr.enabled = false; nProbes++; }
            int nFlares = 0;
            foreach (var f in FindObjectsOfType<LensFlare>(true))             // 렌즈 플레어 끔
                if (f != null && f.enabled) { f.enabled = false; nFlares++; }
            foreach (var f in FindObjectsOfType<LensFlareComponentSRP>(true))
                if (f != null && f.enabled) { f.enabled = false; nFlares++; }
            // The light list is kept and reused below for the intensity limits.
            var gLights = FindObjectsOfType<Light>(true);
            foreach (var L in gLights)
                if (L != null && L.flare != null) { L.flare = null; nFlares++; }

            int nBloom = 0;   // 블룸: 씬 볼륨의 Bloom 오버라이드 끔
            // Bloom is switched off on the shared profile asset, so every volume using that
            // profile is affected. It is counted together with the flares in the log.
            foreach (var gv in FindObjectsOfType<Volume>(true)) {
                var prof = gv != null ? gv.sharedProfile : null;
                if (prof != null && prof.TryGet(out Bloom bl) &&
                    bl != null && bl.active) { bl.active = false; nBloom++; }
            }
            nFlares += nBloom;

            // These skybox settings are only ever lowered to their caps, never raised.
            var skyMat = RenderSettings.skybox;             // 스카이박스: 태양 원반 → 후광
            if (skyMat != null) {
                if (skyMat.HasProperty("_Exposure")
                    && skyMat.GetFloat("_Exposure") > 0.7f) skyMat.SetFloat("_Exposure", 0.7f);
                if (skyMat.HasProperty("_SunSize")
                    && skyMat.GetFloat("_SunSize") > 0.01f) skyMat.SetFloat("_SunSize", 0.01f);
                if (skyMat.HasProperty("_SunDisk"))
                    skyMat.SetFloat("_SunDisk", 0f);
                if (skyMat.HasProperty("_AtmosphereThickness")
                    && skyMat.GetFloat("_AtmosphereThickness") > 0.6f)
                    skyMat.SetFloat("_AtmosphereThickness", 0.6f);
            }

            int groundBit = 1 << LayerMask.NameToLayer("Ground");   // (2) 광원 밝기 제한
            foreach (var L in gLights) {
                if (L == null) continue;
                byte lf = NameFlags(L.GetInstanceID(), L.gameObject);
                if (L.type == LightType.Directional) {
                    if (L.enabled && L.intensity > 1f) L.intensity = 1f;
                    // Directional lights whose name carries the Tree flag stop lighting the Ground
                    // layer.
                    if ((lf & 2) != 0 && (L.cullingMask & groundBit) != 0) { // Ground 레이어를 컬링 마스크에서 제거
                        L.cullingMask &= ~groundBit;
                        TurnLog("[GLARE] removed Ground from '" + L.name
                            + "' culling mask (kills the camera-following ground glow)");
                    }
                } else if ((lf & 4) != 0) {
                    if (L.enabled) L.enabled = false;
                } else if (L.enabled && L.intensity > 1f) {
                    L.intensity = 1f;
                }
            }
            // Ambient intensity is raised to a floor of 0.95, so shadows stay readable after the
            // lights are capped.
            if (RenderSettings.ambientIntensity < 0.95f)
                RenderSettings.ambientIntensity = 0.95f;            // 그림자 밝기 유지

            int matFixed = 0;      // (3) 메시별 머티리얼: 3초마다
            if (terrainSwap || ut >= _glareNextHeavy) {
                _glareNextHeavy = ut + 3f;
                if (terrainSwap) _nameFlags.Clear();   // 코스 교체 시 이름 캐시도 재빌드
                foreach (var r in FindObjectsOfType<Renderer>(true)) {
                    if (r == null || r is ParticleSystemRenderer) continue;
                    // The reused _glareMats list is filled with each renderer's shared materials.
                    // The changes therefore apply to the material assets, not to per-renderer
                    // copies.
                    r.GetSharedMaterials(_glareMats);
                    if (_glareMats.Count == 0) continue;
                    // Renderers with flag bit 1 get fully matte settings. Everything else keeps a
                    // little gloss, 0.12, with a grey specular.
                    bool ground = (NameFlags(r.GetInstanceID(), r.gameObject) & 1) != 0;
                    for (int gi = 0; gi < _glareMats.Count; gi++) {
                        var m = _glareMats[gi];
                        if (m == null) continue;
                        KillGlossMat(m, ground);
                        matFixed++;
                    }
                }
            }
            // Diagnostics run once after each terrain change. matFixed is 0 in the log when that
            // pass skipped the heavy material step.
            if (!_glareLogged) {
                _glareLogged = true;
                var sun = RenderSettings.sun;
                float sunI = sun != null ? sun.intensity : -1f;
                string sunN = sun != null ? sun.name : "none";
                float bestI = -1f;   // 가장 밝은 방향광
                string bestN = "none";
                foreach (var L in FindObjectsOfType<Light>(true)) {
                    if (L != null && L.enabled && L.type == LightType.Directional && L.intensity > bestI) {
                        bestI = L.intensity; bestN = L.name;
                    }
                }
                TurnLog("[GLARE] pass terrains=" + (Terrain.activeTerrains != null ? Terrain.activeTerrains.Length : 0)
                        + " probesDisabled=" + nProbes + " flares=" + nFlares
                        + " rendererMats=" + matFixed
                        + " | sun='" + sunN + "' i=" + sunI.ToString("F2")
                        + " brightestDir='" + bestN + "' i=" + bestI.ToString("F2")
                        + " ambMode=" + RenderSettings.ambientMode + " ambI=" + RenderSettings.ambientIntensity.ToString("F2")
                        + " skybox='" + (RenderSettings.skybox != null && RenderSettings.skybox.shader != null ? RenderSettings.skybox.shader.name : "none") + "'");
                foreach (var L in FindObjectsOfType<Light>(true))   // 진단: 라이트 목록
                    if (L != null) TurnLog("[LIGHT] '" + L.name + "' type=" + L.type
                        + " i=" + L.intensity.ToString("F2")
                        + " on=" + L.enabled
                        + " pos=" + L.transform.position.ToString("F0"));
                foreach (var terrain in Terrain.activeTerrains) {    // 진단: 터레인 셰이더 + 레이어 스무스니스
                    if (terrain == null) continue;
                    string sh = terrain.materialTemplate != null && terrain.materialTemplate.shader != null
                                ? terrain.materialTemplate.shader.name : "none";
                    var td = terrain.terrainData;
                    float lsm = td != null && td.terrainLayers != null && td.terrainLayers.Length > 0
                                && td.terrainLayers[0] != null ? td.terrainLayers[0].smoothness : -1f;
                    TurnLog("[GLAREDIAG] terrain '" + terrain.name + "' matShader='" + sh
                            + "' layer0.smoothness=" + lsm.ToString("F2"));
                }
                {
                    int n = 0;
                    var shaders = new HashSet<string>();
                    foreach (var r in FindObjectsOfType<Renderer>(true)) {
                        if (r == null || r is ParticleSystemRenderer) continue;
                        var ms = r.sharedMaterials;
                        if (ms == null) continue;
                        foreach (var m in ms) {
                            if (m == null) continue;
                            if (m.shader != null) shaders.Add(m.shader.name);
                            float sm = m.HasProperty("_Smoothness") ? m.GetFloat("_Smoothness")
                                     : m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness") : 0f;
                            bool em = m.IsKeywordEnabled("_EMISSION");
                            // At most 25 glossy or emissive materials are logged, but the set of
                            // shader names still collects every material.
                            if ((sm > 0.05f || em) && n < 25) {    // 여전히 반짝이는 것/방출중
                                n++;
                                TurnLog("[GLAREDIAG] survivor '" + r.gameObject.name + "' shader='"
                                        + (m.shader != null ? m.shader.name : "?")
                                        + "' smooth=" + sm.ToString("F2") + " emis=" + em);
                            }
                        }
                    }
                    foreach (var sn in shaders) TurnLog("[GLAREDIAG] shader-in-use: " + sn);
                    TurnLog("[GLAREDIAG] glossy/emissive survivors=" + n);
                }
            }
        }

        // 머티리얼별 글래어 완화
        static void KillGlossMat(Material m, bool ground) {
            // Sets each gloss, metallic, specular and reflection property only when the shader has
            // it. The reflection and spec-map keywords are changed on every material regardless.
            if (m == null) return;
            float g = ground ? 0.0f : 0.12f;
            Color hi = ground ? Color.black : new Color(0.18f, 0.18f, 0.18f);
            if (m.HasProperty(P_Smoothness)) m.SetFloat(P_Smoothness, g);   // 표준
            if (m.HasProperty(P_Glossiness)) m.SetFloat(P_Glossiness, g);
            if (m.HasProperty(P_Metallic))   m.SetFloat(P_Metallic,   0f);
            if (m.HasProperty(P_SpecColor))  m.SetColor(P_SpecColor,  hi);
            if (m.HasProperty(P_SpecularColor))  m.SetColor(P_SpecularColor,  hi);
            if (m.HasProperty(P_GlossyReflections))
                            m.SetFloat(P_GlossyReflections, 0f);            // 글로시 리플렉션
            if (m.HasProperty(P_EnvironmentReflections))
                            m.SetFloat(P_EnvironmentReflections, 0f);       // 환경 반사
            m.DisableKeyword("_SPECGLOSSMAP");
            m.DisableKeyword("_METALLICSPECGLOSSMAP");
            m.DisableKeyword("_ENVIRONMENTREFLECTIONS_ON");
            m.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            // Covers four per-layer property slots, indices 0 to 3, of terrain-style shaders:
            // smoothness, metallic and alpha flags go to 0 and specular to black.
            for (int j = 0; j < 4; j++) {                                    // 터레인 레이어 0~3
                if (m.HasProperty(P_SmoothnessN[j])) m.SetFloat(P_SmoothnessN[j], 0f);
                if (m.HasProperty(P_MetallicN[j]))   m.SetFloat(P_MetallicN[j],   0f);
                if (m.HasProperty(P_DiffuseHasAlphaN[j]))
                    m.SetFloat(P_DiffuseHasAlphaN[j], 0f);
                if (m.HasProperty(P_SpecularN[j]))
                    m.SetColor(P_SpecularN[j], Color.black);
            }
        }
    }
}
