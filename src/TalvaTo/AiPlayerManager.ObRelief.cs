using HutongGames.PlayMaker;
using UnityEngine;

namespace TalvaTo
{
	public partial class AiPlayerManager : MonoBehaviour
	{
		private void KeepBotBallPosition()
		{
			if (!fixBotBallPosition || !_haveBotBallPos)
			{
				return;
			}
			// Positions within 10 units of the origin are ignored, because such a value may be an
			// uninitialized or default position.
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
			// OnlineManager is searched for at most once every 31 calls, because FindObjectOfType
			// scans the whole scene.
			if (_onlineMgr == null)
			{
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
			if (_onlineMgr.ballPosition != _botBallPos)
			{
				_onlineMgr.ballPosition = _botBallPos;
				TurnLog("[BOTPOS] OnlineManager.ballPosition <- bot lie " + _botBallPos.ToString("F1"));
			}
		}

		private void HandleOB()
		{
			if (!fixObDrop)
			{
				return;
			}
			if (_obFsm != null)
			{
				string activeStateName = _obFsm.ActiveStateName;
				if (activeStateName != _lastObState)
				{
					_lastObState = activeStateName;
					TurnLog("[OBFSM] state -> " + activeStateName);
					// Entering "Goto Field Play" means the game has finished its own OB handling,
					// so the ball is re-dropped toward the hole.
					if (activeStateName == "Goto Field Play")
					{
						DropBallTowardHole();
					}
				}
			}
			else
			{
				// The post-decrement gives a search on the first call, then one every 31 calls
				// until the O.B FSM is found.
				if (_obFindCd-- <= 0)
				{
					_obFindCd = 30;
					PlayMakerFSM val = null;
					foreach (PlayMakerFSM val2 in Object.FindObjectsOfType<PlayMakerFSM>(true))
					{
						if (!(val2 == null) && !(val2.FsmName != "O.B"))
						{
							// An O.B FSM on a ModeCheck object is preferred. The first O.B FSM
							// found is used only if none is on ModeCheck.
							if (val2.gameObject.name.Contains("ModeCheck"))
							{
								_obFsm = val2;
								break;
							}
							if (val == null)
							{
								val = val2;
							}
						}
					}
					if (_obFsm == null)
					{
						_obFsm = val;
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
			// A new hole clears all per-shot and relocation state. _obRelocLastCp is set to -2,
			// which no player index matches.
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
			Rigidbody component = _activeBall.GetComponent<Rigidbody>();
			float num = ((component != null) ? component.linearVelocity.magnitude : 0f);
			// A jump longer than 25 while slower than 10 is taken as a teleport by
			// the game, not as a shot. Shot tracking restarts there and this rest is marked as
			// checked, so the jump is not judged as a flight.
			if (_prevBallValid && Vector3.Distance(position, _prevBallPos) > 25f && num < 10f)
			{
				TurnLog("[OBTEX] teleport reset jump=" + Vector3.Distance(position, _prevBallPos).ToString("F0") + " vel=" + num.ToString("F1") + " stale shotStart=" + _shotStartLie.ToString("F1") + " -> shot tracking at " + position.ToString("F1"));
				_shotStartLie = position;
				_maxReach = 0f;
				_maxReachPos = position;
				_shotFlew = false;
				_obCheckedThisRest = true;
				_haveShotStart = true;
			}
			_prevBallPos = position;
			_prevBallValid = true;
			// Below 6 stable ground frames the ball counts as moving, so only the farthest flat
			// reach and whether it ever went faster than 5 are tracked.
			if (_gdStable < 6)
			{
				// The first moving frame after a judged rest starts a new shot's tracking.
				if (_obCheckedThisRest)
				{
					_obCheckedThisRest = false;
					_maxReach = 0f;
					_maxReachPos = position;
					_shotFlew = false;
				}
				float num2 = Vector2.Distance(new Vector2(position.x, position.z), new Vector2(_shotStartLie.x, _shotStartLie.z));
				if (num2 > _maxReach)
				{
					_maxReach = num2;
					_maxReachPos = position;
				}
				Rigidbody component2 = _activeBall.GetComponent<Rigidbody>();
				if (component2 != null && component2.linearVelocity.magnitude > 5f)
				{
					_shotFlew = true;
				}
			}
			else if (!_obCheckedThisRest)
			{
				_obCheckedThisRest = true;
				// Settle pass. The ball has become ground-stable and this rest has not been judged
				// yet. The shot is judged from the start lie to the farthest point reached, not to
				// where the ball stopped.
				Vector3 val3 = (_haveShotStart ? _shotStartLie : position);
				Vector3 val4 = ((_maxReach > 1f) ? _maxReachPos : position);
				if (_currentPlayerVar != null && _currentPlayerVar.Value == 0 && _maxReach >= 1.5f)
				{
					_lastStrokeF = Time.frameCount;
				}
				Vector3 val = position;
				// Only real flights of more than 12 flat units are tested, so putts and small
				// nudges never count as out of bounds.
				bool flag = _shotFlew && _maxReach > 12f && LineCrossesOB(val3, val4, out val);
				bool flag2 = false;
				// A shot that stays in bounds but crosses into another hole's area is also treated
				// as OB. Its last in-bounds point is the last point still on the starting hole.
				if (!flag && _shotFlew && _maxReach > 12f && GraceHoleOB.IsCrossHole(val3, val4))
				{
					flag2 = true;
					flag = true;
					val = LastInHoleOnLine(val3, val4);
				}
				TurnLog("[OBTEX] settle from=" + val3.ToString("F1") + " landed=" + val4.ToString("F1") + " reach=" + _maxReach.ToString("F0") + " flew=" + _shotFlew + " lineOB=" + flag + " crossHole=" + flag2 + " lastInB=" + val.ToString("F1"));
				if (flag)
				{
					int num3 = ((_currentPlayerVar != null) ? _currentPlayerVar.Value : (-1));
					string text = ((_fieldPlayFsm != null) ? _fieldPlayFsm.ActiveStateName : null) ?? "";
					// Spaces are stripped so that both "O.B" and "O. B" state names match. If the
					// game already declared OB, its own penalty is left alone so the stroke is not
					// counted twice.
					bool flag3 = text.Replace(" ", "") == "O.B" || (_lastFieldPlayState ?? "").Replace(" ", "") == "O.B";
					// When this class owns the native score, the penalty is only reserved here
					// (pending, player, 1800-frame TTL, score at detection). It is applied later
					// by other code.
					if (nativeScoreOwner)
					{
						int num4 = ((_mainScoreVar != null) ? _mainScoreVar.Value : (-1));
						_obPenaltyPending = 1;
						_obPenaltyCp = num3;
						_obPenaltyTtl = 1800;
						_obPenaltyMsAtDetect = ((num3 == 0) ? num4 : ((_oppoScoreVar != null) ? _oppoScoreVar.Value : (-1)));
						ScoreTrace.Log("[OB-DETECT] E-5 적용 예정(스트로크1+벌타2=3타) cp=" + num3 + " lineOB=" + (!flag2) + " crossHole=" + flag2 + " isGIS=" + PremiumCourse.IsGIS + " fieldPlay=" + ((text == "") ? "-" : text) + " tag=" + ReadGroundTag() + " ms=" + num4 + " reach=" + _maxReach.ToString("F0") + " from=" + val3.ToString("F0") + " lastInB=" + val.ToString("F0") + " -> 벌타 +1 예약(채점 사이클 종료 후 적용)");
					}
					else if (flag3)
					{
						TurnLog("[OB] game declared O.B (fieldPlay) -> native +swing+penalty at club init, skip my +1");
					}
					else if (num3 == 0 && _mainScoreVar != null)
					{
						_mainScoreVar.Value++;
						TurnLog("[OB] +1 penalty -> user mainScore=" + _mainScoreVar.Value);
					}
					else if (num3 >= 1 && _oppoScoreVar != null)
					{
						_oppoScoreVar.Value++;
						TurnLog("[OB] +1 penalty -> bot opponentScore=" + _oppoScoreVar.Value);
					}
					_obShowFrames = 120;
					// A repeated OB for the same player within 8 units of the last target counts
					// as the same relocation. After 3 in a row, relocating stops so a drop spot
					// that keeps going OB cannot loop forever.
					bool flag4 = num3 == _obRelocLastCp && Vector3.Distance(val, _obRelocLastTarget) < 8f;
					_obRelocCount = (flag4 ? (_obRelocCount + 1) : 1);
					_obRelocLastCp = num3;
					_obRelocLastTarget = val;
					if (_obRelocCount > 3)
					{
						TurnLog("[OB] relocate loop cap (" + _obRelocCount + ") -> skip relocate, let game handle");
						_shotStartLie = position;
						_obHoldFrames = 0;
					}
					else
					{
						_lastSafePos = val;
						_haveSafePos = true;
						Vector3 obB = ObBoundaryPoint(val3, val4, flag2);
						int holeOf = GraceHoleOB.HoleOf(val3);
						Vector3 val5 = NearestOwnFairwayFromOb(obB, 150f, holeOf, val3);
						// Drop priority: the nearest fairway of the ball's own hole within 150
						// units, then the nearest rough or fairway, then the last in-bounds point
						// for a cross-hole shot, and otherwise the first fairway. Vector3.zero
						// means "not found", so a real spot at the world origin would be skipped.
						Vector3 val6 = ((val5 != Vector3.zero) ? Vector3.zero : NearestRoughOrFairwayFromOb(obB, OB_GREEN_ZONE, holeOf));
						string text2;
						if (val5 != Vector3.zero)
						{
							PlaceBallAt(val5);
							text2 = "OB지점 최근접 자기 홀 페어웨이";
						}
						else if (val6 != Vector3.zero)
						{
							PlaceBallAt(val6);
							text2 = "OB지점 최근접 러프/페어웨이";
						}
						else if (flag2)
						{
							PlaceBallAt(val);
							text2 = "PlaceBallAt";
						}
						else
						{
							DropAtFirstFairway(val);
							text2 = "DropAtFirstFairway";
						}
						if (_holepointVar != null && _holepointVar.Value != null && _activeBall != null)
						{
							Vector3 position2 = _holepointVar.Value.transform.position;
							ScoreTrace.Log("[OB-DROP] " + text2 + " (OB지점 " + obB.ToString("F0") + ") ball " + position.ToString("F0") + " -> " + _activeBall.transform.position.ToString("F0") + " | 홀까지 " + Vector3.Distance(position, position2).ToString("F1") + " -> " + Vector3.Distance(_activeBall.transform.position, position2).ToString("F1") + " yd | 샷 시작점에서 " + Vector3.Distance(_activeBall.transform.position, val3).ToString("F0"));
						}
						_shotStartLie = (_activeBall != null) ? _activeBall.transform.position : val;
					}
				}
				else
				{
					// An in-bounds rest becomes the new safe fallback, lifted 0.1 so a later drop
					// does not start inside the ground.
					_lastSafePos = position + Vector3.up * 0.1f;
					_haveSafePos = true;
					_obDroppedThisOb = false;
					_shotStartLie = position;
				}
				_haveShotStart = true;
			}
			// The hold ends when the turn passes to another player or the ball is hit again (speed
			// above 5). It re-places the ball only while it is at rest and more than 2 units off
			// target.
			if (_obHoldFrames > 0)
			{
				if (_currentPlayerVar != null && _currentPlayerVar.Value != _obHoldCp)
				{
					_obHoldFrames = 0;
				}
				else
				{
					_obHoldFrames--;
					Rigidbody component3 = _activeBall.GetComponent<Rigidbody>();
					float num5 = ((component3 != null) ? component3.linearVelocity.magnitude : 0f);
					float num6 = Vector3.Distance(position, _obHoldTarget);
					if (num5 > 5f)
					{
						_obHoldFrames = 0;
					}
					else if (num5 < 1f && num6 > 2f)
					{
						_activeBall.transform.position = _obHoldTarget;
						if (component3 != null)
						{
							component3.linearVelocity = Vector3.zero;
							component3.angularVelocity = Vector3.zero;
						}
						// For bots (player 1 and up), the online ball position and the kept bot
						// position are updated too, so KeepBotBallPosition does not push the old
						// spot back.
						if (_currentPlayerVar != null && _currentPlayerVar.Value >= 1 && _onlineMgr != null)
						{
							_onlineMgr.ballPosition = _obHoldTarget;
							_botBallPos = _obHoldTarget;
							_haveBotBallPos = true;
						}
						TurnLog("[OB] re-asserted relocate (game moved ball back dist=" + num6.ToString("F0") + ") -> " + _obHoldTarget.ToString("F1"));
					}
				}
			}
			if (_haveSafePos && !_obDroppedThisOb && Terrain.activeTerrain != null)
			{
				// A ball more than 30 units under the terrain surface has fallen through the
				// world. It is re-dropped from the last safe position, once per OB.
				float num7 = Terrain.activeTerrain.SampleHeight(position) + Terrain.activeTerrain.transform.position.y;
				if (position.y < num7 - 30f)
				{
					TurnLog("[OB] floorless fall y=" + position.y.ToString("F0") + " groundY=" + num7.ToString("F0") + " -> drop from safe " + _lastSafePos.ToString("F1"));
					_obDroppedThisOb = true;
					DropBallTowardHoleFrom(_lastSafePos);
				}
			}
		}

		private void DropBallTowardHole()
		{
			EnsureActiveBall();
			DropBallTowardHoleFrom((_activeBall != null) ? _activeBall.transform.position : Vector3.zero);
		}

		/// <summary>
		/// This moves the active ball to the first in-bounds ground along a corridor toward the
		/// hole. If no such spot is found, the ball is left where it is.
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
			Vector3 position = _holepointVar.Value.transform.position;
			// The corridor starts at the last safe lie when one is known. Otherwise it starts at
			// the OB point itself.
			Vector3 val = (_haveSafePos ? _lastSafePos : ob);
			Vector3 val2 = position - val;
			val2.y = 0f;
			float magnitude = val2.magnitude;
			Vector3 val3 = ob;
			if (magnitude >= 1f)
			{
				Vector3 val4 = val2 / magnitude;
				Vector3 val5 = ob - val;
				val5.y = 0f;
				// The drop origin is the OB point projected onto the line from the last safe lie
				// to the hole, clamped to that segment. For example, with the lie at (0,0), the
				// hole at (100,0) and the OB point at (40,30), the origin becomes (40,0).
				val3 = val + val4 * Mathf.Clamp(Vector3.Dot(val5, val4), 0f, magnitude);
			}
			Vector3 val6 = position - val3;
			val6.y = 0f;
			float magnitude2 = val6.magnitude;
			TurnLog("[OB] drop corridor: ob=" + ob.ToString("F1") + " lie=" + val.ToString("F1") + " proj=" + val3.ToString("F1") + " hole=" + position.ToString("F1"));
			if (magnitude2 >= 1f)
			{
				val6 /= magnitude2;
			}
			else
			{
				val6 = Vector3.zero;
				magnitude2 = 0f;
			}
			// The search steps 3 units from the projected point toward the hole and stops at the
			// first ground whose texture is not O.B, no-ground or not GIS. The 0.01 slack lets the
			// last step land on the hole itself.
			for (float num = 0f; num <= magnitude2 + 0.01f; num += 3f)
			{
				if (!Physics.Raycast(val3 + val6 * num + Vector3.up * 200f, Vector3.down, out var hitInfo, 600f))
				{
					continue;
				}
				string mainTexture = DragTable.GetMainTexture(hitInfo.point);
				if (mainTexture == "O.B" || mainTexture == "no-ground" || mainTexture == "not GIS")
				{
					continue;
				}
				Vector3 val7 = hitInfo.point + Vector3.up * 0.1f;
				_activeBall.transform.position = val7;
				Rigidbody component = _activeBall.GetComponent<Rigidbody>();
				if (component != null)
				{
					component.linearVelocity = Vector3.zero;
					component.angularVelocity = Vector3.zero;
				}
				_obDroppedThisOb = true;
				_obHoldTarget = val7;
				// The hold keeps the new lie in place for 300 frames, because HandleOB moves the
				// ball back to _obHoldTarget if something else moves it while it is at rest.
				_obHoldFrames = 300;
				_obHoldCp = ((_currentPlayerVar != null) ? _currentPlayerVar.Value : (-1));
				// Only the user (player 0) gets the lie override and the facing countdown. Bots
				// are synced through OnlineManager in the hold logic instead.
				if (_currentPlayerVar != null && _currentPlayerVar.Value == 0)
				{
					_obFaceFrames = 90;
					_playerObLie = val7;
					_playerObLieActive = true;
					_playerObLieTtl = 3600;
					_obBallFlew = false;
					ForcePlayerLie(val7);
				}
				TurnLog("[OB] re-dropped IN BOUNDS at d=" + num.ToString("F0") + " pos=" + hitInfo.point.ToString("F1") + " tex=" + mainTexture);
				return;
			}
			TurnLog("[OB] drop FAIL: no in-bounds ground found along OB->hole line");
		}

		private void FaceAvatarsTowardHole()
		{
			int num = 0;
			foreach (PlayMakerFSM val in Object.FindObjectsOfType<PlayMakerFSM>(true))
			{
				if (!(val == null) && !(val.FsmName != "Rotation Control"))
				{
					val.SendEvent("Initialize");
					num++;
				}
			}
			TurnLog("[OB] re-orient: sent 'Initialize' to Rotation Control x" + num);
		}

		/// <summary>
		/// This turns the FieldPlay root toward the hole for bot turns only. A hole change since
		/// the aim was requested cancels the pending aim. Outside the shot itself, a ball still
		/// rolling faster than 1 is left alone.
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
			if (_currentPlayerVar == null || _currentPlayerVar.Value < 1)
			{
				return;
			}
			if (_fieldPlayTr == null)
			{
				GameObject val = GameObject.Find("Environment/FieldPlay");
				if (val == null)
				{
					return;
				}
				_fieldPlayTr = val.transform;
			}
			Vector3 val2 = (_activeBall != null) ? _activeBall.transform.position : (_haveBotBallPos ? _botBallPos : _fieldPlayTr.position);
			if (!atShot && _activeBall != null)
			{
				Rigidbody component = _activeBall.GetComponent<Rigidbody>();
				if (component != null && component.linearVelocity.magnitude > 1f)
				{
					return;
				}
			}
			Vector3 val3 = _holepointVar.Value.transform.position - val2;
			val3.y = 0f;
			// Targets under 0.5 away are skipped, because LookRotation on a near-zero vector gives
			// an unstable heading.
			if (!(val3.sqrMagnitude < 0.25f))
			{
				_fieldPlayTr.rotation = Quaternion.LookRotation(val3.normalized, Vector3.up);
				if (atShot)
				{
					_botObAimPending = false;
					TurnLog("[OB] bot aim -> hole yaw=" + _fieldPlayTr.transform.eulerAngles.y.ToString("F0"));
				}
			}
		}

		/// <summary>
		/// This walks from `from` toward `to` in 2-unit flat steps and returns the last point
		/// before an O.B texture is hit, or before the ground leaves the start's hole when
		/// crossHole is set. It returns `from` if the distance is under 1 or if the start hole is
		/// unknown for a cross-hole shot.
		/// </summary>
		private Vector3 ObBoundaryPoint(Vector3 from, Vector3 to, bool crossHole)
		{
			Terrain activeTerrain = Terrain.activeTerrain;
			int num = GraceHoleOB.HoleOf(from);
			if (crossHole && num < 0)
			{
				return from;
			}
			Vector2 val = new Vector2(from.x, from.z);
			Vector2 val2 = new Vector2(to.x, to.z);
			float num2 = Vector2.Distance(val, val2);
			if (num2 < 1f)
			{
				return from;
			}
			Vector2 val3 = (val2 - val) / num2;
			Vector3 result = from;
			for (float num3 = 0f; num3 <= num2; num3 += 2f)
			{
				Vector2 val4 = val + val3 * num3;
				Vector3 val5 = new Vector3(val4.x, 0f, val4.y);
				if (activeTerrain != null)
				{
					val5.y = activeTerrain.SampleHeight(val5) + activeTerrain.transform.position.y;
				}
				if (crossHole)
				{
					if (GraceHoleOB.HoleOf(val5) != num)
					{
						break;
					}
				}
				else if (DragTable.GetMainTexture(val5) == "O.B")
				{
					break;
				}
				result = val5;
			}
			return result;
		}

		/// <summary>
		/// This is a ring search outward in 3-unit radii with 16 directions (pi/8 apart) for Rough
		/// or Fairway on the given hole. Spots that are more than 0.5 nearer the hole than the
		/// center are rejected, so the drop never gains distance.
		/// </summary>
		private Vector3 NearestRoughOrFairwayFromOb(Vector3 center, float maxR, int holeRing)
		{
			Terrain activeTerrain = Terrain.activeTerrain;
			bool flag = _holepointVar != null && _holepointVar.Value != null;
			Vector3 b = (flag ? _holepointVar.Value.transform.position : Vector3.zero);
			// -1 turns the no-gain test off when there is no hole point.
			float num = (flag ? Flat(center, b) : (-1f));
			for (float num2 = 0f; num2 <= maxR; num2 += 3f)
			{
				int num3 = ((num2 < 0.5f) ? 1 : 16);
				for (int i = 0; i < num3; i++)
				{
					float num4 = i * 0.3926991f;
					Vector3 val = new Vector3(center.x + Mathf.Cos(num4) * num2, 0f, center.z + Mathf.Sin(num4) * num2);
					if (activeTerrain != null)
					{
						val.y = activeTerrain.SampleHeight(val) + activeTerrain.transform.position.y;
					}
					else
					{
						if (!Physics.Raycast(new Vector3(val.x, center.y + 200f, val.z), Vector3.down, out var hitInfo, 600f))
						{
							continue;
						}
						val = hitInfo.point;
					}
					if ((holeRing >= 0 && GraceHoleOB.HoleOf(val) != holeRing) || (num > 0f && Flat(val, b) < num - 0.5f))
					{
						continue;
					}
					string mainTexture = DragTable.GetMainTexture(val);
					if (mainTexture == "Rough" || mainTexture == "Fairway")
					{
						return val + Vector3.up * 0.1f;
					}
				}
			}
			return Vector3.zero;
		}

		/// <summary>
		/// This finds the nearest Fairway on its own hole that is not beyond the hole along the
		/// line from the shot start. It must also lie within the larger of the OB point's sideways
		/// offset + 1 and OB_FAIRWAY_CORRIDOR, and outside OB_GREEN_ZONE. It returns zero when the
		/// OB point is already inside the green zone.
		/// </summary>
		private Vector3 NearestOwnFairwayFromOb(Vector3 center, float maxR, int holeRing, Vector3 from)
		{
			if (_holepointVar == null || _holepointVar.Value == null)
			{
				return Vector3.zero;
			}
			Terrain activeTerrain = Terrain.activeTerrain;
			Vector3 position = _holepointVar.Value.transform.position;
			Vector2 val = new Vector2(from.x, from.z);
			Vector2 val2 = new Vector2(position.x, position.z);
			float num = LateralToSegment(new Vector2(center.x, center.z), val, val2);
			if (Flat(center, position) < OB_GREEN_ZONE)
			{
				return Vector3.zero;
			}
			Vector2 val3 = val2 - val;
			// The clamp avoids dividing by zero when the shot start and the hole share a position.
			float num2 = Mathf.Max(val3.sqrMagnitude, 0.0001f);
			for (float num3 = 0f; num3 <= maxR; num3 += 3f)
			{
				int num4 = ((num3 < 0.5f) ? 1 : 32);
				for (int i = 0; i < num4; i++)
				{
					float num5 = i * (6.2831855f / num4);
					Vector3 val4 = new Vector3(center.x + Mathf.Cos(num5) * num3, 0f, center.z + Mathf.Sin(num5) * num3);
					if (activeTerrain != null)
					{
						val4.y = activeTerrain.SampleHeight(val4) + activeTerrain.transform.position.y;
					}
					else
					{
						if (!Physics.Raycast(new Vector3(val4.x, center.y + 200f, val4.z), Vector3.down, out var hitInfo, 600f))
						{
							continue;
						}
						val4 = hitInfo.point;
					}
					if (holeRing >= 0 && GraceHoleOB.HoleOf(val4) != holeRing)
					{
						continue;
					}
					Vector2 val5 = new Vector2(val4.x, val4.z);
					if (!(Vector2.Dot(val5 - val, val3) / num2 > 1f) && !(LateralToSegment(val5, val, val2) > Mathf.Max(num + 1f, OB_FAIRWAY_CORRIDOR)) && !(Flat(val4, position) < OB_GREEN_ZONE) && DragTable.GetMainTexture(val4) == "Fairway")
					{
						return val4 + Vector3.up * 0.1f;
					}
				}
			}
			return Vector3.zero;
		}

		/// <summary>
		/// This returns the flat distance from p to the closest point on segment a-b, or to a when
		/// the segment is degenerate.
		/// </summary>
		private static float LateralToSegment(Vector2 p, Vector2 a, Vector2 b)
		{
			Vector2 val = b - a;
			float sqrMagnitude = val.sqrMagnitude;
			if (sqrMagnitude < 0.0001f)
			{
				return Vector2.Distance(p, a);
			}
			float num = Mathf.Clamp01(Vector2.Dot(p - a, val) / sqrMagnitude);
			return Vector2.Distance(p, a + val * num);
		}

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
				foreach (Transform val in Object.FindObjectsOfType<Transform>(true))
				{
					if (val != null && val.name == "UMA_avatar")
					{
						_umaAvatar = val;
						break;
					}
				}
				if (_umaAvatar == null)
				{
					return;
				}
			}
			Vector3 val2 = (_activeBall != null) ? _activeBall.transform.position : _umaAvatar.position;
			Vector3 val3 = _holepointVar.Value.transform.position - val2;
			val3.y = 0f;
			if (!(val3.sqrMagnitude <= 0.25f))
			{
				Vector3 normalized = val3.normalized;
				if (_activeBall != null)
				{
					// The avatar is placed 0.4 behind the ball, away from the hole, before it is
					// turned to face the hole.
					_umaAvatar.position = val2 - normalized * 0.4f;
				}
				_umaAvatar.rotation = Quaternion.LookRotation(normalized, Vector3.up);
			}
		}

