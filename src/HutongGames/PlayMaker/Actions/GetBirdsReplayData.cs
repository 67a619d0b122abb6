/*
 * Asks BirdsEyeViewManager.instance for the club and velocity of one recorded shot and copies them
 * into FSM variables. The shot index passed is HitCount plus Coe, so HitCount 2 with Coe 1
 * requests shot 3 of Holeindex.
 */
namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("terrain")]
    public class GetBirdsReplayData : FsmStateAction
    {
        public FsmInt Holeindex;

        public FsmInt HitCount;

        public FsmString ClubName;

        public FsmFloat Velocity;

        public FsmInt Coe;

        private BirdsEyeViewManager manager_;

        private string club;

        private float velocity;

        public override void OnEnter()
        {
            manager_ = BirdsEyeViewManager.instance;


            manager_.GetHitReplay(Holeindex.Value, HitCount.Value + Coe.Value, ref club, ref velocity);

            ClubName.Value = club;

            Velocity.Value = velocity;


			Finish();
        }
    }
}
