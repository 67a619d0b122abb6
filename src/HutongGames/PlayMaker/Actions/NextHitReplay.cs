/*
 * Chooses the club and swing speed for the next replayed shot from its distance. It first decides
 * whether the shot is a putt, from GreenCheck, a held putter or the ground texture under the ball,
 * and drops that choice above 80 units. For a putt it turns FieldPlay toward the hole and pushes
 * the new yaw to the physics and online components. BirdsEyeViewManager then supplies the
 * automatic club and speed, and on non-putts a different held club can override them.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    public class NextHitReplay : FsmStateAction
    {
        public FsmFloat Input_Distance;
        public FsmBool GreenCheck;
        public FsmString Output_ClubName;
        public FsmFloat Output_ClubVelocity;

        private BirdsEyeViewManager manager;

        private const float GREEN_MAX_DIST = 80f;

        /// <summary>
        /// Shared by every instance and kept between entries; it holds the last automatic pick, not
        /// the club finally output.
        /// </summary>
        private static string _lastAutoClub;

        public override void OnEnter()
        {
            manager = BirdsEyeViewManager.instance;

            bool isGreen = GreenCheck.Value;
            if (!isGreen)
            {
                isGreen = PlayerClub.instance != null && PlayerClub.instance.defaultClub != null && PlayerClub.instance.defaultClub.clubType == ClubType.Putter;
                if (!isGreen)
                {
                    GameObject ball = GameObject.Find("GolfBall");
                    if (ball != null)
                    {
                        // Any exception from the texture lookup leaves isGreen false.
                        try
                        {
                            isGreen = DragTable.GetMainTexture(ball.transform.position) == "Green";
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // too far for a putt: treat as a normal shot
            if (isGreen && Input_Distance.Value > GREEN_MAX_DIST)
            {
                isGreen = false;
            }

            if (isGreen)
            {
                GameObject fieldPlay = GameObject.Find("FieldPlay");
                FsmGameObject holePoint = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables.FindFsmGameObject("holepoint") : null;
                if (fieldPlay != null && holePoint != null && holePoint.Value != null)
                {
                    // Flattened to the horizontal plane so FieldPlay only yaws; a gap under 0.1
                    // units leaves its rotation alone, since the direction would be undefined.
                    Vector3 toHole = holePoint.Value.transform.position - fieldPlay.transform.position;
                    toHole.y = 0f;
                    if (toHole.sqrMagnitude > 0.01f)
                    {
                        fieldPlay.transform.rotation = Quaternion.LookRotation(toHole);
                    }

                    float shootDirection = fieldPlay.transform.eulerAngles.y;
                    // The true argument includes inactive objects, so components that are switched
                    // off still get the new direction.
                    foreach (MagnusPhysics physics in UnityEngine.Object.FindObjectsOfType<MagnusPhysics>(true))
                    {
                        physics.shootDirection = shootDirection;
                    }
                    foreach (Ballistics ballistics in UnityEngine.Object.FindObjectsOfType<Ballistics>(true))
                    {
                        ballistics.shootDirection = shootDirection;
                    }
                    OnlineManager onlineManager = UnityEngine.Object.FindObjectOfType<OnlineManager>(true);
                    if (onlineManager != null)
                    {
                        onlineManager.shootDirection = shootDirection;
                    }
                }
            }

            // Both calls use the possibly downgraded isGreen, so a long shot on the green gets a
            // normal club.
            float clubVelocity = manager.computeSwingvalue(Input_Distance.Value, isGreen);
            string clubName = manager.computeSwingClub(Input_Distance.Value, isGreen);
            string autoClub = clubName;

            if (!isGreen)
            {
                string currentClub = CurrentClubEvent();
                // The held club wins only if it differs from both the new automatic pick and the
                // previous one and has a known carry. Example: auto pick IRON7, last auto pick
                // IRON9, held IRON5: the output is IRON5 with the speed for 150. Had the held club
                // been IRON9, IRON7 would be kept.
                if (!string.IsNullOrEmpty(currentClub) && currentClub != clubName && currentClub != _lastAutoClub)
                {
                    float currentClubDistance = BandDistance(currentClub);
                    if (currentClubDistance > 0f)
                    {
                        clubName = currentClub;
                        clubVelocity = manager.computeSwingvalue(currentClubDistance, false);
                    }
                }
            }

            // Outputs are written before _lastAutoClub is updated, and the stored value is the
            // automatic pick, not any override.
            Output_ClubVelocity.Value = clubVelocity;
            Output_ClubName.Value = clubName;
            _lastAutoClub = autoClub;
            Finish();
        }

        /// <summary>
        /// Maps the held club to its event name; a putter or any unlisted type gives null, which
        /// turns off the override.
        /// </summary>
        private static string CurrentClubEvent()
        {
            if (PlayerClub.instance == null || PlayerClub.instance.defaultClub == null)
            {
                return null;
            }

            switch (PlayerClub.instance.defaultClub.clubType)
            {
                case ClubType.Driver: return "DRIVER";
                case ClubType.Wood2: return "WOOD2";
                case ClubType.Iron3: return "IRON3";
                case ClubType.Iron4: return "IRON4";
                case ClubType.Iron5: return "IRON5";
                case ClubType.Iron6: return "IRON6";
                case ClubType.Iron7: return "IRON7";
                case ClubType.Iron8: return "IRON8";
                case ClubType.Iron9: return "IRON9";
                case ClubType.Pitch: return "PW";
                case ClubType.Gap: return "GW";
                case ClubType.Sand: return "SW";
                case ClubType.Lob: return "LW";
            }
            return null;
        }

        // Nominal full-swing carries for the stock clubs; unknown events return -1.
        internal static float BandDistance(string clubEvent)
        {
            switch (clubEvent)
            {
                case "DRIVER": return 230f;
                case "WOOD2": return 200f;
                case "IRON3": return 180f;
                case "IRON4": return 160f;
                case "IRON5": return 150f;
                case "IRON6": return 140f;
                case "IRON7": return 130f;
                case "IRON8": return 120f;
                case "IRON9": return 110f;
                case "PW": return 100f;
                case "GW": return 90f;
                case "SW": return 80f;
                case "LW": return 70f;
            }
            return -1f;
        }
    }
}
