/*
 * Copies the current hole's tee, pin and green map positions from its HoleInfo into FSM vectors,
 * scaled by UISize_Cor. TeeTypeReturn picks which of the three tees to use from two PlayMaker
 * globals, and nothing is written when HoleTransform is empty.
 */
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;


namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("terrain")]
    [Tooltip("Minimap, Green setting (12/13)")]
    public class MinimapSetting : FsmStateAction
    {
        public FsmGameObject HoleTransform;

        public FsmVector2 TeePosition;
        public FsmVector2 HolePosition;
        public FsmVector2 GreenPosition;

        //GIS, RAW에대한 좌표보정 (이미 GIS에는 보정이 되면 정확히 들어가지지 않는다)
        //따라서 상이한 크기는 corrdinate correction 해주어준다.

        public FsmFloat UISize_Cor; //좌표보정을 위한,,

        private HoleInfo info;

        public override void OnEnter()
        {
            
            if (HoleTransform.Value != null)
            {
                info = HoleTransform.Value.GetComponent<HoleInfo>();
                
                switch (TeeTypeReturn())
                {
                    case 1:
                        // Example: TEE1 of (10, 40) with UISize_Cor 2 gives (20, 80).
                        TeePosition.Value = info.TEE1 * UISize_Cor.Value;
                        break;
                    case 2:
                        TeePosition.Value = info.TEE2 * UISize_Cor.Value;
                        break;
                    case 3:
                        TeePosition.Value = info.TEE3 * UISize_Cor.Value;
                        break;
                }

                HolePosition.Value = info.HOLE * UISize_Cor.Value;
                GreenPosition.Value = info.GREEN * UISize_Cor.Value;
            }

            Finish();
        }

        /// <summary>
        /// With umaSexValue true, difficulty 2 maps to tee 3 and every other value to tee 2; with
        /// it false, difficulty 2 maps to tee 2 and everything else to tee 1.
        /// </summary>
        int TeeTypeReturn()     {
            if (PlayMakerGlobals.Instance.Variables.FindFsmBool("umaSexValue").Value)
                switch (PlayMakerGlobals.Instance.Variables.FindFsmInt("difficulty").Value)
                {
                    case 0: return 2;
                    case 1: return 2;
                    case 2: return 3;
                    default: return 2;
                }

            switch (PlayMakerGlobals.Instance.Variables.FindFsmInt("difficulty").Value)
            {
                case 0: return 1;
                case 1: return 1;
                case 2: return 2;
            }
            return 1;
        }
    }
}