		private void FixGridCup()
		{
			if (_holepointVar == null || _holepointVar.Value == null)
			{
				return;
			}
			// An inactive cached board is dropped and searched for again every 31 calls.
			if (_drawBoard == null || !_drawBoard.isActiveAndEnabled)
			{
				if (_drawBoardFindCd-- > 0)
				{
					return;
				}
				_drawBoardFindCd = 30;
				_drawBoard = null;
				foreach (DrawBoard val in Object.FindObjectsOfType<DrawBoard>(true))
				{
					if (val != null && val.isActiveAndEnabled)
					{
						_drawBoard = val;
						break;
					}
				}
				if (_drawBoard == null)
				{
					return;
				}
				if (!_gridStateLogged)
				{
					_gridStateLogged = true;
					_gridSampleCd = 90;
					TurnLog("[GRID] DrawBoard active: standardPos=" + ((_drawBoard.standard != null) ? _drawBoard.standard.position.ToString("F1") : "NULL") + " cupPos=" + ((_drawBoard.cup != null) ? _drawBoard.cup.position.ToString("F1") : "NULL") + " avatar=" + (_drawBoard.avatar != null) + " w=" + _drawBoard.width + " h=" + _drawBoard.height + " sharedMat=" + ((_drawBoard.sharedMaterial != null) ? _drawBoard.sharedMaterial.name : "NULL"));
				}
			}
			// A DrawBoard without a cup is given the hole point. It is then disabled and
			// re-enabled, so that its enable logic runs again with the cup set.
			if (_drawBoard.cup == null)
			{
				_drawBoard.cup = _holepointVar.Value.transform;
				_drawBoard.enabled = false;
				_drawBoard.enabled = true;
				TurnLog("[GRID] DrawBoard.cup was null -> set to holepoint + rebuilt");
			}
			// One diagnostic sample of the first grid line is logged 90 calls after the board is
			// first found.
			if (_gridSampleCd <= 0)
			{
				return;
			}
			if (--_gridSampleCd == 0)
			{
				int childCount = _drawBoard.transform.childCount;
				string text = "[GRIDSAMPLE] children=" + childCount;
				if (childCount > 0)
				{
					LineRenderer component = _drawBoard.transform.GetChild(0).GetComponent<LineRenderer>();
					if (component != null)
					{
						string text2 = text + " posCount=" + component.positionCount;
						if (component.positionCount > 0)
						{
							text2 = text2 + " p0=" + component.GetPosition(0).ToString("F1") + " pN=" + component.GetPosition(component.positionCount - 1).ToString("F1");
						}
						text = text2 + " mat=" + ((component.sharedMaterial != null) ? component.sharedMaterial.name : "NULL") + " shader=" + ((component.sharedMaterial != null && component.sharedMaterial.shader != null) ? component.sharedMaterial.shader.name : "?") + " w=" + component.startWidth.ToString("F2") + " col=" + component.startColor.ToString() + " active=" + component.gameObject.activeInHierarchy;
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
