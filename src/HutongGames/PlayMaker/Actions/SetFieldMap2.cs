/*
 * Resolves one hole's objects under the current terrain by exact child names and writes them into
 * FSM variables: the HOLE{n} child, a TEE child picked from global settings, the HOLECUP child and
 * its first child, and up to three CHECKPOINT children. The hole is always looked up by number,
 * with no alternative terrain path. The tee is snapped onto a Tee-tagged surface before FieldPlay
 * is moved, and the action finishes on entry.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.StateMachine)]
    [Tooltip("현재 홀 번호를 넣으면 게임에 관련된 프로퍼티를 홀 번호대로 세팅하는 액션")]
    public class SetFieldMap2 : FsmStateAction
    {
        public FsmInt HoleNumber;

        public FsmGameObject CurrentTerrain;

        public FsmGameObject CurrentHole;

        public FsmGameObject TeeTransform;
        public FsmGameObject FieldPlay;

        public FsmGameObject Holecup;
        public FsmInt CheckPoint_count;
        public FsmGameObject CheckPoint1;
        public FsmGameObject CheckPoint2;
        public FsmGameObject CheckPoint3;

        public FsmGameObject HolePoint;


        private string holeText_;
        private Transform currentHole_;

        private Transform tempTransform;


        public override void OnEnter()
        {
            // HoleNumber 3 gives the name HOLE3, which must be a direct child of the terrain; Find
            // does not search deeper and returns null when the child is absent.
            holeText_ = string.Format("HOLE{0}", HoleNumber.Value);
            currentHole_ = CurrentTerrain.Value.transform.Find(holeText_);
            CurrentHole.Value = currentHole_.gameObject;
            TeeTransform.Value = currentHole_.Find(string.Format("TEE{0}", TeeTypeReturn())).gameObject;
            // The downward ray is cast from 10 units above the tee. Each hit tagged Tee overwrites
            // the position, so the last such hit in the array wins.
            RaycastHit[] hits = Physics.RaycastAll(TeeTransform.Value.transform.position + Vector3.up * 10.0f,Vector3.down);
            for (int i = 0; i < hits.Length; ++i)
            {
                if (hits[i].transform.tag == "Tee")
                {
                    TeeTransform.Value.transform.position = hits[i].point;
                }
            }
            FieldPlay.Value.transform.position = TeeTransform.Value.transform.position;

            tempTransform = currentHole_.Find("HOLECUP");
            Holecup.Value = tempTransform.gameObject;
            // The hole point is taken as the cup's first child, so HOLECUP needs at least one
            // child.
            HolePoint.Value = tempTransform.GetChild(0).gameObject;

            tempTransform = currentHole_.Find("CHECKPOINT");
            // childCount can exceed three, but only the first three children are stored; the
            // variables are nulled first, so a hole with fewer checkpoints leaves the rest null.
            CheckPoint_count.Value = tempTransform.childCount;
            CheckPoint1.Value = null;
            CheckPoint2.Value = null;
            CheckPoint3.Value = null;
            if (CheckPoint_count.Value > 0)
            {
                CheckPoint1.Value = tempTransform.GetChild(0).gameObject;
            }
            if (CheckPoint_count.Value > 1)
            {
                CheckPoint2.Value = tempTransform.GetChild(1).gameObject;
            }
            if (CheckPoint_count.Value > 2)
            {
                CheckPoint3.Value = tempTransform.GetChild(2).gameObject;
            }
            Finish();
        }

        private int TeeTypeReturn()
        {
            if (PlayMakerGlobals.Instance.Variables.FindFsmBool("umaSexValue").Value)
            {
                #region 여자
                // For example, with umaSexValue true and difficulty 2 the method returns 3,
                // selecting TEE3; unlisted difficulty values fall to the default tee.
                switch (PlayMakerGlobals.Instance.Variables.FindFsmInt("difficulty").Value)
                {
                    case 0:
                        return 2;
                    case 1:
                        return 2;
                    case 2:
                        return 3;
                    default:
                        return 2;
                }
                #endregion
            }
            else
            {
                #region 남자
                switch (PlayMakerGlobals.Instance.Variables.FindFsmInt("difficulty").Value)
                {
                    case 0:
                        return 1;
                    case 1:
                        return 1;
                    case 2:
                        return 2;
                    default:
                        return 1;
                }
                #endregion
            }

        }
    }
}
