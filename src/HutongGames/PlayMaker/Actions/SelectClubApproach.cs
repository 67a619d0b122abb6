/*
 * Chooses a club from a target distance, sends the matching event (IRON7, IRON8, IRON9, PW or SW)
 * to the event target, then finishes; Gender selects which set of thresholds applies.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.StateMachine)]
    public class SelectClubApproach : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmInt Gender;
        public FsmInt TargetRange;



        public override void OnEnter()
        {
            // TargetRange is compared as a float against inclusive lower bounds, checked from
            // longest to shortest, so the first match wins.
            float ttemp = TargetRange.Value;
            if (Gender.Value == 1)
            {
                if (ttemp >= 110f)
                {
                    Fsm.Event(eventTarget, "IRON7");
                }
                else if (ttemp >= 100f)
                {
                    Fsm.Event(eventTarget, "IRON8");
                }
                else if (ttemp >= 90f)
                {
                    Fsm.Event(eventTarget, "IRON9");
                }
                else if (ttemp >= 80f)
                {
                    Fsm.Event(eventTarget, "PW");
                }
                else
                {
                    Fsm.Event(eventTarget, "SW");
                }
            }
            else
            {
                // Any Gender other than 1 uses these thresholds. A range of 105 gives IRON9 here
                // but IRON8 in the branch above, and PW covers 80 to 99 here but 80 to 89 above.
                if (ttemp >= 120f)
                {
                    Fsm.Event(eventTarget, "IRON7");
                }
                else if (ttemp >= 110f)
                {
                    Fsm.Event(eventTarget, "IRON8");
                }
                else if (ttemp >= 100f)
                {
                    Fsm.Event(eventTarget, "IRON9");
                }
                else if (ttemp >= 80f)
                {
                    Fsm.Event(eventTarget, "PW");
                }
                else
                {
                    Fsm.Event(eventTarget, "SW");
                }
            }

            Finish();
        }
    }
}
