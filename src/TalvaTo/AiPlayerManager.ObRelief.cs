/*
 * Runs out-of-bounds relief for a golf match between the user and a bot, reading and writing
 * PlayMaker global variables and FSMs. HandleOB follows the active ball from shot start to rest.
 * When _gdStable reaches 6, it judges that rest once, adds or schedules a penalty, and relocates
 * the ball using the fairway and rough ring searches or a drop along the line to the hole. After a
 * drop, a hold window puts the ball back if the game moves it. Other methods copy the bot's lie to
 * OnlineManager, turn avatars toward the hole and patch the DrawBoard cup, caching scene lookups
 * behind call countdowns.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace TalvaTo
{
	public partial class AiPlayerManager : MonoBehaviour
	{
		/// <summary>
		/// Writes the bot's recorded lie into the oppoPos global and into
		/// OnlineManager.ballPosition, but only while the fix is on and a lie has been captured.
		/// </summary>
		private void KeepBotBallPosition()
		{
			if (!fixBotBallPosition || !_haveBotBallPos)
			{
				return;
			}
			// A lie within 10 units of the world origin (squared length under 100) is ignored, so
			// an unset or zero vector never overwrites the game's ball position.
			if (_botBallPos.sqrMagnitude < 100f)
			{
				return;
			}
			if (_oppoPosVar == null)
			{
				FsmVariables fsmVariables = (PlayMakerGlobals.Instance != null) ? PlayMakerGlobals.Instance.Variables : null;
				if (fsmVariables != null)
				{
					_oppoPosVar = fsmVariables.FindFsmVector3("oppoPos");
				}
			}
			if (_oppoPosVar != null)
			{
				_oppoPosVar.Value = _botBallPos;
			}
			if (_onlineMgr == null)
			{
				// While OnlineManager is missing, this countdown blocks the scene search. After a
				// reset to 30, calls see 30 down to 1 and return, so the search runs once every 31
				// calls.
				if (_onlineMgrCd-- > 0)
				{
					return;
				}
				_onlineMgrCd = 30;
				_onlineMgr = Object.FindObjectOfType<OnlineManager>(true);
				if (_onlineMgr == null)
				{
					return;
				}
			}
			// Writing and logging only on a change keeps the log from repeating the same line on
			// every call.
			if (_onlineMgr.ballPosition != _botBallPos)
			{
				_onlineMgr.ballPosition = _botBallPos;
				TurnLog("[BOTPOS] OnlineManager.ballPosition <- bot lie " + _botBallPos.ToString("F1"));
			}
		}

		/// <summary>
		/// Drives OB handling: it tracks the O.B FSM, follows the flight, judges each rest once,
		/// penalises and relocates the ball, keeps the relocated ball in place, and catches falls
		/// through the ground.
		/// </summary>
		private void HandleOB()
		{
			if (!fixObDrop)
			{
				return;
			}
			if (_obFsm != null)
			{
				string activeStateName = _obFsm.ActiveStateName;
				// Acts only on a state change, so entering "Goto Field Play" triggers a single
				// drop rather than one per call.
				if (activeStateName != _lastObState)
				{
					_lastObState = activeStateName;
					TurnLog("[OBFSM] state -> " + activeStateName);
					if (activeStateName == "Goto Field Play")
					{
						DropBallTowardHole();
					}
				}
			}
			else
			{
				// The search runs once every 31 calls. An O.B FSM on an object whose name contains
				// "ModeCheck" wins at once; otherwise the first O.B FSM found is used.
				if (_obFindCd-- <= 0)
				{
					_obFindCd = 30;
					PlayMakerFSM firstObFsm = null;
					foreach (PlayMakerFSM fsm in Object.FindObjectsOfType<PlayMakerFSM>(true))
					{
						if (!(fsm == null) && !(fsm.FsmName != "O.B"))
						{
							if (fsm.gameObject.name.Contains("ModeCheck"))
							{
								_obFsm = fsm;
								break;
							}
							if (firstObFsm == null)
							{
								firstObFsm = fsm;
							}
						}
					}
					if (_obFsm == null)
					{
						_obFsm = firstObFsm;
					}
					if (_obFsm != null)
					{
						TurnLog("[OBFSM] found O.B on '" + _obFsm.gameObject.name + "'");
					}
				}
			}
			EnsureActiveBall();
			if (_activeBall == null)
			{
				return;
			}
			Vector3 position = _activeBall.transform.position;
			// A new hole number clears all shot, safe-spot, hold and loop-cap state. The value -2
			// for the last player cannot match any player value, including the -1 used when the
			// player variable is missing.
			if (_holeNumVar != null && _holeNumVar.Value != _obPrevHole)
			{
				_obPrevHole = _holeNumVar.Value;
				_haveShotStart = false;
				_haveSafePos = false;
				_obHoldFrames = 0;
				_obCheckedThisRest = false;
				_obRelocCount = 0;
				_obRelocLastCp = -2;
				_shotFlew = false;
			}
			Rigidbody body = _activeBall.GetComponent<Rigidbody>();
			float speed = ((body != null) ? body.linearVelocity.magnitude : 0f);
			// A jump longer than 25 while slower than 10 is taken as a teleport by
			// the game, not as a shot. Shot tracking restarts there and this rest is marked as
			// checked, so the jump is not judged as a flight.
			if (_prevBallValid && Vector3.Distance(position, _prevBallPos) > 25f && speed < 10f)
			{
				TurnLog("[OBTEX] teleport reset jump=" + Vector3.Distance(position, _prevBallPos).ToString("F0") + " vel=" + speed.ToString("F1") + " stale shotStart=" + _shotStartLie.ToString("F1") + " -> shot tracking at " + position.ToString("F1"));
				_shotStartLie = position;
				_maxReach = 0f;
				_maxReachPos = position;
				_shotFlew = false;
				_obCheckedThisRest = true;
				_haveShotStart = true;
			}
			// The previous position must be stored after the teleport test, because that test
			// compares against the position from the last call.
			_prevBallPos = position;
			_prevBallValid = true;
			// Below 6 the ball counts as moving. The first moving call after a judged rest
			// restarts reach tracking, so each flight is measured from zero.
			if (_gdStable < 6)
			{
				if (_obCheckedThisRest)
				{
					_obCheckedThisRest = false;
					_maxReach = 0f;
					_maxReachPos = position;
					_shotFlew = false;
				}
				// Reach is the horizontal distance from the shot start. The farthest point reached
				// is kept as the landing estimate, because the resting spot may have rolled back.
				float reach = Vector2.Distance(new Vector2(position.x, position.z), new Vector2(_shotStartLie.x, _shotStartLie.z));
				if (reach > _maxReach)
				{
					_maxReach = reach;
					_maxReachPos = position;
				}
				Rigidbody movingBody = _activeBall.GetComponent<Rigidbody>();
				if (movingBody != null && movingBody.linearVelocity.magnitude > 5f)
				{
					// A speed over 5 marks a real flight. A slow nudge never sets this flag, so it
					// can never be judged OB.
					_shotFlew = true;
				}
			}
			else if (!_obCheckedThisRest)
			{
				// Setting the flag first makes the rest judgement run once, until the ball moves
				// again.
				_obCheckedThisRest = true;
				Vector3 shotFrom = (_haveShotStart ? _shotStartLie : position);
				// If the reach is 1 or less, for example 0.8, the current position is used as the
				// landing point instead of the farthest point.
				Vector3 landed = ((_maxReach > 1f) ? _maxReachPos : position);
				if (_currentPlayerVar != null && _currentPlayerVar.Value == 0 && _maxReach >= 1.5f)
				{
					_lastStrokeF = Time.frameCount;
				}
				Vector3 lastInBounds = position;
				// OB needs a flight and a reach over 12. If the boundary line check fails, a
				// landing in another hole's area also counts, and its last in-bounds point comes
				// from the line back to this hole.
				bool isOb = _shotFlew && _maxReach > 12f && LineCrossesOB(shotFrom, landed, out lastInBounds);
				bool crossHole = false;
				if (!isOb && _shotFlew && _maxReach > 12f && GraceHoleOB.IsCrossHole(shotFrom, landed))
				{
					crossHole = true;
					isOb = true;
					lastInBounds = LastInHoleOnLine(shotFrom, landed);
				}
				TurnLog("[OBTEX] settle from=" + shotFrom.ToString("F1") + " landed=" + landed.ToString("F1") + " reach=" + _maxReach.ToString("F0") + " flew=" + _shotFlew + " lineOB=" + isOb + " crossHole=" + crossHole + " lastInB=" + lastInBounds.ToString("F1"));
				if (isOb)
				{
					int cp = ((_currentPlayerVar != null) ? _currentPlayerVar.Value : (-1));
					string fieldPlayState = ((_fieldPlayFsm != null) ? _fieldPlayFsm.ActiveStateName : null) ?? "";
					bool gameDeclaredOb = fieldPlayState.Replace(" ", "") == "O.B" || (_lastFieldPlayState ?? "").Replace(" ", "") == "O.B";
					// When this component owns scoring, the penalty is only scheduled. It records
					// the player, a 1800 time-to-live, and that player's score at detection
					// (mainScore for player 0, opponentScore otherwise).
					if (nativeScoreOwner)
					{
						int ms = ((_mainScoreVar != null) ? _mainScoreVar.Value : (-1));
						_obPenaltyPending = 1;
						_obPenaltyCp = cp;
						_obPenaltyTtl = 1800;
						_obPenaltyMsAtDetect = ((cp == 0) ? ms : ((_oppoScoreVar != null) ? _oppoScoreVar.Value : (-1)));
						ScoreTrace.Log("[OB-DETECT] E-5 적용 예정(스트로크1+벌타2=3타) cp=" + cp + " lineOB=" + (!crossHole) + " crossHole=" + crossHole + " isGIS=" + PremiumCourse.IsGIS + " fieldPlay=" + ((fieldPlayState == "") ? "-" : fieldPlayState) + " tag=" + ReadGroundTag() + " ms=" + ms + " reach=" + _maxReach.ToString("F0") + " from=" + shotFrom.ToString("F0") + " lastInB=" + lastInBounds.ToString("F0") + " -> 벌타 +1 예약(채점 사이클 종료 후 적용)");
					}
					else if (gameDeclaredOb)
					{
						// The fieldPlay FSM's current or last state reads "O.B" once spaces are
						// removed. The game then adds its own penalty, so adding one here would
						// count it twice.
						TurnLog("[OB] game declared O.B (fieldPlay) -> native +swing+penalty at club init, skip my +1");
					}
					else if (cp == 0 && _mainScoreVar != null)
					{
						// With the player variable missing, cp is -1 and neither branch adds a
						// stroke.
						_mainScoreVar.Value++;
						TurnLog("[OB] +1 penalty -> user mainScore=" + _mainScoreVar.Value);
					}
					else if (cp >= 1 && _oppoScoreVar != null)
					{
						_oppoScoreVar.Value++;
						TurnLog("[OB] +1 penalty -> bot opponentScore=" + _oppoScoreVar.Value);
					}
					_obShowFrames = 120;
					// Consecutive relocations for the same player to targets less than 8 apart are
					// counted. The fourth such one (count 4 > 3) is skipped so the game's own
					// handling can break the loop.
					bool sameRelocation = cp == _obRelocLastCp && Vector3.Distance(lastInBounds, _obRelocLastTarget) < 8f;
					_obRelocCount = (sameRelocation ? (_obRelocCount + 1) : 1);
					_obRelocLastCp = cp;
					_obRelocLastTarget = lastInBounds;
					if (_obRelocCount > 3)
					{
						TurnLog("[OB] relocate loop cap (" + _obRelocCount + ") -> skip relocate, let game handle");
						_shotStartLie = position;
						_obHoldFrames = 0;
					}
					else
					{
						_lastSafePos = lastInBounds;
						_haveSafePos = true;
						// Drop order: own-hole fairway within 150 of the boundary point, then
						// rough or fairway within OB_GREEN_ZONE, then the last in-bounds point for
						// a cross-hole shot, then DropAtFirstFairway. Both searches return
						// Vector3.zero for "not found".
						Vector3 obB = ObBoundaryPoint(shotFrom, landed, crossHole);
						int holeOf = GraceHoleOB.HoleOf(shotFrom);
						Vector3 ownFairway = NearestOwnFairwayFromOb(obB, 150f, holeOf, shotFrom);
						// The rough search runs only when the fairway search found nothing.
						Vector3 roughOrFairway = ((ownFairway != Vector3.zero) ? Vector3.zero : NearestRoughOrFairwayFromOb(obB, OB_GREEN_ZONE, holeOf));
						string dropKind;
						if (ownFairway != Vector3.zero)
						{
							PlaceBallAt(ownFairway);
							dropKind = "OB지점 최근접 자기 홀 페어웨이";
						}
						else if (roughOrFairway != Vector3.zero)
						{
							PlaceBallAt(roughOrFairway);
							dropKind = "OB지점 최근접 러프/페어웨이";
						}
						else if (crossHole)
						{
							PlaceBallAt(lastInBounds);
							dropKind = "PlaceBallAt";
						}
						else
						{
							DropAtFirstFairway(lastInBounds);
							dropKind = "DropAtFirstFairway";
						}
						if (_holepointVar != null && _holepointVar.Value != null && _activeBall != null)
						{
							Vector3 holePos = _holepointVar.Value.transform.position;
							ScoreTrace.Log("[OB-DROP] " + dropKind + " (OB지점 " + obB.ToString("F0") + ") ball " + position.ToString("F0") + " -> " + _activeBall.transform.position.ToString("F0") + " | 홀까지 " + Vector3.Distance(position, holePos).ToString("F1") + " -> " + Vector3.Distance(_activeBall.transform.position, holePos).ToString("F1") + " yd | 샷 시작점에서 " + Vector3.Distance(_activeBall.transform.position, shotFrom).ToString("F0"));
						}
						// The next shot is measured from wherever the ball now rests, not from the
						// OB landing.
						_shotStartLie = (_activeBall != null) ? _activeBall.transform.position : lastInBounds;
					}
				}
				else
				{
					// A rest that is not OB becomes the fallback safe spot, lifted 0.1, and clears
					// the dropped flag so the fall check can fire again.
					_lastSafePos = position + Vector3.up * 0.1f;
					_haveSafePos = true;
					_obDroppedThisOb = false;
					_shotStartLie = position;
				}
				_haveShotStart = true;
			}
			// The hold window lasts while _obHoldFrames counts down for the same player. A player
			// change or a speed over 5 ends it. A ball that is slow (under 1) and more than 2 from
			// the target is put back.
			if (_obHoldFrames > 0)
			{
				if (_currentPlayerVar != null && _currentPlayerVar.Value != _obHoldCp)
				{
					_obHoldFrames = 0;
				}
				else
				{
					_obHoldFrames--;
					Rigidbody heldBody = _activeBall.GetComponent<Rigidbody>();
					float heldSpeed = ((heldBody != null) ? heldBody.linearVelocity.magnitude : 0f);
					float offTarget = Vector3.Distance(position, _obHoldTarget);
					if (heldSpeed > 5f)
					{
						_obHoldFrames = 0;
					}
					else if (heldSpeed < 1f && offTarget > 2f)
					{
						_activeBall.transform.position = _obHoldTarget;
						if (heldBody != null)
						{
							heldBody.linearVelocity = Vector3.zero;
							heldBody.angularVelocity = Vector3.zero;
						}
						// On a bot turn the bot lie is also updated, so KeepBotBallPosition keeps
						// writing the held spot instead of an older one.
						if (_currentPlayerVar != null && _currentPlayerVar.Value >= 1 && _onlineMgr != null)
						{
							_onlineMgr.ballPosition = _obHoldTarget;
							_botBallPos = _obHoldTarget;
							_haveBotBallPos = true;
						}
						TurnLog("[OB] re-asserted relocate (game moved ball back dist=" + offTarget.ToString("F0") + ") -> " + _obHoldTarget.ToString("F1"));
					}
				}
			}
			// A ball more than 30 below the sampled terrain height has fallen through the ground.
			// It is dropped once from the last safe spot, and the flag stops repeats until a
			// normal rest clears it.
			if (_haveSafePos && !_obDroppedThisOb && Terrain.activeTerrain != null)
			{
				float groundY = Terrain.activeTerrain.SampleHeight(position) + Terrain.activeTerrain.transform.position.y;
				if (position.y < groundY - 30f)
				{
					TurnLog("[OB] floorless fall y=" + position.y.ToString("F0") + " groundY=" + groundY.ToString("F0") + " -> drop from safe " + _lastSafePos.ToString("F1"));
					_obDroppedThisOb = true;
					DropBallTowardHoleFrom(_lastSafePos);
				}
			}
		}

		/// <summary>
		/// With no ball the origin is passed, but DropBallTowardHoleFrom then stops at its own ball
		/// check.
		/// </summary>
		private void DropBallTowardHole()
		{
			EnsureActiveBall();
			DropBallTowardHoleFrom((_activeBall != null) ? _activeBall.transform.position : Vector3.zero);
		}

		/// <summary>
		/// Places the ball on the first in-bounds ground along a corridor toward the hole, then
		/// starts the hold window.
		/// </summary>
		private void DropBallTowardHoleFrom(Vector3 ob)
		{
			EnsureActiveBall();
			if (_activeBall == null)
			{
				TurnLog("[OB] drop SKIP: no GolfBall found");
				return;
			}
			if (_holepointVar == null)
			{
				FsmVariables fsmVariables = (PlayMakerGlobals.Instance != null) ? PlayMakerGlobals.Instance.Variables : null;
				if (fsmVariables != null)
				{
					_holepointVar = fsmVariables.FindFsmGameObject("holepoint");
				}
			}
			if (_holepointVar == null || _holepointVar.Value == null)
			{
				TurnLog("[OB] drop SKIP: no holepoint");
				return;
			}
			Vector3 holePos = _holepointVar.Value.transform.position;
			// The corridor is built on the last safe lie when one exists; otherwise the OB point
			// itself is used.
			Vector3 lie = (_haveSafePos ? _lastSafePos : ob);
			Vector3 toHole = holePos - lie;
			toHole.y = 0f;
			float holeDist = toHole.magnitude;
			Vector3 origin = ob;
			// The OB point is projected onto the segment from lie to hole. For example, lie
			// (0,0,0), hole (100,0,0) and ob (40,0,30) give a dot of 40 and origin (40,0,0). A
			// point behind the lie clamps to 0, which is the lie itself.
			if (holeDist >= 1f)
			{
				Vector3 toHoleDir = toHole / holeDist;
				Vector3 toOb = ob - lie;
				toOb.y = 0f;
				origin = lie + toHoleDir * Mathf.Clamp(Vector3.Dot(toOb, toHoleDir), 0f, holeDist);
			}
			Vector3 corridorDir = holePos - origin;
			corridorDir.y = 0f;
			float corridorLen = corridorDir.magnitude;
			TurnLog("[OB] drop corridor: ob=" + ob.ToString("F1") + " lie=" + lie.ToString("F1") + " proj=" + origin.ToString("F1") + " hole=" + holePos.ToString("F1"));
			// Under 1 unit from the hole the direction is zeroed, so the loop samples only the
			// origin.
			if (corridorLen >= 1f)
			{
				corridorDir /= corridorLen;
			}
			else
			{
				corridorDir = Vector3.zero;
				corridorLen = 0f;
			}
			// Samples are taken every 3 units from the origin to the hole, each a ray from 200 up
			// cast 600 down. A corridor of 10 samples 0, 3, 6 and 9. The first hit whose texture
			// is not O.B, no-ground or not GIS is used.
			for (float dist = 0f; dist <= corridorLen + 0.01f; dist += 3f)
			{
				if (!Physics.Raycast(origin + corridorDir * dist + Vector3.up * 200f, Vector3.down, out var hitInfo, 600f))
				{
					continue;
				}
				string mainTexture = DragTable.GetMainTexture(hitInfo.point);
				if (mainTexture == "O.B" || mainTexture == "no-ground" || mainTexture == "not GIS")
				{
					continue;
				}
				Vector3 dropSpot = hitInfo.point + Vector3.up * 0.1f;
				_activeBall.transform.position = dropSpot;
				Rigidbody body = _activeBall.GetComponent<Rigidbody>();
				if (body != null)
				{
					body.linearVelocity = Vector3.zero;
					body.angularVelocity = Vector3.zero;
				}
				_obDroppedThisOb = true;
				_obHoldTarget = dropSpot;
				// The hold lasts 300 countdown steps and belongs to the current player, and the
				// player is -1 when the variable is missing.
				_obHoldFrames = 300;
				_obHoldCp = ((_currentPlayerVar != null) ? _currentPlayerVar.Value : (-1));
				// Only the user's turn sets the player-lie state (time-to-live 3600), resets
				// _obBallFlew and forces the lie.
				if (_currentPlayerVar != null && _currentPlayerVar.Value == 0)
				{
					_obFaceFrames = 90;
					_playerObLie = dropSpot;
					_playerObLieActive = true;
					_playerObLieTtl = 3600;
					_obBallFlew = false;
					ForcePlayerLie(dropSpot);
				}
				TurnLog("[OB] re-dropped IN BOUNDS at d=" + dist.ToString("F0") + " pos=" + hitInfo.point.ToString("F1") + " tex=" + mainTexture);
				return;
			}
			// When nothing qualifies, the ball stays where it was and no hold starts.
			TurnLog("[OB] drop FAIL: no in-bounds ground found along OB->hole line");
		}

		/// <summary>
		/// Sends "Initialize" to every FSM named "Rotation Control", including those on inactive
		/// objects, and logs how many were reached.
		/// </summary>
		private void FaceAvatarsTowardHole()
		{
			int count = 0;
			foreach (PlayMakerFSM fsm in Object.FindObjectsOfType<PlayMakerFSM>(true))
			{
				if (!(fsm == null) && !(fsm.FsmName != "Rotation Control"))
				{
					fsm.SendEvent("Initialize");
					count++;
				}
			}
			TurnLog("[OB] re-orient: sent 'Initialize' to Rotation Control x" + count);
		}

		/// <summary>
		/// Turns the FieldPlay transform toward the hole on bot turns. A missing holepoint, or a
		/// hole that differs from the one stored with the request, drops the pending aim.
		/// </summary>
		private void AimBotAtHoleAfterOb(bool atShot)
		{
			if (_holepointVar == null || _holepointVar.Value == null)
			{
				_botObAimPending = false;
				return;
			}
			if (_botObAimHole != null && _holepointVar.Value != _botObAimHole)
			{
				_botObAimPending = false;
				return;
			}
			// The user's turn returns without clearing the pending flag, so the aim is kept for
			// the bot's next turn.
			if (_currentPlayerVar == null || _currentPlayerVar.Value < 1)
			{
				return;
			}
			if (_fieldPlayTr == null)
			{
				GameObject fieldPlay = GameObject.Find("Environment/FieldPlay");
				if (fieldPlay == null)
				{
					return;
				}
				_fieldPlayTr = fieldPlay.transform;
			}
			// The ball position falls back to the bot lie, then to the FieldPlay position.
			Vector3 ballPos = (_activeBall != null) ? _activeBall.transform.position : (_haveBotBallPos ? _botBallPos : _fieldPlayTr.position);
			// Outside the shot moment, a ball still moving faster than 1 is left unaimed.
			if (!atShot && _activeBall != null)
			{
				Rigidbody body = _activeBall.GetComponent<Rigidbody>();
				if (body != null && body.linearVelocity.magnitude > 1f)
				{
					return;
				}
			}
			Vector3 toHole = _holepointVar.Value.transform.position - ballPos;
			toHole.y = 0f;
			// Under 0.5 units of horizontal distance (squared 0.25) no rotation happens. The
			// pending flag is cleared only when aiming at the shot.
			if (!(toHole.sqrMagnitude < 0.25f))
			{
				_fieldPlayTr.rotation = Quaternion.LookRotation(toHole.normalized, Vector3.up);
				if (atShot)
				{
					_botObAimPending = false;
					TurnLog("[OB] bot aim -> hole yaw=" + _fieldPlayTr.transform.eulerAngles.y.ToString("F0"));
				}
			}
		}

		/// <summary>
		/// Walks from the shot start toward the landing in 2-unit steps on terrain height. It
		/// returns the last sample still in the start hole (cross-hole) or not on O.B texture.
		/// </summary>
		private Vector3 ObBoundaryPoint(Vector3 from, Vector3 to, bool crossHole)
		{
			Terrain activeTerrain = Terrain.activeTerrain;
			int startHole = GraceHoleOB.HoleOf(from);
			// A cross-hole shot that starts outside any hole area has no boundary to find, so the
			// start is returned.
			if (crossHole && startHole < 0)
			{
				return from;
			}
			Vector2 fromXZ = new Vector2(from.x, from.z);
			Vector2 toXZ = new Vector2(to.x, to.z);
			float dist = Vector2.Distance(fromXZ, toXZ);
			if (dist < 1f)
			{
				return from;
			}
			Vector2 dir = (toXZ - fromXZ) / dist;
			Vector3 result = from;
			// For a distance of 7, samples fall at 0, 2, 4 and 6. If the first sample already
			// fails, the start point is returned.
			for (float along = 0f; along <= dist; along += 2f)
			{
				Vector2 pointXZ = fromXZ + dir * along;
				Vector3 point = new Vector3(pointXZ.x, 0f, pointXZ.y);
				if (activeTerrain != null)
				{
					point.y = activeTerrain.SampleHeight(point) + activeTerrain.transform.position.y;
				}
				if (crossHole)
				{
					if (GraceHoleOB.HoleOf(point) != startHole)
					{
						break;
					}
				}
				else if (DragTable.GetMainTexture(point) == "O.B")
				{
					break;
				}
				result = point;
			}
			return result;
		}

		/// <summary>
		/// Searches rings every 3 units out to maxR for rough or fairway, returning the first hit
		/// raised 0.1, or Vector3.zero when none is found.
		/// </summary>
		private Vector3 NearestRoughOrFairwayFromOb(Vector3 center, float maxR, int holeRing)
		{
			Terrain activeTerrain = Terrain.activeTerrain;
			bool haveHole = _holepointVar != null && _holepointVar.Value != null;
			Vector3 b = (haveHole ? _holepointVar.Value.transform.position : Vector3.zero);
			float centerDist = (haveHole ? Flat(center, b) : (-1f));
			for (float radius = 0f; radius <= maxR; radius += 3f)
			{
				// Radius 0 is a single point; every other ring has 16 directions 22.5 degrees
				// apart.
				int dirCount = ((radius < 0.5f) ? 1 : 16);
				for (int i = 0; i < dirCount; i++)
				{
					float angle = i * 0.3926991f;
					Vector3 point = new Vector3(center.x + Mathf.Cos(angle) * radius, 0f, center.z + Mathf.Sin(angle) * radius);
					if (activeTerrain != null)
					{
						point.y = activeTerrain.SampleHeight(point) + activeTerrain.transform.position.y;
					}
					else
					{
						if (!Physics.Raycast(new Vector3(point.x, center.y + 200f, point.z), Vector3.down, out var hitInfo, 600f))
						{
							continue;
						}
						point = hitInfo.point;
					}
					// Points outside the required hole area are rejected, and so are points more
					// than 0.5 closer to the hole than the centre, so relief never gains distance.
					if ((holeRing >= 0 && GraceHoleOB.HoleOf(point) != holeRing) || (centerDist > 0f && Flat(point, b) < centerDist - 0.5f))
					{
						continue;
					}
					string mainTexture = DragTable.GetMainTexture(point);
					if (mainTexture == "Rough" || mainTexture == "Fairway")
					{
						return point + Vector3.up * 0.1f;
					}
				}
			}
			return Vector3.zero;
		}

		/// <summary>
		/// Searches rings of 32 directions for fairway of the player's own hole near the OB
		/// boundary. It returns Vector3.zero when there is no holepoint or the boundary lies inside
		/// OB_GREEN_ZONE.
		/// </summary>
		private Vector3 NearestOwnFairwayFromOb(Vector3 center, float maxR, int holeRing, Vector3 from)
		{
			if (_holepointVar == null || _holepointVar.Value == null)
			{
				return Vector3.zero;
			}
			Terrain activeTerrain = Terrain.activeTerrain;
			Vector3 holePos = _holepointVar.Value.transform.position;
			Vector2 fromXZ = new Vector2(from.x, from.z);
			Vector2 holeXZ = new Vector2(holePos.x, holePos.z);
			float obLateral = LateralToSegment(new Vector2(center.x, center.z), fromXZ, holeXZ);
			if (Flat(center, holePos) < OB_GREEN_ZONE)
			{
				return Vector3.zero;
			}
			Vector2 shotLine = holeXZ - fromXZ;
			// A floor on the squared length avoids dividing by zero when the shot starts on the
			// hole.
			float shotLenSq = Mathf.Max(shotLine.sqrMagnitude, 0.0001f);
			for (float radius = 0f; radius <= maxR; radius += 3f)
			{
				int dirCount = ((radius < 0.5f) ? 1 : 32);
				for (int i = 0; i < dirCount; i++)
				{
					float angle = i * (6.2831855f / dirCount);
					Vector3 point = new Vector3(center.x + Mathf.Cos(angle) * radius, 0f, center.z + Mathf.Sin(angle) * radius);
					if (activeTerrain != null)
					{
						point.y = activeTerrain.SampleHeight(point) + activeTerrain.transform.position.y;
					}
					else
					{
						if (!Physics.Raycast(new Vector3(point.x, center.y + 200f, point.z), Vector3.down, out var hitInfo, 600f))
						{
							continue;
						}
						point = hitInfo.point;
					}
					if (holeRing >= 0 && GraceHoleOB.HoleOf(point) != holeRing)
					{
						continue;
					}
					Vector2 pointXZ = new Vector2(point.x, point.z);
					// A point is accepted only if it is not past the hole along the shot line (t
					// at most 1), no wider than max(boundary offset + 1, OB_FAIRWAY_CORRIDOR) from
					// that line, outside the green zone, and on Fairway.
					if (!(Vector2.Dot(pointXZ - fromXZ, shotLine) / shotLenSq > 1f) && !(LateralToSegment(pointXZ, fromXZ, holeXZ) > Mathf.Max(obLateral + 1f, OB_FAIRWAY_CORRIDOR)) && !(Flat(point, holePos) < OB_GREEN_ZONE) && DragTable.GetMainTexture(point) == "Fairway")
					{
						return point + Vector3.up * 0.1f;
					}
				}
			}
			return Vector3.zero;
		}

		/// <summary>
		/// Returns the distance from p to the nearest point of segment a to b. For a(0,0), b(10,0)
		/// and p(15,3), t clamps from 1.5 to 1, giving about 5.83. A degenerate segment measures to
		/// a.
		/// </summary>
		private static float LateralToSegment(Vector2 p, Vector2 a, Vector2 b)
		{
			Vector2 ab = b - a;
			float sqrMagnitude = ab.sqrMagnitude;
			if (sqrMagnitude < 0.0001f)
			{
				return Vector2.Distance(p, a);
			}
			float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / sqrMagnitude);
			return Vector2.Distance(p, a + ab * t);
		}

		/// <summary>
		/// Finds the "UMA_avatar" transform, retrying once every 61 calls. It stands the avatar 0.4
		/// behind the ball, on the side away from the hole, facing the hole.
		/// </summary>
		private void FacePlayerTowardHole()
		{
			if (_holepointVar == null || _holepointVar.Value == null)
			{
				return;
			}
			if (_umaAvatar == null)
			{
				if (_umaFindCd-- > 0)
				{
					return;
				}
				_umaFindCd = 60;
				foreach (Transform tr in Object.FindObjectsOfType<Transform>(true))
				{
					if (tr != null && tr.name == "UMA_avatar")
					{
						_umaAvatar = tr;
						break;
					}
				}
				if (_umaAvatar == null)
				{
					return;
				}
			}
			Vector3 basePos = (_activeBall != null) ? _activeBall.transform.position : _umaAvatar.position;
			Vector3 toHole = _holepointVar.Value.transform.position - basePos;
			toHole.y = 0f;
			if (!(toHole.sqrMagnitude <= 0.25f))
			{
				Vector3 dir = toHole.normalized;
				if (_activeBall != null)
				{
					_umaAvatar.position = basePos - dir * 0.4f;
				}
				_umaAvatar.rotation = Quaternion.LookRotation(dir, Vector3.up);
			}
		}

		/// <summary>
		/// Keeps an active DrawBoard whose cup points at the holepoint. It searches again once
		/// every 31 calls while the cached board is missing or inactive.
		/// </summary>
		private void FixGridCup()
		{
			if (_holepointVar == null || _holepointVar.Value == null)
			{
				return;
			}
			if (_drawBoard == null || !_drawBoard.isActiveAndEnabled)
			{
				if (_drawBoardFindCd-- > 0)
				{
					return;
				}
				_drawBoardFindCd = 30;
				_drawBoard = null;
				foreach (DrawBoard board in Object.FindObjectsOfType<DrawBoard>(true))
				{
					if (board != null && board.isActiveAndEnabled)
					{
						_drawBoard = board;
						break;
					}
				}
				if (_drawBoard == null)
				{
					return;
				}
				// The state line is logged only once ever and starts a 90-call countdown to a
				// single sample of the first child line.
				if (!_gridStateLogged)
				{
					_gridStateLogged = true;
					_gridSampleCd = 90;
					TurnLog("[GRID] DrawBoard active: standardPos=" + ((_drawBoard.standard != null) ? _drawBoard.standard.position.ToString("F1") : "NULL") + " cupPos=" + ((_drawBoard.cup != null) ? _drawBoard.cup.position.ToString("F1") : "NULL") + " avatar=" + (_drawBoard.avatar != null) + " w=" + _drawBoard.width + " h=" + _drawBoard.height + " sharedMat=" + ((_drawBoard.sharedMaterial != null) ? _drawBoard.sharedMaterial.name : "NULL"));
				}
			}
			if (_drawBoard.cup == null)
			{
				_drawBoard.cup = _holepointVar.Value.transform;
				// Toggling enabled off and on makes the board run its enable handling again with
				// the new cup.
				_drawBoard.enabled = false;
				_drawBoard.enabled = true;
				TurnLog("[GRID] DrawBoard.cup was null -> set to holepoint + rebuilt");
			}
			if (_gridSampleCd <= 0)
			{
				return;
			}
			// The pre-decrement logs on the call that reaches 0. After that the check above
			// returns on every call.
			if (--_gridSampleCd == 0)
			{
				int childCount = _drawBoard.transform.childCount;
				string text = "[GRIDSAMPLE] children=" + childCount;
				if (childCount > 0)
				{
					LineRenderer line = _drawBoard.transform.GetChild(0).GetComponent<LineRenderer>();
					if (line != null)
					{
						string text2 = text + " posCount=" + line.positionCount;
						if (line.positionCount > 0)
						{
							text2 = text2 + " p0=" + line.GetPosition(0).ToString("F1") + " pN=" + line.GetPosition(line.positionCount - 1).ToString("F1");
						}
						text = text2 + " mat=" + ((line.sharedMaterial != null) ? line.sharedMaterial.name : "NULL") + " shader=" + ((line.sharedMaterial != null && line.sharedMaterial.shader != null) ? line.sharedMaterial.shader.name : "?") + " w=" + line.startWidth.ToString("F2") + " col=" + line.startColor.ToString() + " active=" + line.gameObject.activeInHierarchy;
					}
					else
					{
						text += " (child0 no LineRenderer)";
					}
				}
				TurnLog(text);
			}
		}
	}
}
